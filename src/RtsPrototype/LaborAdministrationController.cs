/*
 * Gives the player batch commands over their worker units, available once a completed household
 * office building is present. The window drawn in OnGUI reads live worker counts by gathered
 * resource and routes button presses to AssignIdle, StopWorkers or ReturnAndRest. Each of these
 * queries the scene anew, so no worker list is cached between frames. Only assigning idle workers
 * requires the office and an economy. Stopping and resting act on every player worker directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Ministerial labor administration for the player's economy.
    /// Provides worker assignment and rest commands without changing resource balance.
    /// </summary>
    public sealed class LaborAdministrationController : MonoBehaviour
    {
        public static LaborAdministrationController Instance { get; private set; }

        /// <summary>
        /// Set from outside through TogglePanel or cleared by the window's close button. Nothing is
        /// drawn while it is false.
        /// </summary>
        private bool showPanel;
        private Rect windowRect = new Rect(350f, 330f, 410f, 300f);
        /// <summary>
        /// Remembered only to be shown in the window and passed to AssignIdle. It starts at the
        /// enum's default value.
        /// </summary>
        private ResourceType priority;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void TogglePanel(bool visible) { showPanel = visible; }

        /// <summary>
        /// True when at least one alive, fully built household office belongs to the player.
        /// </summary>
        private bool HasOffice()
        {
            return FindObjectsByType<RtsBuilding>().Any(b =>
                b != null && b.Team == RtsTeam.Player && b.IsAlive && !b.IsUnderConstruction &&
                b.Type == RtsBuildingType.HouseholdOffice);
        }

        /// <summary>
        /// Collects every existing player unit whose role is worker, regardless of what it is
        /// doing.
        /// </summary>
        private List<RtsUnit> Workers()
        {
            return FindObjectsByType<RtsUnit>()
                .Where(u => u != null && u.Exists && u.Team == RtsTeam.Player && u.Role == RtsUnitRole.Worker)
                .ToList();
        }

        /// <summary>
        /// Returns 0 without changes if any prerequisite is missing: the office, the economy, or a
        /// non-depleted node of the requested type.
        /// </summary>
        private int AssignIdle(ResourceType type)
        {
            if (!HasOffice()) return 0;
            PlayerEconomy economy = FindAnyObjectByType<PlayerEconomy>();
            if (economy == null) return 0;
            ResourceNode[] nodes = FindObjectsByType<ResourceNode>()
                .Where(n => n != null && n.Type == type && !n.IsDepleted)
                .ToArray();
            if (nodes.Length == 0) return 0;

            int assigned = 0;
            foreach (RtsUnit worker in Workers().Where(w => w.IsIdle))
            {
                // Each idle worker goes to its nearest node by squared distance, which needs no
                // square root. Several workers can therefore end up on the same node.
                ResourceNode node = nodes.OrderBy(n => (n.transform.position - worker.transform.position).sqrMagnitude).FirstOrDefault();
                if (node == null) continue;
                worker.AssignGather(node, economy);
                // Auto-gather is enabled per worker so it can move on when the node runs out.
                worker.SetAutoResourceGather(true);
                assigned++;
            }
            // The log entry is written only when someone was actually assigned.
            if (assigned > 0) GameEventLog.Instance?.Add("Hộ Tào Phủ điều " + assigned + " dân đi khai thác " + type + ".");
            return assigned;
        }

        private int StopWorkers()
        {
            int count = 0;
            foreach (RtsUnit worker in Workers())
            {
                // Idle workers are skipped, so the count reflects only interrupted jobs. The log
                // below is written even when the count is zero.
                if (worker.IsIdle) continue;
                worker.StopCurrentCommand();
                count++;
            }
            GameEventLog.Instance?.Add("Hộ Tào Phủ đình chỉ công việc của " + count + " dân.");
            return count;
        }

        private int ReturnAndRest()
        {
            int count = 0;
            foreach (RtsUnit worker in Workers())
            {
                // A worker is skipped only when it is both idle and empty-handed. Anyone carrying
                // goods or busy is sent to return them and rest.
                if (worker.CarriedAmount <= 0 && worker.IsIdle) continue;
                worker.ReturnResourcesAndRest();
                count++;
            }
            GameEventLog.Instance?.Add("Hộ Tào Phủ lệnh " + count + " dân trả hàng rồi nghỉ.");
            return count;
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!showPanel) return;
            // GUI.Window returns the dragged rectangle, and storing it back keeps the window where
            // the user moved it.
            windowRect = GUI.Window(8242, windowRect, DrawWindow, "HỘ TÀO PHỦ — QUẢN LÝ LAO DỊCH");
        }

        private void DrawWindow(int id)
        {
            List<RtsUnit> workers = Workers();
            // Counts are derived from each worker's current gather target, so workers without a
            // target appear in none of the three.
            int food = workers.Count(w => w.GatherTarget != null && w.GatherTarget.Type == ResourceType.Food);
            int wood = workers.Count(w => w.GatherTarget != null && w.GatherTarget.Type == ResourceType.Wood);
            int gold = workers.Count(w => w.GatherTarget != null && w.GatherTarget.Type == ResourceType.Gold);
            int idle = workers.Count(w => w.IsIdle);

            // Without the office only a notice and the close button are shown, which blocks every
            // command.
            if (!HasOffice())
            {
                GUI.Label(new Rect(18f, 34f, 370f, 50f), "Chưa có HỘ TÀO PHỦ hoàn thiện.\nHãy xây nhà này để quản lý lao dịch toàn thành.");
                if (GUI.Button(new Rect(270f, 240f, 120f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng quản lý lao dịch"))) showPanel = false;
                GUI.DragWindow(new Rect(0f, 0f, 410f, 28f));
                return;
            }
            GUI.Label(new Rect(18f, 34f, 370f, 44f),
                "Dân: " + workers.Count + "  •  Rảnh: " + idle + "  •  Lương " + food + " / Gỗ " + wood + " / Vàng " + gold);
            GUI.Label(new Rect(18f, 76f, 370f, 24f), "Ưu tiên điều dân rảnh:");
            if (GUI.Button(new Rect(18f, 106f, 112f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Food, "LƯƠNG THỰC", "Ưu tiên nông dân khai thác lương thực"))) { priority = ResourceType.Food; AssignIdle(priority); }
            if (GUI.Button(new Rect(146f, 106f, 112f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Wood, "GỖ", "Ưu tiên nông dân khai thác gỗ"))) { priority = ResourceType.Wood; AssignIdle(priority); }
            if (GUI.Button(new Rect(274f, 106f, 112f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "VÀNG", "Ưu tiên nông dân khai thác vàng"))) { priority = ResourceType.Gold; AssignIdle(priority); }
            bool currentAuto = RtsUnit.DefaultAutoResourceGatherEnabled;
            bool nextAuto = GUI.Toggle(new Rect(18f, 153f, 360f, 28f), currentAuto, "AUTO tìm node tiếp theo cho toàn bộ nông dân");
            // The global default changes only when the toggle actually flips, so the setter is not
            // called every frame.
            if (nextAuto != currentAuto) RtsUnit.SetDefaultAutoResourceGather(nextAuto, true);
            if (GUI.Button(new Rect(18f, 194f, 174f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Stop, "DỪNG CÔNG VIỆC", "Dừng công việc của nhóm lao động"))) StopWorkers();
            if (GUI.Button(new Rect(212f, 194f, 174f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Return, "TRẢ HÀNG & NGHỈ", "Trả tài nguyên rồi cho lao động nghỉ"))) ReturnAndRest();
            if (GUI.Button(new Rect(266f, 246f, 120f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng quản lý lao dịch"))) showPanel = false;
            GUI.Label(new Rect(18f, 246f, 230f, 34f), "Ưu tiên hiện tại: " + priority);
            // Only the top 28 px act as the drag handle, so clicks on the buttons below are not
            // treated as drags.
            GUI.DragWindow(new Rect(0f, 0f, 410f, 28f));
        }
    }
}
