using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Visual safety marker for distance 3 readability. It does not create colliders/navmesh and is not an authority object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeReadabilityMarkerV9 : MonoBehaviour
    {
        public MTReadabilityMarkerKindV9 Kind = MTReadabilityMarkerKindV9.Landmark;
        [Min(1f)] public float Radius = 12f;
        public bool MustRemainVisible = true;
        public bool AllowLandscapeOcclusion = false;
    }
}
