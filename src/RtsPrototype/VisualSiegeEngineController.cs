/*
 * Spawns ram, ladder and catapult models for a faction attacking a node, drives them toward it,
 * and turns their arrival into siege damage. EnsureSiegeTrain places at most one engine of each
 * type per faction and node beside the army. Each frame Update moves each engine along the ground
 * until it is within its type's range. It then calls StrategicSiegeController.ApplySiegeDamage on
 * a per-type cooldown. Engines are retired once their node is gone or already owned by their
 * faction. Fortress archers wear engines down through DamageEnginesNear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// Visual 3D siege engines that approach a node and damage its fortifications.
    public sealed class VisualSiegeEngineController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake wins. OnDestroy clears it only if it still
        /// points here.
        /// </summary>
        public static VisualSiegeEngineController Instance { get; private set; }

        /// <summary>
        /// hp starts at 100 and only DamageEnginesNear lowers it. target is the node position
        /// captured when the engine is built and is never updated.
        /// </summary>
        private sealed class EngineVisual
        {
            public string key = "";
            public string faction = "";
            public string nodeCode = "";
            public SiegeEngineType type;
            public GameObject root;
            public Vector3 target;
            public float hp = 100f;
            public float nextAttack;
        }

        /// <summary>
        /// Keyed by faction, node code and engine type, ignoring case; this key is what limits each
        /// faction to one engine per type per node.
        /// </summary>
        private readonly Dictionary<string, EngineVisual> visuals =
            new(System.StringComparer.OrdinalIgnoreCase);

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void EnsureSiegeTrain(string faction, string nodeCode, Vector3 armyPosition)
        {
            var nodes = StrategicNodeSovereigntyController.Instance;
            if (nodes == null) return;

            var n = nodes.Nodes == null ? null : FindNode(nodeCode);
            if (n == null) return;

            // Places the ram 2 units left, the ladder 2 right and the catapult 3 behind the army.
            // Repeat calls add nothing for types that already exist, even if the army has moved.
            Ensure(faction, n, SiegeEngineType.Ram, armyPosition + new Vector3(-2f, 0, 0));
            Ensure(faction, n, SiegeEngineType.Ladder, armyPosition + new Vector3(2f, 0, 0));
            Ensure(faction, n, SiegeEngineType.Catapult, armyPosition + new Vector3(0, 0, -3f));
        }

        private StrategicNodeSovereigntyController.Node FindNode(string code)
        {
            foreach (var n in StrategicNodeSovereigntyController.Instance.Nodes)
                if (n.code == code) return n;
            return null;
        }

        private void Ensure(
            string faction, StrategicNodeSovereigntyController.Node node,
            SiegeEngineType type, Vector3 pos)
        {
            // The type enters the key by its name, e.g. faction|node|Ram.
            string key = faction + "|" + node.code + "|" + type;
            if (visuals.ContainsKey(key)) return;

            // Model parts are children built in local space, so moving this root moves the whole
            // engine.
            var root = new GameObject(type + " • " + faction + " • " + node.name);
            root.transform.position = pos;
            BuildModel(root, type, faction);

            visuals[key] = new EngineVisual
            {
                key = key,
                faction = faction,
                nodeCode = node.code,
                type = type,
                root = root,
                target = node.position
            };
        }

        private void BuildModel(GameObject root, SiegeEngineType type, string faction)
        {
            // Any type other than Ram or Ladder gets the catapult model.
            if (type == SiegeEngineType.Ram)
            {
                // Timber platform on wheels
                Part(root, PrimitiveType.Cube, new Vector3(0, .55f, 0), new Vector3(2.8f, .55f, 1.35f),
                    new Color(.28f,.16f,.07f));
                Part(root, PrimitiveType.Cylinder, new Vector3(0,.55f,.75f), new Vector3(.42f,.42f,.42f),
                    Color.black, Quaternion.Euler(90,0,0));
                Part(root, PrimitiveType.Cylinder, new Vector3(0,.55f,-.75f), new Vector3(.42f,.42f,.42f),
                    Color.black, Quaternion.Euler(90,0,0));
            }
            else if (type == SiegeEngineType.Ladder)
            {
                Part(root, PrimitiveType.Cube, new Vector3(-.55f,1.2f,0), new Vector3(.16f,2.7f,.16f),
                    new Color(.45f,.27f,.1f));
                Part(root, PrimitiveType.Cube, new Vector3(.55f,1.2f,0), new Vector3(.16f,2.7f,.16f),
                    new Color(.45f,.27f,.1f));
                // Six rungs 0.43 apart, from height 0.15 up to 2.3.
                for (int i = 0; i < 6; i++)
                    Part(root, PrimitiveType.Cube, new Vector3(0,.15f+i*.43f,0), new Vector3(1.25f,.12f,.12f),
                        new Color(.45f,.27f,.1f));
            }
            else
            {
                Part(root, PrimitiveType.Cube, new Vector3(0,.45f,0), new Vector3(2.1f,.45f,1.7f),
                    new Color(.32f,.19f,.08f));
                Part(root, PrimitiveType.Cube, new Vector3(0,1.4f,0), new Vector3(.25f,2.2f,.25f),
                    new Color(.42f,.25f,.09f), Quaternion.Euler(0,0,-28));
                Part(root, PrimitiveType.Sphere, new Vector3(.75f,2.1f,0), new Vector3(.48f,.48f,.48f),
                    Color.gray);
            }

            // Faction banner
            Part(root, PrimitiveType.Cube, new Vector3(0,1.8f,-.7f), new Vector3(.18f,1.2f,.18f),
                FactionVisualRegistry.ColorFor(faction));
        }

        private static GameObject Part(
            GameObject parent, PrimitiveType primitive, Vector3 localPos,
            Vector3 scale, Color color, Quaternion? rotation = null)
        {
            var g = GameObject.CreatePrimitive(primitive);
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            if (rotation.HasValue) g.transform.localRotation = rotation.Value;

            var r = g.GetComponent<Renderer>();
            if (r != null) r.material.color = color;

            var c = g.GetComponent<Collider>();
            // Colliders are removed so engine parts never physically interact with units or walls.
            if (c != null) Destroy(c);
            return g;
        }

        private void Update()
        {
            // Removals are collected and applied after the loop, because the dictionary can't be
            // changed while it is being enumerated.
            var finished = new List<string>();

            foreach (var kv in visuals)
            {
                var e = kv.Value;
                // A root that has already been destroyed compares equal to null in Unity, so its
                // entry is dropped.
                if (e.root == null) { finished.Add(kv.Key); continue; }

                var node = FindNode(e.nodeCode);
                if (node == null || node.owner == e.faction)
                {
                    if (e.root != null) Destroy(e.root);
                    finished.Add(kv.Key);
                    continue;
                }

                // Distance is measured flat on the ground; height differences affect neither range
                // nor movement.
                Vector3 delta = e.target - e.root.transform.position;
                delta.y = 0f;
                // Stopping ranges from the node centre: catapult 8 units, ladder 2.7, ram 2.2.
                float range = e.type == SiegeEngineType.Catapult ? 8f :
                              e.type == SiegeEngineType.Ladder ? 2.7f : 2.2f;

                if (delta.magnitude > range)
                {
                    // Catapults move slower than rams and ladders.
                    float speed = e.type == SiegeEngineType.Catapult ? 1.3f : 1.8f;
                    // Moves speed units per second. A ram starting 20 units out needs about 10
                    // seconds to close to 2.2.
                    e.root.transform.position += delta.normalized * Time.deltaTime * speed;
                }
                else if (Time.time >= e.nextAttack)
                {
                    // Cooldown is 2.8 s for catapults and 1.5 s otherwise. Strike damage is ram
                    // 12, catapult 10, ladder 4, which is roughly 8, 3.6 and 2.7 per second. The
                    // cooldown and animation still run when there is no siege controller.
                    e.nextAttack = Time.time + (e.type == SiegeEngineType.Catapult ? 2.8f : 1.5f);
                    StrategicSiegeController.Instance?
                        .ApplySiegeDamage(
                            e.nodeCode,
                            e.type,
                            e.type == SiegeEngineType.Ram ? 12f :
                            e.type == SiegeEngineType.Catapult ? 10f : 4f);

                    AnimateStrike(e, delta);
                }
            }

            foreach (var k in finished) visuals.Remove(k);
        }

        private void AnimateStrike(EngineVisual e, Vector3 delta)
        {
            if (e.root == null) return;

            // Skips turning when the engine sits almost on its target, where the direction would
            // be near zero.
            if (delta.sqrMagnitude > .01f)
                e.root.transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);

            // Enlarge the siege model slightly as strike feedback.
            e.root.transform.localScale =
                Vector3.one * (e.type == SiegeEngineType.Ram ? 1.06f : 1.03f);
        }

        /// Damages siege engines of other factions within the radius of a defended point.
        public void DamageEnginesNear(Vector3 point, string defendingFaction, float radius, float damage)
        {
            var remove = new List<string>();

            foreach (var kv in visuals)
            {
                var e = kv.Value;
                // Engines of the defending faction are spared. Every other engine in range is hit,
                // whichever node it is targeting.
                if (e.faction == defendingFaction) continue;
                if (e.root == null) continue;
                // Uses full 3D distance from the engine root to the point.
                if (Vector3.Distance(e.root.transform.position, point) > radius) continue;

                // At Volley's 2 to 10 damage per volley, a full-health engine survives between 10
                // and 50 volleys.
                e.hp -= damage;
                if (e.hp <= 0f)
                {
                    Destroy(e.root);
                    remove.Add(kv.Key);
                }
            }

            foreach (var k in remove) visuals.Remove(k);
        }
    }
}
