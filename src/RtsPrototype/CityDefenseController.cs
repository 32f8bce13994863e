/*
 * Builds the city-defense control window and carries out its commands: alarm, gates, worker
 * evacuation, and two armory-gated area attacks. Update watches RtsBuilding.CityAlarmActive and,
 * on each rising or falling edge, sends nearby player workers to shelter or lets sheltered ones
 * out again; autoEvacuated is the shared record between those two steps. UseHotOil and
 * UseFireArrows scan the scene for enemies near player fortifications, apply damage from siege
 * rules and start their cooldowns only when something was hit. OnGUI places the window through
 * RtsUiWindowManager, and DrawWindow draws the buttons that call these methods and the sibling
 * garrison, reinforcement, wing, logistics and convoy controllers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Runtime control deck for city alarms, gate/evacuation and defense weapons.
    /// </summary>
    public sealed class CityDefenseController : MonoBehaviour
    {
        /// <summary>
        /// Single scene-wide handle, set in Awake and cleared in OnDestroy only while it still
        /// points at this component, so a later instance is not wiped by an older one being
        /// destroyed.
        /// </summary>
        public static CityDefenseController Instance { get; private set; }

        /// <summary>
        /// Workers sent to shelter by AutoEvacuateWorkers; ReleaseEvacuatedWorkers walks it and
        /// then empties it, and AutoEvacuatedCount prunes it on read.
        /// </summary>
        private readonly List<RtsUnit> autoEvacuated = new();
        /// <summary>
        /// Starting rect; OnGUI replaces it every frame with the rect stored by the window manager,
        /// so these numbers only matter before the first OnGUI.
        /// </summary>
        private Rect windowRect = new Rect(16f, 92f, 330f, 760f);
        private bool showPanel = true;
        /// <summary>
        /// Alarm state seen on the previous Update; starts false, so an alarm already running when
        /// the scene starts still counts as a rising edge on the first frame.
        /// </summary>
        private bool previousAlarm;
        /// <summary>
        /// Time.time at which hot oil may fire again; zero means it is ready from the start.
        /// </summary>
        private float hotOilReadyAt;
        private float fireArrowReadyAt;
        /// <summary>
        /// Styles are built lazily by EnsureStyles; titleStyle being null marks that none exist
        /// yet.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle textStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// OnGUI recomputes showPanel from the window manager every frame, so the SetVisible call
        /// is what keeps the panel open; the field assignment alone lasts only until the next
        /// OnGUI.
        /// </summary>
        public void ShowPanel()
        {
            showPanel = true;
            RtsUiWindowManager.SetVisible("city_defense", true);
        }

        /// <summary>
        /// True when the player owns at least one finished, living Armory; found by scanning every
        /// RtsBuilding in the scene on each call.
        /// </summary>
        private bool HasArmory()
        {
            return FindObjectsByType<RtsBuilding>().Any(b =>
                b != null && b.Team == RtsTeam.Player && b.IsAlive &&
                !b.IsUnderConstruction && b.Type == RtsBuildingType.Armory);
        }
        /// <summary>
        /// Pruning happens on each read: entries that were destroyed, no longer exist, or are
        /// neither garrisoned nor still retreating are dropped, so the count covers only workers
        /// still sheltered or on their way.
        /// </summary>
        public int AutoEvacuatedCount
        {
            get
            {
                autoEvacuated.RemoveAll(unit =>
                    unit == null || !unit.Exists ||
                    (!unit.IsGarrisoned && !unit.IsEmergencyRetreating));
                return autoEvacuated.Count;
            }
        }

        private void Awake()
        {
            Instance = this;
            // Loads the position saved by DrawWindow on mouse release, falling back to the same
            // 16,92 as the field initializer.
            float x = PlayerPrefs.GetFloat("RTS.CityDefense.X", 16f);
            float y = PlayerPrefs.GetFloat("RTS.CityDefense.Y", 92f);
            windowRect.x = x; windowRect.y = y;
            // Visibility starts from the window manager's stored state, defaulting to hidden.
            showPanel = RtsUiWindowManager.IsVisible("city_defense", false);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Acts only on transitions: a rising edge forces the panel open, evacuates workers and
        /// logs once; a falling edge releases them. Holding steady does nothing, so evacuation is
        /// not repeated each frame.
        /// </summary>
        private void Update()
        {
            bool alarm = RtsBuilding.CityAlarmActive;
            if (alarm && !previousAlarm)
            {
                showPanel = true;
                AutoEvacuateWorkers();
                GameEventLog.Instance?.Add("CHUÔNG CẢNH GIỚI: Thành chuyển sang trạng thái báo động.");
            }
            else if (!alarm && previousAlarm)
            {
                ReleaseEvacuatedWorkers();
                GameEventLog.Instance?.Add("Báo động thành đã kết thúc.");
            }
            previousAlarm = alarm;
        }

        /// <summary>
        /// Picks the first living player TownCenter or WatchTower found, without checking
        /// construction state, and starts the alarm from it. Duration comes from the current
        /// faction's rule, defaulting to Shu when no FactionController exists; a missing rule or a
        /// non-positive duration falls back to 12 seconds. No matching building means no alarm.
        /// </summary>
        public void RaiseAlarm()
        {
            RtsBuilding center = FindObjectsByType<RtsBuilding>().FirstOrDefault(b =>
                b != null && b.Team == RtsTeam.Player && b.IsAlive &&
                (b.Type == RtsBuildingType.TownCenter || b.Type == RtsBuildingType.WatchTower));
            if (center == null) return;
            CityDefenseRuleRecord rule = ThreeKingdomsGameData.GetCityDefenseRule(
                FactionController.Instance != null
                    ? FactionController.Instance.CurrentFaction
                    : RtsFaction.Shu);
            center.TriggerCityAlarm(rule != null && rule.alarmDurationSeconds > 0f ? rule.alarmDurationSeconds : 12f);
        }

        /// <summary>
        /// Every gate object in the scene is passed to ForceGateState regardless of team; the
        /// return counts only gates for which that call reports true.
        /// </summary>
        public int CloseAllGates()
        {
            int changed = 0;
            foreach (RtsBuilding gate in FindObjectsByType<RtsBuilding>())
            {
                if (gate != null && gate.Type == RtsBuildingType.Gate &&
                    gate.ForceGateState(false, true))
                    changed++;
            }
            return changed;
        }

        public int OpenAllGates()
        {
            // The alarm is cleared before the gates open, so on the next Update the falling edge
            // releases evacuated workers.
            RtsBuilding.ClearCityAlarm();
            int changed = 0;
            foreach (RtsBuilding gate in FindObjectsByType<RtsBuilding>())
            {
                if (gate != null && gate.Type == RtsBuildingType.Gate &&
                    gate.ForceGateState(true, true))
                    changed++;
            }
            return changed;
        }

        /// <summary>
        /// Sends up to a cap of unsheltered player workers toward shelter, nearest first. The cap
        /// is the faction rule's autoEvacuateWorkers when positive, otherwise 6. Returns how many
        /// were ordered this call.
        /// </summary>
        public int AutoEvacuateWorkers()
        {
            const int maxEvacuation = 6;
            CityDefenseRuleRecord rule = ThreeKingdomsGameData.GetCityDefenseRule(
                FactionController.Instance != null
                    ? FactionController.Instance.CurrentFaction
                    : RtsFaction.Shu);
            int maxEvac = rule != null && rule.autoEvacuateWorkers > 0
                ? rule.autoEvacuateWorkers
                : maxEvacuation;
            // Shelters are finished, living player TownCenters and WatchTowers, TownCenters listed
            // first; because OrderBy is stable, a TownCenter wins a distance tie in the per-worker
            // pick below.
            List<RtsBuilding> shelters = FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == RtsTeam.Player &&
                            b.IsAlive && !b.IsUnderConstruction &&
                            (b.Type == RtsBuildingType.TownCenter ||
                             b.Type == RtsBuildingType.WatchTower))
                .OrderBy(b => b.Type == RtsBuildingType.TownCenter ? 0 : 1)
                .ToList();
            int done = 0;
            // Workers are ordered by squared distance to their nearest shelter. With no shelters
            // every key is float.MaxValue and the first iteration breaks on the null shelter, so
            // nothing is sent.
            foreach (RtsUnit worker in FindObjectsByType<RtsUnit>()
                .Where(u => u != null && u.Exists && u.Team == RtsTeam.Player &&
                            u.Role == RtsUnitRole.Worker && !u.IsGarrisoned)
                .OrderBy(u => shelters.Count == 0
                    ? float.MaxValue
                    : shelters.Min(s => (u.transform.position - s.transform.position)
                        .sqrMagnitude)))
            {
                // The cap check is at the top, so with a cap of 6 the seventh worker ends the loop
                // before any order is given.
                if (done >= maxEvac) break;
                RtsBuilding shelter = shelters
                    .OrderBy(s => (worker.transform.position - s.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (shelter == null) break;
                // Spreads workers around the shelter by UnitId: UnitId 2 gives 275.016 degrees, so
                // the offset is about (0.45, 0, -5.18), a point 5.2 units from the shelter centre.
                float angle = worker.UnitId * 137.508f * Mathf.Deg2Rad;
                Vector3 off = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5.2f;
                worker.EmergencyRetreatTo(shelter.transform.position + off, 4f);
                // Contains keeps a worker from being listed twice when evacuation runs again
                // during one alarm, while done still counts it as ordered.
                if (!autoEvacuated.Contains(worker)) autoEvacuated.Add(worker);
                done++;
            }
            if (done > 0) GameEventLog.Instance?.Add($"Sơ tán {done} dân tới vị trí an toàn; vẫn có thể điều khiển.");
            return done;
        }

        /// <summary>
        /// Only workers that reached a garrison host are let out; anyone still en route, gone or
        /// without a host is skipped, and the list is cleared afterwards either way.
        /// </summary>
        public int ReleaseEvacuatedWorkers()
        {
            int released = 0;
            foreach (RtsUnit worker in autoEvacuated.ToArray())
            {
                if (worker == null || !worker.Exists || !worker.IsGarrisoned ||
                    worker.GarrisonHost == null)
                    continue;
                RtsBuilding host = worker.GarrisonHost;
                // Exit points rotate by 137.5 degrees per released worker: the first steps out 3.5
                // units along +X, the second at 137.5 degrees, so they do not stack on one spot.
                float angle = released * 137.5f * Mathf.Deg2Rad;
                Vector3 exit = host.transform.position +
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3.5f;
                worker.ExitGarrison(exit);
                released++;
            }
            autoEvacuated.Clear();
            if (released > 0)
                GameEventLog.Instance?.Add($"Đã cho {released} dân sơ tán trở lại.");
            return released;
        }

        /// <summary>
        /// Damages every non-player unit within 4.6 units of any living player Gate or Wall. An
        /// enemy near two fortifications is hit and counted once for each. Returns 0 without acting
        /// when there is no armory or the cooldown has not run out.
        /// </summary>
        public int UseHotOil()
        {
            if (!HasArmory())
            {
                GameEventLog.Instance?.Add("Cần xây QUÂN KHÍ KHỐ để dùng Dầu Nóng.");
                return 0;
            }
            if (Time.time < hotOilReadyAt) return 0;
            // Damage and cooldown come from siege rules by key, with 24 damage and 16 seconds used
            // when the rule supplies none.
            float dmg = ThreeKingdomsGameData.GetSiegeRule("defensive_fire_damage", 24f);
            int hits = 0;
            foreach (RtsBuilding fort in FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive &&
                            (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.Wall)))
            {
                foreach (RtsUnit enemy in FindObjectsByType<RtsUnit>()
                    .Where(u => u != null && u.Exists && u.Team != RtsTeam.Player &&
                                (u.transform.position - fort.transform.position).sqrMagnitude <= 4.6f * 4.6f))
                {
                    enemy.TakeDamage(dmg);
                    FloatingCombatText.Show(enemy.transform.position + Vector3.up * 1.4f, "DẦU NÓNG",
                        new Color(1f, 0.35f, 0.08f));
                    hits++;
                }
            }
            // The cooldown starts only when something was hit, so a volley with no targets can be
            // retried at once.
            if (hits > 0)
            {
                hotOilReadyAt = Time.time + ThreeKingdomsGameData.GetSiegeRule("hot_oil_cooldown", 16f);
                GameEventLog.Instance?.Add($"Dầu nóng đánh trúng {hits} quân công thành.");
            }
            return hits;
        }

        /// <summary>
        /// Hits up to 6 non-player units that are siege units, or any non-player unit while the
        /// city alarm is on, provided they stand within 14 units of a living player WatchTower or
        /// TownCenter. Defaults are 18 damage and a 12 second cooldown, started only on a hit.
        /// </summary>
        public int UseFireArrows()
        {
            if (!HasArmory())
            {
                GameEventLog.Instance?.Add("Cần xây QUÂN KHÍ KHỐ để dùng Hỏa Tiễn.");
                return 0;
            }
            if (Time.time < fireArrowReadyAt) return 0;
            float dmg = ThreeKingdomsGameData.GetSiegeRule("fire_arrow_damage", 18f);
            int hits = 0;
            foreach (RtsUnit enemy in FindObjectsByType<RtsUnit>()
                .Where(u => u != null && u.Exists && u.Team != RtsTeam.Player &&
                            (u.Role == RtsUnitRole.Siege || RtsBuilding.CityAlarmActive)))
            {
                // For each candidate the scene is scanned again for towers and centres.
                // DefaultIfEmpty(float.MaxValue) makes the nearest distance infinite when none
                // exist, so every enemy is skipped. 14 squared is 196, so an enemy 13 units away
                // (169) qualifies.
                if (FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team == RtsTeam.Player &&
                    b.IsAlive && (b.Type == RtsBuildingType.WatchTower || b.Type == RtsBuildingType.TownCenter))
                    .Select(b => (enemy.transform.position - b.transform.position).sqrMagnitude)
                    .DefaultIfEmpty(float.MaxValue).Min() > 14f * 14f)
                    continue;
                enemy.TakeDamage(dmg);
                FloatingCombatText.Show(enemy.transform.position + Vector3.up * 1.4f, "HỎA TIỄN",
                    new Color(1f, 0.58f, 0.08f));
                hits++;
                if (hits >= 6) break;
            }
            if (hits > 0)
            {
                fireArrowReadyAt = Time.time + ThreeKingdomsGameData.GetSiegeRule("fire_arrow_cooldown", 12f);
                GameEventLog.Instance?.Add($"Hỏa tiễn phòng thành đánh trúng {hits} mục tiêu.");
            }
            return hits;
        }

        private void OnGUI()
        {
            // Draws nothing while the shared gameplay UI gate is hidden, and the styles are only
            // built once a frame reaches this point.
            if (!RtsGameplayUiGate.Visible) return;
            EnsureStyles();
            // An active alarm forces the panel on even when the window manager has it hidden.
            showPanel = RtsUiWindowManager.IsVisible("city_defense", false) ||
                        RtsBuilding.CityAlarmActive;
            if (!showPanel) return;
            // On screens at least 1000 wide the default sits at x 334; narrower ones anchor it to
            // the right edge, e.g. 800 wide gives max(8, 462) = 462. Default height is capped at
            // 760, and at Screen.height minus 110 on shorter screens.
            float defaultX = Screen.width >= 1000f
                ? 334f
                : Mathf.Max(8f, Screen.width - 338f);
            Rect savedRect = RtsUiWindowManager.GetRect("city_defense", new Rect(
                defaultX, 92f, 330f, Mathf.Min(760f, Screen.height - 110f)), 320f, 520f);
            // One-time move of a stored rect from the top-left area to 334,92 on screens at least
            // 900 wide. The flag is written only when the move happens, so while its conditions
            // stay false the check is repeated each frame.
            if (PlayerPrefs.GetInt("RTS.UI.V111.CityDefenseLayoutMigrated", 0) == 0 &&
                Screen.width >= 900f && savedRect.x < 324f && savedRect.y < 600f)
            {
                savedRect.x = 334f;
                savedRect.y = 92f;
                PlayerPrefs.SetFloat("RTS.UI.X.city_defense", savedRect.x);
                PlayerPrefs.SetFloat("RTS.UI.Y.city_defense", savedRect.y);
                PlayerPrefs.SetInt("RTS.UI.V111.CityDefenseLayoutMigrated", 1);
                PlayerPrefs.Save();
            }
            // Position is taken from the window manager every frame. The clamped result is written
            // back to the same keys below only when a drag moved the window, so the slide in and
            // out is never stored.
            windowRect = savedRect;
            // The title switches to the alarm wording whenever the alarm is active.
            windowRect = GUI.Window(8238, windowRect, DrawWindow,
                RtsBuilding.CityAlarmActive ? "⚠ BÁO ĐỘNG THÀNH" : "PHÒNG THỦ THÀNH");
            // Nothing is clamped or stored unless GUI.Window returned a new position, which only a
            // drag in DrawWindow produces.
            if (windowRect.position == savedRect.position) return;
            // Clamping keeps the whole window on screen; on a screen narrower than the window,
            // Mathf.Max pins x to 0.
            windowRect.x = Mathf.Clamp(windowRect.x, 0f, Mathf.Max(0f, Screen.width - windowRect.width));
            windowRect.y = Mathf.Clamp(windowRect.y, 0f, Mathf.Max(0f, Screen.height - windowRect.height));
            PlayerPrefs.SetFloat("RTS.UI.X.city_defense", windowRect.x);
            PlayerPrefs.SetFloat("RTS.UI.Y.city_defense", windowRect.y);
        }

        /// <summary>
        /// Callback for GUI.Window; it reads live state from this component and the sibling
        /// controllers each frame, and null-conditional calls make a missing controller's buttons
        /// do nothing.
        /// </summary>
        private void DrawWindow(int id)
        {
            bool alarm = RtsBuilding.CityAlarmActive;
            // Prefers the emergency controller's label; without it the text falls back to wording
            // chosen by the alarm flag.
            string stateLabel = CityEmergencyStateController.Instance != null
                ? CityEmergencyStateController.Instance.EmergencyLabel
                : (alarm ? "THÀNH ĐANG BỊ TẤN CÔNG" : "THÀNH YÊN BÌNH");
            GUI.Label(new Rect(14f, 28f, 300f, 24f),
                alarm ? $"⚠ {stateLabel} • {RtsBuilding.CityAlarmRemaining:0.0} giây" : $"Trạng thái: {stateLabel}",
                alarm ? titleStyle : textStyle);
            int gateCount = FindObjectsByType<RtsBuilding>().Count(b =>
                b != null && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Gate && b.IsAlive);
            // Guard count and watch text fall back to 0 and the resting wording when
            // NightWatchController is absent.
            int guards = NightWatchController.Instance != null ? NightWatchController.Instance.GuardCount : 0;
            string watch = NightWatchController.Instance != null && NightWatchController.Instance.WatchActive
                ? "CANH ĐÊM" : "NGHỈ";
            GUI.Label(new Rect(14f, 52f, 300f, 22f),
                $"Cổng: {gateCount} • Dân sơ tán: {AutoEvacuatedCount} • Lính gác: {guards} [{watch}]", textStyle);
            if (GUI.Button(new Rect(14f, 82f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Warning, "RUNG CHUÔNG", "Báo động phòng thủ thành"), buttonStyle)) RaiseAlarm();
            if (GUI.Button(new Rect(166f, 82f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Return, "SƠ TÁN DÂN", "Sơ tán dân khỏi khu vực nguy hiểm"), buttonStyle)) AutoEvacuateWorkers();
            if (GUI.Button(new Rect(14f, 120f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "ĐÓNG MỌI CỔNG", "Đóng toàn bộ cổng thành"), buttonStyle)) CloseAllGates();
            if (GUI.Button(new Rect(166f, 120f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Unlock, "MỞ MỌI CỔNG", "Mở toàn bộ cổng thành"), buttonStyle)) OpenAllGates();
            if (GUI.Button(new Rect(14f, 158f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.UnloadUnit, "THẢ DÂN", "Cho dân đã sơ tán trở lại"), buttonStyle)) ReleaseEvacuatedWorkers();
            if (GUI.Button(new Rect(166f, 158f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Gate, "THÀNH MÔN", "Điều khiển thành môn"), buttonStyle))
                CapitalGateCommandController.Instance?.ShowPanel();
            // While a cooldown runs its button is disabled, so the click cannot reach UseHotOil;
            // the armory check still happens inside the method, and the locked icon only signals
            // it.
            GUI.enabled = Time.time >= hotOilReadyAt;
            if (GUI.Button(new Rect(14f, 198f, 142f, 30f), HasArmory()
                ? RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "DẦU NÓNG", "Dùng dầu nóng phòng thủ")
                : RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "DẦU NÓNG", "Cần Kho Vũ Khí"),
                buttonStyle)) UseHotOil();
            GUI.enabled = Time.time >= fireArrowReadyAt;
            if (GUI.Button(new Rect(166f, 198f, 150f, 30f), HasArmory()
                ? RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "HỎA TIỄN", "Dùng hỏa tiễn phòng thủ")
                : RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "HỎA TIỄN", "Cần Kho Vũ Khí"),
                buttonStyle)) UseFireArrows();
            // GUI.enabled is global IMGUI state, so it is restored here before the remaining
            // controls are drawn.
            GUI.enabled = true;
            // Remaining cooldowns are clamped at zero and shown as whole seconds.
            GUI.Label(new Rect(14f, 236f, 300f, 42f),
                $"Dầu nóng: {Mathf.Max(0f, hotOilReadyAt - Time.time):0}s  •  Hỏa tiễn: {Mathf.Max(0f, fireArrowReadyAt - Time.time):0}s",
                textStyle);

            CityGarrisonDoctrineController garrison = CityGarrisonDoctrineController.Instance;
            int warriors = garrison != null ? garrison.CurrentMilitaryGarrisonCount : 0;
            GUI.Label(new Rect(14f, 278f, 300f, 22f), $"Quân trú phòng: {warriors} • Tự động: {(garrison != null && garrison.AutoGarrison ? "BẬT" : "TẮT")}", textStyle);
            if (GUI.Button(new Rect(14f, 306f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Defense, "TRÚ PHÒNG", "Đưa quân vào thế trú phòng"), buttonStyle)) garrison?.MobilizeGarrison();
            if (GUI.Button(new Rect(166f, 306f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "XUẤT QUÂN", "Cho quân xuất thành"), buttonStyle)) garrison?.ReleaseMilitaryGarrison();
            if (GUI.Button(new Rect(14f, 344f, 302f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Defense, garrison != null && garrison.AutoGarrison ? "TỰ TRÚ PHÒNG: BẬT" : "TỰ TRÚ PHÒNG: TẮT", "Bật/tắt tự động trú phòng"), buttonStyle)) garrison?.ToggleAutoGarrison();
            if (GUI.Button(new Rect(14f, 382f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.AttackMove, "PHẢN KÍCH", "Phát động phản kích"), buttonStyle)) garrison?.CounterSortie();
            if (GUI.Button(new Rect(166f, 382f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.AttackMove, garrison != null && garrison.AutoCounterSortie ? "AUTO PHẢN KÍCH: BẬT" : "AUTO PHẢN KÍCH: TẮT", "Bật/tắt tự động phản kích"), buttonStyle)) garrison?.ToggleAutoCounterSortie();
            GUI.Label(new Rect(14f, 418f, 300f, 22f), $"Hồi phản kích: {(garrison != null ? garrison.SortieCooldownRemaining : 0):0}s", textStyle);

            CityReinforcementCommandController reinforcement = CityReinforcementCommandController.Instance;
            GUI.Label(new Rect(14f, 448f, 300f, 22f), $"Quân lệnh: {(reinforcement != null ? reinforcement.LastOrder : "Chưa sẵn sàng")}", textStyle);
            if (GUI.Button(new Rect(14f, 476f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Army, "VIỆN QUÂN", "Điều viện quân tới khu vực phòng thủ"), buttonStyle)) reinforcement?.DispatchReinforcements();
            if (GUI.Button(new Rect(166f, 476f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Army, reinforcement != null && reinforcement.AutoReinforce ? "AUTO VIỆN: BẬT" : "AUTO VIỆN: TẮT", "Bật/tắt tự động viện quân"), buttonStyle)) reinforcement?.ToggleAutoReinforce();
            GUI.Label(new Rect(14f, 512f, 300f, 22f), $"Hồi quân lệnh: {(reinforcement != null ? reinforcement.CooldownRemaining : 0):0}s", textStyle);
            ArmyWingCommandController wings = ArmyWingCommandController.Instance;
            GUI.Label(new Rect(14f, 540f, 300f, 22f), $"Bốn cánh: {(wings != null ? wings.LastWingOrder : "Chưa sẵn sàng")}", textStyle);
            if (GUI.Button(new Rect(14f, 568f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Formation, "BỐ TRÍ 4 CÁNH", "Bố trí lực lượng theo bốn cánh"), buttonStyle)) wings?.IssueWingOrders();
            if (GUI.Button(new Rect(166f, 568f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Formation, wings != null && wings.AutoWingCommand ? "AUTO CÁNH: BẬT" : "AUTO CÁNH: TẮT", "Bật/tắt tự động điều khiển bốn cánh"), buttonStyle)) wings?.ToggleAutoWingCommand();
            ArmyLogisticsController logistics = ArmyLogisticsController.Instance;
            GUI.Label(new Rect(14f, 608f, 300f, 22f), $"Quân lương: {(logistics != null ? logistics.LastStatus : "Chưa sẵn sàng")}", textStyle);
            if (GUI.Button(new Rect(14f, 636f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Food, "KIỂM TRA LƯƠNG", "Kiểm tra dự trữ lương thực phòng thủ"), buttonStyle)) logistics?.EvaluateNow();
            if (GUI.Button(new Rect(166f, 636f, 150f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Food, logistics != null && logistics.AutoSupply ? "AUTO LƯƠNG: BẬT" : "AUTO LƯƠNG: TẮT", "Bật/tắt tự động quân lương"), buttonStyle)) logistics?.ToggleAutoSupply();
            SupplyConvoyController convoy = SupplyConvoyController.Instance;
            GUI.Label(new Rect(14f, 674f, 300f, 22f), $"Vận lương: {(convoy != null ? convoy.Status : "Chưa sẵn sàng")}", textStyle);
            // The convoy button is disabled when the controller is missing or a convoy is already
            // out, so the unguarded DispatchToFront call is only reachable with a live controller.
            GUI.enabled = convoy != null && !convoy.ConvoyActive;
            if (GUI.Button(new Rect(14f, 702f, 302f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Move, "VẬN LƯƠNG RA TIỀN TUYẾN", "Xuất đoàn vận lương ra tiền tuyến"), buttonStyle)) convoy.DispatchToFront();
            GUI.enabled = true;
            // Only the top 26 pixels across the full 330 width act as a drag handle.
            GUI.DragWindow(new Rect(0f, 0f, 330f, 26f));
            // On mouse release the windowRect field is stored under the keys Awake reads.
            if (Event.current.type == EventType.MouseUp)
            {
                PlayerPrefs.SetFloat("RTS.CityDefense.X", windowRect.x);
                PlayerPrefs.SetFloat("RTS.CityDefense.Y", windowRect.y);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Created lazily because GUI.skin can only be read inside OnGUI; titleStyle is checked
        /// alone since all three styles are set together in this method.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            titleStyle.normal.textColor = new Color(1f, .68f, .18f);
            textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            textStyle.normal.textColor = new Color(.94f, .86f, .72f);
            buttonStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 12 };
        }
    }
}
