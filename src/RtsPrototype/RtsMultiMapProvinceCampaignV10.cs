/*
 * Groups the multi-map regions into a fixed set of provinces and runs a slow campaign simulation
 * over them. Start builds the provinces, in multi-map mode only, from the regions the passage
 * controller actually has. Update then runs TickCampaign every two unscaled seconds and CampaignAi
 * every eight. Each tick re-derives the governing team from region ownership and moves supply,
 * stability, tax and rebellion from region economy, threat and city resistance. A full rebellion
 * can hand a weakly held region to the enemy, and each tick then checks whether the player owns
 * every region. AppointGovernor, SendProvinceSupply, Capture and Restore are the outside entry
 * points, and an IMGUI window shows the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMultiMapProvinceCampaignV10 : MonoBehaviour
    {
        public static RtsMultiMapProvinceCampaignV10 Instance { get; private set; }

        /// <summary>
        /// Mutable per-province record; the tick keeps Supply within 0..200 and Stability and
        /// Rebellion within 0..1.
        /// </summary>
        [Serializable]
        public sealed class ProvinceState
        {
            public string Id;
            public string Name;
            public string CapitalRegionId;
            public List<string> RegionIds = new();
            public RtsTeam GovernorTeam = RtsTeam.Player;
            public string GovernorTitle;
            public float Supply;
            public float TaxTreasury;
            public float Stability = 1f;
            public float Rebellion;
        }

        private readonly List<ProvinceState> provinces = new();
        public IReadOnlyList<ProvinceState> Provinces => provinces;
        private bool panelOpen;
        public bool IsPanelOpen => panelOpen;
        /// <summary>
        /// Both timers start at zero, so the first Update runs a tick and an AI pass at once.
        /// </summary>
        private float nextTick;
        private float nextAi;
        /// <summary>
        /// Ensures DeclareVictory is requested at most once per session, and is carried through
        /// saves.
        /// </summary>
        private bool unityVictoryDeclared;
        private Rect panelRect = new(30, 150, 540, 590);
        /// <summary>
        /// Holds only the latest action or revolt text, shown at the bottom of the panel.
        /// </summary>
        private string message = "";

        public void TogglePanel() => panelOpen = !panelOpen;

        void Awake()
        {
            // Destroy(this) removes only this component, leaving the rest of the duplicate's
            // GameObject in place.
            if (Instance != null && Instance != this) Destroy(this); else Instance = this;
        }

        void Start()
        {
            // This is only ever called here, so a missing passage controller at Start leaves the
            // list empty for the whole session.
            if (RtsMatchSetup.IsMultiMapMode) BuildProvinces();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void BuildProvinces()
        {
            if (RtsMultiMapPassageController.Instance == null) return;
            // Capital ids are not checked against the regions, so a missing capital shows as its
            // raw id in the panel.
            AddProvince("jing", "Kinh Châu", "home", "home", "forest");
            AddProvince("zhongyuan", "Trung Nguyên", "central", "central");
            AddProvince("yizhou", "Ích Châu", "mountain", "mountain");
            AddProvince("jiangdong", "Giang Đông", "river", "river");
            RefreshProvinceOwnership();
        }

        void AddProvince(string id, string name, string capital, params string[] regionIds)
        {
            var mm = RtsMultiMapPassageController.Instance;
            // Unknown region ids are dropped and a province with none left is never added; for
            // example, if "forest" is absent, jing holds only "home".
            var ids = regionIds.Where(x => mm.Regions.Any(r => r.Id == x)).ToList();
            if (ids.Count == 0) return;
            provinces.Add(new ProvinceState { Id = id, Name = name, CapitalRegionId = capital, RegionIds = ids, Supply = 50, GovernorTitle = "Chưa bổ nhiệm" });
        }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            // Unscaled time keeps the campaign ticking while timeScale is zero; the 2-second
            // interval is passed as dt, so every rate below is per second.
            if (Time.unscaledTime >= nextTick) { nextTick = Time.unscaledTime + 2f; TickCampaign(2f); }
            if (Time.unscaledTime >= nextAi) { nextAi = Time.unscaledTime + 8f; CampaignAi(); }
        }

        void TickCampaign(float dt)
        {
            RefreshProvinceOwnership();
            var mm = RtsMultiMapPassageController.Instance;
            var occupation = RtsMultiMapCityOccupationV9.Instance;
            if (mm == null) return;
            foreach (var p in provinces)
            {
                var regions = p.RegionIds.Select(id => mm.Regions.FirstOrDefault(r => r.Id == id)).Where(r => r != null).ToList();
                int pc = regions.Count(r => r.PlayerOwned);
                float econ = regions.Count > 0 ? regions.Average(r => r.Economy) : 0f;
                float threat = regions.Count > 0 ? regions.Average(r => r.Threat) : 0f;
                // Example: econ 10 and threat 4 give (8 - 1.8) * 2 = +12.4 supply per tick.
                p.Supply = Mathf.Clamp(p.Supply + (econ * 0.8f - threat * 0.45f) * dt, 0, 200);
                // An appointed title (anything but the initial one set in AddProvince) adds
                // 0.006/s, none costs 0.002/s, and threat subtracts 0.002/s per point; threat 2
                // with a governor gives (0.006 - 0.004) * 2 = +0.004.
                p.Stability = Mathf.Clamp01(p.Stability + (p.GovernorTitle != "Chưa bổ nhiệm" ? 0.006f : -0.002f) * dt - threat * 0.002f * dt);
                // Tax and rebellion growth happen only while the player owns every resolved
                // region; otherwise rebellion decays toward zero at 0.002/s.
                if (pc == regions.Count && regions.Count > 0)
                {
                    // Stability 0 collects 30% of the average economy, and stability 1 collects
                    // all of it.
                    p.TaxTreasury += econ * Mathf.Lerp(0.30f, 1f, p.Stability) * dt;
                    float cityRes = 0;
                    if (occupation != null)
                    {
                        var cities = occupation.Cities.Where(c => p.RegionIds.Contains(c.RegionId)).ToList();
                        // With no occupation data or no cities in the province, cityRes stays 0
                        // and rebellion falls.
                        if (cities.Count > 0) cityRes = cities.Average(c => c.Resistance);
                    }
                    // Example: resistance 0.7 with a governor gives (0.006 - 0.003) * 2 = +0.006
                    // per tick.
                    p.Rebellion = Mathf.Clamp01(p.Rebellion + (cityRes > 0.65f ? 0.006f : -0.004f) * dt - (p.GovernorTitle != "Chưa bổ nhiệm" ? 0.003f : 0) * dt);
                }
                else p.Rebellion = Mathf.MoveTowards(p.Rebellion, 0f, 0.002f * dt);
                if (p.Rebellion >= 1f)
                {
                    // The least garrisoned player region revolts only if it holds fewer than 5
                    // troops; otherwise rebellion stays at 1 and is retried next tick.
                    var target = regions.Where(r => r.PlayerOwned).OrderBy(r => r.PlayerGarrison).FirstOrDefault();
                    if (target != null && target.PlayerGarrison < 5)
                    {
                        mm.SetRegionOwnership(target.Id, false, true);
                        target.EnemyGarrison = Mathf.Max(4, target.EnemyGarrison);
                        // Resetting to 0.45 rebellion and 0.35 stability keeps a second revolt
                        // from following on the next tick.
                        p.Rebellion = 0.45f;
                        p.Stability = 0.35f;
                        message = "Nổi loạn tại " + target.DisplayName + "!";
                    }
                }
            }
            // Victory is judged against every region in the controller, not just those placed in
            // provinces.
            CheckUnityVictory();
        }

        void RefreshProvinceOwnership()
        {
            var mm = RtsMultiMapPassageController.Instance;
            if (mm == null) return;
            foreach (var p in provinces)
            {
                var regions = p.RegionIds.Select(id => mm.Regions.FirstOrDefault(r => r.Id == id)).Where(r => r != null).ToList();
                // Mixed ownership leaves GovernorTeam as it was, so a province keeps its last sole
                // owner, or Player by default.
                if (regions.Count > 0 && regions.All(r => r.PlayerOwned)) p.GovernorTeam = RtsTeam.Player;
                else if (regions.Count > 0 && regions.All(r => r.EnemyOwned)) p.GovernorTeam = RtsTeam.Enemy;
            }
        }

        public bool AppointGovernor(string provinceId, string title)
        {
            var p = provinces.FirstOrDefault(x => x.Id == provinceId);
            if (p == null || p.GovernorTeam != RtsTeam.Player) return false;
            // A blank title becomes the default one; each successful call adds 0.12 stability,
            // capped at 1.
            p.GovernorTitle = string.IsNullOrWhiteSpace(title) ? "Thái Thú" : title;
            p.Stability = Mathf.Min(1f, p.Stability + 0.12f);
            message = "Đã bổ nhiệm " + p.GovernorTitle + " tại " + p.Name + ".";
            return true;
        }

        public bool SendProvinceSupply(string fromId, string toId, float amount)
        {
            var from = provinces.FirstOrDefault(x => x.Id == fromId);
            var to = provinces.FirstOrDefault(x => x.Id == toId);
            // Both ends must be player-governed and the source must hold the full amount.
            if (from == null || to == null || amount <= 0 || from.Supply < amount || from.GovernorTeam != RtsTeam.Player || to.GovernorTeam != RtsTeam.Player) return false;
            from.Supply -= amount;
            // 10% is lost in transit and anything over 200 is lost at the target; sending 50 takes
            // 50 and adds 45.
            to.Supply = Mathf.Min(200, to.Supply + amount * 0.9f);
            message = $"Đã vận chuyển {amount:0} quân nhu từ {from.Name} tới {to.Name}.";
            return true;
        }

        void CampaignAi()
        {
            if (!RtsMatchSetup.EnemyAiEnabled || !RtsMatchSetup.AiMilitaryEnabled) return;
            var mm = RtsMultiMapPassageController.Instance;
            var ops = RtsMultiMapStrategicOperations.Instance;
            if (mm == null || ops == null) return;
            // Picks the player city with the lowest garrison + 10 × threat; garrison 3 with threat
            // 0.5 scores 8.
            var target = mm.Regions.Where(r => r.PlayerOwned && r.IsCity).Select(r => new { r, Score = r.PlayerGarrison + r.Threat * 10f }).OrderBy(x => x.Score).FirstOrDefault()?.r;
            if (target == null) return;
            var army = ops.Armies.Where(a => a.Team == RtsTeam.Enemy && !a.Travelling && !a.Sieging).OrderByDescending(a => a.Strength).FirstOrDefault();
            if (army == null) return;
            // The strongest idle enemy army moves only when an enabled passage links its region
            // directly to the target; otherwise this AI pass does nothing.
            var p = mm.Passages.FirstOrDefault(x => x.FromRegion == army.RegionId && x.ToRegion == target.Id && x.Enabled);
            if (p != null) ops.OrderStrategicArmy(army.Id, target.Id);
        }

        void CheckUnityVictory()
        {
            if (unityVictoryDeclared) return;
            var mm = RtsMultiMapPassageController.Instance;
            if (mm == null || mm.Regions.Count == 0) return;
            if (mm.Regions.All(r => r.PlayerOwned))
            {
                // The flag is set even without a match controller, so no victory is requested
                // later in that case.
                unityVictoryDeclared = true;
                if (RtsMatchController.Instance != null) RtsMatchController.Instance.DeclareVictory("Thống nhất thiên hạ: đã kiểm soát toàn bộ thành và vùng chiến lược.");
            }
        }

        public SavedMultiMapProvinceV10 Capture()
        {
            var d = new SavedMultiMapProvinceV10 { unityVictoryDeclared = unityVictoryDeclared };
            foreach (var p in provinces)
                d.provinces.Add(new SavedProvinceStateV10 { id = p.Id, name = p.Name, capitalRegionId = p.CapitalRegionId, regionIds = new List<string>(p.RegionIds), governorTeam = (int)p.GovernorTeam, governorTitle = p.GovernorTitle, supply = p.Supply, taxTreasury = p.TaxTreasury, stability = p.Stability, rebellion = p.Rebellion });
            return d;
        }
        public void Restore(SavedMultiMapProvinceV10 d)
        {
            if (d == null) return;
            // The victory flag is restored even when the saved province list is null.
            unityVictoryDeclared = d.unityVictoryDeclared;
            if (d.provinces == null) return;
            foreach (var x in d.provinces)
            {
                // Only provinces already built by BuildProvinces are updated; saved names,
                // capitals and region lists are ignored.
                var p = provinces.FirstOrDefault(y => y.Id == x.id);
                if (p == null) continue;
                // The saved int is clamped to 0..1 before the cast to RtsTeam.
                p.GovernorTeam = (RtsTeam)Mathf.Clamp(x.governorTeam, 0, 1);
                p.GovernorTitle = x.governorTitle;
                p.Supply = x.supply;
                p.TaxTreasury = x.taxTreasury;
                p.Stability = x.stability;
                p.Rebellion = x.rebellion;
            }
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode || !panelOpen) return;
            GUI.depth = -9870;
            // The fixed window id keeps GUI.Window state stable across frames, and assigning the
            // returned rect keeps drag moves.
            panelRect = GUI.Window(938220, panelRect, DrawPanel, "CHÂU QUẬN & THẾ LỰC");
        }

        void DrawPanel(int id)
        {
            var mm = RtsMultiMapPassageController.Instance;
            foreach (var p in provinces)
            {
                // Counts this province's region ids that are currently player-owned; with no
                // controller every count is 0.
                int owned = mm != null ? p.RegionIds.Count(x => mm.Regions.Any(r => r.Id == x && r.PlayerOwned)) : 0;
                GUILayout.BeginVertical("box");
                GUILayout.Label($"{p.Name} • {owned}/{p.RegionIds.Count} vùng • Thủ phủ: {RegionName(p.CapitalRegionId)}");
                GUILayout.Label($"Thái thú: {p.GovernorTitle} • Ổn định {p.Stability * 100f:0}% • Loạn {p.Rebellion * 100f:0}%");
                GUILayout.Label($"Quân nhu {p.Supply:0} • Thuế vùng {p.TaxTreasury:0}");
                // Appointment is disabled for provinces not governed by the player; re-enabling
                // afterward keeps the following controls active.
                GUI.enabled = p.GovernorTeam == RtsTeam.Player;
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "BỔ NHIỆM THÁI THÚ", "Bổ nhiệm người quản lý khu vực"))) AppointGovernor(p.Id, "Thái Thú");
                GUI.enabled = true;
                GUILayout.EndVertical();
            }
            GUILayout.Label(message);
            GUILayout.Label("Mục tiêu chiến dịch: kiểm soát toàn bộ vùng để Thống Nhất Thiên Hạ.");
            // Only the top 28-pixel strip drags the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 28));
        }

        string RegionName(string id)
        {
            var mm = RtsMultiMapPassageController.Instance;
            var r = mm != null ? mm.Regions.FirstOrDefault(x => x.Id == id) : null;
            // Falls back to the raw id when the controller or region is missing.
            return r == null ? id : r.DisplayName;
        }
    }
}
