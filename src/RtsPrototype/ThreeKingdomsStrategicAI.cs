/*
 * Enemy-side strategic AI: every 7 seconds Think picks a mode and an objective point from army
 * sizes, army grain, supply sites and camp ownership, and every 9 seconds IssueOrders moves combat
 * units toward that objective in a formation adjusted by terrain, then UseStrategem may fire a
 * stratagem. CurrentMode and objective are written only through SetMode and read by the order,
 * stratagem, terrain and GUI code. Unit lists come from RefreshForceCacheV25, which Think forces
 * and IssueOrders throttles. All timers start at zero, so the first enabled Update runs Think and
 * then IssueOrders in the same frame.
 */
using System.Linq;
using System;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class ThreeKingdomsStrategicAI : MonoBehaviour
    {
        public StrategicAIMode CurrentMode { get; private set; } = StrategicAIMode.GatherStrength;

        private float nextThink;
        private float nextOrder;
        private float nextStrategem;
        private Vector3 objective;
        private RtsUnit[] cachedEnemy = Array.Empty<RtsUnit>();
        private RtsUnit[] cachedPlayer = Array.Empty<RtsUnit>();
        private float nextForceCacheV25;

        private void Update()
        {
            // Both flags must be on; the timers do not advance while off, so both steps fire on
            // the first frame after re-enabling.
            if (!RtsMatchSetup.EnemyAiEnabled || !RtsMatchSetup.AiAutoBuildEnabled) return;
            if (Time.time >= nextThink) { nextThink = Time.time + 7.0f; Think(); }
            // Runs after Think in the same frame, so when both are due the orders use the freshly
            // chosen mode.
            if (Time.time >= nextOrder) { nextOrder = Time.time + 9.0f; IssueOrders(); UseStrategem(); }
        }

        private void Think()
        {
            // V2.5 cache: tổng quân không còn là FindObjectsByType trên hai nhịp AI.
            RefreshForceCacheV25(true);
            var enemy = cachedEnemy;
            var player = cachedPlayer;
            // The cached player list includes workers, so any unit type counts toward the
            // four-unit threat near the capital.
            int nearCapital = player.Count(u => Vector3.Distance(u.transform.position, ThreeKingdomsMapController.EnemyCapitalCenter) < 22.0f);
            // Without a grain controller the fallback of 3000 keeps the raid branch (below 700)
            // from ever firing.
            float armyGrain = ArmyGrainController.Instance != null ? ArmyGrainController.Instance.EnemyArmyGrain : 3000.0f;
            int siteCount = StrategicSettlementController.Instance != null ? StrategicSettlementController.Instance.EnemySupplySites : 0;
            // Branches are tried in priority order and the first match returns: camp rules,
            // capital defence, grain raid, site seizure, assault, then gather as the default.
            if (RtsMatchSetup.JingzhouVictoryEnabled && RtsCentralFieldCampControllerV75.Instance != null)
            {
                int campOwned = RtsCentralFieldCampControllerV75.Instance.OwnedCampCountV4;
                bool eliteWon = RtsCentralFieldCampControllerV75.Instance.AllCampsOwnedByAnyForceV4;
                // Example: with 20 player units the enemy needs at least max(6, 10) = 10 units and
                // five or more camps.
                if (!eliteWon && campOwned >= 5 && enemy.Length >= Mathf.Max(6, player.Length / 2))
                {
                    SetMode(StrategicAIMode.SecurePass, ThreeKingdomsMapController.WorldCenter);
                    return;
                }
                // Example: with 20 player units, 0.65 × 20 = 13, so at least 13 enemy units are
                // needed (and never fewer than 8).
                if (eliteWon && enemy.Length >= 8 && enemy.Length >= player.Length * 0.65f)
                {
                    SetMode(StrategicAIMode.AssaultCapital, ThreeKingdomsMapController.WorldCenter);
                    return;
                }
            }
            if (nearCapital >= 4) { SetMode(StrategicAIMode.DefendCapital, ThreeKingdomsMapController.EnemyCapitalCenter); return; }
            if (armyGrain < 700.0f) { SetMode(StrategicAIMode.RaidSupply, FindPlayerConvoyOrCapital()); return; }
            // If no target site is found, control falls through to the assault and gather checks.
            if (siteCount < 2)
            {
                var site = StrategicSettlementController.Instance?.FindNearestTargetSite(RtsTeam.Enemy, ThreeKingdomsMapController.EnemyCapitalCenter);
                if (site != null)
                {
                    // V2.0 AI: Pass mode = tranh đoạt cửa hiểm thực sự; thành ấp thường = đánh lương/huyện.
                    SetMode(site.Kind == StrategicSiteKind.Pass ? StrategicAIMode.SecurePass : StrategicAIMode.SeizeCounty, site.transform.position);
                    return;
                }
            }
            // Example: 12 enemy against 16 player units passes, since 0.75 × 16 = 12; workers are
            // counted on both sides here.
            if (enemy.Length >= 10 && enemy.Length >= player.Length * 0.75f) { SetMode(StrategicAIMode.AssaultCapital, ThreeKingdomsMapController.PlayerCapitalCenter); return; }
            // Default rally point sits 12 units toward negative x from the enemy capital.
            SetMode(StrategicAIMode.GatherStrength, ThreeKingdomsMapController.EnemyCapitalCenter + new Vector3(-12.0f, 0.0f, 0.0f));
        }

        private Vector3 FindPlayerConvoyOrCapital()
        {
            // Scans the scene on each call and takes the first player convoy in returned order,
            // not the nearest.
            var convoy = UnityEngine.Object.FindObjectsByType<SupplyConvoy>().FirstOrDefault(x => x != null && x.Team == RtsTeam.Player);
            return convoy != null ? convoy.transform.position : ThreeKingdomsMapController.PlayerCapitalCenter;
        }

        private void SetMode(StrategicAIMode mode, Vector3 target)
        {
            // Logs only on a change of mode; the objective is still replaced every time.
            if (CurrentMode != mode) GameEventLog.Instance?.Add("QUÂN SƯ ĐỊCH: " + ModeLabel(mode));
            CurrentMode = mode;
            objective = target;
        }

        private void UseStrategem()
        {
            // Called every 9 seconds, so with the 26-second cooldown the spacing in practice is
            // about 27 seconds (fires at 0, 27, 54).
            if (Time.time < nextStrategem || StrategemController.Instance == null) return;
            StrategemController.Instance.Execute(RtsTeam.Enemy, StrategemController.Instance.ChooseForAI(CurrentMode), objective);
            nextStrategem = Time.time + 26.0f;
        }

        private void IssueOrders()
        {
            RefreshForceCacheV25(false);
            // Filtered again because the cache can be up to 3.5 seconds stale and may hold units
            // that have since died or been destroyed.
            var enemy = cachedEnemy.Where(u => u != null && u.IsAlive && u.Role != RtsUnitRole.Worker).ToArray();
            if (enemy.Length == 0) return;
            // Group size is taken before the raid filter; the loop bound clamps it to whatever
            // remains afterwards.
            int group = CurrentMode == StrategicAIMode.GatherStrength ? Mathf.Min(6, enemy.Length) : enemy.Length;
            if (CurrentMode == StrategicAIMode.RaidSupply)
            {
                // V2.0 raid: chỉ kỵ/trinh sát đi đoạt lương; bộ binh đóng thủ.
                enemy = enemy.Where(u => u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.Scout || u.Role == RtsUnitRole.SteppeLancer).ToArray();
            }
            for (int i = 0; i < Mathf.Min(group, enemy.Length); i++)
            {
                // Integer division gives rows of five; for example i = 7 yields row 1, column 0,
                // an offset of (0, 0, 1.8). Columns span -2 to 2.
                float row = i / 5;
                float column = i % 5 - 2.0f;
                Vector3 targetPoint = objective + new Vector3(column * 1.8f, 0.0f, row * 1.8f);
                targetPoint = ChooseTerrainAwareTarget(enemy[i], targetPoint, i);
                enemy[i].TacticalMoveTo(targetPoint);
            }
        }

        private void RefreshForceCacheV25(bool force)
        {
            // Unscaled time keeps the 3.5-second throttle independent of the game's time scale.
            if (!force && Time.unscaledTime < nextForceCacheV25) return;
            nextForceCacheV25 = Time.unscaledTime + 3.5f;
            // One scene scan feeds both arrays; units on neither team are dropped.
            var all = UnityEngine.Object.FindObjectsByType<RtsUnit>();
            cachedEnemy = all.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy).ToArray();
            cachedPlayer = all.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToArray();
        }

        private Vector3 ChooseTerrainAwareTarget(RtsUnit unit, Vector3 target, int index)
        {
            var terrain = TacticalTerrainController.Instance;
            var crossings = AmbushRiverCrossingController.Instance;
            if (terrain == null) return target;
            // The river is treated as a line of constant z at 8% of WorldSide.
            float riverZ = ThreeKingdomsMapController.WorldSide * 0.08f;
            // Nếu mục tiêu ở phía bên kia sông, địch chiếm bến/hiểm địa trước rồi mới qua.
            if ((unit.transform.position.z - riverZ) * (target.z - riverZ) < 0.0f && crossings != null && Mathf.Abs(unit.transform.position.z - riverZ) > 5.0f)
                return crossings.NearestCrossing(unit.transform.position) + new Vector3((index % 3 - 1) * 1.3f, 0.0f, 0.0f);
            var tt = terrain.Detect(target);
            if ((unit.Role == RtsUnitRole.Cavalry || unit.Role == RtsUnitRole.SteppeLancer) &&
                (tt == TacticalTerrainType.MountainRoad || tt == TacticalTerrainType.Forest || tt == TacticalTerrainType.Pass))
            {
                // Kỵ địch cũng tránh thế rừng/núi: ưu tiên cạnh trung lộ hoặc đại lộ.
                Vector3 plain = Vector3.Lerp(target, ThreeKingdomsMapController.WorldCenter, 0.22f);
                var ptt = terrain.Detect(plain);
                if (ptt == TacticalTerrainType.Plains || ptt == TacticalTerrainType.ImperialRoad) return plain;
            }
            bool archerLike = unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger;
            // In SecurePass, archers and crossbowmen return here, so the melee branch below acts
            // on scouts and swordsmen.
            if ((CurrentMode == StrategicAIMode.AssaultCapital || CurrentMode == StrategicAIMode.SecurePass) && archerLike)
                return new Vector3(-ThreeKingdomsMapController.WorldSide * 0.03f + (index % 5 - 2) * 2.0f, 0.0f, riverZ + 8.0f);
            bool meleeLike = unit.Role == RtsUnitRole.Scout || unit.Role == RtsUnitRole.Swordsman || unit.Role == RtsUnitRole.FemaleSwordsman || unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman;
            if (CurrentMode == StrategicAIMode.SecurePass && meleeLike)
            {
                // AI thông minh hơn: đánh thẳng vào Đồng Quan/Thạch Đầu thay vì dồn một góc bản đồ.
                float side = ThreeKingdomsMapController.WorldSide;
                // Four columns at offsets -1.5 to 1.5 × 2.2, with a new row every four units
                // spaced 1.8 apart.
                return new Vector3(side * 0.22f + (index % 4 - 1.5f) * 2.2f, 0.0f, side * 0.02f + (index / 4) * 1.8f);
            }
            return target;
        }

        /// <summary>
        /// GatherStrength and any unlisted mode fall to the default label.
        /// </summary>
        private static string ModeLabel(StrategicAIMode m) => m switch { StrategicAIMode.DefendCapital => "Hồi quân cứu Thành!", StrategicAIMode.SecurePass => "Tranh đoạt Quan Ải!", StrategicAIMode.SeizeCounty => "Chiếm Huyện, đoạt lương!", StrategicAIMode.RaidSupply => "Kỵ quân đoạn lương!", StrategicAIMode.AssaultCapital => "Đại quân công Thành!", _ => "Tụ binh dưỡng nhuệ." };
        /// <summary>
        /// Draws only when gameplay UI is visible and the strategy window is visible, the second
        /// argument being passed as true.
        /// </summary>
        private void OnGUI() { if (!RtsGameplayUiGate.Visible) return; if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return; GUI.Box(new Rect(Screen.width - 250, 450, 230, 54), "ĐỊCH QUÂN MƯU LƯỢC"); GUI.Label(new Rect(Screen.width - 238, 476, 210, 20), ModeLabel(CurrentMode)); }
    }
}
