using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Battlefield runtime binding V43: maps a region's canonical (graph) positions into the frame
    /// the battlefield is presented in. Only a mounted authored scene would have a frame of its own,
    /// and RtsAdditiveBattlefieldLoaderV41 mounts none: every battlefield is runtime-built in the
    /// canonical frame, so positions pass through unchanged and no region reports bounds of its own
    /// (callers then fall back to the region centre and the grand-battle size).
    /// </summary>
    public sealed class RtsBattlefieldRuntimeBindingV43 : MonoBehaviour
    {
        public static RtsBattlefieldRuntimeBindingV43 Instance { get; private set; }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public Vector3 ToPresentationPosition(string regionId, Vector3 canonical) { return canonical; }

        public bool TryGetPresentationBounds(string regionId, out Vector3 center, out Vector2 halfExtents)
        {
            center = Vector3.zero; halfExtents = Vector2.zero;
            return false;
        }
    }
}
