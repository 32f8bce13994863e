using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// The government office compound of each faction capital, read by production (governance)
    /// and by the standing armies (military administration). The offices' own model is not
    /// written yet, so every faction gets the neutral multiplier 1, the value the callers also use
    /// when this controller is absent. Left out in multi-map mode (RtsBootstrap Awake).
    /// </summary>
    public sealed class GovernmentOfficeCompoundController : MonoBehaviour
    {
        public static GovernmentOfficeCompoundController Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Multiplies a faction's depot and regional production; faction is the faction code.
        /// </summary>
        public float GovernanceMultiplier(string faction) { return 1f; }
        /// <summary>
        /// Multiplies a faction's standing army command bonus; faction is the faction code.
        /// </summary>
        public float MilitaryAdministrationMultiplier(string faction) { return 1f; }
    }
}
