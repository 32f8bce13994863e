using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual asset readiness centre ("Visual Asset Readiness Center"), created with the single-map
    /// ground by RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV9Controller : MonoBehaviour { }
}
