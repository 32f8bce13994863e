/*
 * Marker components: one tags an object with a region id, the other stores a resource field's
 * kind, display name and icon.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsBattlefieldResourceRegionV113 : MonoBehaviour
    {
        public string RegionId = string.Empty;
    }

    /// <summary>
    /// Carries the authored identity of a resource field.
    /// </summary>
    public sealed class RtsResourceFieldIdentityV131 : MonoBehaviour
    {
        public string Kind = string.Empty;
        public string DisplayName = string.Empty;
        public string Icon = string.Empty;
        /// <summary>
        /// Null arguments become empty strings, so the fields are never null after this call.
        /// </summary>
        public void Configure(string kind, string displayName, string icon)
        {
            Kind = kind ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Icon = icon ?? string.Empty;
        }
    }
}
