using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Regional map identity V16, retired in multi-map mode and counted by the V147 audit; nothing in
    /// the game creates one.
    /// </summary>
    public sealed class RtsRegionalMapIdentityV16 : MonoBehaviour { }
}
