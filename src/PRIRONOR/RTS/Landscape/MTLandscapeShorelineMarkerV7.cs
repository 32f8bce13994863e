/*
 * Describes a shoreline slot by kind, half-width and segment length, with flags for authority,
 * navmesh, colliders, approval, foam and reeds. Only its flattened forward direction is computed.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Visual shoreline placement slot. It never builds authoritative navmesh/passages.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeShorelineMarkerV7 : MonoBehaviour
    {
        public MTShorelineKindV7 Kind;
        [Min(1f)] public float SafeHalfWidth = 8f;
        [Min(1f)] public float SegmentLength = 16f;
        public bool BlocksGameplayAuthority = false;
        public bool AddToNavMesh = false;
        public bool AddCollider = false;
        public bool ManualApprovalRequired = true;
        public bool AllowFoam = true;
        public bool AllowReeds = true;
        public Vector3 WorldForwardXZ
        {
            // Falls back to world forward when the object faces almost straight up or down,
            // because the flattened vector is then near zero.
            get { Vector3 f = transform.forward; f.y=0f; return f.sqrMagnitude < 0.001f ? Vector3.forward : f.normalized; }
        }
    }
}
