/*
 * Collects per-map quality review data. It includes a gate with a three-value text state, a patch
 * scope pinned to visual-only, readability scores for near, mid and far camera views with a
 * computed average, and visual-regression difference figures. Editor validation normalizes the
 * state text, locks the scope and mutation flags, and clamps the scores, while the regression
 * figures rely only on their Range sliders. No component reads another, and MapId is the only
 * field they share.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeMapQualityGateV13 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool VisualOnly = true;
        /// <summary>
        /// Plain text rather than an enum, so any string can be serialized here until validation
        /// narrows it to PASS, WARN or FAIL.
        /// </summary>
        public string State = "WARN";
        public bool StaticSafetyPass;
        public bool RuntimeBudgetPass;
        public bool CameraEvidenceComplete;
        public bool ReadabilityReviewed;
        public bool MinimapReviewed;
        public bool WaterReviewed;
        public bool RegressionReviewed;
        public bool GameplayMutation;

        void OnValidate()
        {
            VisualOnly = true;
            GameplayMutation = false;
            // The comparison is exact and case-sensitive. "Pass", "pass", an empty string or null
            // all fail the test and become "WARN", while "FAIL" is kept.
            if (!(State == "PASS" || State == "WARN" || State == "FAIL"))
                State = "WARN";
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapePatchScopeV13 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string Scope = "VISUAL_ONLY_THIS_MAP";
        public bool AllowGameplayChanges;
        public bool AllowWaterAuthorityChanges;
        public bool AllowNavMeshChanges;
        public bool AllowStrategicPositionChanges;

        /// <summary>
        /// Resets the Scope text and all four Allow* flags on every validation, so this component
        /// always serializes as visual-only for this map.
        /// </summary>
        void OnValidate()
        {
            Scope = "VISUAL_ONLY_THIS_MAP";
            AllowGameplayChanges = false;
            AllowWaterAuthorityChanges = false;
            AllowNavMeshChanges = false;
            AllowStrategicPositionChanges = false;
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeReadabilityScoreV13 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        [Range(0f, 100f)] public float NearScore;
        [Range(0f, 100f)] public float MidScore;
        [Range(0f, 100f)] public float FarScore;
        public bool CityReadable;
        public bool PassageReadable;
        public bool ResourceReadable;
        public bool CampReadable;
        public bool HarborReadable;
        public bool NavalLaneReadable;
        public bool HumanReviewed;
        [TextArea(2, 8)] public string Notes = "UNVERIFIED until reviewed against Unity camera evidence.";

        /// <summary>
        /// An unweighted mean computed on each read, never stored. Scores of 90, 60 and 30 give 60.
        /// Because validation clamps each input, the average also stays within 0 to 100.
        /// </summary>
        public float AverageScore => (NearScore + MidScore + FarScore) / 3f;

        void OnValidate()
        {
            // Catches values that the Range slider did not limit, for example 120 becomes 100 and
            // -5 becomes 0.
            NearScore = Mathf.Clamp(NearScore, 0f, 100f);
            MidScore = Mathf.Clamp(MidScore, 0f, 100f);
            FarScore = Mathf.Clamp(FarScore, 0f, 100f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeVisualRegressionStateV13 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool ReviewRequired = true;
        public bool BaselineAvailable;
        public bool CurrentAvailable;
        public bool HumanApproved;
        /// <summary>
        /// Range limits the Inspector slider to 0–1. Unlike the readability scores, these
        /// differences have no clamp in OnValidate.
        /// </summary>
        [Range(0f, 1f)] public float NearDifference;
        [Range(0f, 1f)] public float MidDifference;
        [Range(0f, 1f)] public float FarDifference;
        [TextArea(2, 8)] public string Notes = "Image metrics are evidence aids, not an automatic beauty score.";
    }
}
