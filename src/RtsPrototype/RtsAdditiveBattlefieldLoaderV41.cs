using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Additive battlefield loader V41: a region has an authored scene when the build holds
    /// "RTS_Battlefield_" + region id. A request records the battlefield asked for (ActiveRegion).
    /// No Unity scene is ever mounted here, so ActiveScene is empty (the status window shows V40
    /// compatibility isolation) and the loader is never busy. MarkRuntimePhysicalReadyV61 records
    /// that the runtime-built physical battlefields exist.
    /// </summary>
    public sealed class RtsAdditiveBattlefieldLoaderV41 : MonoBehaviour
    {
        public const string ScenePrefix = "RTS_Battlefield_";
        public static RtsAdditiveBattlefieldLoaderV41 Instance { get; private set; }
        public bool Busy => false;
        public string ActiveScene => string.Empty;
        public string ActiveRegion { get; private set; } = string.Empty;
        public bool RuntimePhysicalReadyV61 { get; private set; }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public bool HasAuthoredScene(string regionId) { return !string.IsNullOrEmpty(regionId) && Application.CanStreamedLevelBeLoaded(ScenePrefix + regionId); }

        public void RequestBattlefield(string regionId)
        {
            if (string.IsNullOrEmpty(regionId) || regionId == ActiveRegion) return;
            ActiveRegion = regionId;
            Debug.Log("[Battlefield V41] REQUEST • region=" + regionId + " • scene=" + (HasAuthoredScene(regionId) ? ScenePrefix + regionId + " not mounted" : "none") + " • V40 compatibility isolation");
        }

        public void MarkRuntimePhysicalReadyV61()
        {
            if (RuntimePhysicalReadyV61) return;
            RuntimePhysicalReadyV61 = true;
            Debug.Log("[Battlefield V61] runtime physical battlefields READY");
        }
    }
}
