using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Multi-map scene streaming V5: the passage controller reports armies leaving and reaching a
    /// region and asks for the destination region before placing an arrival. Battlefields are
    /// runtime-built and always resident, so there is nothing to stream: each report is logged.
    /// Its save block, SavedMultiMapStreamingV5, holds no field.
    /// </summary>
    public sealed class RtsMultiMapSceneStreamingV5 : MonoBehaviour
    {
        public static RtsMultiMapSceneStreamingV5 Instance { get; private set; }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void NotifyArmyDeparted(string fromRegion, string toRegion, int units, float travelSeconds) { Debug.Log($"[Streaming V5] DEPART • {fromRegion} -> {toRegion} • units={units} • travel={travelSeconds:0.##}s"); }
        public void NotifyArmyArrived(string regionId) { Debug.Log("[Streaming V5] ARRIVE • " + regionId); }
        public void RequestRegionLoaded(string regionId) { Debug.Log("[Streaming V5] REGION READY • " + regionId + " • runtime battlefield resident"); }

        public SavedMultiMapStreamingV5 Capture() { return new SavedMultiMapStreamingV5(); }
        public void Restore(SavedMultiMapStreamingV5 data) { }
    }
}
