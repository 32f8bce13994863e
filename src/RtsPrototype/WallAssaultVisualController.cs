/*
 * Spawns coloured capsule climbers that rise up toward a strategic node while a faction assaults
 * it, and moves or removes them every frame. Other code calls EnsureClimbers through the static
 * Instance set in Awake. Nodes are looked up by code through
 * StrategicNodeSovereigntyController.Instance. The climbers list is shared by spawning and Update.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype {
    public sealed class WallAssaultVisualController : MonoBehaviour {
        public static WallAssaultVisualController Instance { get; private set; }
        private readonly List<Climber> climbers = new List<Climber>();
        private float nextSpawn;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void EnsureClimbers(string faction, string nodeCode) {
            // One shared throttle covers every faction and node, so at most one climber spawns per
            // 0.9 seconds overall. The timer is reset before the node lookup, so a failed lookup
            // still uses up the slot.
            if (Time.time < nextSpawn) {
                return;
            }

            nextSpawn = Time.time + 0.9f;

            var node = FindNode(nodeCode);
            if (node == null) {
                return;
            }

            var existing = 0;
            foreach (var climber in climbers) {
                if (climber.nodeCode == nodeCode && climber.faction == faction) {
                    existing++;
                }
            }

            // Caps climbers at five per node and faction pair.
            if (existing >= 5) {
                return;
            }

            // Spreads the slots 0.55 apart around the node's x. For example, existing 0 gives x =
            // -1.1 and existing 4 gives x = 1.1, all 2.2 behind the node in z.
            var offset = new Vector3((existing - 2) * 0.55f, 0f, -2.2f);
            var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            go.name = "Công Thành Leo Thang • " + faction;
            go.transform.localScale = new Vector3(0.32f, 0.48f, 0.32f);
            var rend = go.GetComponent<Renderer>();
            if (rend != null) rend.material.color = FactionVisualRegistry.ColorFor(faction);
            var col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
            var start = node.position + offset;
            // The end point keeps the start's x and sits 4 units up and 0.35 behind the node.
            var end = node.position + new Vector3(offset.x, 4f, -0.35f);
            go.transform.position = start;
            climbers.Add(new Climber { go = go, start = start, end = end, nodeCode = nodeCode, faction = faction });
        }

        private StrategicNodeSovereigntyController.Node FindNode(string code) {
            var controller = StrategicNodeSovereigntyController.Instance;
            if (controller == null) {
                return null;
            }

            foreach (var node in controller.Nodes) {
                if (node.code == code) {
                    return node;
                }
            }

            return null;
        }

        private sealed class Climber {
            public GameObject go;
            public Vector3 start;
            public Vector3 end;
            public float t;
            public string nodeCode = "";
            public string faction = "";
        }

        private void Update() {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (var i = climbers.Count - 1; i >= 0; i--) {
                var climber = climbers[i];
                var node = FindNode(climber.nodeCode);
                // A climber is dropped when its object is gone, its node is no longer found, or
                // its own faction now owns the node.
                if (climber.go == null || node == null || node.owner == climber.faction) {
                    if (climber.go != null) Destroy(climber.go);
                    climbers.RemoveAt(i);
                    continue;
                }
                // Progress grows 0.18 per second, so a climb takes about 5.6 seconds.
                climber.t = Mathf.Min(1f, climber.t + Time.deltaTime * 0.18f);
                climber.go.transform.position = Vector3.Lerp(climber.start, climber.end, climber.t);
                // Once at the top, the climber sways up to 0.35 either side in x.
                if (climber.t >= 1f) climber.go.transform.position = climber.end + new Vector3(Mathf.Sin(Time.time * 2f) * 0.35f, 0f, 0f);
            }
        }
    }
}
