using UnityEngine;

namespace PRIRONOR.RTS.Landscape.OptionalIntegration
{
    /// <summary>
    /// Read-only portability reference. It holds a V165 reference and flags only; it mutates nothing.
    /// </summary>
    public sealed class RtsLandscapeV20V165ReadOnlyPortabilityAdapter : MonoBehaviour
    {
        /// <summary>
        /// The flags below are plain fields with nothing here to enforce them.
        /// </summary>
        public string MapId = "";
        [Tooltip("Read-only reference only. Never modified by V20.")]
        public Object V165Reference;
        public bool VisualOnly = true;
        public bool MutatesGameplay;
        public bool MutatesRealMultiMap;
        public bool MutatesWater;
    }
}
