/*
 * Draws a draggable IMGUI panel for the player's main gate, the living player gate nearest the
 * player capital. It shows the alarm, gate status, health, nearby units and the count of live
 * watch towers. Buttons open, close or lock the gate or hand it back to automatic control. Two
 * bulk actions lock or unlock every living player gate and log how many changed. The panel appears
 * only while PanelOpen is set and the gameplay UI is visible, and it queries all gate data from
 * the scene each time it is drawn.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Bảng chỉ huy cổng thành độc lập, tránh viết chồng lên AI cổng thành.
    /// Cho phép đóng/mở thủ công và bật lại chế độ AUTO bất cứ lúc nào.
    /// </summary>
    public sealed class CapitalGateCommandController : MonoBehaviour
    {
        public static CapitalGateCommandController Instance { get; private set; }
        /// <summary>
        /// Set by TogglePanel and ShowPanel and cleared by either close button; OnGUI draws nothing
        /// while it is false.
        /// </summary>
        public bool PanelOpen { get; private set; }

        /// <summary>
        /// Reassigned from GUI.Window on each draw, so a dragged position persists.
        /// </summary>
        Rect windowRect = new Rect(370, 92, 360, 300);
        /// <summary>
        /// Created lazily in EnsureStyles, because GUI.skin can only be used from within OnGUI.
        /// </summary>
        GUIStyle titleStyle, labelStyle, buttonStyle;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void TogglePanel() => PanelOpen = !PanelOpen;
        public void ShowPanel() => PanelOpen = true;

        public RtsBuilding MainGate
        {
            get
            {
                // Picks the gate with the smallest squared distance to the capital and returns
                // null when no living player gate exists. Each access rescans all buildings.
                Vector3 capital = ThreeKingdomsMapController.PlayerCapitalCenter;
                return Object.FindObjectsByType<RtsBuilding>()
                    .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Gate)
                    .OrderBy(b => (b.transform.position - capital).sqrMagnitude)
                    .FirstOrDefault();
            }
        }

        public int AliveWatchTowers
        {
            get
            {
                return Object.FindObjectsByType<RtsBuilding>()
                    .Count(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.WatchTower);
            }
        }

        public void CloseAndLockAll()
        {
            // Counts only gates for which SetGateLocked reports true, so the log can show fewer
            // than the number of gates.
            int changed = 0;
            foreach (var b in Object.FindObjectsByType<RtsBuilding>())
            {
                if (b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Gate)
                {
                    if (b.SetGateLocked(true)) changed++;
                }
            }
            GameEventLog.Instance?.Add("THÀNH MÔN: khóa " + changed + " cổng.");
        }

        public void UnlockAutoAll()
        {
            int changed = 0;
            foreach (var b in Object.FindObjectsByType<RtsBuilding>())
            {
                if (b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.Gate)
                {
                    if (b.SetGateLocked(false)) changed++;
                }
            }
            GameEventLog.Instance?.Add("THÀNH MÔN: " + changed + " cổng trở lại AUTO.");
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!PanelOpen) return;
            EnsureStyles();
            // The fixed window id 8274 keeps this window's identity stable from frame to frame.
            windowRect = GUI.Window(8274, windowRect, DrawWindow, "THÀNH MÔN • CỔNG CHÍNH");
        }

        void DrawWindow(int id)
        {
            // Read once per draw, so every row and button below uses the same gate.
            RtsBuilding gate = MainGate;
            if (gate == null)
            {
                GUI.Label(new Rect(16, 38, 325, 50), "Cổng Chính đã bị phá hoặc chưa được xây.", labelStyle);
                if (GUI.Button(new Rect(220, 245, 120, 30), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG PANEL", "Đóng bảng thành môn"), buttonStyle)) PanelOpen = false;
                // Only the 27-pixel title strip drags the window.
                GUI.DragWindow(new Rect(0, 0, 360, 27));
                return;
            }

            bool alarm = RtsBuilding.CityAlarmActive;
            GUI.Label(new Rect(16, 34, 325, 24), alarm ? "⚠ BÁO ĐỘNG THÀNH • " + RtsBuilding.CityAlarmRemaining.ToString("0") + "s" : "Thành môn yên bình", alarm ? titleStyle : labelStyle);
            GUI.Label(new Rect(16, 62, 325, 22), "Trạng thái: " + gate.GateStatus, labelStyle);
            GUI.Label(new Rect(16, 86, 325, 22), "HP: " + Mathf.CeilToInt(gate.Health) + " / " + Mathf.CeilToInt(gate.MaxHealth), labelStyle);
            GUI.Label(new Rect(16, 110, 325, 22), "Quân ta gần cổng: " + gate.GateFriendlyPassers + " • Địch: " + gate.GateEnemyThreats, labelStyle);
            GUI.Label(new Rect(16, 134, 325, 22), "Tiễn Tháp còn hoạt động: " + AliveWatchTowers, labelStyle);

            // Opening is blocked during a city alarm, an emergency block or a lock, while closing
            // and the other buttons stay available.
            bool disabled = alarm || gate.GateEmergencyBlock || gate.IsGateLocked;
            GUI.enabled = !disabled;
            if (GUI.Button(new Rect(16, 166, 100, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Unlock, "MỞ CỔNG", "Mở cổng chính"), buttonStyle)) gate.ForceGateState(true, true);
            // Restores GUI.enabled, so the disabled state does not carry over to the buttons after
            // it.
            GUI.enabled = true;
            if (GUI.Button(new Rect(128, 166, 100, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "ĐÓNG CỔNG", "Đóng cổng chính"), buttonStyle)) gate.ForceGateState(false, true);
            if (GUI.Button(new Rect(240, 166, 100, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Settings, "AUTO", "Bật điều khiển cổng tự động"), buttonStyle))
            {
                // On a locked gate the first AUTO click only unlocks it; a later click turns on
                // automatic control if it is still off.
                if (gate.IsGateLocked) gate.SetGateLocked(false);
                else if (!gate.GateAutoControl) gate.ToggleGateAutoControl();
            }

            if (GUI.Button(new Rect(16, 207, 156, 32), gate.IsGateLocked ? RtsUiIconRegistry.ContentWithText(UiIconId.Unlock, "BỎ KHÓA CỔNG", "Mở khóa cổng thành") : RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "KHÓA CỔNG", "Khóa cổng thành"), buttonStyle))
            {
                gate.SetGateLocked(!gate.IsGateLocked);
            }
            if (GUI.Button(new Rect(184, 207, 156, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "KHÓA TOÀN THÀNH", "Đóng và khóa toàn bộ cổng"), buttonStyle)) CloseAndLockAll();
            if (GUI.Button(new Rect(16, 248, 156, 30), RtsUiIconRegistry.ContentWithText(UiIconId.Settings, "AUTO TOÀN THÀNH", "Mở khóa và bật tự động cho toàn thành"), buttonStyle)) UnlockAutoAll();
            if (GUI.Button(new Rect(184, 248, 156, 30), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG PANEL", "Đóng bảng thành môn"), buttonStyle)) PanelOpen = false;
            GUI.DragWindow(new Rect(0, 0, 360, 27));
        }

        void EnsureStyles()
        {
            // labelStyle serves as the check for all three styles, since they are created
            // together.
            if (labelStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 13 };
            titleStyle.normal.textColor = new Color(1f, 0.48f, 0.18f);
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            labelStyle.normal.textColor = new Color(0.94f, 0.86f, 0.72f);
            buttonStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold, fontSize = 11 };
        }
    }
}
