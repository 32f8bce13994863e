/*
 * Stores three kinds of cherry-pick data: one decision per action and transaction with a reason, a
 * tally of the last decision set, and links from a transaction to its before, after and diff
 * evidence. None of the three validates its fields, so the water and gameplay touched flags here
 * can be set freely.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeActionDecisionV17 : MonoBehaviour
    {
        /// <summary>
        /// Holds the zero value of its enum type until assigned, and Unity saves it as an integer.
        /// </summary>
        public MTLandscapeDecisionV17 Decision;
        public string ActionId = "";
        public string TransactionId = "";
        [TextArea] public string Reason = "";
        public bool ManualOnly = false;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeCherryPickStateV17 : MonoBehaviour
    {
        public string MapId = "";
        public string SourceTransactionId = "";
        public string LastDecisionSetId = "";
        public string LastApplyUtc = "";
        /// <summary>
        /// Keep, restore and review tallies are stored as given, not counted from decision
        /// components.
        /// </summary>
        public int KeepCount;
        public int RestoreCount;
        public int ReviewCount;
        public bool WaterTouched;
        public bool GameplayTouched;
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeEvidenceLinkV17 : MonoBehaviour
    {
        public string MapId = "";
        public string TransactionId = "";
        public string BeforeEvidence = "";
        public string AfterEvidence = "";
        public string DiffReport = "";
        /// <summary>
        /// Starts unreviewed, and the evidence fields are free-text references that nothing here
        /// resolves.
        /// </summary>
        public bool HumanReviewed = false;
    }
}
