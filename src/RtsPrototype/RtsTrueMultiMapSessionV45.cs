using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// True multi-map session V45, created with the multi-map runtime; no member of it is used.
    /// </summary>
    public sealed class RtsTrueMultiMapSessionV45 : MonoBehaviour { }
}
