/*
 * Handles boat selection, water move orders and harbor rally-point placement, driven by mouse and
 * keyboard input polled each frame in Update. One lazily created component instance holds the
 * selected boat and any harbor waiting for a rally point, and static members expose that state to
 * other scripts. Left clicks either place the pending rally point or pick and toggle a boat. Right
 * clicks cancel rally placement or send the selected boat to a clicked water point. OnGUI draws a
 * small info panel for the selected boat, with load and unload buttons for tourist boats.
 */
using UnityEngine;

namespace RtsPrototype {
    public sealed class RtsNavalCommandV135 : MonoBehaviour
    {
        /// <summary>
        /// Single shared component; the static API reads and writes its fields, and Ensure creates
        /// it on first use.
        /// </summary>
        private static RtsNavalCommandV135 instance;
        private RtsBoatV135 selected;
        /// <summary>
        /// Non-null means rally placement mode: the next left click on water is used for this
        /// harbor instead of selecting boats, and a right click or Escape cancels it.
        /// </summary>
        private RtsHarborV135 pendingHarborRallyV142;
        private Camera cam;
        /// <summary>
        /// Frame number of the last boat selection. Update compares it with the current frame so
        /// the click that just selected a boat cannot also deselect it; -999 never equals a real
        /// frame count.
        /// </summary>
        private int lastBoatSelectFrameV158 = -999;
        public static bool HasSelectedBoatV161 { get { return instance != null && instance.selected != null; } }
        public static RtsBoatV135 SelectedBoatV161 { get { return instance != null ? instance.selected : null; } }
        /// <summary>
        /// Static so it stays readable by other scripts after the pending harbor is cleared; set to
        /// the frame in which a right click cancelled rally placement.
        /// </summary>
        private static int lastHarborRallyCancelFrameV162 = -999;
        /// <summary>
        /// True only during the frame of that cancel, so other right-click handlers can skip the
        /// click it consumed.
        /// </summary>
        public static bool IsHarborRallyCancelFrameV162 { get { return Time.frameCount == lastHarborRallyCancelFrameV162; } }

        public static RtsBoatV135 SelectedBoat => instance != null ? instance.selected : null;

        /// <summary>
        /// Spawns a GameObject holding the component only when no instance exists, so repeated
        /// calls reuse one instance.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("V135 • Naval Command");
            instance = go.AddComponent<RtsNavalCommandV135>();
        }

        public static void SelectBoatV140(RtsBoatV135 boat)
        {
            Ensure();
            instance.SelectInternalV140(boat);
        }

        /// <summary>
        /// Entering rally mode clears the boat selection, so later right clicks are not turned into
        /// boat move orders.
        /// </summary>
        public static void BeginHarborRallyPlacementV142(RtsHarborV135 harbor)
        {
            Ensure();
            instance.pendingHarborRallyV142 = harbor;
            DeselectBoatV140();
            Debug.Log($"[Naval V142] HARBOR RALLY MODE • harbor={(harbor != null ? harbor.transform.position : Vector3.zero)}");
        }

        /// <summary>
        /// Clears the boat's own IsSelected flag before dropping the reference, so the boat does
        /// not stay marked as selected; does nothing when nothing is selected.
        /// </summary>
        public static void DeselectBoatV140()
        {
            if (instance == null || instance.selected == null) return;
            instance.selected.IsSelected = false;
            Debug.Log($"[Naval V140] DESELECT • {instance.selected.DisplayName}");
            instance.selected = null;
        }

