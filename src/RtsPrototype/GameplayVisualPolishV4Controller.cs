using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual polish IV ("Gameplay Visual Polish IV"), created with the single-map ground by
    /// RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV4Controller : MonoBehaviour { }
}
