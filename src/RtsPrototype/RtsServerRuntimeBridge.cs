using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Link between the running match and the game's backend: heartbeats carrying the telemetry
    /// of RtsServerTypes.cs, and control commands handed back in the reply. Only created so far
    /// (RtsBootstrap Awake); the exchange belongs to the server protocol and is not written yet.
    /// </summary>
    public sealed class RtsServerRuntimeBridge : MonoBehaviour
    {
    }
}
