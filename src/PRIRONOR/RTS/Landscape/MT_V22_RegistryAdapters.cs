/*
 * Provides two marker components for a mapping registry: a note-only adapter and a registry marker
 * whose flags default to visual-only with no gameplay or water mutation. Their lower-case field
 * names are the serialized keys, so renaming them would drop saved values.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    public sealed class RtsLandscapeV22V165ReadOnlyRegistryAdapter : MonoBehaviour
    {
        public string mapId = "";
        [TextArea]
        public string note = "Read-only mapping registry marker; no gameplay mutation.";
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeMappingRegistryMarkerV22 : MonoBehaviour
    {
        public string mapId = "";
        public string registryId = "";
        /// <summary>
        /// Defaults only; no validation pins these three flags.
        /// </summary>
        public bool visualOnly = true;
        public bool gameplayMutationAllowed = false;
        public bool waterMutationAllowed = false;
    }
}
