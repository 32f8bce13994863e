/*
 * Draws a tactical minimap in the top-right corner with Unity's immediate-mode GUI, and lets the
 * player click it to move the camera. Update tracks whether the mouse is over the map and handles
 * the layer hotkeys. OnGUI draws the frame and buttons on every event, but draws markers only
 * during Repaint, in paint order: water, fog, resources, objectives, passages, buildings, units,
 * then the camera frame. Every marker goes through the same world-to-map mapping, which uses the
 * bounds of the viewed battlefield. Initialize must run first so the static helpers can read the
 * UI scale and clicks can reach the camera controller.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// Holds a single live instance in a static field, so the static rect and hit-test helpers can
    /// read the current UI scale without a reference.
    /// </summary>
    public sealed class RtsMinimap : MonoBehaviour
    {
        /// <summary>
        /// Fallback half extent for the mapped area when no region bounds can be resolved;
        /// GetViewedBattlefieldBoundsV111 starts from it.
        /// </summary>
        private const float WorldHalfSize = 80f;
        /// <summary>
        /// Side of the square map in GUI pixels at scale 1. GetGuiRect multiplies it by
        /// minimapUiScale and caps it to the screen. At scale 2 it is 420, which fits on a 1280x720
        /// screen because the cap there is min(1244, 570) = 570.
        /// </summary>
        private const float MapSize = 210f;
        /// <summary>
        /// Created lazily inside OnGUI because GUI.skin can only be read there. It is shared by
        /// every label on the map, and its text colour is reassigned later in the repaint pass.
        /// </summary>
        private GUIStyle labelStyle;
        private bool showResourceLegend = true;
        private RtsCameraController cameraController;
        private bool minimapVisible = true;
        /// <summary>
        /// Only the buttons in OnGUI change this, and they step it between 1, 2 and 4.
        /// </summary>
        private float minimapUiScale = 1f;
        private bool showResources = true;
        private bool showUnits = true;
        private bool showBuildings = true;
        /// <summary>
        /// Set by Initialize and cleared by OnDestroy. While it is null, GetGuiRect uses scale 1
        /// and IsScreenPointInside treats the map as open.
        /// </summary>
        private static RtsMinimap instance;
        /// <summary>
        /// Static so other input code can ask whether the cursor is over the minimap, including the
        /// button strip above it, without holding a reference. It is recomputed every frame in
        /// Update.
        /// </summary>
        public static bool PointerOverMap { get; private set; }
        /// <summary>
        /// Region id for which the resource marker count was last logged. A new log line is written
        /// only when the viewed id differs from this, compared case-insensitively.
        /// </summary>
        private string lastResourceAuditRegionV151 = string.Empty;
        /// <summary>
        /// Same role as the resource audit field, for the water rectangle log written by
        /// DrawWaterRegionsV155.
        /// </summary>
        private string lastWaterAuditRegionV155 = string.Empty;

        /// <summary>
        /// Must be called before clicks can move the camera, because the click handler uses
        /// cameraController with a null-conditional call. It also registers this component as the
        /// static instance.
        /// </summary>
        public void Initialize(RtsCameraController controller)
        {
            instance = this;
            cameraController = controller;
        }

        /// <summary>
        /// Runs once per frame. Input.mousePosition is in screen space with the origin at the
        /// bottom-left, and IsScreenPointInside converts the GUI rect to match.
        /// </summary>
        private void Update()
        {
            // Alt đã dùng cho zoom camera. Phím nóng của minimap phải tách riêng.
            PointerOverMap = IsScreenPointInside(Input.mousePosition);

            // Shift+F4/F5/F6 tránh trùng F1/F2, trong đó F2 là hộp lệnh AI.
            // Giữ lại phím cũ F6 để ẩn/hiện hiển thị tài nguyên để không làm mất thói quen cũ.
            if (Input.GetKeyDown(KeyCode.F4) && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                showUnits = !showUnits;
            }

            // No modifier check here, so Shift+F5 toggles buildings as well.
            if (Input.GetKeyDown(KeyCode.F5))
            {
                showBuildings = !showBuildings;
            }

            if (Input.GetKeyDown(KeyCode.F6))
            {
                // With Shift held, F6 switches the legend line instead of the resource layer, so
                // the two toggles never fire together.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    showResourceLegend = !showResourceLegend;
                }
                else
                {
                    showResources = !showResources;
                }
            }
        }
        // F2 không còn bật hiển thị tài nguyên để tránh trùng phím với ô nhập lệnh AI.


        // Khi chơi nhiều map, minimap chỉ hiển thị đối tượng thuộc chiến trường đang xem.
        private static bool BelongsToViewedBattlefield(GameObject go)
        {
            // A null object counts as belonging, so this filter alone never hides anything outside
            // multi-map mode.
            if (go == null || !RtsMatchSetup.IsMultiMapMode)
            {
                return true;
            }

            // Dùng RegionId của vùng tài nguyên để minimap luôn đổi cùng lúc
            // với camera, pointer và HUD.
            RtsBattlefieldResourceRegionV113 v113 = go.GetComponentInParent<RtsBattlefieldResourceRegionV113>();
            // Objects with no region component in their parents, or a missing passage controller,
            // fall through to the controller checks below.
            if (v113 != null && RtsMultiMapPassageController.Instance != null)
            {
                return string.Equals(
                    v113.RegionId,
                    RtsMultiMapPassageController.Instance.ViewedRegionId,
                    StringComparison.OrdinalIgnoreCase);
            }

            // Ưu tiên bộ lọc V40 nếu đang chạy.
            if (RtsTrueMultiMapPhase3V40.Instance != null)
            {
                return RtsTrueMultiMapPhase3V40.Instance.IsObjectInLoadedBattlefield(go);
            }

            if (RtsTrueMultiMapV28.Instance != null)
            {
                return RtsTrueMultiMapV28.Instance.IsObjectInActiveRegion(go);
            }

            return true;
        }

        /// <summary>
        /// Unity calls this several times per frame, once per GUI event. The buttons and the click
        /// handler must run on input events, while all marker drawing is limited to the Repaint
        /// event below.
        /// </summary>
        private void OnGUI()
        {
            // Nothing is drawn at all in this case, not even the reopen button, so the player
            // cannot toggle the map back from here.
            if (RtsQPanelSettingsV1.Instance != null && RtsQPanelSettingsV1.Instance.MinimapHidden) return;
            // Minimap bị ẩn trên mọi màn chờ/lobby và chỉ hiện lại khi vào trận.
            if (!RtsGameplayUiGate.Visible)
            {
                return;
            }

            // Luôn có thanh điều khiển minimap để có thể bật/tắt ngay cả khi đang ẩn.
            Rect r = GetGuiRect();
            Color prev = GUI.color;

            // Viền ngoài + nền tối kiểu chỉ huy quân sự.
            GUI.color = new Color(0.035f, 0.024f, 0.017f, 0.98f);
            // Dark panel 5 px larger than the map on every side. The four 2 px gold strips that
            // follow sit 3 px outside the map edges to form the border.
            GUI.DrawTexture(new Rect(r.x - 5f, r.y - 5f, r.width + 10f, r.height + 10f), Texture2D.whiteTexture);
            GUI.color = new Color(0.72f, 0.49f, 0.15f, 0.96f);
            GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 3f, r.yMax + 1f, r.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, 2f, r.height + 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax + 1f, r.y - 3f, 2f, r.height + 6f), Texture2D.whiteTexture);
            // Restores the caller's tint so the buttons below are not drawn in the border colour.
            GUI.color = prev;

            // Nút bật/tắt ở góc phải trên và bộ điều khiển kích thước ngay phía trên minimap.
            if (GUI.Button(new Rect(r.xMax - 30f, r.y - 30f, 30f, 26f), RtsUiIconRegistry.Content(UiIconId.Minimap, minimapVisible ? "Ẩn minimap" : "Mở minimap", minimapVisible ? "Ẩn" : "Mở")))
            {
                minimapVisible = !minimapVisible;
            }

            // When hidden, IsScreenPointInside reserves only the toggle button's rect, matching
            // what is left on screen.
            if (!minimapVisible)
            {
                return;
            }
            // The three controls share the 30 px strip above the map's left edge. That strip is
            // included in the reserved rect of IsScreenPointInside.
            Rect zoomOutRect = new Rect(r.x, r.y - 30f, 30f, 26f);
            Rect zoomInRect = new Rect(r.x + 34f, r.y - 30f, 30f, 26f);
            Rect mapButtonRect = new Rect(r.x + 68f, r.y - 30f, 34f, 26f);
            Color previousBackground = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.30f, 0.19f, 0.07f, 1f);
            // Đổi icon visual kích thước minimap; tooltip mô tả chức năng.
            if (GUI.Button(zoomOutRect, RtsUiIconRegistry.Content(UiIconId.ZoomOut, "Thu nhỏ minimap", "THU")))
                minimapUiScale = minimapUiScale > 2f ? 2f : 1f;
            // Zoom in steps 1 to 2 and 2 to 4, and leaves 4 at 4.
            if (GUI.Button(zoomInRect, RtsUiIconRegistry.Content(UiIconId.ZoomIn, "Phóng to minimap", "PHÓNG")))
                minimapUiScale = minimapUiScale < 2f ? 2f : 4f;
            // Nút mở bản đồ thế giới khi chơi nhiều map.
            if (RtsMatchSetup.IsMultiMapMode && GUI.Button(mapButtonRect, RtsUiIconRegistry.Content(UiIconId.WorldMap, "Mở bản đồ thế giới", "M")))
                RtsMapMoveV65.Instance?.ToggleFromUi();
            GUI.backgroundColor = previousBackground;
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
                labelStyle.normal.textColor = new Color(0.96f, 0.80f, 0.36f);
            }
            // Ghi rõ chức năng kích thước để người chơi biết hai nút này
            // KHÔNG phải camera heading/tiến/lùi.
            GUI.Label(new Rect(r.x + 108f, r.y - 28f, 110f, 24f), string.Format("MAP x{0:0}", minimapUiScale), labelStyle);
            // Nền minimap đậm như bàn cát/tactical overlay, vẫn đủ để đọc vị trí quân và viewport.
            GUI.color = new Color(0.18f, 0.28f, 0.12f, 0.96f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
            // The Box draws the skin's frame over the flat green fill.
            GUI.Box(r, GUIContent.none);

            // All marker drawing is skipped on layout and input events. This avoids drawing the
            // same content again on events where it would not be shown.
            if (Event.current.type == EventType.Repaint)
            {
                // May be null, and every use below checks for that. With no fog controller, all
                // explored and visible tests are skipped.
                FogOfWarController fog = FogOfWarController.Instance;
                // Sông/nước phải xuất hiện ngay trên tiểu bản đồ để người
                // chơi thấy vùng bị chặn.
                DrawWaterRegionsV155(r);
                // Fog is drawn after water so hidden water is darkened too. Resource and other
                // markers are drawn after the fog so they stay on top of the dark cells.
                DrawFogOverlay(r, fog);

                // Tài nguyên: chỉ hiển thị nếu còn trữ lượng.
                // Ký hiệu tài nguyên rõ hình dạng, không chỉ là chấm tròn.
                if (showResources)
                {
                    int visibleResourceMarkerCount = 0;
                    int visibleWoodMarkerCount = 0;
                    int visibleFoodMarkerCount = 0;
                    foreach (ResourceNode node in UnityEngine.Object.FindObjectsByType<ResourceNode>())
                    {
                        // Depleted nodes are dropped. Unlike the strategic objects below,
                        // resources are not filtered by fog.
                        if (node == null || node.Remaining <= 0 || !BelongsToViewedBattlefield(node.gameObject))
                        {
                            continue;
                        }
                        MinimapResourceStyleDataRecord style = ThreeKingdomsGameData.GetMinimapResourceStyle(node.Type);
                        // A style record with visible set to 0 hides that resource type. A missing
                        // record keeps the type shown with default colour and size.
                        if (style != null && style.visible == 0) continue;
                        Color c = style != null ? GameplayVisualDataRuntime.ParseHex(style.colorHex, GameplayVisualDataRuntime.ResourceColor(node.Type)) : GameplayVisualDataRuntime.ResourceColor(node.Type);
                        MinimapResourceIconProfileDataRecord iconProfile = ThreeKingdomsGameData.GetMinimapResourceIcon(node.Type);
                        // With a style, the size is dotSize times 1.8 with a floor of 8. dotSize 4
                        // gives 7.2, raised to 8, and dotSize 6 gives 10.8.
                        float size = style != null ? Mathf.Max(8f, style.dotSize * 1.8f) : 9f;
                        if (node.Type == ResourceType.Wood || node.Type == ResourceType.Food)
                            size = Mathf.Max(size, 11f); // gỗ và lương thực dễ đọc hơn trên tiểu bản đồ
                        // The icon multiplier has a floor of 0.75. A wood node of size 11 with
                        // multiplier 0.5 is drawn at 8.25, not 5.5.
                        float actualIconSize = size * (iconProfile != null ? Mathf.Max(0.75f, iconProfile.size_multiplier) : 1f);
                        // Without an icon profile the shape is "square", which DrawResourceIcon
                        // handles in its default branch.
                        DrawResourceIcon(r, node.transform.position, c, actualIconSize, iconProfile != null ? iconProfile.icon_shape : "square");
                        visibleResourceMarkerCount++;
                        if (node.Type == ResourceType.Wood) visibleWoodMarkerCount++;
                        if (node.Type == ResourceType.Food) visibleFoodMarkerCount++;
                    }

                    // Ghi log số marker tài nguyên mỗi khi đổi vùng đang xem.
                    string visibleRegionIdV151 = ViewedRegionIdV111();
                    if (!string.Equals(lastResourceAuditRegionV151, visibleRegionIdV151, StringComparison.OrdinalIgnoreCase))
                    {
                        lastResourceAuditRegionV151 = visibleRegionIdV151;
                        Debug.Log($"[Minimap V151 RESOURCE] region={visibleRegionIdV151} • markers={visibleResourceMarkerCount} • wood={visibleWoodMarkerCount} • food={visibleFoodMarkerCount} • showResources={showResources}");
                    }
                }

                // Kho báu chiến lược.
                MinimapObjectIconStyleDataRecord strategicStyle = ThreeKingdomsGameData.GetMinimapObjectIconStyle("strategic");

                foreach (StrategicTreasure t in UnityEngine.Object.FindObjectsByType<StrategicTreasure>())
                {
                    // Treasures, capture sites, discoveries and camps need only to be explored,
                    // not currently visible. Once seen, they stay on the map under fog.
                    if (BelongsToViewedBattlefield(t.gameObject) && (fog == null || fog.IsExplored(t.transform.position)))
                    {
                        DrawDot(r, t.transform.position, strategicStyle != null ? GameplayVisualDataRuntime.ParseHex(strategicStyle.neutral_hex, new Color(1f, 0.72f, 0.08f)) : new Color(1f, 0.72f, 0.08f), strategicStyle != null ? strategicStyle.dot_size : 6f);
                    }
                }

                // Điểm chiếm.
                foreach (StrategicCaptureSite p in UnityEngine.Object.FindObjectsByType<StrategicCaptureSite>())
                {
                    if (BelongsToViewedBattlefield(p.gameObject) && (fog == null || fog.IsExplored(p.transform.position)))
                    {
                        DrawDot(r, p.transform.position, p.IsPlayerControlled ? Color.cyan : Color.white, 8f);
                    }
                }

                // Phát hiện bí mật.
                foreach (StrategicDiscovery d in UnityEngine.Object.FindObjectsByType<StrategicDiscovery>())
                {
                    if (BelongsToViewedBattlefield(d.gameObject) && (fog == null || fog.IsExplored(d.transform.position)))
                    {
                        DrawDot(r, d.transform.position, new Color(0.2f, 1f, 0.75f), 5f);
                    }
                }

                // Trại trung lập.
                foreach (NeutralCamp camp in UnityEngine.Object.FindObjectsByType<NeutralCamp>())
                {
                    if (BelongsToViewedBattlefield(camp.gameObject) && (fog == null || fog.IsExplored(camp.transform.position)))
                    {
                        DrawDot(r, camp.transform.position, camp.IsPlayerControlled ? new Color(0.15f, 0.85f, 1f) : new Color(0.72f, 0.52f, 0.22f), 7f);
                    }
                }

                // Trại trung lập là trục chiến lược của tiểu bản đồ giữa.
                // Hiển thị trực tiếp trên minimap để người chơi thấy mục tiêu
                // và tiến độ chiếm trại.
                if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null && string.Equals(RtsMultiMapPassageController.Instance.ViewedRegionId, "central", StringComparison.OrdinalIgnoreCase))
                {
                    // The sine is remapped to 0 to 1, so the base size swings between 13 and 19
                    // px. It uses unscaled time, so the pulse keeps moving while the game is
                    // paused.
                    float campMarkerPulse = 13f + ((Mathf.Sin(Time.unscaledTime * 2.8f) * 0.5f + 0.5f) * 6f);
                    // These locators are gated only by the viewed region being "central". They do
                    // not pass through BelongsToViewedBattlefield or fog tests.
                    foreach (RtsCentralFieldCampMarkerV84 campMarker in UnityEngine.Object.FindObjectsByType<RtsCentralFieldCampMarkerV84>())
                    {
                        if (campMarker == null) continue;
                        Color campMinimapColor = string.Equals(campMarker.OwnerCode, "neutral", StringComparison.OrdinalIgnoreCase) ? new Color(0.18f, 0.95f, 1f, 1f) : FactionVisualRegistry.ColorFor(campMarker.OwnerCode);
                        // A neutral camp under capture blends toward the capturing side's colour,
                        // or toward white if the side is empty, by 0.35 + 0.65 × progress. At 50 %
                        // progress the blend factor is 0.675.
                        if (string.Equals(campMarker.OwnerCode, "neutral", StringComparison.OrdinalIgnoreCase) && campMarker.CaptureProgress01 > 0f)
                            campMinimapColor = Color.Lerp(campMinimapColor, string.IsNullOrEmpty(campMarker.CapturingSide) ? Color.white : FactionVisualRegistry.ColorFor(campMarker.CapturingSide), Mathf.Clamp01(0.35f + campMarker.CaptureProgress01 * 0.65f));
                        // Capture adds 4 + 8 × progress px to the pulse, so a half-captured camp
                        // swings between 21 and 27 px. An uncaptured camp adds nothing.
                        float markerSizeV84 = campMarker.CaptureProgress01 > 0f ? 4f + campMarker.CaptureProgress01 * 8f : 0f;
                        DrawCampLocator(r, campMarker.transform.position, campMinimapColor, campMarkerPulse + markerSizeV84, campMarker.CampIndex);
                    }
                }

                // Cổng chuyển vùng.
                foreach (WorldRegionPortal portal in UnityEngine.Object.FindObjectsByType<WorldRegionPortal>())
                {
                    // Portals are drawn with no battlefield or fog filter.
                    if (portal != null) DrawDot(r, portal.transform.position, new Color(1f, 0.74f, 0.12f), 11f);
                }

                // Đánh dấu các cổng đi ra từ map đang xem.
                RtsMultiMapPassageController mm = RtsMultiMapPassageController.Instance;
                // Mọi marker minimap chỉ hiện khi thuộc iso map đang nhìn.
                if (RtsMatchSetup.IsMultiMapMode && mm != null)
                {
                    // Gate markers pulse between 22 and 27 px. Incoming markers add 6 px on top of
                    // that.
                    float gatePulse = 22f + ((Mathf.Sin(Time.unscaledTime * 2.2f) * 0.5f + 0.5f) * 5f);
                foreach(RtsMultiMapPassageController.PassageState gate in mm.Passages)
                {
                    // Only enabled passages that start in the viewed region are marked. Here the
                    // region ids are compared with !=, which is case-sensitive, unlike the other
                    // region checks.
                    if (gate == null || !gate.Enabled || gate.FromRegion != mm.ViewedRegionId) continue;
                    Vector3 markerPosition = mm.GetPresentationGate(gate);
                    DrawPassageMarker(r, markerPosition, gatePulse);
                }
                // Người chơi đứng ở cổng xuất phát vẫn phải nhìn thấy cổng NHẬN và
                // đội quân đang chuyển ngay trên bản đồ; trước đây chỉ trạm xuất phát được vẽ.
                foreach (RtsMultiMapPassageController.TransferSnapshot transfer in mm.GetPlayerTransfers())
                {
                    if (transfer == null || string.IsNullOrEmpty(transfer.PassageId)) continue;
                    // Each transfer refers to its passage by id. Transfers whose passage is
                    // missing, disabled or not heading into the viewed region are skipped.
                    RtsMultiMapPassageController.PassageState sourceRoute = mm.Passages.FirstOrDefault(p => p != null && p.Id == transfer.PassageId);
                    if (sourceRoute == null || !sourceRoute.Enabled || sourceRoute.ToRegion != mm.ViewedRegionId) continue;
                    // The arrival point is shown at the gate of the reverse route, from the
                    // destination back to the source. If no enabled reverse route exists, that
                    // transfer gets no marker.
                    RtsMultiMapPassageController.PassageState returnRoute = mm.Passages.FirstOrDefault(p => p != null && p.Enabled && p.FromRegion == sourceRoute.ToRegion && p.ToRegion == sourceRoute.FromRegion);
                    if (returnRoute != null) DrawIncomingPassageMarkerV35(r, mm.GetPresentationGate(returnRoute), gatePulse + 6f);
                }
                }
                // Nhà chính và công trình.
                if (showBuildings)
                {
                    foreach (RtsBuilding b in UnityEngine.Object.FindObjectsByType<RtsBuilding>())
                    {
                        if (!BelongsToViewedBattlefield(b.gameObject))
                        {
                            continue;
                        }
                        // Enemy buildings need to be currently visible, which is stricter than the
                        // explored test used for objectives. Player buildings are always drawn.
                        if (b.Team == RtsTeam.Enemy && fog != null && !fog.IsVisible(b.transform.position))
                        {
                            continue;
                        }

                        MinimapObjectIconStyleDataRecord buildingStyle = ThreeKingdomsGameData.GetMinimapObjectIconStyle("building");
                        Color c = b.Team == RtsTeam.Player
                            ? GameplayVisualDataRuntime.ParseHex(buildingStyle != null ? buildingStyle.player_hex : null, Color.cyan)
                            : GameplayVisualDataRuntime.ParseHex(buildingStyle != null ? buildingStyle.enemy_hex : null, Color.red);
                        // A style record sets one size for all buildings. Without it, Stronghold
                        // and Wonder use 10 and others 7. A Stronghold is then raised to at least
                        // 12 in either case.
                        float size = buildingStyle != null ? buildingStyle.dot_size : (b.Type == RtsBuildingType.Stronghold || b.Type == RtsBuildingType.Wonder ? 10f : 7f);
                        if (b.Type == RtsBuildingType.Stronghold)
                        {
                            size = Mathf.Max(12f, size);
                        }

                        DrawDot(r, b.transform.position, c, size);
                    }
                }

                // Đơn vị quân sự. Máy chỉ hiện kẻ địch đang trong tầm thấy.
                if (showUnits)
                {
                    // Units are drawn last among the markers, so they sit above buildings and
                    // objectives.
                    foreach (RtsUnit u in UnityEngine.Object.FindObjectsByType<RtsUnit>())
                    {
                        if (!BelongsToViewedBattlefield(u.gameObject) || !u.IsAlive)
                        {
                            continue;
                        }
                        if (u.Team == RtsTeam.Enemy && fog != null && !fog.IsVisible(u.transform.position))
                        {
                            continue;
                        }

                        MinimapObjectIconStyleDataRecord unitStyle = ThreeKingdomsGameData.GetMinimapObjectIconStyle("unit");
                        Color c = u.Team == RtsTeam.Player
                            ? GameplayVisualDataRuntime.ParseHex(unitStyle != null ? unitStyle.player_hex : null, new Color(0.2f, 0.65f, 1f))
                            : GameplayVisualDataRuntime.ParseHex(unitStyle != null ? unitStyle.enemy_hex : null, new Color(1f, 0.2f, 0.12f));
                        float size = unitStyle != null ? unitStyle.dot_size : 4f;
                        if (u.IsSelected)
                        {
                            c = new Color(0.12f, 1f, 0.95f, 1f);
                            // With the default size 4, a selected unit grows to max(7, 6.8) = 7.
                            size = Mathf.Max(7f, size * 1.7f);
                        }

                        // Kẻ thù nổi bật hơn trên radar chiến thuật giống như một CV phát hiện mục tiêu.
                        if (u.Team == RtsTeam.Enemy)
                        {
                            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 3.2f);
                            c = new Color(1f, 0.08f, 0.04f, pulse);
                            size = Mathf.Max(5.5f, size);
                        }

                        DrawDot(r, u.transform.position, c, size);
                    }
                }

                // Tầm nhìn camera thường được vẽ trên toàn minimap giúp người chơi
                // đối sánh vị trí quân với màn hình 3D bằng khung vàng giống bản đồ chiến thuật.
                DrawCameraViewport(r);

                // Hiển thị cố định tên thành/map đang xem ngay dưới minimap.
                RtsMultiMapPassageController mmNameV41 = RtsMultiMapPassageController.Instance;
                if (RtsMatchSetup.IsMultiMapMode && mmNameV41 != null)
                {
                    // The display name comes from the region list, matched case-insensitively. If
                    // no region matches, the raw id is shown.
                    RtsMultiMapPassageController.RegionState viewedMapState = mmNameV41.Regions.FirstOrDefault(region => region != null && string.Equals(region.Id, mmNameV41.ViewedRegionId, StringComparison.OrdinalIgnoreCase));
                    string viewedTown = viewedMapState != null ? viewedMapState.DisplayName : mmNameV41.ViewedRegionId;
                    Rect townLabelRect = new Rect(r.x, r.yMax + 5f, r.width, 24f);
                    Color oldLabelBackground = GUI.backgroundColor;
                    GUI.backgroundColor = new Color(0.055f, 0.038f, 0.022f, 0.96f);
                    GUI.Box(townLabelRect, GUIContent.none);
                    GUI.backgroundColor = oldLabelBackground;
                    // A fresh style is built from labelStyle on each repaint, so the centring and
                    // font changes do not leak into the shared style.
                    GUIStyle townStyle = new GUIStyle(labelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 11, fontStyle = FontStyle.Bold };
                    townStyle.normal.textColor = new Color(1f, 0.82f, 0.32f);
                    GUI.Label(townLabelRect, "THÀNH / MAP: " + viewedTown, townStyle);
                }
                if (labelStyle == null) labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
                labelStyle.normal.textColor = Color.white;
                // Title precedence: the passage controller's viewed id in multi-map mode, then the
                // V28 active region id, then the world region name, then the plain "MINIMAP".
                string label = RtsMultiMapPassageController.Instance != null && RtsMatchSetup.IsMultiMapMode ? "MAP • " + RtsMultiMapPassageController.Instance.ViewedRegionId : RtsTrueMultiMapV28.Instance != null ? "MAP • " + RtsTrueMultiMapV28.Instance.ActiveRegionId : WorldRegionController.Instance != null ? WorldRegionController.Instance.CurrentRegionName : "MINIMAP";
                string fogText = fog != null ? $" • KP {fog.ExploredPercent():0}%" : string.Empty;
                GUI.Label(new Rect(r.x + 6f, r.y + 4f, 200f, 22f), label + fogText, labelStyle);

                // HUD tối giản chỉ hiển thị số trại đang sở hữu,
                // thời gian thu tức thời và tiến độ khi có TRANH CHẤP.
                if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null && string.Equals(RtsMultiMapPassageController.Instance.ViewedRegionId, "central", StringComparison.OrdinalIgnoreCase))
                {
                    RtsCentralFieldCampControllerV75 campHud = RtsCentralFieldCampControllerV75.Instance;
                    if (campHud != null)
                    {
                        float age = campHud.PlayerNextPayoutSeconds;
                        // A negative value hides the payout part. Seconds round up to whole
                        // minutes, so 61 s shows 2 and 60 s shows 1.
                        string next = age >= 0f ? $" • THU {Mathf.CeilToInt(age / 60f)}p" : string.Empty;
                        GUI.Label(new Rect(r.x + 6f, r.y + 24f, 220f, 22f),
                            $"TRẠI {campHud.PlayerOwnedCampCount}/8{next}",
                            labelStyle);

                        // Picks the camp with the highest capture progress above 0. With no camp
                        // under capture, no progress line is drawn.
                        RtsCentralFieldCampMarkerV84 chasing = FindObjectsByType<RtsCentralFieldCampMarkerV84>()
                            .Where(x => x != null && x.CaptureProgress01 > 0f)
                            .OrderByDescending(x => x.CaptureProgress01)
                            .FirstOrDefault();
                        if (chasing != null)
                        {
                            string rival = string.IsNullOrEmpty(chasing.CapturingSide) ? "TRANH CHẤP" : FactionVisualRegistry.ShortName(chasing.CapturingSide);
                            GUI.Label(new Rect(r.x + 6f, r.y + 44f, 250f, 22f),
                                $"CHIẾM TRẠI {chasing.CampIndex}: {(chasing.CaptureProgress01 * 100f):0}% • {rival}",
                                labelStyle);
                        }
                    }
                }

                // Shows the on/off state of the three layer hotkeys along the bottom edge.
                if (showResourceLegend)
                {
                    GUI.Label(new Rect(r.x + 6f, r.yMax - 22f, 200f, 18f), "Shift+F4 Quân:" + (showUnits ? "ON" : "OFF") + "  F5 Nhà:" + (showBuildings ? "ON" : "OFF") + "  F6 TN:" + (showResources ? "ON" : "OFF"), labelStyle);
                }
                if (minimapUiScale >= 2f && RtsMatchSetup.IsMultiMapMode)
                {
                    // The label shows full width and height as twice the half extents. Half
                    // extents of 120 × 90 read as "240 x 180".
                    GetViewedBattlefieldBoundsV111(out _, out Vector2 forensicsHalf);
                    GUI.Label(new Rect(r.x + 6f, r.y + 22f, r.width - 12f, 18f), $"{ViewedRegionIdV111()} • FULL {forensicsHalf.x * 2f:0} x {forensicsHalf.y * 2f:0}", labelStyle);
                }
            }

            // Click minimap chuyển camera tới vị trí tương ứng. Không dùng DragPan
            // để tránh nhầm lẫn sự kiện đặt trụ/neo với thao tác điều hướng.
            Event cameraEvent = Event.current;
            // This check runs for every event type, outside the Repaint block. Clicks on the
            // buttons above are not caught here, since they lie outside r.
            if (cameraEvent.type == EventType.MouseDown && cameraEvent.button == 0 && r.Contains(cameraEvent.mousePosition))
            {
                float nx = Mathf.InverseLerp(r.x, r.xMax, cameraEvent.mousePosition.x);
                // GUI y grows downward while the map's north is at the top, so the vertical
                // fraction is inverted. A click at the centre of r gives 0.5, 0.5, which maps to
                // the centre of the viewed bounds.
                float nz = 1f - Mathf.InverseLerp(r.y, r.yMax, cameraEvent.mousePosition.y);
                // Click minimap in map phải navigate trong viewedRegionId.
                Vector3 maproadCameraTargetV106 = NormalizedToViewedWorldV106(nx, nz);
                cameraController?.FocusAt(maproadCameraTargetV106);
                // Consumes the click so other IMGUI code drawn later in this frame does not also
                // treat it as its own.
                cameraEvent.Use();
            }
        }

        /// <summary>
        /// The square is anchored 18 px from the right edge and 88 px from the top. Its side is
        /// capped by the screen width minus 36 and the height minus 150. At scale 4 on a 1280x720
        /// screen, 840 is capped to 570.
        /// </summary>
        private static Rect GetGuiRect()
        {
            float mapUiScale = instance != null ? instance.minimapUiScale : 1f;
            float guiMapSize = Mathf.Min(MapSize * mapUiScale, Mathf.Min(Screen.width - 36f, Screen.height - 150f));
            return new Rect(Screen.width - guiMapSize - 18f, 88f, guiMapSize, guiMapSize);
        }

        // API đọc vùng minimap GUI để layout chung không che tile;
        // tọa độ giống hệt phép hit-test trong OnGUI.
        public static Rect GetGuiRectForHudV131() => GetGuiRect();

        public static bool IsScreenPointInside(Vector2 screenPoint)
        {
            // Nothing is drawn while the settings panel hides the map or the UI gate hides it, so
            // nothing is over the map then.
            if ((RtsQPanelSettingsV1.Instance != null && RtsQPanelSettingsV1.Instance.MinimapHidden) || !RtsGameplayUiGate.Visible) return false;
            Rect minimapRect = GetGuiRect();
            // When the map is open, the reserved area adds the 30 px button strip above it. When
            // it is closed, only the reopen button is reserved.
            Rect reservedRect = instance != null && instance.minimapVisible
                ? new Rect(minimapRect.x, minimapRect.y - 30f, minimapRect.width, minimapRect.height + 30f)
                : new Rect(minimapRect.xMax - 30f, minimapRect.y - 30f, 30f, 26f);
            // Converts from GUI space, with the origin at the top-left, to screen space, with the
            // origin at the bottom-left. On a 1080 px tall screen, a reserved rect from y 58 to
            // 298 becomes screen y 782 to 1022.
            Rect unityScreenRect = new Rect(reservedRect.x, Screen.height - reservedRect.yMax, reservedRect.width, reservedRect.height);
            return unityScreenRect.Contains(screenPoint);
        }

        // Sông/thủy trạch bị cây phủ hoặc xám do fog có thể làm người chơi
        // nghĩ map thiếu nước; minimap phải dùng màu nước để nhận diện lãnh thổ.
        private void DrawWaterRegionsV155(Rect mapRect)
        {
            int drawnWaterRects = 0, navOnlyRects = 0;
            Color oldColor = GUI.color;
            foreach (RtsWaterSurfaceV135 water in UnityEngine.Object.FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null || !BelongsToViewedBattlefield(water.gameObject) || !water.TryGetWorldRect(out Vector2 center, out Vector2 half, out _)) continue;
                if (water.NavigationOnly) { navOnlyRects++; continue; }
                Renderer renderer = water.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || (renderer.sharedMaterial != null && renderer.sharedMaterial.color.a <= 0.05f)) continue;
                Vector2 a = WorldToViewedNormalizedV106(new Vector3(center.x - half.x, 0f, center.y - half.y));
                Vector2 b = WorldToViewedNormalizedV106(new Vector3(center.x + half.x, 0f, center.y + half.y));
                // Corners are clamped to 0 to 1, so water reaching past the bounds is cut at the
                // map edge. Min and max make the result independent of corner order.
                float x0 = mapRect.x + Mathf.Clamp01(Mathf.Min(a.x, b.x)) * mapRect.width;
                float x1 = mapRect.x + Mathf.Clamp01(Mathf.Max(a.x, b.x)) * mapRect.width;
                float y0 = Mathf.Clamp01(Mathf.Min(a.y, b.y));
                float y1 = Mathf.Clamp01(Mathf.Max(a.y, b.y));
                // Flips the map's y to GUI y. With default bounds, water centred at (10, 20) with
                // half size 5 spans normalized y 0.59375 to 0.65625, which is 72.2 to 85.3 px down
                // a 210 px map.
                float gy0 = mapRect.y + (1f - y1) * mapRect.height;
                float gy1 = mapRect.y + (1f - y0) * mapRect.height;
                // Rects under 1 px on either side are dropped. This includes water lying entirely
                // outside the bounds, which clamps to zero width.
                if (x1 - x0 < 1f || gy1 - gy0 < 1f) continue;
                GUI.color = new Color(0.06f, 0.48f, 0.78f, 0.88f);
                GUI.DrawTexture(new Rect(x0, gy0, x1 - x0, gy1 - gy0), Texture2D.whiteTexture);
                drawnWaterRects++;
            }
            GUI.color = oldColor;
            if (Event.current.type == EventType.Repaint)
            {
                string region = ViewedRegionIdV111();
                if (!string.Equals(lastWaterAuditRegionV155, region, StringComparison.OrdinalIgnoreCase))
                {
                    lastWaterAuditRegionV155 = region;
                    Debug.Log($"[Minimap V155 WATER] region={region} • visibleRects={drawnWaterRects} • navOnly={navOnlyRects} • waterRecognition=ON");
                }
            }
        }

        /// <summary>
        /// Samples the fog at the world point under each cell centre of a resolution × resolution
        /// grid laid over the viewed bounds. Visible cells stay clear, explored cells get a light
        /// shade and unexplored cells a darker one. A resolution of 0 draws nothing.
        /// </summary>
        private static void DrawFogOverlay(Rect mapRect, FogOfWarController fog)
        {
            if (fog == null)
            {
                return;
            }

            int resolution = fog.GridResolution;
            float cellWidth = mapRect.width / resolution;
            float cellHeight = mapRect.height / resolution;
            for (int z = 0; z < resolution; z++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    // Cell centres fall at (x + 0.5) / resolution. With 64 cells, cell 0 samples
                    // at about 0.0078, next to the bottom-left corner.
                    float nx = (x + 0.5f) / resolution;
                    float nz = (z + 0.5f) / resolution;
            Vector3 overlayWorld = NormalizedToViewedWorldV106(nx, nz);
                    if (fog.IsVisible(overlayWorld))
                    {
                        continue;
                    }

                    // Nền tối mức khám phá; vùng chưa biết sẫm hơn.
                    // Marker tài nguyên được vẽ sau overlay nên vẫn nổi trên vùng tối.
                    Vector2 worldPoint = new Vector2(nx, nz);
                    GUI.color = fog.IsExplored(overlayWorld) ? new Color(0f, 0f, 0f, 0.14f) : new Color(0f, 0f, 0f, 0.30f);
                    float y = mapRect.y + (1f - worldPoint.y) * mapRect.height - cellHeight * 0.5f;
                    float drawX = mapRect.x + worldPoint.x * mapRect.width - cellWidth * 0.5f;
                    // Each quad is 0.5 px larger than a cell so neighbouring cells overlap and
                    // leave no seams.
                    GUI.DrawTexture(new Rect(drawX, y, cellWidth + 0.5f, cellHeight + 0.5f), Texture2D.whiteTexture);
                }
            }

            // Resets the tint to white rather than to the caller's colour.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Clears the pointer flag so other input code does not keep a stale true. The static
        /// instance is cleared only if it is this one, so destroying a second copy leaves the
        /// registered one in place.
        /// </summary>
        private void OnDestroy()
        {
            PointerOverMap = false;
            if (instance == this)
            {
                instance = null;
            }
        }

        // ============================================================
        // TẤT CẢ MARKER TRÊN MINIMAP PHẢI DÙNG CÙNG HÀM TỌA ĐỘ.
        // Mặc định dùng [-80..80] khi chưa xác định được vùng đang xem.
        // ============================================================
        private static string ViewedRegionIdV111() => RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null ? RtsMultiMapPassageController.Instance.ViewedRegionId : string.Empty;

        /// <summary>
        /// Precedence: the region projection for a non-empty viewed id, then the square area of the
        /// V28 controller, then the default square around the origin.
        /// </summary>
        private static void GetViewedBattlefieldBoundsV111(out Vector3 center, out Vector2 halfExtents)
        {
            // Mặc định là vùng quanh gốc tọa độ.
            center = Vector3.zero;
            halfExtents = new Vector2(WorldHalfSize, WorldHalfSize);

            string viewed = ViewedRegionIdV111();
            if (!string.IsNullOrEmpty(viewed) && RtsBattlefieldProjectionV111.TryResolve(viewed, out center, out halfExtents))
            {
                return;
            }

            // Một iso-map vẫn dùng V28 hình vuông như cũ.
            if (RtsTrueMultiMapV28.Instance != null)
            {
                center = RtsTrueMultiMapV28.Instance.ActiveCenter;
                float half = RtsTrueMultiMapV28.Instance.HalfSize;
                halfExtents = new Vector2(half, half);
            }
        }

        /// <summary>
        /// Maps world x and z, ignoring height, to 0 to 1 across the viewed bounds. Unity's
        /// InverseLerp clamps, so positions beyond the bounds land on the border. With default
        /// bounds, x = 40 gives 0.75 and x = 100 gives 1.
        /// </summary>
        private static Vector2 WorldToViewedNormalizedV106(Vector3 worldPosition)
        {
            GetViewedBattlefieldBoundsV111(out Vector3 c, out Vector2 h);
            return new Vector2(Mathf.InverseLerp(c.x - h.x, c.x + h.x, worldPosition.x), Mathf.InverseLerp(c.z - h.y, c.z + h.y, worldPosition.z));
        }

        /// <summary>
        /// The inverse of the mapping above, used for clicks and fog sampling. Inputs are clamped,
        /// and the height is taken from the bounds centre.
        /// </summary>
        private static Vector3 NormalizedToViewedWorldV106(float nx, float nz)
        {
            GetViewedBattlefieldBoundsV111(out Vector3 c, out Vector2 h);
            return new Vector3(
                Mathf.Lerp(c.x - h.x, c.x + h.x, Mathf.Clamp01(nx)),
                c.y,
                Mathf.Lerp(c.z - h.y, c.z + h.y, Mathf.Clamp01(nz)));
        }

        /// <summary>
        /// Draws a dark square 1.24 × size behind the icon for contrast, then the shape in the
        /// resource colour. Shape names are compared case-insensitively, and a null or unknown
        /// shape falls back to a plain square.
        /// </summary>
        private static void DrawResourceIcon(Rect mapRect, Vector3 worldPosition, Color color, float size, string shape)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            float clampedX = Mathf.Clamp01(normalized.x);
            float clampedY = Mathf.Clamp01(normalized.y);
            float guiX = mapRect.x + clampedX * mapRect.width;
            float guiY = mapRect.y + (1f - clampedY) * mapRect.height;

            GUI.color = new Color(0f, 0f, 0f, 0.88f);
            GUI.DrawTexture(new Rect(guiX - size * 0.62f, guiY - size * 0.62f, size * 1.24f, size * 1.24f), Texture2D.whiteTexture);
            GUI.color = color;
            // Cùng bộ shape schema với HUD 3D: lumber = lá, ore = kim cương,
            // gold = tròn.
            if (string.Equals(shape, "diamond", StringComparison.OrdinalIgnoreCase) || string.Equals(shape, "ore", StringComparison.OrdinalIgnoreCase))
            {
                // The diamond is a square rotated 45° about the icon centre. The opposite rotation
                // right after restores the GUI matrix for later drawing.
                GUIUtility.RotateAroundPivot(45f, new Vector2(guiX, guiY));
                GUI.DrawTexture(new Rect(guiX - size * 0.5f, guiY - size * 0.5f, size, size), Texture2D.whiteTexture);
                GUIUtility.RotateAroundPivot(-45f, new Vector2(guiX, guiY));
            }
            else if (string.Equals(shape, "tree", StringComparison.OrdinalIgnoreCase) || string.Equals(shape, "leaf", StringComparison.OrdinalIgnoreCase))
            {
                // Thin bars, 0.36 of size wide, form a slim plus. The circle branch below uses
                // thicker 0.5 bars, so the two read differently.
                GUI.DrawTexture(new Rect(guiX - size * 0.18f, guiY - size * 0.5f, size * 0.36f, size), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(guiX - size * 0.5f, guiY - size * 0.18f, size, size * 0.36f), Texture2D.whiteTexture);
            }
            else if (string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase))
            {
                // Không có texture tròn trong Phase 1; cross vẫn rõ và không giống icon khác.
                GUI.DrawTexture(new Rect(guiX - size * 0.5f, guiY - size * 0.25f, size, size * 0.50f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(guiX - size * 0.25f, guiY - size * 0.5f, size * 0.50f, size), Texture2D.whiteTexture);
            }
            else
            {
                GUI.DrawTexture(new Rect(guiX - size * 0.5f, guiY - size * 0.5f, size, size), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        // Marker cổng nhận của người chơi, nơi quân đang chuyển sẽ xuất hiện.
        private static void DrawIncomingPassageMarkerV35(Rect mapRect, Vector3 worldPosition, float size)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            float px = mapRect.x + Mathf.Clamp01(normalized.x) * mapRect.width;
            float py = mapRect.y + (1f - Mathf.Clamp01(normalized.y)) * mapRect.height;
            GUI.color = new Color(0.16f, 1f, 0.88f, 0.98f);
            GUI.DrawTexture(new Rect(px - size * 0.5f, py - 3f, size, 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(px - 3f, py - size * 0.5f, 6f, size), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(px - size * 0.7f, py - size * 0.9f, size * 1.4f, 18f), "QUÂN ĐANG ĐẾN", GUI.skin.label);
        }

        /// <summary>
        /// A gold plus with 6 px thick arms of length size, framed by a box 1.3 × size.
        /// </summary>
        private static void DrawPassageMarker(Rect mapRect, Vector3 worldPosition, float size)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            float px = mapRect.x + Mathf.Clamp01(normalized.x) * mapRect.width;
            float py = mapRect.y + (1f - Mathf.Clamp01(normalized.y)) * mapRect.height;
            GUI.color = new Color(1f, 0.72f, 0.08f, 0.98f);
            GUI.DrawTexture(new Rect(px - size * 0.5f, py - 3f, size, 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(px - 3f, py - size * 0.5f, 6f, size), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(new Rect(px - size * 0.65f, py - size * 0.65f, size * 1.3f, size * 1.3f), GUIContent.none);
        }

        /// <summary>
        /// Projects the four viewport corners onto the world plane y = 0 and draws short corner
        /// ticks there. The camera comes from the controller, or Camera.main if that is missing. If
        /// any corner ray misses the plane, for example when it points at or above the horizon, no
        /// frame is drawn.
        /// </summary>
        private void DrawCameraViewport(Rect mapRect)
        {
            Camera cam = cameraController != null ? cameraController.GetComponent<Camera>() : null;
            if (cam == null)
            {
                cam = Camera.main;
            }
            if (cam == null)
            {
                return;
            }

            Plane groundPlane = new Plane(Vector3.up, Vector3.zero);
            Vector2[] guiCorners = new Vector2[4];
            Vector3[] viewportCorners = new[]
            {
                new Vector3(0f, 0f, 0f),
                new Vector3(1f, 0f, 0f),
                new Vector3(1f, 1f, 0f),
                new Vector3(0f, 1f, 0f)
            };

            for (int i = 0; i < 4; i++)
            {
                Ray ray = cam.ViewportPointToRay(viewportCorners[i]);
                if (!groundPlane.Raycast(ray, out float distance))
                {
                    return;
                }
                Vector3 world = ray.GetPoint(distance);
                // WorldToMapPoint clamps through InverseLerp, so corners outside the bounds are
                // pinned to the map border.
                guiCorners[i] = WorldToMapPoint(mapRect, world);
            }

            Color old = GUI.color;
            GUI.color = new Color(0.95f, 0.72f, 0.20f, 0.96f);
            // Vẽ các góc của khung tầm nhìn. IMGUI không có hàm vẽ đường mặc định nên dùng quad mảnh.
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = guiCorners[i];
                // (i + 3) % 4 is the previous corner. Each corner gets two 8 px ticks, one toward
                // each neighbouring corner, instead of full edges.
                Vector2 b = guiCorners[(i + 3) % 4];
                Vector2 c = guiCorners[(i + 1) % 4];
                // Mỗi góc có hai mút gạch, tạo cảm giác khung camera chiến thuật,
                // không bị rối khi góc phối cảnh bóp méo thành tứ giác lồi/lõm.
                Vector2 shortB = (b - a).normalized * 8f;
                Vector2 shortC = (c - a).normalized * 8f;
                DrawGuiLine(a, a + shortB, 2f);
                DrawGuiLine(a, a + shortC, 2f);
            }

            Ray centerRay = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The centre cross is drawn on its own test, so it can appear even when a corner has
            // already ended the method early. It cannot, though, because a failed corner returns
            // first.
            if (groundPlane.Raycast(centerRay, out float centerDistance))
            {
                Vector2 center = WorldToMapPoint(mapRect, centerRay.GetPoint(centerDistance));
                GUI.DrawTexture(new Rect(center.x - 4f, center.y - 1f, 8f, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(center.x - 1f, center.y - 4f, 2f, 8f), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }

        /// <summary>
        /// Same projection as DrawDot without the extra clamp. InverseLerp already limits the
        /// result to the map.
        /// </summary>
        private static Vector2 WorldToMapPoint(Rect mapRect, Vector3 worldPosition)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            return new Vector2(mapRect.x + normalized.x * mapRect.width, mapRect.y + (1f - normalized.y) * mapRect.height);
        }

        /// <summary>
        /// Draws a horizontal quad centred on the segment's midpoint, rotated by the segment's
        /// angle about that point. Segments under 0.1 px are skipped, since their direction is
        /// undefined. The saved matrix is restored exactly afterwards.
        /// </summary>
        private static void DrawGuiLine(Vector2 a, Vector2 b, float thickness)
        {
            Vector2 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.1f) return;
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            Vector2 pivot = (a + b) * 0.5f;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, pivot);
            GUI.DrawTexture(new Rect(pivot.x - length * 0.5f, pivot.y - thickness * 0.5f, length, thickness), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Layers a translucent halo 1.44 × size, a solid core 0.6 × size and a box outline at 1 ×
        /// size, then prints the camp index at the upper right.
        /// </summary>
        private static void DrawCampLocator(Rect mapRect, Vector3 worldPosition, Color color, float size, int index)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            float px = mapRect.x + Mathf.Clamp01(normalized.x) * mapRect.width;
            float py = mapRect.y + (1f - Mathf.Clamp01(normalized.y)) * mapRect.height;
            GUI.color = new Color(color.r, color.g, color.b, 0.22f);
            GUI.DrawTexture(new Rect(px - size * 0.72f, py - size * 0.72f, size * 1.44f, size * 1.44f), Texture2D.whiteTexture);
            GUI.color = color;
            GUI.DrawTexture(new Rect(px - size * 0.30f, py - size * 0.30f, size * 0.60f, size * 0.60f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(new Rect(px - size * 0.5f, py - size * 0.5f, size, size), GUIContent.none);
            GUI.Label(new Rect(px + size * 0.38f, py - size * 0.62f, 26f, 20f), index.ToString());
        }

        /// <summary>
        /// Draws a square centred on the projected point. Clamping keeps objects outside the bounds
        /// visible on the map edge.
        /// </summary>
        private static void DrawDot(Rect mapRect, Vector3 worldPosition, Color color, float dotSize)
        {
            Vector2 normalized = WorldToViewedNormalizedV106(worldPosition);
            float clampedX = Mathf.Clamp01(normalized.x);
            float clampedY = Mathf.Clamp01(normalized.y);
            float guiX = mapRect.x + clampedX * mapRect.width - dotSize * 0.5f;
            float guiY = mapRect.y + (1f - clampedY) * mapRect.height - dotSize * 0.5f;
            GUI.color = color;
            GUI.DrawTexture(new Rect(guiX, guiY, dotSize, dotSize), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}
