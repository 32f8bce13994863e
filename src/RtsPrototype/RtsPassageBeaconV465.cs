/*
 * Draws animated beacons over every enabled passage that leaves the region currently viewed in the
 * multi-map controller, and lets a click on a beacon send the selected army through it. Rebuild
 * makes one hierarchy per matching passage, holding a tiled floor, rings, a core column, line
 * streaks, quad sparks, a label and a trigger box that carries the click target. Update runs
 * Rebuild again whenever the viewed region id or the passage count changes, then animates each
 * beacon from unscaled time, so the motion ignores Time.timeScale. The click target throttles
 * clicks and passes its passage id to the controller.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class RtsPassageBeaconV465 : MonoBehaviour
    {
        /// <summary>
        /// Per-beacon handles that Update animates; each is null-checked there because the objects
        /// can be destroyed between frames.
        /// </summary>
        private sealed class BeaconFx
        {
            public GameObject Root; public Transform RingA, RingB, Core; public readonly List<LineRenderer> Streaks = new List<LineRenderer>();
            public readonly List<Transform> Sparks = new List<Transform>(); public Color Color; public int Seed;
        }

        private readonly List<BeaconFx> beacons = new List<BeaconFx>();
        /// <summary>
        /// Snapshot of the graph state at the last Rebuild; change detection compares only the
        /// region id and the passage count.
        /// </summary>
        private RtsMultiMapPassageController graph; private string lastRegion = ""; private int lastPassageCount = -1;
        private Material beamMaterial, sparkMaterial;

        private void Start()
        {
            // Read once: if the instance is null here, graph stays null and both Update and
            // Rebuild return without doing anything.
            graph = RtsMultiMapPassageController.Instance;
            beamMaterial = new Material(Shader.Find("Sprites/Default"));
            sparkMaterial = new Material(Shader.Find("Sprites/Default"));
            Rebuild();
        }

        private void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode || graph == null) return;
            if (lastRegion != graph.ViewedRegionId || lastPassageCount != graph.Passages.Count) Rebuild();
            float t = Time.unscaledTime;
            for (int b = 0; b < beacons.Count; b++)
            {
                var fx = beacons[b]; if (fx == null || fx.Root == null) continue;
                // Heartbeat and sparkle stay in 0..1, and the b-based offset keeps beacons out of
                // step; flash spans 1.0..1.22, so the outer ring scales between 3.2 and about 3.9.
                float heartbeat = 0.5f + 0.5f * Mathf.Sin(t * 4.8f + b * 0.77f);
                float sparkle = 0.5f + 0.5f * Mathf.Sin(t * 11.5f + b * 1.31f);
                float flash = 1.0f + heartbeat * 0.22f;
                if (fx.RingA != null) fx.RingA.localScale = new Vector3(3.2f * flash, 0.035f, 3.2f * flash);
                // The inner factor runs from 1.18 down to 1.03 as heartbeat rises, so the inner
                // ring shrinks while the outer one grows, and it keeps spinning at 95 degrees per
                // second.
                if (fx.RingB != null) { fx.RingB.localScale = new Vector3(2.1f * (1.18f - .15f * heartbeat), .025f, 2.1f * (1.18f - .15f * heartbeat)); fx.RingB.Rotate(0, 95f * Time.unscaledDeltaTime, 0, Space.Self); }
                // The core swells between 0.20 and 0.32 wide and between 3.9 and 6.1 tall.
                if (fx.Core != null) fx.Core.localScale = new Vector3(0.20f + 0.12f * sparkle, 3.9f + 2.2f * heartbeat, 0.20f + 0.12f * sparkle);

                for (int i = 0; i < fx.Streaks.Count; i++)
                {
                    var line = fx.Streaks[i]; if (line == null) continue;
                    // Streak speed cycles through 1.7, 2.04 and 2.38 by i % 3, and the seed shifts
                    // each beacon's phase.
                    float phase = t * (1.7f + (i % 3) * .34f) + i * .83f + fx.Seed * .017f;
                    // Used as an orbit radius: 0.45 up to 1.89 for i % 5 = 4.
                    float angle = 0.45f + (i % 5) * .36f;
                    float orbit = phase * 0.62f + i * 1.37f;
                    // Sawtooth climb from 0.05 to 3.75 above the floor, after which the streak
                    // jumps back down.
                    float height = 0.05f + Mathf.Repeat(phase * 1.9f + i * .41f, 3.7f);
                    float length = 0.7f + Mathf.PingPong(phase * 1.35f, 1.9f);
                    Vector3 start = new Vector3(Mathf.Cos(orbit) * angle, 0f, Mathf.Sin(orbit) * angle);
                    Vector3 from = fx.Root.transform.position + start + Vector3.up * height;
                    Vector3 to = from + new Vector3(Mathf.Sin(orbit * .7f) * .35f, length, Mathf.Cos(orbit * .8f) * .35f);
                    line.SetPosition(0, from); line.SetPosition(1, to);
                    // Cubing the sine keeps alpha near 0.12 most of the time, with short flashes
                    // up to 0.94.
                    float alpha = 0.12f + 0.82f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(phase * 5.1f), 3.0f);
                    Color col = new Color(fx.Color.r, fx.Color.g, fx.Color.b, alpha);
                    // End alpha of zero fades each streak toward its tip.
                    line.startColor = col; line.endColor = new Color(col.r, col.g, col.b, 0f);
                }
                for (int i = 0; i < fx.Sparks.Count; i++)
                {
                    var spark = fx.Sparks[i]; if (spark == null) continue;
                    float phase = t * (1.2f + i * .08f) + i * 1.41f + fx.Seed * .021f;
                    // Spark orbit radius is 1.1, 1.62, 2.14 or 2.66 depending on i % 4; height
                    // wraps between 0.28 and 4.68.
                    float ring = 1.1f + (i % 4) * .52f;
                    spark.localPosition = new Vector3(Mathf.Cos(phase) * ring, .28f + Mathf.Repeat(phase * .8f + i * .3f, 4.4f), Mathf.Sin(phase) * ring);
                    // The fourth power holds most sparks near 0.05 with brief peaks to 0.18.
                    float size = Mathf.Lerp(.05f, .18f, Mathf.Pow(.5f + .5f * Mathf.Sin(phase * 7.0f), 4.0f));
                    spark.localScale = Vector3.one * size;
                    spark.Rotate(0, 220f * Time.unscaledDeltaTime, 180f * Time.unscaledDeltaTime, Space.Self);
                }
            }
        }

        private void Rebuild()
        {
            // Destroy is deferred to the end of the frame, so the old roots still exist while the
            // new ones are created.
            foreach (var fx in beacons) if (fx?.Root != null) Destroy(fx.Root);
            beacons.Clear();
            if (graph == null) return;
            // Snapshot taken before filtering, so a region with no outgoing passages does not
            // trigger a rebuild on every frame.
            lastRegion = graph.ViewedRegionId; lastPassageCount = graph.Passages.Count;

            int vertical = 0;
            // Exact string match on FromRegion, while the "central" test below ignores case.
            foreach (var passage in graph.Passages.Where(p => p != null && p.Enabled && p.FromRegion == graph.ViewedRegionId))
            {
                Vector3 authored = graph.GetPresentationGate(passage);
                Vector3 floor = authored;
                // Outside the central region, the gate snaps to the nearest NavMesh point within
                // 12 units; if none is found, the authored position is kept.
                if (!string.Equals(graph.ViewedRegionId, "central", System.StringComparison.OrdinalIgnoreCase)
                    && NavMesh.SamplePosition(authored, out NavMeshHit hit, 12f, NavMesh.AllAreas))
                    floor = hit.position;
                Color color = passage.ToRegion == "capital_player" ? new Color(0.18f, 1f, .55f, .98f)
                    : passage.ToRegion == "central" ? new Color(1f, .78f, .16f, .98f) : new Color(.32f, .78f, 1f, .98f);
                var root = new GameObject("PASSAGE SHIMMER V47.4 • " + passage.Id);
                root.transform.position = floor;
                // This trigger is the only collider left on the beacon, because MakePrimitive
                // strips the primitives' own colliders; the click target's mouse events depend on
                // it.
                var clickCollider = root.AddComponent<BoxCollider>();
                clickCollider.isTrigger = true;
                clickCollider.center = new Vector3(0f, 1.8f, 0f);
                // 16 × 4.2 × 32 units, matching the tiled floor, which spans roughly ±7.9 in x and
                // ±15.9 in z.
                clickCollider.size = new Vector3(8f * 2f, 2.1f * 2f, 16f * 2f);
                var click = root.AddComponent<RtsPassageClickTargetV474>();
                click.Initialize(passage.Id, passage.ToRegion);
                Vector3 gateAxis = passage.ToGate - passage.FromGate; gateAxis.y = 0;
                // A gate offset under 0.1 units falls back to forward, so LookRotation never gets
                // a zero vector.
                if (gateAxis.sqrMagnitude < .01f) gateAxis = Vector3.forward; else gateAxis.Normalize();
                root.transform.rotation = Quaternion.LookRotation(gateAxis, Vector3.up);

                CreateBroadPassageV69(root.transform, color);

                var labelGo = new GameObject("PASSAGE LABEL • " + passage.ToRegion); labelGo.transform.SetParent(root.transform, false);
                labelGo.transform.localPosition = new Vector3(0, 5.6f, 0);
                var label = labelGo.AddComponent<TextMesh>();
                const string geoPrefix = "ĐỊA LÝ • ";
                // If Kind starts with the prefix, the text after it becomes the title; otherwise
                // the destination id is shown in upper case.
                string title = !string.IsNullOrEmpty(passage.Kind) && passage.Kind.StartsWith(geoPrefix, System.StringComparison.OrdinalIgnoreCase)
                    ? passage.Kind.Substring(geoPrefix.Length) : passage.ToRegion.ToUpperInvariant();
                label.text = "LỐI THÔNG  →  " + title;
                label.anchor = TextAnchor.MiddleCenter; label.alignment = TextAlignment.Center;
                label.characterSize = 0.16f; label.fontSize = 42;
                label.color = new Color(color.r, color.g, color.b, 1f);

                // Seeds run 17, 54, 91 and so on, offsetting every beacon's streak and spark
                // phases.
                var fx = new BeaconFx { Root = root, Color = color, Seed = 17 + vertical * 37 };
                fx.RingA = MakePrimitive(root.transform, PrimitiveType.Cylinder, "Shimmer Ring Outer", new Vector3(0, .035f, 0), new Vector3(3.2f, .035f, 3.2f), new Color(color.r, color.g, color.b, .33f));
                fx.RingB = MakePrimitive(root.transform, PrimitiveType.Cylinder, "Shimmer Ring Inner", new Vector3(0, .055f, 0), new Vector3(2.1f, .025f, 2.1f), new Color(1f, 1f, 1f, .20f));
                fx.Core = MakePrimitive(root.transform, PrimitiveType.Cylinder, "Shimmer Core", new Vector3(0, 2.2f, 0), new Vector3(0.22f, 4.4f, 0.22f), new Color(color.r, color.g, color.b, .23f));
                for (int i = 0; i < 18; i++)
                {
                    var go = new GameObject("Blinking Light Streak " + i); go.transform.SetParent(root.transform, false);
                    // World-space lines, because Update writes absolute positions computed from
                    // the root each frame.
                    var line = go.AddComponent<LineRenderer>(); line.positionCount = 2; line.useWorldSpace = true; line.startWidth = 0.055f + (i % 3) * .018f; line.endWidth = .008f;
                    line.material = beamMaterial; fx.Streaks.Add(line);
                }
                for (int i = 0; i < 12; i++)
                {
                    var s = MakePrimitive(root.transform, PrimitiveType.Quad, "Crystal Flash " + i, Vector3.zero, Vector3.one * .08f, color);
                    fx.Sparks.Add(s);
                }
                beacons.Add(fx);
                vertical++;
                Debug.Log($"[Passage Beacon V47.4] {passage.Id} • authored={authored} • snapped={floor} • to={passage.ToRegion}");
            }
            Debug.Log($"[Passage Beacon V82] region={lastRegion} • gates={beacons.Count} • graphRoutes={graph.Passages.Count} • expected CENTRAL=16 when 8 cities • auto-rebuild-on-graph-change=ON");
        }

        /// <summary>
        /// Lays a 4 × 8 checkerboard of tiles 4 units apart and 3.76 wide, leaving 0.24 gaps, plus
        /// two edge rails at x = ±8.4.
        /// </summary>
        private static void CreateBroadPassageV69(Transform root, Color c)
        {
            for (int z = 0; z < 8; z++)
            {
                for (int x = 0; x < 4; x++)
                {
                    // For example, x = 0 and z = 7 give px = -6 and pz = 14, the far-left back
                    // tile.
                    float px = (x - 1.5f) * 4.0f, pz = (z - 3.5f) * 4.0f;
                    var color = ((x + z) % 2 == 0) ? new Color(c.r, c.g, c.b, 0.12f) : new Color(1f,0.82f,0.30f,0.08f);
                    var tile = MakePrimitive(root, PrimitiveType.Cube, $"Passage Tile {x}-{z}", new Vector3(px, 0.035f, pz), new Vector3(3.76f, 0.070f, 3.76f), color);
                    var col = tile.GetComponent<Collider>(); if (col) Destroy(col);
                }
            }
            var left = MakePrimitive(root, PrimitiveType.Cube, "Passage Edge L", new Vector3(-8.4f, .08f, 0), new Vector3(.18f, .16f, 32f), new Color(c.r, c.g, c.b, .46f));
            var right = MakePrimitive(root, PrimitiveType.Cube, "Passage Edge R", new Vector3(8.4f, .08f, 0), new Vector3(.18f, .16f, 32f), new Color(c.r, c.g, c.b, .46f));
            if (left.GetComponent<Collider>()) Destroy(left.GetComponent<Collider>());
            if (right.GetComponent<Collider>()) Destroy(right.GetComponent<Collider>());
        }

        /// <summary>
        /// Each renderer gets its own material instance so that every part keeps its own color.
        /// </summary>
        private static Transform MakePrimitive(Transform parent, PrimitiveType type, string name, Vector3 localPos, Vector3 scale, Color color)
        {
            var go = GameObject.CreatePrimitive(type); go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = localPos; go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                r.material = new Material(Shader.Find("Sprites/Default"));
                r.material.color = color;
            }
            var col = go.GetComponent<Collider>(); if (col != null) Destroy(col);
            return go.transform;
        }

        /// <summary>
        /// Cleans up the beacon roots and the shared material this component created.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var fx in beacons) if (fx?.Root != null) Destroy(fx.Root);
            if (beamMaterial != null) Destroy(beamMaterial);
            if (sparkMaterial != null) Destroy(sparkMaterial);
        }
    }

    /// <summary>
    /// Lives on each beacon root and relays hover and click on its trigger box to the passage
    /// controller.
    /// </summary>
    public sealed class RtsPassageClickTargetV474 : MonoBehaviour
    {
        private string passageId, destination;
        private float nextClickAt;
        public string PassageId => passageId;
        public string Destination => destination;

        /// <summary>
        /// Null inputs become empty strings, so the hover check below works on plain emptiness.
        /// </summary>
        public void Initialize(string id, string toRegion)
        {
            passageId = id ?? string.Empty;
            destination = toRegion ?? string.Empty;
        }

        private void OnMouseEnter()
        {
            // Passages without a destination show no hover text.
            if (string.IsNullOrEmpty(destination)) return;
            FloatingCombatText.Show(transform.position + Vector3.up * 4.2f, "CHUYỂN MAP", new Color(.20f, .9f, 1f));
        }

        private void OnMouseDown()
        {
            if (Time.unscaledTime < nextClickAt) return;
            // The 0.25 s throttle is set before the controller checks, so even a click that fails
            // blocks the next quarter second.
            nextClickAt = Time.unscaledTime + .25f;
            var moved = RtsMultiMapPassageController.Instance;
            if (moved == null) return;
            // Logs only when the controller accepts the move.
            if (!moved.MoveSelectedArmyToPassageV474(passageId)) return;
            Debug.Log("[Passage Click V47.5] CLICK • passage=" + passageId + " • to=" + destination);
        }
    }
}
