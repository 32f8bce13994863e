/*
 * Marks a GameObject as a landscape dressing anchor that carries only a free-text ProfileId label,
 * with no behaviour of its own.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeDressingAnchorV6 : MonoBehaviour
    {
        [Tooltip("Optional authoring label only. This component has no gameplay authority.")]
        public string ProfileId;
    }
}
