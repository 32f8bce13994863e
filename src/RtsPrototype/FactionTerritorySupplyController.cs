/*
 * Keeps one capital territory and a supply-route score for each of three factions, and answers,
 * for any world position, who owns it and how well supply reaches it. Every five seconds, Update
 * calls TickControlAndRoutes, which counts combat agents near each capital to change its control.
 * It also lowers each route score for hostile agents near the road and raises it by that faction's
 * sovereignty-node score. RouteIntegrity subtracts any active temporary penalty from the stored
 * score, and SupplyEfficiency scales that result by territory and frontline multipliers. Instance
 * is set in Awake and cleared on destroy only if it still refers to this object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionTerritorySupplyController : MonoBehaviour
    {
        public static FactionTerritorySupplyController Instance { get; private set; }
        private readonly List<Territory> territories = new List<Territory>();
        /// <summary>
        /// Faction keys match case-insensitively; a faction with no entry reads as 100 in
        /// RouteIntegrity.
        /// </summary>
        private readonly Dictionary<string, float> routeIntegrity = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> temporaryRoutePenalty = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the Time.time at which a faction's penalty expires; expired entries stay here but
        /// are ignored.
        /// </summary>
        private readonly Dictionary<string, float> temporaryRoutePenaltyUntil = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        private float nextTick;

        public sealed class Territory { public string faction = ""; public string name = ""; public Vector3 center; public float radius = 34f; public float control = 100f; }
        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { BuildInitialTerritories(); }

        private void BuildInitialTerritories()
        {
            territories.Clear();
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                // Without a capital controller, every territory is centred on the world centre.
                Vector3 c = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(f) : ThreeKingdomsMapController.WorldCenter;
                territories.Add(new Territory { faction = f, name = FactionVisualRegistry.ShortName(f) + " Kinh Kỳ", center = c, radius = 38f, control = 100f });
                routeIntegrity[f] = 100f;
            }
        }

        private void Update()
        {
            if (territories.Count == 0) BuildInitialTerritories();
            // nextTick starts at 0, so the first tick runs on the first frame.
            if (Time.time >= nextTick) { nextTick = Time.time + 5f; TickControlAndRoutes(); }
        }

        private void TickControlAndRoutes()
        {
            foreach (Territory t in territories)
            {
                int enemy = 0, friendly = 0;
                // The same agent scan is repeated for every territory and for every faction below.
                FactionBattleAgent[] agents = FindObjectsByType<FactionBattleAgent>();
                foreach (FactionBattleAgent a in agents)
                {
                    if (a == null || Vector3.Distance(a.transform.position, t.center) > t.radius) continue;
                    string f = FactionCombatRules.GetFaction(a.gameObject);
                    if (f == t.faction) friendly++;
                    else if (FactionCombatRules.AreHostile(t.faction, f)) enemy++;
                }
                // Agents of factions that are neither the owner nor hostile count for nothing.
                // With 3 friendly and 2 enemy agents, control changes by 2.1 - 2.5 = -0.4 per
                // tick.
                t.control = Mathf.Clamp(t.control + (friendly * 0.7f - enemy * 1.25f), 0f, 100f);
            }
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                // The score restarts from 100 on each tick, so losses from earlier ticks do not
                // accumulate.
                float v = 100f;
                Territory own = territories.Find(x => x.faction == f);
                if (own != null)
                {
                    FactionBattleAgent[] agents = FindObjectsByType<FactionBattleAgent>();
                    foreach (FactionBattleAgent a in agents)
                    {
                        if (a == null) continue;
                        string other = FactionCombatRules.GetFaction(a.gameObject);
                        if (other == f || !FactionCombatRules.AreHostile(f, other)) continue;
                        // A faction's route is the straight segment from its capital centre to the
                        // world centre.
                        float d = DistanceToSegment(a.transform.position, own.center, ThreeKingdomsMapController.WorldCenter);
                        // Each hostile agent within 14 units of that segment costs 8 points. Two
                        // such agents and a node score of 50 give 100 - 16 + 11 = 95.
                        if (d < 14f) v -= 8f;
                    }
                }
                if (StrategicNodeSovereigntyController.Instance != null)
                {
                    float nodeScore = StrategicNodeSovereigntyController.Instance.SupplyNodeScore(f);
                    // The node bonus is capped at 24, which is reached at a score of about 109,
                    // and the clamp below keeps the total at or under 100.
                    v += Mathf.Min(24f, nodeScore * 0.22f);
                }
                routeIntegrity[f] = Mathf.Clamp(v, 0f, 100f);
            }
        }
        public string TerritoryAt(Vector3 p)
        {
            // Sovereignty nodes take precedence over the capital territories.
            if (StrategicNodeSovereigntyController.Instance != null)
            {
                // The node must lie within 40 units of the point and also within its own influence
                // radius.
                var node = StrategicNodeSovereigntyController.Instance.FindNearest(p, 40f);
                if (node != null && node.owner != "neutral" && Vector3.Distance(p, node.position) <= node.influenceRadius)
                    return node.owner;
            }
            Territory best = null;
            float bestD = float.MaxValue;
            foreach (Territory t in territories)
            {
                float d = Vector3.Distance(p, t.center);
                // Where capital circles overlap, the nearest centre wins; a point outside every
                // circle is neutral.
                if (d <= t.radius && d < bestD) { best = t; bestD = d; }
            }
            return best == null ? "neutral" : best.faction;
        }
        public bool IsEnemyTerritory(string faction, Vector3 p) { string owner = TerritoryAt(p); return owner != "neutral" && owner != faction && FactionCombatRules.AreHostile(faction, owner); }
        public float SupplyEfficiency(string faction, Vector3 p)
        {
            float route = RouteIntegrity(faction) / 100f;
            // Efficiency ranges from 0.55 at zero route integrity up to 1. For example, 60%
            // integrity gives 0.82, and in enemy territory it drops to about 0.51.
            float e = 0.55f + 0.45f * route;
            if (IsEnemyTerritory(faction, p)) e *= 0.62f;
            if (FactionFrontlineController.Instance != null) e *= FactionFrontlineController.Instance.IsolationSupplyMultiplier(faction, p);
            return Mathf.Clamp(e, 0.2f, 1f);
        }
        public float RouteIntegrity(string faction)
        {
            float value = routeIntegrity.TryGetValue(faction, out float v) ? v : 100f;
            // The penalty applies only before its expiry time and never pushes the value below 0.
            if (temporaryRoutePenaltyUntil.TryGetValue(faction, out float until) && Time.time < until &&
                temporaryRoutePenalty.TryGetValue(faction, out float penalty))
                value = Mathf.Max(0f, value - penalty);
            return value;
        }

        public void ApplyTemporaryRoutePenalty(string faction, float penalty, float duration)
        {
            // A new call replaces any earlier penalty for the faction rather than adding to it. A
            // negative penalty is stored as 0, and the duration is at least one second.
            temporaryRoutePenalty[faction] = Mathf.Max(0f, penalty);
            temporaryRoutePenaltyUntil[faction] = Time.time + Mathf.Max(1f, duration);
        }
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // When the capital sits at the world centre, the segment collapses to a point.
            if (ab.sqrMagnitude < 0.001f) return Vector3.Distance(p, a);
            // t is the projection onto the segment, clamped to [0, 1], so points past either end
            // measure to the nearest endpoint.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect box = new Rect(18f, 402f, 355f, 135f);
            GUI.Box(box, "LÃNH THỔ • TIẾP VẬN");
            float y = box.y + 28f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                Territory t = territories.Find(x => x.faction == f);
                if (t == null) continue;
                // The displayed route percentage includes any active temporary penalty.
                GUI.Label(new Rect(box.x + 12f, y, 330f, 20f), FactionVisualRegistry.ShortName(f) + " • Kiểm soát " + Mathf.RoundToInt(t.control) + "% • Tuyến tiếp vận " + Mathf.RoundToInt(RouteIntegrity(f)) + "%");
                y += 31f;
            }
        }
    }
}
