/*
 * Stores promotion data for landscape changes: the approved visual state of a map with its review
 * flags, one marker per promoted action with a decision and reason, and a tally for a promotion
 * set. The components share string ids such as PromotionSetId and SourceTransactionId, but no code
 * here links or checks them.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeApprovedVisualStateV18 : MonoBehaviour
    {
        public string MapId = "";
        public string PromotionSetId = "";
        public string EvidenceBundle = "";
        /// <summary>
        /// Status starts as "UNVERIFIED". The four review flags are independent and do not change
        /// it.
        /// </summary>
        public string Status = "UNVERIFIED";
        public bool CameraReviewed;
        public bool RuntimeReviewed;
        public bool MinimapReviewed;
        public bool WaterReviewed;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePromotionMarkerV18 : MonoBehaviour
    {
        /// <summary>
        /// StableActionKey, SourceTransactionId and SourceActionId identify the action the decision
        /// applies to. The Decision field holds its enum's zero value until set.
        /// </summary>
        public string StableActionKey = "";
        public string SourceTransactionId = "";
        public string SourceActionId = "";
        public MTLandscapePromotionDecisionV18 Decision;
        [TextArea] public string Reason = "";
        public bool ManualOnly = false;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePromotionStateV18 : MonoBehaviour
    {
        public string MapId = "";
        public string PromotionSetId = "";
        public string CreatedUtc = "";
        public string AppliedUtc = "";
        /// <summary>
        /// Promote, reject and review counts are stored as entered, and nothing here recomputes
        /// them from markers.
        /// </summary>
        public int PromoteCount;
        public int RejectCount;
        public int ReviewCount;
        public bool WaterTouched;
        public bool GameplayTouched;
    }
}
