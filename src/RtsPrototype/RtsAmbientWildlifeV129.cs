using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Marks an ambient wildlife object for the V22 environment port; nothing in the game creates one.
    /// </summary>
    public sealed class RtsAmbientWildlifeV129 : MonoBehaviour { }
}
