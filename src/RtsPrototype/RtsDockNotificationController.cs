using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Badges on the float dock icons. The city defense icon ("city_defense") carries the player's
    /// city alarm: Critical while a siege is under way, Warning while the city alarm sounds. A
    /// click on a badge acknowledges the alarm until a new one starts and, with FocusOnBadgeClick,
    /// moves the camera to the last attack. With AutoOpenCritical the city defense panel opens by
    /// itself the first time a Critical alarm appears. Both options are kept in PlayerPrefs.
    /// </summary>
    public sealed class RtsDockNotificationController : MonoBehaviour
    {
        const string CityDefenseItem = "city_defense";
        const string AutoOpenKey = "RTS.UI.DockNotify.AutoOpenCritical";
        const string FocusKey = "RTS.UI.DockNotify.FocusOnClick";

        public static RtsDockNotificationController Instance { get; private set; }
        public static bool AutoOpenCritical => PlayerPrefs.GetInt(AutoOpenKey, 1) != 0;
        public static bool FocusOnBadgeClick => PlayerPrefs.GetInt(FocusKey, 1) != 0;

        DockAlertSeverity citySeverity, acknowledged;
        bool criticalOpened;

        /// <summary>
        /// Names are the settings window's: "AutoOpenCritical" and "FocusOnClick". Others are
        /// ignored.
        /// </summary>
        public static void SetOption(string option, bool value)
        {
            if (option == "AutoOpenCritical") PlayerPrefs.SetInt(AutoOpenKey, value ? 1 : 0);
            else if (option == "FocusOnClick") PlayerPrefs.SetInt(FocusKey, value ? 1 : 0);
            else return;
            PlayerPrefs.Save();
        }

        void Awake()
        {
            // Lives next to the float dock, which is kept across scene loads the same way.
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            DockAlertSeverity now = !RtsGameplayUiGate.Visible ? DockAlertSeverity.None
                : RtsBuilding.SiegeUnderway ? DockAlertSeverity.Critical
                : RtsBuilding.CityAlarmActive ? DockAlertSeverity.Warning : DockAlertSeverity.None;
            // Once the alarm ends, the acknowledgement and the one-time auto open are spent. A
            // rise above the acknowledged level (warning to siege) shows the badge again.
            if (now == DockAlertSeverity.None) { acknowledged = DockAlertSeverity.None; criticalOpened = false; }
            citySeverity = now;
            if (now == DockAlertSeverity.Critical && !criticalOpened)
            {
                criticalOpened = true;
                if (AutoOpenCritical) RtsUiWindowManager.SetVisible(CityDefenseItem, true);
            }
        }

        public DockAlertSeverity Severity(string itemId)
        {
            return itemId == CityDefenseItem && citySeverity > acknowledged ? citySeverity : DockAlertSeverity.None;
        }

        /// <summary>
        /// The badge text; empty means no badge.
        /// </summary>
        public string Badge(string itemId)
        {
            DockAlertSeverity severity = Severity(itemId);
            return severity == DockAlertSeverity.Critical ? "!!" : severity == DockAlertSeverity.None ? "" : "!";
        }

        /// <summary>
        /// The tooltip line under the icon's own tip; empty when the icon has no alert.
        /// </summary>
        public string Detail(string itemId)
        {
            DockAlertSeverity severity = Severity(itemId);
            if (severity == DockAlertSeverity.Critical) return "THÀNH BỊ CÔNG • còn " + Mathf.CeilToInt(RtsBuilding.SiegeRemaining) + "s";
            if (severity == DockAlertSeverity.Warning) return "BÁO ĐỘNG THÀNH • còn " + Mathf.CeilToInt(RtsBuilding.CityAlarmRemaining) + "s";
            return "";
        }

        public void HandleBadgeClick(string itemId)
        {
            DockAlertSeverity severity = Severity(itemId);
            if (severity == DockAlertSeverity.None) return;
            acknowledged = severity;
            if (FocusOnBadgeClick && StrategicMapController.TryGetRecentAttackPosition(out Vector3 position, 30f))
                FindAnyObjectByType<RtsCameraController>()?.FocusAt(position);
        }
    }
}