        /// <summary>
        /// Clicking the already selected boat without Shift toggles it off; with Shift held it
        /// stays selected and is re-latched. Picking a different boat unmarks the old one first, so
        /// at most one boat has IsSelected set through this class.
        /// </summary>
        private void SelectInternalV140(RtsBoatV135 boat)
        {
            if (boat == null) return;
            if (selected == boat && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
            {
                DeselectBoatV140();
                return;
            }
            if (selected != null && selected != boat) selected.IsSelected = false;
            selected = boat;
            selected.IsSelected = true;
            lastBoatSelectFrameV158 = Time.frameCount;
            Debug.Log($"[Naval V158] SELECT LATCH • frame={lastBoatSelectFrameV158} • {selected.DisplayName} • pos={selected.transform.position} • cargo={selected.CargoCount}/{selected.Capacity}");
            Debug.Log($"[Naval V157] SELECT • {selected.DisplayName} • pos={selected.transform.position} • cargo={selected.CargoCount}/{selected.Capacity}");
            RtsTopNotification.Show("ĐÃ CHỌN " + selected.DisplayName, RtsNotificationType.Info, 3.4f);
        }

        /// <summary>
        /// RaycastAll returns hits in no guaranteed order, so they are sorted by distance and the
        /// closest collider that has a boat on itself or a parent wins. Colliders without a boat in
        /// front of it are skipped rather than blocking the pick.
        /// </summary>
        private bool TryPickBoatV140(Ray ray, out RtsBoatV135 boat)
        {
            boat = null;
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f);
            if (hits == null || hits.Length == 0) return false;
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                RtsBoatV135 candidate = hits[i].collider != null ? hits[i].collider.GetComponentInParent<RtsBoatV135>() : null;
                if (candidate == null) continue;
                boat = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only real water: first the water component's own screen pick, then physics hits
        /// that ignore triggers. Boat colliders are skipped so a hull over water does not hide the
        /// water behind it, and the hit height is replaced with the surface height when the water
        /// reports its rect.
        /// </summary>
        private bool TryResolveStrictWaterClickV161(Ray ray, out Vector3 point, out string waterName)
        {
            point = Vector3.zero;
            waterName = "";
            if (cam != null && RtsWaterSurfaceV135.TryScreenPickWaterV155(cam, Input.mousePosition, out point, out waterName))
            {
                Debug.Log($"[Naval V163] VISIBLE WATER HIT • water={waterName} • point={point}");
                return true;
            }
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return false;
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == null) continue;
                if (hits[i].collider.GetComponentInParent<RtsBoatV135>() != null) continue;
                RtsWaterSurfaceV135 water = hits[i].collider.GetComponentInParent<RtsWaterSurfaceV135>();
                if (water == null) continue;
                point = hits[i].point;
                if (water.TryGetWorldRect(out Vector2 min, out Vector2 max, out float surfaceYV163)) point.y = surfaceYV163;
                waterName = water.gameObject.name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back in a fixed order, from most exact to most lenient: screen pick, a direct
        /// physics hit on water, the water rect raycast, then snapping within 56, 160 and finally
        /// 180 units. The first success wins; point is zeroed when all of them fail.
        /// </summary>
        private bool TryResolveWaterDestinationV140(Ray ray, out Vector3 point)
        {
            if (cam != null && RtsWaterSurfaceV135.TryScreenPickWaterV155(cam, Input.mousePosition, out point, out string screenWaterName))
            {
                Debug.Log($"[Naval V155] WATER SCREEN HIT • water={screenWaterName} • point={point}");
                return true;
            }
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    RtsWaterSurfaceV135 directWater = hits[i].collider != null ? hits[i].collider.GetComponentInParent<RtsWaterSurfaceV135>() : null;
                    if (directWater == null) continue;
                    point = hits[i].point;
                    if (directWater.TryGetWorldRect(out Vector2 directMin, out Vector2 directMax, out float directY)) point.y = directY;
                    Debug.Log($"[Naval V143] WATER PICK PHYSICS • water={directWater.gameObject.name} • point={point}");
                    return true;
                }
            }
            if (RtsWaterSurfaceV135.TryRaycastWater(ray, out point, out string waterName))
            {
                Debug.Log($"[Naval V143] WATER PICK RECT • water={waterName} • point={point}");
                return true;
            }
            if (RtsWaterSurfaceV135.TryRaycastNearestWaterV154(ray, out point, out waterName, 56f))
            {
                Debug.Log($"[Naval V154] WATER PICK SNAP • water={waterName} • point={point}");
                return true;
            }
            // Each non-boat hit point, nearest first, is tried as an anchor for snapping to the
            // nearest water within 160 units.
            if (hits != null && hits.Length > 0)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].collider == null) continue;
                    if (hits[i].collider.GetComponentInParent<RtsBoatV135>() != null) continue;
                    if (RtsWaterSurfaceV135.TryNearestWaterPoint(hits[i].point, out point, out waterName, 160f))
                    {
                        Debug.Log($"[Naval V143] WATER PICK WORLD-SNAP • raw={hits[i].point} • water={waterName} • point={point}");
                        return true;
                    }
                }
            }
            // The fallback plane's height comes from water near the selected boat, or near the
            // pending harbor, or near the origin; 0.08 is used when none lies within 180 units.
            float planeY = 0.08f;
            if (RtsWaterSurfaceV135.TryNearestWaterPoint(selected != null ? selected.transform.position : (pendingHarborRallyV142 != null ? pendingHarborRallyV142.transform.position : Vector3.zero), out Vector3 nearWater, out string _, 180f))
                planeY = nearWater.y;
            Plane waterPlane = new Plane(Vector3.up, new Vector3(0f, planeY, 0f));
            // enter > 0 keeps only intersections in front of the camera; a ray parallel to the
            // plane returns false.
            if (waterPlane.Raycast(ray, out float enter) && enter > 0f)
            {
                Vector3 raw = ray.GetPoint(enter);
                if (RtsWaterSurfaceV135.TryNearestWaterPoint(raw, out point, out waterName, 180f))
                {
                    Debug.Log($"[Naval V143] WATER PICK PLANE-SNAP • raw={raw} • water={waterName} • point={point}");
                    return true;
                }
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Needs a selected boat. It takes the first non-boat physics hit, or else the point where
        /// the ray meets a horizontal plane at the boat's height. That point is then snapped to
        /// water connected to the boat's current position, so a click on land can still become a
        /// reachable destination.
        /// </summary>
        private bool TryResolveAnyClickToConnectedWaterV156(Ray ray, out Vector3 point)
        {
            point = Vector3.zero;
            if (selected == null) return false;
            Vector3 raw = Vector3.zero;
            bool hasRaw = false;
            RaycastHit[] hits = Physics.RaycastAll(ray, 5000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].collider == null) continue;
                    if (hits[i].collider.GetComponentInParent<RtsBoatV135>() != null) continue;
                    raw = hits[i].point;
                    hasRaw = true;
                    break;
                }
            }
            if (!hasRaw)
            {
                Plane plane = new Plane(Vector3.up, new Vector3(0f, selected.transform.position.y, 0f));
                if (plane.Raycast(ray, out float enter) && enter > 0f)
                {
                    raw = ray.GetPoint(enter);
                    hasRaw = true;
                }
            }
            if (!hasRaw) return false;
            if (!RtsWaterSurfaceV135.TryNearestConnectedWaterPointV156(selected.transform.position, raw, out point, out string waterName)) return false;
            Debug.Log($"[Naval V156] CONNECTED WATER SNAP • {selected.DisplayName} • raw={raw} • water={waterName} • point={point}");
            return true;
        }


        /// <summary>
        /// Steps run in order: cancel rally, then left-click handling, then Escape, then
        /// right-click commands. A rally cancel returns early so the same right click is not also
        /// read as a boat command.
        /// </summary>
        private void Update()
        {
            // Camera.main is looked up whenever no live camera is cached, then cached.
            if (cam == null) cam = Camera.main;
            // Nothing is processed without a camera or while the gameplay UI gate blocks input.
            if (cam == null || !RtsGameplayUiGate.InputAllowed) return;

            if (pendingHarborRallyV142 != null && Input.GetMouseButtonDown(1))
            {
                Debug.Log($"[Naval V162] HARBOR RALLY CANCEL RIGHT CLICK • harbor={pendingHarborRallyV142.transform.position}");
                lastHarborRallyCancelFrameV162 = Time.frameCount;
                pendingHarborRallyV142 = null;
                RtsTopNotification.Show("ĐÃ HỦY CHỌN ĐIỂM TẬP KẾT BẾN THUYỀN", RtsNotificationType.Info, 3.4f);
                return;
            }

            if (Input.GetMouseButtonDown(0))
            {
                Ray clickRay = cam.ScreenPointToRay(Input.mousePosition);
                // A failed rally attempt keeps placement mode active, so the player can click
                // again; mode ends only on success, right click or Escape.
                if (pendingHarborRallyV142 != null)
                {
                    if (TryResolveStrictWaterClickV161(clickRay, out Vector3 rallyPoint, out string waterName) && pendingHarborRallyV142.SetRallyPointV142(rallyPoint, waterName))
                    {
                        RtsTopNotification.Show("ĐÃ ĐẶT ĐIỂM HẠ THỦY BẾN CẢNG", RtsNotificationType.Success, 3.4f);
                        pendingHarborRallyV142 = null;
                    }
                    else RtsTopNotification.Show("ĐIỂM TẬP KẾT PHẢI Ở TRÊN NƯỚC", RtsNotificationType.Warning, 3.4f);
                }
                else if (TryPickBoatV140(clickRay, out RtsBoatV135 boat)) SelectInternalV140(boat);
                else if (selected != null && Time.frameCount != lastBoatSelectFrameV158 &&
                         !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) &&
                         !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) &&
                         !RtsHud.IsScreenPointInside(Input.mousePosition))
                {
                    Debug.Log($"[Naval V158] WORLD CLICK DESELECT • frame={Time.frameCount} • selectedFrame={lastBoatSelectFrameV158} • {selected.DisplayName}");
                    DeselectBoatV140();
                }
            }

            // While placing a rally point, Escape only leaves that mode and leaves any boat
            // selection alone; otherwise it deselects the boat.
            if (pendingHarborRallyV142 != null && Input.GetKeyDown(KeyCode.Escape))
            {
                pendingHarborRallyV142 = null;
                RtsTopNotification.Show("ĐÃ HỦY ĐẶT ĐIỂM HẠ THỦY", RtsNotificationType.Info, 3.4f);
            }
            else if (selected != null && Input.GetKeyDown(KeyCode.Escape)) DeselectBoatV140();

            if (selected != null && Input.GetMouseButtonDown(1))
            {
                Ray commandRay = cam.ScreenPointToRay(Input.mousePosition);
                // Land unit count is looked up on each right click; it stays 0 when no selection
                // controller exists.
                RtsSelectionController selection = FindAnyObjectByType<RtsSelectionController>();
                int landSelected = selection != null ? selection.SelectedCount : 0;
                // Fishing and tourist boats use strict water clicks. A click that is not on water
                // stops the boat instead of leaving it on its old course.
                if (selected.Type == RtsBoatTypeV135.Fishing || selected.Type == RtsBoatTypeV135.Tourist)
                {
                    if (TryResolveStrictWaterClickV161(commandRay, out Vector3 simpleWaterPoint, out string simpleWaterName))
                    {
                        bool accepted = selected.SetWaterDestination(simpleWaterPoint);
                        Debug.Log($"[Naval V163] SIMPLE WATER COMMAND {(accepted ? "ACCEPT" : "REJECT")} • {selected.DisplayName} • water={simpleWaterName} • to={simpleWaterPoint} • landSelected={landSelected}");
                    }
                    else
                    {
                        selected.StopMovementV163("RIGHT_CLICK_NOT_WATER");
                        Debug.Log($"[Naval V163] NON-WATER RIGHT CLICK • {selected.DisplayName} • command=NONE • autoDrift=OFF • landSelected={landSelected}");
                    }
                }
                else
                {
                    // Other boat types ignore a non-water click. With land units also selected it
                    // is logged as a split so the land units handle that click; with none it does
                    // nothing at all.
                    bool clickedWater = TryResolveStrictWaterClickV161(commandRay, out Vector3 waterPoint, out string waterName);
                    if (landSelected > 0 && !clickedWater)
                    {
                        Debug.Log($"[Naval V161] MIXED COMMAND SPLIT • boat={selected.DisplayName} • landSelected={landSelected} • click=LAND • boat=HOLD • land=INDEPENDENT");
                    }
                    else if (clickedWater)
                    {
                        // SetWaterDestination may reject the point; the result is only logged, and
                        // the boat is not stopped.
                        bool accepted = selected.SetWaterDestination(waterPoint);
                        Debug.Log($"[Naval V161] WATER COMMAND {(accepted ? "ACCEPT" : "REJECT")} • {selected.DisplayName} • water={waterName} • from={selected.transform.position} • to={waterPoint} • landSelected={landSelected}");
                    }
                }
            }
        }

        /// <summary>
        /// The panel is hidden when the selection context panel exists, so both are never drawn at
        /// once. The strongly negative GUI.depth draws it above other OnGUI output.
        /// </summary>
        private void OnGUI()
        {
            if (selected == null || !RtsGameplayUiGate.Visible || RtsSelectionContextPanel.Instance != null) return;
            GUI.depth = -910000;
            // Anchored 250 pixels above the bottom edge, so it follows the screen height; width
            // and height are fixed.
            Rect panel = new Rect(16f, Screen.height - 250f, 340, 138);
            GUI.Box(panel, "THUYỀN • " + selected.DisplayName);
            // Boats with zero capacity show a naval unit label instead of a passenger count.
            GUI.Label(new Rect(panel.x + 12f, panel.y + 30f, panel.width - 24f, 24f), selected.Capacity > 0 ? $"HÀNH KHÁCH {selected.CargoCount}/{selected.Capacity}" : "Đơn vị hải quân • 1 dân số");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 52f, panel.width - 24f, 22f), selected.IsMoving ? "ĐANG DI CHUYỂN" : "ĐANG DỪNG");
            if (selected.Type == RtsBoatTypeV135.Tourist)
            {
                if (GUI.Button(new Rect(panel.x + 12f, panel.y + 82f, 148f, 38f), RtsUiIconRegistry.ContentWithText(UiIconId.LoadPassengers, "CHO QUÂN LÊN", "Cho quân gần đó lên thuyền")))
                {
                    // LoadNearby and Unload return how many units moved, and that count is shown
                    // in a top notification.
                    int loaded = selected.LoadNearby();
                    RtsTopNotification.Show($"ĐÃ NẠP {loaded} • {selected.CargoCount}/7", RtsNotificationType.Info, 3.4f);
                }
                if (GUI.Button(new Rect(panel.x + 176f, panel.y + 82f, 148f, 38f), RtsUiIconRegistry.ContentWithText(UiIconId.UnloadPassengers, "NHẢ QUÂN RA", "Đưa quân trên thuyền xuống bờ")))
                {
                    int unloaded = selected.Unload();
                    RtsTopNotification.Show("ĐÃ NHẢ " + unloaded, RtsNotificationType.Info, 3.4f);
                }
            }
        }
    }
}
