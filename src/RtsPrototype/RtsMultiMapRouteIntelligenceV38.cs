using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Route intelligence V38, created with the multi-map systems when a siege unit is restored; no
    /// member of it is used (the window is RtsRouteIntelligenceHudV38).
    /// </summary>
    public sealed class RtsMultiMapRouteIntelligenceV38 : MonoBehaviour { }
}
