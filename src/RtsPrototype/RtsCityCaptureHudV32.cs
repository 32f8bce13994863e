/*
 * Each GUI pass, draws a top-centre panel showing the active region's name, capture status and a
 * progress bar in multi-map matches, and draws nothing if any needed piece is absent.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// City capture HUD for multi-passage maps.
    /// </summary>
    public sealed class RtsCityCaptureHudV32 : MonoBehaviour
    {
        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;

            var graph = RtsMultiMapPassageController.Instance;
            var capture = RtsMultiMapCityCaptureV32.Instance;
            if (graph == null || capture == null) return;

            var region = graph.Regions.FirstOrDefault(x => x.Id == graph.ActiveRegionId);
            if (region == null) return;
            var city = capture.Get(region.Id);
            if (city == null) return;

            // A lower depth draws this panel on top of GUI scripts that use higher depths.
            GUI.depth = -17500;
            var rect = new Rect(Screen.width * 0.5f - 185f, 16f, 370f, 54f);
            GUI.Box(rect, region.DisplayName + " • " + city.Status);
            // Dividing by zero is avoided here; for example, 3 of 6 seconds gives 0.5.
            float progress = city.RequiredSeconds > 0f ? city.CaptureProgress / city.RequiredSeconds : 0f;
            GUI.Box(new Rect(rect.x + 12f, rect.y + 31f, 346f, 12f), "");
            // The fill sits one pixel inside the track, so 0.5 gives a width of 172.
            if (progress > 0f) GUI.Box(new Rect(rect.x + 13f, rect.y + 32f, 344f * progress, 10f), "");
        }
    }
}
