/*
 * Provides three per-map records for a landscape comparison between the version labels "V11" and
 * "V12". They are an evidence bundle whose version labels are pinned, a regression guard whose
 * permissions are locked off and whose before/after requirements are locked on, and a review stamp
 * that can write the current UTC time. Apart from the validation resets and StampNow, every field
 * is set from the Inspector or by whatever caller assigns it. All verified and reviewed flags
 * default to false.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeEvidenceBundleV12 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string BundleId = "";
        public string BaselineLandscapeVersion = "V11";
        public string CurrentLandscapeVersion = "V12";
        public bool VisualOnly = true;
        [TextArea(2, 8)] public string Notes = "Evidence bundle is UNVERIFIED until captured in Unity.";
        public bool RuntimeVerified;
        public bool CameraEvidenceVerified;
        public bool MinimapEvidenceVerified;
        public bool WaterEvidenceVerified;
        public bool RegressionFree;
        public string CapturedUtc = "";

        /// <summary>
        /// Pins the version labels: typing "V10" into BaselineLandscapeVersion reverts to "V11" on
        /// the next validation. The verified flags, Notes and CapturedUtc are left untouched.
        /// </summary>
        void OnValidate()
        {
            VisualOnly = true;
            BaselineLandscapeVersion = "V11";
            CurrentLandscapeVersion = "V12";
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeRegressionGuardV12 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool VisualOnlyThisMap = true;
        public bool MayModifyGameplay;
        public bool MayReplaceGameplayWater;
        public bool MayContributeNavMesh;
        public bool MayAddCollider;
        public bool RequiresBeforeAfterEvidence = true;
        public bool RequiresRegressionDiff = true;

        /// <summary>
        /// Unlike the earlier scope components, this one also locks the two Requires* flags on, so
        /// before/after evidence and a regression diff cannot be switched off in the Inspector.
        /// </summary>
        void OnValidate()
        {
            VisualOnlyThisMap = true;
            MayModifyGameplay = false;
            MayReplaceGameplayWater = false;
            MayContributeNavMesh = false;
            MayAddCollider = false;
            RequiresBeforeAfterEvidence = true;
            RequiresRegressionDiff = true;
        }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeRuntimeEvidenceStampV12 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string ReviewedUtc = "";
        [TextArea(2, 8)] public string Notes = "Do not mark runtime verified without an actual Unity Play Mode review.";
        public bool PlayModeObserved;
        public bool PathingReviewed;
        public bool MinimapReviewed;
        public bool WaterNavalReviewed;
        public bool CameraNearMidFarReviewed;
        /// <summary>
        /// Entered independently of AvgFrameMs. Nothing here keeps the two values consistent; the
        /// frame probe's relation would give 40 FPS for 25 ms.
        /// </summary>
        public float ApproxFps;
        public float AvgFrameMs;

        /// <summary>
        /// Overwrites ReviewedUtc with the current UTC time in the round-trip "O" format: an ISO
        /// 8601 timestamp with seven fractional-second digits and a trailing Z. It changes none of
        /// the Reviewed flags or frame figures.
        /// </summary>
        public void StampNow()
        {
            ReviewedUtc = DateTime.UtcNow.ToString("O");
        }
    }
}
