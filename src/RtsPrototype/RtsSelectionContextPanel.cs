/*
 * Draws the player's selection HUD with Unity IMGUI. It shows one floating card for the selected
 * units, building or boat, plus small popups for a clicked resource node, enemy unit or enemy
 * building. Update compares the selection controller's first live player unit, selected building
 * and selected count with cached copies, and on any change it reopens the matching card, resets
 * paging and picks the unit to inspect. OnGUI then chooses a card, sizes it from the screen, lets
 * its header drag it and hands a content rect to the drawing helpers. The public Show methods
 * store a target and a GUI-space position that the popup drawers read on every GUI pass.
 * Initialize must supply the selection controller before Update or OnGUI do anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsSelectionContextPanel : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it holds the most recently awakened panel. Other code reads it
        /// through IsGuiPointInside.
        /// </summary>
        public static RtsSelectionContextPanel Instance { get; private set; }


        /// <summary>
        /// Expects GUI coordinates, where y grows downward, not raw screen coordinates. Returns
        /// false when no panel exists, when the panel is hidden, or when nothing was drawn. A
        /// zero-width lastRect marks the last case, because every hide path resets it to an empty
        /// Rect.
        /// </summary>
        public static bool IsGuiPointInside(Vector2 guiPoint)
        {
            return Instance != null && Instance.visible && Instance.lastRect.width > 0f && Instance.lastRect.Contains(guiPoint);
        }
        /// <summary>
        /// Supplied by Initialize. ShowControlGroupRecallV30 falls back to a scene lookup when it
        /// is still null. Update and OnGUI do nothing until it is set.
        /// </summary>
        private RtsSelectionController selection;
        private RtsCameraController cameraController;
        private bool visible = true;
        /// <summary>
        /// The screen rect of whichever card OnGUI drew last, either the floating card or the
        /// circle. It is reset to an empty Rect whenever the card is hidden or closed, so hit tests
        /// against it fail right away.
        /// </summary>
        private Rect lastRect;
        /// <summary>
        /// Starts at -1 so the first Update always sees a change, even when the selection count is
        /// 0, and runs the refresh branch.
        /// </summary>
        private int lastCount = -1;
        private RtsUnit lastPrimaryUnit;
        private RtsBuilding lastBuilding;
        /// <summary>
        /// The resource node whose popup is open. It is cleared by the popup's close button, and
        /// the popup stops drawing once the node is depleted.
        /// </summary>
        private ResourceNode resourceInfoV130;
        /// <summary>
        /// Anchor point of the resource popup, in GUI coordinates with y flipped from screen space.
        /// </summary>
        private Vector2 resourceInfoGuiPosV130;
        /// <summary>
        /// The enemy unit and enemy building popup targets are mutually exclusive: each Show method
        /// clears the other target.
        /// </summary>
        private RtsUnit enemyUnitInfoV48;
        private RtsBuilding enemyBuildingInfoV49;
        /// <summary>
        /// Flipped click point for the enemy popups. The popup rects are placed 18 px down and
        /// right of it.
        /// </summary>
        private Vector2 enemyInfoGuiPosV48;
        private Vector2 enemyStatsScrollV48;
        private Vector2 enemyBuildingScrollV49;
        private bool draggingEnemyUnitV32;
        private bool draggingEnemyBuildingV32;
        private Vector2 enemyDragOffsetV32;
        /// <summary>
        /// The roster page index shared by the toolbar and grid helpers. Each helper clamps it to
        /// the current page count before use, and Update resets it to 0 when the selection count
        /// changes.
        /// </summary>
        private int selectedUnitPageV142;
        /// <summary>
        /// The clicked enemy and its nearby same-team units, nearest first and capped at 60.
        /// Emptied when a building popup opens or the unit popup closes.
        /// </summary>
        private List<RtsUnit> enemyGroupInfoV48 = new List<RtsUnit>();
        /// <summary>
        /// Default popup rects. Their positions are replaced on every Show call, and the draw
        /// methods force the width and height back to these sizes on every pass.
        /// </summary>
        private Rect enemyUnitRectV32 = new Rect(520f, 110f, 470f, 270f);
        private Rect enemyBuildingRectV32 = new Rect(540f, 125f, 480f, 272f);

        // V12: Draggable/removable floating panel and CK3-style circular troop command ring.
        private Rect floatingRectV12 = new Rect(26f, 118f, 1020f, 300f);
        /// <summary>
        /// Rect of the circular command panel. Its size is recomputed from the screen height on
        /// each draw, and only its position survives dragging.
        /// </summary>
        private Rect circleRectV12 = new Rect(28f, 112f, 420f, 420f);
        /// <summary>
        /// Drag state shared by the floating card and the circle panel. Both go through
        /// HandleFloatingDragV12, and OnGUI draws only one of them per pass.
        /// </summary>
        private bool draggingPanelV12;
        private Vector2 dragOffsetV12;
        /// <summary>
        /// Static and built lazily on first use, so every panel instance shares the one generated
        /// texture.
        /// </summary>
        private static Texture2D circlePanelTextureV12;
        /// <summary>
        /// Used only as a multiplier: for the unit card's screen-height fraction in OnGUI and for
        /// the ring radius relative to the circle width. Double clicks themselves come from
        /// Event.clickCount.
        /// </summary>
        private const float DoubleClickSeconds = 0.34f;
        /// <summary>
        /// Control group number from 1 to 5, set by ShowControlGroupRecallV30. Titles show a
        /// numbered team only while it is in that range.
        /// </summary>
        private int activeControlGroupV30;
        /// <summary>
        /// Card-level open flags. Update sets them back to true when the relevant selection
        /// changes, and the close buttons clear them.
        /// </summary>
        private bool unitPanelVisibleV18 = true;
        private bool buildingPanelVisibleV18 = true;
        /// <summary>
        /// These keys are only ever deleted, in Awake. Both card flags always start as true.
        /// </summary>
        private const string UnitPanelVisibleKeyV18 = "RTS.UI.CommandPanel.Unit.Visible.V18";
        private const string BuildingPanelVisibleKeyV18 = "RTS.UI.CommandPanel.Building.Visible.V18";
        /// <summary>
        /// The unit whose details are shown when the card is not in group mode. It is replaced by
        /// the primary unit whenever it dies or leaves the selection.
        /// </summary>
        private RtsUnit inspectedUnitV26;
        private const string UnitActionVisibleKeyV27 = "RTS.UI.CommandPanel.Unit.Actions.Visible.V27";
        private const string BuildingActionVisibleKeyV27 = "RTS.UI.CommandPanel.Building.Actions.Visible.V27";
        /// <summary>
        /// Collapse state for the action areas, loaded in Awake and saved on each toggle through
        /// SetUnitActionsVisibleV27 and SetBuildingActionsVisibleV27.
        /// </summary>
        private bool unitActionsVisibleV27 = true;
        private bool buildingActionsVisibleV27 = true;
        /// <summary>
        /// When true, Panel B shows totals and averages for the whole selection instead of the
        /// inspected unit. A click on a unit card clears it, and the group card sets it again.
        /// </summary>
        private bool groupModeV27 = true;
        private Vector2 unitInfoScrollV27;
        /// <summary>
        /// Scroll positions for the unit action grid, the stats tiles and the skill grid. Each is
        /// fed back into its own GUI.BeginScrollView on every pass.
        /// </summary>
        private Vector2 unitActionScrollV44;
        /// <summary>
        /// Skill page index, clamped by DrawSkillGridV45 to the number of 10-slot pages.
        /// </summary>
        private int skillPageV45;
        private Vector2 unitStatsScrollV46;
        private Vector2 unitSkillsScrollV46;
        /// <summary>
        /// Panel A (roster and actions) and Panel B (portrait, stats, skills). The toggle for each
        /// one lives inside the other, so only a visible panel can hide its partner. Both can never
        /// be hidden at once. These flags are not persisted.
        /// </summary>
        private bool showUnitPanelAV33 = true;
        private bool showUnitPanelBV33 = true;

        /// <summary>
        /// Created in EnsureStyles during the first OnGUI call, because GUI.skin can only be read
        /// inside OnGUI.
        /// </summary>
        private GUIStyle panelStyle;
        private GUIStyle titleStyle;
        private GUIStyle textStyle;
        private GUIStyle smallStyle;
        private GUIStyle buttonStyle;
        private GUIStyle compactButtonStyleV26;
        private GUIStyle compactBuildingButtonStyleV26;
        private GUIStyle centerStyle;
        private GUIStyle thumbnailStyle;
        private GUIStyle compactInfoStyleV32;

        /// <summary>
        /// Registers the singleton, forces both cards open, removes the old per-card visibility
        /// keys and loads the two action-collapse flags.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            unitPanelVisibleV18 = true;
            buildingPanelVisibleV18 = true;
            // Remove visibility flags from older builds; V18 always presents both command cards together.
            if (PlayerPrefs.HasKey(UnitPanelVisibleKeyV18)) PlayerPrefs.DeleteKey(UnitPanelVisibleKeyV18);
            if (PlayerPrefs.HasKey(BuildingPanelVisibleKeyV18)) PlayerPrefs.DeleteKey(BuildingPanelVisibleKeyV18);
            // A missing key reads as 1, so action areas start expanded. Only a stored 0 collapses
            // them.
            unitActionsVisibleV27 = PlayerPrefs.GetInt(UnitActionVisibleKeyV27, 1) != 0;
            buildingActionsVisibleV27 = PlayerPrefs.GetInt(BuildingActionVisibleKeyV27, 1) != 0;
        }

        /// <summary>
        /// The identity check stops a panel that is being destroyed from clearing an Instance that
        /// a newer panel already set in its own Awake.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Must run before the panel can draw. Update and OnGUI both bail out while the selection
        /// controller is null.
        /// </summary>
        public void Initialize(RtsSelectionController selectionController, RtsCameraController rtsCameraController)
        {
            selection = selectionController;
            cameraController = rtsCameraController;
        }

        /// <summary>
        /// Numbers outside 1 to 5 are ignored with no state change. Valid groups open the card in
        /// group mode on the first roster page.
        /// </summary>
        public void ShowControlGroupRecallV30(int group)
        {
            if (group < 1 || group > 5) return;
            if (selection == null) selection = FindAnyObjectByType<RtsSelectionController>();
            activeControlGroupV30 = group;
            visible = true;
            unitPanelVisibleV18 = true;
            buildingPanelVisibleV18 = true;
            // Control groups are inspected as a team first; the mini-card remains available for cycling members.
            groupModeV27 = true;
            selectedUnitPageV142 = 0;
            if (selection != null)
            {
                // Inspects the first live player unit of the recalled group. When the group has
                // none, the previous inspected unit stays until Update replaces it.
                RtsUnit first = selection.SelectedUnits.FirstOrDefault(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
                if (first != null) inspectedUnitV26 = first;
                // Clearing the cached primary and building and setting the count to -1 makes the
                // next Update take its change branch. That branch recomputes visibility and the
                // inspected unit for the new selection.
                lastPrimaryUnit = null;
                lastBuilding = null;
                lastCount = -1;
            }
            // Re-clamped here because the screen size may have changed since the card was last
            // drawn.
            floatingRectV12 = ClampToScreenV12(floatingRectV12);
        }

        /// <summary>
        /// Null or depleted nodes are ignored and leave any existing popup in place.
        /// </summary>
        public void ShowResourceInfoV130(ResourceNode node, Vector2 screenPoint)
        {
            if (node == null || node.IsDepleted) return;
            resourceInfoV130 = node;
            // Screen space has y pointing up and GUI space has y pointing down. On a 1080-high
            // screen, screen point (300, 200) becomes GUI point (300, 880).
            resourceInfoGuiPosV130 = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
        }

        /// <summary>
        /// Ignores null units, dead units and player units. Any open enemy building popup is
        /// closed.
        /// </summary>
        public void ShowEnemyUnitInfoV48(RtsUnit unit, Vector2 screenPoint)
        {
            if (unit == null || !unit.IsAlive || unit.Team == RtsTeam.Player) return;
            enemyUnitInfoV48 = unit;
            enemyBuildingInfoV49 = null;
            enemyInfoGuiPosV48 = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            // The popup is placed 18 px down and right of the click, then clamped. Near the right
            // edge of a 1920-wide screen, x is held at 1920 - 470 - 4 = 1446.
            enemyUnitRectV32.position = ClampPopupPositionV32(enemyInfoGuiPosV48 + new Vector2(18f, 18f), enemyUnitRectV32.size);
            const float groupRadius = 18f;
            // Scans every RtsUnit in the scene once per call. The radius test uses squared
            // distance against 18 * 18 = 324, so no square root is taken. The clicked unit is at
            // distance 0, so it sorts first.
            enemyGroupInfoV48 = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(u => u != null && u.IsAlive && u.Team == unit.Team && u.Team != RtsTeam.Player && (u.transform.position - unit.transform.position).sqrMagnitude <= groupRadius * groupRadius)
                .OrderBy(u => (u.transform.position - unit.transform.position).sqrMagnitude)
                .Take(60)
                .ToList();
        }

        /// <summary>
        /// Same filtering as the unit version. It clears the unit target and its group so only the
        /// building popup draws.
        /// </summary>
        public void ShowEnemyBuildingInfoV49(RtsBuilding building, Vector2 screenPoint)
        {
            if (building == null || !building.IsAlive || building.Team == RtsTeam.Player) return;
            enemyBuildingInfoV49 = building;
            enemyUnitInfoV48 = null;
            enemyGroupInfoV48.Clear();
            enemyInfoGuiPosV48 = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            enemyBuildingRectV32.position = ClampPopupPositionV32(enemyInfoGuiPosV48 + new Vector2(18f, 18f), enemyBuildingRectV32.size);
        }

        /// <summary>
        /// Runs only after Initialize. The primary unit is the first live player unit in the
        /// selection, so enemy or dead entries never drive the card.
        /// </summary>
        private void Update()
        {
            if (selection == null) return;
            RtsUnit primary = selection.SelectedUnits.FirstOrDefault(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
            RtsBuilding selectedBuilding = selection.SelectedBuilding;
            int currentCount = selection.SelectedCount;

            // Refresh work only runs when the primary unit, the building or the count differs from
            // the cached values from the last change.
            if (primary != lastPrimaryUnit || selectedBuilding != lastBuilding || currentCount != lastCount)
            {
                // A boat selection is handled after this block, so it can force the card visible
                // even when this line sets it false.
                visible = primary != null || selectedBuilding != null;
                // Also counts as a unit change when only units are selected and the count changes.
                // Growing a selection from 1 to 2 keeps the same primary but reopens a closed unit
                // card. With a building selected, count changes alone do not reopen it.
                bool unitSelectionChanged =
                    primary != lastPrimaryUnit ||
                    (primary != null && selectedBuilding == null && currentCount != lastCount);
                // Only a different, non-null building reopens the building card. Deselecting a
                // building never reopens anything.
                bool buildingSelectionChanged = selectedBuilding != lastBuilding && selectedBuilding != null;

                // Reopen only the panel whose relevant selection actually changed.
                if (unitSelectionChanged) unitPanelVisibleV18 = true;
                if (buildingSelectionChanged) buildingPanelVisibleV18 = true;
                lastPrimaryUnit = primary;
                lastBuilding = selectedBuilding;
                // A new selection size starts the roster on its first page.
                if (currentCount != lastCount) selectedUnitPageV142 = 0;
                // Keeps the user's inspected unit while it is alive and still selected. Otherwise
                // it falls back to the primary, which can be null.
                if (inspectedUnitV26 == null || !inspectedUnitV26.IsAlive || !selection.SelectedUnits.Contains(inspectedUnitV26)) inspectedUnitV26 = primary;
                lastCount = currentCount;
            }

            // The selected boat is checked on every frame, not only on changes, so a boat alone
            // keeps the card visible.
            RtsBoatV135 selectedBoatV157 = RtsNavalCommandV135.SelectedBoat;
            if (selectedBoatV157 != null) visible = true;
            // With nothing selected, the card hides and lastRect is emptied, so IsGuiPointInside
            // returns false.
            if (primary == null && selectedBuilding == null && selectedBoatV157 == null)
            {
                visible = false;
                lastRect = new Rect();
            }
        }

        private void OnGUI()
        {
            // V17 UI stability: selected unit/building cards belong to the normal RTS HUD.
            // Hide completely during gameplay transitions/panels so one stray OnGUI instance cannot
            // remain visible after Start/menu or after a smooth portal event.
            if (RtsQPanelSettingsV1.Instance != null && RtsQPanelSettingsV1.Instance.UnitCardsHidden) return;
            // Returns before any drawing, so the resource and enemy popups are hidden as well
            // while the gate is closed or the map move view is open.
            if (!RtsGameplayUiGate.Visible || RtsMapMoveV65.IsOpen) return;
            EnsureStyles();
            // In Unity, lower GUI.depth values draw on top, so this large negative value puts the
            // panel above OnGUI scripts with higher depth.
            GUI.depth = -900000;
            // With the card hidden or no selection controller, only the popups and the shared
            // hover tooltip are drawn.
            if (!visible || selection == null) { DrawResourceInfoFloatV130(); DrawEnemyUnitInfoV48(); DrawEnemyBuildingInfoV49(); RtsUiIconRegistry.DrawHoverTooltip(); return; }

            RtsUnit primary = selection.SelectedUnits.FirstOrDefault(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
            RtsBuilding building = selection.SelectedBuilding;
            RtsBoatV135 boat = RtsNavalCommandV135.SelectedBoat;
            // Priority is boat first, then building, then units. A unit card is live only when
            // neither a building nor a boat is selected.
            bool unitPanelLive = primary != null && building == null && boat == null;
            bool buildingPanelLive = building != null && boat == null;
            // The live card was closed by its own button. It stays hidden, but the popups still
            // draw, and lastRect is emptied so clicks fall through to the world.
            if ((unitPanelLive && !unitPanelVisibleV18) || (buildingPanelLive && !buildingPanelVisibleV18))
            {
                lastRect = new Rect();
                DrawResourceInfoFloatV130(); DrawEnemyUnitInfoV48(); DrawEnemyBuildingInfoV49();
                RtsUiIconRegistry.DrawHoverTooltip();
                return;
            }
            // Covers a card that is still flagged visible with nothing behind it.
            // ShowControlGroupRecallV30 sets visible directly, so this can happen until Update
            // recomputes it.
            if (primary == null && building == null && boat == null) { DrawResourceInfoFloatV130(); DrawEnemyUnitInfoV48(); DrawEnemyBuildingInfoV49(); RtsUiIconRegistry.DrawHoverTooltip(); return; }

            // The circle layout is only used for a unit-only selection and only when the user
            // setting asks for it. It returns early and skips the rectangular card.
            if (primary != null && building == null && boat == null && RtsUserSettings.UnitCommandPanelShape == RtsContextPanelShape.Circle)
            {
                DrawCircularUnitPanelV12(primary);
                DrawResourceInfoFloatV130(); DrawEnemyUnitInfoV48(); DrawEnemyBuildingInfoV49();
                RtsUiIconRegistry.DrawHoverTooltip();
                return;
            }

            // For the unit card with actions shown on a 1920x1080 screen, height is clamp(1080 *
            // 0.34 = 367.2, 315, min(410, 496.8)) = 367.2. Width with both panels shown is
            // clamp(960, 720, 900) = 900.
            bool unitCommand = primary != null && building == null && boat == null;
            bool currentCardActions = building != null ? buildingActionsVisibleV27 : unitActionsVisibleV27;
            float panelHeight = unitCommand
                ? currentCardActions ? Mathf.Clamp(Screen.height * DoubleClickSeconds, 315f, Mathf.Min(410f, Screen.height * 0.46f)) : Mathf.Clamp(Screen.height * 0.27f, 265f, Mathf.Min(335f, Screen.height * 0.38f))
                : Mathf.Clamp(Screen.height * 0.31f, 270f, Mathf.Min(390f, Screen.height * 0.46f));
            // Width depends on which unit panels are shown: about 900 px for both, a narrower
            // column for A alone, a medium one for B alone. The building card runs from 1240 px
            // wide with actions shown down to 790 px without.
            float panelWidth = unitCommand
                ? (showUnitPanelAV33 && showUnitPanelBV33 ? Mathf.Clamp(Screen.width * 0.50f, 720f, 900f) : showUnitPanelAV33 ? Mathf.Clamp(Screen.width * 0.29f, 420f, 520f) : Mathf.Clamp(Screen.width * 0.34f, 480f, 610f))
                : currentCardActions ? Mathf.Clamp(Screen.width * 0.72f, 900f, 1240f) : Mathf.Clamp(Screen.width * 0.47f, 610f, 790f);
            // Keeps at least 18 px of margin on each side. On a 1024-wide screen, a 1240-wide
            // request shrinks to 988.
            panelWidth = Mathf.Min(panelWidth, Screen.width - 36f);
            floatingRectV12.width = panelWidth; floatingRectV12.height = panelHeight;
            // Clamped before the drag handler runs, so a card that grew because of a layout change
            // cannot start off screen.
            floatingRectV12 = ClampToScreenV12(floatingRectV12);
            // The dedicated header always controls movement. Stop events in the title bar so buttons do not jump.
            lastRect = HandleFloatingDragV12(floatingRectV12, unitCommand ? 26f : 38f);
            // Written back so the next GUI pass starts from the dragged position. lastRect doubles
            // as the hit-test rect for IsGuiPointInside.
            floatingRectV12 = lastRect;
            Color oldGuiColor = GUI.color;
            // GUI.color tints the box that follows it. It is restored right after so later
            // controls draw with the previous color.
            GUI.color = new Color(0.045f,0.036f,0.026f,0.985f);
            GUI.Box(lastRect, GUIContent.none, panelStyle);
            GUI.color = oldGuiColor;
            if (unitCommand)
            {
                GUI.Label(new Rect(lastRect.x + 10f, lastRect.y + 3f, 120f, 20f), new GUIContent("KÉO • FLOAT", "Giữ chuột trái tại thanh này để kéo card lính / tổ đội sang vị trí khác"), smallStyle);
                // Content starts below the 27 px header strip that HandleFloatingDragV12 treats as
                // the drag handle.
                Rect content = new Rect(lastRect.x + 8f, lastRect.y + 27f, lastRect.width - 16f, lastRect.height - 35f);
                DrawUnits(content, primary);
            }
            else
            {
                string title = boat != null ? "HẢI QUÂN • " + boat.DisplayName : "CÔNG TRÌNH • " + FriendlyBuildingName(building.Type);
                GUI.Label(new Rect(lastRect.x + 14f, lastRect.y + 8f, lastRect.width - 150f, 28f), title, titleStyle);
                GUI.Label(new Rect(lastRect.xMax - 108f, lastRect.y + 10f, 56f, 22f), "FLOAT", smallStyle);
                // When the close button fires, the content is skipped for that pass. Closing a
                // boat hides the card and deselects the boat; closing a building only clears its
                // card flag.
                if (GUI.Button(new Rect(lastRect.xMax - 46f, lastRect.y + 7f, 32f, 28f), RtsUiIconRegistry.Content(UiIconId.Close, building != null ? "Tắt card công trình" : "Tắt thuyền", "×"), compactButtonStyleV26))
                {
                    if (boat != null) { visible = false; RtsNavalCommandV135.DeselectBoatV140(); }
                    else if (building != null) SetBuildingPanelVisibleV18(false);
                }
                else
                {
                    // The content area starts 43 px down, below the title, the FLOAT label and the
                    // close button.
                    Rect content = new Rect(lastRect.x + 12f, lastRect.y + 43f, lastRect.width - 24f, lastRect.height - 55f);
                    if (boat != null) DrawBoatV157(content, boat);
                    else DrawBuilding(content, building);
                }
            }

            // The popups are drawn after the main card so they appear over it. The hover tooltip
            // comes last so it sits above everything.
            DrawResourceInfoFloatV130();
            DrawEnemyUnitInfoV48();
            DrawEnemyBuildingInfoV49();
            RtsUiIconRegistry.DrawHoverTooltip();
        }

        /// <summary>
        /// Handles one IMGUI event per call, and OnGUI runs once per event. The header excludes the
        /// rightmost 55 px, where the close buttons sit, with a minimum width of 80. MouseDown and
        /// MouseDrag are consumed so controls under the header do not react. Example: a rect at
        /// (100, 200) clicked at (130, 210) stores offset (30, 10). Dragging to (500, 400) moves
        /// the rect to (470, 390), then clamps it.
        /// </summary>
        private Rect HandleFloatingDragV12(Rect rect, float headerHeight)
        {
            Event e = Event.current;
            Rect header = new Rect(rect.x, rect.y, Mathf.Max(80f, rect.width - 55f), headerHeight);
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && header.Contains(e.mousePosition))
            {
                draggingPanelV12 = true;
                dragOffsetV12 = e.mousePosition - new Vector2(rect.x, rect.y);
                e.Use();
            }
            if (e != null && e.type == EventType.MouseDrag && draggingPanelV12)
            {
                rect.position = e.mousePosition - dragOffsetV12;
                rect = ClampToScreenV12(rect);
                e.Use();
            }
            // The final position is written to PlayerPrefs when the drag ends.
            if (e != null && e.type == EventType.MouseUp && draggingPanelV12)
            {
                draggingPanelV12 = false;
                PlayerPrefs.SetFloat("RTS.UI.ContextPanel.X", rect.x);
                PlayerPrefs.SetFloat("RTS.UI.ContextPanel.Y", rect.y);
                PlayerPrefs.Save();
            }
            return rect;
        }

        /// <summary>
        /// Keeps 4 px at the sides and 8 px at the bottom, and reserves 66 px at the top. The Max
        /// calls make the lower bound win when the rect is larger than the screen: a 1000-wide rect
        /// on a 900-wide screen gives max(4, -104) = 4, so x becomes 4.
        /// </summary>
        private static Rect ClampToScreenV12(Rect rect)
        {
            rect.x = Mathf.Clamp(rect.x, 4f, Mathf.Max(4f, Screen.width - rect.width - 4f));
            rect.y = Mathf.Clamp(rect.y, 66f, Mathf.Max(66f, Screen.height - rect.height - 8f));
            return rect;
        }

        /// <summary>
        /// The diameter is clamp(0.44 * screen height, 360, 470). At 1080 px that is 475.2, clamped
        /// to 470. The rect is then clamped, dragged by a 44 px header and recorded as lastRect for
        /// hit tests.
        /// </summary>
        private void DrawCircularUnitPanelV12(RtsUnit primary)
        {
            circleRectV12.width = Mathf.Clamp(Screen.height * 0.44f, 360f, 470f);
            circleRectV12.height = circleRectV12.width;
            circleRectV12 = ClampToScreenV12(circleRectV12);
            circleRectV12 = HandleFloatingDragV12(circleRectV12, 44f);
            lastRect = circleRectV12;

            if (circlePanelTextureV12 == null) circlePanelTextureV12 = CreateCircleTextureV12();
            Color oldColor = GUI.color;
            GUI.color = new Color(0.055f, 0.043f, 0.028f, 0.97f);
            GUI.DrawTexture(circleRectV12, circlePanelTextureV12, ScaleMode.StretchToFill, true);
            GUI.color = oldColor;

            Vector2 center = circleRectV12.center;
            // A 470 px circle gives a 159.8 px ring radius. Each button's inner edge is then about
            // 140 px from the center, outside the 58 px half-width of the portrait.
            float ringRadius = circleRectV12.width * DoubleClickSeconds;
            float buttonWidth = 112f;
            float buttonHeight = 40f;
            // Shows a numbered team or a plain troop count when several units are selected, and
            // the unit's role name for a single unit.
            GUI.Label(new Rect(center.x - 145f, circleRectV12.y + 28f, 290f, 28f), selection.SelectedCount > 1 ? (activeControlGroupV30 >= 1 && activeControlGroupV30 <= 5 ? ("ĐỘI " + activeControlGroupV30 + " • " + selection.SelectedCount + " QUÂN") : ("ĐỘI QUÂN • " + selection.SelectedCount + " QUÂN")) : FriendlyUnitName(primary.Role), titleStyle);
            GUI.Label(new Rect(center.x - 130f, circleRectV12.y + 58f, 260f, 20f), "PANEL TRÒN • KÉO PHẦN TIÊU ĐỀ ĐỂ DI CHUYỂN", smallStyle);

            // Quadratic portrait seated inside the ring.
            Rect portrait = new Rect(center.x - 58f, center.y - 58f, 116f, 116f);
            DrawUnitImage(portrait, primary);
            RtsUiIconRegistry.DrawPortraitFrame(portrait, true, false);
            // The labels and the actions array are matched by index. Both must keep the same
            // length and order, or buttons run the wrong command.
            string[] commands = new string[] { "TẤN CÔNG", "PHÒNG THỦ", "GIỮ VỊ TRÍ", "KHÔNG ĐÁNH", "DỪNG", "ĐỘI HÌNH HÀNG", "ĐỘI HÌNH LƯỚI", "ĐẾN VỊ TRÍ" };
            Action[] actions = new Action[]
            {
                () => selection.SetSelectedCombatStance(RtsCombatStance.Aggressive),
                () => selection.SetSelectedCombatStance(RtsCombatStance.Defensive),
                () => selection.SetSelectedCombatStance(RtsCombatStance.HoldGround),
                () => selection.SetSelectedCombatStance(RtsCombatStance.NoAttack),
                selection.StopSelectedUnits,
                () => selection.SetSelectedFormation(RtsFormationType.Line),
                () => selection.SetSelectedFormation(RtsFormationType.Grid),
                () => FocusObjectV101(primary.gameObject, primary.transform.position)
            };
            for (int i = 0; i < commands.Length; i++)
            {
                // Starts at -90 degrees. GUI y grows downward, so sin(-90) = -1 puts button 0
                // straight above the center. Each later button moves 45 degrees clockwise: button
                // 2 sits to the right, button 4 below.
                float angle = (-90f + i * 45f) * Mathf.Deg2Rad;
                Rect button = new Rect(center.x + Mathf.Cos(angle) * ringRadius - buttonWidth * 0.5f, center.y + Mathf.Sin(angle) * ringRadius - buttonHeight * 0.5f, buttonWidth, buttonHeight);
                if (GUI.Button(button, new GUIContent(commands[i], ActionTooltipV30(commands[i])), buttonStyle)) actions[i]();
            }

            // Health is rounded to whole numbers. The raw command name goes through
            // FriendlyCommandV130, so an empty name reads as standing still.
            GUI.Label(new Rect(center.x - 82f, center.y + 66f, 164f, 44f), $"HP {primary.Health:0}/{primary.MaxHealth:0}\n{FriendlyCommandV130(primary.CurrentCommandName)}", centerStyle);
            // Hides the unit card through the same flag as the rectangular card, so Update reopens
            // it on the next unit selection change.
            if (GUI.Button(new Rect(circleRectV12.xMax - 52f, circleRectV12.y + 18f, 32f, 28f), RtsUiIconRegistry.Content(UiIconId.Close, "Ẩn điều khiển quân", "–"), buttonStyle))
            {
                SetUnitPanelVisibleV18(false);
            }
        }

        /// <summary>
        /// Builds a 128x128 disc with a dark interior, a 5 px gold rim and clear pixels outside.
        /// Alpha ramps over 3 px inside the edge. With radius 62.72 and center 63.5, a pixel 61 px
        /// from the center gets alpha factor (62.72 - 61) / 3 = 0.573 and lies in the rim band.
        /// </summary>
        private static Texture2D CreateCircleTextureV12()
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "V12 Circle Command Panel" };
            Vector2 c = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
            float r = size * 0.49f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), c);
                    float alpha = Mathf.Clamp01((r - d) / 3f);
                    Color color = d <= r ? new Color(0.10f, 0.07f, 0.035f, 0.94f * alpha) : Color.clear;
                    if (d > r - 5f && d <= r) color = new Color(0.76f, 0.48f, 0.13f, 0.95f * alpha);
                    pixels[y * size + x] = color;
                }
            }
            // Apply uploads the pixel array to the GPU. Without it, SetPixels changes would not
            // appear when the texture is drawn.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Lays out three columns: status at clamp(22%, 210, 310) px, details at clamp(23%, 220,
        /// 320) px, and the controls column taking the rest.
        /// </summary>
        private void DrawBoatV157(Rect rect, RtsBoatV135 boat)
        {
            float info = Mathf.Clamp(rect.width * 0.22f, 210f, 310f);
            Rect a = new Rect(rect.x, rect.y, info, rect.height); DrawCard(a);
            GUI.Label(new Rect(a.x + 8f, a.y + 6f, a.width - 16f, 22f), "THUYỀN ĐANG CHỌN", smallStyle);
            GUI.Label(new Rect(a.x + 12f, a.y + 38f, a.width - 24f, a.height - 48f), boat.DisplayName + "\n" + (boat.IsMoving ? "TRẠNG THÁI: ĐANG CHẠY" : "TRẠNG THÁI: ĐANG DỪNG") + "\nVỊ TRÍ: " + FormatPosition(boat.transform.position) + "\nHƯỚNG: " + Mathf.RoundToInt(boat.transform.eulerAngles.y) + "°", textStyle);
            float detail = Mathf.Clamp(rect.width * 0.23f, 220f, 320f);
            Rect b = new Rect(a.xMax + 8f, rect.y, detail, rect.height); DrawCard(b);
            string cargo = boat.Type == RtsBoatTypeV135.Tourist ? $"HÀNH KHÁCH: {boat.CargoCount}/{boat.Capacity}" : "KHÔNG CÓ KHOANG CHỞ QUÂN";
            GUI.Label(new Rect(b.x + 10f, b.y + 8f, b.width - 20f, b.height - 16f), "LOẠI: " + boat.DisplayName + "\n" + cargo + "\nĐIỀU KHIỂN: CHUỘT PHẢI TRÊN NƯỚC\nCLICK TRỐNG / CLICK LẠI THUYỀN: BỎ CHỌN", textStyle);
            Rect c = new Rect(b.xMax + 8f, rect.y, rect.xMax - b.xMax - 8f, rect.height); DrawCard(c);
            GUI.Label(new Rect(c.x + 12f, c.y + 8f, c.width - 24f, 22f), boat.Type == RtsBoatTypeV135.Tourist ? "ĐIỀU KHIỂN THUYỀN DU LỊCH" : "ĐIỀU KHIỂN THUYỀN", titleStyle);
            // Only tourist boats carry passengers, so only they get the load and unload buttons.
            // Other boats show movement help.
            if (boat.Type == RtsBoatTypeV135.Tourist)
            {
                // Two buttons share the controls column, each at least 140 px wide even when the
                // column is narrower.
                float half = Mathf.Max(140f, (c.width - 36f) * 0.5f);
                if (GUI.Button(new Rect(c.x + 12f, c.y + 42f, half, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.LoadPassengers, "CHO QUÂN LÊN", "Cho quân đang chọn lên thuyền"), buttonStyle))
                {
                    // Passes the current selection first. When none of it gets on board, the boat
                    // loads from whatever is nearby, and the notice reports the final count
                    // against capacity.
                    int loaded = boat.LoadSelectedNearby(selection.SelectedUnits);
                    if (loaded == 0) loaded = boat.LoadNearby();
                    RtsTopNotification.Show($"ĐÃ CHO {loaded} QUÂN LÊN THUYỀN • {boat.CargoCount}/{boat.Capacity}", RtsNotificationType.Info, 3.4f);
                }
                if (GUI.Button(new Rect(c.x + 24f + half, c.y + 42f, half, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.UnloadPassengers, "NHẢ QUÂN RA", "Đưa quân trên thuyền xuống bờ"), buttonStyle))
                {
                    int dropped = boat.Unload();
                    RtsTopNotification.Show($"ĐÃ NHẢ {dropped} QUÂN", RtsNotificationType.Info, 3.4f);
                }
                GUI.Label(new Rect(c.x + 12f, c.y + 98f, c.width - 24f, 60f), "Muốn cho quân lên: chọn quân đứng gần thuyền, sau đó click thuyền (giữ selection hỗn hợp) và bấm nút. Nếu không có quân được chọn, hệ thống nạp quân gần nhất.", smallStyle);
            }
            else GUI.Label(new Rect(c.x + 12f, c.y + 42f, c.width - 24f, 70f), "Chuột phải trên vùng nước để di chuyển. Thuyền tự xoay mũi theo hướng chạy.", textStyle);
        }


        /// <summary>
        /// Resolves the inspected unit the same way Update does, so a unit that died or left the
        /// selection between frames is never drawn.
        /// </summary>
        private void DrawUnits(Rect rect, RtsUnit primary)
        {
            RtsUnit inspected = inspectedUnitV26 != null && inspectedUnitV26.IsAlive && selection.SelectedUnits.Contains(inspectedUnitV26) ? inspectedUnitV26 : primary;
            inspectedUnitV26 = inspected;

            // V18: The unit split panel itself may be hidden/restored independently. This preserves layout when one side is off.
            bool bothUnitContentsVisible = showUnitPanelAV33 && showUnitPanelBV33;
            Rect actionRect = new Rect(), infoRect = new Rect();
            // With both panels shown, Panel A gets clamp(45%, 300, 390) px and Panel B the rest
            // minus a 6 px gap. An 884 px content area gives 390 for A and 488 for B. With one
            // panel shown, that panel fills the whole area.
            if (bothUnitContentsVisible)
            {
                float leftWidth = Mathf.Clamp(rect.width * 0.45f, 300f, 390f);
                actionRect = new Rect(rect.x, rect.y, leftWidth, rect.height);
                infoRect = new Rect(actionRect.xMax + 6f, rect.y, rect.width - leftWidth - 6f, rect.height);
            }
            else if (showUnitPanelAV33) actionRect = rect;
            else infoRect = rect;

            // V18: Panel A contains unit roster + command buttons as one cohesive functional column.
            if (showUnitPanelAV33)
            {
                DrawCard(actionRect);
                Rect roster = new Rect(actionRect.x + 5f, actionRect.y + 4f, actionRect.width - 10f, 25f);
                DrawRosterToolbarV46(roster);
                // Panel A carries the toggle for Panel B, so a hidden Panel B can be restored from here.
                string bToggle = showUnitPanelBV33 ? "ẨN B" : "HIỆN B";
                if (GUI.Button(new Rect(actionRect.xMax - 92f, actionRect.y + 4f, 62f, 22f), new GUIContent(bToggle, showUnitPanelBV33 ? "Ẩn Panel B (ảnh, chỉ số, kỹ năng)" : "Hiện lại Panel B (ảnh, chỉ số, kỹ năng)"), compactButtonStyleV26)) showUnitPanelBV33 = !showUnitPanelBV33;
                // The roster grid takes 43% of the column height, held between 128 and 188 px. The
                // action header sits just below it.
                float rosterHeight = Mathf.Clamp(actionRect.height * 0.43f, 128f, 188f);
                Rect rosterGrid = new Rect(actionRect.x + 5f, actionRect.y + 33f, actionRect.width - 10f, rosterHeight);
                DrawSelectedUnitGridV46(rosterGrid);
                Rect actionHeader = new Rect(actionRect.x + 5f, rosterGrid.yMax + 4f, actionRect.width - 10f, 23f);
                GUI.Label(new Rect(actionHeader.x + 3f, actionHeader.y, actionHeader.width - 38f, 23f), groupModeV27 ? "THAO TÁC NHÓM" : "THAO TÁC ĐƠN VỊ", smallStyle);
                // Collapsing or expanding saves at once, and the card height in OnGUI follows this
                // flag on the next pass.
                if (GUI.Button(new Rect(actionHeader.xMax - 30f, actionHeader.y + 1f, 28f, 21f), new GUIContent(unitActionsVisibleV27 ? "▲" : "▼", unitActionsVisibleV27 ? "Thu gọn thao tác" : "Mở thao tác"), compactButtonStyleV26)) SetUnitActionsVisibleV27(!unitActionsVisibleV27);
                if (unitActionsVisibleV27)
                {
                    // Builds 8 to 10 buttons depending on group mode and gatherer presence. They
                    // fill rows of 3, so 10 buttons make 4 rows and 4 * 41 + 2 = 166 px of
                    // content. The scroll view only scrolls when that is taller than the area.
                    ActionButton[] unitButtons = BuildUnitActionsV44(inspected, groupModeV27);
                    Rect commandRect = new Rect(actionRect.x + 5f, actionHeader.yMax + 3f, actionRect.width - 10f, actionRect.yMax - actionHeader.yMax - 8f);
                    int cols = 3;
                    int rows = Mathf.Max(1, Mathf.CeilToInt(unitButtons.Length / (float)cols));
                    float cellHeight = 38f;
                    float spacing = 3f;
                    float contentHeight = Mathf.Max(commandRect.height, rows * (cellHeight + spacing) + 2f);
                    // The content width leaves 18 px for the vertical scrollbar. Coordinates
                    // inside are relative to the scroll view, which is why the grid starts at (0,
                    // 0).
                    unitActionScrollV44 = GUI.BeginScrollView(commandRect, unitActionScrollV44, new Rect(0f, 0f, commandRect.width - 18f, contentHeight));
                    DrawActionIconGridTooltipV45(new Rect(0f, 0f, commandRect.width - 18f, contentHeight), unitButtons, cols, cellHeight);
                    GUI.EndScrollView();
                }
            }

            if (showUnitPanelBV33)
            {
                DrawCard(infoRect);
                // V12: Panel B remains a single combined information + skills panel.
                string title = groupModeV27 ? (activeControlGroupV30 >= 1 && activeControlGroupV30 <= 5 ? $"ĐỘI {activeControlGroupV30} • {selection.SelectedCount} QUÂN" : $"{selection.SelectedCount} QUÂN") : $"{FriendlyUnitName(inspected.Role)} • Lv{inspected.Level} • HP {Mathf.CeilToInt(inspected.Health)}/{Mathf.CeilToInt(inspected.MaxHealth)}";
                GUI.Label(new Rect(infoRect.x + 8f, infoRect.y + 4f, infoRect.width - 86f, 22f), new GUIContent(title, groupModeV27 ? "Tổ đội đang chọn • quân số hiện tại" : "Tên đơn vị • cấp độ • HP hiện tại / HP tối đa"), centerStyle);
                // Panel B carries the toggle for Panel A, so a hidden Panel A can be restored from here.
                string aToggle = showUnitPanelAV33 ? "ẨN A" : "HIỆN A";
                if (GUI.Button(new Rect(infoRect.xMax - 102f, infoRect.y + 4f, 62f, 22f), new GUIContent(aToggle, showUnitPanelAV33 ? "Ẩn Panel A (danh sách quân + thao tác)" : "Hiện lại Panel A (danh sách quân + thao tác)"), compactButtonStyleV26)) showUnitPanelAV33 = !showUnitPanelAV33;
                // Closes the whole unit card, not only Panel B.
                if (GUI.Button(new Rect(infoRect.xMax - 34f, infoRect.y + 4f, 24f, 22f), RtsUiIconRegistry.Content(UiIconId.Close, "Tắt card lính / nhóm lính", "×"), compactButtonStyleV26)) SetUnitPanelVisibleV18(false);
                // The skill strip takes 25% of the height, between 82 and 112 px. The stats area
                // gets the rest minus 38 px for the title row and gaps.
                float skillHeight = Mathf.Clamp(infoRect.height * 0.25f, 82f, 112f);
                Rect statsOuter = new Rect(infoRect.x + 6f, infoRect.y + 30f, infoRect.width - 12f, infoRect.height - skillHeight - 38f);
                Rect skillRect = new Rect(infoRect.x + 6f, statsOuter.yMax + 5f, infoRect.width - 12f, skillHeight);
                GUI.Box(skillRect, GUIContent.none, panelStyle);
                // The portrait column is clamp(43%, 130, 190) px wide, and the status text fills
                // the remaining width.
                float imageWidth = Mathf.Clamp(statsOuter.width * 0.43f, 130f, 190f);
                Rect imageOuter = new Rect(statsOuter.x, statsOuter.y, imageWidth, statsOuter.height);
                Rect statusOuter = new Rect(imageOuter.xMax + 6f, statsOuter.y, statsOuter.xMax - imageOuter.xMax - 6f, statsOuter.height);
                GUI.Box(imageOuter, GUIContent.none, panelStyle);
                GUI.Box(statusOuter, GUIContent.none, panelStyle);

                // The image takes 56% of its column, between 90 and 132 px. The status text block
                // sits under it.
                float imageHeight = Mathf.Clamp(imageOuter.height * 0.56f, 90f, 132f);
                Rect imageRect = new Rect(imageOuter.x + 5f, imageOuter.y + 5f, imageOuter.width - 10f, imageHeight - 7f);
                DrawUnitImage(imageRect, inspected);
                // An empty transparent label over the image so hovering shows a tooltip without
                // covering the picture.
                GUI.Label(imageRect, new GUIContent("", FriendlyUnitName(inspected.Role) + " • click để xem/chọn đơn vị • thanh xanh bên dưới là HP"), GUIStyle.none);
                DrawHealthBarV45(new Rect(imageRect.x + 5f, imageRect.yMax - 9f, imageRect.width - 10f, 6f), inspected.Health, inspected.MaxHealth);
                // The portrait is clickable only in single-unit mode. In group mode it shows the
                // primary's image but does not react.
                if (!groupModeV27) HandleUnitCardClick(imageRect, inspected);
                Rect statusRect = new Rect(imageOuter.x + 7f, imageOuter.y + imageHeight, imageOuter.width - 14f, imageOuter.height - imageHeight - 6f);
                if (groupModeV27) DrawGroupStatusBlockV44(statusRect, primary); else DrawIndividualStatusBlockV44(statusRect, inspected);

                // V46: two real independent scrollbars, one for stats and one for skills.
                Rect statsScrollRect = new Rect(statusOuter.x + 5f, statusOuter.y + 5f, statusOuter.width - 10f, statusOuter.height - 10f);
                // Content is at least 190 px tall, so the scrollbar appears when the area is
                // shorter than the tile grid.
                float statsContentHeight = Mathf.Max(statsScrollRect.height + 1f, 190f);
                unitStatsScrollV46 = GUI.BeginScrollView(statsScrollRect, unitStatsScrollV46, new Rect(0f, 0f, statsScrollRect.width - 18f, statsContentHeight));
                Rect statsInner = new Rect(2f, 2f, statsScrollRect.width - 23f, statsContentHeight - 4f);
                if (groupModeV27) DrawGroupStatBlockV44(statsInner, primary); else DrawIndividualStatBlockV44(statsInner, inspected);
                GUI.EndScrollView();

                Rect skillScrollRect = new Rect(skillRect.x + 5f, skillRect.y + 5f, skillRect.width - 10f, skillRect.height - 10f);
                // Content is at least 420 px wide, so narrow panels scroll sideways instead of
                // squeezing the five skill columns.
                float skillContentWidth = Mathf.Max(skillScrollRect.width - 18f, 420f);
                float skillContentHeight = Mathf.Max(skillScrollRect.height + 1f, 86f);
                unitSkillsScrollV46 = GUI.BeginScrollView(skillScrollRect, unitSkillsScrollV46, new Rect(0f, 0f, skillContentWidth, skillContentHeight));
                // Group mode passes the whole selection; DrawSkillGridV45 drops null and dead
                // units. Single mode passes null so only the inspected unit counts.
                DrawSkillGridV45(new Rect(2f, 2f, skillContentWidth - 4f, skillContentHeight - 4f), groupModeV27 ? (IEnumerable<RtsUnit>)selection.SelectedUnits : null, inspected);
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// Pages hold 21 entries to match the 7x3 grid, and the first entry is the group card. 41
        /// units make 42 entries and 2 pages; 42 units make 43 entries and 3 pages. The page is
        /// clamped here so a shrunken selection never shows an empty page.
        /// </summary>
        private void DrawRosterToolbarV46(Rect r)
        {
            List<RtsUnit> selected = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            int entries = selected.Count + 1;
            int pages = Mathf.Max(1, Mathf.CeilToInt(entries / 21f));
            selectedUnitPageV142 = Mathf.Clamp(selectedUnitPageV142, 0, pages - 1);
            GUI.Label(new Rect(r.x + 3f, r.y, 78f, r.height), selected.Count + " QUÂN", smallStyle);
            float center = r.center.x;
            if (GUI.Button(new Rect(center - 52f, r.y + 1f, 23f, 22f), RtsUiIconRegistry.Content(UiIconId.Previous, "Trang lính trước", "‹"), compactButtonStyleV26)) selectedUnitPageV142 = Mathf.Max(0, selectedUnitPageV142 - 1);
            GUI.Label(new Rect(center - 26f, r.y, 52f, r.height), string.Format("{0}/{1}", selectedUnitPageV142 + 1, pages), centerStyle);
            if (GUI.Button(new Rect(center + 29f, r.y + 1f, 23f, 22f), RtsUiIconRegistry.Content(UiIconId.Next, "Trang lính sau", "›"), compactButtonStyleV26)) selectedUnitPageV142 = Mathf.Min(pages - 1, selectedUnitPageV142 + 1);
            if (GUI.Button(new Rect(r.xMax - 25f, r.y + 1f, 23f, 22f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng card quân", "×"), compactButtonStyleV26)) SetUnitPanelVisibleV18(false);
        }

        /// <summary>
        /// Draws one page of the 7x3 roster. Entry 0 is the group card and entry i is selected[i -
        /// 1], so page 2 begins with selected[20].
        /// </summary>
        private void DrawSelectedUnitGridV46(Rect rect)
        {
            List<RtsUnit> selected = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            if (selected.Count == 0) return;
            int entries = selected.Count + 1;
            int pages = Mathf.Max(1, Mathf.CeilToInt(entries / 21f));
            selectedUnitPageV142 = Mathf.Clamp(selectedUnitPageV142, 0, pages - 1);
            const float gap = 2f;
            // Six 2 px gaps between seven columns. A 380 px grid gives cards (380 - 12) / 7, about
            // 52.6 px wide.
            float cardW = (rect.width - gap * 6f) / 7f;
            float cardH = (rect.height - gap * 2f) / 3f;
            int start = selectedUnitPageV142 * 21;
            int end = Mathf.Min(entries, start + 21);
            for (int i = start; i < end; i++)
            {
                int slot = i - start;
                int row = slot / 7, column = slot % 7;
                Rect cell = new Rect(rect.x + column * (cardW + gap), rect.y + row * (cardH + gap), cardW, cardH);
                if (i == 0)
                {
                    GUI.color = groupModeV27 ? new Color(1f,0.78f,0.18f,1f) : new Color(0.045f,0.036f,0.026f,1f);
                    GUI.Box(cell, GUIContent.none, panelStyle); GUI.color = Color.white;
                    // The group card switches to group mode and points the inspected unit at the
                    // first roster unit, so leaving group mode later starts there.
                    if (GUI.Button(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), RtsUiIconRegistry.Content(UiIconId.SelectAll, selected.Count + " quân • xem cả nhóm", "NHÓM"), compactButtonStyleV26)) { groupModeV27 = true; inspectedUnitV26 = selected[0]; }
                }
                else
                {
                    int unitIndex = i - 1;
                    // Guards against an entry index past the list, which can only happen if the
                    // list and the page math disagree.
                    if (unitIndex < 0 || unitIndex >= selected.Count) continue;
                    RtsUnit u = selected[unitIndex];
                    // The highlight appears only in single-unit mode, so group mode never marks
                    // one card as active.
                    bool active = u == inspectedUnitV26 && !groupModeV27;
                    GUI.color = active ? new Color(1f,0.86f,0.22f,1f) : new Color(0.045f,0.036f,0.026f,1f);
                    GUI.Box(cell, GUIContent.none, panelStyle); GUI.color = Color.white;
                    DrawUnitImage(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), u);
                    DrawHealthBarV45(new Rect(cell.x + 2f, cell.yMax - 6f, cell.width - 4f, 4f), u.Health, u.MaxHealth);
                    if (active) { GUI.color = new Color(1f,0.92f,0.38f,0.24f); GUI.DrawTexture(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), Texture2D.whiteTexture); GUI.color = Color.white; }
                    GUI.Label(cell, new GUIContent("", FriendlyUnitName(u.Role) + $" • Lv{u.Level} • HP {Mathf.CeilToInt(u.Health)}/{Mathf.CeilToInt(u.MaxHealth)} • click để xem đơn vị"), GUIStyle.none);
                    // Called after drawing so the click handler can consume the MouseDown before
                    // anything later sees it.
                    HandleUnitCardClick(cell, u);
                }
            }
        }

        /// <summary>
        /// Same toolbar for a 40-entry page, matching the 10x4 grid of DrawSelectedUnitGrid. It
        /// shares the page index with the 21-entry version.
        /// </summary>
        private void DrawRosterToolbarV45(Rect r)
        {
            List<RtsUnit> selected = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            int entries = selected.Count + 1;
            int pages = Mathf.Max(1, Mathf.CeilToInt(entries / 40f));
            selectedUnitPageV142 = Mathf.Clamp(selectedUnitPageV142, 0, pages - 1);
            GUI.Label(new Rect(r.x + 3f, r.y, 88f, r.height), selected.Count + " QUÂN", smallStyle);
            float center = r.center.x;
            if (GUI.Button(new Rect(center - 58f, r.y + 2f, 24f, 22f), RtsUiIconRegistry.Content(UiIconId.Previous, "Trang lính trước", "‹"), compactButtonStyleV26)) selectedUnitPageV142 = Mathf.Max(0, selectedUnitPageV142 - 1);
            GUI.Label(new Rect(center - 30f, r.y, 60f, r.height), string.Format("{0}/{1}", selectedUnitPageV142 + 1, pages), centerStyle);
            if (GUI.Button(new Rect(center + 34f, r.y + 2f, 24f, 22f), RtsUiIconRegistry.Content(UiIconId.Next, "Trang lính sau", "›"), compactButtonStyleV26)) selectedUnitPageV142 = Mathf.Min(pages - 1, selectedUnitPageV142 + 1);
            if (GUI.Button(new Rect(r.xMax - 26f, r.y + 2f, 24f, 22f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng card quân", "×"), compactButtonStyleV26)) SetUnitPanelVisibleV18(false);
        }

        /// <summary>
        /// A max HP of zero or less shows an empty bar. The fill is green above 55%, amber above
        /// 25% and red otherwise, so 30/100 is amber. The fill is inset by 1 px and is at least 1
        /// px tall.
        /// </summary>
        private void DrawHealthBarV45(Rect r, float hp, float maxHp)
        {
            float pct = maxHp > 0f ? Mathf.Clamp01(hp / maxHp) : 0f;
            GUI.color = new Color(0.08f,0.08f,0.08f,0.95f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = pct > 0.55f ? new Color(0.18f,0.82f,0.25f,1f) : pct > 0.25f ? new Color(1f,0.7f,0.12f,1f) : new Color(0.95f,0.16f,0.12f,1f);
            GUI.DrawTexture(new Rect(r.x + 1f, r.y + 1f, Mathf.Max(0f, (r.width - 2f) * pct), Mathf.Max(1f, r.height - 2f)), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Positions are relative to the caller's scroll view. Icon and tooltip come from the label
        /// text, and the label is also the fallback text when no icon exists.
        /// </summary>
        private void DrawActionIconGridTooltipV45(Rect rect, ActionButton[] buttons, int cols, float cellH)
        {
            float gap = 5f;
            float bw = (rect.width - gap * (cols - 1)) / cols;
            for (int i = 0; i < buttons.Length; i++)
            {
                int row = i / cols, col = i % cols;
                Rect b = new Rect(col * (bw + gap), row * (cellH + gap), bw, cellH);
                GUIContent content = RtsUiIconRegistry.Content(ActionIconV16(buttons[i].Label), buttons[i].Label + " • " + ActionTooltipV30(buttons[i].Label), buttons[i].Label);
                if (GUI.Button(b, content, compactButtonStyleV26)) buttons[i].Callback?.Invoke();
            }
        }

        private void DrawSubCardV44(Rect r, string label)
        {
            GUI.Box(r, GUIContent.none, panelStyle);
            GUI.Label(new Rect(r.x + 9f, r.y + 5f, r.width - 18f, 22f), label, smallStyle);
        }

        /// <summary>
        /// The order here is the order of the grid, filled row by row. Stance, stop and formation
        /// commands act on the whole selection even in single-unit mode. Only the focus and
        /// same-role buttons use the inspected unit.
        /// </summary>
        private ActionButton[] BuildUnitActionsV44(RtsUnit inspected, bool group)
        {
            List<ActionButton> buttons = new List<ActionButton>();
            buttons.Add(new ActionButton("TẤN CÔNG", () => selection.SetSelectedCombatStance(RtsCombatStance.Aggressive)));
            buttons.Add(new ActionButton("PHÒNG THỦ", () => selection.SetSelectedCombatStance(RtsCombatStance.Defensive)));
            buttons.Add(new ActionButton("GIỮ VỊ TRÍ", () => selection.SetSelectedCombatStance(RtsCombatStance.HoldGround)));
            buttons.Add(new ActionButton("KHÔNG ĐÁNH", () => selection.SetSelectedCombatStance(RtsCombatStance.NoAttack)));
            buttons.Add(new ActionButton("DỪNG", selection.StopSelectedUnits));
            buttons.Add(new ActionButton("ĐỘI HÌNH LƯỚI", () => selection.SetSelectedFormation(RtsFormationType.Grid)));
            buttons.Add(new ActionButton("ĐỘI HÌNH HÀNG", () => selection.SetSelectedFormation(RtsFormationType.Line)));
            if (group) buttons.Add(new ActionButton("CHỌN CÙNG LOẠI", () => selection.SelectAllVisibleSameRole(inspected.Role)));
            buttons.Add(new ActionButton("ĐẾN VỊ TRÍ", () => FocusObjectV101(inspected.gameObject, inspected.transform.position)));
            // The build button appears when any live selected unit can gather in group mode, or
            // when the inspected unit can in single mode.
            bool canOpenWorkerBuild = group ? selection.SelectedUnits.Any(u => u != null && u.IsAlive && u.CanGather) : inspected != null && inspected.CanGather;
            if (canOpenWorkerBuild) buttons.Add(new ActionButton("XÂY DỰNG", () => WorkerBuildMenuOverlay.TryOpenFromHud()));
            return buttons.ToArray();
        }

        /// <summary>
        /// Same row-by-row layout as the tooltip grid, but with a 6 px gap and text shown next to
        /// the icon.
        /// </summary>
        private void DrawActionIconGridScrollV44(Rect rect, ActionButton[] buttons, int cols, float cellH)
        {
            float gap = 6f;
            float bw = (rect.width - gap * (cols - 1)) / cols;
            for (int i = 0; i < buttons.Length; i++)
            {
                int row = i / cols, col = i % cols;
                Rect b = new Rect(col * (bw + gap), row * (cellH + gap), bw, cellH);
                GUIContent content = RtsUiIconRegistry.ContentWithText(ActionIconV16(buttons[i].Label), buttons[i].Label, ActionTooltipV30(buttons[i].Label));
                if (GUI.Button(b, content, compactBuildingButtonStyleV26)) buttons[i].Callback?.Invoke();
            }
        }

        /// <summary>
        /// Sums health and averages the other stats over the live player units. The Count &gt; 0
        /// checks avoid LINQ Average, which throws on an empty sequence. Example: ATK values of 10
        /// and 14 show as 12.0.
        /// </summary>
        private void DrawGroupStatBlockV44(Rect r, RtsUnit primary)
        {
            List<RtsUnit> group = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            float hp = group.Sum(u => u.Health), hpMax = group.Sum(u => u.MaxHealth);
            float atk = group.Count > 0 ? group.Average(u => u.DisplayAttackPower) : 0f;
            float def = group.Count > 0 ? group.Average(u => u.DisplayDefensePower) : 0f;
            float range = group.Count > 0 ? group.Average(u => u.DisplayAttackRange) : 0f;
            float speed = group.Count > 0 ? group.Average(u => u.DisplayMoveSpeed) : 0f;
            // Units without Data count as a 0 s cooldown and pull the average down.
            float cooldown = group.Count > 0 ? group.Average(u => u.Data != null ? u.Data.attackCooldown : 0f) : 0f;
            float morale = group.Count > 0 ? group.Average(u => u.Morale01) : 0f;
            DrawStatTilesV47(r, new[]
            {
                new StatTileV47(UiIconId.Army, group.Count.ToString(), "Quân số đang sống trong nhóm"),
                new StatTileV47(UiIconId.Health, $"{Mathf.CeilToInt(hp)}/{Mathf.CeilToInt(hpMax)}", "Tổng HP hiện tại / HP tối đa của cả nhóm"),
                new StatTileV47(UiIconId.Attack, atk.ToString("0.0"), "ATK trung bình của các đơn vị trong nhóm"),
                new StatTileV47(UiIconId.Defense, def.ToString("0.0"), "DEF trung bình của các đơn vị trong nhóm"),
                new StatTileV47(UiIconId.Range, range.ToString("0.0"), "Tầm đánh trung bình"),
                new StatTileV47(UiIconId.AttackSpeed, cooldown.ToString("0.00") + "s", "Hồi đòn trung bình; số giây giữa hai lần tấn công"),
                new StatTileV47(UiIconId.Speed, speed.ToString("0.0"), "Tốc độ di chuyển trung bình"),
                new StatTileV47(UiIconId.Morale, Mathf.RoundToInt(morale * 100f) + "%", "Tinh thần trung bình của nhóm")
            });
        }

        /// <summary>
        /// Nine tiles fill three full rows when the area is at least 300 px wide, and five rows at
        /// two columns otherwise.
        /// </summary>
        private void DrawIndividualStatBlockV44(Rect r, RtsUnit u)
        {
            float cooldown = u.Data != null ? u.Data.attackCooldown : 0f;
            DrawStatTilesV47(r, new[]
            {
                new StatTileV47(UiIconId.Health, $"{Mathf.CeilToInt(u.Health)}/{Mathf.CeilToInt(u.MaxHealth)}", "HP hiện tại / HP tối đa"),
                new StatTileV47(UiIconId.Attack, u.DisplayAttackPower.ToString("0.0"), "Sức tấn công hiện tại của đơn vị"),
                new StatTileV47(UiIconId.Defense, u.DisplayDefensePower.ToString("0.0"), "Phòng thủ hiện tại"),
                new StatTileV47(UiIconId.Range, u.DisplayAttackRange.ToString("0.0"), "Tầm đánh"),
                new StatTileV47(UiIconId.AttackSpeed, cooldown.ToString("0.00") + "s", "Hồi đòn: số giây giữa hai lần tấn công"),
                new StatTileV47(UiIconId.Speed, u.DisplayMoveSpeed.ToString("0.0"), "Tốc độ chạy / di chuyển"),
                new StatTileV47(UiIconId.Level, "Lv " + u.Level, "Cấp độ đơn vị"),
                new StatTileV47(UiIconId.Experience, u.Experience.ToString(), "Điểm kinh nghiệm"),
                new StatTileV47(UiIconId.Morale, Mathf.RoundToInt(u.Morale01 * 100f) + "%", "Tinh thần chiến đấu")
            });
        }

        /// <summary>
        /// An immutable icon, value and tooltip triple, so each tile list can be built inline.
        /// </summary>
        private readonly struct StatTileV47
        {
            public readonly UiIconId Icon;
            public readonly string Value;
            public readonly string Tooltip;
            public StatTileV47(UiIconId icon, string value, string tooltip) { Icon = icon; Value = value; Tooltip = tooltip; }
        }

        /// <summary>
        /// Uses 3 columns from 300 px upward, otherwise 2, with 38 px rows and 5 px gaps. Eight
        /// tiles at 2 columns take 4 * 43 - 5 = 167 px. The texture icon is preferred, with the
        /// registry's content as a fallback.
        /// </summary>
        private void DrawStatTilesV47(Rect r, IReadOnlyList<StatTileV47> tiles)
        {
            int cols = r.width >= 300f ? 3 : 2;
            float gap = 5f;
            float cellH = 38f;
            float cellW = (r.width - gap * (cols - 1)) / cols;
            for (int i = 0; i < tiles.Count; i++)
            {
                int row = i / cols, col = i % cols;
                Rect cell = new Rect(r.x + col * (cellW + gap), r.y + row * (cellH + gap), cellW, cellH);
                GUI.Box(cell, new GUIContent("", tiles[i].Tooltip), panelStyle);
                Texture2D icon = RtsUiIconRegistry.Texture(tiles[i].Icon);
                Rect iconRect = new Rect(cell.x + 5f, cell.y + 6f, 25f, 25f);
                if (icon != null) GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                else GUI.Label(iconRect, RtsUiIconRegistry.Content(tiles[i].Icon, tiles[i].Tooltip, "•"), centerStyle);
                GUI.Label(new Rect(cell.x + 34f, cell.y + 4f, cell.width - 39f, 30f), new GUIContent(tiles[i].Value, tiles[i].Tooltip), centerStyle);
                // An invisible label covering the whole cell so the tooltip shows anywhere over
                // the tile, not only over its text.
                GUI.Label(cell, new GUIContent("", tiles[i].Tooltip), GUIStyle.none);
            }
        }

        /// <summary>
        /// Any moving unit marks the group as moving. Gatherers include farmers. Map and position
        /// come from the primary unit.
        /// </summary>
        private void DrawGroupStatusBlockV44(Rect r, RtsUnit primary)
        {
            List<RtsUnit> group = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            int moving = group.Count(u => u.IsMoving);
            int gatherers = group.Count(u => u.IsGathering || u.IsFarming);
            int carried = group.Sum(u => u.CarriedAmount);
            string status = "TRẠNG THÁI: " + (moving > 0 ? "ĐANG DI CHUYỂN" : "ĐỨNG YÊN") + "\nTHU THẬP: " + gatherers + " • DI CHUYỂN: " + moving + "\nĐANG MANG: " + carried + "\nMAP: " + FriendlyMapNameV130(primary.transform.position) + "\nVỊ TRÍ: " + FormatPosition(primary.transform.position);
            GUI.Label(r, new GUIContent(status, "Trạng thái tổng hợp của tổ đội • hover từng ô chỉ số bên phải để xem giải thích chi tiết"), compactInfoStyleV32);
        }

        private void DrawIndividualStatusBlockV44(Rect r, RtsUnit u)
        {
            // Status order is gathering with a target, then farming, then moving, then the command
            // name, then standing still.
            string status = "ĐỨNG YÊN";
            if (u.IsGathering && u.GatherTarget != null) status = "THU THẬP " + u.GatherTarget.Type;
            else if (u.IsFarming) status = "LÀM RUỘNG";
            else if (u.IsMoving) status = "ĐANG DI CHUYỂN";
            else if (!string.IsNullOrWhiteSpace(u.CurrentCommandName)) status = FriendlyCommandV130(u.CurrentCommandName);
            string extra = u.CarriedAmount > 0 ? (u.CarriedAmount + "/" + u.CarryCapacity + " " + u.CarriedResource) : "0";
            // The carried-resource line is added only for units that can gather. Others end with
            // an empty line.
            string text = "TRẠNG THÁI: " + status + "\nMAP: " + FriendlyMapNameV130(u.transform.position) + "\nVỊ TRÍ: " + FormatPosition(u.transform.position) + "\n" + (u.CanGather ? "ĐANG GIỮ: " + extra : "");
            GUI.Label(r, new GUIContent(text, "Trạng thái hiện tại của đơn vị • hover từng ô chỉ số để xem giải thích chi tiết"), compactInfoStyleV32);
        }

        /// <summary>
        /// Builds text tiles from hero names and two ability checks. In group mode each hero gets a
        /// tile, but the gather and siege tiles appear once. Pages hold 10 tiles in a 5x2 grid.
        /// </summary>
        private void DrawSkillGridV45(Rect r, IEnumerable<RtsUnit> group, RtsUnit inspected)
        {
            List<string> skills = new List<string>();
            if (group != null)
            {
                List<RtsUnit> units = group.Where(u => u != null && u.IsAlive).ToList();
                foreach (RtsHero h in units.Select(u => u.GetComponent<RtsHero>()).Where(h => h != null)) skills.Add("TƯỚNG\n" + h.HeroName);
                if (units.Any(u => u.CanGather)) skills.Add("THU\nTHẬP");
                if (units.Any(u => u.Role == RtsUnitRole.Siege)) skills.Add("CÔNG\nTHÀNH");
            }
            else if (inspected != null)
            {
                RtsHero h = inspected.GetComponent<RtsHero>(); if (h != null) skills.Add("TƯỚNG\n" + h.HeroName);
                if (inspected.CanGather) skills.Add("THU\nTHẬP");
                if (inspected.Role == RtsUnitRole.Siege) skills.Add("CÔNG\nTHÀNH");
            }
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(skills.Count / 10f));
            skillPageV45 = Mathf.Clamp(skillPageV45, 0, pageCount - 1);
            // Page arrows and their 22 px strip appear only with more than 10 tiles. Otherwise the
            // grid uses the full height.
            float navH = pageCount > 1 ? 22f : 0f;
            Rect grid = new Rect(r.x, r.y + navH, r.width, r.height - navH);
            if (pageCount > 1)
            {
                float navCenter = r.center.x;
                if (GUI.Button(new Rect(navCenter - 52f, r.y, 22f, 20f), RtsUiIconRegistry.Content(UiIconId.Previous, "Trang kỹ năng trước", "‹"), compactButtonStyleV26)) skillPageV45 = Mathf.Max(0, skillPageV45 - 1);
                GUI.Label(new Rect(navCenter - 27f, r.y, 54f, 20f), string.Format("{0}/{1}", skillPageV45 + 1, pageCount), centerStyle);
                if (GUI.Button(new Rect(navCenter + 30f, r.y, 22f, 20f), RtsUiIconRegistry.Content(UiIconId.Next, "Trang kỹ năng sau", "›"), compactButtonStyleV26)) skillPageV45 = Mathf.Min(pageCount - 1, skillPageV45 + 1);
            }
            float gap = 4f;
            // The tile size fits both five columns and two rows, then is clamped to 34-54 px. A
            // 420x80 grid gives min(80.8, 38) = 38.
            float iconSize = Mathf.Min((grid.width - gap * 4f) / 5f, (grid.height - gap) / 2f);
            iconSize = Mathf.Clamp(iconSize, 34f, 54f);
            int offset = skillPageV45 * 10;
            for (int i = 0; i < 10; i++)
            {
                int row = i / 5, col = i % 5;
                Rect b = new Rect(grid.x + col * (iconSize + gap), grid.y + row * (iconSize + gap), iconSize, iconSize);
                int skillIndex = offset + i;
                string skill = skillIndex < skills.Count ? skills[skillIndex] : "";
                GUIContent content = string.IsNullOrEmpty(skill) ? new GUIContent("", "Ô kỹ năng chưa được gắn") : new GUIContent(skill, "Kỹ năng / năng lực hiện có");
                // Empty slots are still drawn as buttons with a placeholder tooltip so the grid
                // keeps its shape. Clicks on any tile do nothing.
                GUI.Button(b, content, compactButtonStyleV26);
            }
        }

        /// <summary>
        /// The role breakdown lists up to six roles, most common first. The force slot is shown
        /// 1-based, and a negative index shows as "?".
        /// </summary>
        private void DrawGroupInfoV27(Rect r, RtsUnit primary)
        {
            List<RtsUnit> group = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            float hp = group.Sum(u => u.Health), hpMax = group.Sum(u => u.MaxHealth);
            float morale = group.Count > 0 ? group.Average(u => u.Morale01) : 0f;
            DrawUnitImage(new Rect(r.x + 8f, r.y + 8f, r.width - 16f, 150f), primary);
            string roleBreakdown = string.Join(" • ", group.GroupBy(u => u.Role).OrderByDescending(g => g.Count()).Take(6).Select(g => FriendlyUnitName(g.Key) + ": " + g.Count()));
            GUI.Label(new Rect(r.x + 8f, r.y + 168f, r.width - 16f, r.height - 174f), "SỐ LƯỢNG: " + group.Count + "\nTHÀNH PHẦN: " + roleBreakdown + "\nHP NHÓM: " + Mathf.CeilToInt(hp) + "/" + Mathf.CeilToInt(hpMax) + "\nTINH THẦN TB: " + Mathf.RoundToInt(morale * 100f) + "%\nNÔNG DÂN: " + group.Count(u => u.CanGather) + "\nĐANG DI CHUYỂN: " + group.Count(u => u.IsMoving) + "\nMAP: " + FriendlyMapNameV130(primary.transform.position) + "\nFORCE: " + (primary.ForceSlotIndexV4 >= 0 ? (primary.ForceSlotIndexV4 + 1).ToString() : "?") + " • TEAM: " + primary.Team, textStyle);
        }

        /// <summary>
        /// One long label of the inspected unit's stats. The hero army line is added only when the
        /// unit belongs to one.
        /// </summary>
        private void DrawIndividualInfoV27(Rect r, RtsUnit u)
        {
            DrawUnitImage(new Rect(r.x + 8f, r.y + 8f, r.width - 16f, 180f), u);
            GUI.Label(new Rect(r.x + 8f, r.y + 198f, r.width - 16f, r.height - 204f), "LOẠI: " + FriendlyUnitName(u.Role) + "\nHP: " + Mathf.CeilToInt(u.Health) + "/" + Mathf.CeilToInt(u.MaxHealth) + "\nTẤN CÔNG: " + u.DisplayAttackPower.ToString("0.#") + "\nPHÒNG THỦ: " + u.DisplayDefensePower.ToString("0.#") + "\nTẦM ĐÁNH: " + u.DisplayAttackRange.ToString("0.#") + "\nTỐC ĐỘ: " + u.DisplayMoveSpeed.ToString("0.#") + "\nCẤP: " + u.Level + " • XP: " + u.Experience + "\nTINH THẦN: " + Mathf.RoundToInt(u.Morale01 * 100f) + "%\nTRẠNG THÁI: " + FriendlyCommandV130(u.CurrentCommandName) + "\nDI CHUYỂN: " + (u.IsMoving ? "ĐANG DI CHUYỂN" : "ĐỨNG YÊN") + "\n" + (u.IsInHeroArmy ? "QUÂN ĐOÀN: " + u.ArmyHeroCode + "\n" : "") + "FORCE: " + (u.ForceSlotIndexV4 >= 0 ? (u.ForceSlotIndexV4 + 1).ToString() : "?") + " • TEAM: " + u.Team + "\nVỊ TRÍ: " + FormatPosition(u.transform.position) + "\nMAP: " + FriendlyMapNameV130(u.transform.position), textStyle);
        }

        /// <summary>
        /// Uses 3 columns from 390 px upward. Button height shares the space under a 40 px header
        /// and is held between 48 and 74 px.
        /// </summary>
        private void DrawActionIconGridV27(Rect rect, ActionButton[] buttons)
        {
            int cols = rect.width >= 390f ? 3 : 2;
            float gap = 6f;
            float y = rect.y + 40f;
            float buttonWidth = (rect.width - 20f - gap * (cols - 1)) / cols;
            int rows = Mathf.Max(1, Mathf.CeilToInt(buttons.Length / (float)cols));
            float buttonH = Mathf.Clamp((rect.height - 52f - gap * (rows - 1)) / rows, 48f, 74f);
            for (int i = 0; i < buttons.Length; i++)
            {
                int row = i / cols, col = i % cols;
                Rect b = new Rect(rect.x + 10f + col * (buttonWidth + gap), y + row * (buttonH + gap), buttonWidth, buttonH);
                GUIContent content = RtsUiIconRegistry.ContentWithText(ActionIconV16(buttons[i].Label), buttons[i].Label, ActionTooltipV30(buttons[i].Label));
                if (GUI.Button(b, content, compactBuildingButtonStyleV26)) buttons[i].Callback?.Invoke();
            }
        }

        /// <summary>
        /// A 10x4 roster with 40 entries per page. It follows the same entry-0 group card rule as
        /// the 21-entry grid and adds a hover tint read from the current event's mouse position.
        /// </summary>
        private void DrawSelectedUnitGrid(Rect rect)
        {
            List<RtsUnit> selected = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            if (selected.Count == 0) return;
            int entries = selected.Count + 1; // first cell is the selected-team card
            int pages = Mathf.Max(1, Mathf.CeilToInt(entries / 40f));
            selectedUnitPageV142 = Mathf.Clamp(selectedUnitPageV142, 0, pages - 1);
            float gap = 2f;
            float cardW = (rect.width - gap * 9f) / 10f;
            float cardH = (rect.height - gap * 3f) / 4f;
            int start = selectedUnitPageV142 * 40;
            int end = Mathf.Min(entries, start + 40);
            for (int i = start; i < end; i++)
            {
                int slot = i - start;
                int row = slot / 10, column = slot % 10;
                Rect cell = new Rect(rect.x + column * (cardW + gap), rect.y + row * (cardH + gap), cardW, cardH);
                if (i == 0)
                {
                    bool hover = cell.Contains(Event.current.mousePosition);
                    GUI.color = groupModeV27 ? new Color(1f,0.78f,0.18f,1f) : hover ? new Color(0.32f,0.28f,0.16f,1f) : new Color(0.045f,0.036f,0.026f,1f);
                    GUI.Box(cell, GUIContent.none, panelStyle); GUI.color = Color.white;
                    if (GUI.Button(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), RtsUiIconRegistry.Content(UiIconId.SelectAll, selected.Count + " quân • xem cả nhóm", "NHÓM"), compactButtonStyleV26)) { groupModeV27 = true; inspectedUnitV26 = selected[0]; }
                }
                else
                {
                    int unitIndex = i - 1;
                    if (unitIndex < 0 || unitIndex >= selected.Count) continue;
                    RtsUnit u = selected[unitIndex];
                    bool active = u == inspectedUnitV26 && !groupModeV27;
                    bool hover = cell.Contains(Event.current.mousePosition);
                    GUI.color = active ? new Color(1f,0.86f,0.22f,1f) : hover ? new Color(0.32f,0.28f,0.16f,1f) : new Color(0.045f,0.036f,0.026f,1f);
                    GUI.Box(cell, GUIContent.none, panelStyle); GUI.color = Color.white;
                    DrawUnitImage(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), u);
                    DrawHealthBarV45(new Rect(cell.x + 2f, cell.yMax - 7f, cell.width - 4f, 5f), u.Health, u.MaxHealth);
                    if (active) { GUI.color = new Color(1f,0.92f,0.38f,0.28f); GUI.DrawTexture(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f), Texture2D.whiteTexture); GUI.color = Color.white; }
                    GUI.Label(cell, new GUIContent("", FriendlyUnitName(u.Role) + $" • Lv{u.Level} • HP {Mathf.CeilToInt(u.Health)}/{Mathf.CeilToInt(u.MaxHealth)} • click để xem đơn vị"), GUIStyle.none);
                    HandleUnitCardClick(cell, u);
                }
            }
        }

        /// <summary>
        /// Lays out Panel A (image), Panel B (info) and, when actions are shown, Panel C
        /// (commands). In a 1216 px area, A gets 376.96 px, B gets 350, and C gets the remaining
        /// 473 after two 8 px gaps.
        /// </summary>
        private void DrawBuilding(Rect rect, RtsBuilding building)
        {
            float visualWidth = buildingActionsVisibleV27 ? Mathf.Clamp(rect.width * 0.31f, 250f, 380f) : Mathf.Clamp(rect.width * 0.50f, 260f, 380f);
            Rect visual = new Rect(rect.x, rect.y, visualWidth, rect.height);
            DrawCard(visual);
            GUI.Label(new Rect(visual.x + 8f, visual.y + 6f, visual.width - 16f, 20f), "A • HÌNH ẢNH CÔNG TRÌNH", smallStyle);
            Rect thumb = new Rect(visual.x + 12f, visual.y + 31f, visual.width - 24f, Mathf.Max(100f, visual.height - 82f));
            DrawBuildingImage(thumb, building);
            GUI.Label(thumb, new GUIContent("", FriendlyBuildingName(building.Type) + " • click để đến vị trí • double click để chọn riêng"), GUIStyle.none);
            GUI.Label(new Rect(visual.x + 10f, visual.yMax - 42f, visual.width - 20f, 34f), "Click → đến vị trí • Double click → chọn riêng", centerStyle);
            // One click moves the camera to the building. A double click also makes it the only
            // selection.
            HandleBuildingCardClick(thumb, building);

            float commandWidth = buildingActionsVisibleV27 ? Mathf.Clamp(rect.width * 0.29f, 250f, 350f) : Mathf.Max(250f, rect.xMax - visual.xMax - 8f);
            Rect info = new Rect(visual.xMax + 8f, rect.y, commandWidth, rect.height);
            DrawCard(info);
            GUI.Label(new Rect(info.x + 10f, info.y + 8f, info.width - 58f, 22f), "B • THÔNG TIN CÔNG TRÌNH", titleStyle);
            if (GUI.Button(new Rect(info.xMax - 40f, info.y + 7f, 30f, 24f), new GUIContent(buildingActionsVisibleV27 ? "◀" : "▶", buildingActionsVisibleV27 ? "Ẩn Panel chức năng công trình" : "Hiện Panel chức năng công trình"), compactButtonStyleV26)) SetBuildingActionsVisibleV27(!buildingActionsVisibleV27);
            // The queue is shown against a fixed 8. The training line shows progress only while
            // the queue is not empty.
            GUI.Label(new Rect(info.x + 10f, info.y + 42f, info.width - 20f, info.height - 52f), "LOẠI: " + FriendlyBuildingName(building.Type) + "\nHP: " + Mathf.CeilToInt(building.Health) + "/" + Mathf.CeilToInt(building.MaxHealth) + "\nCẤP: " + building.UpgradeLevel + "\nHÀNG ĐỢI: " + building.TrainingQueue + "/" + 8 + "\nHUẤN LUYỆN: " + (building.TrainingQueue > 0 ? FriendlyUnitName(building.CurrentTrainingRole) + " • " + Mathf.RoundToInt(building.TrainingProgress * 100f) + "%" : "TRỐNG") + "\nTEAM: " + building.Team + "\nVỊ TRÍ: " + FormatPosition(building.transform.position), textStyle);

            // With actions collapsed, only Panels A and B are drawn, and B widens to fill the
            // space.
            if (!buildingActionsVisibleV27) return;
            Rect commandRect = new Rect(info.xMax + 8f, rect.y, rect.xMax - info.xMax - 8f, rect.height);
            DrawCard(commandRect);
            // These two building types replace the generic command grid with their own panel.
            if (building.Type == RtsBuildingType.AgriculturalExtensionCenter)
            {
                DrawAgriculturalExtensionResearch(commandRect);
                return;
            }
            if (building.Type == RtsBuildingType.Harbor)
            {
                DrawHarborCommandsV136(commandRect, building);
                return;
            }
            GUI.Label(new Rect(commandRect.x + 12f, commandRect.y + 8f, commandRect.width - 24f, 22f), "C • CHỨC NĂNG CÔNG TRÌNH", titleStyle);
            List<ActionButton> buttons = new List<ActionButton>();
            buttons.Add(new ActionButton("NÂNG CẤP", () => { if (!building.TryUpgrade()) Notify("Không thể nâng cấp lúc này"); }));
            // Only these training buildings get a train button. Its label and role come from
            // DefaultTrainingButtonLabel and QueueDefaultTraining.
            if (building.Type == RtsBuildingType.TownCenter || building.Type == RtsBuildingType.Barracks || building.Type == RtsBuildingType.Stable || building.Type == RtsBuildingType.RecruitmentHall || building.Type == RtsBuildingType.SiegeWorkshop)
            {
                buttons.Add(new ActionButton(DefaultTrainingButtonLabel(building), () => QueueDefaultTraining(building)));
                if (building.Type == RtsBuildingType.Barracks)
                {
                    // The null-conditional call makes the button do nothing when no placement
                    // controller exists.
                    buttons.Add(new ActionButton("NỮ KIẾM BINH", () => BuildingPlacementController.Instance?.QueueUnitFromHud(RtsUnitRole.FemaleSwordsman, 1)));
                }
                if (building.Type == RtsBuildingType.Barracks)
                {
                    buttons.Add(new ActionButton("NỮ CUNG BINH", () => BuildingPlacementController.Instance?.QueueUnitFromHud(RtsUnitRole.FemaleArcher, 1)));
                }
                if (building.Type == RtsBuildingType.Barracks)
                {
                    buttons.Add(new ActionButton("NỮ THƯƠNG BINH", () => BuildingPlacementController.Instance?.QueueUnitFromHud(RtsUnitRole.FemalePikeman, 1)));
                }
                // The cancel button appears only while something is queued. A failed cancel
                // reports an empty queue.
                if (building.TrainingQueue > 0) buttons.Add(new ActionButton("HỦY HUẤN LUYỆN", () => { if (!building.CancelNextTraining()) Notify("Hàng đợi đang trống"); }));
            }
            var placementV31 = BuildingPlacementController.Instance;
            // The rally button appears only when the placement controller accepts this building.
            // The placement itself happens on the next ground click.
            if (placementV31 != null && placementV31.CanSetRallyForBuilding(building))
                buttons.Add(new ActionButton("ĐẶT CỜ TẬP KẾT", () => { placementV31.BeginRallyPlacementForBuilding(building); Notify("Bấm lên mặt đất để đặt cờ tập kết"); }));
            // Slot 3 of RtsHud's fallback building bar: garrisoned units are released first,
            // otherwise the building's special action runs and its status is shown.
            buttons.Add(new ActionButton(building.GarrisonedCount > 0 ? "THẢ QUÂN" : "ĐẶC BIỆT", () => { if (building.GarrisonedCount > 0) building.UngarrisonAll(); else if (placementV31 != null) { placementV31.UseBuildingSpecialFromHud(building); Notify(placementV31.Status); } }));
            buttons.Add(new ActionButton("ĐẾN VỊ TRÍ", () => FocusObjectV101(building.gameObject, building.transform.position)));
            buttons.Add(new ActionButton("THÔNG TIN", () => Notify(FriendlyBuildingName(building.Type) + " • " + FormatPosition(building.transform.position))));
            DrawButtonGrid(commandRect, buttons.ToArray());
        }

        /// <summary>
        /// Attaches the harbor component on demand when it is missing. The status text is captured
        /// when the panel is drawn, so the info button reports the status from that pass.
        /// </summary>
        private void DrawHarborCommandsV136(Rect rect, RtsBuilding building)
        {
            GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, 22f), "BẾN CẢNG • ĐÓNG THUYỀN", titleStyle);
            RtsHarborV135 harbor = building.GetComponent<RtsHarborV135>();
            if (harbor == null) { RtsHarborV135.Attach(building); harbor = building.GetComponent<RtsHarborV135>(); }
            string status = harbor != null ? harbor.QueueStatus : "CHƯA KHỞI TẠO";
            GUI.Label(new Rect(rect.x + 12f, rect.y + 30f, rect.width - 24f, 22f), "TRẠNG THÁI: " + status, textStyle);
            // Shifted down 22 px so that DrawButtonGrid's 34 px title margin puts the buttons
            // below the status line.
            DrawButtonGrid(new Rect(rect.x, rect.y + 22f, rect.width, rect.height - 22f), new[]
            {
                new ActionButton("THUYỀN BẮT CÁ\n80 Gỗ • 20 Vàng", () => QueueBoatV136(harbor, RtsBoatTypeV135.Fishing)),
                new ActionButton("THUYỀN DU LỊCH\n7/7 • 160 Gỗ • 50 Vàng", () => QueueBoatV136(harbor, RtsBoatTypeV135.Tourist)),
                new ActionButton("CHIẾN THUYỀN TRUNG\n300 Gỗ • 180 Vàng", () => QueueBoatV136(harbor, RtsBoatTypeV135.Warship)),
                new ActionButton(harbor != null && harbor.HasRallyPointV142 ? "ĐỔI VỊ TRÍ THUYỀN RA" : "CHỌN VỊ TRÍ THUYỀN RA", () => harbor?.BeginRallyPlacementV142()),
                new ActionButton("ĐẾN VỊ TRÍ", () => FocusObjectV101(building.gameObject, building.transform.position)),
                new ActionButton("THÔNG TIN", () => Notify("Bến Cảng • chọn vị trí thuyền xuất hiện trên nước • " + status))
            });
        }

        /// <summary>
        /// A null harbor and a refused queue request each get their own notice.
        /// </summary>
        private static void QueueBoatV136(RtsHarborV135 harbor, RtsBoatTypeV135 type)
        {
            if (harbor == null) { Notify("Bến Cảng chưa khởi tạo hệ thống thuyền"); return; }
            if (harbor.Queue(type)) Notify("Đã bắt đầu đóng " + type);
            else Notify("Chưa thể đóng thuyền: thiếu tài nguyên, bến đang bận hoặc chưa xây xong");
        }

        /// <summary>
        /// Shows six technologies. Columns are floor(width / 190) clamped to 2-3, and a tech that
        /// cannot be researched is drawn disabled with a lock icon.
        /// </summary>
        private void DrawAgriculturalExtensionResearch(Rect rect)
        {
            var tech = WorkerAgriculturalTechnologyController.Instance;
            GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, 22f), "KỸ THUẬT NÔNG DÂN • KHUYẾN NÔNG TRANG", titleStyle);
            if (tech == null) { GUI.Label(new Rect(rect.x + 12f, rect.y + 40f, rect.width - 24f, 50f), "Hệ thống kỹ thuật chưa khởi tạo", textStyle); return; }
            WorkerAgriculturalTech[] all = new[] { WorkerAgriculturalTech.GeneralGatherSpeed, WorkerAgriculturalTech.FoodGatherSpeed, WorkerAgriculturalTech.FoodYield, WorkerAgriculturalTech.MiningGatherSpeed, WorkerAgriculturalTech.IronYield, WorkerAgriculturalTech.CarryCapacity };
            int cols = Mathf.Max(2, Mathf.Min(3, Mathf.FloorToInt(rect.width / 190f)));
            float gap = 7f, y = rect.y + 38f;
            float cellW = (rect.width - 24f - gap * (cols - 1)) / cols, cellH = 38f;
            for (int i = 0; i < all.Length; i++)
            {
                int r = i / cols, c = i % cols;
                Rect cell = new Rect(rect.x + 12f + c * (cellW + gap), y + r * (cellH + gap), cellW, cellH);
                bool enabled = tech.CanResearch(all[i]);
                // GUI.enabled greys out and blocks the button. It is reset to true in every
                // iteration so later controls are not left disabled.
                GUI.enabled = enabled;
                UiIconId techIcon = UiIconId.Upgrade;
                if (all[i] == WorkerAgriculturalTech.FoodGatherSpeed || all[i] == WorkerAgriculturalTech.FoodYield) techIcon = UiIconId.Food;
                else if (all[i] == WorkerAgriculturalTech.MiningGatherSpeed || all[i] == WorkerAgriculturalTech.IronYield) techIcon = UiIconId.Iron;
                else if (all[i] == WorkerAgriculturalTech.CarryCapacity) techIcon = UiIconId.Population;
                GUIContent techContent = RtsUiIconRegistry.ContentWithText(enabled ? techIcon : UiIconId.Lock, tech.GetButtonLabel(all[i]), enabled ? "Nghiên cứu kỹ thuật nông dân" : "Chưa đủ điều kiện nghiên cứu");
                // The && means Research runs only on a click, and a failed research shows the
                // controller's status text.
                if (GUI.Button(cell, techContent, compactBuildingButtonStyleV26) && !tech.Research(all[i])) Notify(tech.Status);
                GUI.enabled = true;
            }
            // The footer goes below the last row: six techs in 3 columns make 2 rows, so it starts
            // 2 * 45 + 1 px below the grid top.
            float footerY = y + Mathf.CeilToInt(all.Length / (float)cols) * (cellH + gap) + 1f;
            GUI.Label(new Rect(rect.x + 12f, footerY, rect.width - 24f, Mathf.Max(20f, rect.yMax - footerY - 4f)), "I–II: Đời III • III: Đời IV. Tốc độ = thu nhanh hơn; Sản lượng = lấy nhiều hơn mỗi lượt. " + tech.Status, smallStyle);
        }

        /// <summary>
        /// Matches by substring in order, so earlier checks win. "HỦY HUẤN LUYỆN" hits the cancel
        /// check before the training check, and "ĐỔI VỊ TRÍ THUYỀN RA" hits the rally check before
        /// the camera check. Labels with no match get the information icon.
        /// </summary>
        private static UiIconId ActionIconV16(string label)
        {
            string text = (label ?? "").ToUpperInvariant();
            if (text.Contains("TẤN CÔNG")) return UiIconId.Attack;
            if (text.Contains("PHÒNG THỦ")) return UiIconId.Defense;
            if (text.Contains("GIỮ VỊ TRÍ")) return UiIconId.HoldPosition;
            if (text.Contains("KHÔNG ĐÁNH")) return UiIconId.Neutral;
            // Stop matches only the whole label or a line after a newline, so labels that merely
            // contain the word elsewhere do not get the stop icon.
            if (text == "DỪNG" || text.Contains("\nDỪNG")) return UiIconId.Stop;
            if (text.Contains("ĐỘI HÌNH")) return UiIconId.Formation;
            if (text.Contains("CHỌN CÙNG LOẠI")) return UiIconId.SelectAll;
            if (text.Contains("NÂNG CẤP")) return UiIconId.Upgrade;
            if (text.Contains("HỦY HUẤN")) return UiIconId.CancelTraining;
            if (text.Contains("ĐẶT CỜ") || text.Contains("VỊ TRÍ THUYỀN")) return UiIconId.SetRallyPoint;
            if (text.Contains("ĐẾN VỊ TRÍ")) return UiIconId.CenterCamera;
            if (text.Contains("THÔNG TIN")) return UiIconId.Information;
            if (text.Contains("BẮT CÁ")) return UiIconId.FishingBoat;
            if (text.Contains("DU LỊCH")) return UiIconId.TouristBoat;
            if (text.Contains("CHIẾN THUYỀN")) return UiIconId.Warship;
            if (text.Contains("HUẤN LUYỆN") || text.Contains("CHIÊU MỘ")) return UiIconId.TrainUnit;
            return UiIconId.Information;
        }

        /// <summary>
        /// Same ordered substring matching as ActionIconV16. Unmatched labels are used as their own
        /// tooltip with newlines turned into spaces, so a two-line boat label becomes one line.
        /// </summary>
        private static string ActionTooltipV30(string label)
        {
            string text = (label ?? string.Empty).ToUpperInvariant();
            if (text.Contains("TẤN CÔNG")) return "Tấn công chủ động: đơn vị ưu tiên truy đuổi và giao chiến với mục tiêu địch.";
            if (text.Contains("PHÒNG THỦ")) return "Phòng thủ: đơn vị ưu tiên giữ khu vực và phản công khi bị đe dọa.";
            if (text.Contains("GIỮ VỊ TRÍ")) return "Giữ vị trí: không tự rời vị trí hiện tại để truy đuổi mục tiêu xa.";
            if (text.Contains("KHÔNG ĐÁNH")) return "Không đánh: đơn vị không tự động tấn công cho tới khi nhận lệnh khác.";
            if (text == "DỪNG") return "Dừng toàn bộ lệnh di chuyển/hành động hiện tại của nhóm đang chọn.";
            if (text.Contains("ĐỘI HÌNH LƯỚI")) return "Chuyển nhóm quân sang đội hình lưới, phù hợp triển khai rộng.";
            if (text.Contains("ĐỘI HÌNH HÀNG")) return "Chuyển nhóm quân sang đội hình hàng, phù hợp mặt trận tuyến tính.";
            if (text.Contains("CHỌN CÙNG LOẠI")) return "Chọn thêm toàn bộ đơn vị cùng loại đang nhìn thấy trên chiến trường.";
            if (text.Contains("ĐẾN VỊ TRÍ")) return "Đưa camera tới vị trí của đơn vị/công trình đang chọn.";
            if (text.Contains("NÂNG CẤP")) return "Nâng cấp công trình nếu đã đủ tài nguyên và điều kiện.";
            if (text.Contains("HỦY HUẤN")) return "Hủy mục huấn luyện kế tiếp trong hàng đợi.";
            if (text.Contains("ĐẶT CỜ")) return "Chọn vị trí tập kết cho đơn vị mới xuất hiện.";
            if (text.Contains("THÔNG TIN")) return "Hiển thị thông tin chi tiết về đối tượng đang chọn.";
            if (text.Contains("HUẤN LUYỆN")) return "Thêm đơn vị tương ứng vào hàng đợi huấn luyện.";
            return (label ?? "Lệnh").Replace("\n", " ");
        }

        /// <summary>
        /// Three columns with 4 px gaps under a 31 px header. Button height is 11.5% of the area,
        /// held between 25 and 30 px.
        /// </summary>
        private void DrawCompactUnitButtonGridV26(Rect rect, ActionButton[] buttons)
        {
            // V18 cohesive side action card: no squeezed 60px cells next to the portrait.
            float gap = 4f;
            float y = rect.y + 31f;
            float x = 9f;
            float buttonWidth = (rect.width - x * 2f - gap * 2f) / 3f;
            float buttonH = Mathf.Clamp(rect.height * 0.115f, 25f, 30f);
            for (int i = 0; i < buttons.Length; i++)
            {
                int row = i / 3, col = i % 3;
                Rect b = new Rect(rect.x + x + col * (buttonWidth + gap), y + row * (buttonH + gap), buttonWidth, buttonH);
                GUIContent content = RtsUiIconRegistry.ContentWithText(ActionIconV16(buttons[i].Label), buttons[i].Label, ActionTooltipV30(buttons[i].Label));
                if (GUI.Button(b, content, compactButtonStyleV26)) buttons[i].Callback?.Invoke();
            }
        }

        /// <summary>
        /// Both setters save PlayerPrefs immediately so the collapse state survives a restart.
        /// </summary>
        private void SetUnitActionsVisibleV27(bool value) { unitActionsVisibleV27 = value; PlayerPrefs.SetInt(UnitActionVisibleKeyV27, value ? 1 : 0); PlayerPrefs.Save(); }
        private void SetBuildingActionsVisibleV27(bool value) { buildingActionsVisibleV27 = value; PlayerPrefs.SetInt(BuildingActionVisibleKeyV27, value ? 1 : 0); PlayerPrefs.Save(); }

        /// <summary>
        /// Closing also empties lastRect, so IsGuiPointInside stops reporting the card right away
        /// rather than on the next drawn pass.
        /// </summary>
        private void SetUnitPanelVisibleV18(bool value)
        {
            unitPanelVisibleV18 = value;
            if (!value) lastRect = new Rect();
        }

        private void SetBuildingPanelVisibleV18(bool value)
        {
            buildingPanelVisibleV18 = value;
            if (!value) lastRect = new Rect();
        }

        /// <summary>
        /// Columns are floor(width / 135), clamped to 2-4, so a 473 px area gets 3 columns. Buttons
        /// are 30 px tall and start 34 px down, below the caller's title.
        /// </summary>
        private void DrawButtonGrid(Rect rect, ActionButton[] buttons)
        {
            int cols = Mathf.Max(2, Mathf.Min(4, Mathf.FloorToInt(rect.width / 135f)));
            float gap = 5f;
            float y = rect.y + 34f;
            float x = 10f;
            float buttonWidth = (rect.width - x * 2f - gap * (cols - 1)) / cols;
            float buttonH = 30f;
            for (int i = 0; i < buttons.Length; i++)
            {
                int row = i / cols, col = i % cols;
                Rect b = new Rect(rect.x + x + col * (buttonWidth + gap), y + row * (buttonH + gap), buttonWidth, buttonH);
                GUIContent content = RtsUiIconRegistry.ContentWithText(ActionIconV16(buttons[i].Label), buttons[i].Label, ActionTooltipV30(buttons[i].Label));
                if (GUI.Button(b, content, compactBuildingButtonStyleV26)) buttons[i].Callback?.Invoke();
            }
        }

        /// <summary>
        /// Reacts only to a left MouseDown inside the rect. One click switches to single-unit mode,
        /// inspects the unit and moves the camera. A double click (clickCount of 2 or more) also
        /// makes it the only selection. The event is consumed either way.
        /// </summary>
        private void HandleUnitCardClick(Rect rect, RtsUnit unit)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0) return;
            if (!rect.Contains(e.mousePosition) || unit == null) return;
            groupModeV27 = false;
            inspectedUnitV26 = unit;
            FocusObjectV101(unit.gameObject, unit.transform.position);
            if (e.clickCount >= 2)
            {
                selection.SelectOnlyUnit(unit);
                inspectedUnitV26 = unit;
                Notify("Đã chọn riêng " + FriendlyUnitName(unit.Role));
            }
            e.Use();
        }

        /// <summary>
        /// Same click rules as for units, but there is no inspected-unit state for buildings.
        /// </summary>
        private void HandleBuildingCardClick(Rect rect, RtsBuilding building)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0) return;
            if (!rect.Contains(e.mousePosition) || building == null) return;
            FocusObjectV101(building.gameObject, building.transform.position);
            if (e.clickCount >= 2)
            {
                selection.SelectOnlyBuilding(building);
                Notify("Đã chọn riêng " + FriendlyBuildingName(building.Type));
            }
            e.Use();
        }

        /// <summary>
        /// In multi-map mode the passage controller handles the focus first and may switch maps.
        /// Only when it declines, or multi-map mode is off, does the plain camera focus run.
        /// </summary>
        private void FocusObjectV101(GameObject target, Vector3 worldPosition)
        {
            if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null && RtsMultiMapPassageController.Instance.FocusObjectV101(target, worldPosition))
            {
                Notify("Đã chuyển map và đến " + FormatPosition(worldPosition));
                return;
            }
            FocusAt(worldPosition);
        }

        private void FocusAt(Vector3 worldPosition)
        {
            // When no camera controller was supplied, the camera does not move.
            cameraController?.FocusAt(worldPosition);
            Notify("Camera đã đến " + FormatPosition(worldPosition));
        }

        /// <summary>
        /// The labels must match the roles in QueueDefaultTraining: town centers and cooperatives
        /// train workers, barracks swordsmen, stables cavalry, temples healers, siege workshops
        /// siege units.
        /// </summary>
        private static string DefaultTrainingButtonLabel(RtsBuilding building)
        {
            if (building == null) return "HUẤN LUYỆN";
            if (building.Type == RtsBuildingType.TownCenter || building.Type == RtsBuildingType.Cooperative) return "HUẤN LUYỆN\nNÔNG DÂN";
            switch (building.Type)
            {
                case RtsBuildingType.Barracks: return "HUẤN LUYỆN\nKIẾM SĨ";
                case RtsBuildingType.Stable: return "HUẤN LUYỆN\nKỴ BINH";
                case RtsBuildingType.Temple: return "HUẤN LUYỆN\nQUÂN Y";
                case RtsBuildingType.SiegeWorkshop: return "HUẤN LUYỆN\nCÔNG THÀNH";
                case RtsBuildingType.Harbor: return "ĐÓNG THUYỀN";
                default: return "HUẤN LUYỆN";
            }
        }

        /// <summary>
        /// A nullable role stands for "no default unit". Both that case and a refused queue request
        /// show the same notice.
        /// </summary>
        private static void QueueDefaultTraining(RtsBuilding building)
        {
            RtsUnitRole? role;
            switch (building.Type)
            {
                case RtsBuildingType.TownCenter: role = RtsUnitRole.Worker; break;
                case RtsBuildingType.Cooperative: role = RtsUnitRole.Worker; break;
                case RtsBuildingType.Barracks: role = RtsUnitRole.Swordsman; break;
                case RtsBuildingType.Stable: role = RtsUnitRole.Cavalry; break;
                case RtsBuildingType.Temple: role = RtsUnitRole.Healer; break;
                case RtsBuildingType.SiegeWorkshop: role = RtsUnitRole.Siege; break;
                default: role = null; break;
            }
            if (role == null || !building.TryQueueUnit(role.Value)) { Notify("Công trình này chưa thể huấn luyện"); return; }
            Notify("Đã thêm " + FriendlyUnitName(role.Value) + " vào hàng đợi");
        }

        /// <summary>
        /// Looks up the sprite key for the role and current faction. A missing asset gives an empty
        /// key, which leads to the placeholder before any atlas field is read. Columns and rows are
        /// forced to at least 1, and the cell indices are clamped into range.
        /// </summary>
        private static void DrawUnitImage(Rect rect, RtsUnit unit)
        {
            RtsFaction faction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.HanCourt;
            UnitVisualAssetDataRecord asset = ThreeKingdomsGameData.GetUnitVisualAsset(unit.Role, faction);
            string key = asset != null ? asset.spriteKey : string.Empty;
            Texture2D tex = LoadTexture(key);
            if (tex == null) { DrawPlaceholder(rect, FriendlyUnitName(unit.Role)); return; }
            int cols = Mathf.Max(1, asset.atlasColumns), rows = Mathf.Max(1, asset.atlasRows);
            int col = Mathf.Clamp(asset.atlasColumn, 0, cols - 1), row = Mathf.Clamp(asset.atlasRow, 0, rows - 1);
            // Use the exported UV cell.
            Rect uv = new Rect(col / (float)cols, 1f - ((row + 1) / (float)rows), 1f / cols, 1f / rows);
            GUI.DrawTextureWithTexCoords(rect, tex, uv, true);
        }

        private static void DrawBuildingImage(Rect rect, RtsBuilding building)
        {
            RtsFaction faction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.HanCourt;
            BuildingVisualAssetDataRecord asset = ThreeKingdomsGameData.GetBuildingVisualAsset(building.Type, faction);
            // Prefers the preview image, falls back to the sprite key, and uses null when no asset
            // exists.
            Texture2D tex = LoadTexture(asset != null && !string.IsNullOrWhiteSpace(asset.previewKey) ? asset.previewKey : asset != null ? asset.spriteKey : null);
            if (tex != null) { GUI.DrawTexture(rect, tex, ScaleMode.ScaleToFit, true); return; }
            DrawPlaceholder(rect, FriendlyBuildingName(building.Type));
        }

        /// <summary>
        /// Turns an asset path into a Resources.Load path. It normalises slashes, drops everything
        /// up to and including "Resources/", and strips an extension only when the dot follows the
        /// last slash. "Assets/Art/Resources/Units/spear.png" becomes "Units/spear". A path that
        /// does not load gives null.
        /// </summary>
        private static Texture2D LoadTexture(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string path = key.Replace("\\", "/").Trim();
            int resourcesIndex = path.IndexOf("Resources/", StringComparison.OrdinalIgnoreCase);
            if (resourcesIndex >= 0) path = path.Substring(resourcesIndex + "Resources/".Length);
            int dot = path.LastIndexOf('.');
            if (dot > path.LastIndexOf('/')) path = path.Substring(0, dot);
            return Resources.Load<Texture2D>(path);
        }

        private static void DrawPlaceholder(Rect rect, string label)
        {
            Color old = GUI.color;
            GUI.color = new Color(0.12f, 0.14f, 0.14f, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
            // Builds a new style on every call, so each placeholder draws white, bold, centred
            // text whatever the caller's styles are.
            GUIStyle s = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            s.normal.textColor = Color.white;
            GUI.Label(rect, label, s);
        }


        /// <summary>
        /// A fixed 430x218 popup. It stops drawing on the first pass after the node is depleted,
        /// and it is placed 18 px from the click, kept 10 px from the sides, 70 px from the top and
        /// 20 px from the bottom.
        /// </summary>
        private void DrawResourceInfoFloatV130()
        {
            if (resourceInfoV130 == null || resourceInfoV130.IsDepleted) return;
            float width = 430f, height = 218f;
            float x = Mathf.Clamp(resourceInfoGuiPosV130.x + 18f, 10f, Screen.width - width - 10f);
            float y = Mathf.Clamp(resourceInfoGuiPosV130.y + 18f, 70f, Screen.height - height - 20f);
            Rect rect = new Rect(x, y, width, height);
            DrawCard(rect);
            RtsResourceFieldIdentityV131 identity = resourceInfoV130.GetComponent<RtsResourceFieldIdentityV131>();
            string title = identity != null && !string.IsNullOrEmpty(identity.DisplayName) ? identity.DisplayName : FriendlyResourceNameV130(resourceInfoV130.Type);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 7f, rect.width - 52f, 24f), title, titleStyle);
            // Returns at once so nothing else is drawn from the cleared node.
            if (GUI.Button(new Rect(rect.xMax - 38f, rect.y + 7f, 28f, 24f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng card tài nguyên", "X"), compactButtonStyleV26)) { resourceInfoV130 = null; return; }
            float pct = resourceInfoV130.InitialCapacity > 0 ? resourceInfoV130.Remaining / (float)resourceInfoV130.InitialCapacity : 0f;
            DrawHealthBarV45(new Rect(rect.x + 12f, rect.y + 38f, rect.width - 24f, 9f), resourceInfoV130.Remaining, resourceInfoV130.InitialCapacity);
            // Counts player workers whose gather target is this node by scanning every unit in the
            // scene on each GUI pass.
            int workerCount = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && u.IsGathering && u.GatherTarget == resourceInfoV130);
            // A node at 15% or less is nearly empty, and 40% or less is low. 300 of 1000 remaining
            // gives 0.30, which shows as low.
            string status = pct <= 0.15f ? "SẮP CẠN" : pct <= 0.40f ? "TRỮ LƯỢNG THẤP" : "CÓ THỂ THU THẬP";
            StatTileV47[] tiles = new[]
            {
                new StatTileV47(ResourceIconV47(resourceInfoV130.Type), resourceInfoV130.Remaining + " / " + resourceInfoV130.InitialCapacity, "Trữ lượng hiện tại / ban đầu • " + Mathf.RoundToInt(pct*100f) + "%"),
                new StatTileV47(UiIconId.WorkerCount, workerCount.ToString(), "Số worker của người chơi hiện đang khai thác node này"),
                new StatTileV47(UiIconId.Information, status, "Trạng thái trữ lượng tài nguyên"),
                new StatTileV47(UiIconId.Map, FriendlyMapNameV130(resourceInfoV130.transform.position), "Bản đồ / thành hiện tại"),
                new StatTileV47(UiIconId.Position, FormatPosition(resourceInfoV130.transform.position), "Tọa độ mục tiêu")
            };
            DrawStatTilesV47(new Rect(rect.x + 12f, rect.y + 56f, rect.width - 24f, 93f), tiles);
            if (GUI.Button(new Rect(rect.x + 12f, rect.yMax - 47f, 130f, 32f), RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "ĐẾN VỊ TRÍ", "Đưa camera tới tài nguyên này"), buttonStyle))
                FocusObjectV101(resourceInfoV130.gameObject, resourceInfoV130.transform.position);
            GUI.Label(new Rect(rect.x + 152f, rect.yMax - 44f, rect.width - 164f, 28f), "RESOURCE CONTEXT • icon/tooltip V47", smallStyle);
        }

        /// <summary>
        /// Maps each known resource type to its icon. Any other type gets the generic amount icon.
        /// </summary>
        private static UiIconId ResourceIconV47(ResourceType type)
        {
            switch (type) { case ResourceType.Food: return UiIconId.Food; case ResourceType.Wood: return UiIconId.Wood; case ResourceType.Gold: return UiIconId.Gold; case ResourceType.Silver: return UiIconId.Silver; case ResourceType.Stone: return UiIconId.Stone; case ResourceType.Iron: return UiIconId.Iron; case ResourceType.Herbs: return UiIconId.Herbs; default: return UiIconId.ResourceAmount; }
        }

        /// <summary>
        /// Drops the popup and its group once the target dies, and prunes dead units from the group
        /// on each pass. The size is forced back to 470x270 before dragging.
        /// </summary>
        private void DrawEnemyUnitInfoV48()
        {
            if (enemyUnitInfoV48 == null || !enemyUnitInfoV48.IsAlive) { enemyUnitInfoV48 = null; enemyGroupInfoV48.Clear(); return; }
            enemyGroupInfoV48.RemoveAll(u => u == null || !u.IsAlive);
            enemyUnitRectV32.width = 470f; enemyUnitRectV32.height = 270f;
            enemyUnitRectV32 = HandleEnemyDragV32(enemyUnitRectV32, ref draggingEnemyUnitV32);
            Rect rect = enemyUnitRectV32;
            DrawCard(rect);
            string unitName = FriendlyUnitName(enemyUnitInfoV48.Role);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 7f, rect.width - 54f, 24f), new GUIContent("ĐỊCH • " + unitName + " • NHÓM " + Mathf.Max(1, enemyGroupInfoV48.Count), "Kéo thanh tiêu đề để di chuyển card quân địch"), titleStyle);
            if (GUI.Button(new Rect(rect.xMax - 38f, rect.y + 7f, 28f, 24f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng card quân địch", "X"), compactButtonStyleV26)) { enemyUnitInfoV48 = null; enemyGroupInfoV48.Clear(); return; }
            Rect thumb = new Rect(rect.x + 12f, rect.y + 38f, 92f, 118f);
            GUI.Box(thumb, GUIContent.none, panelStyle);
            DrawUnitImage(new Rect(thumb.x + 5f, thumb.y + 5f, thumb.width - 10f, thumb.height - 10f), enemyUnitInfoV48);
            DrawHealthBarV45(new Rect(thumb.x + 8f, thumb.yMax - 12f, thumb.width - 16f, 7f), enemyUnitInfoV48.Health, enemyUnitInfoV48.MaxHealth);
            Rect info = new Rect(rect.x + 110f, rect.y + 38f, Mathf.Min(220f, rect.width - 122f), 118f);
            GUI.Box(info, GUIContent.none, panelStyle);
            // Falls back to the target alone when the group is empty, so the averages never run on
            // an empty list.
            List<RtsUnit> group = enemyGroupInfoV48.Count > 0 ? enemyGroupInfoV48 : new List<RtsUnit> { enemyUnitInfoV48 };
            float atk = group.Average(u => u.DisplayAttackPower), def = group.Average(u => u.DisplayDefensePower), range = group.Average(u => u.DisplayAttackRange), speed = group.Average(u => u.DisplayMoveSpeed);
            DrawStatTilesV47(new Rect(info.x + 6f, info.y + 6f, info.width - 12f, info.height - 12f), new[]
            {
                new StatTileV47(UiIconId.Health, $"{Mathf.CeilToInt(enemyUnitInfoV48.Health)}/{Mathf.CeilToInt(enemyUnitInfoV48.MaxHealth)}", "HP mục tiêu đang quan sát"),
                new StatTileV47(UiIconId.Army, group.Count.ToString(), "Số quân địch gần mục tiêu trong cụm quan sát"),
                new StatTileV47(UiIconId.Attack, atk.ToString("0.0"), "ATK trung bình quan sát được"),
                new StatTileV47(UiIconId.Defense, def.ToString("0.0"), "DEF trung bình quan sát được"),
                new StatTileV47(UiIconId.Range, range.ToString("0.0"), "Tầm đánh trung bình"),
                new StatTileV47(UiIconId.Speed, speed.ToString("0.0"), "Tốc độ di chuyển trung bình")
            });
            Rect status = new Rect(rect.x + 12f, rect.y + 164f, rect.width - 24f, 60f);
            GUI.Box(status, GUIContent.none, panelStyle);
            // The status text can be taller than the 60 px box, so it sits in a scroll view with
            // 94 px of content.
            enemyStatsScrollV48 = GUI.BeginScrollView(status, enemyStatsScrollV48, new Rect(0f, 0f, status.width - 18f, 94f));
            GUI.Label(new Rect(8f, 4f, status.width - 34f, 82f), "TEAM: " + enemyUnitInfoV48.Team + " • FORCE: " + enemyUnitInfoV48.ForceSlotIndexV4 + "\nMAP: " + FriendlyMapNameV130(enemyUnitInfoV48.transform.position) + " • VỊ TRÍ: " + FormatPosition(enemyUnitInfoV48.transform.position) + "\nTRẠNG THÁI: " + FriendlyCommandV130(enemyUnitInfoV48.CurrentCommandName), compactInfoStyleV32);
            GUI.EndScrollView();
            if (GUI.Button(new Rect(rect.x + 12f, rect.yMax - 38f, 128f, 28f), RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "XEM", "Đưa camera tới quân địch"), buttonStyle)) FocusObjectV101(enemyUnitInfoV48.gameObject, enemyUnitInfoV48.transform.position);
            GUI.Label(new Rect(rect.x + 150f, rect.yMax - 36f, rect.width - 162f, 26f), "ENEMY INTEL • chỉ hiển thị dữ liệu hiện có trong runtime", smallStyle);
        }

        /// <summary>
        /// Same lifecycle as the unit popup: it closes itself when the building dies, and its size
        /// is forced to 480x272.
        /// </summary>
        private void DrawEnemyBuildingInfoV49()
        {
            if (enemyBuildingInfoV49 == null || !enemyBuildingInfoV49.IsAlive) { enemyBuildingInfoV49 = null; return; }
            enemyBuildingRectV32.width = 480f; enemyBuildingRectV32.height = 272f;
            enemyBuildingRectV32 = HandleEnemyDragV32(enemyBuildingRectV32, ref draggingEnemyBuildingV32);
            Rect rect = enemyBuildingRectV32;
            DrawCard(rect);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 7f, rect.width - 54f, 24f), new GUIContent("CÔNG TRÌNH ĐỊCH • " + FriendlyBuildingName(enemyBuildingInfoV49.Type), "Kéo thanh tiêu đề để di chuyển card công trình địch"), titleStyle);
            if (GUI.Button(new Rect(rect.xMax - 38f, rect.y + 7f, 28f, 24f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng card nhà địch", "X"), compactButtonStyleV26)) { enemyBuildingInfoV49 = null; return; }
            Rect thumb = new Rect(rect.x + 12f, rect.y + 38f, 96f, 126f);
            GUI.Box(thumb, GUIContent.none, panelStyle);
            DrawBuildingImage(new Rect(thumb.x + 5f, thumb.y + 5f, thumb.width - 10f, thumb.height - 10f), enemyBuildingInfoV49);
            DrawHealthBarV45(new Rect(thumb.x + 8f, thumb.yMax - 12f, thumb.width - 16f, 7f), enemyBuildingInfoV49.Health, enemyBuildingInfoV49.MaxHealth);
            Rect stats = new Rect(rect.x + 114f, rect.y + 38f, Mathf.Min(230f, rect.width - 126f), 126f);
            GUI.Box(stats, GUIContent.none, panelStyle);
            enemyBuildingScrollV49 = GUI.BeginScrollView(stats, enemyBuildingScrollV49, new Rect(0f, 0f, stats.width - 18f, 188f));
            DrawStatTilesV47(new Rect(6f, 6f, stats.width - 30f, 176f), new[]
            {
                new StatTileV47(UiIconId.Health, $"{Mathf.CeilToInt(enemyBuildingInfoV49.Health)}/{Mathf.CeilToInt(enemyBuildingInfoV49.MaxHealth)}", "HP hiện tại / HP tối đa của công trình địch"),
                new StatTileV47(UiIconId.Defense, enemyBuildingInfoV49.DisplayDefensePower.ToString("0.0"), "Phòng thủ công trình"),
                new StatTileV47(UiIconId.Attack, enemyBuildingInfoV49.DisplayAttackPower.ToString("0.0"), "Sức tấn công nếu công trình có khả năng chiến đấu"),
                new StatTileV47(UiIconId.Range, enemyBuildingInfoV49.DisplayAttackRange.ToString("0.0"), "Tầm đánh của công trình"),
                new StatTileV47(UiIconId.Level, "Lv " + enemyBuildingInfoV49.UpgradeLevel, "Cấp nâng cấp công trình"),
                new StatTileV47(UiIconId.Enemy, enemyBuildingInfoV49.Team.ToString(), "Phe sở hữu runtime"),
                new StatTileV47(UiIconId.Map, FriendlyMapNameV130(enemyBuildingInfoV49.transform.position), "Bản đồ hiện tại"),
                new StatTileV47(UiIconId.Position, FormatPosition(enemyBuildingInfoV49.transform.position), "Tọa độ công trình")
            });
            GUI.EndScrollView();
            // Under construction is checked before damaged, so a damaged building that is still
            // being built shows as under construction.
            string dmg = enemyBuildingInfoV49.IsUnderConstruction ? "ĐANG XÂY" : enemyBuildingInfoV49.IsDamaged ? "ĐÃ HƯ HẠI" : "NGUYÊN VẸN";
            GUI.Label(new Rect(rect.x + 12f, rect.y + 172f, rect.width - 24f, 34f), "TRẠNG THÁI: " + dmg + " • " + (enemyBuildingInfoV49.DisplayAttackPower > 0f ? "CÓ KHẢ NĂNG PHÒNG THỦ" : "KHÔNG CÓ HỎA LỰC"), textStyle);
            if (GUI.Button(new Rect(rect.x + 12f, rect.yMax - 39f, 128f, 29f), RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "XEM", "Đưa camera tới công trình địch"), buttonStyle))
                FocusObjectV101(enemyBuildingInfoV49.gameObject, enemyBuildingInfoV49.transform.position);
            GUI.Label(new Rect(rect.x + 150f, rect.yMax - 37f, rect.width - 162f, 28f), "ENEMY BUILDING CONTEXT • V49", smallStyle);
        }

        /// <summary>
        /// The drag handle is a 32 px title strip minus 46 px for the close button, with a minimum
        /// of 70 px. Each popup passes its own flag by ref, while the offset field is shared, which
        /// works because only one enemy popup can be open. The result is always clamped, so a
        /// smaller screen pulls the popup back into view.
        /// </summary>
        private Rect HandleEnemyDragV32(Rect rect, ref bool dragging)
        {
            Event e = Event.current;
            Rect title = new Rect(rect.x, rect.y, Mathf.Max(70f, rect.width - 46f), 32f);
            if (e != null && e.type == EventType.MouseDown && e.button == 0 && title.Contains(e.mousePosition)) { dragging = true; enemyDragOffsetV32 = e.mousePosition - rect.position; e.Use(); }
            if (e != null && e.type == EventType.MouseDrag && dragging) { rect.position = e.mousePosition - enemyDragOffsetV32; rect = ClampToScreenV12(rect); e.Use(); }
            if (e != null && e.type == EventType.MouseUp && dragging) { dragging = false; e.Use(); }
            return ClampToScreenV12(rect);
        }

        private static Vector2 ClampPopupPositionV32(Vector2 pos, Vector2 size)
        {
            // Uses the same margins as ClampToScreenV12, but for a position and size, since the
            // popups are placed before their rects are updated.
            return new Vector2(Mathf.Clamp(pos.x, 4f, Mathf.Max(4f, Screen.width - size.x - 4f)), Mathf.Clamp(pos.y, 66f, Mathf.Max(66f, Screen.height - size.y - 8f)));
        }

        /// <summary>
        /// Asks RtsTrueMultiMapV28 for the region first. When that gives nothing, it takes the
        /// passage region whose center is nearest by squared distance. Known ids get fixed names;
        /// "capital_slot_3" becomes "THÀNH 3", and "north_pass" becomes "NORTH PASS".
        /// </summary>
        private static string FriendlyMapNameV130(Vector3 pos)
        {
            string region = null;
            if (RtsTrueMultiMapV28.Instance != null) region = RtsTrueMultiMapV28.Instance.RegionFor(pos);
            if (string.IsNullOrEmpty(region) && RtsMultiMapPassageController.Instance != null)
            {
                var nearest = RtsMultiMapPassageController.Instance.Regions.OrderBy(x => (x.Center - pos).sqrMagnitude).FirstOrDefault();
                region = nearest != null ? nearest.Id : null;
            }
            if (string.IsNullOrEmpty(region)) return "KHÔNG XÁC ĐỊNH";
            if (string.Equals(region, "central", StringComparison.OrdinalIgnoreCase)) return "ĐẠI CHIẾN TRƯỜNG";
            if (string.Equals(region, "capital_player", StringComparison.OrdinalIgnoreCase)) return "THÀNH CHÍNH";
            if (string.Equals(region, "capital_enemy", StringComparison.OrdinalIgnoreCase)) return "ĐỊCH THÀNH";
            return region.Replace("capital_slot_", "THÀNH ").Replace('_', ' ').ToUpperInvariant();
        }

        /// <summary>
        /// "Gather " is 7 characters long, so "Gather Wood" becomes THU THẬP plus "WOOD". Unknown
        /// commands are shown upper-cased as they are.
        /// </summary>
        private static string FriendlyCommandV130(string command)
        {
            if (string.IsNullOrEmpty(command)) return "ĐỨNG YÊN";
            if (command.StartsWith("Gather ")) return "THU THẬP " + command.Substring(7).ToUpperInvariant();
            if (command == "Return Resource") return "MANG TÀI NGUYÊN VỀ KHO";
            if (command == "Farm Work") return "LÀM RUỘNG";
            if (command == "Build") return "XÂY DỰNG";
            if (command == "Repair") return "SỬA CHỮA";
            if (command == "Move") return "ĐANG DI CHUYỂN";
            if (command == "Idle") return "ĐỨNG YÊN";
            return command.ToUpperInvariant();
        }

        /// <summary>
        /// Unknown resource types fall back to their enum name upper-cased.
        /// </summary>
        private static string FriendlyResourceNameV130(ResourceType type)
        {
            switch (type) { case ResourceType.Food: return "LƯƠNG THỰC"; case ResourceType.Wood: return "GỖ"; case ResourceType.Gold: return "VÀNG"; case ResourceType.Silver: return "BẠC"; case ResourceType.Stone: return "ĐÁ / THIẾC"; case ResourceType.Iron: return "SẮT"; case ResourceType.Herbs: return "DƯỢC LIỆU"; default: return type.ToString().ToUpperInvariant(); }
        }

        /// <summary>
        /// Resets GUI.color to white afterwards rather than restoring the previous color.
        /// </summary>
        private void DrawCard(Rect rect)
        {
            GUI.color = new Color(0.055f, 0.045f, 0.032f, 0.98f);
            GUI.Box(rect, GUIContent.none, panelStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The null check on panelStyle means the styles are built once per instance, on the first
        /// OnGUI pass. Each derived style copies its parent when created, so textStyle must exist
        /// before smallStyle, and smallStyle before centerStyle.
        /// </summary>
        private void EnsureStyles()
        {
            if (panelStyle != null) return;
            panelStyle = new GUIStyle(GUI.skin.box);
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = new Color(1f, 0.82f, 0.38f);
            textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            textStyle.normal.textColor = Color.white;
            smallStyle = new GUIStyle(textStyle) { fontSize = 11, fontStyle = FontStyle.Bold };
            compactInfoStyleV32 = new GUIStyle(textStyle) { fontSize = 10, wordWrap = true, clipping = TextClipping.Clip };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = true };
            compactButtonStyleV26 = new GUIStyle(buttonStyle) { fontSize = 8, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleCenter, imagePosition = ImagePosition.ImageLeft, padding = new RectOffset(4, 4, 2, 2) };
            compactBuildingButtonStyleV26 = new GUIStyle(compactButtonStyleV26) { fontSize = 8 };
            buttonStyle.normal.textColor = Color.white;
            buttonStyle.hover.textColor = Color.white;
            buttonStyle.active.textColor = Color.white;
            buttonStyle.focused.textColor = Color.white;
            centerStyle = new GUIStyle(smallStyle) { alignment = TextAnchor.MiddleCenter };
            thumbnailStyle = new GUIStyle(smallStyle) { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, fontSize = 10 };
        }

        /// <summary>
        /// Shows only x and z, the ground plane, rounded to whole numbers. (12.6, 3, -4.2) shows as
        /// "(13, -4)".
        /// </summary>
        private static string FormatPosition(Vector3 p) { return "(" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")"; }

        /// <summary>
        /// Unknown roles fall back to their enum name upper-cased.
        /// </summary>
        private static string FriendlyUnitName(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.Worker: return "NÔNG DÂN";
                case RtsUnitRole.Swordsman: return "KIẾM SĨ";
                case RtsUnitRole.FemaleSwordsman: return "Nữ Kiếm Binh";
                case RtsUnitRole.FemaleArcher: return "Nữ Cung Binh";
                case RtsUnitRole.Archer: return "CUNG THỦ";
                case RtsUnitRole.Siege: return "KHÍ GIỚI";
                case RtsUnitRole.Cavalry: return "KỴ BINH";
                case RtsUnitRole.Scout: return "TRINH SÁT";
                case RtsUnitRole.Healer: return "QUÂN Y";
                case RtsUnitRole.FemalePikeman: return "Nữ Thương Binh";
                case RtsUnitRole.Pikeman: return "THƯƠNG BINH";
                case RtsUnitRole.Crossbowman: return "NỎ BINH";
                case RtsUnitRole.RoyalGuard: return "CẤM VỆ";
                case RtsUnitRole.IronJuggernaut: return "THIẾT GIÁP";
                case RtsUnitRole.LongbowRanger: return "TRƯỜNG CUNG";
                case RtsUnitRole.SteppeLancer: return "KỴ THƯƠNG";
                default: return role.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Unknown building types fall back to their enum name upper-cased.
        /// </summary>
        private static string FriendlyBuildingName(RtsBuildingType type)
        {
            switch (type)
            {
                case RtsBuildingType.TownCenter: return "THÀNH CHÍNH";
                case RtsBuildingType.House: return "NHÀ DÂN";
                case RtsBuildingType.Barracks: return "TRẠI LÍNH";
                case RtsBuildingType.Stronghold: return "THÀNH TRÌ";
                case RtsBuildingType.Farm: return "NÔNG TRẠI";
                case RtsBuildingType.WatchTower: return "THÁP CANH";
                case RtsBuildingType.Stable: return "CHUỒNG NGỰA";
                case RtsBuildingType.Market: return "CHỢ";
                case RtsBuildingType.Blacksmith: return "LÒ RÈN";
                case RtsBuildingType.Granary: return "KHO LƯƠNG";
                case RtsBuildingType.LumberCamp: return "TRẠI GỖ";
                case RtsBuildingType.MiningCamp: return "TRẠI MỎ";
                case RtsBuildingType.Temple: return "THÁI HỌC";
                case RtsBuildingType.SiegeWorkshop: return "XƯỞNG CÔNG THÀNH";
                case RtsBuildingType.Gate: return "CỔNG";
                case RtsBuildingType.Wonder: return "KỲ QUAN";
                case RtsBuildingType.RecruitmentHall: return "CHIÊU HIỀN QUÁN";
                case RtsBuildingType.HouseholdOffice: return "HỘ TÀO";
                case RtsBuildingType.Armory: return "QUÂN KHÍ";
                case RtsBuildingType.Cooperative: return "HỢP TÁC XÃ";
                case RtsBuildingType.AgriculturalExtensionCenter: return "KHUYẾN NÔNG TRANG";
                default: return type.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Every panel notice is an info message shown for 2 seconds.
        /// </summary>
        private static void Notify(string message) { RtsTopNotification.Show(message, RtsNotificationType.Info, 2f); }

        /// <summary>
        /// The label is also the key for the icon and tooltip lookups, so changing a label's text
        /// can change its icon and tooltip. The callback may be null, which makes the button do
        /// nothing.
        /// </summary>
        private readonly struct ActionButton
        {
            public readonly string Label;
            public readonly Action Callback;
            public ActionButton(string label, Action callback) { Label = label; Callback = callback; }
        }
    }
}
