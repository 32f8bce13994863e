/*
 * Defines a circular protected zone tested on the horizontal plane, and a marker that stamps a
 * visual root with its profile, quality and seed. ContainsXZ ignores height, so a point far above
 * or below the center still counts as inside.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Visual-composition authority only. This component never writes RtsFactionBattlefieldLayout,
    /// battlefields.config, passage places, Real Multi-Map, water, navmesh, or gameplay state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeProtectedZoneV6 : MonoBehaviour
    {
        public MTLandscapeProtectedZoneKindV6 Kind = MTLandscapeProtectedZoneKindV6.Custom;
        [Min(0.1f)] public float Radius = 24f;
        public bool BlocksGroundDressing = true;
        public bool BlocksFarSilhouette = false;
        public bool BlocksWaterEdgeDressing = true;

        public bool ContainsXZ(Vector3 point, float extraClearance = 0f)
        {
            Vector2 center = new Vector2(transform.position.x, transform.position.z);
            Vector2 sample = new Vector2(point.x, point.z);
            // Clearance can shrink the circle, but the radius never drops below 0.1. For example,
            // Radius 24 with clearance -30 tests against 0.1.
            float r = Mathf.Max(0.1f, Radius + extraClearance);
            // Compares squared distances, so no square root is needed; a point exactly on the edge
            // counts as inside.
            return (center - sample).sqrMagnitude <= r * r;
        }
    }

    /// <summary>Marker tag for visual roots created by V6. It has no colliders or gameplay side effects.</summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeVisualRootV6 : MonoBehaviour
    {
        [SerializeField] private string profileId;
        [SerializeField] private string qualityPreset;
        [SerializeField] private int deterministicSeed;
        [SerializeField] private bool visualLayerOnly = true;
        [SerializeField] private bool decorativeColliders = false;
        [SerializeField] private bool navMeshContribution = false;
        [SerializeField] private bool waterGameplayAuthority = false;
        /// <summary>
        /// Overwrites all three identity fields and resets every safety flag on each call.
        /// </summary>
        public void Stamp(string profile, string quality, int seed)
        {
            profileId = profile; qualityPreset = quality; deterministicSeed = seed;
            visualLayerOnly = true; decorativeColliders = false; navMeshContribution = false; waterGameplayAuthority = false;
        }
    }
}
