using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual authoring dashboard ("Visual Authoring Dashboard"), created with the single-map ground by
    /// RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV8Controller : MonoBehaviour { }
}
