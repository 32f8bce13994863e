/*
 * Holds four per-map records: a diagnostic state with a findings list, an inbox of evidence flags,
 * a status stamp, and a remediation scope. None of them uses DisallowMultipleComponent, so one
 * GameObject may carry several of each. Only the remediation scope has validation, which keeps
 * VisualOnly on and every Allow flag off.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    public sealed class MTLandscapeDiagnosticStateV14 : MonoBehaviour
    {
        /// <summary>
        /// Stored by Unity as an integer, with Unverified as the zero value and the starting state.
        /// </summary>
        public enum State { Unverified, Pass, Warn, Fail }
        public State Current = State.Unverified;
        /// <summary>
        /// Starts as an empty array rather than null, so callers can read Length before any
        /// findings are assigned.
        /// </summary>
        public string[] Findings = Array.Empty<string>();
        public string PatchScope = "VISUAL_ONLY_THIS_MAP";
    }

    public sealed class MTLandscapeEvidenceInboxV14 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool StaticSafetyPass;
        public bool CameraEvidence;
        public bool ReadabilityReviewed;
        public bool RuntimeEvidence;
        public bool MinimapReviewed;
        public bool WaterReviewed;
        public bool VisualRegressionReviewed;
        public bool GameplayMutation;
        [TextArea] public string Notes;
    }

    public sealed class MTLandscapeEvidenceStampV14 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        /// <summary>
        /// Free-text status that starts as "WARN_UNVERIFIED". Utc and EvidenceHash have no
        /// initializer and no validation.
        /// </summary>
        public string Status = "WARN_UNVERIFIED";
        public string Utc;
        public string EvidenceHash;
    }

    public sealed class MTLandscapeRemediationScopeV14 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public bool VisualOnly = true;
        public bool AllowStrategicMove;
        public bool AllowGameplayWaterReplacement;
        public bool AllowNavMeshContribution;
        public bool AllowLandscapeCollider;
        /// <summary>
        /// Reapplied on every editor validation, so the scope cannot be widened from the Inspector.
        /// </summary>
        void OnValidate()
        {
            VisualOnly = true;
            AllowStrategicMove = false;
            AllowGameplayWaterReplacement = false;
            AllowNavMeshContribution = false;
            AllowLandscapeCollider = false;
        }
    }
}
