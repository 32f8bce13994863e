using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Route intelligence window V38 ("TRINH SÁT TUYẾN", opened from the advanced settings): one row
    /// per passage leaving the viewed battlefield, with its destination, travel time, destination
    /// threat and enemy garrison, the V31 blockade and the AI armies marching on that road.
    /// </summary>
    public sealed class RtsRouteIntelligenceHudV38 : MonoBehaviour
    {
        public static RtsRouteIntelligenceHudV38 Instance { get; private set; }
        bool open;
        Rect rect = new Rect(360f, 110f, 560f, 380f);

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void TogglePanel() { open = !open; }

        void OnGUI()
        {
            if (!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            // Between the encounter report (-19030) and the tactics window (-19050).
            GUI.depth = -19040;
            rect = GUI.Window(380038, rect, Draw, "TRINH SÁT TUYẾN");
        }

        void Draw(int id)
        {
            var graph = RtsMultiMapPassageController.Instance;
            if (graph == null) { GUILayout.Label("Chưa có hệ thống lối thông."); GUI.DragWindow(); return; }
            var ai = RtsMultiMapAiArmyTransitV35.Instance;
            var siege = RtsMultiMapSiegeRoutesV31.Instance;
            string viewed = graph.ViewedRegionId;
            GUILayout.Label("Tuyến từ " + NameOf(graph, viewed) + ":");
            var routes = graph.Passages.Where(p => p != null && p.FromRegion == viewed).ToList();
            if (routes.Count == 0) GUILayout.Label("Không có tuyến nào từ chiến trường này.");
            foreach (var p in routes)
            {
                var to = graph.Regions.FirstOrDefault(r => r != null && r.Id == p.ToRegion);
                string road = RtsMultiMapRouteEncounterV37.RoadOf(p.Id);
                int marching = ai != null ? ai.ActiveTransits.Where(t => t != null && RtsMultiMapRouteEncounterV37.RoadOf(t.PassageId) == road).Sum(t => t.Strength) : 0;
                bool blocked = siege != null && siege.IsBlocked(p.Id);
                string line = p.Kind + " → " + NameOf(graph, p.ToRegion) + " • " + p.TravelSeconds.ToString("0.#") + "s";
                if (to != null) line += " • Nguy cơ " + Mathf.RoundToInt(to.Threat * 100f) + "% • Đồn địch " + to.EnemyGarrison;
                if (!p.Enabled) line += " • ĐÓNG";
                if (blocked) line += " • PHONG TỎA";
                if (marching > 0) line += " • Địch hành quân " + marching;
                GUILayout.Label(line);
            }
            // Only the 25-pixel title strip drags the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        static string NameOf(RtsMultiMapPassageController graph, string id) { var r = graph.Regions.FirstOrDefault(x => x != null && x.Id == id); return r != null ? r.DisplayName : id; }
    }
}
