/*
 * Records landscape transactions and restores and sets the policy that governs them. It consists
 * of a state component with apply and restore counters and timestamps, a restore status with
 * action counts, and a transactional policy. Editor validation clears the water and gameplay
 * touched flags on both records. It also pins every policy field except MapId, so the policy
 * behaves as a fixed set of requirements rather than a configurable one.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeTransactionStateV16 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string LastTransactionId = "";
        public string LastApplyUtc = "";
        public string LastRestoreUtc = "";
        /// <summary>
        /// Counters that are not derived from anything here. The timestamp strings stay empty until
        /// written.
        /// </summary>
        public int AppliedTransactions;
        public int RestoredTransactions;
        public bool WaterTouched;
        public bool GameplayTouched;
        /// <summary>
        /// The touched flags are cleared whenever the editor validates the component, so an
        /// Inspector edit can never leave either one true.
        /// </summary>
        void OnValidate() { WaterTouched = false; GameplayTouched = false; }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeRestoreStatusV16 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string TransactionId = "";
        /// <summary>
        /// Status is free text starting at "NONE". RestoredActions and FailedActions are separate
        /// counts that nothing here reconciles.
        /// </summary>
        public string Status = "NONE";
        public int RestoredActions;
        public int FailedActions;
        public bool WaterTouched;
        public bool GameplayTouched;
        void OnValidate() { WaterTouched = false; GameplayTouched = false; }
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeTransactionalPolicyV16 : MonoBehaviour
    {
        public string MapId = "UNKNOWN";
        public string Scope = "VISUAL_ONLY_THIS_MAP";
        public bool RequireSceneSnapshot = true;
        public bool RequireLedgerBeforeMutation = true;
        public bool AllowRestoreSingleTransaction = true;
        public bool AllowRestoreSingleAction = true;
        public bool AllowWaterMutation;
        public bool AllowStrategicMutation;
        public bool AllowNavMeshContribution;
        public bool AllowLandscapeCollider;
        public bool RequirePostRestoreValidation = true;
        /// <summary>
        /// Every requirement and restore switch is forced on, and every water, strategic, NavMesh
        /// and collider permission is forced off, on each validation.
        /// </summary>
        void OnValidate()
        {
            Scope = "VISUAL_ONLY_THIS_MAP";
            RequireSceneSnapshot = true;
            RequireLedgerBeforeMutation = true;
            AllowRestoreSingleTransaction = true;
            AllowRestoreSingleAction = true;
            AllowWaterMutation = false;
            AllowStrategicMutation = false;
            AllowNavMeshContribution = false;
            AllowLandscapeCollider = false;
            RequirePostRestoreValidation = true;
        }
    }
}
