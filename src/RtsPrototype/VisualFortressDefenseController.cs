/*
 * Keeps a simple fortress model over each Pass or Fortress node and fires archer volleys at nearby
 * enemy siege engines. Every two seconds Sync walks the node list. It builds a model the first
 * time a node code is seen, retints the roof and archer pieces when the owner changes, and hides
 * the gate once the siege state reports it breached. Every frame Volley asks the garrison whether
 * a node is threatened. On each node's own 2.2-second cooldown it has the siege engine controller
 * damage nearby engines and spawns short-lived arrow shapes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// Visual fortress: gate, walls, towers, garrison archers and archer volleys.
    public sealed class VisualFortressDefenseController : MonoBehaviour
    {
        public static VisualFortressDefenseController Instance { get; private set; }

        /// <summary>
        /// Keyed by node code ignoring case. Entries are only ever added, so a model stays in the
        /// scene once built.
        /// </summary>
        private readonly Dictionary<string, FortressVisual> visuals =
            new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time when the next Sync is due. It starts at zero, so the first Update syncs at once.
        /// </summary>
        private float nextSync;

        /// <summary>
        /// Per-node model state. faction holds the last owner tinted, so Sync only retints when it
        /// changes. nextVolley is this node's own volley cooldown.
        /// </summary>
        private sealed class FortressVisual
        {
            public string nodeCode = "";
            public string faction = "neutral";
            public GameObject root;
            public GameObject gate;
            public readonly List<GameObject> defenders = new();
            public float nextVolley;
        }

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            // Sync runs at most every two seconds. Volley runs every frame but throttles itself
            // per node.
            if (Time.time >= nextSync)
            {
                nextSync = Time.time + 2f;
                Sync();
            }

            Volley();
        }

        private void Sync()
        {
            var nodes = StrategicNodeSovereigntyController.Instance;
            if (nodes == null) return;

            foreach (var n in nodes.Nodes)
            {
                // Only passes and fortresses get walls; nodes of any other kind are skipped.
                if (n.kind != StrategicNodeKind.Pass &&
                    n.kind != StrategicNodeKind.Fortress) continue;

                if (!visuals.TryGetValue(n.code, out var v))
                {
                    v = Build(n);
                    visuals[n.code] = v;
                }

                // A fresh build already uses the owner's colour, so this branch only runs after an
                // ownership change.
                if (v.faction != n.owner)
                {
                    v.faction = n.owner;
                    TintFaction(v.root, n.owner);
                }

                // If there is no siege controller or no record for the node, the gate stays shown.
                var fort = StrategicSiegeController.Instance?.Get(n.code);
                if (v.gate != null)
                    v.gate.SetActive(fort == null || !fort.gateBreached);
            }
        }

        private FortressVisual Build(StrategicNodeSovereigntyController.Node n)
        {
            var v = new FortressVisual { nodeCode = n.code, faction = n.owner };
            v.root = new GameObject("Thủ Thành • " + n.name);
            v.root.transform.position = n.position;

            // W is the fortress half-width: towers sit at ±W and the wall halves are centred at
            // ±0.58W. Passes are one unit wider than fortresses.
            float W = n.kind == StrategicNodeKind.Pass ? 6f : 5f;

            Part(v.root, "Tường trái",  new Vector3(-W * .58f, 1.8f, 0), new Vector3(W * .82f, 3.6f, 1.15f), new Color(.42f,.36f,.27f));
            Part(v.root, "Tường phải", new Vector3( W * .58f, 1.8f, 0), new Vector3(W * .82f, 3.6f, 1.15f), new Color(.42f,.36f,.27f));

            // Gate visual is hidden once the gate is breached.
            v.gate = Part(v.root, "Cổng", new Vector3(0,1.45f,0), new Vector3(2.5f,2.9f,1.25f), new Color(.28f,.14f,.05f));

            // Defensive towers.
            Tower(v.root, new Vector3(-W, 2.4f, 0), n.owner);
            Tower(v.root, new Vector3(W,  2.4f, 0), n.owner);

            // Archers visibly occupy the parapet.
            for (int i = 0; i < 4; i++)
            {
                // Spreads four archers evenly from -0.72W to +0.72W. With W = 5 the spacing is
                // 2.4, so x runs -3.6, -1.2, 1.2, 3.6.
                float x = -W * .72f + i * (W * 1.44f / 3f);
                var a = Archer(v.root, new Vector3(x, 4.05f, -.05f), n.owner);
                v.defenders.Add(a);
            }

            return v;
        }

        private static GameObject Part(
            GameObject parent, string name, Vector3 pos, Vector3 scale, Color c)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;

            var r = g.GetComponent<Renderer>();
            if (r != null) r.material.color = c;

            var col = g.GetComponent<Collider>();
            // Wall pieces keep their collider but as a trigger, so they don't physically block
            // movement.
            if (col != null) col.isTrigger = true;

            return g;
        }

        private static void Tower(GameObject parent, Vector3 pos, string faction)
        {
            var tower = Part(parent, "Tháp Canh", pos, new Vector3(1.8f,4.8f,1.8f), new Color(.38f,.32f,.23f));
            // The roof is a child of the tower, so its offset and size are relative to the tower's
            // 1.8 × 4.8 × 1.8 scale. Its name is what TintFaction matches on.
            Part(tower, "Mái", new Vector3(0,.62f,0), new Vector3(1.3f,.18f,1.3f),
                FactionVisualRegistry.ColorFor(faction));
        }

        private static GameObject Archer(GameObject parent, Vector3 pos, string faction)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            g.name = "Cung Thủ Thành";
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = new Vector3(.35f,.55f,.35f);

            var r = g.GetComponent<Renderer>();
            if (r != null) r.material.color = FactionVisualRegistry.ColorFor(faction);

            var col = g.GetComponent<Collider>();
            // Unlike wall parts, archers lose their collider entirely.
            if (col != null) Destroy(col);
            return g;
        }

        private static void TintFaction(GameObject root, string faction)
        {
            if (root == null) return;
            var c = FactionVisualRegistry.ColorFor(faction);
            // Only children named exactly as in Tower's roof and Archer are recoloured; walls,
            // gate and tower bodies keep their fixed colours. Renaming those parts breaks the
            // match.
            foreach (var r in root.GetComponentsInChildren<Renderer>())
                if (r.gameObject.name == "Mái" || r.gameObject.name == "Cung Thủ Thành")
                    r.material.color = c;
        }

        private void Volley()
        {
            var nodes = StrategicNodeSovereigntyController.Instance;
            var guard = StrategicGarrisonController.Instance;
            var engines = VisualSiegeEngineController.Instance;
            // All three controllers must exist, otherwise no node fires.
            if (nodes == null || guard == null || engines == null) return;

            foreach (var n in nodes.Nodes)
            {
                // Only nodes that Sync has already built a model for can fire.
                if (!visuals.TryGetValue(n.code, out var v)) continue;
                if (Time.time < v.nextVolley) continue;
                if (n.owner == "neutral") continue;

                var g = guard.Get(n.code);
                if (g == null || g.troops <= 0 || !g.threatened) continue;

                v.nextVolley = Time.time + 2.2f;
                // Damage is half the garrison's troops, clamped to 2..10. For example, 3 troops
                // give 2, 12 give 6 and 30 give 10.
                float dmg = Mathf.Max(2f, Mathf.Min(10f, g.troops * .5f));
                // Only engines within 18 units of the node that don't belong to its owner are hit.
                engines.DamageEnginesNear(n.position, n.owner, 18f, dmg);

                SpawnArrowVolley(n.position + Vector3.up * 4f, n.owner);
            }
        }

        private void SpawnArrowVolley(Vector3 origin, string faction)
        {
            for (int i = 0; i < 5; i++)
            {
                var arrow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                arrow.name = "Mưa Tên • " + faction;
                // Five arrows step 0.45 apart along x from -0.9 to 0.9, each 0.4 further back in
                // z, tilted 55 degrees. Each is destroyed after 0.55 seconds, so volleys leave
                // nothing behind.
                arrow.transform.position = origin + new Vector3((i - 2) * .45f, 0, -.4f * i);
                arrow.transform.localScale = new Vector3(.04f,.6f,.04f);
                arrow.transform.rotation = Quaternion.Euler(55,0,0);

                var r = arrow.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(.25f,.16f,.08f);

                var c = arrow.GetComponent<Collider>();
                if (c != null) Destroy(c);

                Destroy(arrow, .55f);
            }
        }
    }
}
