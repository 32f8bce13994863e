using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Passage transition V15, created with the multi-map systems when a siege unit is restored; no
    /// member of it is used.
    /// </summary>
    public sealed class RtsPassageTransitionV15 : MonoBehaviour { }
}
