/*
 * Provides two release-candidate marker components: a note-only adapter and a marker carrying an
 * rcId, a text status and three permission flags that default off. Their lower-case field names
 * are the serialized keys, so renaming them would drop saved values.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    public sealed class RtsLandscapeV23V165ReadOnlyRCAdapter : MonoBehaviour
    {
        public string mapId = "";
        [TextArea]
        public string note = "Read-only RC evidence marker; no scene replay authority.";
    }

    [DisallowMultipleComponent]
    public sealed class MTLandscapeReleaseCandidateMarkerV23 : MonoBehaviour
    {
        public string rcId = "";
        /// <summary>
        /// status is free text starting at "NOT_READY", and the three permission flags are not
        /// pinned by any validation.
        /// </summary>
        public string status = "NOT_READY";
        public bool gameplayMutationAllowed = false;
        public bool waterAutoReplayAllowed = false;
        public bool navMeshContributionAllowed = false;
    }
}
