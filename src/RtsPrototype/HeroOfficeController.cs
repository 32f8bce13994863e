/*
 * Tracks each hero's merit, rank, loyalty and departure in a table created on demand, and turns
 * rank into stipend, command, politics and damage bonuses that other code reads through the public
 * getters. Update finds the hero and economy controllers lazily and runs two timers. Every 3
 * seconds merit is raised from live hero units and loyalty drifts upward. Every 30 seconds
 * stipends are paid and then the loyalty crisis check runs, so a failed payday already counts in
 * that same crisis pass. The OnGUI panel lists recruited heroes and offers promotion and
 * appeasement, which go through the same checks as the code paths.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace RtsPrototype
{
    public sealed class HeroOfficeController : MonoBehaviour
    {
        public static HeroOfficeController Instance { get; private set; }

        /// <summary>
        /// One step of the rank ladder; minMerit is the merit needed to be promoted into this rank,
        /// and armyDamage is returned as a multiplier, 1.0 at the lowest rank.
        /// </summary>
        private sealed class Rank
        {
            public string code;
            public string name;
            public int minMerit;
            public int stipend;
            public int commandCapacity;
            public int politicsBonus;
            public float armyDamage;
        }

        /// <summary>
        /// Mutable per-hero record; a new one starts at the first rank with 72 loyalty, zero merit
        /// and no cooldowns pending.
        /// </summary>
        private sealed class State
        {
            public int merit;
            public string rankCode = "dui_truong";
            public float loyalty = 72f;
            public float nextPromoteAt;
            public int unpaidTicks;
            public int lowLoyaltyTicks;
            public bool departed;
            public bool defected;
            public float appeaseReadyAt;
        }

        private HeroController heroes;
        private PlayerEconomy economy;
        private Vector2 scroll;
        private float nextSalary;
        private float nextRefresh;

        /// <summary>
        /// Order is the promotion order: Promote always moves to the next index, minMerit rises
        /// along the array, and GetRank and RankIndex fall back to index 0 for an unknown code.
        /// </summary>
        private readonly Rank[] ranks =
        {
            new Rank { code="dui_truong", name="Đội Trưởng", minMerit=0, stipend=2, commandCapacity=0, politicsBonus=0, armyDamage=1.000f },
            new Rank { code="du_uy", name="Đô Úy", minMerit=120, stipend=5, commandCapacity=2, politicsBonus=2, armyDamage=1.020f },
            new Rank { code="xiao_wei", name="Hiệu Úy", minMerit=280, stipend=8, commandCapacity=4, politicsBonus=3, armyDamage=1.035f },
            new Rank { code="jiang_jun", name="Tướng Quân", minMerit=520, stipend=12, commandCapacity=7, politicsBonus=5, armyDamage=1.050f },
            new Rank { code="da_jiang", name="Đại Tướng", minMerit=900, stipend=18, commandCapacity=10, politicsBonus=7, armyDamage=1.070f }
        };

        /// <summary>
        /// Case-insensitive keys, so codes differing only in letter case share one State.
        /// </summary>
        private readonly Dictionary<string, State> states = new Dictionary<string, State>(System.StringComparer.OrdinalIgnoreCase);

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Both timers start at 0, so the first frame after the controllers exist refreshes merit
        /// and pays stipends at once.
        /// </summary>
        private void Update()
        {
            if (heroes == null) heroes = Object.FindAnyObjectByType<HeroController>();
            if (economy == null) economy = Object.FindAnyObjectByType<PlayerEconomy>();

            if (Time.time >= nextRefresh)
            {
                nextRefresh = Time.time + 3f;
                RefreshMeritFromProgress();
            }

            if (Time.time >= nextSalary)
            {
                nextSalary = Time.time + 30f;
                PayStipends();
                ProcessLoyaltyCrisis();
            }
        }

        /// <summary>
        /// Creates a default State only when none exists, leaving existing progress untouched; null
        /// or empty codes create nothing.
        /// </summary>
        private void Ensure(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode) || states.ContainsKey(heroCode)) return;
            states[heroCode] = new State();
        }

        private void RefreshMeritFromProgress()
        {
            RtsHero[] units = Object.FindObjectsByType<RtsHero>();
            foreach (RtsHero unit in units)
            {
                if (unit == null || string.IsNullOrEmpty(unit.HeroCode)) continue;
                Ensure(unit.HeroCode);
                State s = states[unit.HeroCode];
                // Example: Level 5, SkillLevel 2 and Experience 100 give 90 + 48 + 8 (integer
                // division) = 146, and being a corps commander adds 35 for 181.
                int target = unit.Level * 18 + unit.SkillLevel * 24 + Mathf.Max(0, unit.Experience / 12);
                if (unit.IsCorpsCommander) target += 35;
                // Merit only ratchets upward here, so merit added by AwardMerit above the formula
                // value is kept until progress overtakes it.
                s.merit = Mathf.Max(s.merit, target);
                Rank rank = GetRank(s.rankCode);
                // Ranks paying a stipend of 8 or more gain 0.03 per refresh, lower ranks 0.01; the
                // clamp also lifts any loyalty below 35 back to 35 for heroes with a unit found
                // this pass.
                s.loyalty = Mathf.Clamp(s.loyalty + (rank.stipend >= 8 ? 0.030f : 0.010f), 35f, 100f);
            }
        }

        private void PayStipends()
        {
            // Without both controllers no payday happens, and no loyalty changes from it.
            if (heroes == null || economy == null) return;
            int total = 0;
            // Sums stipends only for recruited faction heroes that have not departed.
            foreach (HeroDataRecord row in heroes.FactionHeroes)
            {
                if (row == null || !heroes.IsHeroRecruited(row.code)) continue;
                Ensure(row.code);
                if (!states[row.code].departed) total += GetRank(states[row.code].rankCode).stipend;
            }
            if (total <= 0) return;
            // Spends the whole total as the third resource amount in one call; there is no partial
            // payment.
            if (economy.TrySpend(0, 0, total))
            {
                // Rewards every non-departed State in the table, which can include heroes whose
                // stipend was not counted, such as codes created by the getters.
                foreach (State s in states.Values)
                {
                    if (s.departed) continue;
                    s.loyalty = Mathf.Min(100f, s.loyalty + 0.4f);
                    s.unpaidTicks = 0;
                }
                GameEventLog.Instance?.Add("BỔNG LỘC: chi " + total + " vàng cho quan tướng.");
            }
            else
            {
                foreach (State s in states.Values)
                {
                    if (s.departed) continue;
                    // Each failed payday costs 4 loyalty with a floor of 5, e.g. 72 falls to 68,
                    // and adds one unpaid period shown in the panel.
                    s.loyalty = Mathf.Max(5f, s.loyalty - 4f);
                    s.unpaidTicks++;
                }
                GameEventLog.Instance?.Add("THIẾU BỔNG: không đủ " + total + " vàng, lòng trung thành quan tướng giảm.");
            }
        }

        /// <summary>
        /// Uses case-sensitive string equality, unlike the table keys.
        /// </summary>
        private Rank GetRank(string code)
        {
            foreach (Rank r in ranks) if (r.code == code) return r;
            return ranks[0];
        }

        private int RankIndex(string code)
        {
            for (int i = 0; i < ranks.Length; i++) if (ranks[i].code == code) return i;
            return 0;
        }

        /// <summary>
        /// Checks run in order: top rank, then merit, then cooldown. Example: at the first rank
        /// with 100 merit the log shows 100/120 and nothing changes; with 130 merit the hero
        /// becomes the second rank, gains 6 loyalty and cannot be promoted again for 20 seconds.
        /// </summary>
        private void Promote(string heroCode)
        {
            Ensure(heroCode);
            State s = states[heroCode];
            int cur = RankIndex(s.rankCode);
            if (cur >= ranks.Length - 1)
            {
                GameEventLog.Instance?.Add("Tướng đã ở phẩm chức cao nhất.");
                return;
            }
            Rank next = ranks[cur + 1];
            if (s.merit < next.minMerit)
            {
                GameEventLog.Instance?.Add("Chưa đủ Công Trạng để phong " + next.name + " (" + s.merit + "/" + next.minMerit + ").");
                return;
            }
            // The cooldown rejection is silent; the panel button is disabled for the same
            // condition.
            if (Time.time < s.nextPromoteAt) return;
            s.rankCode = next.code;
            s.loyalty = Mathf.Min(100f, s.loyalty + 6f);
            s.nextPromoteAt = Time.time + 20f;
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(heroCode);
            GameEventLog.Instance?.Add("PHONG CHỨC: " + (row != null ? row.name : heroCode) + " → " + next.name + ".");
        }

        /// <summary>
        /// Null or empty codes return the first rank's value without creating a State; other codes
        /// create one if needed.
        /// </summary>
        public int GetAdditionalCorpsCapacity(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode)) return 0;
            Ensure(heroCode);
            return GetRank(states[heroCode].rankCode).commandCapacity;
        }

        public float GetArmyDamageMultiplier(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode)) return 1f;
            Ensure(heroCode);
            return GetRank(states[heroCode].rankCode).armyDamage;
        }

        public int GetPoliticsOfficeBonus(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode)) return 0;
            Ensure(heroCode);
            return GetRank(states[heroCode].rankCode).politicsBonus;
        }

        public string GetOfficeName(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode)) return "Đội Trưởng";
            Ensure(heroCode);
            return GetRank(states[heroCode].rankCode).name;
        }

        /// <summary>
        /// These two call Ensure and then index the table directly.
        /// </summary>
        public int GetMerit(string heroCode) { Ensure(heroCode); return states[heroCode].merit; }
        public float GetLoyalty(string heroCode) { Ensure(heroCode); return states[heroCode].loyalty; }

        /// <summary>
        /// Zero or negative amounts are ignored; a log entry is written only when a reason is
        /// given.
        /// </summary>
        public void AwardMerit(string heroCode, int amount, string reason = "")
        {
            if (string.IsNullOrEmpty(heroCode) || amount <= 0) return;
            Ensure(heroCode);
            states[heroCode].merit += amount;
            if (!string.IsNullOrEmpty(reason))
            {
                HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(heroCode);
                GameEventLog.Instance?.Add("CÔNG TRẠNG " + (row != null ? row.name : heroCode) + " +" + amount + " • " + reason);
            }
        }

        /// <summary>
        /// A counter tracks consecutive low-loyalty periods: it rises by 1 while loyalty is under
        /// 35 and otherwise decays by 1. Example: loyalty held at 18 drives the counter to 1, 2, 3;
        /// the warning fires at 2 and the hero departs at 3, counted as defected only if loyalty is
        /// under 12.
        /// </summary>
        private void ProcessLoyaltyCrisis()
        {
            if (heroes == null) return;
            HeroDataRecord[] all = heroes.FactionHeroes;
            for (int i = 0; i < all.Length; i++)
            {
                HeroDataRecord row = all[i];
                if (row == null || !heroes.IsHeroRecruited(row.code)) continue;
                Ensure(row.code);
                State s = states[row.code];
                if (s.departed) continue;

                if (s.loyalty < 35f) s.lowLoyaltyTicks++;
                else s.lowLoyaltyTicks = Mathf.Max(0, s.lowLoyaltyTicks - 1);

                if (s.loyalty < 20f && s.lowLoyaltyTicks >= 3)
                {
                    s.departed = true;
                    s.defected = s.loyalty < 12f;
                    GameEventLog.Instance?.Add(s.defected
                        ? "PHẢN TƯỚNG: " + row.name + " đã rời bỏ thế lực vì trung thành sụp đổ!"
                        : "LY KHAI: " + row.name + " rời quân, không còn chấp nhận phục vụ.");
                    // Deactivates the first matching unit in the scene; the State stays in the
                    // table with departed set.
                    RtsHero unit = Object.FindObjectsByType<RtsHero>().FirstOrDefault(h => h != null && h.HeroCode == row.code);
                    if (unit != null) unit.gameObject.SetActive(false);
                }
                else if (s.loyalty < 35f && s.lowLoyaltyTicks == 2)
                {
                    GameEventLog.Instance?.Add("BẤT MÃN: " + row.name + " có dấu hiệu muốn rời bỏ thế lực.");
                }
            }
        }

        /// <summary>
        /// Requires a non-departed hero, the economy and an elapsed 45-second cooldown, then
        /// charges 20 of the first resource and 35 of the third.
        /// </summary>
        private void Appease(string heroCode)
        {
            Ensure(heroCode);
            State s = states[heroCode];
            if (s.departed || economy == null || Time.time < s.appeaseReadyAt) return;
            if (!economy.TrySpend(20, 0, 35))
            {
                GameEventLog.Instance?.Add("Không đủ 20 lương + 35 vàng để ban thưởng/trấn an.");
                return;
            }
            HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(heroCode);
            int marketBonus = 70;
            // Uses the highest Politics among units whose hero has no State or has not departed,
            // not the appeased hero's own value; with no unit found it stays 70.
            RtsHero unit = Object.FindObjectsByType<RtsHero>().Where(h => h != null && (!states.ContainsKey(h.HeroCode) || !states[h.HeroCode].departed)).OrderByDescending(h => h.Politics).FirstOrDefault();
            if (unit != null) marketBonus = unit.Politics;
            // Example: Politics 90 gives 10 + 7.2 = 17.2, logged as +17; the default 70 gives
            // 15.6, logged as +16.
            float gain = 10f + marketBonus * 0.08f;
            s.loyalty = Mathf.Min(100f, s.loyalty + gain);
            // Also removes up to two low-loyalty periods, which can push a hero back below the
            // departure count.
            s.lowLoyaltyTicks = Mathf.Max(0, s.lowLoyaltyTicks - 2);
            s.appeaseReadyAt = Time.time + 45f;
            GameEventLog.Instance?.Add("TRẤN AN " + (row != null ? row.name : heroCode) + ": Trung Thành +" + Mathf.RoundToInt(gain) + ".");
        }

        public bool IsAvailableForService(string heroCode)
        {
            if (string.IsNullOrEmpty(heroCode)) return false;
            Ensure(heroCode);
            return !states[heroCode].departed;
        }

        /// <summary>
        /// Clamped to 5..100, a lower floor than the 35 used in the merit refresh; departed heroes
        /// are not changed. The log rounds the amount, so -3.6 is shown as -4.
        /// </summary>
        public void ApplyLoyaltyChange(string heroCode, float amount, string reason = "")
        {
            if (string.IsNullOrEmpty(heroCode)) return;
            Ensure(heroCode);
            State s = states[heroCode];
            if (s.departed) return;
            s.loyalty = Mathf.Clamp(s.loyalty + amount, 5f, 100f);
            if (!string.IsNullOrEmpty(reason))
            {
                HeroDataRecord row = ThreeKingdomsGameData.GetHeroByCode(heroCode);
                GameEventLog.Instance?.Add((row != null ? row.name : heroCode) + ": Trung Thành " + (amount >= 0f ? "+" : "") + Mathf.RoundToInt(amount) + " • " + reason);
            }
        }

        /// <summary>
        /// Shown only when the gameplay UI and the hero_army window are visible; each hero row
        /// takes 128 pixels of a scroll area whose height is never smaller than the viewport.
        /// </summary>
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("hero_army", true)) return;
            if (heroes == null) return;

            Rect w = new Rect(420f, 110f, 350f, Mathf.Min(610f, Screen.height - 140f));
            GUI.Box(w, "QUAN CHỨC • PHẨM TƯỚC");
            GUI.Label(new Rect(w.x + 12f, w.y + 27f, w.width - 24f, 18f), "Công Trạng • Bổng Lộc • Trung Thành • Quyền Chỉ Huy");
            HeroDataRecord[] rows = heroes.FactionHeroes.Where(h => h != null && heroes.IsHeroRecruited(h.code)).ToArray();
            Rect v = new Rect(w.x + 8f, w.y + 50f, w.width - 16f, w.height - 58f);
            Rect content = new Rect(0f, 0f, v.width - 18f, Mathf.Max(v.height - 4f, rows.Length * 128f));
            scroll = GUI.BeginScrollView(v, scroll, content);
            float y = 0f;
            foreach (HeroDataRecord row in rows)
            {
                Ensure(row.code);
                State s = states[row.code];
                Rank r = GetRank(s.rankCode);
                GUI.Box(new Rect(0f, y, content.width, 120f), GUIContent.none);
                GUI.Label(new Rect(8f, y + 5f, 190f, 19f), row.name + " • " + r.name);
                GUI.Label(new Rect(8f, y + 25f, 210f, 18f), "Công " + s.merit + " • Trung " + Mathf.RoundToInt(s.loyalty) + "%");
                GUI.Label(new Rect(8f, y + 44f, 220f, 18f), "Bổng " + r.stipend + "V/30s • Chỉ huy +" + r.commandCapacity);
                GUI.Label(new Rect(8f, y + 63f, 220f, 18f), "Chính trị +" + r.politicsBonus + " • Chiến lực x" + r.armyDamage.ToString("0.000"));
                string loyaltyStatus = s.departed ? (s.defected ? "PHẢN TƯỚNG" : "LY KHAI") : s.loyalty < 35f ? "BẤT MÃN" : s.loyalty < 55f ? "DAO ĐỘNG" : "ỔN ĐỊNH";
                GUI.Label(new Rect(8f, y + 82f, 220f, 18f), "Trạng thái: " + loyaltyStatus + " • Thiếu bổng " + s.unpaidTicks + " kỳ");

                int idx = RankIndex(s.rankCode);
                string nextLabel = idx < ranks.Length - 1 ? "PHONG " + ranks[idx + 1].name : "ĐÃ TỐI ĐA";
                // Mirrors Promote's conditions, so a disabled button never calls it and the icon
                // switches to the locked one.
                GUI.enabled = idx < ranks.Length - 1 && s.merit >= ranks[Mathf.Min(idx + 1, ranks.Length - 1)].minMerit && Time.time >= s.nextPromoteAt;
                if (GUI.Button(new Rect(content.width - 122f, y + 8f, 114f, 26f), RtsUiIconRegistry.ContentWithText(GUI.enabled ? UiIconId.Promote : UiIconId.Lock, nextLabel, GUI.enabled ? "Phong chức tiếp theo" : "Chưa đủ điều kiện phong chức"))) Promote(row.code);
                // GUI.enabled is global IMGUI state and must be restored before the next control,
                // or later buttons would inherit the disabled state.
                GUI.enabled = true;
                GUI.enabled = !s.departed && Time.time >= s.appeaseReadyAt;
                if (GUI.Button(new Rect(content.width - 122f, y + 40f, 114f, 24f), RtsUiIconRegistry.ContentWithText(GUI.enabled ? UiIconId.Loyalty : UiIconId.Cooldown, "TRẤN AN", GUI.enabled ? "Trấn an võ tướng" : "Trấn an đang hồi"))) Appease(row.code);
                GUI.enabled = true;
                y += 128f;
            }
            GUI.EndScrollView();
        }
    }
}
