using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// True multi-map V28: which battlefield of the passage graph is the active (viewed) one, its
    /// square, and which region a world position belongs to. The view switches (ViewRegionV469 and
    /// V40 HardLoad) call Activate; a position belongs to the region with the nearest centre on XZ.
    /// Outside multi-map mode every position counts as active.
    /// </summary>
    public sealed class RtsTrueMultiMapV28 : MonoBehaviour
    {
        public static RtsTrueMultiMapV28 Instance { get; private set; }
        RtsMultiMapPassageController graph;
        public string ActiveRegionId { get; private set; } = string.Empty;
        /// <summary>Presentation centre of the active region; zero when it is unknown.</summary>
        public Vector3 ActiveCenter
        {
            get
            {
                var r = Region(ActiveRegionId); if (r == null) return Vector3.zero;
                return RtsBattlefieldRuntimeBindingV43.Instance != null ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(r.Id, r.Center) : r.Center;
            }
        }
        /// <summary>Half side of the active square: the grand-battle size of the region, else 18.</summary>
        public float HalfSize => RtsGrandBattleMultiMapV58.Instance != null && !string.IsNullOrEmpty(ActiveRegionId) ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(ActiveRegionId) : 18f;

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>Until a view switch activates a region, the active region follows the viewed one.</summary>
        void Update() { if (string.IsNullOrEmpty(ActiveRegionId) && Graph() != null && Region(graph.ViewedRegionId) != null) ActiveRegionId = graph.ViewedRegionId; }

        /// <summary>Unknown ids are ignored. With focus, the camera is bounded to the region square and centred on it.</summary>
        public void Activate(string regionId, bool focus)
        {
            var r = Region(regionId); if (r == null) return;
            ActiveRegionId = r.Id;
            if (!focus) return;
            var cam = FindAnyObjectByType<RtsCameraController>();
            if (cam != null) cam.SetMapBounds(ActiveCenter, new Vector2(HalfSize, HalfSize), true);
        }
        public bool IsInActiveRegion(Vector3 position)
        {
            if (!RtsMatchSetup.IsMultiMapMode || string.IsNullOrEmpty(ActiveRegionId)) return true;
            string region = RegionFor(position);
            return string.IsNullOrEmpty(region) || string.Equals(region, ActiveRegionId, StringComparison.Ordinal);
        }
        public bool IsObjectInActiveRegion(GameObject go) { return go != null && IsInActiveRegion(go.transform.position); }
        /// <summary>Id of the region whose centre is nearest on XZ; empty without a graph or regions.</summary>
        public string RegionFor(Vector3 position)
        {
            if (Graph() == null || graph.Regions.Count == 0) return string.Empty;
            return graph.Regions.Where(r => r != null).OrderBy(r => new Vector2(position.x - r.Center.x, position.z - r.Center.z).sqrMagnitude).Select(r => r.Id).FirstOrDefault() ?? string.Empty;
        }
        RtsMultiMapPassageController Graph() { if (graph == null) graph = RtsMultiMapPassageController.Instance; return graph; }
        RtsMultiMapPassageController.RegionState Region(string id)
        {
            if (string.IsNullOrEmpty(id) || Graph() == null) return null;
            return graph.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, id, StringComparison.Ordinal));
        }
    }
}
