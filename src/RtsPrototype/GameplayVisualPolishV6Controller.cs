using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Visual polish VI ("Gameplay Visual Polish VI"), created with the single-map ground by
    /// RtsBootstrap; no member of it is used.
    /// </summary>
    public sealed class GameplayVisualPolishV6Controller : MonoBehaviour { }
}
