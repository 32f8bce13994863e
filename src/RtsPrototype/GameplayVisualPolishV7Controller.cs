using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual authoring runtime ("Gameplay Visual Authoring Runtime"), created with the single-map
    /// ground by RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV7Controller : MonoBehaviour { }
}
