/*
 * Turns the map's settlement sites and three fixed river crossings (two bridges and a ferry) into
 * strategic nodes, each with a flat marker cube. Each node gets a starting owner from its distance
 * to the nearest faction capital, and that owner is pushed into
 * StrategicFactionOwnershipController. Every two seconds the controller reads owners back from
 * that controller and recolours the markers. Other code queries the nodes through Instance by
 * position, by owner or as a supply total, and an IMGUI panel lists them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Graph-based node sovereignty: counties, villages, passes, bridges and ferries are explicit
    /// map nodes.
    /// </summary>
    public sealed class StrategicNodeSovereigntyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so a later
        /// instance's registration survives an earlier one's teardown.
        /// </summary>
        public static StrategicNodeSovereigntyController Instance { get; private set; }
        public IReadOnlyList<Node> Nodes => nodes;
        private readonly List<Node> nodes = new List<Node>();
        /// <summary>
        /// Time.time after which the next ownership sync runs; starting at zero makes the first
        /// Update sync at once.
        /// </summary>
        private float nextSync;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Start() { BuildNodes(); }

        private void Update()
        {
            // Retries the build when the list is empty, for example if the nodes were never built
            // at Start.
            if (nodes.Count == 0) BuildNodes();
            if (Time.time >= nextSync)
            {
                nextSync = Time.time + 2f;
                SyncOwners();
            }
        }

        private void BuildNodes()
        {
            nodes.Clear();
            var sites = StrategicSettlementController.Instance;
            if (sites != null)
            {
                foreach (StrategicSettlement site in sites.Sites)
                {
                    if (site == null) continue;
                    // Only County and Village keep their own kind; any other site kind becomes a
                    // Pass node.
                    StrategicNodeKind kind = site.Kind == StrategicSiteKind.County
                        ? StrategicNodeKind.County
                        : site.Kind == StrategicSiteKind.Village ? StrategicNodeKind.Village : StrategicNodeKind.Pass;
                    // Influence radius and supply come from the kind: village 18 and 12, county 24
                    // and 18, pass 16 and 20.
                    AddNode("site_" + Slug(site.SiteName), site.SiteName, kind, site.transform.position,
                        kind == StrategicNodeKind.Village ? 18f : kind == StrategicNodeKind.County ? 24f : 16f,
                        kind == StrategicNodeKind.Village ? 12 : kind == StrategicNodeKind.County ? 18 : 20);
                }
            }

            float side = ThreeKingdomsMapController.WorldSide;
            // The crossings sit on one east–west line at 8% of the world side in z, ordered west
            // bridge, ferry, east bridge along x.
            float z = side * 0.08f;
            AddNode("bridge_west", "Tây Kiều", StrategicNodeKind.Bridge, new Vector3(-side * 0.03f, 0f, z), 14f, 22);
            AddNode("bridge_east", "Đông Kiều", StrategicNodeKind.Bridge, new Vector3(side * 0.27f, 0f, z), 14f, 22);
            AddNode("ferry_han", "Hán Thủy Bến", StrategicNodeKind.Ferry, new Vector3(side * 0.12f, 0f, z), 13f, 16);
            // Owners are seeded only after all nodes, including the crossings, are in the list.
            SeedInitialOwners();
        }

        private void AddNode(string code, string name, StrategicNodeKind kind, Vector3 pos, float radius, int supply)
        {
            var marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.name = "Strategic Node • " + name;
            marker.transform.position = pos + Vector3.up * 0.12f;
            marker.transform.localScale = new Vector3(1.6f, 0.08f, 1.6f);
            // The collider is removed so the marker does not block raycasts or physics.
            var col = marker.GetComponent<Collider>(); if (col != null) Destroy(col);
            nodes.Add(new Node { code = code, name = name, kind = kind, position = pos, influenceRadius = radius, supplyValue = supply, marker = marker });
        }

        /// <summary>
        /// Makes an id fragment for node codes: "A B/C" becomes "a_b_c"; a null or empty name gives
        /// "site", so several such sites would share one code.
        /// </summary>
        private static string Slug(string s) => string.IsNullOrEmpty(s) ? "site" : s.ToLowerInvariant().Replace(" ", "_").Replace("•", "").Replace("/", "_");

        private void SeedInitialOwners()
        {
            foreach (Node node in nodes)
            {
                string natural = NearestCapitalFaction(node.position);
                float capital = Vector3.Distance(node.position, FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(natural) : ThreeKingdomsMapController.WorldCenter);
                // A node is claimed only if it lies within 30% of the world side from its nearest
                // capital. With a side of 1000, a node 250 away goes to that faction and one 320
                // away stays "neutral".
                node.owner = capital < ThreeKingdomsMapController.WorldSide * 0.30f ? natural : "neutral";
                StrategicFactionOwnershipController.Instance?.SetOwner(node.code, node.owner);
                RefreshMarker(node);
            }
        }

        private string NearestCapitalFaction(Vector3 p)
        {
            // Ties keep the first faction because the comparison is strict. Without a capital
            // controller all three centres are the world centre, so every node resolves to "wei".
            string best = "wei";
            float bestD = float.MaxValue;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                Vector3 c = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(f) : ThreeKingdomsMapController.WorldCenter;
                float d = (p - c).sqrMagnitude;
                if (d < bestD) { bestD = d; best = f; }
            }
            return best;
        }

        private void SyncOwners()
        {
            var ownership = StrategicFactionOwnershipController.Instance;
            if (ownership == null) return;
            foreach (Node node in nodes)
            {
                string newOwner = ownership.GetOwner(node.code);
                // A "neutral" reading is skipped, so a sync can change a node to another faction
                // but never back to neutral.
                if (newOwner == "neutral" || newOwner == node.owner) continue;
                node.owner = newOwner;
                RefreshMarker(node);
            }
        }

        private void RefreshMarker(Node n)
        {
            if (n.marker == null) return;
            var r = n.marker.GetComponent<Renderer>();
            if (r != null) r.material.color = n.owner == "neutral" ? new Color(0.45f, 0.42f, 0.36f) : FactionVisualRegistry.ColorFor(n.owner);
        }

        public Node FindNearest(Vector3 p, float maxDistance = 9999f)
        {
            // The search starts from the squared limit, so a node is returned only if it lies
            // strictly within maxDistance; otherwise the result is null.
            Node best = null; float bestD = maxDistance * maxDistance;
            foreach (Node n in nodes)
            {
                float d = (n.position - p).sqrMagnitude;
                if (d < bestD) { best = n; bestD = d; }
            }
            return best;
        }

        /// <summary>
        /// Matches the faction name ignoring case, unlike SupplyNodeScore and SyncOwners, which
        /// compare exactly.
        /// </summary>
        public IEnumerable<Node> OwnedBy(string faction) => nodes.Where(n => string.Equals(n.owner, faction, System.StringComparison.OrdinalIgnoreCase));
        public float SupplyNodeScore(string faction)
        {
            // Sums supplyValue of exactly matching nodes; for example, one county (18) and one
            // pass (20) score 38.
            float total = 0f; foreach (Node n in nodes) if (n.owner == faction) total += n.supplyValue; return total;
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect r = new Rect(Screen.width - 370f, 258f, 350f, 230f);
            GUI.Box(r, "QUẬN • HUYỆN • QUAN ẢI • CẦU/BẾN");
            float y = r.y + 28f;
            int shown = 0;
            foreach (Node n in nodes)
            {
                // Shows at most eight rows; with 11 nodes, the label below reports the remaining
                // 3.
                if (shown >= 8) break;
                GUI.Label(new Rect(r.x + 12f, y, 326f, 19f), n.name + " • " + n.kind + " • " + FactionVisualRegistry.ShortName(n.owner) + " • Tiếp vận " + n.supplyValue);
                y += 23f; shown++;
            }
            if (nodes.Count > shown) GUI.Label(new Rect(r.x + 12f, y, 326f, 18f), "... và " + (nodes.Count - shown) + " cứ điểm khác");
        }

        public sealed class Node
        {
            public string code = "", name = "", owner = "neutral";
            public StrategicNodeKind kind;
            public Vector3 position;
            public float influenceRadius;
            public int supplyValue;
            public GameObject marker;
        }
    }
}
