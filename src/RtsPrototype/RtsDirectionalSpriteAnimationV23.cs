using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Directional sprite animation V23, created with the multi-map systems when a siege unit is
    /// restored; no member of it is used.
    /// </summary>
    public sealed class RtsDirectionalSpriteAnimationV23 : MonoBehaviour { }
}
