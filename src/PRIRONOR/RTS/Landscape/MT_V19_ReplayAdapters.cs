/*
 * Stores replay data: markers that tie an applied object back to its source transaction and
 * action, a replay policy of restore switches, requirements and permissions, and a run record with
 * action counts and a status. None of the three has validation, so the policy's values are only
 * defaults.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeReplayMarkerV19 : MonoBehaviour
    {
        public string ReplayId = "";
        public string StableKey = "";
        public string SourceTransactionId = "";
        public string SourceActionId = "";
        public string AppliedUtc = "";
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeReplayPolicyV19 : MonoBehaviour
    {
        public string MapId = "";
        public string Scope = "VISUAL_ONLY_THIS_MAP";
        /// <summary>
        /// The four restore switches default on. The strategic, water, NavMesh and collider
        /// permissions below default off but can be changed in the Inspector, because no OnValidate
        /// pins them.
        /// </summary>
        public bool AllowRestoreColliderState = true;
        public bool AllowRestoreParticleState = true;
        public bool AllowRestoreDensityState = true;
        public bool AllowRestoreLodState = true;
        public bool RequireSnapshot = true;
        public bool RequirePostVerification = true;
        public bool RequireHumanVisualReview = true;
        public bool AllowStrategicMove = false;
        public bool AllowGameplayWaterReplacement = false;
        public bool AllowNavMeshContribution = false;
        public bool AllowLandscapeCollider = false;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeReplayStateV19 : MonoBehaviour
    {
        public string MapId = "";
        public string ReplayId = "";
        public string PromotionSetId = "";
        public string LastReplayUtc = "";
        /// <summary>
        /// A replay that has not run shows "NOT_RUN" with zero counts and Verified false. The
        /// counts are not checked against each other.
        /// </summary>
        public string Status = "NOT_RUN";
        public int PlannedActions;
        public int AppliedActions;
        public int SkippedActions;
        public int FailedActions;
        public bool WaterTouched;
        public bool GameplayTouched;
        public bool Verified;
    }
}
