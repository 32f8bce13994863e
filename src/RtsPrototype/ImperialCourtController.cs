using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// The imperial court, read by the command staff when officers lose loyalty: a modifier above
    /// 1 softens the loss, below 1 deepens it. The court's own model is not written yet, so every
    /// faction gets the neutral 1, the value the caller also uses when this controller is absent.
    /// </summary>
    public sealed class ImperialCourtController : MonoBehaviour
    {
        public static ImperialCourtController Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// faction is the faction code.
        /// </summary>
        public float StrategicModifier(string faction) { return 1f; }
    }
}
