/*
 * Provides two marker components for a visual sandbox: a note-only adapter and a sandbox marker
 * whose flags default to dry-run with no gameplay or water mutation. Both fields use lower-case
 * names, and renaming them would drop saved values.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    public sealed class RtsLandscapeV21V165ReadOnlySandboxAdapter : MonoBehaviour
    {
        public string mapId = "";
        [TextArea]
        public string note = "Read-only visual sandbox marker; does not modify V165 gameplay.";
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeSandboxMarkerV21 : MonoBehaviour
    {
        public string mapId = "";
        public string sandboxId = "";
        /// <summary>
        /// Defaults only; no validation pins these three flags.
        /// </summary>
        public bool dryRunOnly = true;
        public bool gameplayMutationAllowed = false;
        public bool waterMutationAllowed = false;
    }
}
