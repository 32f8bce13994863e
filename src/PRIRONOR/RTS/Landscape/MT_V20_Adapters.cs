/*
 * Supports moving recorded landscape changes to another scene. A marker stores several identifiers
 * for finding the same target again (object id, relative path, component type and signature), a
 * policy sets which matches are required or allowed, and a state component tallies how targets
 * matched. Nothing here performs matching; these are serialized inputs and results.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapePortabilityMarkerV20 : MonoBehaviour
    {
        public string StableKey = "";
        /// <summary>
        /// SourceGlobalObjectId, RelativePath, ComponentType and SourceSignature are alternative
        /// ways to locate one target. ManifestId ties the marker to a PortableState.
        /// </summary>
        public string SourceGlobalObjectId = "";
        public string RelativePath = "";
        public string ComponentType = "";
        public string SourceSignature = "";
        public string ManifestId = "";
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePortabilityPolicyV20 : MonoBehaviour
    {
        public string MapId = "";
        public string Scope = "VISUAL_ONLY_THIS_MAP";
        public bool RequireExactMapId = true;
        public bool RequireVisualRoot = true;
        public bool RequireTargetTypeMatch = true;
        public bool RequireTransformSignature = true;
        /// <summary>
        /// Hierarchy fallback is allowed by default and name-only fallback is not.
        /// RequireHumanReviewOnAmbiguity defaults on for matches that are not exact.
        /// </summary>
        public bool AllowHierarchyFallback = true;
        public bool AllowNameOnlyFallback = false;
        public bool RequireHumanReviewOnAmbiguity = true;
        public bool RequirePreflight = true;
        public bool RequirePostVerify = true;
        public bool AllowWaterReplay = false;
        public bool AllowStrategicMutation = false;
        public bool AllowNavMeshContribution = false;
        public bool AllowLandscapeCollider = false;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePortableStateV20 : MonoBehaviour
    {
        public string MapId = "";
        public string ManifestId = "";
        public string SourceScene = "";
        public string SourceFingerprint = "";
        public string LastAuditUtc = "";
        public string Status = "UNVERIFIED";
        /// <summary>
        /// Per-category target counts for the last audit: exact, portable, needing review, and
        /// missing.
        /// </summary>
        public int ExactTargets;
        public int PortableTargets;
        public int ReviewTargets;
        public int MissingTargets;
    }
}
