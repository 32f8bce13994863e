/*
 * Tags an object with region and profile identifiers and two visual-only flags; nothing here reads
 * or enforces them.
 */
using UnityEngine;

namespace RtsPrototype
{
    [DisallowMultipleComponent]
    public sealed class RtsLandscapeVisualProfileV1 : MonoBehaviour
    {
        public string RegionId = "";
        public string ProfileId = "";
        public bool VisualOnly = true;
        [Tooltip("Keep false unless a decorative object is explicitly authored as a blocker.")]
        public bool AllowDecorativeColliders = false;
    }
}
