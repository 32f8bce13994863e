using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Player transit HUD V36, created with the multi-map systems when a siege unit is restored; no
    /// member of it is used.
    /// </summary>
    public sealed class RtsPlayerTransitHudV36 : MonoBehaviour { }
}
