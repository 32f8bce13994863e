/*
 * Stores settings and records for landscape remediation. It covers the current density tier with a
 * revision counter, an LOD screen-height scale, manual remediation candidates, a policy of which
 * automatic and strategic changes are allowed, and a stamp counting what an apply changed. Editor
 * validation clamps the LOD scale and forces the policy's move, merge, reauthor and strategic
 * switches off and its snapshot and explicit-command requirements on. The four Auto* switches for
 * colliders, particles, density and LOD stay editable. The stamp starts in DRY_RUN mode with zero
 * counts.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeDensityTierStateV15 : MonoBehaviour
    {
        /// <summary>
        /// Starts at the Medium tier. Revision is a plain integer that nothing here increments when
        /// Current changes.
        /// </summary>
        public MTLandscapeDensityTierV15 Current = MTLandscapeDensityTierV15.Medium;
        public int Revision;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeLodBiasV15 : MonoBehaviour
    {
        /// <summary>
        /// A scale applied to LOD screen-relative heights, kept between 0.25 and 2 with a default
        /// of 0.8.
        /// </summary>
        [Range(0.25f, 2.0f)] public float ScreenRelativeHeightScale = 0.80f;
        public bool VisualOnly = true;
        void OnValidate()
        {
            VisualOnly = true;
            // Validation clamps the scale as well as the slider: 3 becomes 2 and 0.1 becomes 0.25.
            ScreenRelativeHeightScale = Mathf.Clamp(ScreenRelativeHeightScale, 0.25f, 2f);
        }
    }

    public sealed class MTLandscapeManualCandidateV15 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string ActionKey = string.Empty;
        [TextArea] public string Reason = string.Empty;
        public bool NeverAutoApply = true;
        public bool HumanApproved;
        /// <summary>
        /// NeverAutoApply is forced back to true on each validation, while HumanApproved stays
        /// freely editable.
        /// </summary>
        void OnValidate() { NeverAutoApply = true; }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeRemediationPolicyV15 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string Scope = "VISUAL_ONLY_THIS_MAP";
        public bool AutoRemoveLandscapeColliders = true;
        public bool AutoReduceParticles = true;
        public bool AutoReduceDensity = true;
        public bool AutoBiasLod = true;
        public bool AutoMoveVisualAssets;
        public bool AutoMergeMaterials;
        public bool AutoAdjustFarSilhouette;
        public bool AutoReauthorShoreline;
        public bool AllowStrategicMove;
        public bool AllowGameplayWaterReplacement;
        public bool AllowNavMeshContribution;
        public bool AllowLandscapeCollider;
        public bool RequireSnapshotBeforeApply = true;
        public bool RequireExplicitApplyCommand = true;
        /// <summary>
        /// Leaves AutoRemoveLandscapeColliders, AutoReduceParticles, AutoReduceDensity and
        /// AutoBiasLod alone and pins everything else to a visual-only, snapshot-first,
        /// explicit-apply policy.
        /// </summary>
        void OnValidate()
        {
            Scope = "VISUAL_ONLY_THIS_MAP";
            AutoMoveVisualAssets = false;
            AutoMergeMaterials = false;
            AutoAdjustFarSilhouette = false;
            AutoReauthorShoreline = false;
            AllowStrategicMove = false;
            AllowGameplayWaterReplacement = false;
            AllowNavMeshContribution = false;
            AllowLandscapeCollider = false;
            RequireSnapshotBeforeApply = true;
            RequireExplicitApplyCommand = true;
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeRemediationStampV15 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string RecipeHash = "";
        public string AppliedUtc = "";
        /// <summary>
        /// The text mode defaults to "DRY_RUN", and all counts start at zero until something
        /// records an apply.
        /// </summary>
        public string ApplyMode = "DRY_RUN";
        public int DisabledObjects;
        public int RemovedColliders;
        public int DisabledParticles;
        public int LodGroupsBiased;
        /// <summary>
        /// These touched flags have no validation here, unlike the V16 records, which clear theirs.
        /// </summary>
        public bool WaterTouched;
        public bool GameplayTouched;
    }
}
