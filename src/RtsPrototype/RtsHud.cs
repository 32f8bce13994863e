/*
 * Draws the whole gameplay HUD with Unity's immediate-mode OnGUI and reports which screen points
 * it covers, so world clicks there can be ignored. Initialize hands in the gameplay controllers.
 * Each OnGUI pass then reads their state and draws, in order: a faction picker that blocks
 * everything else until it is confirmed, the resource bar, the right-side command panel with unit,
 * construction and technology tabs, a match-end overlay, either the help sheet or the collapsible
 * overview, and a fallback bottom command bar. Buttons call straight back into those controllers,
 * so the HUD keeps little state of its own beyond window toggles, scroll offsets and lazily built
 * styles. IsScreenPointInside copies the draw rectangles and must be edited together with them.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Single HUD component, reachable through the static Instance. It draws nothing while
    /// GameFlowController.GameplayUiVisible is false.
    /// </summary>
    public sealed class RtsHud : MonoBehaviour
    {
        /// <summary>
        /// Controller references are supplied once by Initialize. Every read below null-checks them
        /// and substitutes a placeholder such as 0, "-" or "Ready", so the HUD can draw before, or
        /// entirely without, any of them.
        /// </summary>
        private RtsSelectionController selection;
        private PlayerEconomy economy;
        private BuildingPlacementController buildings;
        private RtsMatchController match;
        private EnemyAiController enemyAi;
        private GameSaveController saveController;
        private TechnologyController technology;
        private GameFlowController gameFlow;
        private GameStatistics statistics;
        private DayNightController dayNight;
        private UnitAbilityController abilities;
        private RtsCameraController cameraController;
        /// <summary>
        /// These five are looked up by type inside Initialize instead of being passed in. If the
        /// scene creates them later they stay null here, except matchSummary, which the match-end
        /// overlay looks up again.
        /// </summary>
        private StrategicMapController strategy;
        private AgeProgressionController ageProgression;
        private VictoryConditionController victoryConditions;
        private MatchSummaryController matchSummary;
        private FactionController faction;
        /// <summary>
        /// Built once by EnsureStyles on the first OnGUI pass that reaches it. A non-null
        /// titleStyle is the marker that all seven styles exist.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle textStyle;
        private GUIStyle boxStyle;
        private GUIStyle topLabelStyle;
        private GUIStyle topValueStyle;
        private GUIStyle actionTitleStyle;
        private GUIStyle actionDetailStyle;
        /// <summary>
        /// Cached copies of the window manager's visibility flags, refreshed at the start of every
        /// OnGUI pass. IsScreenPointInside reads these cached values, so hit-testing follows
        /// whatever the last drawn pass showed.
        /// </summary>
        private bool showHelp;
        private bool showRecruitment = true;
        /// <summary>
        /// Active tab of the right-side panel: 1 shows the construction grid, 2 the technology
        /// grid, and 0 or any other value shows the unit recruitment grid.
        /// </summary>
        private int commandPanelTab;
        /// <summary>
        /// Scroll offset of the faction list, kept between passes because GUI.BeginScrollView
        /// returns the new offset each call.
        /// </summary>
        private Vector2 factionSelectionScrollV105;
        /// <summary>
        /// Whether the left overview panel is expanded. Awake loads it from PlayerPrefs, and each
        /// toggle writes it back straight away.
        /// </summary>
        private bool empireOverviewExpanded = true;
        private const string EmpireOverviewVisiblePref = "rts.hud.empire.overview.visible";

        // V24: bảng lịch sử hiển thị mốc thời đại, ngày giờ khởi tạo và thời gian chơi hiện tại
        private DateTime historicalSessionCreatedV1;
        /// <summary>
        /// Realtime reading taken in Awake and used as the zero point for played time and the
        /// in-game year. realtimeSinceStartup ignores Time.timeScale, so pausing or changing game
        /// speed does not slow this clock.
        /// </summary>
        private float historicalSessionStartRealtimeV1;
        /// <summary>
        /// Toggled by the age/time button in the top bar; while true, a history popup is drawn
        /// under the bar.
        /// </summary>
        private bool showHistoricalTimeV1;
        /// <summary>
        /// Scroll offset of the unit recruitment grid, preserved between passes like the faction
        /// list offset.
        /// </summary>
        private Vector2 femaleRecruitScrollV4;

        /// <summary>
        /// Static access point used by IsScreenPointInside and other classes. Awake sets it and
        /// OnDestroy clears it.
        /// </summary>
        public static RtsHud Instance { get; private set; }

        /// <summary>
        /// The last HUD to wake becomes Instance. The session start is stamped twice: as a
        /// wall-clock DateTime for display and as realtime seconds for elapsed-time maths. A
        /// missing preference reads as 1, so a first run starts with the overview expanded.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            historicalSessionCreatedV1 = DateTime.Now;
            historicalSessionStartRealtimeV1 = Time.realtimeSinceStartup;
            empireOverviewExpanded = PlayerPrefs.GetInt(EmpireOverviewVisiblePref, 1) != 0;
        }

        /// <summary>
        /// Answers whether a screen-space point (origin bottom-left, as Input.mousePosition gives
        /// it) falls on any HUD element. It returns false when no HUD exists and true anywhere
        /// while settings are open. Otherwise it tests, in turn, the top bar, the external command,
        /// control-group and map-move panels, the fallback command bar, the right panel, the left
        /// panel, and finally the selection context panel.
        /// </summary>
        public static bool IsScreenPointInside(Vector3 screenPoint)
        {
            if (Instance == null)
                return false;

            if (RtsUiWindowManager.IsSettingsOpen)
                return true;

            // GUI rectangles have their origin at the top-left, so y is mirrored. On a
            // 1080-pixel-high screen, a mouse y of 1000 becomes GUI y 80, which is inside the top
            // bar.
            Vector2 guiPoint = new Vector2(screenPoint.x, Screen.height - screenPoint.y);

            // Khu hiển thị tài nguyên phía trên.
            float topWidth = Mathf.Min(1400f, Screen.width - 24f);
            // Uses the same width rule as DrawTopBar but is 68 high instead of 62, so a thin strip
            // just under the bar also counts as HUD.
            Rect topRect = new Rect((Screen.width - topWidth) * 0.5f, 8f,
                topWidth, 68f);
            if (topRect.Contains(guiPoint))
                return true;

            // Thanh lệnh chính dưới cùng.
            if (RtsMainCommandPanel.IsGuiPointInside(guiPoint)) return true;
            // Phím điều khiển nhóm quân bất kỳ lúc nào, kể cả khi
            // thanh công nghệ đang thay RTS commands.
            if (RtsControlGroupBar.IsGuiPointInside(guiPoint)) return true;
            // V67: cụm Map Move đặt riêng ở bên trái đáy màn hình.
            if (RtsMapMoveV65.IsGuiPointInside(guiPoint)) return true;

            // OnGUI draws the fallback command bar only when no RtsMainCommandPanel exists. Its
            // rectangle is therefore tested under the same condition, with the same width rule as
            // DrawUnitCommandBar.
            if (RtsMainCommandPanel.Instance == null)
            {
                float commandWidth = Mathf.Min(820f, Screen.width - 260f);
                if (commandWidth < 480f) commandWidth = Screen.width - 24f;
                Rect commandRect = new Rect((Screen.width - commandWidth) * 0.5f,
                    Screen.height - 178f, commandWidth, 164f);
                if (commandRect.Contains(guiPoint)) return true;
            }

            // Bảng Worker right-side.
            float recruitWidth = Mathf.Max(12f, Screen.width - 314f - 16f);
            // When the recruitment panel is open, this uses the window manager's stored rectangle,
            // defaulting to DrawRecruitmentPanel's own layout. When it is hidden, a 200 by 34
            // strip near the right end of the top area still counts as HUD.
            Rect recruitRect = Instance.showRecruitment
                ? RtsUiWindowManager.GetRect("recruitment", new Rect(Mathf.Max(12f, Screen.width - 336f - 16f), 88f, 336f, 365f))
                : new Rect(recruitWidth + 114f, 88f, 200f, 34f);
            if (recruitRect.Contains(guiPoint))
                return true;

            // Các cửa sổ có thể kéo.
            Rect helpRect = Instance.showHelp
                ? RtsUiWindowManager.GetRect("help", new Rect(16f, 88f, 625f, Mathf.Min(724f, Screen.height - 104f)))
                : Instance.empireOverviewExpanded
                    ? new Rect(16f, 88f, 304f, Mathf.Min(470f, Screen.height - 220f))
                    : new Rect(16f, 88f, 82f, 34f);
            // The left column covers three cases: the help window when open, otherwise the
            // expanded overview panel, otherwise its small collapsed stub. Heights use the same
            // screen clamps as the drawing code.
            if (helpRect.Contains(guiPoint))
                return true;

            // Bảng đang chọn đơn vị bên phải dưới.
            return RtsSelectionContextPanel.IsGuiPointInside(guiPoint);
        }

        /// <summary>
        /// Clears Instance only if it still points at this component, so destroying a stale HUD
        /// cannot blank a newer live one.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Must run before the HUD is useful. Until it does, every controller field is null and the
        /// panels draw placeholders. It can be called again to rebind all references at once.
        /// </summary>
        public void Initialize(RtsSelectionController selectionController,
            PlayerEconomy playerEconomy,
            BuildingPlacementController buildingController,
            RtsMatchController matchController,
            EnemyAiController enemyAiController,
            GameSaveController gameSaveController,
            TechnologyController technologyController,
            GameFlowController flowController,
            GameStatistics gameStatistics,
            DayNightController dayNightController,
            UnitAbilityController abilityController,
            RtsCameraController rtsCameraController)
        {
            selection = selectionController;
            economy = playerEconomy;
            buildings = buildingController;
            match = matchController;
            enemyAi = enemyAiController;
            saveController = gameSaveController;
            technology = technologyController;
            gameFlow = flowController;
            statistics = gameStatistics;
            dayNight = dayNightController;
            abilities = abilityController;
            cameraController = rtsCameraController;
            // FindAnyObjectByType scans the loaded scene once here. Any of these controllers
            // missing at this moment leaves its field null, and the matching status text falls
            // back to its placeholder.
            strategy = FindAnyObjectByType<StrategicMapController>();
            ageProgression = FindAnyObjectByType<AgeProgressionController>();
            victoryConditions = FindAnyObjectByType<VictoryConditionController>();
            matchSummary = FindAnyObjectByType<MatchSummaryController>();
            faction = FindAnyObjectByType<FactionController>();
        }

        /// <summary>
        /// Unity calls OnGUI for every IMGUI event, often several times per frame, so all the
        /// layout, drawing and button handling below repeats per event and must not carry one-shot
        /// side effects outside button branches.
        /// </summary>
        private void OnGUI()
        {
            // V139: bang dieu khien RTS nam duoi man hinh; noi dung UI nhu Home
            // Front va danh sach tinh than phai ve phia sau tam nhin.
            GUI.depth = -880000;

            if (!GameFlowController.GameplayUiVisible)
                return;

            // Styles are created here rather than in Awake because GUI.skin may only be used
            // inside OnGUI.
            EnsureStyles();
            showHelp = RtsUiWindowManager.IsVisible("help", false);
            showRecruitment = RtsUiWindowManager.IsVisible("recruitment", true);

            // Until a faction is confirmed, the picker is the only thing drawn. The return also
            // suppresses the top bar and every command panel.
            if (faction != null && !faction.IsConfirmed)
            {
                DrawFactionSelection();
                return;
            }

            // RtsQPanelSettingsV1 can hide the resource bar and the bottom panels independently.
            // With no settings instance, both are shown.
            if (RtsQPanelSettingsV1.Instance == null || !RtsQPanelSettingsV1.Instance.ResourcesHidden)
                DrawTopBar();
            if (RtsQPanelSettingsV1.Instance == null || !RtsQPanelSettingsV1.Instance.BottomPanelsHidden)
            {
                DrawRecruitmentPanel();
            }

            // The overlay is drawn after the top bar and recruitment panel, so it paints over
            // them. The return keeps help, the overview and the command bar from appearing on top
            // of it.
            if (match != null && match.IsFinished)
            {
                DrawMatchEndOverlay();
                return;
            }

            // Help and the overview panel share the same left column and are mutually exclusive.
            // The overview is drawn only when help is closed and bottom panels are not hidden.
            if (showHelp)
            {
                // Height is capped at 724 but leaves 104 pixels of screen. An 800-pixel screen
                // gets a 696-high help window.
                float helpHeight = Mathf.Min(724f, Screen.height - 104f);
                Rect helpRect = RtsUiWindowManager.GetRect("help", new Rect(16f,
                    88f, 625f, helpHeight));
                GUI.Box(helpRect, GUIContent.none, boxStyle);
                GUI.Label(new Rect(helpRect.x + 16f, helpRect.y + 12f, 500f, 32f),
                    "HƯỚNG DẪN / PHÍM TẮT    [KÉO ĐỂ DI CHUYỂN]", titleStyle);
                // Closing only updates the window manager. showHelp flips at the next OnGUI pass,
                // when the visibility flag is re-read.
                if (GUI.Button(new Rect(helpRect.xMax - 38f, helpRect.y + 7f,
                    28f, 25f), RtsUiIconRegistry.Content(UiIconId.Close,
                    "Đóng hướng dẫn", "X")))
                    RtsUiWindowManager.SetVisible("help", false);

                // One label holds the static key reference, followed by live status lines. Every
                // controller read in the concatenation is guarded with a fallback, and the whole
                // string is rebuilt on each OnGUI call. The Branch figure counts the four doctrine
                // flags, so melee plus ranged researched shows "Branch 2/4".
                GUI.Label(new Rect(helpRect.x + 16f, helpRect.y + 46f,
                    helpRect.width - 32f, helpHeight - 58f),
                    "WASD / Arrow: move camera   |   Q / E: rotate\n" +
                    "Mouse wheel: zoom   |   Left drag: select units\n" +
                    "Right click ground: move in formation\n" +
                    "Hold Right Mouse + drag ground: set formation facing + width\n" +
                    "Worker + right click Food/Wood/Gold: gather / chop / mine\n" +
                    "AUTO NHẶT có thể tắt: sau khi trả hàng/node cạn Worker sẽ đứng chờ lệnh\n" +
                    "Worker + right click unfinished building: BUILD (Workers spread around perimeter)\n" +
                    "Worker + right click damaged building: REPAIR (stable worker slots)\n" +
                    "Worker + right click Farm: WORK FARM (max 4)\n" +
                    "Worker carrying resources + right click valid drop-off: RETURN RESOURCE\n" +
                    "Right click friendly Gate: request temporary passage + move through\n" +
                    "Gate AUTO opens for allies, auto-closes after passage, and stays closed if enemy is at the gate\n" +
                    "Gate CHẾ ĐỘ cycles AUTO -> MANUAL OPEN -> MANUAL CLOSED -> AUTO\n" +
                    "WORLD REGIONS: move selected units onto glowing border portals to change maps\n" +
                    "Insert: open/close WORLD ROUTES overlay; gold minimap dots are region portals\n" +
                    "PEACEFUL TEST: no Enemy + auto economy/workers/build assist/Age + development checks + lab speed\n" +
                    "HOME -> CENTRAL -> FOREST / MOUNTAIN / RIVER; F5/F9/autosave now preserve all regions\n" +
                    "Right click Town Center/Watch Tower: GARRISON   |   THẢ QUÂN on building bar\n" +
                    "Select Town Center only + right click resource/Farm: AUTO-WORK RALLY\n" +
                    "Select production building only + right click ground: DIRECT RALLY\n" +
                    "Context cursor changes automatically over valid targets\n\n" +
                    "Right click red unit/building: chase and attack\n" +
                    "Enemy units automatically attack nearby targets\n\n" +
                    "Destroy the red Stronghold to stop enemy waves\n\n" +
                    "H: build House (100 Wood, +10 population)\n" +
                    "B: mở Bảng Xây Dựng • Khi bảng mở: B xây Trại Lính • Esc đóng\n" +
                    "; : Wall   |   Shift+; : Gate   |   Hold Left Mouse + drag: build line\n" +
                    "Wall/Gate line preview: green=valid, red=blocked; blocked segments are skipped\n" +
                    "Gate may replace 1-2 friendly Wall segments if no other obstacle overlaps\n" +
                    "Workers assigned to a wall line continue automatically through their own segment chain\n" +
                    "T: train Swordsman (50 Food, 20 Gold, 4 seconds)\n" +
                    "Y: train Archer (40 Food, 30 Wood, 30 Gold)\n" +
                    "Workers gather/build; Swordsmen tank; Archers shoot\n\n" +
                    "U: research Attack   |   I: research Health (max 3)\n" +
                    "Alt+1..4: đăng ký đội   |   1..4: gọi đội\n" +
                    "Shift-click: add/remove one unit   |   Ctrl-click: same role on screen\n" +
                    "Ctrl-drag: Workers only   |   Alt-drag: Military only\n" +
                    "R: set all Barracks rally point at mouse\n" +
                    "P: pause   |   F5: save snapshot   |   F9: load\n\n" +
                    "A + left click: attack-move   |   S: stop\n" +
                    "G: Aggressive   |   X: Defensive   |   V: Hold Ground   |   Z: No-Attack\n" +
                    "Aggressive chases farther; Defensive uses a short leash; Hold Ground never chases; No-Attack never attacks\n" +
                    "C + building click: Worker repair (uses Wood)\n" +
                    "J: research Armor   |   Home: focus home base\n" +
                    "Move mouse to screen edge; click minimap to focus\n" +
                    "Elite enemy every 5 waves   |   Autosave mới nhất: ESC > Nâng cao\n\n" +
                    "N: train Worker at Town Center (50 Food)\n" +
                    "F: build Farm (75 Wood, +8 Food / 5s)\n" +
                    "K: build Watch Tower (120 Wood, 80 Gold)\n" +
                    "6/7/8: Grid / Line / Wedge formation\n" +
                    "Right-drag preview: cyan slots + yellow facing arrow\n" +
                    "Shift + right click: queue movement waypoint\n" +
                    "Double-click unit: select visible units of same role\n" +
                    "- / =: game speed 0.5x / 1x / 2x\n\n" +
                    "L: upgrade hovered Farm/Tower   |   X: sell building\n" +
                    "Resources regenerate after 35s   |   Town Center heals nearby units\n" +
                    "Siege unit every 3 waves   |   Damage/healing numbers enabled\n" +
                    "F12: restart after match   |   Dynamic day/night cycle\n\n" +
                    "O: Stable   F2: Cavalry   |   M: Market   ;: Wall   `: Blacksmith\n" +
                    "Z: 100 Food -> 50 Gold   |   ,: 100 Wood -> 60 Gold\n" +
                    "F6: Archer Volley at mouse   |   F7: Battle Cry\n" +
                    "Ctrl+6..8: save camera   |   Alt+6..8: recall camera\n\n" +
                    "D + click: Patrol   |   F3 + building: Guard\n" +
                    "F4: Tình hình Đế Chế   |   Shift+B: Town Bell   |   F8: cancel training (50% refund)\n" +
                    "F11 over Tower: cycle targeting mode\n" +
                    "Cavalry Charge after 2s sprint   |   Siege x2 vs buildings\n" +
                    "Wave bounty enabled   |   Commander every 10 waves\n\n" +
                    "Shift+F2: train Scout   |   Tab: next idle Worker   |   \\: Auto Build   |   Shift+\\: Auto Production\n" +
                    "\\: auto-gather Workers   |   Space: army / attack alert\n" +
                    "Capture Sites, collect treasures, explore landmarks\n" +
                    "' : cycle neutral faction   |   / : send 75 Gold tribute\n\n" +
                    "Shift+F/K/M: Granary/Lumber/Mining Camp   |   Shift+H: Temple\n" +
                    "Shift+Y: train Healer   |   [ / ]: rotate building\n" +
                    "Hold Shift while placing: continue same building\n\n" +
                    "PageUp: advance Age   |   Shift+T: Pikeman (Age II)\n" +
                    "Ctrl+Y: Crossbowman   |   Shift+O: Siege Workshop (Age III)\n" +
                    "Ctrl+T: train player Siege at Workshop\n\n" +
                    "Shift+;: Gate (Age II)   |   F11 over Gate: open/close\n" +
                    "L over Wall/Gate: fortify   |   Shift+W: Wonder (Age IV)\n" +
                    "Wonder: survive 180s   |   All Sacred Sites: hold 120s\n\n" +
                    "Selected: " + (selection != null ? selection.SelectedCount : 0) +
                    "   Role: " + (selection != null ? selection.SelectedRole : "-") +
                    "   Health: " + (selection != null ? selection.SelectedHealth : "-") +
                    "   " + (selection != null ? selection.SelectedVeterancy : "-") +
                    " units   |   Command: #" + (selection != null ? selection.LastCommandSequence : 0) +
                    "   |   Training: " + (buildings != null ? buildings.TotalTrainingQueue : 0) +
                    "\nArmies: You " + (match != null ? match.PlayerUnits : 0) +
                    " vs Enemy " + (match != null ? match.EnemyUnits : 0) +
                    "   |   Enemy buildings " + (match != null ? match.EnemyBuildings : 0) +
                    "\nRegion: " + (WorldRegionController.Instance != null ? WorldRegionController.Instance.CurrentRegionName + " • visited " + WorldRegionController.Instance.VisitedRegionCount + "/5" : "HOME FRONT") +
                    (WorldRegionController.Instance != null ? "\nExpedition: " + WorldRegionController.Instance.Status : "") + "\nEnemy wave: " +
                    (enemyAi != null ? enemyAi.WaveNumber : 0) +
                    "   Next wave: " + (enemyAi != null ? enemyAi.SecondsToNextWave : 0) + "s" +
                    "   Adaptive +" + (enemyAi != null ? enemyAi.AdaptiveBonus : 0) +
                    "   Enemy Age " + (enemyAi != null ? enemyAi.DevelopmentAge : 1) +
                    "   Plan " + (enemyAi != null ? enemyAi.TacticalPlan : "-") +
                    " / " + (enemyAi != null ? enemyAi.FormationPlan : "-") +
                    "  Prod " + (enemyAi != null ? enemyAi.ProductionFocus : "-") +
                    "  Budget " + (enemyAi != null ? enemyAi.WarBudget : 0) +
                    "  Squad " + (enemyAi != null ? enemyAi.SquadStatus : "-") +
                    "  Threat " + (enemyAi != null ? enemyAi.ThreatStatus : "-") +
                    "  Phase " + (enemyAi != null ? enemyAi.StrategicPhase : "-") +
                    (enemyAi != null && enemyAi.RetreatingUnits > 0
                        ? "  Retreat " + enemyAi.RetreatingUnits : "") +
                    "   |   " + (match != null ? match.Result : "Preparing") +
                    "\nBase: Town Center " + (match != null && match.TownCenterAlive ? "ALIVE" : "DESTROYED") +
                    "   |   Speed " + (gameFlow != null ? gameFlow.GameSpeed : 1f) + "x" +
                    "   |   " + (dayNight != null ? dayNight.TimeOfDay : "Day") +
                    "\nTech: Attack " + (technology != null ? technology.AttackLevel : 0) +
                    " / Health " + (technology != null ? technology.HealthLevel : 0) +
                    " / Armor " + (technology != null ? technology.ArmorLevel : 0) +
                    " / Branch " + (technology != null
                        ? ((technology.MeleeDoctrine ? 1 : 0) +
                            (technology.RangedDoctrine ? 1 : 0) +
                            (technology.MountedTactics ? 1 : 0) +
                            (technology.SiegeEngineering ? 1 : 0))
                        : 0) + "/4   |   " + (technology != null ? technology.Status : "Ready") +
                    "\nAge: " + (ageProgression != null ? ageProgression.AgeName : "Discovery Age") +
                    "   |   Score " + (ageProgression != null ? ageProgression.EmpireScore : 0) +
                    "   |   " + (ageProgression != null ? ageProgression.Status : "Ready") +
                    "\nVictory: " + (victoryConditions != null ? victoryConditions.Status : "Ready") +
                    "\nGroups: " + (selection != null ? selection.ControlGroupStatus : "Ready") +
                    "\nTactics: " + (selection != null ? selection.TacticalStatus : "Ready") +
                    "   |   Formation: " + (selection != null ? selection.FormationStatus : "Grid") +
                    "\nAbilities: " + (abilities != null ? abilities.Status : "Ready") +
                    " [Volley " + (abilities != null ? abilities.VolleyCooldown : 0) + "s / Cry " +
                    (abilities != null ? abilities.BattleCryCooldown : 0) + "s / Bell " +
                    (abilities != null ? abilities.TownBellCooldown : 0) + "s]" +
                    "\nCamera: " + (cameraController != null ? cameraController.BookmarkStatus : "Ready") +
                    "\nMap: Treasure " + (strategy != null ? strategy.TreasuresCollected + "/" + strategy.TotalTreasures : "-") +
                    " / Sites " + (strategy != null ? strategy.SitesControlled + "/" + strategy.TotalSites : "-") +
                    " / Discovery " + (strategy != null ? strategy.Discoveries + "/" + strategy.TotalDiscoveries : "-") +
                    "   |   AutoBuild " + (strategy != null && strategy.AutoBuildEnabled ? "ON" : "OFF") +
                    (strategy != null && strategy.AutoBuildEnabled
                        ? " F/W/G " + strategy.AutoFoodWorkers + "/" +
                            strategy.AutoWoodWorkers + "/" + strategy.AutoGoldWorkers
                        : "") +
                    "   |   AutoProd " + (strategy != null && strategy.AutoProductionEnabled
                        ? strategy.AutoProductionStatus : "OFF") +
                    "   |   Housing " + (strategy != null ? strategy.HousingStatus : "-") +
                    (strategy != null && strategy.AutoHousesPlaced > 0
                        ? " AHouse#" + strategy.AutoHousesPlaced : "") +
                    "   |   Infra " + (strategy != null ? strategy.InfrastructureStatus : "-") +
                    (strategy != null && strategy.AutoInfrastructurePlaced > 0
                        ? " #" + strategy.AutoInfrastructurePlaced : "") +
                    "   |   Defense " + (strategy != null ? strategy.DefenseStatus : "-") +
                    (strategy != null && strategy.AutoTowersPlaced > 0
                        ? " T#" + strategy.AutoTowersPlaced : "") +
                    "   |   Repair " + (strategy != null ? strategy.RepairStatus : "-") +
                    (strategy != null && strategy.AutoRepairWorkers > 0
                        ? " R#" + strategy.AutoRepairWorkers : "") +
                    "   |   Economy " + (strategy != null ? strategy.EmergencyStatus : "-") +
                    (strategy != null && strategy.EvacuatedWorkers > 0
                        ? " EVAC#" + strategy.EvacuatedWorkers : "") +
                    "   |   Progress " + (strategy != null ? strategy.ProgressionStatus : "-") +
                    (strategy != null && strategy.AutoAgeUps > 0
                        ? " AGE#" + strategy.AutoAgeUps : "") +
                    "   |   Counter " + (strategy != null ? strategy.CounterArmyStatus : "-") +
                    (strategy != null
                        ? " E[M/R/C/S] " + strategy.EnemyMeleeObserved + "/" +
                            strategy.EnemyRangedObserved + "/" + strategy.EnemyMountedObserved +
                            "/" + strategy.EnemySiegeObserved
                        : "") +
                    "   |   Army " + (strategy != null ? strategy.ArmyResponseStatus : "-") +
                    (strategy != null && strategy.AutoGuardUnits > 0
                        ? " G#" + strategy.AutoGuardUnits : "") +
                    "   |   Push " + (strategy != null ? strategy.CounterPushStatus : "-") +
                    (strategy != null && strategy.AutoCounterPushUnits > 0
                        ? " P#" + strategy.AutoCounterPushUnits : "") + "   |   " +
                    (strategy != null ? strategy.Status : "Ready") +
                    "\nNeutral Camps: " + (NeutralCampController.Instance != null
                        ? NeutralCampController.Instance.ControlledCamps + "/" +
                            NeutralCampController.Instance.TotalCamps : "-") +
                    "   |   " + (NeutralCampController.Instance != null
                        ? NeutralCampController.Instance.Status : "Ready") +
                    "\nDiplomacy: " + (DiplomacyController.Instance != null
                        ? DiplomacyController.Instance.Status : "Neutral factions unavailable") +
                    "   [' cycle / tribute]" +
                    "\nContracts: " + (QuestController.Instance != null
                        ? QuestController.Instance.Status : "No contract") +
                    "\nScenario: " + (ScenarioObjectiveController.Instance != null
                        ? ScenarioObjectiveController.Instance.ScenarioName + " — " +
                          ScenarioObjectiveController.Instance.MainObjective
                        : "Campaign preparing") +
                    "\nOptional: " + (ScenarioObjectiveController.Instance != null
                        ? ScenarioObjectiveController.Instance.SecondaryStatus
                        : "Objectives preparing") +
                    "\nCampaign Event: " + (CampaignEventController.Instance != null
                        ? CampaignEventController.Instance.Status : "Standing by") +
                    "\nStats: Kills " + (statistics != null ? statistics.EnemyKills : 0) +
                    " / Resources " + (statistics != null ? statistics.ResourcesCollected : 0) +
                    " / Buildings " + (statistics != null ? statistics.BuildingsConstructed : 0) +
                    " / Trained " + (statistics != null ? statistics.UnitsTrained : 0) +
                    "\nBuild: " + (buildings != null ? buildings.Status : "Ready") +
                    "   |   Market: " + (buildings != null ? buildings.MarketRates : "-") +
                    "\nSave: " + (saveController != null ? saveController.Status : "Ready"),
                    textStyle);
                // Called after the contents are drawn, with the same rectangle, so
                // RtsUiWindowManager can process this window's input for the pass. The recruitment
                // panel makes the equivalent call on each of its return paths.
                RtsUiWindowManager.HandleWindow("help", helpRect, 36f, 220f, 120f);
            }
            else if (RtsQPanelSettingsV1.Instance == null || !RtsQPanelSettingsV1.Instance.BottomPanelsHidden)
                DrawEmpireOverviewPanel();

            // The fallback bar exists only for scenes without RtsMainCommandPanel.
            // IsScreenPointInside mirrors this condition.
            if (RtsMainCommandPanel.Instance == null)
                DrawUnitCommandBar();
        }

        /// <summary>
        /// Width is at most 820 and leaves 260 pixels of screen. If that leaves less than 480, the
        /// bar widens to nearly the full screen. A 1024-wide screen gives 764; a 700-wide screen
        /// first gives 440, then becomes 676.
        /// </summary>
        private void DrawUnitCommandBar()
        {
            float panelWidth = Mathf.Min(820f, Screen.width - 260f);
            if (panelWidth < 480f) panelWidth = Screen.width - 24f;
            Rect panel = new Rect((Screen.width - panelWidth) * 0.5f,
                Screen.height - 178f, panelWidth, 164f);
            GUI.Box(panel, GUIContent.none, boxStyle);

            // Fetched before the branching but used only by the ability icon row at the end.
            Texture2D combatAtlas = SpriteCombatVfx.GetCombatAtlas();
            // A selected building takes over the whole bar and returns early. Unit portraits are
            // drawn only when no building is selected.
            RtsBuilding building = selection != null ? selection.SelectedBuilding : null;
            if (building != null)
            {
                DrawSelectedBuildingBar(panel, building);
                return;
            }
            int drawn = 0;
            RtsUnit firstUnit = null;
            if (selection != null)
            {
                foreach (RtsUnit unit in selection.SelectedUnits)
                {
                    // Dead or destroyed entries are skipped. firstUnit becomes the first living
                    // unit and drives the text line and the worker/military split below.
                    if (unit == null || !unit.IsAlive) continue;
                    if (firstUnit == null) firstUnit = unit;
                    // The cap is checked after firstUnit is set, so a ninth unit never gets a
                    // portrait. drawn stops at 8 even when more units are selected.
                    if (drawn >= 8) break;
                    Rect portrait = new Rect(panel.x + 12f + drawn * 66f,
                        panel.y + 12f, 58f, 58f);
                    // Units below 35 percent health get a dark red backing square. For example, 30
                    // of 100 HP is 0.30 and shows red; 40 of 100 shows the blue-grey backing.
                    GUI.color = unit.Health / unit.MaxHealth < 0.35f
                        ? new Color(0.55f, 0.08f, 0.06f, 0.95f)
                        : new Color(0.12f, 0.20f, 0.28f, 0.95f);
                    GUI.DrawTexture(new Rect(portrait.x - 3f, portrait.y - 3f, 64f, 64f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    DrawSynchronizedUnitPortrait(portrait, unit.Role);
                    // The ratio is clamped to 0..1, so the green bar stays within the portrait
                    // width and never gets a negative width.
                    float ratio = Mathf.Clamp01(unit.Health / unit.MaxHealth);
                    GUI.color = new Color(0.18f, 0.88f, 0.28f);
                    GUI.DrawTexture(new Rect(portrait.x,
                        portrait.yMax + 3f, portrait.width * ratio, 4f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    drawn++;
                }
            }
            // Three outcomes: nothing alive selected shows a prompt; a gatherer as first unit
            // shows a compact worker card; any other unit shows one long military status line.
            if (firstUnit == null)
            {
                GUI.Label(new Rect(panel.x + 18f, panel.y + 38f, 360f, 28f),
                    "SELECT UNITS TO OPEN THE COMMAND BAR", titleStyle);
            }
            else if (firstUnit.CanGather)
            {
                GUI.Label(new Rect(panel.x + 12f, panel.y + 76f, 92f, 55f),
                    "NÔNG DÂN\nLV " + firstUnit.Level + "\nHP " +
                    Mathf.CeilToInt(firstUnit.Health) + "/" + Mathf.CeilToInt(firstUnit.MaxHealth) +
                    "\nAUTO " + (firstUnit.AutoResourceGatherEnabled ? "ON" : "OFF"),
                    actionDetailStyle);
            }
            else
            {
                // selection is non-null here because firstUnit came from it. The count shows a
                // plus when more are selected than were drawn, so 12 selected gives "8+ SELECTED".
                // Chain and waypoint suffixes appear only when there is more than one chain step
                // or at least one queued waypoint.
                GUI.Label(new Rect(panel.x + 14f, panel.y + 78f, 520f, 22f),
                    (firstUnit.IsCommander ? "COMMANDER • " :
                        firstUnit.IsElite ? "ELITE • " : "") +
                    firstUnit.Role.ToString().ToUpperInvariant() +
                    "   LV " + firstUnit.Level + "   HP " +
                    Mathf.CeilToInt(firstUnit.Health) + "/" + Mathf.CeilToInt(firstUnit.MaxHealth) +
                    "   •   " + firstUnit.DamageType + " vs " + firstUnit.ArmorClass +
                    "   •   " + CombatBalance.GetCounterHint(firstUnit.DamageType) +
                    "   •   " + firstUnit.Stance + "   •   CMD " + firstUnit.CurrentCommandName +
                    (firstUnit.ConstructionChainRemaining > 1
                        ? " • CHAIN " + firstUnit.ConstructionChainRemaining : "") +
                    (firstUnit.QueuedWaypointCount > 0
                        ? " +" + firstUnit.QueuedWaypointCount + "WP" : "") +
                    "   •   " + drawn + (selection.SelectedCount > drawn ? "+" : "") + " SELECTED",
                    topLabelStyle);
            }

            // When the first living unit can gather, the build grid replaces the ability icons and
            // the method ends there.
            if (firstUnit != null && firstUnit.CanGather)
            {
                DrawWorkerBottomBuildBar(panel);
                return;
            }

            // Without a combat atlas the ability row is skipped entirely. The text and portraits
            // above are already drawn.
            if (combatAtlas == null) return;
            CombatSpriteEffect[] icons = { CombatSpriteEffect.ArrowVolley,
                CombatSpriteEffect.BattleCry, CombatSpriteEffect.Heal,
                CombatSpriteEffect.CavalryCharge };
            // labels pairs with icons by index: the first two show their hotkeys, the last two are
            // passive effects.
            string[] labels = { "F6", "F7", "AUTO", "AUTO" };
            // Four 44-wide icons spaced 52 apart span 200 pixels. Starting 224 from the right edge
            // leaves a 24-pixel margin.
            float startX = panel.xMax - 224f;
            for (int i = 0; i < icons.Length; i++)
            {
                Rect iconRect = new Rect(startX + i * 52f, panel.y + 16f, 44f, 44f);
                GUI.color = new Color(0.12f, 0.065f, 0.035f, 0.98f);
                GUI.DrawTexture(new Rect(iconRect.x - 2f, iconRect.y - 2f, 48f, 65f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.DrawTextureWithTexCoords(iconRect, combatAtlas,
                    SpriteCombatVfx.GetCombatUv(icons[i]));
                GUI.Label(new Rect(iconRect.x, iconRect.yMax + 2f, 46f, 18f),
                    labels[i], topLabelStyle);
            }
        }

        /// <summary>
        /// Worker version of the bottom bar: an auto-gather toggle covering every selected worker,
        /// plus a grid of building tiles that start placement. It needs the building controller for
        /// both and draws nothing without it.
        /// </summary>
        private void DrawWorkerBottomBuildBar(Rect panel)
        {
            if (buildings == null) return;

            // Counts living gatherers in the whole selection, not only the eight shown as
            // portraits. These counts decide the toggle label and the logged total.
            int workers = 0;
            int autoEnabled = 0;
            if (selection != null)
            {
                foreach (RtsUnit selectedUnit in selection.SelectedUnits)
                {
                    if (selectedUnit == null || !selectedUnit.IsAlive || !selectedUnit.CanGather)
                        continue;
                    workers++;
                    if (selectedUnit.AutoResourceGatherEnabled)
                        autoEnabled++;
                }
            }

            // allEnabled requires at least one worker and every worker on auto. With 3 workers and
            // 1 on auto, the label reads mixed and the button colour is the red "off" tone.
            bool allEnabled = workers > 0 && autoEnabled == workers;
            string autoLabel = allEnabled ? "AUTO NHẶT: BẬT" :
                autoEnabled == 0 ? "AUTO NHẶT: TẮT" : "AUTO NHẶT: HỖN HỢP";
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = allEnabled
                ? new Color(0.27f, 0.48f, 0.16f)
                : new Color(0.45f, 0.17f, 0.10f);
            if (GUI.Button(new Rect(panel.x + 10f, panel.y + 132f, 96f, 22f),
                RtsUiIconRegistry.ContentWithText(allEnabled ? UiIconId.DiplomacyAlly : UiIconId.Physics,
                autoLabel, allEnabled ? "Tắt tự động nhặt tài nguyên" : "Bật tự động nhặt tài nguyên")))
            {
                // The button sets one value for all workers. If all are on, it turns them all off;
                // if some or none are on, it turns them all on. The log records the worker count
                // measured before the click.
                bool enabled = !allEnabled;
                if (selection != null)
                {
                    foreach (RtsUnit selectedUnit in selection.SelectedUnits)
                    {
                        if (selectedUnit != null && selectedUnit.IsAlive && selectedUnit.CanGather)
                            selectedUnit.SetAutoResourceGather(enabled);
                    }
                }
                GameEventLog.Instance?.Add("AUTO tài nguyên nông dân: " +
                    (enabled ? "BẬT" : "TẮT") + " (" + workers + " unit)");
            }
            // Restores the caller's background colour so later widgets in this pass are not
            // tinted.
            GUI.backgroundColor = oldBackground;

            // buildingTypes, names and symbols are parallel arrays of 18 entries. Reordering one
            // without the others mislabels tiles.
            RtsBuildingType[] buildingTypes =
            {
                RtsBuildingType.House,
                RtsBuildingType.Farm,
                RtsBuildingType.Barracks,
                RtsBuildingType.WatchTower,
                RtsBuildingType.Stable,
                RtsBuildingType.Market,
                RtsBuildingType.Blacksmith,
                RtsBuildingType.Granary,
                RtsBuildingType.LumberCamp,
                RtsBuildingType.MiningCamp,
                RtsBuildingType.Temple,
                RtsBuildingType.SiegeWorkshop,
                RtsBuildingType.RecruitmentHall,
                RtsBuildingType.HouseholdOffice,
                RtsBuildingType.Armory,
                RtsBuildingType.Wall,
                RtsBuildingType.Gate,
                RtsBuildingType.Wonder
            };
            string[] names =
            {
                "NHÀ DÂN", "NÔNG TRẠI", "TRẠI LÍNH", "THÁP", "CHUỒNG NGỰA",
                "CHỢ", "LÒ RÈN", "KHO LƯƠNG", "TRẠI GỖ", "TRẠI MỎ",
                "THÁI HỌC", "XƯỞNG CT", "CHIÊU HIỀN", "HỘ TÀO", "QUÂN KHÍ",
                "TƯỜNG", "CỔNG", "KỲ QUAN"
            };
            string[] symbols =
            {
                "H", "F", "B", "T", "S", "M", "R", "GF", "LW", "MG",
                "Đ", "SW", "CH", "HT", "QK", "W", "G", "★"
            };
            float startX = panel.x + 112f;
            float startY = panel.y + 12f;
            float width = 70f;
            float height = 56f;
            float gap = 3f;
            float vertical = 7f;
            // Tiles are 73 pixels apart including the gap, with at least 8 columns. An 820-wide
            // bar gives floor(692/73)=9 columns, so 18 tiles make two rows at y+12 and y+75,
            // ending at y+131, just above the detail line at y+132.
            int columns = Mathf.Max(8, Mathf.FloorToInt((panel.width - 128f) / (width + gap)));
            string detail = "NÔNG DÂN • Click một công trình để bắt đầu đặt xây";

            for (int i = 0; i < buildingTypes.Length; i++)
            {
                int column = i % columns;
                int row = i / columns;
                Rect tileRect = new Rect(startX + column * (width + gap),
                    startY + row * (height + vertical), width, height);
                // CanBeginBuilding decides both the tile colour and whether the button accepts
                // clicks. The labels drawn afterwards ignore this flag.
                bool available = buildings.CanBeginBuilding(buildingTypes[i]);
                Color oldTileBackground = GUI.backgroundColor;
                GUI.backgroundColor = available
                    ? new Color(0.42f, 0.30f, 0.12f)
                    : new Color(0.20f, 0.22f, 0.25f);
                // GUI.enabled is reset right after the button, so the symbol, name and cost labels
                // keep full colour even on unavailable tiles.
                GUI.enabled = available;
                if (GUI.Button(tileRect, GUIContent.none))
                    buildings.BeginPlacementFromHud(buildingTypes[i]);
                GUI.enabled = true;
                GUI.backgroundColor = oldTileBackground;
                GUI.Label(new Rect(tileRect.x + 5f, tileRect.y + 4f, 28f, 19f),
                    symbols[i], actionTitleStyle);
                GUI.Label(new Rect(tileRect.x + 31f, tileRect.y + 3f,
                    tileRect.width - 34f, 28f), names[i], actionDetailStyle);
                GUI.Label(new Rect(tileRect.x + 4f, tileRect.y + 31f,
                    tileRect.width - 8f, 21f),
                    buildings.GetConstructionCostLabel(buildingTypes[i]), topLabelStyle);
                // mousePosition is in the same GUI coordinates as tileRect, so the hovered tile
                // replaces the default hint. Tiles do not overlap, so at most one matches.
                if (tileRect.Contains(Event.current.mousePosition))
                    detail = names[i] + " • " + buildings.GetConstructionHint(buildingTypes[i]);
            }

            // The detail line shares the bottom row with the auto-gather toggle and starts to its
            // right.
            GUI.Label(new Rect(panel.x + 112f, panel.y + 132f,
                panel.width - 124f, 22f), detail, actionDetailStyle);
        }

        /// <summary>
        /// Building view of the bottom bar: a portrait, name, HP and flag line, a health bar, one
        /// status line chosen by building type and state, an optional training queue, five command
        /// buttons and a status paragraph.
        /// </summary>
        private void DrawSelectedBuildingBar(Rect panel, RtsBuilding building)
        {
            Color buildingColor = buildings != null
                ? buildings.GetConstructionColor(building.Type)
                : new Color(0.40f, 0.45f, 0.50f);
            GUI.color = new Color(0.08f, 0.11f, 0.15f, 1f);
            GUI.DrawTexture(new Rect(panel.x + 11f, panel.y + 10f, 82f, 82f),
                Texture2D.whiteTexture);
            GUI.color = Color.white;

            // When a sprite is found, its pixel textureRect is converted into 0..1 texture
            // coordinates for DrawTextureWithTexCoords. A sprite at x=256 in a 1024-wide sheet
            // starts at u=0.25.
            Sprite buildingSprite = ThreeKingdomsSpriteTheme.LoadBuilding(building.Type);
            if (buildingSprite != null && buildingSprite.texture != null)
            {
                Rect sheetRect = buildingSprite.textureRect;
                Rect texCoords = new Rect(
                    sheetRect.x / buildingSprite.texture.width,
                    sheetRect.y / buildingSprite.texture.height,
                    sheetRect.width / buildingSprite.texture.width,
                    sheetRect.height / buildingSprite.texture.height);
                GUI.DrawTextureWithTexCoords(new Rect(panel.x + 18f,
                    panel.y + 15f, 68f, 68f), buildingSprite.texture, texCoords);
            }
            else
            {
                // Without a sprite, a block in the construction colour with the short symbol from
                // GetBuildingSymbol stands in for the portrait.
                GUI.color = buildingColor;
                GUI.DrawTexture(new Rect(panel.x + 20f, panel.y + 19f, 64f, 55f),
                    Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(panel.x + 20f, panel.y + 35f, 64f, 24f),
                    GetBuildingSymbol(building.Type), actionTitleStyle);
            }

            // Diện tích tên/HP tách khỏi ảnh và nhóm lệnh 75px.
            float infoX = panel.x + 105f;
            GUI.Label(new Rect(infoX, panel.y + 10f, 290f, 24f),
                ThreeKingdomsCatalog.GetBuildingName(building.Type), titleStyle);
            // The rally part shows the building's own RallyStatus only when HasRallyPoint is true;
            // otherwise it shows a fixed label.
            GUI.Label(new Rect(infoX, panel.y + 35f, 300f, 18f),
                "HP " + Mathf.CeilToInt(building.Health) + "/" +
                Mathf.CeilToInt(building.MaxHealth) +
                "  •  CẤP " + building.UpgradeLevel +
                "  •  CỜ " + (building.HasRallyPoint ? building.RallyStatus : "CHƯA"),
                actionDetailStyle);
            Rect healthRect = new Rect(infoX, panel.y + 57f, 285f, 7f);
            GUI.color = new Color(0.12f, 0.04f, 0.04f);
            GUI.DrawTexture(healthRect, Texture2D.whiteTexture);
            // The colour moves from red to green with the health fraction. Color.Lerp clamps its
            // factor, and the width below is clamped explicitly.
            GUI.color = Color.Lerp(Color.red, Color.green,
                building.Health / building.MaxHealth);
            GUI.DrawTexture(new Rect(healthRect.x, healthRect.y,
                healthRect.width * Mathf.Clamp01(building.Health / building.MaxHealth),
                healthRect.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // The first matching case wins, so order matters. Construction beats everything; Farm
            // beats garrison. A Town Center training units shows age information, not the queue,
            // whenever ageProgression exists, because its case comes before the TrainingQueue
            // case. A damaged barracks with a queue shows training rather than damage.
            string queueDetail;
            if (building.IsUnderConstruction)
                queueDetail = "ĐANG THI CÔNG  •  " +
                    Mathf.RoundToInt(building.ConstructionProgress * 100f) +
                    "%  •  WORKER " + building.AssignedBuildWorkers + "  •  NÔNG DÂN TỰ DÀN QUANH CÔNG TRÌNH";
            else if (building.Type == RtsBuildingType.Farm)
                queueDetail = "NÔNG DÂN LÀM RUỘNG  " + building.FarmWorkerCount +
                    "/" + building.FarmWorkerCapacity +
                    "  •  RIGHT CLICK FARM ĐỂ PHÂN CÔNG";
            else if (building.GarrisonCapacity > 0 && building.GarrisonedCount > 0)
                queueDetail = "GARRISON  " + building.GarrisonedCount + "/" +
                    building.GarrisonCapacity + "  •  FIREPOWER " +
                    building.GarrisonFirePower + "  •  RANGED " +
                    building.GarrisonRangedCount;
            else if (building.Type == RtsBuildingType.RecruitmentHall)
                queueDetail = "CHIÊU HIỀN QUÁN Lv." + building.UpgradeLevel +
                              "  •  NÂNG QUÁN MỞ TƯỚNG HIẾM / GIẢM PHÍ";
            else if (building.Type == RtsBuildingType.SiegeWorkshop)
                queueDetail = "CÔNG THÀNH XƯỞNG Lv." + building.UpgradeLevel +
                              "  •  " + building.SiegeUnlockStatus +
                              "  •  KHÍ GIỚI: " + building.SelectedSiegeModeLabel +
                              (building.TrainingQueue > 0
                        ? "  •  HÀNG " + building.TrainingQueue
                        : "  •  SẴN SÀNG");
            else if (building.Type == RtsBuildingType.HouseholdOffice)
                queueDetail = "HỘ TÀO PHỦ • QUẢN LÝ LAO DỊCH / PHÂN BỔ NÔNG DÂN / AUTO TÀI NGUYÊN";
            else if (building.Type == RtsBuildingType.Armory)
                queueDetail = "QUÂN KHÍ KHỐ • MỞ DẦU NÓNG / HỎA TIỄN PHÒNG THÀNH";
            else if (building.Type == RtsBuildingType.TownCenter && ageProgression != null)
                queueDetail = "THỜI ĐẠI " + ageProgression.AgeLevel + " • " +
                    ageProgression.AgeName +
                    (ageProgression.AgeLevel < 4
                        ? "  →  " + ageProgression.NextAgeName + "  •  " +
                            ageProgression.NextAgeCostLabel
                        : "  •  TỐI ĐA");
            else if (building.TrainingQueue > 0)
                queueDetail = "ĐANG LUYỆN " + building.CurrentTrainingRole +
                              "  •  " +
                              Mathf.CeilToInt(building.TrainingSecondsRemaining) +
                              "s  •  HÀNG " + building.TrainingQueue + "/" + 8;
            else if (building.IsDamaged)
                queueDetail = "ĐANG HƯ HẠI  •  REPAIR WORKER " +
                              building.AssignedRepairWorkers;
            else if (building.Type == RtsBuildingType.Wall ||
                     building.Type == RtsBuildingType.Gate)
            {
                queueDetail = "WALL NETWORK  •  NEIGHBOR " +
                              building.WallNetworkNeighborCount;
                if (building.Type == RtsBuildingType.Gate)
                {
                    queueDetail += "  •  " + building.GateStatus +
                                   "  •  FRIENDLY " +
                                   building.GateFriendlyPassers +
                                   "  •  ENEMY " +
                                   building.GateEnemyThreats;
                }
            }
            else queueDetail = "KHÔNG CÓ ĐƠN HUẤN LUYỆN";
            GUI.Label(new Rect(infoX, panel.y + 70f, 300f, 18f), queueDetail, actionDetailStyle);
            if (building.TrainingQueue > 0)
            {
                Rect queueRect = new Rect(infoX, panel.y + 91f, 285f, 4f);
                GUI.color = new Color(0.12f, 0.14f, 0.17f);
                GUI.DrawTexture(queueRect, Texture2D.whiteTexture);
                GUI.color = new Color(0.95f, 0.68f, 0.10f);
                GUI.DrawTexture(new Rect(queueRect.x, queueRect.y,
                    queueRect.width * building.TrainingProgress, queueRect.height),
                    Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Eight pips, the same fixed maximum printed in the training text, light up one
                // per queued unit. A queue of 3 fills the first three.
                for (int q = 0; q < 8; q++)
                {
                    GUI.color = q < building.TrainingQueue
                        ? new Color(0.95f, 0.68f, 0.10f, 0.95f)
                        : new Color(0.25f, 0.28f, 0.31f, 0.9f);
                    GUI.DrawTexture(new Rect(infoX + q * 20f, panel.y + 99f,
                        14f, 3f), Texture2D.whiteTexture);
                }
                GUI.color = Color.white;
            }

            // actionNames, available and actionIcons each have this many entries. Button index i
            // maps to case i of ExecuteBuildingAction.
            const int actionjCount = 5;
            bool isTownCenter = building.Type == RtsBuildingType.TownCenter;
            // Slot 3's label is chosen in the same order ExecuteBuildingAction uses: garrisoned
            // units first, then building type. Slot 4 changes label while the controller has a
            // sell confirmation pending for this building.
            string[] actionNames = {
                isTownCenter ? "LÊN ĐỜI" : "NÂNG CẤP", "HỦY ĐƠN", "ĐẶT CỜ",
                building.GarrisonedCount > 0 ? "THẢ QUÂN" :
                building.Type == RtsBuildingType.RecruitmentHall ? "CHIÊU MỘ" :
                building.Type == RtsBuildingType.Gate ? "CHẾ ĐỘ" :
                building.Type == RtsBuildingType.SiegeWorkshop ? "KHÍ GIỚI" :
                building.Type == RtsBuildingType.HouseholdOffice ? "LAO DỊCH" :
                building.Type == RtsBuildingType.Armory ? "QUÂN CỤ" : "ĐẶC BIỆT",
                buildings != null && buildings.IsSellConfirmationPending(building)
                    ? "XÁC NHẬN" : "BÁN"
            };
            // The types that can be upgraded through slot 0 when they are not Town Centers. They
            // allow it while UpgradeLevel is below 3.
            bool specialButton = building.Type == RtsBuildingType.Farm ||
                building.Type == RtsBuildingType.WatchTower ||
                building.Type == RtsBuildingType.Wall ||
                building.Type == RtsBuildingType.Gate ||
                building.Type == RtsBuildingType.RecruitmentHall ||
                building.Type == RtsBuildingType.SiegeWorkshop ||
                building.Type == RtsBuildingType.Barracks ||
                building.Type == RtsBuildingType.Stable;
            // Slot 0 for a Town Center means advancing the age, allowed while AgeLevel is under 4.
            // Every finished building except a Town Center can use slot 4. Slot 2 is decided
            // entirely by the building controller.
            bool[] available =
            {
                !building.IsUnderConstruction && (isTownCenter
                    ? ageProgression != null && ageProgression.AgeLevel < 4
                    : specialButton && building.UpgradeLevel < 3),
                !building.IsUnderConstruction && building.TrainingQueue > 0,
                buildings != null && buildings.CanSetRallyForBuilding(building),
                !building.IsUnderConstruction && (building.GarrisonedCount > 0 ||
                    building.Type == RtsBuildingType.WatchTower ||
                    building.Type == RtsBuildingType.Gate ||
                    building.Type == RtsBuildingType.RecruitmentHall ||
                    building.Type == RtsBuildingType.SiegeWorkshop ||
                    building.Type == RtsBuildingType.HouseholdOffice ||
                    building.Type == RtsBuildingType.Armory),
                !(building.Type == RtsBuildingType.TownCenter)
            };

            // Ảnh công trình chiếm cột trái, tên & HP cột giữa.
            // 5 nút lệnh, mỗi nút có icon riêng.
            UiIconId specialIcon = building.GarrisonedCount > 0 ? UiIconId.Garrison :
                building.Type == RtsBuildingType.RecruitmentHall ? UiIconId.Recruit :
                building.Type == RtsBuildingType.Gate ? UiIconId.Gate :
                building.Type == RtsBuildingType.SiegeWorkshop ? UiIconId.SiegeWorkshop :
                building.Type == RtsBuildingType.HouseholdOffice ? UiIconId.Worker :
                building.Type == RtsBuildingType.Armory ? UiIconId.Armory :
                UiIconId.Attack;
            // The special icon follows the same priority as the slot 3 label, ending in a generic
            // attack icon for types without a named special action.
            UiIconId[] actionIcons =
            {
                UiIconId.Upgrade, UiIconId.CancelTraining, UiIconId.SetRallyPoint,
                specialIcon, UiIconId.Demolish
            };
            // Five 70-wide buttons spaced 75 apart span 370 pixels. Starting 380 from the right
            // edge leaves a 10-pixel margin.
            float administratorX = panel.xMax - 380f;
            for (int i = 0; i < actionjCount; i++)
            {
                // Disabled buttons swap to the Unavailable icon and a generic tooltip, while
                // keeping their label text.
                GUI.enabled = available[i];
                GUIContent actionContent = RtsUiIconRegistry.ContentWithText(
                    available[i] ? actionIcons[i] : UiIconId.Unavailable, actionNames[i],
                    available[i] ? actionNames[i] : "Lệnh chưa khả dụng");
                if (GUI.Button(new Rect(administratorX + i * 75f,
                    panel.y + 17f, 70f, 38f), actionContent))
                    ExecuteBuildingAction(i, building);
                GUI.enabled = true;
            }

            // For Town Centers the controller status is replaced by age requirements and cost, or
            // by a max-age notice once AgeLevel reaches 4.
            string statusLine = buildings != null ? buildings.Status : "Ready";
            if (isTownCenter && ageProgression != null)
            {
                statusLine = ageProgression.AgeLevel >= 4
                    ? "IMPERIAL AGE • ĐÃ ĐẠT CẤP TỐI ĐA"
                    : ageProgression.RequirementProgressLabel + "  •  " +
                        ageProgression.NextAgeCostLabel + "  •  " +
                        ageProgression.AdvanceHint;
            }
            GUI.Label(new Rect(administratorX, panel.y + 63f, 372f, 58f),
                statusLine, actionDetailStyle);
        }
        /// <summary>
        /// Runs the bar's button at index 0..4 against the given building. It does nothing without
        /// the building controller or a building. Indices outside 0..4 are ignored.
        /// </summary>
        private void ExecuteBuildingAction(int index,
            RtsBuilding building)
        {
            if (buildings == null || building == null)
                return;
            switch (index)
            {
                // A Town Center advances the age through ageProgression, which may be null and
                // then does nothing. Every other building upgrades through the building
                // controller.
                case 0:
                    if (building.Type == RtsBuildingType.TownCenter)
                        ageProgression?.TryAdvanceAge();
                    else
                        buildings.UpgradeBuildingFromHud(building);
                    break;
                case 1: buildings.CancelBuildingTrainingFromHud(building); break;
                case 2: buildings.BeginRallyPlacementForBuilding(building); break;
                // Checks follow the label order: garrisoned units are released first, then a
                // Recruitment Hall toggles the hero roster, and everything else uses the
                // controller's special action.
                case 3:
                    if (building.GarrisonedCount > 0) building.UngarrisonAll();
                    else if (building.Type == RtsBuildingType.RecruitmentHall)
                        HeroController.Instance?.ToggleRecruitmentRosterFromHall();
                    else buildings.UseBuildingSpecialFromHud(building);
                    break;
                // Selling is routed to the controller, which tracks the pending confirmation that
                // switches this button's label.
                case 4: buildings.SellBuildingFromHud(building); break;
            }
        }


        /// <summary>
        /// Short text used when no building sprite loads. Types without a case here show a diamond.
        /// </summary>
        private static string GetBuildingSymbol(RtsBuildingType type)
        {
            switch (type)
            {
                case RtsBuildingType.TownCenter: return "TC";
                case RtsBuildingType.Cooperative: return "HTX";
                case RtsBuildingType.AgriculturalExtensionCenter: return "KNT";
                case RtsBuildingType.Barracks: return "B";
                case RtsBuildingType.House: return "H";
                case RtsBuildingType.Farm: return "F";
                case RtsBuildingType.WatchTower: return "T";
                case RtsBuildingType.Stable: return "S";
                case RtsBuildingType.Market: return "M";
                case RtsBuildingType.Wall: return "W";
                case RtsBuildingType.Gate: return "G";
                case RtsBuildingType.Blacksmith: return "R";
                case RtsBuildingType.Temple: return "Đ";
                case RtsBuildingType.SiegeWorkshop: return "SW";
                case RtsBuildingType.RecruitmentHall: return "CH";
                case RtsBuildingType.Wonder: return "★";
                default: return "◆";
            }
        }

        /// <summary>
        /// Lets the keyboard restart a finished match. The same RestartCurrentMatch call is wired
        /// to the overlay button.
        /// </summary>
        private void Update()
        {
            if (match != null && match.IsFinished)
            {
                if (Input.GetKeyDown(KeyCode.Return) ||
                    Input.GetKeyDown(KeyCode.KeypadEnter))
                    match.RestartCurrentMatch();
                return;
            }
        }

        /// <summary>
        /// Covers the screen with a near-opaque layer and shows the result, the end reason, and
        /// either the captured summary or live fallback counts, plus restart and main-menu buttons.
        /// OnGUI calls it only when match is non-null and finished.
        /// </summary>
        private void DrawMatchEndOverlay()
        {
            GUI.color = new Color(0.085f, 0.045f, 0.025f, 0.94f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // The panel is capped at 820 by 500 with at least 20 pixels of margin on each side,
            // and is centred.
            float width = Mathf.Min(820f, Screen.width - 40f);
            float height = Mathf.Min(500f, Screen.height - 40f);
            Rect panel = new Rect((Screen.width - width) * 0.5f,
                (Screen.height - height) * 0.5f, width, height);
            GUI.Box(panel, GUIContent.none, boxStyle);
            string victoryTitle = match.PlayerVictory ? "VICTORY" : "DEFEAT";
            GUI.Label(new Rect(panel.x + 24f, panel.y + 20f,
                panel.width - 48f, 42f), victoryTitle, titleStyle);
            GUI.Label(new Rect(panel.x + 24f, panel.y + 62f,
                panel.width - 48f, 30f), match.EndReason, actionTitleStyle);
            // BuildWorld adds the summary controller after Initialize, so it is found here.
            if (matchSummary == null) matchSummary = FindAnyObjectByType<MatchSummaryController>();
            MatchSummaryData summary = matchSummary != null ? matchSummary.Summary : null;
            // Minutes and seconds come from the elapsed float: 754.6 seconds gives 12 minutes and
            // floor(34.6)=34 seconds, printed as 12:34.
            int minutes = Mathf.FloorToInt(match.ElapsedSeconds / 60f);
            int seconds = Mathf.FloorToInt(match.ElapsedSeconds % 60f);
            // With no summary yet, a three-line fallback uses live match counts instead of the
            // stored summary fields.
            if (summary != null)
            {
                GUI.Label(new Rect(panel.x + 32f, panel.y + 104f, panel.width - 64f, 42f),
                    "FINAL SCORE   " + summary.finalScore.ToString("N0") +
                    "     •     Time " + minutes.ToString("00") + ":" + seconds.ToString("00") +
                    "     •     Age " + summary.ageLevel +
                    "     •     Empire " + summary.empireScore.ToString("N0"), actionTitleStyle);
                // Two columns share the width minus 84 pixels of padding. An 820-wide panel gives
                // 368 per column, with the right column starting 20 pixels after the left one
                // ends.
                float half = (panel.width - 84f) * 0.5f;
                float leftX = panel.x + 32f;
                float rightX = leftX + half + 20f;
                float rowY = panel.y + 164f;
                GUI.Label(new Rect(leftX, rowY, half, 28f), "QUÂN SỰ", actionTitleStyle);
                GUI.Label(new Rect(leftX, rowY + 32f, half, 140f),
                    "Enemy kills: " + summary.enemyKills +
                    "\nEnemy buildings destroyed: " + summary.enemyBuildingsDestroyed +
                    "\nPlayer units lost: " + summary.playerUnitsLost +
                    "\nPlayer buildings lost: " + summary.playerBuildingsLost +
                    "\nFinal force: " + summary.finalPlayerUnits + " vs " +
                    summary.finalEnemyUnits, textStyle);
                GUI.Label(new Rect(rightX, rowY, half, 28f), "KINH TẾ / PHÁT TRIỂN", actionTitleStyle);
                GUI.Label(new Rect(rightX, rowY + 32f, half, 140f),
                    "Resources collected: " + summary.resourcesCollected.ToString("N0") +
                    "\nBuildings constructed: " + summary.buildingsConstructed +
                    "\nUnits trained: " + summary.unitsTrained +
                    "\nFinal resources: " + summary.food + "F / " + summary.wood + "W / " + summary.gold + "G" +
                    "\nEnemy buildings remaining: " + summary.finalEnemyBuildings, textStyle);
            }
            else
            {
                GUI.Label(new Rect(panel.x + 32f, panel.y + 120f, panel.width - 64f, 120f),
                    "Match time: " + minutes.ToString("00") + ":" + seconds.ToString("00") +
                    "\nPlayer units: " + match.PlayerUnits +
                    "   Enemy units: " + match.EnemyUnits +
                    "   Enemy buildings: " + match.EnemyBuildings +
                    "\nFinal statistics are being captured...", textStyle);
            }
            GUI.Label(new Rect(panel.x + 32f, panel.yMax - 104f, panel.width - 64f, 30f),
                "Gameplay commands and automation are locked. Last result is stored separately from gameplay saves.",
                actionDetailStyle);

            // While a restart is in progress, both buttons are disabled and the restart label
            // switches to a waiting message.
            GUI.enabled = !match.IsRestarting;
            string restartText = match.IsRestarting
                ? "ĐANG KHỞI TẠO LẠI..."
                : "CHƠI LẠI  [ENTER / F12]";
            if (GUI.Button(new Rect(panel.x + panel.width * 0.5f - 285f,
                panel.yMax - 62f, 270f, 40f), match.IsRestarting
                    ? RtsUiIconRegistry.ContentWithText(UiIconId.Cooldown, restartText, "Đang khởi tạo lại trận đấu")
                    : RtsUiIconRegistry.ContentWithText(UiIconId.Resume, restartText, "Chơi lại trận hiện tại")))
                match.RestartCurrentMatch();
            // The stored summary and statistics are cleared before leaving, so the next session
            // does not start with this match's figures.
            if (GUI.Button(new Rect(panel.x + panel.width * 0.5f + 15f,
                panel.yMax - 62f, 270f, 40f), RtsUiIconRegistry.ContentWithText(UiIconId.MainMenu, "VỀ MÀN HÌNH CHÍNH",
                    "Trở về màn hình chính")))
            {
                MatchSummaryController.Instance?.ClearSummaryAndStoredDataV164();
                GameStatistics.Instance?.ResetAllV164();
                GameFlowController.Instance?.ReturnToMainMenu();
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Full-screen picker that lists every selectable faction as a card in a scrollable grid,
        /// shows details of the current choice, and confirms with one button. OnGUI calls it only
        /// when faction is non-null and unconfirmed.
        /// </summary>
        private void DrawFactionSelection()
        {
            GUI.color = new Color(0.100f, 0.052f,
                                  0.028f, 0.97f);
            GUI.DrawTexture(
                new Rect(0f,
                         0f,
                         Screen.width,
                         Screen.height),
                Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Height is floored at 1 to avoid dividing by zero. Screens wider than 2.1:1 use 60
            // percent of the width for the panel; others use 80 percent.
            float aspect = Screen.width / Mathf.Max(1f, Screen.height);
            float panelWidthRatio = aspect >= 2.1f ? 0.60f : 0.80f;

            // The panel is at least 700 by 520 but never closer than 10 pixels to any edge. On
            // 1920 by 1080 this gives 1536 by 864.
            float panelWidth =
                Mathf.Min(Mathf.Max(700f,
                                   Screen.width * panelWidthRatio),
                          Screen.width - 20f);
            float panelHeight =
                Mathf.Min(Mathf.Max(520f,
                                   Screen.height * 0.80f),
                          Screen.height - 20f);

            Rect panel = new Rect((Screen.width - panelWidth) * 0.5f,
                (Screen.height - panelHeight) * 0.5f,
                panelWidth,
                panelHeight);

            GUI.Box(panel, GUIContent.none, boxStyle);
            GUI.Label(new Rect(panel.x + 24f,
                               panel.y + 16f,
                               panel.width - 48f,
                               34f),
                "CHỌN THẾ LỰC • 12 PHE",
                titleStyle);

            GUI.Label(new Rect(panel.x + 24f, panel.y + 52f,
                panel.width - 48f, 38f),
                "Roster V63/V64. Phe người chơi đồng bộ Slot 1; tối đa 8 Force/Player Slot, " +
                "được phép trùng faction nhưng city template và banner color vẫn duy nhất.",
                textStyle);

            RtsFaction[] options = FactionDataCatalogV63.Selectable();
            // Wider panels get more columns: 1536 wide gives 4, 900 gives 3, 700 gives 2.
            int columns = panel.width >= 1120f ? 4 : panel.width >= 800f ? 3 : 2;
            float gap = 10f;
            float listY = panel.y + 98f;
            float footerHeight = 132f;
            // The list fills the space between the header and a 132-pixel footer for the details
            // and confirm button.
            Rect viewRect = new Rect(panel.x + 20f, listY, panel.width - 40f, panel.height - (listY - panel.y) - footerHeight);
            // 18 pixels are kept aside from the view width, matching the content rectangle below.
            // At 1536 wide, (1496-18-30)/4 gives 362-pixel cards.
            float cardWidth = (viewRect.width - 18f - gap * (columns - 1)) / columns;
            float cardHeight = panel.height < 620f ? 82f : 92f;
            int rows = Mathf.CeilToInt((float)options.Length / columns);
            // Content is never shorter than the view, so scrolling starts only when the rows
            // exceed it. For example, 12 options in 4 columns make 3 rows of 102 pixels each.
            float contentHeight = Mathf.Max(viewRect.height - 4f, rows * (cardHeight + gap) + 4f);
            Rect content = new Rect(0f, 0f, viewRect.width - 18f, contentHeight);
            // Inside the scroll view, coordinates are relative to the content rectangle, which is
            // why the cards start at 0,0 rather than at the panel position.
            factionSelectionScrollV105 = GUI.BeginScrollView(viewRect, factionSelectionScrollV105, content);
            for (int i = 0; i < options.Length; i++)
            {
                int column = i % columns;
                int row = i / columns;
                RtsFaction option = options[i];
                FactionDataProfileV63 profile = FactionDataCatalogV63.Get(option);
                // The highlight follows the controller's current choice, so clicking a card
                // changes which card is drawn as selected on the next pass.
                bool selected = faction.CurrentFaction == option;
                Color accent = profile != null ? profile.primary : new Color(0.22f, 0.56f, 0.86f);
                GUI.backgroundColor = selected ? accent : new Color(0.25f, 0.14f, 0.075f);
                Color oldContent = GUI.contentColor;
                GUI.contentColor = selected ? Color.white : new Color(0.92f, 0.80f, 0.64f);
                Rect card = new Rect(column * (cardWidth + gap), row * (cardHeight + gap), cardWidth, cardHeight);
                string state = selected ? "ĐANG CHỌN" : "CHỌN";
                if (GUI.Button(card, string.Empty)) faction.Select(option);
                // Copies are made per card so the selected card can show white text without
                // altering the shared styles used elsewhere.
                GUIStyle titleCard = new GUIStyle(actionTitleStyle);
                GUIStyle detailCard = new GUIStyle(actionDetailStyle);
                titleCard.normal.textColor = selected ? Color.white : actionTitleStyle.normal.textColor;
                detailCard.normal.textColor = selected ? Color.white : actionDetailStyle.normal.textColor;
                GUI.Label(new Rect(card.x + 12f, card.y + 7f, card.width - 24f, 22f), profile != null ? profile.name : option.ToString(), titleCard);
                GUI.Label(new Rect(card.x + 12f, card.y + 30f, card.width - 24f, 20f), profile != null ? "Chủ: " + profile.ruler + " • Thành: " + profile.capital : "", detailCard);
                GUI.Label(new Rect(card.x + 12f, card.y + 51f, card.width - 24f, 22f), profile != null ? profile.theme : "", detailCard);
                if (selected) GUI.Label(new Rect(card.x + 12f, card.yMax - 20f, card.width - 24f, 18f), state, detailCard);
                GUI.contentColor = oldContent;
            }
            // Each card sets the background colour, so it is reset once after the loop rather than
            // per card.
            GUI.backgroundColor = Color.white;
            GUI.EndScrollView();

            FactionDataProfileV63 selectedProfile = FactionDataCatalogV63.Get(faction.CurrentFaction);
            float footerY = panel.yMax - 118f;
            GUI.Label(new Rect(panel.x + 24f, footerY, panel.width - 250f, 78f),
                "Đã chọn: " + faction.FactionName + (selectedProfile != null ? " • " + selectedProfile.capital + "\nTướng: " + string.Join(", ", selectedProfile.officers) : "") + "\n" + faction.Description, textStyle);

            GUI.backgroundColor = selectedProfile != null ? selectedProfile.primary : new Color(0.78f, 0.50f, 0.16f);
            Color oldBtn = GUI.contentColor;
            GUI.contentColor = Color.white;
            // After ConfirmSelection the controller reports IsConfirmed, and OnGUI switches from
            // this picker to the normal HUD on its next pass.
            if (GUI.Button(new Rect(panel.xMax - 205f, panel.yMax - 84f, 170f, 48f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Army, "KHỞI BINH", "Xác nhận phe và bắt đầu"))) faction.ConfirmSelection();
            GUI.contentColor = oldBtn;
            GUI.backgroundColor = Color.white;
        }



        /// <summary>
        /// Left command summary with four stacked sections, a collapse button and a help button.
        /// When collapsed, it shrinks to a small button that expands it again. Both choices are
        /// saved to PlayerPrefs immediately.
        /// </summary>
        private void DrawEmpireOverviewPanel()
        {
            if (!empireOverviewExpanded)
            {
                // The collapsed stub is an 82 by 34 box holding a single button that restores the
                // panel.
                Rect reopenRect = new Rect(16f, 126f, 82f, 34f);
                GUI.Box(reopenRect, GUIContent.none, boxStyle);
                if (GUI.Button(new Rect(reopenRect.x + 5f, reopenRect.y + 5f,
                    reopenRect.width - 10f, 24f),
                    RtsUiIconRegistry.ContentWithText(UiIconId.Information, "HIỆN", "Hiện bảng chỉ huy")))
                {
                    // Saving right away keeps the choice even if the session ends before Unity's
                    // own preference flush.
                    empireOverviewExpanded = true;
                    PlayerPrefs.SetInt(EmpireOverviewVisiblePref, 1);
                    PlayerPrefs.Save();
                }
                return;
            }

            float height = Mathf.Min(470f, Screen.height - 220f);
            Rect panel = new Rect(16f, 88f, 304f, height);
            GUI.Box(panel, GUIContent.none, boxStyle);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, 190f, 24f),
                "BẢNG CHỈ HUY", titleStyle);
            // Collapsing stores 0 under the same key, which Awake reads back as collapsed on the
            // next run.
            if (GUI.Button(new Rect(panel.xMax - 91f, panel.y + 8f, 28f, 24f),
                RtsUiIconRegistry.Content(UiIconId.Close, "Thu gọn bảng chỉ huy", "THU")))
            {
                empireOverviewExpanded = false;
                PlayerPrefs.SetInt(EmpireOverviewVisiblePref, 0);
                PlayerPrefs.Save();
            }
            // Opening help only sets the window flag. On the next pass OnGUI draws help instead of
            // this panel.
            if (GUI.Button(new Rect(panel.xMax - 58f, panel.y + 8f, 44f, 24f),
                RtsUiIconRegistry.Content(UiIconId.Help, "Trợ giúp • F1", "F1")))
                RtsUiWindowManager.SetVisible("help", true);

            // y is passed by reference to DrawOverviewSection, which advances it past each
            // section. Four sections from offset 43 end at offset 397, above the footer line at
            // 470-31 when the panel is full height.
            float y = panel.y + 43f;
                DrawOverviewSection(panel, ref y, "ĐỘI HÌNH", (selection != null
                    ? selection.SelectedCount : 0) + " quân được chọn  •  " +
                    (selection != null ? selection.SelectedRole : "-") +
                    "\nHP: " + (selection != null ? selection.SelectedHealth : "-") +
                    "   " + (selection != null ? selection.SelectedVeterancy : "") +
                    "\n" + (selection != null ? selection.TacticalStatus : "Sẵn sàng"));
            DrawOverviewSection(panel, ref y, "CHIẾN DỊCH",
                (ScenarioObjectiveController.Instance != null
                    ? ScenarioObjectiveController.Instance.ScenarioName + "\n" +
                      ScenarioObjectiveController.Instance.MainObjective
                    : "Sandbox / Chưa có objective") + "\n" +
                (CampaignEventController.Instance != null
                    ? CampaignEventController.Instance.Status : "Không có sự kiện"));
            DrawOverviewSection(panel, ref y, "ĐẾ CHẾ",
                (ageProgression != null ? ageProgression.AgeName : "Age I") +
                "  •  Score " + (ageProgression != null ? ageProgression.EmpireScore : 0) +
                "\nTech ATK " + (technology != null ? technology.AttackLevel : 0) +
                " / HP " + (technology != null ? technology.HealthLevel : 0) +
                " / DEF " + (technology != null ? technology.ArmorLevel : 0) +
                "\nCamps " + (NeutralCampController.Instance != null
                    ? NeutralCampController.Instance.ControlledCamps + "/" +
                      NeutralCampController.Instance.TotalCamps : "-") +
                "  •  " + (DiplomacyController.Instance != null
                    ? DiplomacyController.Instance.Status : "Neutral"));
            DrawOverviewSection(panel, ref y, "TRẠNG THÁI TRẬN",
                "Bạn " + (match != null ? match.PlayerUnits : 0) +
                " quân  •  Địch " + (match != null ? match.EnemyUnits : 0) + " quân" +
                "\nWave " + (enemyAi != null ? enemyAi.WaveNumber : 0) +
                "  •  " + (enemyAi != null ? enemyAi.SecondsToNextWave : 0) +
                "s tới đợt kế" +
                "\n" + (victoryConditions != null ? victoryConditions.Status : "Đang giao chiến"));

            GUI.Label(new Rect(panel.x + 14f, panel.yMax - 31f, panel.width - 28f, 22f),
                "F1: hướng dẫn đầy đủ  •  Tab: worker rảnh  •  Space: cảnh báo", topLabelStyle);
        }

        /// <summary>
        /// Draws one shaded 84-pixel block with a heading and up to three wrapped lines of text,
        /// then moves y down for the next block.
        /// </summary>
        private void DrawOverviewSection(Rect panel, ref float y, string heading, string value)
        {
            GUI.color = new Color(0.12f, 0.07f, 0.038f, 0.96f);
            Rect rect = new Rect(panel.x + 10f, y, panel.width - 20f, 84f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(rect.x + 10f, rect.y + 7f, rect.width - 20f, 18f),
                heading, topLabelStyle);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 25f, rect.width - 20f, 54f),
                value, actionDetailStyle);
            // 84 pixels of block plus a 6-pixel gap.
            y += 90f;
        }

        /// <summary>
        /// Resource strip centred at the top, at most 1400 wide: faction name and colour stripe, an
        /// age/year button with an optional history popup, seven resource cards and a population
        /// readout.
        /// </summary>
        private void DrawTopBar()
        {
            float maxWidth = Mathf.Min(1400f, Screen.width - 24f);
            float leftX = (Screen.width - maxWidth) * 0.5f;
            Rect topPanel = new Rect(leftX, 8f, maxWidth, 62f);
            GUI.Box(topPanel, GUIContent.none, boxStyle);
            // The faction colour stripe falls back to a gold tone when there is no faction
            // controller.
            Color factionColor = faction != null
                ? FactionVisualRegistry.ColorFor(faction.CurrentFaction.ToString())
                : new Color(0.78f, 0.57f, 0.18f);
            Color oldGuiColor = GUI.color;
            GUI.color = new Color(factionColor.r, factionColor.g, factionColor.b, 0.92f);
            GUI.DrawTexture(new Rect(topPanel.x + 3f, topPanel.y + 3f, 4f, topPanel.height - 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(topPanel.x + 10f, topPanel.yMax - 3f, topPanel.width - 20f, 1f), Texture2D.whiteTexture);
            GUI.color = oldGuiColor;
            GUI.Label(new Rect(leftX + 16f, 15f, 145f, 23f), faction != null ? faction.FactionName : "EMPIRE", titleStyle);
            string ageRoman = ToRomanAgeV1(ageProgression != null ? ageProgression.AgeLevel : 1);
            // Elapsed real seconds since Awake, floored at zero.
            float sessionSeconds = Mathf.Max(0f, Time.realtimeSinceStartup - historicalSessionStartRealtimeV1);
            // The displayed year starts at 184 and advances one year every 600 real seconds. After
            // 1500 seconds it reads 186.
            int baseHistoricalYear = 184 + Mathf.FloorToInt(sessionSeconds / 600f);
            // The button toggles the popup. Its text is the Roman age numeral and the computed
            // year.
            if (GUI.Button(new Rect(leftX + 16f, 38f, 145f, 18f), ageRoman + "  •  TIME " + baseHistoricalYear, topLabelStyle))
                showHistoricalTimeV1 = !showHistoricalTimeV1;
            if (showHistoricalTimeV1)
            {
                // The popup hangs 4 pixels below the bar's bottom edge and is drawn in the same
                // pass, so it appears over whatever lies beneath it.
                Rect historyRect = new Rect(leftX + 10f, topPanel.yMax + 4f, 300f, 68f);
                GUI.color = new Color(0.035f, 0.028f, 0.021f, 1f);
                GUI.DrawTexture(historyRect, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // Hours use TotalHours cast to int, so sessions over a day keep counting up, for
                // example 25:03:07, instead of wrapping.
                TimeSpan played = TimeSpan.FromSeconds(sessionSeconds);
                GUI.Label(new Rect(historyRect.x + 8f, historyRect.y + 6f, historyRect.width - 16f, 56f),
                    "MỐC LỊCH SỬ: 184 • KHỞI NGHĨA HOÀNG CÂN\n" +
                    "KHỞI TẠO: " + historicalSessionCreatedV1.ToString("yyyy-MM-dd HH:mm:ss") + "\n" +
                    "ĐÃ CHƠI: " + string.Format("{0:00}:{1:00}:{2:00}",
                        (int)played.TotalHours, played.Minutes, played.Seconds),
                    topLabelStyle);
            }

            float currentX = leftX + 165f;
            // Card width is clamped between 82 and 112. At the full 1400 width, (880-25)/6 is
            // 142.5, which clamps to 112. At 1000 wide, the 630 floor gives 605/6, about 100.8.
            float cardWidth = Mathf.Clamp((Mathf.Max(630f, maxWidth - 520f) - 25f) / 6f, 82f, 112f);
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Food, "FOOD", economy != null ? economy.Food.ToString() : "0", new Color(0.72f, 0.24f, 0.20f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Wood, "WOOD", economy != null ? economy.Wood.ToString() : "0", new Color(0.35f, 0.66f, 0.25f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Gold, "GOLD", economy != null ? economy.Gold.ToString() : "0", new Color(0.95f, 0.68f, 0.12f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Silver, "SILVER", economy != null ? economy.Silver.ToString() : "0", new Color(0.78f, 0.82f, 0.88f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Stone, "STONE", economy != null ? economy.Stone.ToString() : "0", new Color(0.58f, 0.62f, 0.68f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Iron, "IRON", economy != null ? economy.Iron.ToString() : "0", new Color(0.42f, 0.48f, 0.55f));
            currentX += cardWidth + 5f;
            DrawResourceCard(new Rect(currentX, 13f, cardWidth, 48f), UiIconId.Herbs, "HERBS", economy != null ? economy.Herbs.ToString() : "0", new Color(0.40f, 0.78f, 0.45f));

            float populationX = currentX + cardWidth + 12f;
            // Population takes the space left after the seven cards, keeping 160 pixels at the
            // right end, but never less than 110 wide.
            float populationWidth = Mathf.Max(110f, leftX + maxWidth - populationX - 160f);
            Rect populationRect = new Rect(populationX, 13f, populationWidth, 48f);
            GUI.color = new Color(0.07f, 0.06f, 0.045f, 0.97f);
            GUI.DrawTexture(populationRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            Texture2D populationIcon = RtsUiIconRegistry.Texture(UiIconId.Population);
            if (populationIcon != null)
                GUI.DrawTexture(new Rect(populationRect.x + 10f, populationRect.y + 8f, 32f, 32f), populationIcon, ScaleMode.ScaleToFit, true);
            string populationText = economy != null ? economy.Population + " / " + economy.PopulationCapacity : "0 / 0";
            GUI.Label(new Rect(populationRect.x + 50f, populationRect.y + 7f, populationRect.width - 58f, 34f), populationText, topValueStyle);
        }

        /// <summary>
        /// Maps age levels 1 to 5 to Roman numerals. Any other value shows I.
        /// </summary>
        private static string ToRomanAgeV1(int ageValue)
        {
            switch (ageValue)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                default: return "I";
            }
        }

        /// <summary>
        /// One resource tile: a dark background, a coloured 3-pixel underline, the icon if it
        /// loads, a small label and a large value.
        /// </summary>
        private void DrawResourceCard(Rect rect, UiIconId icon, string label, string value,
            Color accent)
        {
            GUI.color = new Color(0.11f, 0.06f, 0.032f, 0.96f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = accent;
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 3f, rect.width, 3f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            Texture2D iconTexture = RtsUiIconRegistry.Texture(icon);
            if (iconTexture != null)
                GUI.DrawTexture(new Rect(rect.x + 6f, rect.y + 9f, 24f, 24f),
                    iconTexture, ScaleMode.ScaleToFit, true);
            GUI.Label(new Rect(rect.x + 34f, rect.y + 3f, rect.width - 39f, 15f),
                label, topLabelStyle);
            GUI.Label(new Rect(rect.x + 34f, rect.y + 17f, rect.width - 39f, 25f),
                value, topValueStyle);
        }

        /// <summary>
        /// Draws the unit's portrait from a shared atlas using the UV rectangle the atlas call
        /// returns. It draws nothing when no atlas is available.
        /// </summary>
        private static void DrawSynchronizedUnitPortrait(Rect rect, RtsUnitRole role)
        {
            Rect portraitUv;
            Texture2D atlas = SpriteCombatVfx.GetSynchronizedUnitAtlas(role, out portraitUv);
            if (atlas != null) GUI.DrawTextureWithTexCoords(rect, atlas, portraitUv);
        }


        /// <summary>
        /// Right-side command window with three tabs: unit recruitment, construction and
        /// technology. The window rectangle comes from RtsUiWindowManager so it can be moved. Every
        /// path that draws the window ends with HandleWindow for it.
        /// </summary>
        private void DrawRecruitmentPanel()
        {
            if (buildings == null)
                return;

            // The default position keeps a 16-pixel right margin but never goes left of x=12, so
            // on a 300-wide screen it sits at 12.
            float panelWidth = 336f;
            float leftX = Mathf.Max(12f, Screen.width - panelWidth - 16f);
            if (!showRecruitment)
                return;

            float panelY = 88f;
            float panelHeight = 365f;
            // The manager returns its stored rectangle for this window; the default here applies
            // only until one exists.
            Rect recruitPanel = RtsUiWindowManager.GetRect("recruitment",
                new Rect(leftX, panelY, panelWidth, panelHeight));
            GUI.Box(recruitPanel, GUIContent.none, boxStyle);
            GUI.Label(new Rect(recruitPanel.x + 12f, recruitPanel.y + 8f, 160f, 24f),
                "TRUNG TÂM LỆNH", titleStyle);
            GUI.Label(new Rect(recruitPanel.x + 177f, recruitPanel.y + 10f, 91f, 20f),
                "HÀNG CHỜ " + buildings.TotalTrainingQueue, topLabelStyle);
            if (GUI.Button(new Rect(recruitPanel.xMax - 39f, recruitPanel.y + 5f, 30f, 25f),
                RtsUiIconRegistry.Content(UiIconId.Close, "Đóng bảng tuyển quân", "X")))
                RtsUiWindowManager.SetVisible("recruitment", false);

            // The active tab gets its own colour; the others share the brown tone. Clicks change
            // commandPanelTab for the rest of this pass as well.
            Color oldButtonColor = GUI.backgroundColor;
            GUI.backgroundColor = commandPanelTab == 0
                ? new Color(0.18f, 0.55f, 0.28f)
                : new Color(0.27f, 0.15f, 0.08f);
            if (GUI.Button(new Rect(recruitPanel.x + 9f, recruitPanel.y + 34f, 94f, 26f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Army, "QUÂN", "Nhóm lệnh quân đội")))
                commandPanelTab = 0;
            GUI.backgroundColor = commandPanelTab == 1
                ? new Color(0.65f, 0.43f, 0.14f)
                : new Color(0.27f, 0.15f, 0.08f);
            if (GUI.Button(new Rect(recruitPanel.x + 110f, recruitPanel.y + 34f, 94f, 26f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Build, "XÂY DỰNG", "Mở nhóm lệnh xây dựng")))
                commandPanelTab = 1;
            GUI.backgroundColor = commandPanelTab == 2
                ? new Color(0.27f, 0.43f, 0.70f)
                : new Color(0.27f, 0.15f, 0.08f);
            if (GUI.Button(new Rect(recruitPanel.x + 211f, recruitPanel.y + 34f, 94f, 26f),
                RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "CÔNG NGHỆ", "Nhóm công nghệ và nâng cấp")))
                commandPanelTab = 2;
            GUI.backgroundColor = oldButtonColor;
            // The construction and technology tabs draw their grids, hand the window to the
            // manager and return, skipping the unit grid.
            if (commandPanelTab == 1)
            {
                DrawConstructionGrid(recruitPanel);
                RtsUiWindowManager.HandleWindow("recruitment", recruitPanel, 32f, 220f, 120f);
                return;
            }
            if (commandPanelTab == 2)
            {
                DrawTechnologyGrid(recruitPanel);
                RtsUiWindowManager.HandleWindow("recruitment", recruitPanel, 32f, 220f, 120f);
                return;
            }

            // Reads FactionController.Instance rather than the faction field and falls back to Wei
            // when there is none. The faction's unique role fills slot 9.
            RtsFaction playerFaction = FactionController.Instance != null
                ? FactionController.Instance.CurrentFaction : RtsFaction.Wei;
            RtsUnitRole uniqueRole = FactionUniqueContent.GetUniqueRole(playerFaction);
            // roles, names and hotkeys are parallel by index, 13 entries each. Adding a role needs
            // a matching hotkey entry.
            RtsUnitRole[] roles =
            {
                RtsUnitRole.Worker,
                RtsUnitRole.Swordsman,
                RtsUnitRole.Archer,
                RtsUnitRole.Cavalry,
                RtsUnitRole.Scout,
                RtsUnitRole.Healer,
                RtsUnitRole.Pikeman,
                RtsUnitRole.Crossbowman,
                RtsUnitRole.Siege,
                uniqueRole,
                RtsUnitRole.FemaleSwordsman,
                RtsUnitRole.FemalePikeman,
                RtsUnitRole.FemaleArcher
            };
            string[] names = new string[roles.Length];
            for (int i = 0; i < roles.Length; i++)
                names[i] = ThreeKingdomsGameData.GetUnitName(roles[i]).ToUpperInvariant();
            string[] hotkeys = { "N", "T", "Y", "F2", "S+F2", "S+Y", "S+T",
                              "C+Y", "C+T", "UNIQUE", "NỮ KIẾM", "NỮ THƯƠNG", "NỮ CUNG" };
            // While a rally point is being placed, the footer shows the controller status instead
            // of the buying hint.
            string detail = buildings.IsSettingRallyPoint
                ? buildings.Status
                : "Bấm mua 1 • Shift+bấm mua 5";
            // V81+V82: roster mỹ nữ dùng grid 3 cột, thanh cuộn và sprite nữ tướng
            // thay bảy sprite nam không khớp giới tính của Female roles.
            Rect femaleViewportV81 = new Rect(recruitPanel.x + 5f,
                recruitPanel.y + 65f, recruitPanel.width - 10f,
                Mathf.Max(90f, recruitPanel.height - 100f));
            // Three tiles per row at 88 pixels per row: 13 roles make ceil(13/3)=5 rows, 440
            // pixels. The default 365-high panel gives a 265-pixel viewport, so the grid scrolls.
            Rect femaleContentV81 = new Rect(0f, 0f, 305f,
                Mathf.CeilToInt(roles.Length / 3f) * 88f);
            femaleRecruitScrollV4 = GUI.BeginScrollView(femaleViewportV81,
                femaleRecruitScrollV4, femaleContentV81);
            for (int i = 0; i < roles.Length; i++)
            {
                int column = i % 3;
                int row = i / 3;
                Rect tileRect = new Rect(5f + column * 100f,
                    row * 88f, 96f, 83f);
                // Availability and the hint are read once per tile and used for colour,
                // clickability, tooltip and footer text.
                bool available = buildings.CanQueueUnit(roles[i]);
                string hint = buildings.GetRecruitmentHint(roles[i]);
                Color oldBackground = GUI.backgroundColor;
                GUI.backgroundColor = available
                    ? new Color(0.16f, 0.46f, 0.24f)
                    : new Color(0.24f, 0.25f, 0.27f);
                GUI.enabled = available;
                // Holding Shift when clicking queues five units of the role instead of one.
                if (GUI.Button(tileRect, new GUIContent(string.Empty,
                    names[i] + ": " + hint)))
                    buildings.QueueUnitFromHud(roles[i], Event.current.shift ? 5 : 1);
                GUI.enabled = true;
                GUI.backgroundColor = oldBackground;
                int index = i;
                Rect portrait = new Rect(tileRect.x + 5f, tileRect.y + 5f, 42f, 42f);
                // Unavailable roles get a grey-tinted portrait. GUI.color is restored right after.
                GUI.color = available
                    ? Color.white : new Color(0.48f, 0.50f, 0.52f);
                DrawSynchronizedUnitPortrait(portrait, roles[i]);
                GUI.color = Color.white;
                GUI.Label(new Rect(tileRect.x + 50f, tileRect.y + 5f, 42f, 17f),
                    hotkeys[index], topLabelStyle);
                GUI.Label(new Rect(tileRect.x + 50f, tileRect.y + 24f, 43f, 23f),
                    names[index], actionDetailStyle);
                GUI.Label(new Rect(tileRect.x + 4f, tileRect.y + 51f, 88f, 17f),
                    buildings.GetRecruitmentCostLabel(roles[i]) + "  " +
                    buildings.GetTrainingTimeLabel(roles[i]), actionDetailStyle);
                // The per-role queue count appears as an "x" badge only when above zero.
                int queued = buildings.GetRoleQueue(roles[i]);
                if (queued > 0)
                    GUI.Label(new Rect(tileRect.x + 70f, tileRect.y + 50f, 22f, 17f),
                        "x" + queued, topLabelStyle);

                Rect progressRect = new Rect(tileRect.x + 4f, tileRect.yMax - 7f,
                    tileRect.width - 8f, 3f);
                GUI.color = new Color(0.1f, 0.12f, 0.15f);
                GUI.DrawTexture(progressRect, Texture2D.whiteTexture);
                GUI.color = new Color(0.95f, 0.7f, 0.12f);
                // Progress fills from the left using the controller's per-role fraction.
                GUI.DrawTexture(new Rect(progressRect.x, progressRect.y,
                    progressRect.width * buildings.GetRoleTrainingProgress(roles[i]),
                    progressRect.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (tileRect.Contains(Event.current.mousePosition))
                    detail = names[i] + " • " + buildings.GetTrainingTimeLabel(roles[i]) +
                        " • " + hint;
            }
            // The footer is drawn after closing the scroll view, in window coordinates, so it
            // stays fixed while the grid scrolls.
            GUI.EndScrollView();
            GUI.Label(new Rect(recruitPanel.x + 11f, recruitPanel.yMax - 25f, 188f, 20f),
                detail, actionDetailStyle);

            Color oldColor = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.12f, 0.42f, 0.78f);
            // The rally button works only when some production building exists and no rally
            // placement is already running.
            GUI.enabled = buildings.HasProductionBuilding && !buildings.IsSettingRallyPoint;
            if (GUI.Button(new Rect(recruitPanel.xMax - 108f,
                recruitPanel.yMax - 29f, 99f, 24f),
                RtsUiIconRegistry.ContentWithText(UiIconId.RallyPoint, "ĐẶT CỜ", "Đặt điểm tập kết • Phím tắt: R")))
                buildings.BeginRallyPlacementFromHud();

            GUI.enabled = true;
            GUI.backgroundColor = oldColor;
            RtsUiWindowManager.HandleWindow("recruitment", recruitPanel, 32f, 220f, 120f);
        }

        /// <summary>
        /// Construction tab: 16 buildings in 6 columns 53 pixels apart, 84 pixels per row, so the
        /// third row ends above the detail line. types, symbols and names are parallel.
        /// </summary>
        private void DrawConstructionGrid(Rect panel)
        {
            RtsBuildingType[] types =
            {
                RtsBuildingType.House, RtsBuildingType.Barracks,
                RtsBuildingType.Farm, RtsBuildingType.WatchTower,
                RtsBuildingType.Stable, RtsBuildingType.Market,
                RtsBuildingType.Wall, RtsBuildingType.Blacksmith,
                RtsBuildingType.Granary, RtsBuildingType.LumberCamp,
                RtsBuildingType.MiningCamp, RtsBuildingType.Temple,
                RtsBuildingType.SiegeWorkshop, RtsBuildingType.RecruitmentHall,
                RtsBuildingType.Gate, RtsBuildingType.Wonder
            };
            string[] symbols =
            {
                "H", "B", "F", "T", "S", "M", "W", "R", "GF", "LW", "MG", "Đ",
                "SW", "CH", "G", "★"
            };
            string[] names =
            {
                "NHÀ DÂN", "DOANH BỘ", "NÔNG TRẠI",
                "TIỄN THÁP", "DOANH KỴ", "CHỢ",
                "TƯỜNG THÀNH", "LÒ RÈN",
                "KHO LƯƠNG", "TRẠI GỖ",
                "TRẠI MỎ", "THÁI HỌC",
                "XƯỞNG CÔNG", "CHIÊU HIỀN QUÁN",
                "CỔNG THÀNH", "ĐẠI KỲ QUAN"
            };
            string constructionDetail =
                "Chọn Nông Dân, sau đó chọn công trình";
            for (int i = 0; i < types.Length; i++)
            {
                int column = i % 6;
                int row = i / 6;
                // Six columns 53 apart and 84-pixel rows. Tile 14, the gate, lands in column 2 of
                // row 2, at x+115, y+234.
                Rect tileRect = new Rect(panel.x + 9f + column * 53f,
                    panel.y + 66f + row * 84f,
                    49f, 79f);
                bool available = buildings.CanBeginBuilding(types[i]);
                string cost = buildings.GetConstructionHint(types[i]);
                Color oldButtonColor = GUI.backgroundColor;
                GUI.backgroundColor = available
                    ? new Color(0.48f, 0.34f, 0.16f)
                    : new Color(0.24f, 0.25f, 0.27f);
                GUI.enabled = available;
                if (GUI.Button(tileRect, new GUIContent(string.Empty,
                    names[i] + ": " + cost)))
                    buildings.BeginPlacementFromHud(types[i]);
                GUI.enabled = true;
                GUI.backgroundColor = oldButtonColor;

                // The icon is loaded from Resources under the building type's enum name on every
                // pass. A missing texture falls back to a coloured block with the short symbol.
                Texture2D icon = Resources.Load<Texture2D>(
                    "Sprites/Buildings/" + types[i].ToString());
                GUI.color = available
                    ? Color.white : new Color(0.42f, 0.43f, 0.45f, 0.9f);
                if (icon != null)
                    GUI.DrawTexture(new Rect(tileRect.x + 7f, tileRect.y + 5f,
                        41f, 39f), icon, ScaleMode.ScaleToFit, true);
                else
                {
                    GUI.color = available
                        ? buildings.GetConstructionColor(types[i])
                        : new Color(0.30f, 0.31f, 0.32f);
                    GUI.DrawTexture(new Rect(tileRect.x + 8f, tileRect.y + 7f,
                        39f, 35f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    GUI.Label(new Rect(tileRect.x + 8f, tileRect.y + 14f,
                        39f, 20f),
                        symbols[i], actionTitleStyle);
                }
                GUI.Label(new Rect(tileRect.x + 3f, tileRect.y + 45f,
                    tileRect.width - 6f, 28f),
                    names[i], actionDetailStyle);
                // The hover text joins the cost label and the construction hint; the tooltip shows
                // only the hint.
                if (tileRect.Contains(Event.current.mousePosition))
                    constructionDetail = names[i] + " • " +
                        buildings.GetConstructionCostLabel(types[i]) + " • " + cost;
            }
            GUI.Label(new Rect(panel.x + 11f, panel.yMax - 40f, panel.width - 22f, 34f),
                constructionDetail, actionDetailStyle);
        }
        /// <summary>
        /// Technology tab: 14 tiles in three columns covering age advance, research, market trades,
        /// cancelling training and two abilities. Tile index i matches case i in
        /// ExecuteTechnologyAction.
        /// </summary>
        private void DrawTechnologyGrid(Rect panel)
        {
            RtsFaction currentFaction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei;
            // names, icons, available, levels, hints and colors are parallel arrays of 14 entries
            // each. Any tile change must touch all six and the switch.
            string[] names = { "THỜI ĐẠI", "CÔNG KÍCH", "SINH LỰC", "GIÁP",
                               "CẬN CHIẾN", "TẦM XA", "KỴ THUẬT", "CÔNG THÀNH", "ĐỔI FOOD", "ĐỔI WOOD", "HỦY HÀNG", "XUNG TRẬN", "CHUÔNG LÀNG", "ĐỘC QUYỀN" };
            UiIconId[] icons =
            {
                UiIconId.Upgrade, UiIconId.Attack, UiIconId.Health,
                UiIconId.Defense, UiIconId.Attack, UiIconId.Range,
                UiIconId.Speed, UiIconId.SiegeWorkshop, UiIconId.Food,
                UiIconId.Wood, UiIconId.CancelTraining, UiIconId.Attack,
                UiIconId.Warning, UiIconId.Commander
            };
            bool[] available =
            {
                ageProgression != null && ageProgression.CanAdvance,
                technology != null && technology.CanResearchAttack,
                technology != null && technology.CanResearchHealth,
                technology != null && technology.CanResearchArmor,
                technology != null && technology.CanResearchMeleeDoctrine,
                technology != null && technology.CanResearchRangedDoctrine,
                technology != null && technology.CanResearchMountedTactics,
                technology != null && technology.CanResearchSiegeEngineering,
                buildings.CanTradeFood,
                buildings.CanTradeWood,
                buildings.CanCancelTraining,
                abilities != null && abilities.CanCastBattleCry,
                abilities != null && abilities.CanRingTownBell,
                technology != null && technology.CanResearchFactionMastery
            };
            string[] levels =
            {
                ageProgression != null
                ? "LV " + ageProgression.AgeLevel + "  " +
                    ageProgression.NextAgeCostLabel
                : "-",
                technology != null
                ? "LV " + technology.AttackLevel + "  " +
                    technology.AttackCostLabel
                : "-",
                technology != null
                ? "LV " + technology.HealthLevel + "  " +
                    technology.HealthCostLabel
                : "-",
                technology != null
                ? "LV " + technology.ArmorLevel + "  " +
                    technology.ArmorCostLabel
                : "-",
                technology != null ? technology.MeleeDoctrineLabel : "-",
                technology != null ? technology.RangedDoctrineLabel : "-",
                technology != null ? technology.MountedTacticsLabel : "-",
                technology != null ? technology.SiegeEngineeringLabel : "-",
                buildings.FoodTradeLabel,
                buildings.WoodTradeLabel,
                "HOÀN 50%",
                abilities != null ? abilities.BattleCryCooldown + "s" : "-",
                abilities != null ? abilities.TownBellCooldown + "s" : "-",
                technology != null ? technology.FactionMasteryLabel : "-"
            };
                    // The second argument grows with the current level: 100+75 per Attack level,
                    // 120+80 per Health level, 90+70 per Armor level. At Attack level 2, 250 is
                    // passed.
                    string[] hints =
            {
                ageProgression != null ?
                ageProgression.AdvanceHint : "Chưa sẵn sàng",
                technology != null ? technology.GetResearchHint(
                    technology.AttackLevel,
                    100 + technology.AttackLevel * 75, false) : "Chưa sẵn sàng",
                technology != null ? technology.GetResearchHint(
                    technology.HealthLevel,
                    120 + technology.HealthLevel * 80, true) : "Chưa sẵn sàng",
                technology != null ? technology.GetResearchHint(
                    technology.ArmorLevel,
                    90 + technology.ArmorLevel * 70, false) : "Chưa sẵn sàng",
                technology != null ? technology.GetSpecialResearchHint(
                    technology.MeleeDoctrine, 2,
                    technology.AttackLevel >= 1, 0, 180, 140) : "-",
                technology != null ? technology.GetSpecialResearchHint(
                    technology.RangedDoctrine, 2,
                    technology.AttackLevel >= 1, 0, 160, 160) : "-",
                technology != null ? technology.GetSpecialResearchHint(
                    technology.MountedTactics, 3,
                    technology.HealthLevel >= 1, 220, 0, 180) : "-",
                technology != null ? technology.GetSpecialResearchHint(
                    technology.SiegeEngineering, 3,
                    technology.ArmorLevel >= 1, 0, 240, 220) : "-",
                buildings.CanTradeFood ?
                    "Đổi Food lấy Gold tại Chợ" :
                    "Cần Chợ và 100 Food",
                buildings.CanTradeWood ?
                    "Đổi Wood lấy Gold tại Chợ" :
                    "Cần Chợ và 100 Wood",
                buildings.CanCancelTraining ?
                    "Hủy đơn đầu và hoàn 50%" :
                    "Không có đơn huấn luyện",
                abilities != null && abilities.BattleCryCooldown > 0 ?
                    "Hồi chiêu còn " + abilities.BattleCryCooldown + " giây" :
                    "Chọn Kiếm Sĩ hoặc Kỵ Binh",
                abilities != null && abilities.TownBellCooldown > 0 ?
                    "Hồi chiêu còn " + abilities.TownBellCooldown + " giây" :
                    "Bảo vệ và gọi Nông Dân về Nhà Chính",
                technology != null ? FactionUniqueContent.GetMasteryName(currentFaction) + " • " + technology.GetFactionMasteryHint() : "-"
            };
            Color[] colors =
            {
                new Color(0.65f, 0.48f, 0.12f),
                new Color(0.78f, 0.2f, 0.12f),
                new Color(0.22f, 0.68f, 0.3f),
                new Color(0.26f, 0.48f, 0.78f),
                new Color(0.72f, 0.32f, 0.18f),
                new Color(0.32f, 0.52f, 0.78f),
                new Color(0.64f, 0.48f, 0.20f),
                new Color(0.48f, 0.40f, 0.34f),
                new Color(0.66f, 0.25f, 0.18f),
                new Color(0.34f, 0.58f, 0.22f),
                new Color(0.55f, 0.16f, 0.12f),
                new Color(0.72f, 0.28f, 0.12f),
                new Color(0.75f, 0.62f, 0.18f),
                new Color(0.55f, 0.30f, 0.75f)
            };
            string detail =
                "Nghiên cứu theo nhánh, giao dịch và quản lý đế chế";
            // 14 tiles in three columns make five rows, 54 pixels apart, starting 65 below the
            // panel top.
            for (int i = 0; i < names.Length; i++)
            {
                int column = i % 3;
                int row = i / 3;
                Rect tileRect = new Rect(panel.x + 9f + column * 100f,
                    panel.y + 65f + row * 54f, 96f, 50f);
                Color oldColor = GUI.backgroundColor;
                Color oldContentColor = GUI.color;
                // && binds tighter than ||, so this reads as tile 11 on Battle Cry cooldown or
                // tile 12 on Town Bell cooldown.
                bool oldCommand = i == 11 && abilities != null &&
                    abilities.BattleCryCooldown > 0 ||
                    i == 12 && abilities != null &&
                    abilities.TownBellCooldown > 0;
                // Unavailable tiles show cooldown styling when one of those two abilities is
                // recharging, and disabled styling otherwise. Available tiles switch between hover
                // and normal by mouse position.
                RtsUiVisualState state = !available[i] ? (oldCommand ? RtsUiVisualState.Cooldown : RtsUiVisualState.Disabled) : (tileRect.Contains(Event.current.mousePosition) ? RtsUiVisualState.Hover : RtsUiVisualState.Normal);
                GUI.backgroundColor = available[i]
                    ? colors[i] : new Color(0.24f, 0.25f, 0.27f);
                // The state tint is applied through GUI.color for the button only, then restored
                // so the name and level labels draw untinted.
                GUI.color = RtsUiIconRegistry.StateTint(state);
                GUI.enabled = available[i];
                GUIContent tileContent = RtsUiIconRegistry.Content(icons[i],
                    names[i] + ": " + hints[i], names[i]);
                if (GUI.Button(tileRect, tileContent))
                    ExecuteTechnologyAction(i);
                GUI.enabled = true;
                GUI.backgroundColor = oldColor;
                GUI.color = oldContentColor;
                GUI.Label(new Rect(tileRect.x + 42f, tileRect.y + 4f,
                    tileRect.width - 46f, 18f), names[i], actionDetailStyle);
                GUI.Label(new Rect(tileRect.x + 5f, tileRect.y + 26f,
                    tileRect.width - 9f, 19f), levels[i], actionDetailStyle);
                if (tileRect.Contains(Event.current.mousePosition))
                    detail = names[i] + " • " + hints[i];
            }
            GUI.Label(new Rect(panel.x + 11f, panel.yMax - 23f,
                panel.width - 22f, 18f), detail, actionDetailStyle);
        }
        /// <summary>
        /// Runs the technology tile at index 0..13. Every target is null-conditional, so a missing
        /// controller makes the click do nothing. Other indices are ignored.
        /// </summary>
        private void ExecuteTechnologyAction(int index)
        {
            switch (index)
            {
                case 0:
                    ageProgression?.TryAdvanceAge();
                    break;
                case 1:
                    technology?.ResearchAttack();
                    break;
                case 2:
                    technology?.ResearchHealth();
                    break;
                case 3:
                    technology?.ResearchArmor();
                    break;
                case 4:
                    technology?.ResearchMeleeDoctrine();
                    break;
                case 5:
                    technology?.ResearchRangedDoctrine();
                    break;
                case 6:
                    technology?.ResearchMountedTactics();
                    break;
                case 7:
                    technology?.ResearchSiegeEngineering();
                    break;
                case 8:
                    buildings?.TradeFoodFromHud();
                    break;
                case 9:
                    buildings?.TradeWoodFromHud();
                    break;
                case 10:
                    buildings?.CancelTrainingFromHud();
                    break;
                case 11:
                    abilities?.CastBattleCryFromHud();
                    break;
                case 12:
                    abilities?.RingTownBellFromHud();
                    break;
                case 13:
                    technology?.ResearchFactionMastery();
                    break;
            }
        }

        /// <summary>
        /// Builds every style and its textures on the first call only. Later calls return at once
        /// because titleStyle is set here along with the rest.
        /// </summary>
        private void EnsureStyles()
        {
            if (titleStyle != null)
                return;

            // V160: RTS UI neo đồng và ngọc đúng theo referenced mockup
            Texture2D relicDark = MakeFramedTexture(
                new Color(0.045f, 0.027f, 0.018f, 0.97f),
                new Color(0.43f, 0.28f, 0.10f, 0.98f));
            // Hover and pressed variants brighten both the fill and the frame, so action labels
            // that use this button-based style react visually to the mouse.
            Texture2D jadeSurface = MakeFramedTexture(
                new Color(0.105f, 0.065f, 0.036f, 0.98f),
                new Color(0.46f, 0.30f, 0.11f, 1.00f));
            Texture2D jadeSurfaceHover = MakeFramedTexture(
                new Color(0.19f, 0.115f, 0.05f, 1.0f),
                new Color(0.82f, 0.57f, 0.18f, 1.0f));
            Texture2D jadeSurfacePress = MakeFramedTexture(
                new Color(0.33f, 0.19f, 0.065f, 1.0f),
                new Color(0.98f, 0.73f, 0.24f, 1.0f));

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(4, 4, 1, 1)
            };
            titleStyle.normal.textColor = new Color(1f, 0.79f, 0.31f);
            textStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                padding = new RectOffset(3, 3, 1, 1)
            };
            textStyle.normal.textColor = new Color(0.94f, 0.91f, 0.84f);
            topLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft
            };
            topLabelStyle.normal.textColor = new Color(0.75f, 0.67f, 0.53f);

            topValueStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 19,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.LowerLeft
            };
            topValueStyle.normal.textColor = new Color(1f, 0.96f, 0.88f);

            // Based on the skin's button style, so labels drawn with it get a framed background.
            // The symbol and title texts above rely on this.
            actionTitleStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(7, 7, 5, 5)
            };
            actionTitleStyle.normal.background = jadeSurface;
            actionTitleStyle.hover.background = jadeSurfaceHover;
            actionTitleStyle.active.background = jadeSurfacePress;
            actionTitleStyle.normal.textColor = new Color(0.96f, 0.81f, 0.39f);
            actionTitleStyle.hover.textColor = Color.white;
            actionTitleStyle.active.textColor = Color.white;

            actionDetailStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            actionDetailStyle.normal.textColor = new Color(0.88f, 0.80f, 0.67f);

            // A 1-pixel border matches the 1-pixel frame baked into MakeFramedTexture, so when the
            // box is stretched the frame stays one pixel thick and only the fill scales.
            boxStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(1, 1, 1, 1),
                padding = new RectOffset(9, 9, 8, 8)
            };
            boxStyle.normal.background = relicDark;
        }

        /// <summary>
        /// Returns a 1 by 1 texture filled with a single colour.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Produces a 4 by 4 texture whose outer ring of 12 pixels uses the border colour and whose
        /// central 2 by 2 uses the fill. Clamp and point filtering keep the edge pixels sharp when
        /// the texture is stretched.
        /// </summary>
        private static Texture2D MakeFramedTexture(Color fill, Color border)
        {
            Texture2D texture = new Texture2D(4, 4);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    texture.SetPixel(x, y, x == 0 || y == 0 || x == 3 || y == 3 ? border : fill);
            texture.Apply();
            return texture;
        }
    }
}
