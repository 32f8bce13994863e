/*
 * F7 toggles a draggable IMGUI window, shown only while the UI gate is visible and multi-map mode
 * is on, that lists each region's connection, supply, garrison and attack state from the supply
 * singleton, then each passage with its blockade state from the siege-route singleton.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsStrategicNetworkHudV33 : MonoBehaviour
    {
        bool open;
        Rect window = new Rect(70, 85, 590, 430);
        void Update() { if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F7)) open = !open; }
        void OnGUI()
        {
            if (!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            // Assigning the result back keeps the position the player dragged the window to.
            GUI.depth = -19000; window = GUI.Window(330033, window, Draw, "BẢN ĐỒ TIẾP TẾ • F7");
        }
        void Draw(int id)
        {
            var p = RtsMultiMapPassageController.Instance; var n = RtsMultiMapSupplyV33.Instance;
            // If either singleton is missing, a placeholder is shown but the window stays
            // draggable.
            if (!p || !n) { GUILayout.Label("Supply network chưa sẵn sàng."); GUI.DragWindow(); return; }
            GUILayout.Label("THÀNH / KẾT NỐI / TIẾP TẾ / ĐỒN TRÚ / NGUY CƠ");
            foreach (var r in p.Regions)
            {
                var s = n.Get(r.Id); if (s == null) continue;
                var route = s.Connected ? "KẾT NỐI • " + s.Hops + " chặng" : "CÔ LẬP";
                var danger = s.UnderAttack ? "  • BỊ TẤN CÔNG" : "";
                GUILayout.BeginHorizontal();
                GUILayout.Label(r.DisplayName + "  |  " + route + "  |  " + Mathf.RoundToInt(s.Supply) + "%  |  " + r.PlayerGarrison + danger, GUILayout.Width(450));
                // The camera jump button appears only for player-owned regions.
                if (r.PlayerOwned && GUILayout.Button(RtsUiIconRegistry.Content(UiIconId.CenterCamera, "Đến / xem khu vực", "Đến"), GUILayout.Width(70))) p.QuickTravelCamera(r.Id);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8); GUILayout.Label("Tuyến đang mở:");
            foreach (var pass in p.Passages)
            {
                // With no siege-route controller, every passage is treated as open.
                var blocked = RtsMultiMapSiegeRoutesV31.Instance != null && RtsMultiMapSiegeRoutesV31.Instance.IsBlocked(pass.Id);
                GUILayout.Label((blocked ? "PHONG TỎA • " : "") + pass.FromRegion + " → " + pass.ToRegion + (blocked ? "  • KHÔNG THÔNG" : ""));
            }
            // Only the top 25 pixels act as the drag handle, so clicks on the list buttons are not
            // taken as drags.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
