/*
 * Tracks rival heroes as intrigue targets and lets the player spend resources to lower their
 * loyalty, persuade them to defect, or run a timed counter-intelligence effort. Update lazily
 * resolves the hero, office and economy controllers, then every five seconds ScanTargets adds any
 * unrecruited faction hero not already tracked. Each target's IntelState is the only per-target
 * state, and it is changed solely by the button handlers drawn in OnGUI. Odds for both actions
 * come from the player's best available strategist. A turned target is only flagged here and
 * disappears from the list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class IntrigueDiplomacyController : MonoBehaviour
    {
        /// <summary>
        /// Per-target intelligence record. Loyalty and suspicion are kept on a 0–100 style scale.
        /// cooldownUntil is a Time.time value shared by both actions on that target.
        /// </summary>
        private sealed class IntelState
        {
            public string heroCode = "";
            public string heroName = "";
            public float estimatedLoyalty = 65f;
            public float suspicion;
            public bool exposed;
            public bool turned;
            public float cooldownUntil;
        }
        public static IntrigueDiplomacyController Instance { get; private set; }
        /// <summary>
        /// Keyed by hero code, case-insensitive. Entries are added once and never removed, so a
        /// later scan cannot reset a target's state.
        /// </summary>
        private readonly Dictionary<string, IntelState> targets = new Dictionary<string, IntelState>(System.StringComparer.OrdinalIgnoreCase);
        private HeroController heroes; private HeroAttributeController attrs;
        private Vector2 scroll;
        private float counterIntelUntil;
        private float nextScan;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            // References are re-resolved every frame until found, so this controller works even if
            // it starts before the others exist.
            if (!heroes) heroes = FindAnyObjectByType<HeroController>(); if (!attrs) attrs = HeroAttributeController.Instance;
            if (!offices) offices = HeroOfficeController.Instance; if (!economy) economy = FindAnyObjectByType<PlayerEconomy>();
            if (Time.time < nextScan) return;
            nextScan = Time.time + 5f; ScanTargets();
        }
        private HeroOfficeController offices; private PlayerEconomy economy;
        private void ScanTargets()
        {
            if (!heroes) return;
            foreach (HeroDataRecord h in heroes.FactionHeroes)
            {
                if (h == null || string.IsNullOrEmpty(h.code) || heroes.IsHeroRecruited(h.code) || targets.ContainsKey(h.code)) continue;
                int hash = Mathf.Abs(h.code.GetHashCode());
                // The seed values come from the code's hash: loyalty lands in 42–88 and suspicion
                // in 10–30. For example, hash 100 gives 42 + 6 = 48 loyalty and 10 + 16 = 26
                // suspicion.
                targets[h.code] = new IntelState { heroCode = h.code, heroName = h.name, estimatedLoyalty = 42f + (hash % 47), suspicion = 10f + (hash % 21) };
            }
        }
        private RtsHero BestStrategist()
        {
            // Picks the active hero with the highest Intelligence + Politics. When an office
            // controller exists, it skips heroes the office reports as unavailable for service.
            return FindObjectsByType<RtsHero>().Where(h => h != null && h.gameObject.activeInHierarchy && (offices == null || offices.IsAvailableForService(h.HeroCode))).OrderByDescending(h => h.Intelligence + h.Politics).FirstOrDefault();
        }
        /// <summary>
        /// Weights Intelligence 65% and Politics 35%, or falls back to 65 when no strategist is
        /// found.
        /// </summary>
        private float StrategyPower() { RtsHero h = BestStrategist(); return h != null ? h.Intelligence * 0.65f + h.Politics * 0.35f : 65f; }
        private void SowDiscord(IntelState t)
        {
            // Leaves the target untouched if it is cooling down or the economy is missing.
            if (!economy || Time.time < t.cooldownUntil) return;
            if (!economy.TrySpend(12, 0, 28)) { GameEventLog.Instance?.Add("Không đủ 12 lương + 28 vàng để Ly Gián."); return; }
            float power = StrategyPower();
            // Worked example: power 80, loyalty 60, suspicion 20 gives 0.28 + 0.12 − 0.06 = 0.34.
            // The clamp keeps the odds between 8% and 82%.
            float success = Mathf.Clamp(0.28f + (power - t.estimatedLoyalty) * 0.006f - t.suspicion * 0.003f, 0.08f, 0.82f);
            if (UnityEngine.Random.value <= success)
            {
                // Damage grows with power: power 80 removes 10.6 loyalty. Loyalty never drops
                // below 5.
                float damage = 7f + power * 0.045f;
                t.estimatedLoyalty = Mathf.Max(5f, t.estimatedLoyalty - damage);
                t.suspicion = Mathf.Min(100f, t.suspicion + 8f);
                GameEventLog.Instance?.Add("LY GIÁN thành công với " + t.heroName + ": trung thành ước tính -" + Mathf.RoundToInt(damage) + ".");
            }
            else
            {
                t.suspicion = Mathf.Min(100f, t.suspicion + 18f);
                // Exposure is re-evaluated only on failure. A success raises suspicion without
                // updating the flag.
                t.exposed = t.suspicion >= 65f;
                GameEventLog.Instance?.Add("LY GIÁN thất bại với " + t.heroName + (t.exposed ? " • Mưu kế đã bị lộ!" : "."));
            }
            // The cooldown applies after either outcome but not when the payment failed, since
            // that path returned early.
            t.cooldownUntil = Time.time + 35f;
        }
        private void Recruit(IntelState t)
        {
            if (!economy || Time.time < t.cooldownUntil) return;
            // Recruiting is refused above 38 estimated loyalty, so sowing discord usually has to
            // come first.
            if (t.estimatedLoyalty > 38f) { GameEventLog.Instance?.Add(t.heroName + " còn quá trung thành; nên Ly Gián trước."); return; }
            if (!economy.TrySpend(25, 0, 55)) { GameEventLog.Instance?.Add("Không đủ 25 lương + 55 vàng để Chiêu Hàng."); return; }
            float power = StrategyPower();
            // Example: loyalty 30, power 80, suspicion 30 gives 0.24 + 0.18 + 0.20 − 0.06 = 0.56,
            // clamped to 10%–88%.
            float success = Mathf.Clamp(0.24f + (40f - t.estimatedLoyalty) * 0.018f + power * 0.0025f - t.suspicion * 0.002f, 0.10f, 0.88f);
            if (UnityEngine.Random.value <= success)
            {
                t.turned = true;
                GameEventLog.Instance?.Add("CHIÊU HÀNG thành công: " + t.heroName + " chấp nhận quy thuận! Hãy vào Danh Tướng để hoàn tất tuyển dụng.");
                // Merit goes to the current best strategist, or to an empty code when none exists.
                if (offices) offices.AwardMerit(BestStrategist() != null ? BestStrategist().HeroCode : "", 45, "Chiêu hàng thành công");
            }
            else
            {
                t.suspicion = Mathf.Min(100f, t.suspicion + 22f);
                t.exposed = t.suspicion >= 65f;
                GameEventLog.Instance?.Add("CHIÊU HÀNG thất bại: " + t.heroName + " từ chối.");
            }
            t.cooldownUntil = Time.time + 50f;
        }
        private void CounterIntel()
        {
            if (!economy || Time.time < counterIntelUntil) return;
            if (!economy.TrySpend(15, 0, 30)) { GameEventLog.Instance?.Add("Không đủ tài nguyên để Phản Gián."); return; }
            // The timer starts as soon as payment succeeds. The button and EnemyIntrigueResistance
            // both read it.
            counterIntelUntil = Time.time + 90f;
            if (offices)
                foreach (RtsHero h in FindObjectsByType<RtsHero>())
                    if (h != null && h.gameObject.activeInHierarchy) offices.ApplyLoyaltyChange(h.HeroCode, 3f, "Phản Gián củng cố nội bộ");
            GameEventLog.Instance?.Add("PHẢN GIÁN được triển khai 90 giây: tăng cảnh giác và củng cố Trung Thành.");
        }
        /// <summary>
        /// Grants a flat 18 resistance while counter-intelligence is running, and 0 otherwise.
        /// </summary>
        public float EnemyIntrigueResistance() { return Time.time < counterIntelUntil ? 18f : 0f; }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return; if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            // The panel hugs the right side of the screen but never starts left of x = 380.
            Rect panel = new Rect(Mathf.Max(380, Screen.width - 770), 110, 365, 390);
            GUI.Box(panel, "MƯU LƯỢC • LY GIÁN • CHIÊU HÀNG");
            RtsHero strategist = BestStrategist();
            GUI.Label(new Rect(panel.x + 10, panel.y + 27, panel.width - 20, 18), "Mưu sĩ: " + (strategist != null ? strategist.HeroName : "Không có") + " • Mưu lực " + Mathf.RoundToInt(StrategyPower()));
            // Disabling the button while the effect runs blocks re-triggering. The flag is reset
            // afterwards so later GUI stays interactive.
            GUI.enabled = Time.time >= counterIntelUntil;
            if (GUI.Button(new Rect(panel.x + panel.width - 120, panel.y + 24, 110, 24), Time.time < counterIntelUntil ? RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "PHẢN GIÁN", "Phản gián đang hoạt động") : RtsUiIconRegistry.ContentWithText(UiIconId.Defense, "PHẢN GIÁN", "Kích hoạt phản gián"))) CounterIntel();
            GUI.enabled = true;
            Rect viewport = new Rect(panel.x + 8, panel.y + 54, panel.width - 16, panel.height - 62);
            // Turned targets are hidden, and at most the first 20 in dictionary order are listed.
            List<IntelState> visible = targets.Values.Where(x => !x.turned).Take(20).ToList();
            // Each row takes 94 px. The content is at least the viewport height, so the scroll
            // view does not collapse when the list is short.
            Rect content = new Rect(0, 0, viewport.width - 18, Mathf.Max(viewport.height - 4, visible.Count * 94));
            scroll = GUI.BeginScrollView(viewport, scroll, content);
            float y = 0;
            foreach (IntelState t in visible)
            {
                GUI.Box(new Rect(0, y, content.width, 86), GUIContent.none);
                GUI.Label(new Rect(8, y + 5, 190, 18), t.heroName + (t.exposed ? " • ĐÃ LỘ" : ""));
                GUI.Label(new Rect(8, y + 25, 205, 18), "Trung thành ước tính: " + Mathf.RoundToInt(t.estimatedLoyalty));
                GUI.Label(new Rect(8, y + 44, 205, 18), "Nghi ngờ: " + Mathf.RoundToInt(t.suspicion) + "%");
                GUI.enabled = Time.time >= t.cooldownUntil;
                if (GUI.Button(new Rect(content.width - 116, y + 7, 108, 24), "LY GIÁN")) SowDiscord(t);
                if (GUI.Button(new Rect(content.width - 116, y + 37, 108, 24), RtsUiIconRegistry.ContentWithText(UiIconId.RecruitmentHall, "CHIÊU HÀNG", "Thuyết phục mục tiêu đầu hàng"))) Recruit(t);
                GUI.enabled = true;
                y += 94;
            }
            GUI.EndScrollView();
        }
    }
}
