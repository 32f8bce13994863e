/*
 * Every half second, finds the player's living gates, walls and town centers and counts two
 * things: hostile siege units within 20 units of any of them, and player gates with any hostile
 * unit within 12 units. If either count is nonzero, it opens the warning panel and triggers the
 * city alarm on the first defense found. The panel shows both counts and its buttons order all
 * player siege units to attack one enemy gate, close gates, raise the alarm or hide the panel.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class SiegeWarfareController : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy only while it still points at this object, so destroying an older
        /// controller does not null out a newer one.
        /// </summary>
        public static SiegeWarfareController Instance { get; private set; }
        private Rect windowRect = new Rect(360, 92, 330, 226);
        private bool showPanel;
        private float nextScan;
        private int nearbyEnemySiege;
        private int threatenedGates;
        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Update()
        {
            if (Time.time < nextScan) return;
            // Throttles scans to twice a second, since each pass calls FindObjectsByType several
            // times.
            nextScan = Time.time + .5f;
            var cityDefenses = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team == RtsTeam.Player && b.IsAlive && (b.Type == RtsBuildingType.Gate || b.Type == RtsBuildingType.Wall || b.Type == RtsBuildingType.TownCenter)).ToArray();
            // 400 is a squared distance, so a siege unit counts when it is within 20 world units
            // of any defense.
            var enemySiege = FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.Team != RtsTeam.Player && u.Role == RtsUnitRole.Siege && cityDefenses.Any(b => (u.transform.position - b.transform.position).sqrMagnitude < 400f)).ToArray();
            nearbyEnemySiege = enemySiege.Length;
            // 144 means 12 units, and any non-player unit, not only siege, marks a gate as
            // threatened.
            threatenedGates = cityDefenses.Where(g => g.Type == RtsBuildingType.Gate && FindObjectsByType<RtsUnit>().Any(u => u != null && u.Exists && u.Team != RtsTeam.Player && (u.transform.position - g.transform.position).sqrMagnitude < 144f)).Count();
            if (nearbyEnemySiege > 0 || threatenedGates > 0)
            {
                showPanel = true;
                // Because this runs on every threatening scan, a hidden panel reopens at the next
                // scan while the threat lasts.
                cityDefenses.FirstOrDefault()?.TriggerCityAlarm(15f);
            }
        }

        public int OrderSiegeUnitsToGate()
        {
            var enemyGates = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.Team != RtsTeam.Player && b.IsAlive && b.Type == RtsBuildingType.Gate).ToArray();
            // Each enemy gate is ranked by the squared distance to its closest player siege unit.
            // With no siege units every gate scores float.MaxValue and OrderBy keeps the first
            // found, but the loop below then orders nothing and 0 is returned.
            var target = enemyGates.OrderBy(b => FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.Team == RtsTeam.Player && u.Role == RtsUnitRole.Siege).Select(u => (u.transform.position - b.transform.position).sqrMagnitude).DefaultIfEmpty(float.MaxValue).Min()).FirstOrDefault();
            if (target == null) return 0;
            int ordered = 0;
            foreach (var unit in FindObjectsByType<RtsUnit>().Where(u => u != null && u.Exists && u.Team == RtsTeam.Player && u.Role == RtsUnitRole.Siege))
            { unit.AssignAttack(target); ordered++; }
            if (ordered > 0) GameEventLog.Instance?.Add("Công thành: " + ordered + " khí giới tập trung phá cổng.");
            return ordered;
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // Hiding the panel only lasts while both counts are zero.
            if (!showPanel && nearbyEnemySiege == 0 && threatenedGates == 0) return;
            windowRect = GUI.Window(8239, windowRect, DrawWindow, nearbyEnemySiege > 0 || threatenedGates > 0 ? "CÔNG THÀNH - NGUY CẤP" : "CÔNG THÀNH");
        }

        private void DrawWindow(int id)
        {
            GUI.Label(new Rect(14, 28, 300, 24), "Khí giới địch gần thành: " + nearbyEnemySiege);
            GUI.Label(new Rect(14, 52, 300, 24), "Cổng đang bị uy hiếp: " + threatenedGates);
            GUI.Label(new Rect(14, 76, 300, 24), "Trạng thái: " + (RtsBuilding.SiegeUnderway ? "ĐANG CÔNG THÀNH" : "Theo dõi"));
            if (GUI.Button(new Rect(14, 108, 145, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "PHÁ CỔNG", "Tập trung khí giới công thành phá cổng"))) OrderSiegeUnitsToGate();
            if (GUI.Button(new Rect(169, 108, 145, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Lock, "ĐÓNG CỔNG", "Đóng cổng thành khi phòng thủ"))) CityDefenseController.Instance?.CloseAllGates();
            if (GUI.Button(new Rect(14, 150, 145, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Warning, "RUNG CHUÔNG", "Báo động thành"))) CityDefenseController.Instance?.RaiseAlarm();
            if (GUI.Button(new Rect(169, 150, 145, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ẨN PANEL", "Ẩn bảng công thành"))) showPanel = false;
            GUI.Label(new Rect(14, 190, 300, 22), "Siege gây 1.85x lên Fortified; cổng là mục tiêu ưu tiên.");
            GUI.DragWindow(new Rect(0, 0, 330, 25));
        }
    }
}
