using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Resource layout preview, created with the single-map ground by RtsBootstrap; no member of it is
    /// used.
    /// </summary>
    public sealed class ResourceLayoutPreviewOverlay : MonoBehaviour { }
}
