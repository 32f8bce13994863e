/*
 * Keeps a clan-support, officer-loyalty and court-unity score for each of the three factions. Each
 * score is pulled toward a target built from that faction's legitimacy in
 * FactionCollapseRestorationController and shifted by its survival state. A tick runs every 12
 * seconds, and a per-faction crisis timer lets low scores trigger random clan defections, which
 * hand a county or village to a rival, or officer desertions; both cut legitimacy back in the
 * restoration controller. Other code reads the scores through the recruitment and command
 * multipliers, and the panel buttons raise them through Pacify and GrantTitles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionCohesionController : MonoBehaviour
    {
        public static FactionCohesionController Instance { get; private set; }
        /// <summary>
        /// Keyed case-insensitively, so "Wei" and "wei" share one entry; filled lazily by Ensure,
        /// which every public method calls first.
        /// </summary>
        private readonly Dictionary<string, Cohesion> states = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time.time at which the next cohesion tick may run; it starts at zero, so the first
        /// Update ticks at once.
        /// </summary>
        private float nextTick;
        private Vector2 scroll;
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { Ensure(); }
        private void Ensure()
        {
            // Adds only missing factions, so repeated calls keep existing scores.
            foreach (string f in new[] { "wei", "shu", "wu" })
                if (!states.ContainsKey(f)) states[f] = new Cohesion { faction = f };
        }

        private void Update()
        {
            Ensure();
            // Throttles ticks to one per 12 seconds of game time.
            if (Time.time < nextTick) return;
            nextTick = Time.time + 12f;
            TickCohesion();
        }

        private sealed class Cohesion
        {
            public string faction = "";
            // 0..100 là mạnh hơn. Thấp tạo rủi ro quay lưng.
            public float clanSupport = 72f;
            public float officerLoyalty = 76f;
            public float courtUnity = 78f;
            /// <summary>
            /// These two counters only record events; nothing in this class reads them back.
            /// </summary>
            public int desertionCount;
            public int switchedNodes;
            /// <summary>
            /// Crises are skipped for this faction until Time.time reaches this value; it starts at
            /// zero, so the first tick may already roll one.
            /// </summary>
            public float nextCrisis;
        }

        private void TickCohesion()
        {
            var politics = FactionCollapseRestorationController.Instance;
            // With no politics controller the tick does nothing and the scores stay where they
            // are.
            if (politics == null) return;

            foreach (var c in states.Values.ToList())
            {
                float leg = politics.GetLegitimacy(c.faction);
                var state = politics.GetSurvivalState(c.faction);
                // Targets are linear in legitimacy and clamped: at legitimacy 50 the clan target
                // is 50*0.72+22 = 58, the officer target 62 and the unity target 55.5.
                float clanTarget = Mathf.Clamp(leg * 0.72f + 22f, 8f, 96f);
                float officerTarget = Mathf.Clamp(leg * 0.68f + 28f, 10f, 98f);
                float unityTarget = Mathf.Clamp(leg * 0.75f + 18f, 8f, 96f);

                // Mất thủ đô thì hào tộc và quan tướng mất niềm tin mạnh hơn.
                if (state == FactionSurvivalState.ExiledCourt)
                {
                    // These shifts come after the clamp, so targets can leave the clamp range: at
                    // legitimacy 0 an exiled court's unity target is 18-14 = 4.
                    clanTarget -= 12f;
                    officerTarget -= 9f;
                    unityTarget -= 14f;
                }
                if (state == FactionSurvivalState.Restoration)
                {
                    clanTarget += 6f;
                    officerTarget += 7f;
                    unityTarget += 5f;
                }

                // Each score moves at most this step per tick, so clan support falling from 72
                // toward 46 needs 12 ticks, about two and a half minutes.
                c.clanSupport = Mathf.MoveTowards(c.clanSupport, clanTarget, 2.2f);
                c.officerLoyalty = Mathf.MoveTowards(c.officerLoyalty, officerTarget, 1.9f);
                c.courtUnity = Mathf.MoveTowards(c.courtUnity, unityTarget, 1.7f);

                // The crisis timer is only checked on ticks, so with 12-second ticks and a
                // 24-second cooldown a faction rolls crises at most every second tick.
                if (Time.time >= c.nextCrisis)
                {
                    // Both checks can fire in the same crisis window.
                    if (c.clanSupport < 35f) TryClanDefection(c);
                    if (c.officerLoyalty < 30f) TryOfficerDesertion(c);
                    // The cooldown restarts even when neither roll ran or succeeded.
                    c.nextCrisis = Time.time + 24f;
                }
            }
        }

        private void TryClanDefection(Cohesion c)
        {
            var strategic = StrategicNodeSovereigntyController.Instance;
            if (strategic == null) return;

            // Không phản bội ở giữa lãnh thổ lâu dài; ưu tiên thành/trấn thuộc thế lực đang suy yếu.
            var n = strategic.Nodes.Where(x => x.owner == c.faction && (x.kind == StrategicNodeKind.County || x.kind == StrategicNodeKind.Village)).OrderByDescending(x => FactionFrontlineController.Instance != null && FactionFrontlineController.Instance.IsFrontline(x)).ThenBy(x => x.supplyValue).FirstOrDefault();
            // The pick above puts frontline nodes first, because OrderByDescending on a bool sorts
            // true before false, then takes the lowest supplyValue; null here means the faction
            // owns no county or village.
            if (n == null) return;
            string target = BestNearbyFaction(c.faction, n.position);
            // An empty result means no living rival was found.
            if (string.IsNullOrEmpty(target) || target == c.faction) return;

            // The chance grows 2.5% per point below 35: at clan support 25 the risk is 0.25.
            float risk = Mathf.Clamp01((35f - c.clanSupport) * 0.025f);
            // Random.value lies in 0..1, so the defection goes ahead with a probability equal to
            // risk.
            if (UnityEngine.Random.value > risk) return;

            StrategicFactionOwnershipController.Instance?.SetOwner(n.code, target);
            c.switchedNodes++;
            // The losing faction drops 5 legitimacy and the gaining one rises 2, each logged
            // through its reason text.
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(c.faction, -5f, "Hào tộc địa phương đổi phe");
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(target, 2f, "Thu phục hào tộc địa phương");
            GameEventLog.Instance?.Add("HÀO TỘC ĐỔI PHE: " + n.name + " rời " + FactionVisualRegistry.ShortName(c.faction) + " theo " + FactionVisualRegistry.ShortName(target) + ".");
        }

        private string BestNearbyFaction(string current, Vector3 pos)
        {
            // Stays empty if every other faction is destroyed or the politics controller is
            // missing.
            string best = ""; float bestScore = float.MinValue;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                if (f == current) continue;
                if (FactionCollapseRestorationController.Instance == null || FactionCollapseRestorationController.Instance.IsDestroyed(f)) continue;
                float leg = FactionCollapseRestorationController.Instance.GetLegitimacy(f);
                // Falls back to the map's world center when no capital controller exists.
                Vector3 cap = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(f) : ThreeKingdomsMapController.WorldCenter;
                // Legitimacy minus 0.35 per unit of distance: a rival at legitimacy 80 and 100
                // units away scores 45, beating one at 90 and 150 units away, which scores 37.5.
                float score = leg - Vector3.Distance(pos, cap) * 0.35f;
                if (score > bestScore) { bestScore = score; best = f; }
            }
            return best;
        }

        private void TryOfficerDesertion(Cohesion c)
        {
            // 3% per point below 30: officer loyalty 20 gives a 0.3 chance.
            float risk = Mathf.Clamp01((30f - c.officerLoyalty) * 0.03f);
            if (UnityEngine.Random.value > risk) return;
            c.desertionCount++;
            // A desertion also costs 6 court unity, floored at 5.
            c.courtUnity = Mathf.Max(5f, c.courtUnity - 6f);
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(c.faction, -3f, "Tướng lĩnh đào ngũ");
            GameEventLog.Instance?.Add("TƯỚNG ĐÀO NGŨ: " + FactionVisualRegistry.ShortName(c.faction) + " mất một sĩ quan do Chính Thống suy yếu.");
        }

        public float RecruitmentMultiplier(string faction)
        {
            Ensure();
            // Unknown factions get a neutral 1. Clan support 72 gives 0.45+0.468 = 0.918, 0 gives
            // the 0.45 floor and 100 reaches the 1.10 cap.
            return states.TryGetValue(faction, out var c) ? Mathf.Clamp(0.45f + c.clanSupport * 0.0065f, 0.45f, 1.10f) : 1f;
        }

        public float OfficerCommandMultiplier(string faction)
        {
            Ensure();
            // Loyalty 76 gives 0.58+0.418 = 0.998; the 1.10 cap is reached near loyalty 94.5.
            return states.TryGetValue(faction, out var c) ? Mathf.Clamp(0.58f + c.officerLoyalty * 0.0055f, 0.58f, 1.10f) : 1f;
        }

        // Nút nội bộ cho giả lập chiêu an/phong tước; UI sẽ gọi nếu có.
        public void Pacify(string faction)
        {
            Ensure();
            if (!states.TryGetValue(faction, out var c)) return;
            // Raises clan support by 8 and unity by 4, each capped at 100, and adds 2 legitimacy.
            c.clanSupport = Mathf.Min(100f, c.clanSupport + 8f);
            c.courtUnity = Mathf.Min(100f, c.courtUnity + 4f);
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(faction, 2f, "Chiêu An hào tộc");
        }

        public void GrantTitles(string faction)
        {
            Ensure();
            if (!states.TryGetValue(faction, out var c)) return;
            // Raises officer loyalty by 10 and unity by 5, each capped at 100, and adds 1
            // legitimacy.
            c.officerLoyalty = Mathf.Min(100f, c.officerLoyalty + 10f);
            c.courtUnity = Mathf.Min(100f, c.courtUnity + 5f);
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(faction, 1f, "Phong Tước an định quan tướng");
        }

        private void OnGUI()
        {
            // Draws only when the gameplay UI and the nation strategy window are both visible.
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            var r = new Rect(18f, 545f, 355f, 175f);
            GUI.Box(r, "CHÍNH THỐNG • HÀO TỘC • QUAN TƯỚNG");
            float y = r.y + 28f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                // Relies on the three entries that Ensure creates in Start and Update.
                var c = states[f];
                GUI.Label(new Rect(r.x + 12f, y, 215f, 19f), FactionVisualRegistry.ShortName(f) + " • Hào " + Mathf.RoundToInt(c.clanSupport) + " • Tướng " + Mathf.RoundToInt(c.officerLoyalty) + " • Triều " + Mathf.RoundToInt(c.courtUnity));
                // A click acts at once through Pacify or GrantTitles; no cost is checked here.
                if (GUI.Button(new Rect(r.x + 230f, y - 2f, 52f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Friendly, "CHIÊU", "Chiêu an phe phái"))) Pacify(f);
                if (GUI.Button(new Rect(r.x + 286f, y - 2f, 56f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "PHONG", "Phong chức/tước"))) GrantTitles(f);
                y += 42f;
            }
        }
    }
}
