/*
 * Keeps a case-insensitive map from office code to hero code, saves each entry under its own
 * PlayerPrefs key and reloads the entries for enabled offices in Awake. Appoint checks that the
 * hero is recruited, removes the hero from any office it already holds, saves the change, and
 * passes commander-in-chief appointments on to the command center. Wing orders and the timed
 * defense aura find the appointed hero in the scene. They derive attack, armor and speed from its
 * Command, the office multipliers and its specialty fit, then buff the nearest units up to a
 * capacity. An IMGUI window lets the player select an office and appoint or vacate heroes once a
 * recruitment hall exists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Data-driven hero appointment layer.
    /// </summary>
    public sealed class HeroOfficeAppointmentController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older copy does not clear a newer one.
        /// </summary>
        public static HeroOfficeAppointmentController Instance { get; private set; }
        public bool PanelOpen => panelOpen;

        /// <summary>
        /// Keys are office codes and values are hero codes. Keys compare case-insensitively, so
        /// "Commander_In_Chief" and "commander_in_chief" address the same entry.
        /// </summary>
        private readonly Dictionary<string, string> appointments = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private Rect windowRect = new Rect(530f, 70f, 620f, 590f);
        private Vector2 scroll;
        private bool panelOpen;
        /// <summary>
        /// Preselected so the window shows details for this office before the player clicks
        /// anything.
        /// </summary>
        private string selectedOfficeCode = "commander_in_chief";
        /// <summary>
        /// Time.time at which the next aura pulse may run. It starts at 0, so the first frame of an
        /// alarm pulses at once.
        /// </summary>
        private float nextDefenseAura;

        private void Awake()
        {
            Instance = this;
            foreach (var office in ThreeKingdomsGameData.GetHeroOffices())
            {
                // Disabled offices are not loaded, so their saved appointments are ignored, but
                // their PlayerPrefs keys are left in place.
                if (office == null || office.enabled == 0) continue;
                // A missing key yields an empty string, and blank values are skipped, so the
                // office stays vacant.
                string code = PlayerPrefs.GetString(PrefKey(office.officeCode), string.Empty);
                if (!string.IsNullOrWhiteSpace(code)) appointments[office.officeCode] = code;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Pulses every 5 seconds while the alarm holds. Each buff lasts 6 seconds, so
            // consecutive pulses overlap by about a second and the buff does not lapse.
            if (RtsBuilding.CityAlarmActive && Time.time >= nextDefenseAura)
            {
                nextDefenseAura = Time.time + 5f;
                ApplyDefenseGeneralAura();
            }
        }

        public void TogglePanel(bool visible) { panelOpen = visible; }

        public string GetHeroCode(string officeCode)
        {
            // Returns an empty string, never null, for a blank or unappointed office.
            return string.IsNullOrWhiteSpace(officeCode) || !appointments.TryGetValue(officeCode, out string code) ? string.Empty : code;
        }

        public RtsHero GetHero(string officeCode)
        {
            string code = GetHeroCode(officeCode);
            // Scans every RtsHero in the scene on each call. It returns null when the appointed
            // hero is not currently spawned.
            return string.IsNullOrWhiteSpace(code) ? null : FindObjectsByType<RtsHero>().FirstOrDefault(h => h != null && string.Equals(h.HeroCode, code, System.StringComparison.OrdinalIgnoreCase));
        }

        public HeroOfficeDataRecord GetOffice(string officeCode) { return ThreeKingdomsGameData.GetHeroOffice(officeCode); }

        public bool Appoint(string officeCode, string heroCode)
        {
            var office = GetOffice(officeCode);
            var hero = ThreeKingdomsGameData.GetHeroByCode(heroCode);
            var recruiter = HeroController.Instance;
            // Returns false without changing anything if the office or hero is unknown, no
            // HeroController exists, or the hero is not recruited.
            if (office == null || hero == null || recruiter == null || !recruiter.IsHeroRecruited(heroCode)) return false;

            // ToArray collects the matching keys first, so removing them does not modify the
            // dictionary during enumeration. Re-appointing a hero to the office it already holds
            // removes the entry and then writes it again.
            foreach (string oldOffice in appointments.Where(kv => string.Equals(kv.Value, heroCode, System.StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToArray())
            {
                appointments.Remove(oldOffice);
                PlayerPrefs.DeleteKey(PrefKey(oldOffice));
            }
            // Stores the canonical codes from the data records rather than the caller's strings,
            // so differently cased input is normalised.
            appointments[office.officeCode] = hero.code;
            PlayerPrefs.SetString(PrefKey(office.officeCode), hero.code);
            PlayerPrefs.Save();
            // Only this office is mirrored to the command center.
            if (office.officeCode == "commander_in_chief") HeroCommandCenterController.Instance?.Appoint(hero.code);
            GameEventLog.Instance?.Add("BỔ NHIỆM: " + hero.name + " → " + office.name + ".");
            return true;
        }

        public void Vacate(string officeCode)
        {
            var office = GetOffice(officeCode);
            appointments.Remove(officeCode);
            PlayerPrefs.DeleteKey(PrefKey(officeCode));
            PlayerPrefs.Save();
            if (office != null) GameEventLog.Instance?.Add("Bãi nhiệm chức " + office.name + ".");
        }

        public RtsHero GetWingCommander(ArmyWing wing)
        {
            // Rear, Center and Vanguard map to their governor offices, and any other wing maps to
            // cavalry_commandant.
            string code = wing == ArmyWing.Rear ? "rear_governor" : (wing == ArmyWing.Center ? "center_governor" : (wing == ArmyWing.Vanguard ? "vanguard_governor" : "cavalry_commandant"));
            var hero = GetHero(code);
            // Falls back to the commander-in-chief when the wing office is vacant or its hero is
            // not in the scene.
            return hero != null ? hero : GetHero("commander_in_chief");
        }

        public void ApplyOfficeCommand(ArmyWing wing, List<RtsUnit> units, float duration = 16f)
        {
            if (units == null || units.Count == 0) return;
            var wingHero = GetWingCommander(wing);
            if (wingHero == null) return;
            var heroRecord = ThreeKingdomsGameData.GetHeroByCode(wingHero.HeroCode);
            string officeCode = wing == ArmyWing.Rear ? "rear_governor" : (wing == ArmyWing.Center ? "center_governor" : (wing == ArmyWing.Vanguard ? "vanguard_governor" : "cavalry_commandant"));
            // The office record falls back only when the wing office itself is missing. A
            // commander-in-chief standing in for a vacant wing therefore still uses that wing
            // office's multipliers.
            var office = GetOffice(officeCode) ?? GetOffice("commander_in_chief");
            if (heroRecord == null || office == null) return;

            var specs = ThreeKingdomsGameData.GetHeroSpecialties(heroRecord.id);
            float fit = SpecialtyMultiplier(specs, office.preferredSpecialty);
            int command = Mathf.Clamp(wingHero.Command, 1, 150);
            // Example: Command 80, capacityBonus 2 and a best specialty bonus of 3 give 4+10+2+3 =
            // 19 units, clamped to 4..42.
            int capacity = Mathf.Clamp(4 + command / 8 + office.capacityBonus + (specs.Length > 0 ? specs.Max(s => s.commandCapacityBonus) : 0), 4, 42);
            // With Command 80, commandMultiplier 1 and fit 1.2, the result is 1 + 80*0.00035*1.2 =
            // 1.0336. The next line only scales it up, because an attackMultiplier below 1 is
            // treated as 1.
            float atk = 1f + command * 0.00035f * office.commandMultiplier * fit;
            atk *= Mathf.Max(1f, office.attackMultiplier);
            // Additive rather than a multiplier. Command 80 and fit 1.2 give 80*0.012*1.2 = 1.152,
            // plus armorBonus.
            float armor = command * 0.012f * office.commandMultiplier * fit + office.armorBonus;
            // Only Command above 70 counts. Command 80 with fit 1.2 gives 1.0144, and the cap is
            // reached at Command 150 with fit 1.3, giving 1.1248.
            float speed = 1f + Mathf.Clamp(command - 70, 0, 80) * 0.0012f * fit;
            int assigned = 0;
            // Living units nearest the commander are taken first, up to capacity; farther units
            // get neither the assignment nor the buff.
            foreach (var unit in units.Where(u => u != null && u.IsAlive).OrderBy(u => (u.transform.position - wingHero.transform.position).sqrMagnitude).Take(capacity))
            {
                unit.AssignToHeroArmy(wingHero.HeroCode);
                unit.ApplyArmyCommand(duration, atk, armor, speed);
                assigned++;
            }
            if (assigned > 0) GameEventLog.Instance?.Add(office.name + " " + wingHero.HeroName + " hiệu lệnh " + assigned + " quân.");
        }

        private void ApplyDefenseGeneralAura()
        {
            var hero = GetHero("defense_general");
            var office = GetOffice("defense_general");
            if (hero == null || office == null) return;
            var record = ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode);
            if (record == null) return;
            // Fit is always measured against "defense", not against the office's preferred
            // specialty.
            float fit = SpecialtyMultiplier(ThreeKingdomsGameData.GetHeroSpecialties(record.id), "defense");
            int command = Mathf.Clamp(hero.Command, 1, 150);
            // No specialty capacity bonus applies here. The floor is 6 and the cap is 40, so
            // Command 80 gives 16 plus capacityBonus.
            int capacity = Mathf.Clamp(6 + command / 8 + office.capacityBonus, 6, 40);
            float armor = command * 0.012f * office.commandMultiplier * fit + office.armorBonus;
            float atk = 1f + command * 0.00028f * office.commandMultiplier * fit;
            // Guard posts are the living player gates, watch towers and town centers.
            var posts = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive && (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.WatchTower || b.Type == RtsBuildingType.TownCenter)).ToArray();
            // Selects non-worker, non-siege player units within 15 units of any post (compared
            // squared, against 225), takes the nearest to the hero first, and leaves speed at 1.
            foreach (var unit in FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.Team == RtsTeam.Player && u.IsAlive && u.Role != RtsUnitRole.Worker && u.Role != RtsUnitRole.Siege && posts.Any(p => (u.transform.position - p.transform.position).sqrMagnitude <= 15f * 15f)).OrderBy(u => (u.transform.position - hero.transform.position).sqrMagnitude).Take(capacity).ToList())
                unit.ApplyArmyCommand(6f, atk, armor, 1f);
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!panelOpen) return;
            // GUI.Window returns the dragged rectangle, and storing it back keeps the window where
            // the player left it.
            windowRect = GUI.Window(8260, windowRect, DrawWindow, "CHIÊU HIỀN QUÁN — BỔ NHIỆM CHỨC VỤ");
        }

        private void DrawWindow(int id)
        {
            var recruiter = HeroController.Instance;
            // Without a finished recruitment hall, the window shows only a notice, a close button
            // and the drag strip.
            if (recruiter == null || !recruiter.HasRecruitmentHall)
            {
                GUI.Label(new Rect(18f, 38f, 560f, 40f), "Cần Chiêu Hiền Quán hoàn thiện để bổ nhiệm chức vụ.");
                if (GUI.Button(new Rect(475f, 535f, 120f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng bảng chức vụ quân sự"))) panelOpen = false;
                GUI.DragWindow(new Rect(0f, 0f, 620f, 28f));
                return;
            }
            var offices = ThreeKingdomsGameData.GetHeroOffices().Where(o => o != null && o.enabled != 0).ToArray();
            GUI.Label(new Rect(18f, 34f, 580f, 24f), "CHỨC VỤ QUÂN SỰ — dữ liệu chức vụ lấy từ Server DB");
            for (int i = 0; i < offices.Length; i++)
            {
                var office = offices[i];
                // Three columns 195 apart and rows 58 apart. For example, i=4 lands at x=213,
                // y=122.
                float x = 18 + (i % 3) * 195, y = 64 + (i / 3) * 58;
                bool selected = string.Equals(selectedOfficeCode, office.officeCode, System.StringComparison.OrdinalIgnoreCase);
                var hero = ThreeKingdomsGameData.GetHeroByCode(GetHeroCode(office.officeCode));
                string label = office.name + "\n" + (hero != null ? hero.name : "[Trống]");
                // Saving and restoring the color confines the selection tint to this one button.
                var previousColor = GUI.color;
                if (selected) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
                var officeContent = RtsUiIconRegistry.ContentWithText(UiIconId.Commander, label, selected ? "Chức vụ đang chọn" : "Chọn chức vụ quân sự");
                if (GUI.Button(new Rect(x, y, 185f, 50f), officeContent)) selectedOfficeCode = office.officeCode;
                GUI.color = previousColor;
                if (selected) GUI.Label(new Rect(x + 2f, y + 48f, 180f, 18f), "Đang chọn");
            }
            // If the selected code matches no office record, the description line is omitted.
            var officeData = GetOffice(selectedOfficeCode);
            if (officeData != null) GUI.Label(new Rect(18f, 188f, 575f, 44f), officeData.description + "\nSở trường ưu tiên: " + SpecialtyVietnamese(officeData.preferredSpecialty) + " • Sức chứa +" + officeData.capacityBonus);

            var heroes = recruiter.FactionHeroes ?? System.Array.Empty<HeroDataRecord>();
            var viewport = new Rect(16f, 242f, 588f, 240f);
            // Each hero row is 58 high, and the content is at least 230 high. Five heroes (290)
            // exceed the 240-high viewport and make it scroll.
            var content = new Rect(0f, 0f, 560f, Mathf.Max(230, heroes.Length * 58));
            scroll = GUI.BeginScrollView(viewport, scroll, content);
            // The finally block keeps BeginScrollView and EndScrollView balanced and restores
            // GUI.enabled even if a row throws.
            try
            {
                for (int i = 0; i < heroes.Length; i++)
                {
                    var hero = heroes[i];
                    if (hero == null) continue;
                    float y = i * 58f;
                    bool recruited = recruiter.IsHeroRecruited(hero.code);
                    bool current = string.Equals(GetHeroCode(selectedOfficeCode), hero.code, System.StringComparison.OrdinalIgnoreCase);
                    var specs = ThreeKingdomsGameData.GetHeroSpecialties(hero.id);
                    GUI.Box(new Rect(0, y, 545, 53), GUIContent.none);
                    GUI.Label(new Rect(7, y + 5, 325, 20), hero.name + " • Võ " + hero.martial + " • Trí " + hero.intelligence + " • Thống " + hero.command);
                    GUI.Label(new Rect(7, y + 27, 325, 18), "Sở trường: " + SpecialtyText(specs));
                    // Unrecruited heroes are listed with their button disabled; Appoint also
                    // checks recruitment again.
                    GUI.enabled = recruited;
                    // Clicking the current holder does nothing because of the !current check.
                    if (GUI.Button(new Rect(382, y + 9, 150, 34), current
                        ? RtsUiIconRegistry.ContentWithText(UiIconId.Selected, "ĐANG GIỮ CHỨC", "Đang giữ chức vụ")
                        : RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "BỔ NHIỆM", "Bổ nhiệm vào chức vụ")) && !current) Appoint(selectedOfficeCode, hero.code);
                    GUI.enabled = true;
                }
            }
            finally
            {
                GUI.enabled = true;
                GUI.EndScrollView();
            }
            // Vacating an already empty office still deletes its key and logs the message when the
            // office is known.
            if (GUI.Button(new Rect(18f, 504f, 170f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.Cancel, "BÃI NHIỆM", "Bãi nhiệm chức vụ đang chọn"))) Vacate(selectedOfficeCode);
            if (GUI.Button(new Rect(475f, 535f, 120f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng bảng chức vụ quân sự"))) panelOpen = false;
            GUI.DragWindow(new Rect(0f, 0f, 620f, 28f));
        }

        private static float SpecialtyMultiplier(HeroUnitSpecialtyRecord[] rows, string specialty)
        {
            // Starting at 1 means no specialty can reduce a stat. Rows for the requested specialty
            // or for "command" both count, and the highest effectiveness wins, capped at 1.30. For
            // example, defense 1.15 with command 1.4 yields 1.30.
            float value = 1f;
            if (rows == null) return value;
            foreach (var row in rows)
                if (row != null && row.enabled != 0 && (string.Equals(row.specialty, specialty, System.StringComparison.OrdinalIgnoreCase) || string.Equals(row.specialty, "command", System.StringComparison.OrdinalIgnoreCase)))
                    value = Mathf.Max(value, row.effectiveness);
            return Mathf.Clamp(value, 1f, 1.30f);
        }

        private static string SpecialtyText(HeroUnitSpecialtyRecord[] specs)
        {
            if (specs == null || specs.Length == 0) return "Tổng hợp";
            // Shows the two most effective specialties with two decimals, for example "x1.25".
            return string.Join(", ", specs.OrderByDescending(s => s.effectiveness).Take(2).Select(s => SpecialtyVietnamese(s.specialty) + " x" + s.effectiveness.ToString("0.00")));
        }

        private static string SpecialtyVietnamese(string value)
        {
            if (string.Equals(value, "infantry", System.StringComparison.OrdinalIgnoreCase)) return "Bộ binh";
            if (string.Equals(value, "cavalry", System.StringComparison.OrdinalIgnoreCase)) return "Kỵ binh";
            if (string.Equals(value, "ranged", System.StringComparison.OrdinalIgnoreCase)) return "Cung/Nỏ";
            if (string.Equals(value, "siege", System.StringComparison.OrdinalIgnoreCase)) return "Công thành";
            if (string.Equals(value, "defense", System.StringComparison.OrdinalIgnoreCase)) return "Phòng thủ";
            if (string.Equals(value, "command", System.StringComparison.OrdinalIgnoreCase)) return "Tổng chỉ huy";
            // Unknown specialties pass through unchanged, and null becomes an empty string.
            return value ?? "";
        }

        /// <summary>
        /// Each office has its own key, so Vacate or a reassignment deletes only that office's
        /// saved hero.
        /// </summary>
        private static string PrefKey(string officeCode) { return "RTS.HeroOffice." + officeCode; }
    }
}
