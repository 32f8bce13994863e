/*
 * Gives each strategic site that is not a pass a generated clan and tracks how much that clan
 * supports the player. Update looks for the PlayerEconomy, registers new sites, and every 30
 * seconds applies clan effects. Support drifts with the site's loyalty, supportive clans refund
 * resources, hostile ones lower loyalty, and 85 support unlocks a one-time talent. The OnGUI panel
 * lists clans at player-owned sites and lets the player court or suppress them; both actions share
 * one per-clan cooldown.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Đại chiến lược gia địa phương: biến các địa danh trung chuyển thành các Trại/Hào tộc độc nhất.
    /// Mỗi hào tộc có Ảnh hưởng, Ủng hộ, Sở trường và một Nhân tài có thể tiến cử.
    /// </summary>
    public sealed class LocalClanController : MonoBehaviour
    {
        public static LocalClanController Instance { get; private set; }
        private PlayerEconomy economy;
        private float nextTick;
        private Vector2 scroll;

        /// <summary>
        /// Support stays within 5..100 under the clamps below, and influence is fixed at creation
        /// in 35..80.
        /// </summary>
        private sealed class ClanState
        {
            public string siteName = "";
            public string clanName = "";
            public string specialty = "";
            public string talentName = "";
            public int influence;
            public float support;
            public bool talentUnlocked;
            /// <summary>
            /// Time.time until the next court or suppress action; both buttons share it.
            /// </summary>
            public float actionCooldown;
        }

        private readonly System.Collections.Generic.Dictionary<string, ClanState> clans = new System.Collections.Generic.Dictionary<string, ClanState>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly string[] ClanNames = { "Trần thị", "Lục thị", "Tôn thị", "Mã thị", "Thái thị", "Khoái thị", "Điền thị", "Mi thị", "Hàn thị", "Cố thị" };
        private static readonly string[] Specialties = { "Lương Thương", "Thương Hội", "Hương Dũng", "Sĩ Tộc", "Mã Trường" };
        private static readonly string[] TalentNames = { "Hào Kiệt địa phương", "Mưu Sĩ môn khách", "Hương Dũng Đô Úy", "Danh Sĩ bản quận", "Kỵ Tướng địa phương" };

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Searched for each frame until found. While it is null, refunds, courting and the
            // talent capacity bonus are skipped.
            if (economy == null) economy = FindAnyObjectByType<PlayerEconomy>();
            // Runs every frame, so sites that appear later also get a clan.
            EnsureClans();
            if (Time.time >= nextTick)
            {
                nextTick = Time.time + 30f;
                ProcessClanEffects();
            }
        }

        private void EnsureClans()
        {
            var sc = StrategicSettlementController.Instance;
            if (sc == null) return;
            foreach (var site in sc.Sites)
            {
                if (site == null || site.Kind == StrategicSiteKind.Pass) continue;
                string name = site.SiteName;
                if (!clans.ContainsKey(name))
                {
                    // With seed 1000: clan index 1000 % 10 = 0, specialty (142) % 5 = 2, talent
                    // (76) % 5 = 1, influence 35 + 34 = 69, support 42 + 12 = 54.
                    int seed = Mathf.Abs(name.GetHashCode());
                    clans[name] = new ClanState {
                        siteName = name,
                        clanName = ClanNames[seed % ClanNames.Length],
                        specialty = Specialties[(seed / 7) % Specialties.Length],
                        talentName = TalentNames[(seed / 13) % TalentNames.Length],
                        influence = 35 + (seed % 46),
                        support = 42f + (seed % 19)
                    };
                }
            }
        }

        /// <summary>
        /// Bands: below 25 Hostile, below 45 Wary, below 65 Neutral, below 85 Supportive, else
        /// Loyal.
        /// </summary>
        private ClanStance Stance(ClanState c)
        {
            if (c.support < 25f) return ClanStance.Hostile;
            if (c.support < 45f) return ClanStance.Wary;
            if (c.support < 65f) return ClanStance.Neutral;
            if (c.support < 85f) return ClanStance.Supportive;
            return ClanStance.Loyal;
        }

        private void ProcessClanEffects()
        {
            var sc = StrategicSettlementController.Instance;
            var terr = TerritorialAdministrationController.Instance;
            if (sc == null || terr == null) return;
            foreach (var kv in clans)
            {
                ClanState c = kv.Value;
                // A clan is skipped, talent check included, when its site is missing or not owned
                // by the player.
                StrategicSettlement site = sc.Sites.FirstOrDefault(x => x != null && x.SiteName == c.siteName);
                if (site == null || site.Owner != RtsTeam.Player) continue;
                float loyalty = terr.GetLoyalty(c.siteName);
                // Loyalty below 35 lowers support by 1.5 (floor 5), and loyalty above 70 raises it
                // by 0.7 (cap 100). In between, support is unchanged.
                if (loyalty < 35f) c.support = Mathf.Max(5f, c.support - 1.5f);
                else if (loyalty > 70f) c.support = Mathf.Min(100f, c.support + 0.7f);

                if (c.support >= 65f && economy != null)
                {
                    // Integer division with a minimum of 1: influence 69 gives 3, so 9 Food or 6
                    // Gold. "Mã Trường" gives 3 Wood, and other specialties give nothing.
                    int passive = Mathf.Max(1, c.influence / 20);
                    if (c.specialty == "Lương Thương") economy.Refund(ResourceType.Food, passive * 3);
                    else if (c.specialty == "Thương Hội") economy.Refund(ResourceType.Gold, passive * 2);
                    else if (c.specialty == "Mã Trường") economy.Refund(ResourceType.Wood, passive);
                }
                if (c.support < 25f) terr.AddLoyalty(c.siteName, -1.2f, "Hào tộc chống đối");
                TryUnlockTalent(c);
            }
        }

        private void TryUnlockTalent(ClanState c)
        {
            // Fires once; later ticks see talentUnlocked and return.
            if (c.talentUnlocked || c.support < 85f) return;
            c.talentUnlocked = true;
            GameEventLog.Instance?.Add($"NHÂN TÀI ĐỊA PHƯƠNG: {c.clanName} tại {c.siteName} tiến cử {c.talentName}.");
            if (economy != null) economy.AddPopulationCapacity(2);
        }

        private void VisitClan(ClanState c)
        {
            // A failed spend only logs, leaving the cooldown unset so the player can retry at
            // once.
            if (economy == null || Time.time < c.actionCooldown) return;
            if (!economy.TrySpend(20, 0, 25))
            {
                GameEventLog.Instance?.Add($"Không đủ 20 lương + 25 vàng để kết giao {c.clanName}.");
                return;
            }
            c.support = Mathf.Min(100f, c.support + 10f);
            c.actionCooldown = Time.time + 30f;
            TerritorialAdministrationController.Instance?.AddLoyalty(c.siteName, 3f, "Kết giao hào tộc");
            GameEventLog.Instance?.Add($"KẾT GIAO {c.clanName} ({c.siteName}): Ủng hộ +10.");
            // Checks the talent right away instead of waiting for the 30-second tick.
            TryUnlockTalent(c);
        }

        private void SuppressClan(ClanState c)
        {
            // Costs no resources and works even without an economy. It lowers support by 18 (floor
            // 5) and loyalty by 7, with a 45-second cooldown.
            if (Time.time < c.actionCooldown) return;
            c.support = Mathf.Max(5f, c.support - 18f);
            c.actionCooldown = Time.time + 45f;
            TerritorialAdministrationController.Instance?.AddLoyalty(c.siteName, -7f, "Trấn áp hào tộc");
            GameEventLog.Instance?.Add($"TRẤN ÁP {c.clanName} tại {c.siteName}: giảm ảnh hưởng trước mắt nhưng lòng dân suy giảm.");
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            var sc = StrategicSettlementController.Instance;
            if (sc == null) return;
            // The panel is hidden when the height falls under 220, that is, on screens shorter
            // than 750 pixels.
            Rect r = new Rect(18f, 510f, 350f, Mathf.Min(370f, Screen.height - 530f));
            if (r.height < 220f) return;
            GUI.Box(r, "THẾ GIA • HÀO TỘC");
            GUI.Label(new Rect(r.x + 12f, r.y + 26f, r.width - 24f, 18f), "Danh vọng địa phương • Ủng hộ • Nhân tài");
            Rect listRect = new Rect(r.x + 8f, r.y + 48f, r.width - 16f, r.height - 56f);
            // Rebuilt on every OnGUI call, listing only clans whose site the player owns.
            var ownedTransit = clans.Values.Where(c => {
                var site = sc.Sites.FirstOrDefault(x => x != null && x.SiteName == c.siteName);
                return site != null && site.Owner == RtsTeam.Player;
            }).ToList();
            // Each row takes 126 units, a 118 box plus gap, and the content is at least the
            // viewport height.
            Rect content = new Rect(0f, 0f, listRect.width - 18f, Mathf.Max(listRect.height - 4f, ownedTransit.Count * 126f));
            scroll = GUI.BeginScrollView(listRect, scroll, content);
            float y = 0f;
            foreach (var c in ownedTransit)
            {
                GUI.Box(new Rect(0f, y, content.width, 118f), GUIContent.none);
                GUI.Label(new Rect(8f, y + 5f, 220f, 20f), c.clanName + " • " + c.siteName);
                GUI.Label(new Rect(8f, y + 26f, 250f, 18f), $"Ảnh hưởng {c.influence} • Ủng hộ {Mathf.RoundToInt(c.support)} • {Stance(c)}");
                GUI.Label(new Rect(8f, y + 45f, 250f, 18f), "Sở trường: " + c.specialty);
                GUI.Label(new Rect(8f, y + 64f, 250f, 18f), "Tiến cử: " + (c.talentUnlocked ? c.talentName + " • ĐÃ MỞ" : "??? (cần 85 ủng hộ)"));
                // Disables both buttons during the cooldown, then restores GUI.enabled so later
                // controls are unaffected.
                GUI.enabled = Time.time >= c.actionCooldown;
                if (GUI.Button(new Rect(content.width - 112f, y + 7f, 104f, 24f), RtsUiIconRegistry.ContentWithText(UiIconId.Friendly, "KẾT GIAO", "Kết giao với hào tộc"))) VisitClan(c);
                if (GUI.Button(new Rect(content.width - 112f, y + 36f, 104f, 24f), RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "TRẤN ÁP", "Trấn áp hào tộc"))) SuppressClan(c);
                GUI.enabled = true;
                // Uses the same 65 and 25 thresholds as the tick, so the labels match the active
                // effects.
                if (c.support >= 65f) GUI.Label(new Rect(8f, y + 86f, 285f, 18f), "Đang hỗ trợ thế lực bằng " + c.specialty + ".");
                else if (c.support < 25f) GUI.Label(new Rect(8f, y + 86f, 285f, 18f), "CẢNH BÁO: hào tộc đang chống đối.");
                y += 126f;
            }
            GUI.EndScrollView();
        }
    }
}
