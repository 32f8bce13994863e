using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Battlefield context refresh V43, created with the multi-map runtime; no member of it is used.
    /// </summary>
    public sealed class RtsBattlefieldContextRefreshV43 : MonoBehaviour { }
}
