/*
 * Reacts to the shared city alarm flag, which is polled every frame, and keeps defense counts for
 * team 0. When the flag turns on, it force-closes every finished, living team 0 gate and counts
 * closed gates and watch posts. It then recounts two seconds at a time while the alarm stays on,
 * and once more when the alarm clears. The counts are only rewritten on these transitions and
 * audits, so they hold their last values between them.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CityEmergencyStateController : MonoBehaviour
    {
        /// <summary>
        /// The last instance to run Awake becomes the instance, and OnDestroy clears it only if it
        /// still points here.
        /// </summary>
        public static CityEmergencyStateController Instance { get; private set; }
        public bool EmergencyActive => RtsBuilding.CityAlarmActive;
        public string EmergencyLabel => EmergencyActive ? "THÀNH ĐANG BỊ TẤN CÔNG" : "THÀNH YÊN BÌNH";
        public int ClosedGateCount { get; private set; }
        public int WatchPostCount { get; private set; }
        /// <summary>
        /// Alarm value from the previous frame, compared with the current value to catch the moment
        /// it turns on or off.
        /// </summary>
        private bool previousEmergency;
        private float nextAudit;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
        private void Update()
        {
            bool active = RtsBuilding.CityAlarmActive;
            if (active && !previousEmergency) EnterEmergency();
            else if (!active && previousEmergency) ExitEmergency();
            previousEmergency = active;
            if (active && Time.time >= nextAudit)
            {
                // EnterEmergency sets nextAudit to one second ahead, so the check fails in the
                // same frame; entering at t=10 gives audits at 11, 13, 15 and so on.
                nextAudit = Time.time + 2f;
                AuditDefenseState();
            }
        }

        private void EnterEmergency()
        {
            ClosedGateCount = 0;
            WatchPostCount = 0;
            foreach (var b in Object.FindObjectsByType<RtsBuilding>())
            {
                // Only living team 0 buildings that are fully built are closed or counted here.
                if (b == null || b.Team != 0 || !b.IsAlive || b.IsUnderConstruction) continue;
                if (b.Type == RtsBuildingType.Gate)
                {
                    b.ForceGateClosedForAlarm();
                    ClosedGateCount++;
                }
                // A gate adds to both counts, so three gates and two towers give ClosedGateCount 3
                // and WatchPostCount 5.
                if (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.WatchTower) WatchPostCount++;
            }
            GameEventLog.Instance?.Add("KHẨN CẤP: Đóng cổng, dừng vận tải, dân rời đường phố và quân canh tập trung.");
            nextAudit = Time.time + 1f;
        }

        private void ExitEmergency()
        {
            GameEventLog.Instance?.Add("Hết trạng thái khẩn cấp. Thành trở lại chế độ canh phòng thông thường.");
            ClosedGateCount = 0;
            // Update stops auditing once the alarm is off, so this recount stays in place until
            // the next emergency.
            AuditDefenseState();
        }

        private void AuditDefenseState()
        {
            var buildings = Object.FindObjectsByType<RtsBuilding>();
            // Unlike EnterEmergency, these counts do not skip buildings still under construction.
            ClosedGateCount = buildings.Count(b => b != null && b.Team == 0 && b.IsAlive && b.Type == RtsBuildingType.Gate);
            WatchPostCount = buildings.Count(b => b != null && b.Team == 0 && b.IsAlive && (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.WatchTower));
        }
    }
}
