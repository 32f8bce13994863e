using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Scene validator V42, created with the multi-map runtime; no member of it is used.
    /// </summary>
    public sealed class RtsTrueMultiMapSceneValidatorV42 : MonoBehaviour { }
}
