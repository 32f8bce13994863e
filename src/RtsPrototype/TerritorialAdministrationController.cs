/*
 * Runs the civil side of player-owned settlements: population, loyalty, tax policy, governors,
 * levies, unrest and rebellion. One State record is created per settlement name and then read and
 * changed by the tax, levy, pacify and loyalty methods. Update finds the hero and economy
 * controllers and adds records for any new sites. Every 30 seconds it runs a growth tick that
 * changes population and loyalty and then checks unrest for each player site. OnGUI draws one row
 * per player site, and its buttons call the private actions directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class TerritorialAdministrationController : MonoBehaviour
    {
        public static TerritorialAdministrationController Instance { get; private set; }
        /// <summary>
        /// Per-settlement record. Counters ending in Tick are counted in 30-second growth ticks,
        /// not seconds. pacifyCooldownUntil is a Time.time value.
        /// </summary>
        private sealed class State
        {
            public int population;
            public float loyalty;
            public TerritorialTaxPolicy taxPolicy;
            public int levyCooldownTick;
            public int lastFood;
            public int lastWood;
            public int lastGold;
            public int unrestTicks;
            public int refugeeLoss;
            public bool rebellionActive;
            public float pacifyCooldownUntil;
            /// <summary>
            /// An empty code means no governor, and GovernorPolitics then returns the default of
            /// 60.
            /// </summary>
            public string governorCode = "";
        }
        /// <summary>
        /// Keyed by SiteName with case ignored, so two sites whose names differ only in case share
        /// one record. Records are added but never removed.
        /// </summary>
        private readonly Dictionary<string, State> states = new(StringComparer.OrdinalIgnoreCase);
        private HeroController hero;
        private PlayerEconomy economy;
        private Vector2 scroll;
        /// <summary>
        /// Starts at 0, so the first growth tick runs on the first Update.
        /// </summary>
        private float nextGrowth;
        private StrategicSettlement selected;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            if (hero == null) hero = UnityEngine.Object.FindAnyObjectByType<HeroController>();
            if (economy == null) economy = UnityEngine.Object.FindAnyObjectByType<PlayerEconomy>();
            // Runs every frame, so sites registered after startup get a record before any tick or
            // UI reads them.
            EnsureStates();
            if (Time.time >= nextGrowth)
            {
                nextGrowth = Time.time + 30f;
                ProcessPopulationAndLoyalty();
            }
        }
        private void EnsureStates()
        {
            StrategicSettlementController c = StrategicSettlementController.Instance; if (c == null) return;
            foreach (StrategicSettlement s in c.Sites)
            {
                if (s == null || states.ContainsKey(s.SiteName)) continue;
                // These starting populations are also the divisors in CollectTax, so a site at its
                // starting size gets a population factor of exactly 1. Any kind other than County
                // or Village uses 900.
                int baseP = s.Kind == StrategicSiteKind.County ? 5200 : s.Kind == StrategicSiteKind.Village ? 2300 : 900;
                states[s.SiteName] = new State { population = baseP, loyalty = 68f, taxPolicy = TerritorialTaxPolicy.Normal };
            }
        }
        private State Get(StrategicSettlement site)
        {
            if (site == null) return null;
            // Makes sure a record exists, so a site that has just appeared still resolves. The
            // result is null only when the site controller is missing or the site is not in its
            // list.
            EnsureStates();
            states.TryGetValue(site.SiteName, out State st);
            return st;
        }
        /// <summary>
        /// The yield multiplier is policy × loyalty × governor × population. Example: Heavy (1.36),
        /// loyalty 68 (lerp gives about 1.010), no governor (1.0), county at 5200 (1.0) gives about
        /// 1.374, so a FoodTax of 10 yields 14.
        /// </summary>
        public void CollectTax(StrategicSettlement site)
        {
            if (site == null || site.Owner != RtsTeam.Player) return;
            if (economy == null) economy = UnityEngine.Object.FindAnyObjectByType<PlayerEconomy>();
            State st = Get(site); if (st == null || economy == null) return;
            float policy = st.taxPolicy == TerritorialTaxPolicy.Light ? 0.72f : st.taxPolicy == TerritorialTaxPolicy.Heavy ? 1.36f : 1f;
            float loyalty = Mathf.Lerp(0.65f, 1.18f, Mathf.Clamp01(st.loyalty / 100f));
            float gov = GovernorEfficiency(st.governorCode);
            // The population factor is clamped to 0.45–1.65. For example, a village at 4600 gives
            // 2.0, which is capped to 1.65.
            float pop = Mathf.Clamp(st.population / (site.Kind == StrategicSiteKind.County ? 5200f : site.Kind == StrategicSiteKind.Village ? 2300f : 900f), 0.45f, 1.65f);
            float mult = policy * loyalty * gov * pop;
            // Food is at least 1 per collection, while wood and gold may round down to 0. These
            // values are kept for the UI row.
            st.lastFood = Mathf.Max(1, Mathf.RoundToInt(site.FoodTax * mult));
            st.lastWood = Mathf.Max(0, Mathf.RoundToInt(site.WoodTax * mult));
            st.lastGold = Mathf.Max(0, Mathf.RoundToInt(site.GoldTax * mult));
            economy.Refund(ResourceType.Food, st.lastFood); economy.Refund(ResourceType.Wood, st.lastWood); economy.Refund(ResourceType.Gold, st.lastGold);
            GameEventLog.Instance?.Add($"{site.SiteName} nộp thuế: {st.lastFood} Lương • {st.lastWood} Gỗ • {st.lastGold} Vàng");
        }
        private void ProcessPopulationAndLoyalty()
        {
            StrategicSettlementController c = StrategicSettlementController.Instance; if (c == null) return;
            foreach (StrategicSettlement s in c.Sites)
            {
                if (s == null || s.Owner != RtsTeam.Player) continue;
                State st = Get(s); if (st == null) continue;
                float gov = GovernorPolitics(st.governorCode);
                float taxCare = st.taxPolicy == TerritorialTaxPolicy.Light ? 1.18f : st.taxPolicy == TerritorialTaxPolicy.Heavy ? 0.72f : 1f;
                // Example: a normal-tax county with a politics-60 governor grows by 42 × 1 × (0.8
                // + 0.24) = 43.68, which rounds to 44. Population stays within 200–25000.
                float growth = (s.Kind == StrategicSiteKind.County ? 42f : s.Kind == StrategicSiteKind.Village ? 26f : 8f) * taxCare * (0.8f + gov / 250f);
                st.population = Mathf.Clamp(st.population + Mathf.RoundToInt(growth), 200, 25000);
                // With politics 60, the governor term is −0.18, so Normal tax nets +0.02 loyalty
                // per tick and Heavy nets −1.98. Politics above 70 turns the term positive.
                float taxEffect = st.taxPolicy == TerritorialTaxPolicy.Light ? 1.2f : st.taxPolicy == TerritorialTaxPolicy.Heavy ? -1.8f : 0.2f;
                taxEffect += (gov - 70f) * 0.018f;
                st.loyalty = Mathf.Clamp(st.loyalty + taxEffect, 10f, 100f);
                // The decrement happens before ProcessUnrest. A fresh levy (2) therefore still
                // adds levy risk on the next tick (1) but not on the one after (0).
                if (st.levyCooldownTick > 0) st.levyCooldownTick--;
                ProcessUnrest(s, st);
            }
        }
        /// <summary>
        /// Risk above 1.25 raises unrestTicks by one, and any lower risk lowers it by one, never
        /// below 0. Heavy tax alone (1.3) is enough to raise it. Loyalty 30 adds (45 − 30) × 0.05 =
        /// 0.75. Governor politics lowers risk only above 70.
        /// </summary>
        private void ProcessUnrest(StrategicSettlement site, State st)
        {
            bool routeThreatened = StrategicSettlementController.Instance != null && StrategicSettlementController.Instance.IsRouteThreatened(RtsTeam.Player, site.transform.position, ThreeKingdomsMapController.PlayerCapitalCenter, 10f);
            float risk = 0f;
            if (st.taxPolicy == TerritorialTaxPolicy.Heavy) risk += 1.3f;
            if (st.levyCooldownTick > 0) risk += 0.8f;
            if (routeThreatened) risk += 1f;
            if (st.loyalty < 45f) risk += (45f - st.loyalty) * 0.05f;
            risk -= Mathf.Max(0f, GovernorPolitics(st.governorCode) - 70f) * 0.025f;

            if (risk > 1.25f) st.unrestTicks++;
            else st.unrestTicks = Mathf.Max(0, st.unrestTicks - 1);

            // Refugee flight: at 38 or below with two unrest ticks, 4.5% of the population leaves
            // (9% below 25), clamped to 40–900. Example: 5200 at loyalty 30 loses 234. Because of
            // the rebellion guard, flight stops while a rebellion is active.
            if (st.loyalty < 38f && st.unrestTicks >= 2 && !st.rebellionActive)
            {
                int loss = Mathf.Clamp(Mathf.RoundToInt(st.population * (st.loyalty < 25f ? 0.09f : 0.045f)), 40, 900);
                st.population = Mathf.Max(200, st.population - loss);
                st.refugeeLoss += loss;
                GameEventLog.Instance?.Add($"DÂN CHẠY LOẠN tại {site.SiteName}: -{loss} dân do lòng dân thấp.");
            }
            // Rebellion needs lower loyalty and more unrest ticks than flight, so flight usually
            // happens first. The flag stops rebels from spawning again on every tick.
            if (st.loyalty < 25f && st.unrestTicks >= 3 && !st.rebellionActive)
            {
                st.rebellionActive = true;
                SpawnRebels(site, st);
                GameEventLog.Instance?.Add($"BẠO LOẠN bùng phát tại {site.SiteName}! Cần Chiêu An hoặc đưa quân tới ổn định.");
            }
            // While a rebellion is active, loyalty drifts down 0.6 per tick, floored at 8. It ends
            // here only if growth or outside changes have lifted loyalty to 52 first.
            if (st.rebellionActive)
            {
                st.loyalty = Mathf.Max(8f, st.loyalty - 0.6f);
                if (st.loyalty >= 52f) { st.rebellionActive = false; st.unrestTicks = 0; GameEventLog.Instance?.Add($"Bạo loạn tại {site.SiteName} đã được dẹp yên."); }
            }
        }
        /// <summary>
        /// Spawns County 4 capsules, others 2, spaced evenly on a circle of radius 5 about 4 units
        /// above the site. Their colliders are removed and each is destroyed after 45 seconds, so
        /// they are only visual.
        /// </summary>
        private void SpawnRebels(StrategicSettlement site, State st)
        {
            int count = site.Kind == StrategicSiteKind.County ? 4 : 2;
            for (int i = 0; i < count; i++)
            {
                GameObject rebel = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                rebel.name = "Loạn Dân • " + site.SiteName;
                float a = Mathf.PI * 2f / count * i;
                rebel.transform.position = site.transform.position + new Vector3(Mathf.Cos(a), 0.8f, Mathf.Sin(a)) * 5f;
                rebel.transform.localScale = new Vector3(0.75f, 1.1f, 0.75f);
                Renderer r = rebel.GetComponent<Renderer>(); if (r != null) r.material.color = new Color(0.38f, 0.18f, 0.1f);
                Collider col = rebel.GetComponent<Collider>(); if (col != null) Destroy(col);
                Destroy(rebel, 45f);
            }
        }
        private void Pacify(StrategicSettlement site)
        {
            State st = Get(site); if (st == null || economy == null) return;
            // The 45-second cooldown is real time, unlike the tick-based levy cooldown.
            if (Time.time < st.pacifyCooldownUntil) { GameEventLog.Instance?.Add($"Chiêu An tại {site.SiteName} đang hồi."); return; }
            int goldCost = st.rebellionActive ? 45 : 25;
            int foodCost = st.rebellionActive ? 55 : 30;
            // Passes the food cost, zero and the gold cost, and changes nothing if the spend
            // fails. A rebellion raises the costs to 55 and 45.
            if (!economy.TrySpend(foodCost, 0, goldCost)) { GameEventLog.Instance?.Add($"Không đủ lương/vàng để Chiêu An {site.SiteName}."); return; }
            float gov = GovernorPolitics(st.governorCode);
            // Example: politics 60 under Light tax gives 12 + 6 + 5 = 23 loyalty. Pacifying also
            // removes two unrest ticks.
            float gain = 12f + gov * 0.10f + (st.taxPolicy == TerritorialTaxPolicy.Light ? 5f : 0f);
            st.loyalty = Mathf.Clamp(st.loyalty + gain, 10f, 100f);
            st.unrestTicks = Mathf.Max(0, st.unrestTicks - 2);
            st.pacifyCooldownUntil = Time.time + 45f;
            // Shares the 52 threshold with ProcessUnrest and AddLoyalty for ending a rebellion.
            if (st.loyalty >= 52f) st.rebellionActive = false;
            GameEventLog.Instance?.Add($"CHIÊU AN {site.SiteName}: lòng dân +{Mathf.RoundToInt(gain)} • tốn {foodCost} lương, {goldCost} vàng.");
        }
        /// <summary>
        /// Returns 60 when there is no governor or no attribute controller. Otherwise it returns
        /// the hero's politics, using 60 as the lookup default, plus any office bonus.
        /// </summary>
        private float GovernorPolitics(string code)
        {
            if (string.IsNullOrEmpty(code) || HeroAttributeController.Instance == null) return 60f;
            float value = HeroAttributeController.Instance.GetPolitics(code, 60);
            if (HeroOfficeController.Instance != null) value += HeroOfficeController.Instance.GetPoliticsOfficeBonus(code);
            return value;
        }
        /// <summary>
        /// Politics 60 gives 1.0, and politics 150 or more reaches the 1.18 cap. Anything below 35
        /// is raised to the 0.95 floor, so an outsized bonus never drives yield past these limits.
        /// </summary>
        private float GovernorEfficiency(string code) => Mathf.Clamp(0.88f + GovernorPolitics(code) / 500f, 0.95f, 1.18f);
        /// <summary>
        /// Recruited faction heroes, highest politics first, so cycling starts with the best
        /// candidate.
        /// </summary>
        private HeroDataRecord[] EligibleGovernors()
        {
            if (hero == null) return Array.Empty<HeroDataRecord>();
            return hero.FactionHeroes.Where(h => h != null && hero.IsHeroRecruited(h.code))
                .OrderByDescending(h => HeroAttributeController.Instance != null ? HeroAttributeController.Instance.GetPolitics(h.code, 60) : 60).ToArray();
        }
        private void CycleGovernor(StrategicSettlement site)
        {
            State st = Get(site); if (st == null) return;
            HeroDataRecord[] list = EligibleGovernors();
            // With no candidates, the governor is cleared rather than left as is.
            if (list.Length == 0) { st.governorCode = ""; GameEventLog.Instance?.Add("Chưa có tướng đã chiêu mộ để bổ nhiệm Thái Thú."); return; }
            // When the current governor is not in the list, FindIndex returns −1, so the next
            // index is 0 and the top-ranked hero is picked. After the last hero the choice wraps
            // back to the first.
            int i = Array.FindIndex(list, x => string.Equals(x.code, st.governorCode, StringComparison.OrdinalIgnoreCase));
            i = (i + 1) % list.Length;
            st.governorCode = list[i].code;
            GameEventLog.Instance?.Add($"Bổ nhiệm {list[i].name} làm Thái Thú {site.SiteName}.");
        }
        private string GovernorName(State st)
        {
            // Falls back to the raw code when the hero lookup fails.
            if (st == null || string.IsNullOrEmpty(st.governorCode)) return "Khuyết";
            HeroDataRecord h = ThreeKingdomsGameData.GetHeroByCode(st.governorCode);
            return h != null ? h.name : st.governorCode;
        }
        private void Levy(StrategicSettlement site)
        {
            State st = Get(site); if (st == null || economy == null) return;
            if (site.Kind == StrategicSiteKind.Pass) { GameEventLog.Instance?.Add("Quan Ải không có dân hộ đủ để trưng binh."); return; }
            if (st.levyCooldownTick > 0) { GameEventLog.Instance?.Add($"{site.SiteName} chưa hồi phục sau lần trưng binh trước."); return; }
            int cost = site.Kind == StrategicSiteKind.County ? 500 : 300;
            int cap = site.Kind == StrategicSiteKind.County ? 5 : 3;
            // The population must stay at least 500 above the cost, so a county needs 1000 and a
            // village 800.
            if (st.population < cost + 500) { GameEventLog.Instance?.Add($"{site.SiteName} dân số quá thấp để tiếp tục trưng binh."); return; }
            st.population -= cost;
            // A levy costs 9 loyalty below 45 and 6 otherwise, floored at 10. It also adds an
            // unrest tick directly and starts a two-tick cooldown, so repeated levies feed
            // rebellion.
            st.loyalty = Mathf.Max(10f, st.loyalty - (st.loyalty < 45f ? 9f : 6f));
            st.levyCooldownTick = 2;
            st.unrestTicks++;
            economy.AddPopulationCapacity(cap);
            GameEventLog.Instance?.Add($"TRƯNG BINH {site.SiteName}: -{cost} dân • +{cap} giới hạn quân.");
        }

        public float GetLoyalty(string siteName)
        {
            // Unknown or empty names read as a neutral 50 instead of failing.
            if (string.IsNullOrEmpty(siteName) || !states.TryGetValue(siteName, out State st)) return 50f;
            return st.loyalty;
        }
        public void AddLoyalty(string siteName, float amount, string reason = "")
        {
            if (string.IsNullOrEmpty(siteName) || !states.TryGetValue(siteName, out State st)) return;
            // Floors at 8, not the 10 used by internal changes, so outside events can push loyalty
            // lower. Any positive amount also removes one unrest tick.
            st.loyalty = Mathf.Clamp(st.loyalty + amount, 8f, 100f);
            if (amount > 0f) st.unrestTicks = Mathf.Max(0, st.unrestTicks - 1);
            if (st.loyalty >= 52f) st.rebellionActive = false;
            if (!string.IsNullOrEmpty(reason)) GameEventLog.Instance?.Add($"{siteName}: lòng dân {(amount >= 0 ? "+" : "")}{Mathf.RoundToInt(amount)} • {reason}");
        }
        public void AddPopulation(string siteName, int amount)
        {
            if (string.IsNullOrEmpty(siteName) || !states.TryGetValue(siteName, out State st)) return;
            // Uses the same 200–25000 bounds as growth.
            st.population = Mathf.Clamp(st.population + amount, 200, 25000);
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            StrategicSettlementController sc = StrategicSettlementController.Instance; if (sc == null) return;
            // The height is min(370, Screen.height − 530), so the panel is hidden on screens
            // shorter than 750 pixels.
            Rect r = new(Screen.width - 370f, 510f, 350f, Mathf.Min(370f, Screen.height - 530f));
            if (r.height < 220f) return;
            GUI.Box(r, "HỘ BỘ • QUẬN HUYỆN");
            GUI.Label(new Rect(r.x + 12f, r.y + 26f, r.width - 24f, 18f), "Dân số • Thuế • Thái Thú • Trưng binh");
            Rect view = new(r.x + 8f, r.y + 48f, r.width - 16f, r.height - 56f);
            // Content height counts every site, including ones the player does not own, so the
            // scroll area can be taller than the rows drawn.
            Rect content = new(0f, 0f, view.width - 18f, Mathf.Max(view.height - 4f, sc.Sites.Count * 142f));
            scroll = GUI.BeginScrollView(view, scroll, content);
            float y = 0f;
            foreach (StrategicSettlement s in sc.Sites)
            {
                if (s == null || s.Owner != RtsTeam.Player) continue;
                State st = Get(s); if (st == null) continue;
                GUI.Box(new Rect(0f, y, content.width, 134f), GUIContent.none);
                GUI.Label(new Rect(8f, y + 5f, 190f, 20f), $"{s.SiteName} • {s.Kind}");
                GUI.Label(new Rect(8f, y + 26f, 235f, 18f), $"Dân {st.population:N0} • Lòng dân {Mathf.RoundToInt(st.loyalty)}%");
                GUI.Label(new Rect(8f, y + 45f, 235f, 18f), $"Thái Thú: {GovernorName(st)} • Chính {Mathf.RoundToInt(GovernorPolitics(st.governorCode))}");
                GUI.Label(new Rect(8f, y + 64f, 235f, 18f), $"Thu gần nhất: {st.lastFood}L / {st.lastWood}Gỗ / {st.lastGold}V");
                string u = st.rebellionActive ? "BẠO LOẠN" : st.unrestTicks >= 2 ? "BẤT ỔN" : "Yên";
                GUI.Label(new Rect(8f, y + 83f, 235f, 18f), $"Trị an: {u} • Dân lưu tán: {st.refugeeLoss}");
                Rect policyBtn = new(content.width - 112f, y + 5f, 104f, 22f); if (GUI.Button(policyBtn, RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "ĐỔI THÁI THÚ", "Đổi người quản lý địa phương"))) CycleGovernor(s);
                string pn = st.taxPolicy == TerritorialTaxPolicy.Light ? "Thuế Nhẹ" : st.taxPolicy == TerritorialTaxPolicy.Heavy ? "Thuế Nặng" : "Thuế Thường";
                // Each click cycles the policy Light → Normal → Heavy → Light. The change takes
                // effect on the next collection and growth tick.
                Rect polBtn = new(content.width - 112f, y + 31f, 104f, 22f); if (GUI.Button(polBtn, pn)) st.taxPolicy = st.taxPolicy == TerritorialTaxPolicy.Light ? TerritorialTaxPolicy.Normal : st.taxPolicy == TerritorialTaxPolicy.Normal ? TerritorialTaxPolicy.Heavy : TerritorialTaxPolicy.Light;
                // GUI.enabled is set for each button and reset to true afterward, so a disabled
                // state does not carry over to later controls or rows.
                GUI.enabled = st.levyCooldownTick <= 0 && s.Kind != StrategicSiteKind.Pass;
                Rect levyBtn = new(content.width - 112f, y + 57f, 104f, 22f); if (GUI.Button(levyBtn, RtsUiIconRegistry.ContentWithText(UiIconId.Army, "TRƯNG BINH", "Trưng binh tại địa phương"))) Levy(s);
                GUI.enabled = true;
                GUI.enabled = Time.time >= st.pacifyCooldownUntil;
                Rect pacBtn = new(content.width - 112f, y + 83f, 104f, 22f); if (GUI.Button(pacBtn, RtsUiIconRegistry.ContentWithText(UiIconId.Friendly, "CHIÊU AN", "Chiêu an địa phương"))) Pacify(s);
                GUI.enabled = true;
                // Row pitch is 142 with a 134-pixel box, matching the content-height estimate
                // above.
                y += 142f;
            }
            GUI.EndScrollView();
        }
    }
}
