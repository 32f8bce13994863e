/*
 * Runs one spy agent per faction. Every few seconds each ready agent picks the hostile faction
 * with the strongest command staff and, if the two armies are close, rolls an infiltration against
 * that faction's guard and counter-intelligence. The roll margin sorts the outcome into four
 * bands: an assassination attempt, disruption, capture or counter-kill. Each band changes the
 * target's staff, legitimacy or counter-intelligence, or the agent's cooldown and loyalty. Seed
 * fills all three tables once and is re-called from Update and every public getter, so they are
 * populated whenever read. Each outcome becomes the latest event, shown in the GUI panel and sent
 * to the game log.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class EspionageAssassinationController : MonoBehaviour
    {
        /// <summary>
        /// Per-faction agent record. nextReady is the Time.time at which the agent may start
        /// another mission, and loyalty is lowered on counter-kills.
        /// </summary>
        private sealed class SpyAgent
        {
            public string code = ""; public string name = ""; public string faction = "";
            public int stealth; public int combat; public int loyalty; public float nextReady; public SpyMissionResult lastResult;
        }

        public static EspionageAssassinationController Instance { get; private set; }
        /// <summary>
        /// Keyed by faction id and compared case-insensitively, as are the guard and
        /// counter-intelligence tables below.
        /// </summary>
        private readonly Dictionary<string, SpyAgent> agents = new Dictionary<string, SpyAgent>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> guard = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> counterIntel = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        private float nextThink;
        private string lastEvent = "Chưa có nhiệm vụ ám sát.";

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { Seed(); }

        private void Seed()
        {
            // Returns early once agents exist, so repeated calls from Update and the getters never
            // reset guard or counter-intelligence values raised since.
            if (agents.Count > 0) return;
            Add("wei", "shadow_wei", "Hắc Vệ Ngụy", 82, 70, 88);
            Add("shu", "shadow_shu", "Ảnh Vệ Thục", 86, 73, 94);
            Add("wu", "shadow_wu", "Dạ Vệ Ngô", 88, 68, 91);
            guard["wei"] = 64f; guard["shu"] = 70f; guard["wu"] = 68f;
            counterIntel["wei"] = 72f; counterIntel["shu"] = 76f; counterIntel["wu"] = 74f;
        }

        private void Add(string f, string c, string n, int stealth, int combat, int loyalty)
        { agents[f] = new SpyAgent { faction=f, code=c, name=n, stealth=stealth, combat=combat, loyalty=loyalty }; }

        private void Update()
        {
            // Agents are only considered every 6 seconds, and each agent's own cooldown is checked
            // separately below.
            if (Time.time < nextThink) return;
            nextThink = Time.time + 6f;
            Seed();
            foreach (SpyAgent a in agents.Values)
            {
                if (Time.time < a.nextReady) continue;
                string target = ChooseTarget(a.faction);
                if (string.IsNullOrEmpty(target)) continue;
                // A mission is only attempted when the two faction armies are within 48 units of
                // each other.
                if (Vector3.Distance(StandingFactionArmyController.Instance.GetArmyPosition(a.faction), StandingFactionArmyController.Instance.GetArmyPosition(target)) > 48f)
                    continue;
                // The 38-second cooldown is set before the mission runs. RunMission overwrites it
                // with 65 or 90 seconds on capture or counter-kill, so those later values win.
                a.nextReady = Time.time + 38f;
                RunMission(a, target);
            }
        }

        /// <summary>
        /// Scores each hostile faction other than the caller as commander command plus 0.8 times
        /// strategist intelligence, with a missing officer counting 0. Only a strictly greater
        /// score replaces the best, so ties keep the earlier faction in wei, shu, wu order, and an
        /// empty string means there is no hostile target.
        /// </summary>
        private string ChooseTarget(string faction)
        {
            string best = ""; float bestScore = float.MinValue;
            foreach (string other in new[] { "wei", "shu", "wu" })
            {
                if (other == faction || !FactionCombatRules.AreHostile(faction, other)) continue;
                ArmyCommandStaffController.Officer commander = ArmyCommandStaffController.Instance?.GetOfficer(other, CommandStaffRole.Commander);
                ArmyCommandStaffController.Officer strategist = ArmyCommandStaffController.Instance?.GetOfficer(other, CommandStaffRole.Strategist);
                float score = (commander != null ? commander.command : 0f) + (strategist != null ? strategist.intelligence * 0.8f : 0f);
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }

        private void RunMission(SpyAgent a, string targetFaction)
        {
            float gd = guard.TryGetValue(targetFaction, out float x) ? x : 65f;
            float ci = counterIntel.TryGetValue(targetFaction, out float y) ? y : 70f;
            // With seed values, the shu agent (stealth 86, loyalty 94) attacks at 49.88 + 11.28 =
            // 61.16 ±12, while wei (guard 64, counter-intel 72) defends at 21.76 + 31.68 = 53.44
            // ±10. The expected margin of about 7.7 therefore lands in the disruption band.
            float attack = a.stealth * 0.58f + a.loyalty * 0.12f + UnityEngine.Random.Range(-12f, 12f);
            float defense = gd * 0.34f + ci * 0.44f + UnityEngine.Random.Range(-10f, 10f);
            float margin = attack - defense;

            // A margin of 18 or more triggers an assassination attempt. Without a command staff
            // controller it counts as a miss and the agent is only wounded.
            if (margin >= 18f)
            {
                bool hit = ArmyCommandStaffController.Instance != null && ArmyCommandStaffController.Instance.AttemptAssassination(targetFaction, 0.55f);
                a.lastResult = hit ? SpyMissionResult.Success : SpyMissionResult.Wounded;
                lastEvent = a.name + " đột nhập " + FactionVisualRegistry.ShortName(targetFaction) + (hit ? " và đánh trúng mục tiêu." : " nhưng mục tiêu thoát.");
                if (hit) FactionCollapseRestorationController.Instance?.AdjustLegitimacy(targetFaction, -2f, "Biến cố ám sát");
            }
            else if (margin >= 2f)
            {
                // A margin from 2 up to 18 brings no assassination, and the target only loses 2
                // loyalty.
                ArmyCommandStaffController.Instance?.ReduceLoyalty(targetFaction, 2);
                a.lastResult = SpyMissionResult.Wounded;
                lastEvent = a.name + " bị phát hiện, rút lui sau khi gây hỗn loạn.";
            }
            else if (margin > -16f)
            {
                // A margin above -16 up to 2 is a capture. The target's counter-intelligence rises
                // by 3, capped at 100, which makes later missions against it harder.
                a.lastResult = SpyMissionResult.Captured;
                a.nextReady = Time.time + 65f;
                lastEvent = a.name + " bị Hộ Vệ " + FactionVisualRegistry.ShortName(targetFaction) + " bắt giữ.";
                counterIntel[targetFaction] = Mathf.Min(100f, ci + 3f);
            }
            else
            {
                // A margin of -16 or lower means the agent is killed in the field. That gives the
                // longest cooldown and cuts loyalty by 5, never below 35.
                a.lastResult = SpyMissionResult.CounterKilled;
                a.nextReady = Time.time + 90f;
                lastEvent = a.name + " bị phản sát trong nhiệm vụ.";
                a.loyalty = Mathf.Max(35, a.loyalty - 5);
            }
            GameEventLog.Instance?.Add("MẬT VỤ: " + lastEvent);
        }

        /// <summary>
        /// An unknown faction reads as guard 65 and counter-intelligence 70, the same defaults
        /// RunMission uses.
        /// </summary>
        public float GuardStrength(string faction) { Seed(); return guard.TryGetValue(faction, out float v) ? v : 65f; }
        public float CounterIntel(string faction) { Seed(); return counterIntel.TryGetValue(faction, out float v) ? v : 70f; }
        public void ImproveDefense(string faction, float amount)
        {
            Seed();
            // Starts from the current value or default, and counter-intelligence gains 0.65 of the
            // amount. For example, the GUI's 4 adds 4 guard and 2.6 counter-intelligence, each
            // clamped to 0–100.
            guard[faction] = Mathf.Clamp(GuardStrength(faction) + amount, 0f, 100f);
            counterIntel[faction] = Mathf.Clamp(CounterIntel(faction) + amount * 0.65f, 0f, 100f);
            GameEventLog.Instance?.Add("PHẢN GIÁN: " + FactionVisualRegistry.ShortName(faction) + " tăng cường Hộ Vệ và Trinh Sát.");
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return; // V54.31: ẩn HUD tự chờ để tránh chồng lớp
            // The panel is anchored to the right screen edge at a fixed 712 pixels from the top,
            // with rows 21 pixels apart.
            Rect r = new Rect(Screen.width - 455f, 712f, 435f, 118f);
            GUI.Box(r, "ÁM SÁT • HỘ VỆ • PHẢN GIÁN");
            GUI.Label(new Rect(r.x + 12f, r.y + 27f, 408f, 20f), lastEvent);
            float y = r.y + 52f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                GUI.Label(new Rect(r.x + 12f, y, 270f, 20f), FactionVisualRegistry.ShortName(f)
                    + " • Hộ Vệ " + Mathf.RoundToInt(GuardStrength(f)) + " • Phản Gián " + Mathf.RoundToInt(CounterIntel(f)));
                if (GUI.Button(new Rect(r.x + 320f, y - 2f, 98f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Defense, "TĂNG CƯỜNG", "Tăng cường phản gián/phòng thủ")))
                    ImproveDefense(f, 4f);
                y += 21f;
            }
        }
    }
}
