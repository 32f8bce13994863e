/*
 * Three singleton MonoBehaviours drive a strategy layer. The siege part keeps one fortification
 * per pass, county or bridge node, created lazily from the sovereignty controller's node list. Its
 * gate and wall health fall under siege damage and reset when the node changes owner. The supply
 * part runs every four seconds and turns settlement supply efficiency, distance from the capital,
 * route and grain factors, and hero role into damage and speed multipliers on every living
 * non-worker unit. The convoy part draws a window that spends resources to spawn a player supply
 * cart and sends existing player carts to the map center or back to the capital.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class StrategicSiegeController : MonoBehaviour
    {
        /// <summary>
        /// Awake overwrites this on every instance, so the last one awakened wins, and OnDestroy
        /// clears it only if it still points here.
        /// </summary>
        public static StrategicSiegeController Instance { get; private set; }
        /// <summary>
        /// Per-node siege state. Get hands out the live object, so any change a caller makes to its
        /// public fields changes the stored fortification.
        /// </summary>
        public sealed class Fortification
        {
            public string nodeCode = "";
            public string faction = "neutral";
            public float wallHp;
            public float wallMax;
            public float gateHp;
            public float gateMax;
            public bool gateBreached;
            public float defenseMultiplier = 1f;
            public GameObject gateVisual;
        }
        /// <summary>
        /// Keys ignore case, so "A1" and "a1" resolve to the same fortification.
        /// </summary>
        private readonly Dictionary<string, Fortification> forts = new Dictionary<string, Fortification>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at zero, so the first Update syncs at once and then every two seconds.
        /// </summary>
        private float nextSync;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            if (Time.time < nextSync) return;
            nextSync = Time.time + 2f;
            Sync();
        }
        /// <summary>
        /// Adds fortifications for newly seen qualifying nodes and restores those whose owner
        /// changed. Nothing in this class ever removes an entry, so a fortification outlives its
        /// node disappearing from the list.
        /// </summary>
        private void Sync()
        {
            StrategicNodeSovereigntyController N = StrategicNodeSovereigntyController.Instance;
            if (N == null) return;
            foreach (StrategicNodeSovereigntyController.Node n in N.Nodes)
            {
                if (n == null || !NeedsFortification(n.kind)) continue;
                if (!forts.TryGetValue(n.code, out Fortification f))
                {
                    // Pass gives wall 360, gate 240 and defense 1.45, and County gives 280, 190
                    // and 1.25. Because NeedsFortification filters the kinds, the last branch
                    // covers only Bridge: 220, 150 and 1.15.
                    float baseHp = n.kind == StrategicNodeKind.Pass ? 360f : n.kind == StrategicNodeKind.County ? 280f : 220f;
                    float gate = n.kind == StrategicNodeKind.Pass ? 240f : n.kind == StrategicNodeKind.County ? 190f : 150f;
                    f = new Fortification
                    { nodeCode = n.code, faction = n.owner, wallHp = baseHp, wallMax = baseHp, gateHp = gate, gateMax = gate, defenseMultiplier = n.kind == StrategicNodeKind.Pass ? 1.45f : n.kind == StrategicNodeKind.County ? 1.25f : 1.15f };
                    BuildGateVisual(n, f);
                    forts[n.code] = f;
                }
                // A newly created fortification already carries the current owner, so this resets
                // only existing ones: a capture restores full wall and gate health, clears the
                // breach and shows the gate again.
                if (f.faction != n.owner)
                {
                    f.faction = n.owner;
                    f.wallHp = f.wallMax;
                    f.gateHp = f.gateMax;
                    f.gateBreached = false;
                    if (f.gateVisual != null) f.gateVisual.SetActive(true);
                }
            }
        }
        private static bool NeedsFortification(StrategicNodeKind kind)
        {
            return kind == StrategicNodeKind.Pass || kind == StrategicNodeKind.County || kind == StrategicNodeKind.Bridge;
        }
        /// <summary>
        /// The gate cube sits 1.4 units above the node. A Pass gets a wider, taller block. Its
        /// collider is made a trigger, so the gate does not physically stop units.
        /// </summary>
        private void BuildGateVisual(StrategicNodeSovereigntyController.Node n, Fortification f)
        {
            GameObject gate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            gate.name = "Cổng Phòng Thủ • " + n.name;
            gate.transform.position = n.position + Vector3.up * 1.4f;
            gate.transform.localScale = n.kind == StrategicNodeKind.Pass ? new Vector3(4.5f, 2.8f, 1.1f) : new Vector3(3.5f, 2.3f, 0.9f);
            Renderer r = gate.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(0.30f, 0.18f, 0.08f);
            Collider c = gate.GetComponent<Collider>();
            if (c != null) c.isTrigger = true;
            f.gateVisual = gate;
        }
        /// <summary>
        /// Runs a full Sync on every call so queries see current ownership, at the cost of walking
        /// every node. Returns null for unknown or non-fortified codes.
        /// </summary>
        public Fortification Get(string code) { Sync(); return forts.TryGetValue(code, out Fortification f) ? f : null; }
        /// <summary>
        /// A code with no fortification counts as breached, since nothing stands in the way.
        /// </summary>
        public bool IsBreached(string code) { Fortification f = Get(code); return f == null || f.gateBreached; }
        public float ApplySiegeDamage(string code, SiegeEngineType type, float power)
        {
            Fortification f = Get(code);
            if (f == null) return 0f;
            // Ram scales damage by 1.55 and Catapult by 1.25. Every other engine type gets 0.65.
            float mod = type == SiegeEngineType.Ram ? 1.55f : type == SiegeEngineType.Catapult ? 1.25f : 0.65f;
            // Example: a Ram with power 100 against a Pass deals 100*1.55/1.45, about 106.9.
            // Damage never drops below 1.
            float dmg = Mathf.Max(1f, power * mod / f.defenseMultiplier);
            // The gate takes all damage until it breaks, and damage beyond its remaining health is
            // not carried over to the wall. After a breach the wall takes 55% of the damage.
            if (!f.gateBreached)
            {
                f.gateHp = Mathf.Max(0f, f.gateHp - dmg);
                if (f.gateHp <= 0f)
                {
                    f.gateBreached = true;
                    if (f.gateVisual != null) f.gateVisual.SetActive(false);
                    GameEventLog.Instance?.Add("PHÁ CỔNG: " + code + " đã bị phá vỡ!");
                }
            }
            else
            {
                f.wallHp = Mathf.Max(0f, f.wallHp - dmg * 0.55f);
            }
            // Returns the full computed damage even when the wall received only 55% of it.
            return dmg;
        }
        /// <summary>
        /// Returns 1 when there is no fortification and 0 while the gate stands. After a breach it
        /// returns 1 minus 0.35 times the wall fraction: a full wall gives 0.65, a destroyed wall
        /// gives 1.
        /// </summary>
        public float CaptureReadiness(string code)
        {
            Fortification f = Get(code);
            if (f == null) return 1f;
            if (!f.gateBreached) return 0f;
            // Guards against division by zero when the maximum is not positive.
            float hpWall = f.wallMax <= 0f ? 0f : f.wallHp / f.wallMax;
            return Mathf.Clamp01(1f - hpWall * 0.35f);
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            // Counts only fortifications already created, so nodes that have never been synced do
            // not appear.
            int open = 0, broken = 0;
            foreach (Fortification f in forts.Values)
            {
                if (f.gateBreached) broken++; else open++;
            }

            // Anchored 370 pixels from the right edge at a fixed height, and not managed by the
            // window manager.
            Rect area = new Rect(Screen.width - 370f, 682f, 350f, 82f);
            GUI.Box(area, "CÔNG THÀNH • CỔNG/TƯỜNG");
            GUI.Label(new Rect(area.x + 12f, area.y + 29f, 326f, 20f), "Cổng nguyên vẹn: " + open + " • Đã phá: " + broken);
            GUI.Label(new Rect(area.x + 12f, area.y + 52f, 326f, 20f), "Ram mạnh phá cổng • Catapult phá tường • Ladder hỗ trợ");
        }
    }
    public sealed class StrategicSupplyController : MonoBehaviour
    {
        public static StrategicSupplyController Instance { get; private set; }
        private float nextTick;
        private float nextNotice;
        /// <summary>
        /// Without a settlement controller both sides fall back to 0.35, which is below the 0.5
        /// critical threshold, so the player is then always reported as critical.
        /// </summary>
        public float PlayerSupplyEfficiency => StrategicSettlementController.Instance == null ? 0.35f : StrategicSettlementController.Instance.PlayerSupplyEfficiency;
        public float EnemySupplyEfficiency => StrategicSettlementController.Instance == null ? 0.35f : StrategicSettlementController.Instance.EnemySupplyEfficiency;
        public bool PlayerSupplyCritical => PlayerSupplyEfficiency < 0.5f;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 4f;
                ApplyArmyReadiness();
            }
            // Both timers start at zero, so readiness is applied and the warning is checked on the
            // first frame.
            if (Time.time >= nextNotice)
            {
                nextNotice = Time.time + 20f;
                if (PlayerSupplyCritical) GameEventLog.Instance?.Add("HẬU CẦN: sĩ khí quân ngoài thành suy giảm vì tuyến tiếp tế yếu.");
            }
        }
        /// <summary>
        /// Maps efficiency 0 to 0.78 and 1 to 1. Mathf.Lerp clamps its input, so 0.35 gives about
        /// 0.857 and values above 1 give 1.
        /// </summary>
        public float GetCombatSupplyMultiplier(RtsTeam team)
        {
            float e = team == RtsTeam.Player ? PlayerSupplyEfficiency : EnemySupplyEfficiency;
            return Mathf.Lerp(0.78f, 1f, e);
        }
        private void ApplyArmyReadiness()
        {
            // Scans every RtsUnit in the scene on each tick.
            RtsUnit[] all = Object.FindObjectsByType<RtsUnit>();
            for (int i = 0; i < all.Length; i++)
            {
                RtsUnit unit = all[i];
                // Workers and dead units are skipped and keep whatever readiness they had before.
                if (unit == null || !unit.IsAlive || unit.Role == RtsUnitRole.Worker) continue;

                float logistics = unit.Team == RtsTeam.Player ? PlayerSupplyEfficiency : EnemySupplyEfficiency;
                float homeDistance = DistanceSupplyFactor(unit.Team, unit.transform.position);
                float route = SupplyRouteController.Instance != null ? SupplyRouteController.Instance.GetRouteFactor(unit.Team, unit.transform.position) : 1f;
                float grainLine = ArmyGrainController.Instance != null ? ArmyGrainController.Instance.GetStarvationFactor(unit.Team) : 1f;
                // Example: logistics 0.35, full home factor 1, route 1 and grain 1 give 0.35*0.65
                // + 1*0.35 = 0.5775. The route and grain factors then scale the sum as
                // multipliers.
                float readiness = Mathf.Clamp01((logistics * 0.65f + homeDistance * 0.35f) * route * grainLine);
                RtsHero hero = unit.GetComponent<RtsHero>();
                // The hero bonus is added after the first clamp and clamped again, so readiness
                // stays within 0 to 1.
                if (hero != null) readiness = Mathf.Clamp01(readiness + HeroMoraleBonus(hero));
                // With readiness 0.5775, damage becomes 0.76 + 0.24*0.5775, about 0.899, and speed
                // becomes 0.82 + 0.18*0.5775, about 0.924.
                float dmg = Mathf.Lerp(0.76f, 1f, readiness);
                float spd = Mathf.Lerp(0.82f, 1f, readiness);
                unit.ApplySupplyReadiness(5f, readiness, dmg, spd);
            }
        }
        private static float HeroMoraleBonus(RtsHero hero)
        {
            if (hero == null) return 0f;
            // Compared in lower case, so letter case does not matter. A null or unrecognized class
            // still earns 0.03.
            string role = (hero.CharacterClass ?? "").ToLowerInvariant();
            if (role == "hao_kiet") return 0.15f;
            if (role == "quan_su") return 0.10f;
            if (role == "vo_tuong") return 0.07f;
            if (role == "phuong_si") return 0.05f;
            return 0.03f;
        }
        /// <summary>
        /// Returns 1 within 10% of the world side from the team's capital and 0 beyond 48%, linear
        /// in between. Example: with side 1000, safe is 100 and edge is 480, so distance 290 gives
        /// 1 - 0.5 = 0.5.
        /// </summary>
        private static float DistanceSupplyFactor(RtsTeam team, Vector3 position)
        {
            Vector3 capital = team == RtsTeam.Player ? ThreeKingdomsMapController.PlayerCapitalCenter : ThreeKingdomsMapController.EnemyCapitalCenter;
            float d = Vector3.Distance(position, capital);
            float side = ThreeKingdomsMapController.WorldSide;
            float safe = side * 0.10f;
            float edge = side * 0.48f;
            return 1f - Mathf.InverseLerp(safe, edge, d);
        }
    }
    public sealed class SupplyConvoyCommandController : MonoBehaviour
    {
        public static SupplyConvoyCommandController Instance { get; private set; }
        private Vector2 scroll;
        private float nextCreate;

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, along with any other components on it,
            // not just this script.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("convoy", false)) return;
            Rect area = RtsUiWindowManager.GetRect("convoy", new Rect(Screen.width - 394f, 455f, 320f, 210f), 300f, 190f);
            GUILayout.BeginArea(area, GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label("THÁI THƯƠNG • VẬN LƯƠNG");
            if (GUILayout.Button(RtsUiIconRegistry.Content(UiIconId.Close, "Đóng bảng vận lương", "X"), GUILayout.Width(28f))) RtsUiWindowManager.SetVisible("convoy", false);
            GUILayout.EndHorizontal();
            GUILayout.Label("Lương dã chiến: " + Mathf.CeilToInt(ArmyGrainController.Instance != null ? ArmyGrainController.Instance.PlayerArmyGrain : 0f));
            if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Wood, "ĐIỀU LƯƠNG XA", "Điều Lương Xa • Chi phí: 120 Gỗ + 80 Vàng"))) TryCreateConvoy();
            // Finds and filters every convoy in the scene on each OnGUI call, which can run
            // several times per frame.
            SupplyConvoy[] convoys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Object.FindObjectsByType<SupplyConvoy>(), c => c != null && c.Team == RtsTeam.Player));
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(112f));
            foreach (SupplyConvoy c in convoys)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Lương " + Mathf.CeilToInt(c.Grain) + " • HP " + Mathf.CeilToInt(c.Health), GUILayout.Width(145f));
                // "Front line" here means the world center. "Return" goes to the capital center,
                // not to the building the cart was spawned beside.
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Move, "TIỀN TUYẾN", "Cho Lương Xa đi ra tiền tuyến"))) c.SetDestination(ThreeKingdomsMapController.WorldCenter);
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Return, "HỒI KHO", "Cho Lương Xa trở về kho"))) c.SetDestination(ThreeKingdomsMapController.PlayerCapitalCenter);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            RtsUiWindowManager.HandleWindow("convoy", area, 28f, 300f, 190f);
        }

        private void TryCreateConvoy()
        {
            // The five-second cooldown starts only after a successful spawn. A failed purchase
            // logs a message and leaves it unchanged.
            if (Time.time < nextCreate) return;
            PlayerEconomy eco = Object.FindAnyObjectByType<PlayerEconomy>();
            // A missing PlayerEconomy produces the same "not enough resources" message as a failed
            // purchase.
            if (eco == null || !eco.TrySpend(0, 120, 80)) { GameEventLog.Instance?.Add("Không đủ 120 Gỗ + 80 Vàng để điều Lương Xa."); return; }
            // Serves both as the fallback spawn point and as the reference for picking the nearest
            // player granary, market or town center.
            Vector3 origin = ThreeKingdomsMapController.PlayerCapitalCenter + new Vector3(8f, 0f, 4f);
            RtsBuilding anchor = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(Object.FindObjectsByType<RtsBuilding>(), b => b != null && b.IsAlive && b.Team == RtsTeam.Player && (b.Type == RtsBuildingType.Granary || b.Type == RtsBuildingType.Market || b.Type == RtsBuildingType.TownCenter)), b => Vector3.Distance(b.transform.position, origin)));
            // When such a building exists, the cart spawns three units to its right instead.
            if (anchor != null) origin = anchor.transform.position + Vector3.right * 3f;
            GameObject unit = GameObject.CreatePrimitive(PrimitiveType.Cube);
            unit.name = "Player • Lương Xa Điều Phái";
            unit.transform.position = origin + Vector3.up * 0.65f;
            unit.transform.localScale = new Vector3(1.7f, 1.1f, 2.5f);
            Renderer r = unit.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(0.38f, 0.56f, 0.70f);
            Collider col = unit.GetComponent<Collider>();
            // The cube's default collider is removed, so the cart does not collide physically.
            if (col != null) Destroy(col);
            unit.AddComponent<SupplyConvoy>().Initialize(RtsTeam.Player, 300f, 13f);
            nextCreate = Time.time + 5f;
            GameEventLog.Instance?.Add("Thái Thương đã điều một Lương Xa.");
        }
        /// <summary>
        /// Only writes a log line. Non-positive amounts are ignored, and no stock or convoy is
        /// created here.
        /// </summary>
        public void RegisterEconomicShipment(string faction, Vector3 source, float amount)
        {
            if (amount <= 0f) return;
            GameEventLog.Instance?.Add("VẬN LƯƠNG: " + FactionVisualRegistry.ShortName(faction) + " chuyển " + Mathf.RoundToInt(amount) + " vật tư từ cơ sở sản xuất về kho.");
        }
    }
}
