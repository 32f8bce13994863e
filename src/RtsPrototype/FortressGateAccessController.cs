/*
 * Decides whether a faction may enter a strategic node and how much height bonus that node's
 * defenders get, reading nodes from the sovereignty controller singleton and breach state from the
 * siege controller singleton. Passage is granted when either controller is missing, the node code
 * is unknown, or the node is owned by the faction or neutral; otherwise a breach is required.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Gatehouse requires sovereignty or siege breach before entry.
    /// </summary>
    public sealed class FortressGateAccessController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so
        /// destroying an old copy leaves a newer one in place.
        /// </summary>
        public static FortressGateAccessController Instance { get; private set; }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool CanPass(string faction, string nodeCode)
        {
            StrategicNodeSovereigntyController sovereignty = StrategicNodeSovereigntyController.Instance;
            if (sovereignty == null) return true;

            foreach (StrategicNodeSovereigntyController.Node node in sovereignty.Nodes)
            {
                if (node.code != nodeCode) continue;
                if (node.owner == faction) return true;
                if (node.owner == "neutral") return true;
                // Only the first node with a matching code decides; any later duplicates are never
                // reached.
                return StrategicSiegeController.Instance == null || StrategicSiegeController.Instance.IsBreached(nodeCode);
            }

            // An unmatched code falls through to here and is let pass.
            return true;
        }

        public float DefensiveHeightBonus(string nodeCode)
        {
            StrategicNodeSovereigntyController sovereignty = StrategicNodeSovereigntyController.Instance;
            if (sovereignty == null) return 1f;
            foreach (StrategicNodeSovereigntyController.Node node in sovereignty.Nodes)
            {
                if (node.code != nodeCode) continue;
                // Pass nodes give 1.35, RoyalCity nodes 1.2, and every other kind or an unmatched
                // code gives 1.
                return node.kind == StrategicNodeKind.Pass ? 1.35f : node.kind == StrategicNodeKind.RoyalCity ? 1.2f : 1f;
            }
            return 1f;
        }
    }
}
