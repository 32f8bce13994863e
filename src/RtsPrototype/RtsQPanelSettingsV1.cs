/*
 * Holds the player's panel-hiding and click-card preferences in one scene-wide instance, loading
 * them from PlayerPrefs in Awake and writing them back only when SavePreferences is called.
 * Pressing Z with no Ctrl, Alt or Shift, while gameplay UI is visible and settings are closed,
 * hides at most one panel per press by walking a fixed priority list. That list skips panels the
 * player has not opted to hide and panels already hidden. The per-session hidden flags are kept
 * apart from the preferences: Z only sets them, and ResetHiddenState or RestorePanelDefaults
 * clears them. Callers read the results through the ...Hidden properties.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsQPanelSettingsV1 : MonoBehaviour
    {
        /// <summary>
        /// Set by whichever instance ran Awake last. OnDestroy clears it only if it still points at
        /// the destroyed instance, so a replacement instance is not unset.
        /// </summary>
        public static RtsQPanelSettingsV1? Instance { get; private set; }

        /// <summary>
        /// Per-session flags set by Z presses and never persisted. Each Hide... preference only
        /// permits hiding; these record whether the panel is hidden right now.
        /// </summary>
        private bool mtRtsTopHidden;
        private bool unitCardsHidden;
        private bool mtRtsBottomHidden;
        private bool minimapHidden;
        private bool spriteActionHidden;

        /// <summary>
        /// Persisted preferences. Their Set... methods change memory only, so a change is lost on
        /// reload unless SavePreferences runs.
        /// </summary>
        public bool HideMtRtsTop { get; private set; }
        public bool HideBuildingPanel { get; private set; }
        public bool HideUnitCards { get; private set; }
        public bool HideMtRtsBottom { get; private set; }
        public bool HideMinimap { get; private set; }
        public bool HideSpriteActionTest { get; private set; }
        public bool EnableSpriteViewer { get; private set; }

        // Backward-compatible alias: viewer is no longer tied to the global Z hotkey.
        public bool ShowSpriteActionTestByDefault => EnableSpriteViewer;
        public bool AllowUnitViewerButton => EnableSpriteViewer;
        public bool ClickShowUnitCard { get; private set; }
        public bool ClickShowMainBuildingCard { get; private set; }
        public bool ClickShowSmallBuildingCard { get; private set; }
        public bool ClickShowResourceCard { get; private set; }
        public bool ClickShowEnemyCard { get; private set; }

        public bool ResourcesHidden => mtRtsTopHidden;
        /// <summary>
        /// The building panel has no hidden flag here. Z closes it through WorkerBuildMenuOverlay
        /// instead, so this property always reports false.
        /// </summary>
        public bool BuildingsHidden => false;
        public bool UnitCardsHidden => unitCardsHidden;
        public bool BottomPanelsHidden => mtRtsBottomHidden;
        public bool MinimapHidden => minimapHidden;
        public bool SpriteActionTestHidden => spriteActionHidden;

        private void Awake()
        {
            Instance = this;
            HideMtRtsTop = Load("mt_rts_top", false);
            HideBuildingPanel = Load("building", true);
            HideUnitCards = Load("cards", true);
            HideMtRtsBottom = Load("mt_rts_bottom", false);
            HideMinimap = Load("minimap", true);
            HideSpriteActionTest = Load("sprite_action", true);
            EnableSpriteViewer = Load("sprite_viewer_enabled", false);
            ClickShowUnitCard = LoadClick("unit", true);
            ClickShowMainBuildingCard = LoadClick("building_main", true);
            ClickShowSmallBuildingCard = LoadClick("building_small", true);
            ClickShowResourceCard = LoadClick("resource", true);
            ClickShowEnemyCard = LoadClick("enemy", true);
            // Every session starts with all panels shown, whatever happened before the last save.
            ResetHiddenState();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Booleans are stored as ints 1 or 0 under a "RTS.Z." prefix, and any nonzero value reads
        /// back as true. A missing key yields the fallback, for example "minimap" defaults to true.
        /// </summary>
        private static bool Load(string key, bool fallback) => PlayerPrefs.GetInt("RTS.Z." + key, fallback ? 1 : 0) != 0;
        private static void Save(string key, bool value) => PlayerPrefs.SetInt("RTS.Z." + key, value ? 1 : 0);
        private static bool LoadClick(string key, bool fallback) => PlayerPrefs.GetInt("RTS.ClickCard." + key, fallback ? 1 : 0) != 0;
        private static void SaveClick(string key, bool value) => PlayerPrefs.SetInt("RTS.ClickCard." + key, value ? 1 : 0);

        /// <summary>
        /// True only when an instance exists and the flag is set. With no settings object in the
        /// scene, nothing is blocked.
        /// </summary>
        public static bool IsBlocked(bool value) => Instance != null && value;

        private void Update()
        {
            // Z lúc này lại chỉ đóng chức năng. Khi đã tắt thì không bật UI lại bằng phím Z.
            if (!RtsGameplayUiGate.Visible) return;

            // Any held modifier cancels the Z shortcut, so Ctrl+Z, Shift+Z and similar
            // combinations pass through without hiding a panel.
            bool modifierHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                                Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.Z) && !modifierHeld && !RtsUiWindowManager.IsSettingsOpen)
            {
                HideOneSelectedPanel();
            }
        }

        /// <summary>
        /// Tries the panels in a fixed order and returns after the first one it hides. With default
        /// preferences, top and bottom are not hideable. The first press hides the minimap, and the
        /// next hides the build menu if it is open. Once every eligible panel is hidden, further
        /// presses do nothing.
        /// </summary>
        private void HideOneSelectedPanel()
        {
            if (HideMtRtsTop && !mtRtsTopHidden)
            {
                mtRtsTopHidden = true;
                Notify("Đã ẩn MT RTS top");
                return;
            }
            if (HideMinimap && !minimapHidden)
            {
                minimapHidden = true;
                Notify("Đã ẩn Mini-map");
                return;
            }
            // Panel RTS trái đảm nhận chọn skin/build/info. Ẩn nó bằng cùng phím Z.
            if (HideBuildingPanel && WorkerBuildMenuOverlay.IsOpen)
            {
                WorkerBuildMenuOverlay.HideFromZ();
                Notify("Đã ẩn Bảng xây dựng");
                return;
            }
            // Unit cards count only when something is selected, so Z skips to the next panel
            // instead of hiding an empty card area.
            if (HideUnitCards && !unitCardsHidden && IsUnitCardLikelyVisible())
            {
                unitCardsHidden = true;
                Notify("Đã ẩn Card lính / panel chọn quân");
                return;
            }
            if (HideSpriteActionTest && !spriteActionHidden && RtsSoldier3DTestPanelV209.IsPanelCurrentlyAvailable)
            {
                spriteActionHidden = true;
                Notify("Đã đóng nhanh Unit Viewer");
                return;
            }
            // Last in the order, so there is no return. If this branch also fails, the press has
            // no effect and shows no notification.
            if (HideMtRtsBottom && !mtRtsBottomHidden)
            {
                mtRtsBottomHidden = true;
                Notify("Đã ẩn MT RTS bottom");
            }
        }

        /// <summary>
        /// Searches the scene on every call, which happens only on a Z press. It returns false when
        /// no selection controller exists; otherwise it returns true if units, a building or a boat
        /// are selected.
        /// </summary>
        private static bool IsUnitCardLikelyVisible()
        {
            RtsSelectionController? controller = FindAnyObjectByType<RtsSelectionController>();
            if (controller == null) return false;
            return controller.SelectedCount > 0 || controller.SelectedBuilding != null || RtsNavalCommandV135.SelectedBoat != null;
        }

        /// <summary>
        /// Appends a fixed suffix to every message and shows it as an Info notification, passing
        /// 1.8f as the last argument.
        /// </summary>
        private static void Notify(string text) => RtsTopNotification.Show(text + " • Z chỉ ẩn, không gọi lại panel", RtsNotificationType.Info, 1.8f);

        /// <summary>
        /// Clears only the session flags. Preferences and the build-menu overlay state are left as
        /// they are.
        /// </summary>
        public void ResetHiddenState()
        {
            mtRtsTopHidden = false;
            unitCardsHidden = false;
            mtRtsBottomHidden = false;
            minimapHidden = false;
            spriteActionHidden = false;
        }

        public void SetHideMtRtsTop(bool value) => HideMtRtsTop = value;
        /// <summary>
        /// Alias setter that writes the same HideMtRtsTop preference as SetHideMtRtsTop.
        /// </summary>
        public void SetHideResourcePanel(bool value) => HideMtRtsTop = value;
        public void SetHideBuildingPanel(bool value) => HideBuildingPanel = value;
        public void SetHideUnitCards(bool value) => HideUnitCards = value;
        public void SetHideMtRtsBottom(bool value) => HideMtRtsBottom = value;
        public void SetHideBottomPanels(bool value) => HideMtRtsBottom = value;
        public void SetHideMinimap(bool value) => HideMinimap = value;

        public void SetHideSpriteActionTest(bool value) => HideSpriteActionTest = value;

        /// <summary>
        /// Disabling the viewer clears its hidden flag and closes it, so enabling it again starts
        /// from a not-hidden state.
        /// </summary>
        public void SetEnableSpriteViewer(bool value)
        {
            EnableSpriteViewer = value;
            if (!value)
            {
                spriteActionHidden = false;
                RtsSoldier3DTestPanelV209.CloseViewer();
            }
        }

        // Compatibility for older config/sliders.
        public void SetShowSpriteActionTestByDefault(bool value) => SetEnableSpriteViewer(value);
        /// <summary>
        /// Lets an explicit open bypass an earlier Z hide. Z cannot reopen the viewer, but this
        /// call can.
        /// </summary>
        public void RevealSpriteActionTestForExplicitOpen() => spriteActionHidden = false;

        public void SetClickShowUnitCard(bool value) => ClickShowUnitCard = value;
        public void SetClickShowMainBuildingCard(bool value) => ClickShowMainBuildingCard = value;
        public void SetClickShowSmallBuildingCard(bool value) => ClickShowSmallBuildingCard = value;
        public void SetClickShowResourceCard(bool value) => ClickShowResourceCard = value;
        public void SetClickShowEnemyCard(bool value) => ClickShowEnemyCard = value;

        /// <summary>
        /// A null building gives false. Wall, Gate, Farm and WatchTower use the small-building
        /// flag, and every other type uses the main-building flag.
        /// </summary>
        public bool ShouldShowBuildingCardOnLeftClick(RtsBuilding? building)
        {
            if (building == null) return false;
            return IsSmallBuildingForClickCard(building.Type) ? ClickShowSmallBuildingCard : ClickShowMainBuildingCard;
        }

        public static bool IsSmallBuildingForClickCard(RtsBuildingType type)
        {
            return type == RtsBuildingType.Wall ||
                   type == RtsBuildingType.Gate ||
                   type == RtsBuildingType.Farm ||
                   type == RtsBuildingType.WatchTower;
        }

        /// <summary>
        /// Writes every preference under the same keys Awake reads. Session hidden flags are not
        /// saved.
        /// </summary>
        public void SavePreferences()
        {
            Save("mt_rts_top", HideMtRtsTop);
            Save("building", HideBuildingPanel);
            Save("cards", HideUnitCards);
            Save("mt_rts_bottom", HideMtRtsBottom);
            Save("minimap", HideMinimap);
            Save("sprite_action", HideSpriteActionTest);
            Save("sprite_viewer_enabled", EnableSpriteViewer);
            SaveClick("unit", ClickShowUnitCard);
            SaveClick("building_main", ClickShowMainBuildingCard);
            SaveClick("building_small", ClickShowSmallBuildingCard);
            SaveClick("resource", ClickShowResourceCard);
            SaveClick("enemy", ClickShowEnemyCard);
            // Flushes PlayerPrefs to storage right away instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Resets UI layout only: session flags, the build overlay, the viewer panel's state and
        /// position, and, if present, the main command panel expanded. Preferences are untouched.
        /// </summary>
        public void RestorePanelDefaults()
        {
            ResetHiddenState();
            WorkerBuildMenuOverlay.ResetPanelState();
            RtsSoldier3DTestPanelV209.ResetPanelStateAndPosition();
            if (RtsMainCommandPanel.Instance != null) RtsMainCommandPanel.Instance.SetExpanded(true);
        }
    }
}
