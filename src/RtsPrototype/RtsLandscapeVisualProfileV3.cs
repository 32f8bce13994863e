/*
 * Stores a region's visual radii, from the protected core out to the far silhouette. Each
 * inspector validation forces the visual-only flags and raises each radius to at least the one
 * before it.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Inspector/metadata component. This class never writes layout, map, water, or combat state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeVisualProfileV3 : MonoBehaviour
    {
        [Header("Visual-only landscape metadata")]
        public string RegionId = "";
        public string BiomeProfile = "";
        public bool VisualOnly = true;

        [Header("Suggested dressing guards - never gameplay authority")]
        public float ProtectedGameplayCoreRadius = 95f;
        public float MidgroundMinRadius = 110f;
        public float MidgroundMaxRadius = 260f;
        public float FarSilhouetteMinRadius = 260f;
        public float FarSilhouetteMaxRadius = 480f;
        public bool DecorativeColliders = false;
        public bool AllowNavMeshContribution = false;

        private void OnValidate()
        {
            VisualOnly = true;
            DecorativeColliders = false;
            AllowNavMeshContribution = false;
            // A negative core radius becomes 0.
            ProtectedGameplayCoreRadius = Mathf.Max(0f, ProtectedGameplayCoreRadius);
            // The chain runs from the inside out, so a larger core radius pushes the rest outward.
            // For example, core 300 with the defaults gives midground 300 to 300 and far 300 to
            // 480.
            MidgroundMinRadius = Mathf.Max(ProtectedGameplayCoreRadius, MidgroundMinRadius);
            MidgroundMaxRadius = Mathf.Max(MidgroundMinRadius, MidgroundMaxRadius);
            FarSilhouetteMinRadius = Mathf.Max(MidgroundMaxRadius, FarSilhouetteMinRadius);
            FarSilhouetteMaxRadius = Mathf.Max(FarSilhouetteMinRadius, FarSilhouetteMaxRadius);
        }
    }
}
