using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual polish V ("Gameplay Visual Polish V"), created with the single-map ground by
    /// RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV5Controller : MonoBehaviour { }
}
