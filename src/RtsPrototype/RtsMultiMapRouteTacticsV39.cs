using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Route tactics V39: advice for a marching army, shown beside its stance buttons. It reads the
    /// road the way V37 fights on it: AI armies in transit on the same road, the V31 blockade of the
    /// passage and the threat of the destination. With enemies on the road it advises an ambush when
    /// the army, ambush-ready, outweighs them and otherwise concealment; a blockade or a threatened
    /// destination (threat above 0.45, the level RtsMultiMapWarAiV34 treats as threatened) calls for
    /// scouting ahead; a clear road allows a forced march.
    /// </summary>
    public sealed class RtsMultiMapRouteTacticsV39 : MonoBehaviour
    {
        public static RtsMultiMapRouteTacticsV39 Instance { get; private set; }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public string Advice(string passageId)
        {
            var graph = RtsMultiMapPassageController.Instance;
            var route = graph != null ? graph.Passages.FirstOrDefault(p => p != null && p.Id == passageId) : null;
            if (route == null) return "Không rõ tuyến";
            var transfer = graph.GetPlayerTransfers().FirstOrDefault(t => t.PassageId == passageId);
            int own = transfer != null ? transfer.UnitCount : 0;
            var ai = RtsMultiMapAiArmyTransitV35.Instance;
            string road = RtsMultiMapRouteEncounterV37.RoadOf(route.Id);
            int enemy = ai != null ? ai.ActiveTransits.Where(t => t != null && RtsMultiMapRouteEncounterV37.RoadOf(t.PassageId) == road).Sum(t => t.Strength) : 0;
            if (enemy > 0)
                return own * RtsMultiMapRouteEncounterV37.StanceFactor(RtsMultiMapPassageController.TransitStance.AmbushReady) > enemy
                    ? "Địch " + enemy + " quân trên tuyến • nên PHỤC KÍCH"
                    : "Địch " + enemy + " quân trên tuyến • nên ẨN QUÂN";
            if (RtsMultiMapSiegeRoutesV31.Instance != null && RtsMultiMapSiegeRoutesV31.Instance.IsBlocked(route.Id)) return "Tuyến bị phong tỏa • nên TIÊN PHONG";
            var destination = graph.Regions.FirstOrDefault(r => r != null && r.Id == route.ToRegion);
            if (destination != null && destination.Threat > 0.45f) return "Vùng đích nguy cơ " + Mathf.RoundToInt(destination.Threat * 100f) + "% • nên TIÊN PHONG";
            return "Tuyến thông thoáng • có thể CẤP HÀNH";
        }
    }
}
