/*
 * Every 2.5 seconds, unless a VisualFortressDefenseController is present, each non-neutral
 * strategic node whose garrison has troops and is flagged as threatened damages siege engines near
 * it. Damage grows with garrison size and node kind.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class WallDefenderController : MonoBehaviour
    {
        private float nextVolley;

        private void Update()
        {
            if (VisualFortressDefenseController.Instance != null)
            {
                return;
            }

            if (Time.time < nextVolley)
            {
                return;
            }

            nextVolley = Time.time + 2.5f;
            var sovereignty = StrategicNodeSovereigntyController.Instance;
            var garrisons = StrategicGarrisonController.Instance;
            var engines = VisualSiegeEngineController.Instance;
            if (sovereignty == null || garrisons == null || engines == null) return;
            foreach (var node in sovereignty.Nodes)
            {
                if (node.owner == "neutral") continue;
                var garrison = garrisons.Get(node.code);
                if (garrison == null || garrison.troops <= 0 || !garrison.threatened) continue;
                // Passes hit 35% harder and strongholds 15% harder. For example, 10 troops at a
                // Pass deal 10 × 0.42 × 1.35 = 5.67, while 4 troops at an ordinary node give 1.68,
                // which is raised to the minimum of 2.
                float multiplier = node.kind == StrategicNodeKind.Pass ? 1.35f : node.kind == StrategicNodeKind.Stronghold ? 1.15f : 1f;
                engines.DamageEnginesNear(node.position, node.owner, 15f, Mathf.Max(2f, garrison.troops * 0.42f * multiplier));
            }
        }
    }
}
