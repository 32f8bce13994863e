using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Player army transit V36, created with the multi-map systems when a siege unit is restored; no
    /// member of it is used (player transfers live in RtsMultiMapPassageController).
    /// </summary>
    public sealed class RtsPlayerArmyTransitV36 : MonoBehaviour { }
}
