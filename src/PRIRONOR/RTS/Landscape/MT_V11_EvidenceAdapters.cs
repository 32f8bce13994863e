/*
 * Defines the evidence side of a landscape review. It includes a policy asset of requirement and
 * failure switches with minimum approximate FPS per quality tier, a root component pinned to
 * visual-only, a per-map outcome record, and per-feature minimap and water review gates.
 * Everything is plain serialized data. The only behaviour is editor validation: it resets the
 * root's permission flags and stops a gate from showing a pass it was never reviewed for. The
 * pieces relate to one another only through their MapId strings.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [CreateAssetMenuAttribute(menuName = "PRIRONOR RTS/Landscape/V11 Evidence Policy", fileName = "LandscapeEvidencePolicyV11")]
    public sealed class MTLandscapeEvidencePolicyV11 : ScriptableObject
    {
        public bool RequireNearMidFar = true;
        public bool RequireRuntimeStatus = true;
        public bool RequireValidationReport = true;
        public bool RequireMinimapForWaterMaps = true;
        public bool RequireWaterReviewForWaterMaps = true;
        public bool FailOnLandscapeCollider = true;
        public bool FailOnNavMeshContribution = true;
        public bool FailOnGameplayWaterReplacement = true;
        /// <summary>
        /// There is one FPS floor per low, medium and high tier. Min(1) stops the Inspector from
        /// accepting zero or negative values, and the defaults rise with the tier: 28, 40, then 50.
        /// </summary>
        [Min(1f)] public float MinimumApproxFpsLow = 28f;
        [Min(1f)] public float MinimumApproxFpsMedium = 40f;
        [Min(1f)] public float MinimumApproxFpsHigh = 50f;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeEvidenceRootV11 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool VisualOnly = true;
        public bool MayModifyGameplay;
        public bool MayContributeNavMesh;
        public bool MayReplaceGameplayWater;
        public bool MayAddCollider;

        /// <summary>
        /// Forces VisualOnly on and every May* permission off whenever the editor validates the
        /// component, so these fields cannot stay changed in the Inspector.
        /// </summary>
        void OnValidate()
        {
            VisualOnly = true;
            MayModifyGameplay = false;
            MayContributeNavMesh = false;
            MayReplaceGameplayWater = false;
            MayAddCollider = false;
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeMapOutcomeV11 : MonoBehaviour
    {
        /// <summary>
        /// Unverified is the first member, so it is both the zero value and the default for new
        /// components. Because Unity stores enums as integers, reordering the members would change
        /// the saved outcomes.
        /// </summary>
        public enum OutcomeState { Unverified, Pass, Warn, Fail }

        public string MapId = "UNKNOWN";
        public OutcomeState State = OutcomeState.Unverified;
        [TextArea(2, 8)] public string Notes = "Runtime evidence has not been captured yet.";
        /// <summary>
        /// Empty until something writes a timestamp. An empty value together with State Unverified
        /// is the untouched starting condition.
        /// </summary>
        public string EvidenceTimestampUtc = "";
        public bool StaticSafetyPass;
        public bool RuntimeBudgetVerified;
        public bool CameraEvidenceComplete;
        public bool MinimapEvidenceVerified;
        public bool WaterEvidenceVerified;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeMinimapWaterGateV11 : MonoBehaviour
    {
        /// <summary>
        /// Each gate covers one minimap or water feature kind. A map with several features would
        /// need one gate component per GameObject, because DisallowMultipleComponent allows only
        /// one per object.
        /// </summary>
        public enum GateKind
        {
            MinimapLandReadability,
            MinimapWaterRecognition,
            RiverBank,
            MajorRiver,
            Harbor,
            NavalLane,
            BridgeOpening,
            Coastline
        }

        public string MapId = "UNKNOWN";
        public GateKind Kind = GateKind.MinimapLandReadability;
        public bool RequiresRuntimeReview = true;
        public bool RuntimeReviewed;
        public bool RuntimePassed;
        [TextArea(1, 5)] public string ReviewNote = "";

        void OnValidate()
        {
            // A pass cannot stand without a review. Unticking RuntimeReviewed also clears
            // RuntimePassed, and ticking RuntimePassed on an unreviewed gate is reverted on the
            // next validation. RequiresRuntimeReview plays no part in this check.
            if (!RuntimeReviewed) RuntimePassed = false;
        }
    }
}
