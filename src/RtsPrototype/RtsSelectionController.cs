/*
 * Turns mouse and keyboard input into selections of units, buildings and officers, and into
 * context-sensitive orders for a Unity RTS; it also draws the pointer cursor, a hint label, the
 * drag box and a formation preview. Each frame, Update first checks the input gates, then drops
 * dead selections and handles control-group keys. After that it refreshes the context cursor and
 * hotkeys, and then either spends the click on a pending command mode or runs left-button
 * selection followed by right-button commands. Selection state is held in selectedUnits,
 * selectedBuilding, selectedOfficer and selectedOfficers. AddToSelection drops any selected
 * building or primary officer whenever a unit is added. Orders go through one UnitCommandService,
 * whose returned sequence numbers are kept in lastCommandSequence, and Initialize must run before
 * any of this works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Unity calls Update for input, OnGUI for the overlays and OnDestroy for cleanup; all other
    /// entry points are public methods that UI code calls directly.
    /// </summary>
    public sealed class RtsSelectionController : MonoBehaviour
    {
        /// <summary>
        /// Every screen-to-world raycast and projection uses this camera. While it is null, Update
        /// returns early with the cursor reset, and the picking helpers return false.
        /// </summary>
        private Camera worldCamera;
        /// <summary>
        /// Can hold destroyed or dead units between frames. Update prunes it before anything else
        /// reads it each frame, and most readers also filter for null and IsAlive.
        /// </summary>
        private readonly List<RtsUnit> selectedUnits = new List<RtsUnit>();
        /// <summary>
        /// Holds the current formation type and builds move, attack and gather orders; each order
        /// it returns carries a Sequence value.
        /// </summary>
        private readonly UnitCommandService commandService = new UnitCommandService();
        /// <summary>
        /// Keyed by group number 1 to 5. An entry holds a unit list and an optional building, and a
        /// recall of an entry with nothing left in it removes the entry.
        /// </summary>
        private readonly Dictionary<int, ControlGroupEntry> controlGroups =
            new Dictionary<int, ControlGroupEntry>();
        /// <summary>
        /// Screen position in pixels with the origin at bottom-left, as Input.mousePosition reports
        /// it, taken at the left-button press.
        /// </summary>
        private Vector2 dragStart;
        private Vector2 dragCurrent;
        /// <summary>
        /// True from the left-button press until its release. Update clears it whenever input is
        /// gated, so a press made over the HUD cannot finish as a box selection.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// A 1x1 white texture created in Initialize. OnGUI tints it through GUI.color for the
        /// label background, the drag box fill, the preview dots and the preview lines.
        /// </summary>
        private Texture2D whiteTexture;
        /// <summary>
        /// Passed unchanged to the distributed gather order; nothing else here reads it.
        /// </summary>
        private PlayerEconomy economy;
        /// <summary>
        /// Sequence of the latest command returned by commandService. Rally, repair, patrol, guard,
        /// garrison and passage orders do not update it.
        /// </summary>
        private uint lastCommandSequence;
        /// <summary>
        /// Every selected officer, because a box selection can pick several. selectedOfficer is the
        /// primary one, used for role text and the cursor label.
        /// </summary>
        private readonly List<BattlefieldOfficerSelectable> selectedOfficers =
            new List<BattlefieldOfficerSelectable>();

        /// <summary>
        /// Filled once by BuildContextCursors with one texture per cursor type except Default.
        /// SetContextCursor falls back to the system cursor for any type not present.
        /// </summary>
        private readonly Dictionary<ContextCursorType, Texture2D> contextCursors =
            new Dictionary<ContextCursorType, Texture2D>();
        /// <summary>
        /// Free-text status that almost every handler overwrites after acting; HUD code reads it.
        /// </summary>
        public string TacticalStatus { get; private set; } = "Aggressive stance";
        public string ControlGroupStatus { get; private set; } = "No control group";
        /// <summary>
        /// A one-shot mode armed by the A, C, D and F3 hotkeys. The next left click that hits
        /// something is spent on it in HandleCommandCursor, and the mode then goes back to None.
        /// </summary>
        private RtsSelectionController.CommandCursorMode commandCursorMode = RtsSelectionController.CommandCursorMode.None;
        /// <summary>
        /// The role of the last clicked unit, stored as an int so it can be null before the first
        /// click. It only compares roles, so clicking two different units of the same role still
        /// counts as a double click.
        /// </summary>
        private int? lastClickedRole;
        /// <summary>
        /// Time.unscaledTime of the last unit click, so double clicks still work while game time is
        /// paused or scaled.
        /// </summary>
        private float lastClickTime;
        /// <summary>
        /// The single selected building. AddToSelection clears it, so normally it does not sit
        /// alongside units; the garrison branch is the exception.
        /// </summary>
        private RtsBuilding selectedBuilding;
        private BattlefieldOfficerSelectable selectedOfficer;
        /// <summary>
        /// Shown beside the pointer by OnGUI. An empty string hides the label.
        /// </summary>
        private string contextActionLabel = string.Empty;
        /// <summary>
        /// The last cursor type applied. SetContextCursor compares against it so Cursor.SetCursor
        /// runs only when the type changes, not every frame.
        /// </summary>
        private ContextCursorType activeContextCursor = ContextCursorType.Default;
        /// <summary>
        /// Cursor hotspots are measured from the top-left, while Texture2D rows start at the
        /// bottom. The offset (2,2) therefore lands on the arrow tip, which is drawn at texture
        /// pixel (2,29).
        /// </summary>
        private Vector2 contextHotspot = new Vector2(2f, 2f);
        /// <summary>
        /// True from the right-button press until its release, but only on frames where units are
        /// selected. Every gate in Update and HandleCommandInput clears it.
        /// </summary>
        private bool rightDragActive;
        /// <summary>
        /// Set at the press only if the press hit counts as open ground. Only a drag that starts on
        /// ground can become a formation-facing order.
        /// </summary>
        private bool rightDragFormationCandidate;
        private Vector2 rightDragStartScreen;
        /// <summary>
        /// Start and latest ground points of a right drag, in world space. The latest point updates
        /// only on frames where the ray still hits something.
        /// </summary>
        private Vector3 rightDragStartWorld;
        private Vector3 rightDragCurrentWorld;
        /// <summary>
        /// A right drag becomes a formation-facing order only when it passes both thresholds. A
        /// drag of 20 px covering 2 world units qualifies; a drag of 30 px covering 1 unit does
        /// not, and is treated as a plain right click.
        /// </summary>
        private const float RightDragPixelThreshold = 14f;
        private const float RightDragWorldThreshold = 1.75f;

        public string ContextActionLabel => contextActionLabel;

        /// <summary>
        /// Counts live units only, so buildings and officers never count. Many branches read zero
        /// as "no units selected".
        /// </summary>
        public int SelectedCount =>
            selectedUnits.Count(unit => unit != null && unit.IsAlive);

        public uint LastCommandSequence => lastCommandSequence;

        /// <summary>
        /// Set by other code. Update clears it again by itself once the build menu overlay is
        /// closed and building placement no longer captures selection input.
        /// </summary>
        public bool InputSuppressed { get; set; }

        public string FormationStatus => commandService.Formation.ToString();

        /// <summary>
        /// True when any live selected unit can gather. Repair mode, build, repair, farm and gather
        /// branches all require it.
        /// </summary>
        public bool HasWorker =>
            selectedUnits.Any(unit => unit != null && unit.IsAlive && unit.CanGather);

        /// <summary>
        /// Exposes the live list itself, read-only. Between frames it may still hold units that
        /// died.
        /// </summary>
        public IReadOnlyList<RtsUnit> SelectedUnits => selectedUnits;

        /// <summary>
        /// Names the selection after the first control group, in dictionary enumeration order, that
        /// shares a live unit with it. For example, if a selected unit is stored in group 3, the
        /// name ends in 3. Otherwise one of two fallback names is returned, depending on whether
        /// any live unit is selected.
        /// </summary>
        public string SelectedArmyDisplayNameV123
        {
            get
            {
                // A set, so each group's membership test below is a constant-time lookup instead
                // of a list scan.
                HashSet<RtsUnit> live = new HashSet<RtsUnit>(
                    selectedUnits.Where(u => u != null && u.IsAlive));
                foreach (KeyValuePair<int, ControlGroupEntry> pair in controlGroups)
                {
                    if (pair.Value == null) continue;
                    if (pair.Value.Units.Count(u =>
                            u != null && u.IsAlive && live.Contains(u)) > 0)
                        return "Đạo quân " + pair.Key;
                }
                return live.Count <= 0 ? "Người chơi" : "Đạo quân người chơi";
            }
        }

        /// <summary>
        /// Hides a building that died this frame, before Update gets to clear the field.
        /// </summary>
        public RtsBuilding SelectedBuilding =>
            selectedBuilding != null && selectedBuilding.IsAlive
                ? selectedBuilding
                : null;

        public BattlefieldOfficerSelectable SelectedOfficer => selectedOfficer;

        /// <summary>
        /// The first live unit's role wins over the officer. The officer text appears only when no
        /// live unit is selected, and "-" when neither exists.
        /// </summary>
        public string SelectedRole
        {
            get
            {
                RtsUnit first = selectedUnits.FirstOrDefault(
                    selected => selected != null && selected.IsAlive);
                if (first != null) return first.Role.ToString();
                if (selectedOfficer != null)
                    return selectedOfficer.DisplayName + " • " + selectedOfficer.Role;
                return "-";
            }
        }

        /// <summary>
        /// Both values are rounded up, so 12.2 health out of 40 shows as "13/40".
        /// </summary>
        public string SelectedHealth
        {
            get
            {
                RtsUnit first = selectedUnits.FirstOrDefault(
                    selected => selected != null && selected.IsAlive);
                if (first == null) return "-";
                return Mathf.CeilToInt(first.Health) + "/" +
                       Mathf.CeilToInt(first.MaxHealth);
            }
        }

        /// <summary>
        /// Level and experience of the first live selected unit only, not an aggregate.
        /// </summary>
        public string SelectedVeterancy
        {
            get
            {
                RtsUnit first = selectedUnits.FirstOrDefault(
                    selected => selected != null && selected.IsAlive);
                if (first == null) return "-";
                return "Lv" + first.Level + " XP " + first.Experience;
            }
        }

        /// <summary>
        /// Only changes the status text; the selection itself is left as it is.
        /// </summary>
        public void ClearForNavalV140()
        {
            TacticalStatus = "Naval + land mixed selection enabled";
        }

        /// <summary>
        /// Replaces the selection with the live player-team members of the party. The previous unit
        /// selection, building and primary officer are deselected even when the party is null.
        /// </summary>
        public void SetTravelSelection(IEnumerable<RtsUnit> party)
        {
            foreach (RtsUnit unit in selectedUnits.Where(unit => unit != null))
                unit.SetSelected(false);
            selectedUnits.Clear();
            if (selectedBuilding != null)
            {
                selectedBuilding.SetSelected(false);
                selectedBuilding = null;
            }
            if (selectedOfficer != null)
            {
                selectedOfficer.SetSelected(false);
                selectedOfficer = null;
            }
            if (party == null) return;
            foreach (RtsUnit member in party)
            {
                // Units that are dead, null or on other teams are skipped. Duplicates are ignored
                // inside AddToSelection.
                if (member != null && member.IsAlive && member.Team == RtsTeam.Player)
                    AddToSelection(member);
            }
            // The count is read after the adds, so it reflects members actually selected, not the
            // size of the party.
            TacticalStatus = "Expedition party selected • " + SelectedCount;
        }

        /// <summary>
        /// Must run before Update can do anything, because worldCamera is null until then. It also
        /// creates the white texture and all cursor textures that OnGUI and SetContextCursor use.
        /// </summary>
        public void Initialize(Camera cameraToUse, PlayerEconomy playerEconomy)
        {
            worldCamera = cameraToUse;
            economy = playerEconomy;
            whiteTexture = new Texture2D(1, 1);
            whiteTexture.SetPixel(0, 0, Color.white);
            whiteTexture.Apply();
            BuildContextCursors();
        }

        /// <summary>
        /// Adds units directly instead of through AddToSelection, so EnsureFieldControllable is not
        /// called and the multi-map selection log is not written. Duplicates are therefore filtered
        /// here explicitly.
        /// </summary>
        public void SelectHeroArmy(IReadOnlyList<RtsUnit> units)
        {
            ClearSelection();
            if (units == null) return;
            foreach (RtsUnit unit in units)
            {
                if (unit != null && unit.IsAlive && unit.Team == RtsTeam.Player &&
                    !selectedUnits.Contains(unit))
                {
                    selectedUnits.Add(unit);
                    unit.SetSelected(true);
                }
            }
            selectedBuilding = null;
        }

        /// <summary>
        /// Maps plannerType values 1 to 4 to four formations. Any other value, including 0 or
        /// negatives, gives Grid.
        /// </summary>
        public void ApplyHeroArmyFormation(FormationDataRecord row)
        {
            if (row == null) return;
            RtsFormationType type;
            switch (row.plannerType)
            {
                case 1: type = RtsFormationType.Line; break;
                case 2: type = RtsFormationType.Wedge; break;
                case 3: type = RtsFormationType.CraneWing; break;
                case 4: type = RtsFormationType.GooseWing; break;
                default: type = RtsFormationType.Grid; break;
            }
            // A spacing multiplier of zero or less becomes 1: a value of 0 gives 1, while 1.3
            // passes through unchanged.
            commandService.SetFormation(type,
                row.spacingMultiplier <= 0f ? 1f : row.spacingMultiplier);
            TacticalStatus = row.name + " đã sẵn sàng";
        }

        /// <summary>
        /// The order matters. Gates run first, then pruning, then control groups, then the
        /// pointer-over-UI gate, then the cursor and hotkeys, and finally the click handlers that
        /// read the pruned selection.
        /// </summary>
        private void Update()
        {
            // When gameplay UI blocks input, both drags are cancelled and the cursor is reset, so
            // a half-finished drag cannot complete later.
            if (!RtsGameplayUiGate.InputAllowed)
            {
                dragging = false;
                rightDragActive = false;
                SetContextCursor(ContextCursorType.Default, string.Empty);
                return;
            }

            // Suppression releases itself only when both the build menu overlay and the placement
            // capture are inactive.
            if (InputSuppressed &&
                WorkerBuildMenuOverlay.IsOpen == false &&
                BuildingPlacementController.IsCapturingSelectionInput == false)
                InputSuppressed = false;
            // Once the match has finished, no selection or command input is processed, and the
            // cursor is restored.
            if (RtsMatchController.Instance != null &&
                RtsMatchController.Instance.IsFinished)
            {
                dragging = false;
                rightDragActive = false;
                SetContextCursor(ContextCursorType.Default, string.Empty);
                return;
            }

            // Pruning before any handler runs means later code can treat the list as mostly live.
            // Units that die later in the same frame can still appear.
            selectedUnits.RemoveAll(unit => unit == null || !unit.IsAlive);
            if (selectedBuilding != null && !selectedBuilding.IsAlive)
                selectedBuilding = null;

            // Runs before the pointer-over-UI and InputSuppressed gates, so number keys still work
            // while the mouse is over the HUD or input is suppressed.
            HandleControlGroups();

            // Left and right clicks over the music widget, minimap or HUD must not reach the
            // world, so both drags are cancelled here.
            if (worldCamera == null || InputSuppressed ||
                RtsMusicController.IsScreenPointInside(
                    UnityEngine.Input.mousePosition) ||
                RtsMinimap.IsScreenPointInside(UnityEngine.Input.mousePosition) ||
                RtsHud.IsScreenPointInside(UnityEngine.Input.mousePosition))
            {
                dragging = false;
                rightDragActive = false;
                SetContextCursor(ContextCursorType.Default, string.Empty);
                return;
            }

            // The cursor is refreshed before hotkeys, so a mode armed this frame shows its cursor
            // from the next frame on.
            UpdateContextCursor();
            HandleTacticalHotkeys();
            // When the command cursor spends this click, selection and command handling are
            // skipped, so the same click cannot also start a box selection.
            if (HandleCommandCursor()) return;
            HandleSelectionInput();
            HandleCommandInput();
        }

        /// <summary>
        /// Does nothing without live selected units. If several keys go down in the same frame they
        /// are applied in order, so Escape, checked last, always wins over A, C, D or F3.
        /// </summary>
        private void HandleTacticalHotkeys()
        {
            if (SelectedCount == 0) return;
            if (UnityEngine.Input.GetKeyDown(KeyCode.A))
            {
                commandCursorMode = CommandCursorMode.AttackMove;
                TacticalStatus = "Attack-move: left click destination";
            }
            // Repair mode is armed only when a gatherer is selected; otherwise the key is ignored.
            if (UnityEngine.Input.GetKeyDown(KeyCode.C) && HasWorker)
            {
                commandCursorMode = CommandCursorMode.Repair;
                TacticalStatus = "Repair: left click friendly building";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.D))
            {
                commandCursorMode = CommandCursorMode.Patrol;
                TacticalStatus = "Patrol: left click the second patrol point";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.F3))
            {
                commandCursorMode = CommandCursorMode.Guard;
                TacticalStatus = "Guard: left click a friendly building";
            }
            // Stops every non-null selected unit and also drops any pending command mode.
            if (UnityEngine.Input.GetKeyDown(KeyCode.S))
            {
                foreach (var unit in selectedUnits)
                    if (unit != null) unit.StopCurrentCommand();
                commandCursorMode = CommandCursorMode.None;
                TacticalStatus = "Units stopped";
            }
            if (UnityEngine.Input.GetKeyDown(KeyCode.G))
                SetSelectedStance(RtsCombatStance.Aggressive);
            if (UnityEngine.Input.GetKeyDown(KeyCode.X))
                SetSelectedStance(RtsCombatStance.Defensive);
            if (UnityEngine.Input.GetKeyDown(KeyCode.V))
                SetSelectedStance(RtsCombatStance.HoldGround);
            if (UnityEngine.Input.GetKeyDown(KeyCode.Z))
                SetSelectedStance(RtsCombatStance.NoAttack);
            // Ctrl and Alt are the assign modifiers in HandleControlGroups. Digits 6 to 8 pressed
            // with them are ignored here rather than changing formation.
            bool modifiedDigit =
                UnityEngine.Input.GetKey(KeyCode.LeftControl) ||
                UnityEngine.Input.GetKey(KeyCode.RightControl) ||
                UnityEngine.Input.GetKey(KeyCode.LeftAlt) ||
                UnityEngine.Input.GetKey(KeyCode.RightAlt);
            if (!modifiedDigit && UnityEngine.Input.GetKeyDown(KeyCode.Alpha6))
                SetFormation(RtsFormationType.Grid);
            if (!modifiedDigit && UnityEngine.Input.GetKeyDown(KeyCode.Alpha7))
                SetFormation(RtsFormationType.Line);
            if (!modifiedDigit && UnityEngine.Input.GetKeyDown(KeyCode.Alpha8))
                SetFormation(RtsFormationType.Wedge);
            // Checked after the mode setters, so A pressed with Escape in the same frame ends in
            // None.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                commandCursorMode = CommandCursorMode.None;
        }

        /// <summary>
        /// Uses the overload without spacing; only ApplyHeroArmyFormation passes a spacing
        /// multiplier.
        /// </summary>
        private void SetFormation(RtsFormationType type)
        {
            commandService.SetFormation(type);
            TacticalStatus = $"{type} formation selected";
        }

        /// <summary>
        /// Returns true when it spent this frame's left press, and the caller then skips selection
        /// and commands. On a raycast miss it still returns true but leaves the mode armed, so the
        /// next click tries again.
        /// </summary>
        private bool HandleCommandCursor()
        {
            if (commandCursorMode == CommandCursorMode.None ||
                !UnityEngine.Input.GetMouseButtonDown(0)) return false;
            // A single nearest-hit raycast limited to 500 units, unlike the RaycastAll-based
            // pickers used elsewhere.
            if (!Physics.Raycast(
                worldCamera.ScreenPointToRay(
                    UnityEngine.Input.mousePosition),
                out RaycastHit hit, 500f)) return true;

            if (commandCursorMode == CommandCursorMode.AttackMove)
            {
                // The camera's forward direction is passed as the facing for the formation at the
                // destination.
                MoveCommand command = commandService.IssueAttackMove(
                    selectedUnits, hit.point,
                    worldCamera.transform.forward);
                // Only attack-move records a sequence here; repair, patrol and guard go to units
                // directly.
                lastCommandSequence = command.Sequence;
                RtsBootstrap.Instance?.ShowAttackMarker(hit.point);
                TacticalStatus =
                    $"{commandService.Formation} attack-move issued";
            }
            else if (commandCursorMode == CommandCursorMode.Repair)
            {
                RtsBuilding building =
                    hit.collider.GetComponentInParent<RtsBuilding>();
                // Accepts only a player building that is unfinished or damaged. Any other target
                // just sets a status message, and the mode is still consumed.
                if (building != null && building.Team == RtsTeam.Player &&
                    (building.IsUnderConstruction || building.IsDamaged))
                {
                    // Only gatherers receive the order; other selected units keep their current
                    // task.
                    foreach (var unit in selectedUnits.Where(u =>
                        u != null && u.CanGather))
                        unit.AssignRepair(building);
                    TacticalStatus = building.IsUnderConstruction
                        ? $"Workers building {building.Type}"
                        : $"Workers repairing {building.Type}";
                    if (building.IsUnderConstruction)
                        RtsBootstrap.Instance?
                            .ShowBuildMarker(building.transform.position);
                    else
                        RtsBootstrap.Instance?
                            .ShowRepairMarker(building.transform.position);
                }
                else TacticalStatus =
                    "Target must be an unfinished or damaged friendly building";
            }
            else if (commandCursorMode == CommandCursorMode.Patrol)
            {
                // Units are sorted by UnitId so slot i always goes to the same unit, whatever
                // order they were selected in.
                List<RtsUnit> orderedUnits = selectedUnits
                    .Where(u => u != null && u.IsAlive)
                    .OrderBy(u => u.UnitId)
                    .ToList();
                // Builds one slot per live unit around the clicked point, at spacing 1.4, oriented
                // by the camera's forward direction and the current formation type.
                IReadOnlyList<Vector3> points = FormationPlanner.CreateFormation(
                    hit.point, orderedUnits.Count, 1.4f,
                    worldCamera.transform.forward, commandService.Formation);
                for (int index = 0; index < orderedUnits.Count; index++)
                {
                    Vector3 target = points[index];
                    // Each slot is snapped to the NavMesh within 3 units. If there is no mesh that
                    // close, the raw slot position is used.
                    if (UnityEngine.AI.NavMesh.SamplePosition(
                        target, out UnityEngine.AI.NavMeshHit nav,
                        3f, UnityEngine.AI.NavMesh.AllAreas))
                        target = nav.position;
                    orderedUnits[index].AssignPatrol(target);
                }
                // The marker shows the clicked centre, not the individual slots.
                RtsBootstrap.Instance?.ShowMoveMarker(hit.point);
                TacticalStatus = $"{orderedUnits.Count} units patrolling";
            }
            else if (commandCursorMode == CommandCursorMode.Guard)
            {
                // Guard accepts any live-or-not player building found on the collider's parents;
                // only the team is checked.
                RtsBuilding building =
                    hit.collider.GetComponentInParent<RtsBuilding>();
                if (building != null && building.Team == RtsTeam.Player)
                {
                    foreach (var unit in selectedUnits.Where(u =>
                        u != null && u.IsAlive))
                        unit.AssignGuard(building);
                    TacticalStatus = $"Guarding {building.Type}";
                }
                else TacticalStatus =
                    "Guard target must be a friendly building";
            }
            // Reached after any handled click, including one with a rejected target, so the hotkey
            // has to be pressed again to retry.
            commandCursorMode = CommandCursorMode.None;
            return true;
        }

        /// <summary>
        /// Applies the stance to every non-null selected unit. The fallback branch covers
        /// HoldGround and any value not listed.
        /// </summary>
        private void SetSelectedStance(RtsCombatStance stance)
        {
            foreach (var unit in selectedUnits)
                if (unit != null) unit.SetStance(stance);
            TacticalStatus = stance switch
            {
                RtsCombatStance.Aggressive => "Aggressive stance • wide pursuit",
                RtsCombatStance.Defensive => "Defensive stance • short pursuit / return",
                RtsCombatStance.NoAttack => "No-Attack stance • movement only",
                _ => "Hold Ground stance • attack in place"
            };
        }

        /// <summary>
        /// Ctrl or Alt with digits 1 to 5 stores a group; the plain digit recalls it.
        /// </summary>
        private void HandleControlGroups()
        {
            bool assign = UnityEngine.Input.GetKey(KeyCode.LeftAlt) ||
                          UnityEngine.Input.GetKey(KeyCode.RightAlt) ||
                          UnityEngine.Input.GetKey(KeyCode.LeftControl) ||
                          UnityEngine.Input.GetKey(KeyCode.RightControl);
            for (int group = 1; group <= 5; group++)
            {
                // Relies on KeyCode.Alpha1 through Alpha5 being consecutive enum values: group 3
                // maps to Alpha1 + 2, which is Alpha3.
                if (UnityEngine.Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + group - 1)))
                {
                    if (assign) AssignControlGroup(group);
                    else RecallControlGroup(group);
                }
            }
        }

        /// <summary>
        /// False for numbers outside 1 to 5, for missing entries, and for entries whose units and
        /// building are all gone.
        /// </summary>
        public bool IsControlGroupRegistered(int group)
        {
            return group >= 1 && group <= 5 &&
                   controlGroups.TryGetValue(group, out ControlGroupEntry entry) &&
                   entry != null && entry.HasSelection;
        }

        /// <summary>
        /// Counts only live units. A missing group gives 0, and there is no range check.
        /// </summary>
        public int GetControlGroupUnitCount(int group)
        {
            if (!controlGroups.TryGetValue(group, out ControlGroupEntry entry) || entry == null)
                return 0;
            return entry.UnitCount;
        }

        /// <summary>
        /// True only for a live player building. Units in the same entry are not considered.
        /// </summary>
        public bool ControlGroupHasBuilding(int group)
        {
            return controlGroups.TryGetValue(group, out ControlGroupEntry entry) &&
                   entry != null && entry.Building != null &&
                   entry.Building.IsAlive && entry.Building.Team == RtsTeam.Player;
        }

        /// <summary>
        /// Builds a fresh entry from live player units and the selected live player building, then
        /// overwrites any previous entry for the number.
        /// </summary>
        public void AssignControlGroup(int group)
        {
            if (group < 1 || group > 5) return;
            ControlGroupEntry entry = new ControlGroupEntry();
            foreach (RtsUnit unit in selectedUnits.Where(unit => unit != null &&
                     unit.IsAlive && unit.Team == RtsTeam.Player))
                entry.Units.Add(unit);
            if (selectedBuilding != null && selectedBuilding.IsAlive &&
                selectedBuilding.Team == RtsTeam.Player)
                entry.Building = selectedBuilding;
            // When nothing qualifies, the old entry is left untouched and only a warning is shown.
            if (!entry.HasSelection)
            {
                ControlGroupStatus = $"Không có đối tượng để đăng ký Đội {group}";
                RtsTopNotification.Show(
                    $"CHỌN QUÂN HOẶC NHÀ TRƯỚC KHI LƯU ĐỘI {group}",
                    RtsNotificationType.Warning, 2f);
                return;
            }
            controlGroups[group] = entry;
            // The notification names the building whenever one is stored, even if units were
            // stored too.
            string target = entry.Building != null
                ? "1 CÔNG TRÌNH"
                : $"{entry.UnitCount} QUÂN";
            ControlGroupStatus = $"Đội {group} đã đăng ký: {target}";
            RtsTopNotification.Show($"ĐÃ ĐĂNG KÝ ĐỘI {group} • {target}",
                RtsNotificationType.Info, 2.2f);
        }

        /// <summary>
        /// A recall replaces the current selection. A missing or empty group is removed first and
        /// then handed to AutoRegisterControlGroupV65, which selects and notifies by itself when it
        /// succeeds.
        /// </summary>
        public void RecallControlGroup(int group)
        {
            if (!controlGroups.TryGetValue(group, out ControlGroupEntry entry) ||
                entry == null || !entry.HasSelection)
            {
                controlGroups.Remove(group);
                if (AutoRegisterControlGroupV65(group)) return;
                ControlGroupStatus = $"Đội {group} chưa được đăng ký";
                RtsTopNotification.Show(
                    $"ĐỘI {group} ĐANG TRỐNG • KHÔNG CÒN QUÂN CHƯA CÓ ĐỘI",
                    RtsNotificationType.Warning, 2f);
                return;
            }
            // Cleared before anything is applied, so a recall never adds on top of the old
            // selection.
            ClearSelection();
            // A live stored building takes priority: it is selected alone and the stored units are
            // ignored.
            if (entry.Building != null && entry.Building.IsAlive &&
                entry.Building.Team == RtsTeam.Player)
            {
                selectedBuilding = entry.Building;
                selectedBuilding.SetSelected(true);
                ControlGroupStatus =
                    $"Đã gọi Đội {group} • {selectedBuilding.Type}";
                RtsTopNotification.Show(
                    $"ĐỘI {group} • {selectedBuilding.Type}",
                    RtsNotificationType.Info,
                    1.8f);
                RtsSelectionContextPanel.Instance?.ShowControlGroupRecallV30(group);
                return;
            }
            // Dead units stay in the stored list but are skipped; AddToSelection filters
            // duplicates.
            foreach (RtsUnit unit in entry.Units.Where(unit => unit != null &&
                     unit.IsAlive && unit.Team == RtsTeam.Player))
                AddToSelection(unit);
            ControlGroupStatus = $"Đã gọi Đội {group} • {SelectedCount} quân";
            RtsTopNotification.Show($"ĐỘI {group} • {SelectedCount} QUÂN",
                RtsNotificationType.Info, 1.8f);
            RtsSelectionContextPanel.Instance?.ShowControlGroupRecallV30(group);
        }

        /// <summary>
        /// Fills an empty group automatically. It gathers live, active, non-garrisoned player units
        /// that are not in any other group, puts non-gatherers first and then orders by UnitId,
        /// keeps at most 20, stores them and selects them. For example, with 25 free soldiers and
        /// 10 free workers, the 20 soldiers with the lowest UnitIds are taken.
        /// </summary>
        private bool AutoRegisterControlGroupV65(int group)
        {
            if (group < 1 || group > 5) return false;

            // Searches the whole scene for units on every empty recall.
            RtsUnit[] units = UnityEngine.Object.FindObjectsByType<RtsUnit>();
            HashSet<RtsUnit> alreadyGrouped = new HashSet<RtsUnit>();
            foreach (var pair in controlGroups)
            {
                // The group being filled is skipped, so its own stale members are free to be taken
                // again.
                if (pair.Key == group || pair.Value == null) continue;
                foreach (RtsUnit unit in pair.Value.Units)
                    if (unit != null && unit.IsAlive) alreadyGrouped.Add(unit);
            }

            List<RtsUnit> ungrouped = units
                .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player &&
                            u.gameObject.activeInHierarchy && !u.IsGarrisoned &&
                            !alreadyGrouped.Contains(u))
                .OrderBy(u => u.CanGather ? 1 : 0) // ưu tiên quân cơ động, để lại Tiều Phu làm kinh tế
                .ThenBy(u => u.UnitId)
                .Take(20)
                .ToList();

            // Returning false lets RecallControlGroup show its "group empty" warning instead.
            if (ungrouped.Count == 0) return false;

            ControlGroupEntry entry = new ControlGroupEntry();
            entry.Units.AddRange(ungrouped);
            controlGroups[group] = entry;

            // The new group becomes the selection straight away, as a normal recall would.
            ClearSelection();
            foreach (RtsUnit unit in ungrouped)
                AddToSelection(unit);

            ControlGroupStatus =
                $"Tự đăng ký Đội {group}: {ungrouped.Count} quân chưa có đội";
            RtsTopNotification.Show(
                $"TỰ LẬP ĐỘI {group} • {ungrouped.Count}/20 QUÂN",
                RtsNotificationType.Info, 2.2f);
            Debug.Log($"[AutoTeam V65] group={group} • autoRegistered={ungrouped.Count} • max=20");
            RtsSelectionContextPanel.Instance?.ShowControlGroupRecallV30(group);
            return true;
        }

        /// <summary>
        /// Unlike SelectOnlyUnit, an invalid unit returns before anything is cleared, so the
        /// current selection survives.
        /// </summary>
        public void SelectOnlyUnitFromUi(RtsUnit unit)
        {
            if (unit == null || !unit.IsAlive || unit.Team != RtsTeam.Player)
                return;

            ClearSelection();
            AddToSelection(unit);
            TacticalStatus =
                $"Selected {unit.Role} • portrait";
        }

        public void SetStanceFromUi(RtsCombatStance stance)
        {
            SetSelectedStance(stance);
        }

        /// <summary>
        /// Like the unit variant, an invalid building leaves the selection intact. A valid one also
        /// deselects any boat before it is selected.
        /// </summary>
        public void SelectOnlyBuildingFromUi(RtsBuilding building)
        {
            if (building == null || !building.IsAlive ||
                building.Team != RtsTeam.Player)
                return;

            RtsNavalCommandV135.DeselectBoatV140();
            ClearSelection();
            selectedBuilding = building;
            selectedBuilding.SetSelected(true);
            TacticalStatus =
                $"Selected {building.Type} • portrait";
        }

        /// <summary>
        /// The press records the start, holding updates the current point, and all selection
        /// happens on the release frame.
        /// </summary>
        private void HandleSelectionInput()
        {
            if (UnityEngine.Input.GetMouseButtonDown(0))
            {
                dragStart = UnityEngine.Input.mousePosition;
                dragCurrent = dragStart;
                dragging = true;
            }

            if (dragging && UnityEngine.Input.GetMouseButton(0))
                dragCurrent = UnityEngine.Input.mousePosition;

            // Does nothing unless this is the release of a drag that began while world input was
            // allowed.
            if (!dragging || !UnityEngine.Input.GetMouseButtonUp(0))
                return;

            dragging = false;
            bool additive = UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                            UnityEngine.Input.GetKey(KeyCode.RightShift);
            float dragDistance = Vector2.Distance(dragStart, dragCurrent);
            bool commandSelect = UnityEngine.Input.GetKey(KeyCode.LeftAlt) ||
                                 UnityEngine.Input.GetKey(KeyCode.RightAlt);
            // With Alt held, a short click selects nothing. Alt is reserved for box selection of
            // military units.
            if (commandSelect && dragDistance < 12f) return;

            // Under 12 px of movement counts as a click. For example, a 5 px jitter selects by
            // click and a 40 px drag selects by box.
            if (dragDistance < 12f)
            {
                SelectByClick(additive);
            }
            else
            {
                SelectByRectangle(additive);
            }
        }

        /// <summary>
        /// Tries each kind of target in priority order: own unit, officer, own building, enemy
        /// information, then resource information. If nothing is hit and Shift is not held, the
        /// selection is cleared.
        /// </summary>
        private void SelectByClick(bool additive)
        {
            // Ctrl on a unit selects every visible unit of the same role. Alt does not apply to
            // clicks, because it is filtered out earlier.
            bool visibleRoleSelect =
                UnityEngine.Input.GetKey(KeyCode.LeftControl) ||
                UnityEngine.Input.GetKey(KeyCode.RightControl);
            // At most one of the three outputs is non-null after this call.
            TryPickSelectableAtScreenPoint(
                UnityEngine.Input.mousePosition,
                out RtsUnit pickedUnit,
                out RtsBuilding pickedBuilding,
                out BattlefieldOfficerSelectable pickedOfficer);

            if (pickedUnit != null)
            {
                // A second click within 0.32 s on any unit of the same role counts as a double
                // click, even if it is a different unit.
                bool doubleClickSelect =
                    lastClickedRole == (int)pickedUnit.Role &&
                    Time.unscaledTime - lastClickTime <= 0.32f;
                lastClickedRole = (int)pickedUnit.Role;
                lastClickTime = Time.unscaledTime;
                // Without Shift the visible-role add replaces the selection; with Shift it extends
                // it.
                if (visibleRoleSelect || doubleClickSelect)
                {
                    if (!additive) ClearSelection();
                    int added = SelectVisibleRole(pickedUnit.Role);
                    TacticalStatus =
                        (visibleRoleSelect ? "Ctrl-selected " : "Selected visible ") +
                        added + " " + pickedUnit.Role;
                }
                else if (additive && selectedUnits.Contains(pickedUnit))
                {
                    // Shift-clicking a unit that is already selected toggles it off, leaving the
                    // rest of the selection.
                    RemoveFromSelection(pickedUnit);
                    TacticalStatus =
                        "Removed " + pickedUnit.Role + " from selection";
                }
                else
                {
                    if (!additive) ClearSelection();
                    AddToSelection(pickedUnit);
                    TacticalStatus =
                        "Selected " + pickedUnit.Role + " • click";
                }
            }
            else if (pickedOfficer != null)
            {
                // Clicking an officer always replaces everything, even with Shift held, and makes
                // that officer both primary and the only list entry.
                RtsNavalCommandV135.DeselectBoatV140();
                ClearSelection();
                selectedOfficer = pickedOfficer;
                selectedOfficers.Add(pickedOfficer);
                selectedOfficer.SetSelected(true);
                TacticalStatus =
                    "Selected officer " + pickedOfficer.DisplayName +
                    " • " + pickedOfficer.Role + " • " + pickedOfficer.Faction.ToUpperInvariant();
            }
            else if (pickedBuilding != null)
            {
                // Only one building can be selected at a time. Shift drops the selected units but
                // keeps the chance to toggle the same building.
                RtsNavalCommandV135.DeselectBoatV140();
                // Without Shift, ClearSelection deselects the building too. With Shift, only the
                // units are dropped here and the building is handled just below.
                if (!additive) ClearSelection();
                else
                {
                    foreach (RtsUnit selected in selectedUnits.Where(
                        selected => selected != null))
                        selected.SetSelected(false);
                    selectedUnits.Clear();
                }
                if (selectedBuilding != null && selectedBuilding != pickedBuilding)
                    selectedBuilding.SetSelected(false);
                // Shift-clicking the building that is already selected deselects it and leaves
                // nothing selected.
                if (additive && selectedBuilding == pickedBuilding)
                {
                    selectedBuilding.SetSelected(false);
                    selectedBuilding = null;
                    TacticalStatus = "Building deselected";
                    return;
                }
                selectedBuilding = pickedBuilding;
                selectedBuilding.SetSelected(true);
                TacticalStatus =
                    "Selected " + pickedBuilding.Type + " • click";
            }
            else if (TryPickEnemyTargetV48(
                UnityEngine.Input.mousePosition,
                out RtsUnit enemyUnitInfo,
                out RtsBuilding enemyBuildingInfo))
            {
                // Enemy click is information-only and must never modify
                // the player's current selection.
                if (enemyUnitInfo != null)
                {
                    // The info panel is placed at the mouse position; neither team's selection
                    // changes.
                    RtsSelectionContextPanel.Instance?
                        .ShowEnemyUnitInfoV48(
                            enemyUnitInfo,
                            UnityEngine.Input.mousePosition);
                    TacticalStatus =
                        "Quan sát quân địch • " + enemyUnitInfo.Role;
                }
                else if (enemyBuildingInfo != null)
                {
                    RtsSelectionContextPanel.Instance?
                        .ShowEnemyBuildingInfoV49(
                            enemyBuildingInfo,
                            UnityEngine.Input.mousePosition);
                    TacticalStatus =
                        "Quan sát công trình địch • " + enemyBuildingInfo.Type;
                }
            }
            else if (TryPickResourceAtScreenPointV130(
                UnityEngine.Input.mousePosition,
                out ResourceNode pickedResource))
            {
                // A non-depleted resource under the cursor opens its info panel and shows
                // remaining over initial capacity in the status.
                RtsSelectionContextPanel.Instance?
                    .ShowResourceInfoV130(
                        pickedResource,
                        UnityEngine.Input.mousePosition);
                TacticalStatus =
                    "Xem tài nguyên • " +
                    pickedResource.Type +
                    " • " +
                    pickedResource.Remaining +
                    "/" +
                    pickedResource.InitialCapacity;
            }
            else if (!additive)
                ClearSelection();
        }

        /// <summary>
        /// First looks along the ray for a live non-player unit in any hit, then for a building, so
        /// a unit behind a building's collider still wins. Otherwise it falls back to the
        /// non-player unit projected nearest the cursor within 42 px, then the building within 36
        /// px.
        /// </summary>
        private bool TryPickEnemyTargetV48(
            Vector2 screenPoint,
            out RtsUnit enemyUnit,
            out RtsBuilding enemyBuilding)
        {
            enemyUnit = null;
            enemyBuilding = null;
            // Both outputs are null whenever this returns false.
            if (worldCamera == null) return false;

            // Includes trigger colliders and every hit along 500 units, so targets behind terrain
            // or other objects can still be found.
            RaycastHit[] hits = Physics.RaycastAll(
                worldCamera.ScreenPointToRay(screenPoint),
                500f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);

            if (hits != null && hits.Length > 0)
            {
                // RaycastAll does not return hits ordered by distance, so they are sorted nearest
                // first before the priority passes.
                System.Array.Sort(
                    hits,
                    (a, b) => a.distance.CompareTo(b.distance));

                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    RtsUnit candidate = hit.collider
                        .GetComponentInParent<RtsUnit>();
                    if (candidate != null && candidate.IsAlive &&
                        candidate.Team != RtsTeam.Player)
                    {
                        enemyUnit = candidate;
                        return true;
                    }
                }

                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    RtsBuilding candidate = hit.collider
                        .GetComponentInParent<RtsBuilding>();
                    if (candidate != null && candidate.IsAlive &&
                        candidate.Team != RtsTeam.Player)
                    {
                        enemyBuilding = candidate;
                        return true;
                    }
                }
            }

            // Distances are compared squared to avoid square roots. The 42 px radius becomes 1764.
            float bestDistanceSquared = 42f * 42f;
            RtsUnit[] units = UnityEngine.Object
                .FindObjectsByType<RtsUnit>();
            foreach (RtsUnit unit in units)
            {
                if (unit == null || !unit.IsAlive ||
                    unit.Team == RtsTeam.Player) continue;
                // The unit is projected at a point 1.15 units above its position, so the test
                // measures to roughly the body rather than the feet.
                Vector3 projected = worldCamera.WorldToScreenPoint(
                    unit.transform.position + Vector3.up * 1.15f);
                // A point behind the camera has z of zero or less, and its x and y are
                // meaningless, so it is skipped.
                if (projected.z <= 0f) continue;
                float distanceSquared =
                    (new Vector2(projected.x, projected.y) -
                     screenPoint).sqrMagnitude;
                if (distanceSquared < bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    enemyUnit = unit;
                }
            }
            if (enemyUnit != null) return true;

            // Buildings get a smaller 36 px radius and are considered only when no enemy unit was
            // close enough.
            bestDistanceSquared = 36f * 36f;
            RtsBuilding[] buildings = UnityEngine.Object
                .FindObjectsByType<RtsBuilding>();
            foreach (RtsBuilding building in buildings)
            {
                if (building == null || !building.IsAlive ||
                    building.Team == RtsTeam.Player) continue;
                Vector3 projected = worldCamera.WorldToScreenPoint(
                    building.transform.position + Vector3.up * 0.8f);
                if (projected.z <= 0f) continue;
                float distanceSquared =
                    (new Vector2(projected.x, projected.y) -
                     screenPoint).sqrMagnitude;
                if (distanceSquared < bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    enemyBuilding = building;
                }
            }
            return enemyBuilding != null;
        }

        /// <summary>
        /// Returns the nearest non-depleted resource along the ray. Unlike the unit and building
        /// pickers, there is no screen-distance fallback.
        /// </summary>
        private bool TryPickResourceAtScreenPointV130(
            Vector2 screenPoint,
            out ResourceNode pickedResource)
        {
            pickedResource = null;
            if (worldCamera == null)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(
                worldCamera.ScreenPointToRay(screenPoint),
                500f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0)
                return false;

            System.Array.Sort(
                hits,
                (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null)
                    continue;
                ResourceNode candidate =
                    hit.collider.GetComponentInParent<ResourceNode>();
                if (candidate != null && !candidate.IsDepleted)
                {
                    pickedResource = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ray passes run by category rather than distance: any officer first, then a live player
        /// unit, then a live player building. The fallback then picks by projected distance, with
        /// units within 46 px first, officers within 42 px next, and buildings within 34 px last.
        /// For example, a cursor 30 px from a unit and 20 px from an officer picks the unit.
        /// </summary>
        private bool TryPickSelectableAtScreenPoint(
            Vector2 screenPoint,
            out RtsUnit pickedUnit,
            out RtsBuilding pickedBuilding,
            out BattlefieldOfficerSelectable pickedOfficer)
        {
            pickedUnit = null;
            pickedBuilding = null;
            pickedOfficer = null;
            if (worldCamera == null) return false;

            // Triggers are included so selection colliders set up as triggers are still found.
            RaycastHit[] hits = Physics.RaycastAll(
                worldCamera.ScreenPointToRay(screenPoint),
                500f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            if (hits != null && hits.Length > 0)
            {
                System.Array.Sort(
                    hits,
                    (left, right) => left.distance.CompareTo(right.distance));

                // Officers are taken from the ray regardless of team or state; the faction check
                // happens only when a move is issued.
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    BattlefieldOfficerSelectable officer =
                        hit.collider.GetComponentInParent<
                            BattlefieldOfficerSelectable>();
                    if (officer != null)
                    {
                        pickedOfficer = officer;
                        return true;
                    }
                }

                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    RtsUnit unit =
                        hit.collider.GetComponentInParent<RtsUnit>();
                    if (unit != null && unit.Team == RtsTeam.Player &&
                        unit.IsAlive)
                    {
                        pickedUnit = unit;
                        return true;
                    }
                }

                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null) continue;
                    RtsBuilding building =
                        hit.collider.GetComponentInParent<RtsBuilding>();
                    if (building != null && building.Team == RtsTeam.Player &&
                        building.IsAlive)
                    {
                        pickedBuilding = building;
                        return true;
                    }
                }
            }

            // The fallback helps with thin or small colliders: the nearest live player unit within
            // 46 px of the cursor is chosen.
            float bestUnitDistanceSquared = 46f * 46f;
            RtsUnit[] units = UnityEngine.Object.FindObjectsByType<RtsUnit>();
            foreach (RtsUnit unit in units)
            {
                if (unit == null || unit.Team != RtsTeam.Player ||
                    !unit.IsAlive) continue;
                Vector3 projected = worldCamera.WorldToScreenPoint(
                    unit.transform.position + Vector3.up * 1.15f);
                if (projected.z <= 0f) continue;
                float distanceSquared =
                    (new Vector2(projected.x, projected.y) -
                     screenPoint).sqrMagnitude;
                if (distanceSquared < bestUnitDistanceSquared)
                {
                    bestUnitDistanceSquared = distanceSquared;
                    pickedUnit = unit;
                }
            }
            // The fallback order differs from the ray order: a nearby unit beats a nearby officer
            // here.
            if (pickedUnit != null) return true;

            float bestOfficerDistanceSquared = 42f * 42f;
            BattlefieldOfficerSelectable[] officers =
                UnityEngine.Object.FindObjectsByType<
                    BattlefieldOfficerSelectable>();
            foreach (BattlefieldOfficerSelectable officer in officers)
            {
                // Officers have no team or alive filter in the fallback either.
                if (officer == null) continue;
                Vector3 projected = worldCamera.WorldToScreenPoint(
                    officer.transform.position + Vector3.up * 1.4f);
                if (projected.z <= 0f) continue;
                float distanceSquared =
                    (new Vector2(projected.x, projected.y) -
                     screenPoint).sqrMagnitude;
                if (distanceSquared < bestOfficerDistanceSquared)
                {
                    bestOfficerDistanceSquared = distanceSquared;
                    pickedOfficer = officer;
                }
            }
            if (pickedOfficer != null) return true;

            // Buildings have the tightest radius, 34 px, measured to a point 0.8 units above their
            // base.
            float bestBuildingDistanceSquared = 34f * 34f;
            RtsBuilding[] buildings =
                UnityEngine.Object.FindObjectsByType<RtsBuilding>();
            foreach (RtsBuilding building in buildings)
            {
                if (building == null || building.Team != RtsTeam.Player ||
                    !building.IsAlive) continue;
                Vector3 projected = worldCamera.WorldToScreenPoint(
                    building.transform.position + Vector3.up * 0.8f);
                if (projected.z <= 0f) continue;
                float distanceSquared =
                    (new Vector2(projected.x, projected.y) -
                     screenPoint).sqrMagnitude;
                if (distanceSquared < bestBuildingDistanceSquared)
                {
                    bestBuildingDistanceSquared = distanceSquared;
                    pickedBuilding = building;
                }
            }
            // Returns true only if something was picked; the outputs are null otherwise.
            return pickedBuilding != null;
        }

        /// <summary>
        /// Adds live player units of the role whose base position projects inside the viewport, and
        /// returns how many were newly added. Units that are already selected are skipped, so a
        /// second call adds 0.
        /// </summary>
        private int SelectVisibleRole(RtsUnitRole role)
        {
            int added = 0;
            RtsUnit[] units = UnityEngine.Object.FindObjectsByType<RtsUnit>();
            for (int index = 0; index < units.Length; index++)
            {
                RtsUnit unit = units[index];
                // Uses the unit's base position, so a unit whose feet are just off-screen is left
                // out even if its body is visible.
                Vector3 viewport = worldCamera.WorldToViewportPoint(unit.transform.position);
                if (unit.Team == RtsTeam.Player &&
                    unit.IsAlive &&
                    unit.Role == role &&
                    viewport.z > 0f &&
                    viewport.x >= 0f &&
                    viewport.x <= 1f &&
                    viewport.y >= 0f &&
                    viewport.y <= 1f &&
                    !selectedUnits.Contains(unit))
                {
                    AddToSelection(unit);
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Without Shift the selection is replaced. Ctrl limits the box to workers and Alt to
        /// non-workers, and officers are added only when neither is held.
        /// </summary>
        private void SelectByRectangle(bool additive)
        {
            if (!additive)
                ClearSelection();

            // Both corners are in bottom-left-origin screen space, the same space
            // WorldToScreenPoint returns, so no flip is needed here.
            Rect selectionRect = GetScreenRect(dragStart, dragCurrent);
            bool workerSelect = UnityEngine.Input.GetKey(KeyCode.LeftControl) ||
                                UnityEngine.Input.GetKey(KeyCode.RightControl);
            bool militarySelect = UnityEngine.Input.GetKey(KeyCode.LeftAlt) ||
                                  UnityEngine.Input.GetKey(KeyCode.RightAlt);
            foreach (RtsUnit unit in UnityEngine.Object.FindObjectsByType<RtsUnit>())
            {
                if (unit.Team != RtsTeam.Player || !unit.IsAlive) continue;
                if (workerSelect && unit.Role != RtsUnitRole.Worker) continue;
                if (militarySelect && unit.Role == RtsUnitRole.Worker) continue;
                // Each unit is given a screen box from its feet to 2.4 units above, widened by 18
                // px on each side. For example, feet at (400,300) and head at (400,360) give a box
                // from x 382 to 418 and y 300 to 360. A drag from (410,200) to (500,320) overlaps
                // it, so the unit is selected.
                Vector3 feet = worldCamera.WorldToScreenPoint(unit.transform.position);
                Vector3 head = worldCamera.WorldToScreenPoint(unit.transform.position + Vector3.up * 2.4f);
                // If either end is behind the camera, the projected box cannot be trusted, so the
                // unit is skipped.
                if (feet.z <= 0f || head.z <= 0f) continue;
                float top = Mathf.Min(feet.y, head.y);
                float bottom = Mathf.Max(feet.y, head.y);
                Rect bounds = Rect.MinMaxRect(
                    Mathf.Min(feet.x, head.x) - 18f, top,
                    Mathf.Max(feet.x, head.x) + 18f, bottom);
                // allowInverse is true so boxes with negative height, which a steep camera can
                // produce, still compare correctly.
                if (selectionRect.Overlaps(bounds, true))
                    AddToSelection(unit);
            }
            // Officers are added after the units without clearing them. Box selection is therefore
            // the one path where units and officers end up selected together.
            if (!workerSelect && !militarySelect)
            {
                foreach (BattlefieldOfficerSelectable officer in
                    UnityEngine.Object
                        .FindObjectsByType<BattlefieldOfficerSelectable>())
                {
                    if (officer == null) continue;
                    Vector3 point = worldCamera.WorldToScreenPoint(
                        officer.transform.position + Vector3.up * 1.4f);
                    // An officer is inside only if its point 1.4 units above its position falls
                    // within the drag box; it has no widened bounds.
                    if (point.z <= 0f || !selectionRect.Contains(point))
                        continue;
                    if (!selectedOfficers.Contains(officer))
                        selectedOfficers.Add(officer);
                    officer.SetSelected(true);
                    // The first officer found becomes primary only when none is primary already,
                    // so Shift-dragging keeps the existing primary.
                    if (selectedOfficer == null)
                        selectedOfficer = officer;
                }
            }
            TacticalStatus = workerSelect
                ? "Worker box selection: " + SelectedCount
                : militarySelect
                    ? "Military box selection: " + SelectedCount
                    : "Box selected " + SelectedCount;
        }

        /// <summary>
        /// Only finished, live player buildings of the five producer types accept rally orders from
        /// a right click.
        /// </summary>
        private static bool IsContextRallyBuilding(RtsBuilding building)
        {
            if (building == null || !building.IsAlive ||
                building.IsUnderConstruction ||
                building.Team != RtsTeam.Player) return false;
            return building.Type == RtsBuildingType.TownCenter ||
                   building.Type == RtsBuildingType.Barracks ||
                   building.Type == RtsBuildingType.Stable ||
                   building.Type == RtsBuildingType.Temple ||
                   building.Type == RtsBuildingType.SiegeWorkshop;
        }

        /// <summary>
        /// Previews what HandleSelectedBuildingRallyInput would do, checking in the same order.
        /// Resources and farms are rally targets only for a TownCenter; anything else that is a
        /// unit, building or resource shows Invalid.
        /// </summary>
        private void UpdateSelectedBuildingRallyCursor(RtsBuilding producer)
        {
            if (!TryGetBestContextHit(UnityEngine.Input.mousePosition,
                out RaycastHit hit))
            {
                SetContextCursor(ContextCursorType.Default,
                    string.Empty);
                return;
            }

            // A depleted resource is not a target. It still counts as an object, however, so it
            // ends up in the Invalid branch.
            ResourceNode resource =
                hit.collider.GetComponentInParent<ResourceNode>();
            if (resource != null && !resource.IsDepleted &&
                producer.Type == RtsBuildingType.TownCenter)
            {
                SetContextCursor(ContextCursorType.Rally,
                    "RALLY WORKERS → " +
                    GetGatherActionLabel(resource.Type).ToUpperInvariant());
                return;
            }

            RtsBuilding building =
                hit.collider.GetComponentInParent<RtsBuilding>();
            if (building != null && building.Team == RtsTeam.Player &&
                building.IsAlive && !building.IsUnderConstruction &&
                building.Type == RtsBuildingType.Farm &&
                producer.Type == RtsBuildingType.TownCenter)
            {
                // A full farm shows the Invalid cursor with its count, for example "FARM FULL
                // 4/4".
                SetContextCursor(
                    building.HasFarmWorkerSlot
                        ? ContextCursorType.Rally
                        : ContextCursorType.Invalid,
                    building.HasFarmWorkerSlot
                        ? "RALLY WORKERS → FARM " +
                          building.FarmWorkerCount + "/" +
                          building.FarmWorkerCapacity
                        : "FARM FULL " + building.FarmWorkerCount + "/" +
                          building.FarmWorkerCapacity);
                return;
            }

            // Only unit, building or resource components make the point invalid. Anything else,
            // including camp or passage markers, counts as ground.
            bool invalid =
                hit.collider.GetComponentInParent<RtsUnit>() != null ||
                hit.collider.GetComponentInParent<RtsBuilding>() != null ||
                resource != null;
            if (!invalid)
            {
                SetContextCursor(ContextCursorType.Rally,
                    "RALLY " + producer.Type + " → GROUND");
                return;
            }
            SetContextCursor(ContextCursorType.Invalid,
                producer.Type == RtsBuildingType.TownCenter
                    ? "RALLY TO GROUND / RESOURCE / FARM"
                    : "RALLY TO GROUND");
        }

        /// <summary>
        /// Right-press counterpart of UpdateSelectedBuildingRallyCursor, with the same decision
        /// order. It acts on press rather than release.
        /// </summary>
        private void HandleSelectedBuildingRallyInput(RtsBuilding producer)
        {
            if (!UnityEngine.Input.GetMouseButtonDown(1)) return;
            if (!TryGetBestContextHit(UnityEngine.Input.mousePosition,
                out RaycastHit hit)) return;

            ResourceNode resource =
                hit.collider.GetComponentInParent<ResourceNode>();
            if (resource != null && !resource.IsDepleted &&
                producer.Type == RtsBuildingType.TownCenter)
            {
                producer.SetRallyResourceTarget(resource);
                TacticalStatus = "Town Center rally: auto " +
                                 GetGatherActionLabel(resource.Type);
                // The marker shows the producer's RallyPoint as read after the target has been
                // set.
                RtsBootstrap.Instance?.ShowMoveMarker(producer.RallyPoint);
                return;
            }

            RtsBuilding building =
                hit.collider.GetComponentInParent<RtsBuilding>();
            if (building != null && building.Team == RtsTeam.Player &&
                building.IsAlive && !building.IsUnderConstruction &&
                building.Type == RtsBuildingType.Farm &&
                producer.Type == RtsBuildingType.TownCenter)
            {
                // A full farm is refused with a status message, and the current rally target stays
                // as it was.
                if (!building.HasFarmWorkerSlot)
                {
                    TacticalStatus = "Farm is currently full";
                    return;
                }
                producer.SetRallyFarmTarget(building);
                TacticalStatus = "Town Center rally: auto Farm Work";
                RtsBootstrap.Instance?.ShowMoveMarker(producer.RallyPoint);
                return;
            }

            bool invalid =
                hit.collider.GetComponentInParent<RtsUnit>() != null ||
                hit.collider.GetComponentInParent<RtsBuilding>() != null ||
                resource != null;
            if (!invalid)
            {
                // A ground rally is snapped to the NavMesh within 3 units. When nothing is that
                // close, the rally point is left unchanged.
                if (UnityEngine.AI.NavMesh.SamplePosition(
                    hit.point, out UnityEngine.AI.NavMeshHit nav,
                    3f, UnityEngine.AI.NavMesh.AllAreas))
                {
                    producer.SetRallyPoint(nav.position);
                    TacticalStatus = producer.Type + " rally: ground";
                    RtsBootstrap.Instance?.ShowMoveMarker(nav.position);
                    return;
                }
                TacticalStatus = "Rally point must be on walkable ground";
                return;
            }
            // Any other target leaves the rally point unchanged and explains what this producer
            // accepts.
            TacticalStatus = producer.Type == RtsBuildingType.TownCenter
                ? "Town Center rally accepts ground, resource or Farm"
                : producer.Type + " rally accepts ground";
        }

        /// <summary>
        /// Handles right-button orders for whatever is selected. It exits early for naval cancel
        /// frames, boat-only selections, officer-only selections and building-only selections. With
        /// units selected it tracks a right drag and, on release, issues either a formation-facing
        /// move or a context command.
        /// </summary>
        private void HandleCommandInput()
        {
            // On the frame the naval code cancels a harbor rally, the right click must not also
            // become a land order, so the drag state is dropped.
            if (RtsNavalCommandV135.IsHarborRallyCancelFrameV162)
            {
                rightDragActive = false;
                rightDragFormationCandidate = false;
                return;
            }

            // With only a boat selected, nothing here reacts to the right click.
            if (RtsNavalCommandV135.SelectedBoat != null && SelectedCount == 0)
                return;

            // Officer-only selections move on the right press itself, not on release, and never
            // start a formation drag.
            if (SelectedCount == 0 && selectedOfficers.Count > 0)
            {
                HandleSelectedOfficerMoveInput();
                return;
            }

            if (SelectedCount == 0)
            {
                // Resets the drag so a stale press cannot be released later as a unit order.
                rightDragActive = false;
                if (SelectedBuilding != null &&
                    IsContextRallyBuilding(SelectedBuilding))
                    HandleSelectedBuildingRallyInput(SelectedBuilding);
                return;
            }

            // On the press, the drag starts as a formation candidate only if the best hit is open
            // ground. If the ray misses, the previous world points stay in place but the candidate
            // flag is false.
            if (UnityEngine.Input.GetMouseButtonDown(1))
            {
                rightDragActive = true;
                rightDragStartScreen = UnityEngine.Input.mousePosition;
                rightDragFormationCandidate = false;
                if (TryGetBestContextHit(UnityEngine.Input.mousePosition, out RaycastHit pressHit))
                {
                    rightDragStartWorld = pressHit.point;
                    rightDragCurrentWorld = pressHit.point;
                    rightDragFormationCandidate = IsGroundFormationHit(pressHit);
                }
            }

            // While the button is held, the latest ground point is tracked. Once both thresholds
            // are met, the label shows the resulting width. This overrides the label
            // UpdateContextCursor set earlier this frame.
            if (rightDragActive && UnityEngine.Input.GetMouseButton(1) &&
                rightDragFormationCandidate &&
                TryGetBestContextHit(UnityEngine.Input.mousePosition,
                    out RaycastHit dragHit))
            {
                rightDragCurrentWorld = dragHit.point;
                float screenDistance = Vector2.Distance(
                    rightDragStartScreen, UnityEngine.Input.mousePosition);
                float worldWidth = Vector3.ProjectOnPlane(
                    rightDragCurrentWorld - rightDragStartWorld,
                    Vector3.up).magnitude;
                if (screenDistance >= RightDragPixelThreshold &&
                    worldWidth >= RightDragWorldThreshold)
                {
                    SetContextCursor(ContextCursorType.Move,
                        "FORMATION FACE • " + commandService.Formation +
                        " • WIDTH " + worldWidth.ToString("0.0") + " • RELEASE");
                }
            }

            // Everything below runs only on the release frame of a drag that started here.
            if (!rightDragActive || !UnityEngine.Input.GetMouseButtonUp(1))
                return;

            // The state is copied and reset before the release raycast, so the drag ends even if
            // that raycast misses.
            bool wasFormationDrag = rightDragFormationCandidate;
            Vector2 startScreen = rightDragStartScreen;
            Vector3 startWorld = rightDragStartWorld;
            Vector3 endWorld = rightDragCurrentWorld;
            rightDragActive = false;
            rightDragFormationCandidate = false;

            // A release ray that misses issues no order, even after a valid formation drag. The
            // warning is logged only in multi-map mode.
            if (!TryGetBestContextHit(UnityEngine.Input.mousePosition, out RaycastHit hit))
            {
                if (RtsMatchSetup.IsMultiMapMode)
                    Debug.LogWarning($"[MultiMap Move V45.9] right-click raycast found no world hit • selected={SelectedCount} • mouse={UnityEngine.Input.mousePosition}");
                return;
            }

            // The width comes from the last world point seen while the button was held; the
            // release hit itself is not used for it.
            float screenDistanceOnRelease = Vector2.Distance(
                startScreen, UnityEngine.Input.mousePosition);
            Vector3 planarDrag = Vector3.ProjectOnPlane(
                endWorld - startWorld, Vector3.up);
            float worldWidthOnRelease = planarDrag.magnitude;
            if (wasFormationDrag &&
                screenDistanceOnRelease >= RightDragPixelThreshold &&
                worldWidthOnRelease >= RightDragWorldThreshold)
            {
                // The facing is the horizontal drag direction. The width is 1.65 times the drag
                // length, clamped to between 3 and 28: a drag of 4 gives 6.6, a drag of 20 gives
                // 33, which clamps to 28, and a drag of 1.8 gives 2.97, which clamps to 3.
                Vector3 targetFacing = planarDrag.normalized;
                float requestedWidth = Mathf.Clamp(
                    worldWidthOnRelease * 1.65f, 3f, 28f);
                // Shift queues the facing move as a waypoint instead of replacing current orders.
                bool queueFormationFacing =
                    UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                    UnityEngine.Input.GetKey(KeyCode.RightShift);
                MoveCommand directed = commandService.IssueDirectedMove(selectedUnits,
                    startWorld, targetFacing, requestedWidth,
                    queueFormationFacing);
                lastCommandSequence = directed.Sequence;
                TacticalStatus = queueFormationFacing
                    ? commandService.Formation + " facing waypoint queued"
                    : commandService.Formation + " formation facing • width " + requestedWidth.ToString("0.0");
                // The marker sits at the drag start, the formation's anchor, not at the release
                // point.
                RtsBootstrap.Instance?.ShowMoveMarker(startWorld);
                return;
            }

            // Short drags and drags that started on an object fall through to a normal context
            // click at the release point.
            ExecuteContextCommand(hit);
        }

        /// <summary>
        /// Moves every selected officer to the right-clicked point. IssueMove returns false for
        /// officers that cannot be controlled, and only accepted moves are counted.
        /// </summary>
        private void HandleSelectedOfficerMoveInput()
        {
            if (!UnityEngine.Input.GetMouseButtonDown(1))
                return;

            if (!TryGetBestContextHit(
                UnityEngine.Input.mousePosition,
                out RaycastHit hit))
                return;

            Vector3 destination = hit.point;
            // Snaps to the NavMesh within 5 units, wider than the 3 units used for patrol and
            // rally. Without a mesh nearby, the raw hit point is used.
            if (UnityEngine.AI.NavMesh.SamplePosition(
                destination,
                out UnityEngine.AI.NavMeshHit nav,
                5f,
                UnityEngine.AI.NavMesh.AllAreas))
                destination = nav.position;

            int issued = 0;
            foreach (BattlefieldOfficerSelectable officer in
                selectedOfficers)
            {
                if (officer != null &&
                    officer.IssueMove(destination))
                {
                    issued++;
                }
            }
            if (issued > 0)
            {
                TacticalStatus =
                    "Officer move • " + issued + " • manual control";
                RtsBootstrap.Instance?.ShowMoveMarker(destination);
            }
            else
            {
                // When no officer accepts the move, the status blames the faction, because that is
                // the case this message is written for.
                TacticalStatus =
                    "Officer belongs to another faction and cannot be controlled";
            }
        }

        /// <summary>
        /// Returns the nearest hit that belongs to an interactive object (unit, building, resource,
        /// camp marker, passage target or officer), even when terrain is closer along the ray. If
        /// none is found it returns the nearest hit of any kind. It returns false only without a
        /// camera or without any hits.
        /// </summary>
        private bool TryGetBestContextHit(Vector2 screenPoint, out RaycastHit bestHit)
        {
            bestHit = default;
            if (worldCamera == null)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(
                worldCamera.ScreenPointToRay(screenPoint),
                500f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0)
                return false;

            // Sorted nearest first, so among several interactive objects on the ray the closest
            // one wins.
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            for (int index = 0; index < hits.Length; index++)
            {
                Collider candidate = hits[index].collider;
                if (candidate == null)
                    continue;
                if (candidate.GetComponentInParent<RtsUnit>() != null ||
                    candidate.GetComponentInParent<RtsBuilding>() != null ||
                    candidate.GetComponentInParent<ResourceNode>() != null ||
                    candidate.GetComponentInParent<RtsCentralFieldCampMarkerV84>() != null ||
                    candidate.GetComponentInParent<RtsPassageClickTargetV474>() != null ||
                    candidate.GetComponentInParent<BattlefieldOfficerSelectable>() != null)
                {
                    bestHit = hits[index];
                    return true;
                }
            }

            // No interactive object was hit, so the nearest collider, usually the ground, is used.
            bestHit = hits[0];
            return true;
        }

        /// <summary>
        /// Checks the same six component types as TryGetBestContextHit. A hit from that method
        /// therefore counts as ground in effect only when it fell back to the nearest hit.
        /// </summary>
        private bool IsGroundFormationHit(RaycastHit hit)
        {
            RtsUnit unit = hit.collider.GetComponentInParent<RtsUnit>();
            RtsBuilding building = hit.collider.GetComponentInParent<RtsBuilding>();
            ResourceNode resource = hit.collider.GetComponentInParent<ResourceNode>();
            RtsCentralFieldCampMarkerV84 campMarker = hit.collider.GetComponentInParent<RtsCentralFieldCampMarkerV84>();
            RtsPassageClickTargetV474 passageMarker = hit.collider.GetComponentInParent<RtsPassageClickTargetV474>();
            BattlefieldOfficerSelectable officer = hit.collider.GetComponentInParent<BattlefieldOfficerSelectable>();
            return unit == null && building == null && resource == null && campMarker == null && passageMarker == null && officer == null;
        }

        /// <summary>
        /// Works through the possible targets in fixed order and returns at the first one that
        /// applies: a visible enemy unit, a visible enemy building, a friendly drop-off or gate,
        /// worker build, repair or farm work, garrison, passage, field camp, resource, and finally
        /// a move. UpdateContextCursor previews most of these choices, but it checks passages and
        /// camps before buildings.
        /// </summary>
        private void ExecuteContextCommand(RaycastHit hit)
        {
            RtsUnit targetUnit = hit.collider.GetComponentInParent<RtsUnit>();
            if (targetUnit != null &&
                targetUnit.Team == RtsTeam.Enemy &&
                targetUnit.IsAlive)
            {
                // With no fog controller everything counts as visible. An enemy hidden by fog
                // falls through to the later branches, which usually end in a move to the clicked
                // point.
                if (FogOfWarController.Instance == null ||
                    FogOfWarController.Instance.IsVisible(targetUnit.transform.position))
                {
                    AttackCommand command =
                        commandService.IssueAttack(selectedUnits, targetUnit);
                    lastCommandSequence = command.Sequence;
                    TacticalStatus = "Attack " + targetUnit.Role;
                    RtsBootstrap.Instance?
                        .ShowAttackMarker(targetUnit.CombatPosition);
                    FloatingCombatText.Show(targetUnit.CombatPosition + Vector3.up * 1.8f, "TẤN CÔNG!", new Color(1f, 0.16f, 0.08f));
                    return;
                }
            }

            RtsBuilding targetBuilding = hit.collider.GetComponentInParent<RtsBuilding>();
            if (targetBuilding != null &&
                targetBuilding.Team == RtsTeam.Enemy &&
                targetBuilding.IsAlive)
            {
                if (FogOfWarController.Instance == null ||
                    FogOfWarController.Instance.IsVisible(targetBuilding.transform.position))
                {
                    // An objective building of the central castle refuses attack orders while
                    // CanReceiveDamageV8 is false. The player is told why, and no order is sent.
                    if (RtsCentralXiangyangCastleV1.Instance != null &&
                        RtsCentralXiangyangCastleV1.Instance
                        .IsObjectiveBuildingV9(targetBuilding) &&
                        !RtsCentralXiangyangCastleV1.Instance
                        .CanReceiveDamageV8())
                    {
                        TacticalStatus =
                            "Kinh Châu locked until CENTRAL camps 8/8";
                        RtsTopNotification.Show(
                            "KHÔNG THỂ CÔNG KÍCH KINH CHÂU • DOANH TRẠI CENTRAL CHƯA ĐỦ 8/8",
                            RtsNotificationType.Warning, 3f);
                        return;
                    }
                    AttackCommand command =
                        commandService.IssueAttack(selectedUnits, targetBuilding);
                    lastCommandSequence = command.Sequence;
                    TacticalStatus = "Attack " + targetBuilding.Type;
                    RtsBootstrap.Instance?
                        .ShowAttackMarker(targetBuilding.CombatPosition);
                    FloatingCombatText.Show(targetBuilding.CombatPosition + Vector3.up * 2.4f, "TẤN CÔNG!", new Color(1f, 0.16f, 0.08f));
                    return;
                }
            }

            // Friendly buildings first try drop-off, then gate passage. If neither applies, the
            // following branches are checked.
            if (targetBuilding != null &&
                targetBuilding.Team == RtsTeam.Player &&
                targetBuilding.IsAlive)
            {
                int assigned = 0;
                // Only live gatherers that are carrying something are asked. ForceDropOffTo
                // reports whether each one accepted.
                foreach (RtsUnit worker in selectedUnits.Where(selected =>
                    selected != null && selected.IsAlive && selected.CanGather &&
                    selected.CarriedAmount > 0))
                {
                    if (worker.ForceDropOffTo(targetBuilding)) assigned++;
                }
                // If no worker accepted, the click falls through to the gate, build, repair and
                // farm checks.
                if (assigned > 0)
                {
                    TacticalStatus =
                        assigned + " Worker(s) returning resources to " + targetBuilding.Type;
                    RtsBootstrap.Instance?.ShowDropOffMarker(targetBuilding.transform.position);
                    return;
                }

                if (targetBuilding.Type == RtsBuildingType.Gate &&
                    !targetBuilding.IsUnderConstruction)
                {
                    // The move through the gate is issued whether or not passage was reserved;
                    // only the status text differs.
                    bool passageReserved =
                        targetBuilding.RequestFriendlyPassage(5f);
                    MoveCommand gateMove = commandService.IssueMove(
                        selectedUnits,
                        targetBuilding.transform.position,
                        worldCamera.transform.forward,
                        false);
                    lastCommandSequence = gateMove.Sequence;
                    TacticalStatus = passageReserved
                        ? "Passing through Gate • auto-close armed"
                        : "Gate passage blocked by nearby enemy";
                    RtsBootstrap.Instance?.ShowMoveMarker(
                        targetBuilding.transform.position);
                    return;
                }
            }

            // Build, repair and farm orders need at least one gatherer in the selection.
            if (targetBuilding != null && targetBuilding.Team == RtsTeam.Player &&
                targetBuilding.IsAlive && HasWorker)
            {
                if (targetBuilding.IsUnderConstruction)
                {
                    // Both construction and repair go through AssignSelectedWorkersToBuilding,
                    // which calls AssignRepair in either case.
                    int assignedBuilders =
                        AssignSelectedWorkersToBuilding(targetBuilding);
                    TacticalStatus = assignedBuilders <= 0
                        ? "No Worker available to build"
                        : "Build " + targetBuilding.Type + " • " +
                          Mathf.RoundToInt(
                              targetBuilding.ConstructionProgress * 100f) +
                          "% • " + targetBuilding.AssignedBuildWorkers +
                          " Worker(s)";
                    RtsBootstrap.Instance?.ShowBuildMarker(
                        targetBuilding.transform.position);
                    return;
                }

                if (targetBuilding.IsDamaged)
                {
                    int assignedRepairers =
                        AssignSelectedWorkersToBuilding(targetBuilding);
                    // Dividing by at least 1 avoids division by zero. For example, 350 out of 500
                    // health shows 70%.
                    TacticalStatus = assignedRepairers <= 0
                        ? "No Worker available to repair"
                        : "Repair " + targetBuilding.Type + " • " +
                          Mathf.RoundToInt(
                              targetBuilding.Health /
                              Mathf.Max(1f, targetBuilding.MaxHealth) * 100f) +
                          "% • " + targetBuilding.AssignedRepairWorkers +
                          " Worker(s)";
                    RtsBootstrap.Instance?.ShowRepairMarker(
                        targetBuilding.transform.position);
                    return;
                }

                // A farm click spreads workers over free farms nearby rather than sending them all
                // to the clicked one.
                if (targetBuilding.Type == RtsBuildingType.Farm)
                {
                    int distributed =
                        AssignWorkersAcrossNearbyFarms(targetBuilding);
                    TacticalStatus = distributed > 0
                        ? "Farm distribution • " + distributed +
                          " Worker(s) assigned"
                        : "Nearby Farms are full or no Worker available";
                    RtsBootstrap.Instance?.ShowFarmMarker(
                        targetBuilding.transform.position);
                    return;
                }
            }

            // Garrison applies to any live player building that can hold units. Non-worker units
            // reach it directly, because the worker branches above need HasWorker.
            if (targetBuilding != null && targetBuilding.Team == RtsTeam.Player &&
                targetBuilding.CanGarrison &&
                selectedUnits.Any(unit => unit != null && unit.IsAlive))
            {
                int garrisoned = 0;
                // Iterates over a snapshot array of the live units, and counts each unit
                // EnterGarrison accepts.
                foreach (RtsUnit unit in selectedUnits.Where(unit =>
                    unit != null && unit.IsAlive).ToArray())
                {
                    if (unit.EnterGarrison(targetBuilding)) garrisoned++;
                }
                if (garrisoned > 0)
                {
                    // Garrisoned units leave the selection and the building becomes selected.
                    // Units that did not fit stay selected alongside it.
                    selectedUnits.RemoveAll(unit => unit == null ||
                                                   unit.IsGarrisoned);
                    if (selectedBuilding != null &&
                        selectedBuilding != targetBuilding)
                        selectedBuilding.SetSelected(false);
                    selectedBuilding = targetBuilding;
                    selectedBuilding.SetSelected(true);
                    TacticalStatus =
                        "Garrison " + targetBuilding.GarrisonedCount + "/" +
                        targetBuilding.GarrisonCapacity + " in " +
                        targetBuilding.Type;
                    RtsBootstrap.Instance?.ShowGarrisonMarker(
                        targetBuilding.transform.position);
                    return;
                }
            }

            // A passage marker counts only when the controller accepts the move; otherwise the
            // click carries on to the camp, resource and move branches.
            RtsPassageClickTargetV474 passageClickTarget =
                hit.collider.GetComponentInParent<RtsPassageClickTargetV474>();
            if (passageClickTarget != null && RtsMultiMapPassageController.Instance != null &&
                RtsMultiMapPassageController.Instance.MoveSelectedArmyToPassageV474(passageClickTarget.PassageId))
            {
                TacticalStatus = "Đi qua lối thông → " + passageClickTarget.Destination;
                return;
            }

            // A field camp is occupied if neutral, raided if owned by another side, or rallied to
            // if the player owns it.
            RtsCentralFieldCampMarkerV84 fieldCamp =
                hit.collider.GetComponentInParent<RtsCentralFieldCampMarkerV84>();
            if (fieldCamp != null)
            {
                Vector3 campCenter = fieldCamp.transform.position;
                // The army's display name is handed to the camp before any branch, so a capture
                // started by this order can show who took it.
                fieldCamp.CapturingDisplayName = SelectedArmyDisplayNameV123;
                if (fieldCamp.IsNeutral)
                {
                    // Pending passage orders are cancelled first so they cannot pull units away
                    // from the camp.
                    RtsMultiMapPassageController.Instance?
                        .CancelPassageOrdersForUnitsV475(selectedUnits);
                    MoveCommand occupyCommand = commandService.IssueMove(
                        selectedUnits,
                        campCenter,
                        worldCamera.transform.forward,
                        false);
                    lastCommandSequence = occupyCommand.Sequence;
                    TacticalStatus = "CHIẾM ĐÓNG DOANH TRẠI " + fieldCamp.CampIndex +
                        " • đưa quân vào vòng chiếm";
                    RtsBootstrap.Instance?.ShowMoveMarker(campCenter);
                    FloatingCombatText.Show(campCenter + Vector3.up * 3.0f,
                        "CHIẾM ĐÓNG!", new Color(0.2f, 0.95f, 1f));
                    return;
                }
                if (!fieldCamp.IsPlayerOwned)
                {
                    // The search includes inactive children. Only a live enemy-team building is
                    // attacked; otherwise the click falls through to the rally move.
                    RtsBuilding enemyObjective =
                        fieldCamp.GetComponentInChildren<RtsBuilding>(true);
                    if (enemyObjective != null && enemyObjective.IsAlive &&
                        enemyObjective.Team == RtsTeam.Enemy)
                    {
                        AttackCommand raid = commandService.IssueAttack(
                            selectedUnits,
                            enemyObjective);
                        lastCommandSequence = raid.Sequence;
                        TacticalStatus = "CƯỚP ĐOẠT DOANH TRẠI " +
                            fieldCamp.CampIndex +
                            " • phá mục tiêu phòng thủ rồi tự chiếm";
                        RtsBootstrap.Instance?.ShowAttackMarker(
                            enemyObjective.CombatPosition);
                        FloatingCombatText.Show(
                            enemyObjective.CombatPosition + Vector3.up * 3f,
                            "CƯỚP ĐOẠT!",
                            new Color(1f, 0.48f, 0.08f));
                        return;
                    }
                }
                MoveCommand rally = commandService.IssueMove(
                    selectedUnits,
                    campCenter,
                    worldCamera.transform.forward,
                    false);
                lastCommandSequence = rally.Sequence;
                TacticalStatus = "TẬP KẾT / BẢO VỆ DOANH TRẠI " + fieldCamp.CampIndex;
                RtsBootstrap.Instance?.ShowMoveMarker(campCenter);
                return;
            }

            // A gather order needs a live, non-depleted node and at least one gatherer. Without a
            // gatherer, a resource click falls to the move branch.
            ResourceNode node = hit.collider.GetComponentInParent<ResourceNode>();
            if (node != null && !node.IsDepleted && HasWorker)
            {
                RtsMultiMapPassageController.Instance?.CancelPassageOrdersForUnitsV475(selectedUnits);
                // Counts same-type nodes within 10 units, the same radius that is passed to the
                // distributed gather order.
                int nearbyNodes = CountNearbyResourceNodes(node, 10f);
                GatherCommand gatherCommand = commandService.IssueDistributedGather(
                    selectedUnits, node, economy, 10f, 3);
                lastCommandSequence = gatherCommand.Sequence;
                TacticalStatus = GetGatherActionLabel(node.Type) +
                                 " • distributed across " + nearbyNodes + " node(s)";
                // The marker sits at the node's approach point nearest the click, not at the
                // node's centre.
                RtsBootstrap.Instance?.ShowGatherMarker(
                    node.GetApproachPoint(hit.point), node.Type);
            }
            else
            {
                // Shift queues the move as a waypoint instead of replacing current orders.
                bool queue = UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                             UnityEngine.Input.GetKey(KeyCode.RightShift);

                // A water click while a boat and land units are both selected sends the land units
                // to the nearest walkable shore point instead of into the water.
                if (RtsNavalCommandV135.HasSelectedBoatV161 &&
                    selectedUnits.Count > 0 &&
                    RtsWaterSurfaceV135.ContainsPoint(hit.point, 0.2f))
                {
                    // If no shore point is found, the land units get no order and only the status
                    // explains why.
                    if (TryResolveMixedLandDestinationV161(
                        hit.point,
                        out Vector3 mixedLandDestination))
                    {
                        Debug.Log(
                            $"[MixedMove V161] SPLIT • land={selectedUnits.Count} • click=WATER • landTarget={mixedLandDestination} • boatTarget=INDEPENDENT");
                        MoveCommand landCommand = commandService.IssueMove(
                            selectedUnits,
                            mixedLandDestination,
                            worldCamera.transform.forward,
                            queue);
                        // Selected officers are sent to the same shore point as the land units.
                        foreach (BattlefieldOfficerSelectable officer in
                            selectedOfficers)
                            if (officer != null)
                                officer.IssueMove(mixedLandDestination);
                        lastCommandSequence = landCommand.Sequence;
                        TacticalStatus = queue
                            ? "Mixed move: land shore waypoint queued"
                            : "Mixed move: land→shore / boat→water";
                        RtsBootstrap.Instance?.ShowMoveMarker(
                            mixedLandDestination);
                        return;
                    }

                    Debug.LogWarning(
                        $"[MixedMove V161] LAND HOLD • land={selectedUnits.Count} • reason=NO_WALKABLE_SHORE • boatCommandIndependent=ON");
                    TacticalStatus =
                        "Boat moving on water • land group holds (no walkable shore)";
                    return;
                }

                // In multi-map mode a move may need to cross maps. A smart cross-map route is
                // tried first, then a cross-map queue when some units are off the NavMesh, and
                // only then a plain move.
                if (RtsMatchSetup.IsMultiMapMode)
                {
                    RtsMultiMapPassageController passageController =
                        RtsMultiMapPassageController.Instance;
                    if (passageController != null &&
                        passageController
                            .TryQueueSmartCrossMapMoveForSelectionV100(
                                hit.point))
                    {
                        TacticalStatus = "Hành quân xuyên map thông minh";
                        RtsBootstrap.Instance?.ShowMoveMarker(hit.point);
                        return;
                    }

                    // Counts units that are active and have an enabled NavMeshAgent standing on
                    // the mesh. For example, 8 selected with 6 on the mesh gives 6, which is less
                    // than 8, so the cross-map queue is tried.
                    int navReadyUnits = selectedUnits.Count(unit =>
                    {
                        if (unit == null)
                            return false;
                        UnityEngine.AI.NavMeshAgent agent =
                            unit.GetComponent<UnityEngine.AI.NavMeshAgent>();
                        return unit.gameObject.activeInHierarchy &&
                               agent != null &&
                               agent.enabled &&
                               agent.isOnNavMesh;
                    });
                    Debug.Log(
                        $"[MultiMap Move V46.8] issuing move • selected={selectedUnits.Count} • onMesh={navReadyUnits} • target={hit.point} • collider={hit.collider?.name}");

                    if (navReadyUnits < selectedUnits.Count &&
                        RtsMultiMapPassageController.Instance != null &&
                        RtsMultiMapPassageController.Instance
                            .TryQueueCrossMapMoveForSelectionV468(
                                hit.point))
                    {
                        TacticalStatus =
                            "Xuyên map → vị trí đã chọn";
                        RtsBootstrap.Instance?.ShowMoveMarker(hit.point);
                        return;
                    }
                }
                // Passage orders are cancelled before a plain move so they cannot override it.
                RtsMultiMapPassageController.Instance?
                    .CancelPassageOrdersForUnitsV475(selectedUnits);
                // The same move point and camera facing are used for units and officers. The
                // officers' results are ignored.
                MoveCommand command = commandService.IssueMove(
                    selectedUnits, hit.point, worldCamera.transform.forward, queue);
                foreach (BattlefieldOfficerSelectable officer in
                    selectedOfficers)
                    if (officer != null) officer.IssueMove(hit.point);
                lastCommandSequence = command.Sequence;
                TacticalStatus = queue
                    ? "Waypoint queued (max 12)"
                    : commandService.Formation + " move issued";
                RtsBootstrap.Instance?.ShowMoveMarker(hit.point);
            }
        }

        /// <summary>
        /// Finds a walkable point off the water for land units. The clicked point is tried first;
        /// after that, 6 rings of 16 probes are checked, inner rings first. If all 96 probes fail,
        /// landDestination is left at zero and false is returned.
        /// </summary>
        private bool TryResolveMixedLandDestinationV161(
            Vector3 requested,
            out Vector3 landDestination)
        {
            landDestination = Vector3.zero;
            // The direct point is accepted only when it is not on water and its NavMesh sample
            // within 6 units is also not on water.
            if (!RtsWaterSurfaceV135.ContainsPoint(requested, 0.2f) &&
                UnityEngine.AI.NavMesh.SamplePosition(
                    requested,
                    out UnityEngine.AI.NavMeshHit directHit,
                    6f,
                    UnityEngine.AI.NavMesh.AllAreas) &&
                !RtsWaterSurfaceV135.ContainsPoint(
                    directHit.position,
                    0.2f))
            {
                landDestination = directHit.position;
                return true;
            }

            float[] rings = { 8f, 12f, 18f, 24f, 32f, 42f };
            for (int ring = 0; ring < rings.Length; ring++)
            {
                for (int index = 0; index < 16; index++)
                {
                    // The probes are 22.5 degrees apart, starting along +X. For example, index 4
                    // on the 12-unit ring is at 90 degrees, which is the requested point plus
                    // (0,0,12).
                    float angle = index * Mathf.PI * 2f / 16f;
                    Vector3 probe = requested + new Vector3(
                        Mathf.Cos(angle),
                        0f,
                        Mathf.Sin(angle)) * rings[ring];
                    // A probe is rejected when it or its NavMesh sample within 5 units lies on
                    // water with the wider 0.35 margin, or when there is no mesh nearby.
                    if (RtsWaterSurfaceV135.ContainsPoint(
                            probe,
                            0.35f) ||
                        !UnityEngine.AI.NavMesh.SamplePosition(
                            probe,
                            out UnityEngine.AI.NavMeshHit hit,
                            5f,
                            UnityEngine.AI.NavMesh.AllAreas) ||
                        RtsWaterSurfaceV135.ContainsPoint(
                            hit.position,
                            0.35f))
                    {
                        continue;
                    }

                    landDestination = hit.position;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Spreads selected gatherers over unfinished-free, live player farms within 14 units of
        /// the clicked farm. Each worker, nearest first, goes to the farm with the fewest workers,
        /// and ties go to the farm nearest that worker. The return value counts workers whose
        /// AssignFarmWork accepted.
        /// </summary>
        private int AssignWorkersAcrossNearbyFarms(RtsBuilding primaryFarm)
        {
            // Ordering by distance to the clicked farm lets the closest workers choose first;
            // UnitId breaks ties so the result is repeatable.
            List<RtsUnit> workers = selectedUnits
                .Where(unit => unit != null && unit.IsAlive &&
                               unit.CanGather)
                .OrderBy(unit =>
                    (unit.transform.position -
                     primaryFarm.transform.position).sqrMagnitude)
                .ThenBy(unit => unit.UnitId)
                .ToList();
            if (workers.Count == 0) return 0;

            const float radiusSq = 14f * 14f;
            // Only farms that already have a free slot at the moment of the click are candidates.
            // The clicked farm is ordered first, then the rest by distance.
            List<RtsBuilding> candidateFarms = UnityEngine.Object
                .FindObjectsByType<RtsBuilding>()
                .Where(building =>
                    building != null &&
                    building.Team == RtsTeam.Player &&
                    building.IsAlive &&
                    !building.IsUnderConstruction &&
                    building.Type == RtsBuildingType.Farm &&
                    (building.transform.position -
                     primaryFarm.transform.position).sqrMagnitude <=
                        radiusSq &&
                    building.FarmWorkerCount <
                        building.FarmWorkerCapacity)
                .OrderBy(building =>
                    building == primaryFarm ? 0 : 1)
                .ThenBy(building =>
                    (building.transform.position -
                     primaryFarm.transform.position).sqrMagnitude)
                .ToList();

            int assigned = 0;
            foreach (RtsUnit worker in workers)
            {
                // Counts are re-read for every worker, so each choice sees the farms' current
                // counts after earlier assignments.
                RtsBuilding chosenFarm = candidateFarms
                    .Where(candidate =>
                        candidate.FarmWorkerCount <
                            candidate.FarmWorkerCapacity)
                    .OrderBy(candidate => candidate.FarmWorkerCount)
                    .ThenBy(candidate =>
                        (worker.transform.position -
                         candidate.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                // Once no candidate has room, the remaining workers get no farm order.
                if (chosenFarm == null) break;
                if (worker.AssignFarmWork(chosenFarm)) assigned++;
            }
            return assigned;
        }

        /// <summary>
        /// Sums free slots over finished, live player farms within the radius, the clicked farm
        /// included, never counting a farm below 0. For example, farms at 2/4 and 4/4 give 2.
        /// </summary>
        private static int CountNearbyFreeFarmSlots(
            RtsBuilding primaryFarm,
            float radius)
        {
            if (primaryFarm == null) return 0;
            float radiusSq = radius * radius;
            return UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                .Where(building =>
                    building != null &&
                    building.Team == RtsTeam.Player &&
                    building.IsAlive &&
                    !building.IsUnderConstruction &&
                    building.Type == RtsBuildingType.Farm &&
                    (building.transform.position -
                     primaryFarm.transform.position).sqrMagnitude <=
                        radiusSq)
                .Sum(building => Mathf.Max(0,
                    building.FarmWorkerCapacity -
                    building.FarmWorkerCount));
        }

        /// <summary>
        /// Counts non-depleted nodes of the same type within the radius, the primary node included.
        /// An isolated node therefore gives 1.
        /// </summary>
        private static int CountNearbyResourceNodes(
            ResourceNode primaryNode,
            float radius)
        {
            if (primaryNode == null) return 0;
            float radiusSq = radius * radius;
            return UnityEngine.Object.FindObjectsByType<ResourceNode>()
                .Count(node =>
                    node != null &&
                    !node.IsDepleted &&
                    node.Type == primaryNode.Type &&
                    (node.transform.position -
                     primaryNode.transform.position).sqrMagnitude <=
                        radiusSq);
        }

        /// <summary>
        /// Gives every live selected gatherer the repair order. AssignRepair returns nothing, so
        /// the count is the number of calls made, not the number of workers that accepted.
        /// </summary>
        private int AssignSelectedWorkersToBuilding(
            RtsBuilding building)
        {
            int assigned = 0;
            foreach (RtsUnit worker in selectedUnits.Where(unit =>
                unit != null && unit.IsAlive && unit.CanGather))
            {
                worker.AssignRepair(building);
                assigned++;
            }
            return assigned;
        }

        /// <summary>
        /// Gold's label also mentions stone. Every other type, including Stone itself, gets the
        /// generic label.
        /// </summary>
        private static string GetGatherActionLabel(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.Food: return "Gather Food";
                case ResourceType.Wood: return "Chop Wood";
                case ResourceType.Gold: return "Mine Gold / Stone";
                default: return "Gather Resource";
            }
        }

        /// <summary>
        /// Ignores units already selected. Otherwise it drops any selected building and primary
        /// officer, makes the unit controllable, marks it selected, and in multi-map mode logs its
        /// NavMesh state.
        /// </summary>
        private void AddToSelection(RtsUnit unit)
        {
            if (selectedUnits.Contains(unit)) return;

            if (selectedBuilding != null)
            {
                selectedBuilding.SetSelected(false);
                selectedBuilding = null;
            }
            if (selectedOfficer != null)
                ClearOfficerSelection();
            selectedUnits.Add(unit);
            // Called before SetSelected. The returned flag is used only in the multi-map log.
            bool navFixed = unit.EnsureFieldControllable();
            unit.SetSelected(true);
            if (RtsMatchSetup.IsMultiMapMode)
            {
                UnityEngine.AI.NavMeshAgent agent =
                    unit.GetComponent<UnityEngine.AI.NavMeshAgent>();
                Debug.Log(
                    $"[MultiMap Select V45.9] {unit.Role} • pos={unit.transform.position} • repaired={navFixed} • agent={(agent != null && agent.enabled)} • onMesh={(agent != null && agent.enabled && agent.isOnNavMesh)} • selected={selectedUnits.Count}");
            }
        }

        /// <summary>
        /// Deselects the unit only if it was actually in the list.
        /// </summary>
        private void RemoveFromSelection(RtsUnit unit)
        {
            if (unit == null) return;
            if (selectedUnits.Remove(unit))
                unit.SetSelected(false);
        }

        /// <summary>
        /// Deselects and forgets all units, the building and all officers.
        /// </summary>
        private void ClearSelection()
        {
            foreach (RtsUnit unit in selectedUnits.Where(unit =>
                unit != null))
                unit.SetSelected(false);
            selectedUnits.Clear();
            if (selectedBuilding != null)
                selectedBuilding.SetSelected(false);
            selectedBuilding = null;
            ClearOfficerSelection();
        }

        /// <summary>
        /// The primary officer is deselected separately, because it may not be in the list.
        /// </summary>
        private void ClearOfficerSelection()
        {
            foreach (BattlefieldOfficerSelectable officer in
                selectedOfficers)
            {
                if (officer != null)
                    officer.SetSelected(false);
            }
            selectedOfficers.Clear();
            if (selectedOfficer != null)
                selectedOfficer.SetSelected(false);
            selectedOfficer = null;
        }

        /// <summary>
        /// Replaces the selection with the live player units from the sequence, going through
        /// AddToSelection.
        /// </summary>
        public void SelectOnly(IEnumerable<RtsUnit> units)
        {
            ClearSelection();
            foreach (RtsUnit unit in units)
            {
                if (unit != null && unit.IsAlive &&
                    unit.Team == RtsTeam.Player)
                    AddToSelection(unit);
            }
        }

        /// <summary>
        /// Unlike SelectOnlyUnitFromUi, this clears the selection even when the unit is invalid,
        /// which can leave nothing selected.
        /// </summary>
        public void SelectOnlyUnit(RtsUnit unit)
        {
            ClearSelection();
            if (unit != null && unit.IsAlive && unit.Team == RtsTeam.Player)
            {
                AddToSelection(unit);
                TacticalStatus = "Đã chọn riêng " + unit.Role;
            }
        }

        /// <summary>
        /// Clears first, so an invalid building leaves nothing selected.
        /// </summary>
        public void SelectOnlyBuilding(RtsBuilding building)
        {
            ClearSelection();
            if (building != null && building.IsAlive &&
                building.Team == RtsTeam.Player)
            {
                selectedBuilding = building;
                selectedBuilding.SetSelected(true);
                TacticalStatus = "Đã chọn riêng " + building.Type;
            }
        }

        public void SetSelectedCombatStance(RtsCombatStance stance)
        {
            SetSelectedStance(stance);
        }

        public void SetSelectedFormation(RtsFormationType type)
        {
            SetFormation(type);
        }

        public void StopSelectedUnits()
        {
            foreach (RtsUnit unit in selectedUnits.Where(unit =>
                unit != null && unit.IsAlive))
                unit.StopCurrentCommand();
            TacticalStatus = "Selected units stopped";
        }

        /// <summary>
        /// Replaces the selection with visible units of the role. A role with no units in view ends
        /// with nothing selected.
        /// </summary>
        public void SelectAllVisibleSameRole(RtsUnitRole role)
        {
            ClearSelection();
            int added = SelectVisibleRole(role);
            TacticalStatus = "Selected visible " + role + " • " + added;
        }

        /// <summary>
        /// Turns a region id into a display name: empty gets a fixed fallback, and three known ids
        /// are matched ignoring case. Any other id has its prefix replaced, underscores turned into
        /// spaces, and is upper-cased. For example, "north_pass" becomes "NORTH PASS".
        /// </summary>
        private static string FriendlyRegionNameV130(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "BẢN ĐỒ KHÁC";

            if (string.Equals(id, "central", StringComparison.OrdinalIgnoreCase))
                return "ĐẠI CHIẾN TRƯỜNG";

            if (string.Equals(id, "capital_player",
                              StringComparison.OrdinalIgnoreCase))
                return "THÀNH CHÍNH";

            if (string.Equals(id, "capital_enemy",
                              StringComparison.OrdinalIgnoreCase))
                return "ĐỊCH THÀNH";

            // The prefix replacement is case-sensitive, so "capital_slot_3" is renamed but
            // "Capital_Slot_3" only becomes "CAPITAL SLOT 3".
            return id.Replace("capital_slot_", "THÀNH ")
                     .Replace('_', ' ')
                     .ToUpperInvariant();
        }

        /// <summary>
        /// Picks the cursor and label for what a right click would do right now. With no units
        /// selected it shows the officer label, a rally preview or the default cursor; a pending
        /// command mode overrides everything else; otherwise the hovered object decides.
        /// </summary>
        private void UpdateContextCursor()
        {
            if (SelectedCount == 0)
            {
                if (selectedOfficer != null)
                {
                    SetContextCursor(
                        ContextCursorType.Default,
                        "OFFICER • " +
                        selectedOfficer.DisplayName +
                        " • " + selectedOfficer.Role);
                    return;
                }
                if (SelectedBuilding != null &&
                    IsContextRallyBuilding(SelectedBuilding))
                {
                    UpdateSelectedBuildingRallyCursor(
                        SelectedBuilding);
                    return;
                }
                SetContextCursor(ContextCursorType.Default,
                    string.Empty);
                return;
            }

            // A pending mode shows its cursor whatever lies under the pointer, because the next
            // left click goes to that mode.
            if (commandCursorMode != CommandCursorMode.None)
            {
                switch (commandCursorMode)
                {
                    case CommandCursorMode.AttackMove:
                        SetContextCursor(ContextCursorType.Attack,
                            "ATTACK-MOVE");
                        break;
                    case CommandCursorMode.Repair:
                        SetContextCursor(
                            HasWorker ?
                                ContextCursorType.Repair :
                                ContextCursorType.Invalid,
                            HasWorker ?
                                "REPAIR TARGET" :
                                "WORKER REQUIRED");
                        break;
                    case CommandCursorMode.Patrol:
                        SetContextCursor(
                            ContextCursorType.Patrol,
                            "PATROL DESTINATION");
                        break;
                    case CommandCursorMode.Guard:
                        SetContextCursor(
                            ContextCursorType.Guard,
                            "GUARD TARGET");
                        break;
                }

                return;
            }

            if (!TryGetBestContextHit(UnityEngine.Input.mousePosition,
                out RaycastHit hit))
            {
                SetContextCursor(ContextCursorType.Default,
                    string.Empty);
                return;
            }

            RtsUnit unit = hit.collider.GetComponentInParent<RtsUnit>();
            if (unit != null && unit.IsAlive)
            {
                // Enemies hidden by fog show no attack cursor, matching ExecuteContextCommand,
                // which does not attack them.
                if (unit.Team == RtsTeam.Enemy &&
                    (FogOfWarController.Instance == null ||
                     FogOfWarController.Instance.IsVisible(
                         unit.transform.position)))
                {
                    SetContextCursor(ContextCursorType.Attack,
                        "ATTACK " + unit.Role);
                    return;
                }
                // A friendly unit shows a move label; ExecuteContextCommand has no separate branch
                // for friendly units.
                if (unit.Team == RtsTeam.Player)
                {
                    SetContextCursor(ContextCursorType.Move,
                        "MOVE / FOLLOW ALLY");
                    return;
                }
            }

            RtsPassageClickTargetV474 passageClickTarget =
                hit.collider.GetComponentInParent<RtsPassageClickTargetV474>();
            // Passages and camps are checked before buildings here, so a camp with a building
            // inside shows the camp cursor.
            if (passageClickTarget != null && SelectedCount > 0)
            {
                SetContextCursor(ContextCursorType.Gate,
                    "CHUYỂN MAP  →  " +
                    FriendlyRegionNameV130(passageClickTarget.Destination));
                return;
            }

            RtsCentralFieldCampMarkerV84 fieldCamp =
                hit.collider.GetComponentInParent<RtsCentralFieldCampMarkerV84>();
            if (fieldCamp != null && SelectedCount > 0)
            {
                if (fieldCamp.IsNeutral)
                {
                    SetContextCursor(ContextCursorType.Rally,
                        "CHIẾM ĐÓNG");
                }
                else if (!fieldCamp.IsPlayerOwned)
                {
                    SetContextCursor(ContextCursorType.Attack,
                        "CƯỚP ĐOẠT");
                }
                else
                {
                    SetContextCursor(ContextCursorType.Guard,
                        "BẢO VỆ / TẬP KẾT");
                }
                return;
            }

            RtsBuilding building =
                hit.collider.GetComponentInParent<RtsBuilding>();
            if (building != null && building.IsAlive)
            {
                if (building.Team == RtsTeam.Enemy &&
                    (FogOfWarController.Instance == null ||
                     FogOfWarController.Instance.IsVisible(
                         building.transform.position)))
                {
                    SetContextCursor(ContextCursorType.Attack,
                        "ATTACK " + building.Type);
                    return;
                }
                if (building.Team == RtsTeam.Player)
                {
                    // Counts only carrying workers that CanDropOffAt this building. The label
                    // pluralises, for example "DROP OFF 2 WORKERS".
                    int dropOffWorkers = selectedUnits.Count(
                        selected => selected != null && selected.IsAlive &&
                                    selected.CanGather &&
                                    selected.CarriedAmount > 0 &&
                                    selected.CanDropOffAt(building));
                    if (dropOffWorkers > 0)
                    {
                        SetContextCursor(ContextCursorType.DropOff,
                            "DROP OFF " + dropOffWorkers +
                            " WORKER" + (dropOffWorkers > 1 ? "S" : "") +
                            " • " + building.Type);
                        return;
                    }
                    if (building.Type == RtsBuildingType.Gate &&
                        !building.IsUnderConstruction)
                    {
                        // A threat count takes priority over the open or closed state of the gate.
                        string gateCursor = building.GateEnemyThreats > 0
                            ? "GATE THREAT • ENEMY " + building.GateEnemyThreats
                            : building.IsGateOpen
                                ? "PASS OPEN GATE"
                                : "REQUEST GATE PASSAGE";
                        SetContextCursor(
                            ContextCursorType.Gate,
                            gateCursor);
                        return;
                    }
                }
                // Build, repair and farm cursors require a gatherer, matching HasWorker in
                // ExecuteContextCommand.
                if (building.Team == RtsTeam.Player && HasWorker)
                {
                    if (building.IsUnderConstruction)
                    {
                        SetContextCursor(ContextCursorType.Build,
                            "BUILD " + building.Type + "  " +
                            Mathf.RoundToInt(building.ConstructionProgress * 100f) + "%" +
                            "  •  " + building.AssignedBuildWorkers +
                            " WORKER(S)");
                        return;
                    }

                    if (building.IsDamaged)
                    {
                        SetContextCursor(ContextCursorType.Repair,
                            "REPAIR " + building.Type + "  " +
                            Mathf.RoundToInt(
                                building.Health /
                                Mathf.Max(1f, building.MaxHealth) * 100f) +
                            "%" +
                            "  •  " + building.AssignedRepairWorkers +
                            " WORKER(S)");
                        return;
                    }
                    if (building.Type == RtsBuildingType.Farm)
                    {
                        // Uses the same 14-unit radius as AssignWorkersAcrossNearbyFarms, so the
                        // slot count matches the farms it could fill.
                        int freeNearby = CountNearbyFreeFarmSlots(
                            building, 14f);
                        bool validWorkerTarget =
                            freeNearby > 0;
                        SetContextCursor(
                            validWorkerTarget
                                ? ContextCursorType.Farm
                                : ContextCursorType.Invalid,
                            validWorkerTarget
                                ? "DISTRIBUTE FARM WORK  •  " +
                                  freeNearby + " NEARBY SLOT(S)"
                                : "NEARBY FARMS FULL");
                        return;
                    }
                }

                if (building.Team == RtsTeam.Player &&
                    building.CanGarrison && SelectedCount > 0)
                {
                    // A full building shows Invalid with its count, for example "GARRISON FULL
                    // 5/5".
                    bool canGarrison =
                        building.GarrisonedCount <
                        building.GarrisonCapacity;
                    SetContextCursor(canGarrison
                            ? ContextCursorType.Garrison
                            : ContextCursorType.Invalid,
                        canGarrison
                            ? "GARRISON " + building.Type + "  " +
                              building.GarrisonedCount + "/" +
                              building.GarrisonCapacity
                            : "GARRISON FULL " +
                              building.GarrisonedCount + "/" +
                              building.GarrisonCapacity);
                    return;
                }
                // Any other building shows a move label; an enemy building hidden by fog reaches
                // this line too.
                SetContextCursor(ContextCursorType.Move,
                    building.Team == RtsTeam.Player
                        ? "MOVE TO " + building.Type
                        : "MOVE");
                return;
            }

            ResourceNode node =
                hit.collider.GetComponentInParent<ResourceNode>();
            if (node != null && !node.IsDepleted)
            {
                // Without a gatherer, a resource is only a move target.
                if (!HasWorker)
                {
                    SetContextCursor(ContextCursorType.Move,
                        "MOVE");
                    return;
                }
                // Counts within 10 units, the same radius ExecuteContextCommand uses for
                // distributed gathering.
                int nearby = CountNearbyResourceNodes(node, 10f);
                switch (node.Type)
                {
                    case ResourceType.Food:
                        SetContextCursor(
                            ContextCursorType.GatherFood,
                            "GATHER FOOD  •  " + nearby +
                            " NODE(S)  •  SMART DISTRIBUTE");
                        break;
                    case ResourceType.Wood:
                        SetContextCursor(
                            ContextCursorType.ChopWood,
                            "CHOP WOOD  •  " + nearby +
                            " TREE/NODE(S)  •  SMART DISTRIBUTE");
                        break;
                    case ResourceType.Gold:
                        SetContextCursor(
                            ContextCursorType.Mine,
                            "MINE GOLD  •  " + nearby +
                            " NODE(S)  •  SMART DISTRIBUTE");
                        break;
                    case ResourceType.Stone:
                        SetContextCursor(ContextCursorType.Mine,
                            "KHAI THÁC ĐÁ  •  " + nearby + " NODE(S)");
                        break;
                    case ResourceType.Iron:
                        SetContextCursor(ContextCursorType.Mine,
                            "KHAI THÁC SẮT  •  " + nearby + " NODE(S)");
                        break;
                    case ResourceType.Silver:
                        SetContextCursor(ContextCursorType.Mine,
                            "KHAI THÁC BẠC  •  " + nearby + " BÃI");
                        break;
                    case ResourceType.Herbs:
                        SetContextCursor(
                            ContextCursorType.GatherFood,
                            "THU DƯỢC LIỆU  •  " + nearby + " NODE(S)");
                        break;
                    default:
                        SetContextCursor(ContextCursorType.Move,
                            "GATHER RESOURCE");
                        break;
                }
                return;
            }

            // Open ground: with Shift held the label says the move will be queued.
            bool queue = UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                         UnityEngine.Input.GetKey(KeyCode.RightShift);
            SetContextCursor(ContextCursorType.Move,
                queue ? "QUEUE MOVE" : "MOVE");
        }

        /// <summary>
        /// Creates one texture per non-Default cursor type, 15 in all. They are destroyed in
        /// OnDestroy.
        /// </summary>
        private void BuildContextCursors()
        {
            contextCursors[ContextCursorType.Move] =
                CreateCursorTexture(ContextCursorType.Move);
            contextCursors[ContextCursorType.Attack] =
                CreateCursorTexture(ContextCursorType.Attack);
            contextCursors[ContextCursorType.GatherFood] =
                CreateCursorTexture(ContextCursorType.GatherFood);
            contextCursors[ContextCursorType.ChopWood] =
                CreateCursorTexture(ContextCursorType.ChopWood);
            contextCursors[ContextCursorType.Mine] =
                CreateCursorTexture(ContextCursorType.Mine);
            contextCursors[ContextCursorType.Farm] =
                CreateCursorTexture(ContextCursorType.Farm);
            contextCursors[ContextCursorType.Build] =
                CreateCursorTexture(ContextCursorType.Build);
            contextCursors[ContextCursorType.Repair] =
                CreateCursorTexture(ContextCursorType.Repair);
            contextCursors[ContextCursorType.DropOff] =
                CreateCursorTexture(ContextCursorType.DropOff);
            contextCursors[ContextCursorType.Garrison] =
                CreateCursorTexture(ContextCursorType.Garrison);
            contextCursors[ContextCursorType.Gate] =
                CreateCursorTexture(ContextCursorType.Gate);
            contextCursors[ContextCursorType.Rally] =
                CreateCursorTexture(ContextCursorType.Rally);
            contextCursors[ContextCursorType.Guard] =
                CreateCursorTexture(ContextCursorType.Guard);
            contextCursors[ContextCursorType.Patrol] =
                CreateCursorTexture(ContextCursorType.Patrol);
            contextCursors[ContextCursorType.Invalid] =
                CreateCursorTexture(ContextCursorType.Invalid);
        }

        /// <summary>
        /// The label updates on every call, but the cursor texture changes only when the type
        /// differs. Default, or a type with no texture, restores the system cursor.
        /// </summary>
        private void SetContextCursor(ContextCursorType type, string label)
        {
            contextActionLabel = label;
            if (activeContextCursor == type) return;
            activeContextCursor = type;
            if (type == ContextCursorType.Default ||
                !contextCursors.TryGetValue(type, out Texture2D cursor))
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                return;
            }
            Cursor.SetCursor(cursor, contextHotspot, CursorMode.Auto);
        }

        /// <summary>
        /// Draws a 32x32 cursor from scratch: a transparent canvas, an outlined arrow in the type's
        /// accent colour, and a small type-specific icon in the lower right. Texture rows count
        /// from the bottom, so larger y is drawn nearer the top of the cursor.
        /// </summary>
        private static Texture2D CreateCursorTexture(ContextCursorType type)
        {
            const int size = 32;
            // Point filtering and clamping keep the single-pixel strokes sharp and stop edge
            // pixels from wrapping.
            Texture2D texture = new Texture2D(size, size,
                TextureFormat.RGBA32, false)
            {
                name = "RTS Cursor " + type,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            Color clear = new Color(0f, 0f, 0f, 0f);
            Color outline = new Color(0.05f, 0.05f, 0.05f, 1f);
            // Each type has its own accent colour. Default and any unlisted type use white.
            Color accent = type == ContextCursorType.Attack
                ? new Color(1f, 0.20f, 0.12f, 1f)
                : type == ContextCursorType.GatherFood
                    ? new Color(0.35f, 1f, 0.32f, 1f)
                    : type == ContextCursorType.ChopWood
                        ? new Color(0.55f, 0.9f, 0.22f, 1f)
                        : type == ContextCursorType.Mine
                            ? new Color(1f, 0.78f, 0.16f, 1f)
                            : type == ContextCursorType.Farm
                                ? new Color(0.55f, 0.95f, 0.28f, 1f)
                                : type == ContextCursorType.Build
                                    ? new Color(0.25f, 0.78f, 1f, 1f)
                                    : type == ContextCursorType.Repair
                                        ? new Color(0.30f, 0.92f, 1f, 1f)
                                        : type == ContextCursorType.DropOff
                                            ? new Color(0.98f, 0.82f, 0.20f, 1f)
                                            : type == ContextCursorType.Garrison
                                                ? new Color(0.35f, 0.82f, 1f, 1f)
                                                : type == ContextCursorType.Gate
                                                    ? new Color(0.48f, 0.95f, 0.85f, 1f)
                                                    : type == ContextCursorType.Rally
                                                        ? new Color(1f, 0.88f, 0.25f, 1f)
                                                        : type == ContextCursorType.Guard
                                                            ? new Color(0.40f, 0.72f, 1f, 1f)
                                                            : type == ContextCursorType.Patrol
                                                                ? new Color(0.76f, 0.50f, 1f, 1f)
                                                                : type == ContextCursorType.Invalid
                                                                    ? new Color(1f, 0.12f, 0.12f, 1f)
                                                                    : Color.white;

            // Every pixel is set transparent first, so only the drawn strokes are opaque.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    texture.SetPixel(x, y, clear);

            // Base arrow pointer with dark outline for visibility over terrain/UI.
            DrawLine(2, 29, 2, 6, outline, 1); // left edge
            // The outline strokes use thickness 1, a 3x3 stamp. The accent strokes below use
            // thickness 0, a single pixel inside the outline.
            DrawLine(2, 29, 10, 21, outline, 1); // hypotenuse
            DrawLine(2, 6, 10, 14, outline, 1); // upper armature
            DrawLine(2, 28, 2, 7, accent, 0);
            DrawLine(3, 27, 9, 21, accent, 0);

            // Build and Repair share one icon and differ only by accent colour. Default would get
            // the arrow icon, but no Default texture is ever built.
            switch (type)
            {
                case ContextCursorType.Attack:
                    DrawLine(13, 24, 27, 10, outline, 2);
                    DrawLine(13, 24, 27, 10, accent, 1);
                    DrawLine(20, 9, 28, 9, accent, 1);
                    DrawLine(28, 9, 28, 17, accent, 1);
                    break;
                case ContextCursorType.GatherFood:
                    // Fills pixels whose squared distance from (21,17) is at most 28, a disc of
                    // radius about 5.3 clipped to a 12x12 box.
                    for (int y = 12; y <= 23; y++)
                        for (int x = 16; x <= 27; x++)
                            if ((x - 21) * (x - 21) + (y - 17) * (y - 17) <= 28)
                                SetPixel(x, y, accent);
                    DrawLine(21, 12, 24, 8, accent, 1);
                    break;
                case ContextCursorType.ChopWood:
                    DrawLine(15, 25, 25, 11, outline, 2);
                    DrawLine(15, 25, 25, 11, accent, 1);
                    DrawLine(21, 9, 29, 14, accent, 2);
                    break;
                case ContextCursorType.Mine:
                    DrawLine(14, 24, 24, 10, outline, 2);
                    DrawLine(14, 24, 24, 10, accent, 1);
                    DrawLine(18, 9, 29, 9, accent, 1);
                    DrawLine(18, 9, 14, 13, accent, 1);
                    break;
                case ContextCursorType.Farm:
                    DrawLine(16, 25, 16, 13, accent, 1);
                    DrawLine(16, 19, 27, 19, accent, 1);
                    DrawLine(27, 25, 27, 13, accent, 1);
                    DrawLine(16, 25, 27, 25, accent, 1);
                    DrawLine(19, 13, 19, 9, accent, 1);
                    DrawLine(24, 13, 24, 8, accent, 1);
                    break;
                case ContextCursorType.Build:
                case ContextCursorType.Repair:
                    DrawLine(14, 25, 26, 11, outline, 2);
                    DrawLine(14, 25, 26, 11, accent, 1);
                    DrawLine(20, 9, 29, 15, accent, 2);
                    break;
                case ContextCursorType.DropOff:
                    DrawLine(16, 16, 27, 16, accent, 1);
                    DrawLine(16, 16, 16, 25, accent, 1);
                    DrawLine(27, 16, 27, 25, accent, 1);
                    DrawLine(16, 25, 27, 25, accent, 1);
                    DrawLine(21, 9, 21, 17, accent, 1);
                    DrawLine(18, 14, 21, 17, accent, 1);
                    DrawLine(24, 14, 21, 17, accent, 1);
                    break;
                case ContextCursorType.Garrison:
                    DrawLine(16, 25, 16, 12, accent, 1);
                    DrawLine(28, 25, 28, 12, accent, 1);
                    DrawLine(16, 12, 28, 12, accent, 1);
                    DrawLine(19, 25, 19, 17, accent, 1);
                    DrawLine(25, 25, 25, 17, accent, 1);
                    DrawLine(22, 9, 22, 18, accent, 1);
                    DrawLine(19, 15, 22, 18, accent, 1);
                    DrawLine(25, 15, 22, 18, accent, 1);
                    break;
                case ContextCursorType.Gate:
                    DrawLine(16, 25, 16, 11, accent, 1);
                    DrawLine(28, 25, 28, 11, accent, 1);
                    DrawLine(16, 11, 28, 11, accent, 1);
                    DrawLine(22, 25, 22, 15, accent, 1);
                    DrawLine(19, 18, 22, 15, accent, 1);
                    DrawLine(25, 18, 22, 15, accent, 1);
                    break;
                case ContextCursorType.Rally:
                    DrawLine(16, 26, 16, 9, accent, 1);
                    DrawLine(16, 10, 28, 13, accent, 1);
                    DrawLine(28, 13, 16, 18, accent, 1);
                    DrawLine(16, 18, 16, 10, accent, 1);
                    break;
                case ContextCursorType.Guard:
                    DrawLine(17, 24, 17, 11, accent, 1);
                    DrawLine(17, 11, 26, 13, accent, 1);
                    DrawLine(26, 13, 24, 22, accent, 1);
                    DrawLine(24, 22, 17, 24, accent, 1);
                    break;
                case ContextCursorType.Patrol:
                    DrawLine(16, 22, 26, 12, accent, 1);
                    DrawLine(26, 12, 29, 18, accent, 1);
                    DrawLine(26, 12, 20, 9, accent, 1);
                    break;
                case ContextCursorType.Invalid:
                    DrawLine(15, 13, 28, 26, accent, 2);
                    DrawLine(28, 13, 15, 26, accent, 2);
                    break;
                default:
                    DrawLine(14, 20, 27, 20, accent, 1);
                    DrawLine(27, 20, 23, 16, accent, 1);
                    DrawLine(27, 20, 23, 24, accent, 1);
                    break;
            }

            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            texture.Apply(false, false);
            return texture;

            // Pixels outside the 32x32 canvas are skipped, so thick strokes near the edge never
            // write out of range.
            void SetPixel(int x, int y, Color color)
            {
                if (x < 0 || x >= size || y < 0 || y >= size) return;
                texture.SetPixel(x, y, color);
            }

            // Integer Bresenham line that stamps a (2t+1) by (2t+1) square at each step. From
            // (2,29) to (10,21), dx is 8 and dy is -8, so every step moves one pixel in x and one
            // down in y, and the line ends exactly at the endpoint.
            void DrawLine(int x0, int y0, int x1, int y1, Color color,
                          int thickness = 1)
            {
                int dx = Mathf.Abs(x1 - x0);
                int sx = x0 < x1 ? 1 : -1;
                int dy = -Mathf.Abs(y1 - y0);
                int sy = y0 < y1 ? 1 : -1;
                int err = dx + dy;
                while (true)
                {
                    // With thickness 1 each step paints 9 pixels; with thickness 0, one.
                    for (int ox = -thickness; ox <= thickness; ox++)
                        for (int oy = -thickness; oy <= thickness; oy++)
                            SetPixel(x0 + ox, y0 + oy, color);
                    if (x0 == x1 && y0 == y1) break;
                    // Doubling err lets both axis tests use integers only. Both can fire in one
                    // step, which produces the diagonal moves.
                    int e2 = 2 * err;
                    if (e2 >= dy) { err += dy; x0 += sx; }
                    if (e2 <= dx) { err += dx; y0 += sy; }
                }
            }
        }

        /// <summary>
        /// Restores the system cursor and destroys every texture this component created.
        /// </summary>
        private void OnDestroy()
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            foreach (Texture2D texture in contextCursors.Values)
                if (texture != null) Destroy(texture);
            if (whiteTexture != null) Destroy(whiteTexture);
        }

        /// <summary>
        /// Shows where a qualifying right drag would place units: cyan dots at the slots and a
        /// yellow arrow 5 units along the facing. It uses the same thresholds and width formula as
        /// the release handler.
        /// </summary>
        private void DrawRightDragFormationPreview()
        {
            // Draws nothing unless a formation drag is in progress with units selected.
            if (!rightDragActive || !rightDragFormationCandidate ||
                SelectedCount <= 0) return;

            float screenDistance = Vector2.Distance(
                rightDragStartScreen,
                UnityEngine.Input.mousePosition);
            Vector3 planarDrag = Vector3.ProjectOnPlane(
                rightDragCurrentWorld - rightDragStartWorld,
                Vector3.up);
            float worldWidth = planarDrag.magnitude;
            if (screenDistance < RightDragPixelThreshold ||
                worldWidth < RightDragWorldThreshold) return;

            Vector3 facing = planarDrag.normalized;
            float width = Mathf.Clamp(worldWidth * 1.65f, 3f, 28f);
            // Spacing grows with group size: 20 or more units use 1.9, 10 to 19 use 1.7, and fewer
            // use 1.5.
            float preferredSpacing = SelectedCount >= 20 ? 1.9f :
                                     SelectedCount >= 10 ? 1.7f : 1.5f;
            IReadOnlyList<Vector3> positions = FormationPlanner
                .CreateDirectedFormation(
                    rightDragStartWorld, SelectedCount,
                    preferredSpacing, facing,
                    commandService.Formation, width);

            GUI.color = new Color(0.15f, 0.9f, 1f, 0.78f);
            foreach (Vector3 position in positions)
            {
                Vector3 projected = worldCamera
                    .WorldToScreenPoint(position);
                // Slots behind the camera would project to wrong screen positions, so they are
                // skipped.
                if (projected.z <= 0f) continue;
                // GUI space has its origin at the top-left, so the screen y is flipped, and 4 is
                // subtracted to centre the 8-pixel dot.
                GUI.DrawTexture(
                    new Rect(projected.x - 4f,
                        Screen.height - projected.y - 4f, 8f, 8f),
                    whiteTexture);
            }

            Vector3 anchorStart = worldCamera
                .WorldToScreenPoint(rightDragStartWorld);
            Vector3 anchorEnd = worldCamera
                .WorldToScreenPoint(rightDragStartWorld + facing * 5f);
            if (anchorStart.z > 0f && anchorEnd.z > 0f)
            {
                Vector2 guiStart = new Vector2(
                    anchorStart.x,
                    Screen.height - anchorStart.y);
                Vector2 guiEnd = new Vector2(
                    anchorEnd.x,
                    Screen.height - anchorEnd.y);
                DrawGuiLine(guiStart, guiEnd, 3f,
                    new Color(1f, 0.82f, 0.18f, 0.95f));
                // The arrowhead's two barbs go 10 px back from the tip and 6 px to each side.
                Vector2 forward = (guiEnd - guiStart).normalized;
                Vector2 side = new Vector2(-forward.y, forward.x);
                DrawGuiLine(guiEnd,
                    guiEnd - forward * 10f + side * 6f, 3f,
                    new Color(1f, 0.82f, 0.18f, 0.95f));
                DrawGuiLine(guiEnd,
                    guiEnd - forward * 10f - side * 6f, 3f,
                    new Color(1f, 0.82f, 0.18f, 0.95f));
            }
            // GUI.color is reset so later OnGUI drawing is not tinted cyan.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a thick line by rotating the GUI matrix around the start point and drawing a
        /// horizontal strip of the given length. The matrix and colour are restored afterwards.
        /// </summary>
        private void DrawGuiLine(
            Vector2 start, Vector2 end, float thickness, Color color)
        {
            Vector2 direction = end - start;
            float length = direction.magnitude;
            // Lines of 0.1 px or less are skipped, because they have no usable direction.
            if (length <= 0.1f) return;
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(
                Mathf.Atan2(direction.y, direction.x) *
                Mathf.Rad2Deg, start);
            GUI.DrawTexture(
                new Rect(start.x, start.y - thickness * .5f,
                    length, thickness),
                whiteTexture);
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws in this order: formation preview, enlarged attack cursor, action label, then drag
        /// box.
        /// </summary>
        private void OnGUI()
        {
            DrawRightDragFormationPreview();

            // The attack cursor is drawn again as a 42 px overlay around the pointer, unless the
            // pointer is over the HUD or minimap.
            if (activeContextCursor == ContextCursorType.Attack &&
                contextCursors.TryGetValue(ContextCursorType.Attack,
                    out Texture2D attackCursor) &&
                !RtsHud.IsScreenPointInside(UnityEngine.Input.mousePosition) &&
                !RtsMinimap.IsScreenPointInside(UnityEngine.Input.mousePosition))
            {
                Vector2 guiPos = UnityEngine.Input.mousePosition;
                guiPos.y = Screen.height - guiPos.y;
                GUI.color = new Color(1f, 1f, 1f, 0.98f);
                GUI.DrawTexture(
                    new Rect(guiPos.x - 19f, guiPos.y - 19f, 42f, 42f),
                    attackCursor, ScaleMode.ScaleToFit, true);
                GUI.color = Color.white;
            }

            if (!string.IsNullOrEmpty(contextActionLabel) &&
                !RtsHud.IsScreenPointInside(UnityEngine.Input.mousePosition) &&
                !RtsMinimap.IsScreenPointInside(UnityEngine.Input.mousePosition))
            {
                Vector2 guiPos = UnityEngine.Input.mousePosition;
                guiPos.y = Screen.height - guiPos.y;
                // The label width estimates 8.2 px per character plus 24, clamped to 120 to 310.
                // For example, 20 characters give 188 px.
                float width = Mathf.Clamp(
                    contextActionLabel.Length * 8.2f + 24f, 120f, 310f);
                Rect labelRect = new Rect(
                    guiPos.x + 18f, guiPos.y + 18f, width, 28f);
                // A label that would run past the right edge is moved left so it stays 4 px inside
                // the screen.
                if (labelRect.xMax > Screen.width - 4f)
                    labelRect.x = Screen.width - labelRect.width - 4f;
                // A label that would run past the bottom edge is drawn above the pointer instead.
                if (labelRect.yMax > Screen.height - 4f)
                    labelRect.y = guiPos.y - 42f;
                GUI.color = new Color(0.02f, 0.025f, 0.03f, 0.92f);
                GUI.DrawTexture(labelRect, whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(labelRect.x + 8f, labelRect.y + 4f,
                    labelRect.width - 16f, 20f), contextActionLabel);
            }

            // The box appears after 8 px of drag, while selection treats anything under 12 px as a
            // click. A drag of 8 to 12 px therefore shows a box but resolves as a click.
            if (!dragging || Vector2.Distance(dragStart, dragCurrent) < 8f)
                return;

            // Converted to GUI space here, while selection uses the unflipped screen rectangle.
            Rect rect = GetGuiRect(dragStart, dragCurrent);
            GUI.color = new Color(0.2f, 0.75f, 1f, 0.22f);
            GUI.DrawTexture(rect, whiteTexture);
            GUI.color = new Color(0.2f, 0.75f, 1f, 0.9f);
            DrawBorder(rect, 2f);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Normalises two corners into a rectangle in bottom-left-origin screen space, the space
        /// WorldToScreenPoint results use.
        /// </summary>
        private static Rect GetScreenRect(Vector2 start, Vector2 end)
        {
            return Rect.MinMaxRect(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y),
                Mathf.Max(start.x, end.x), Mathf.Max(start.y, end.y));
        }

        /// <summary>
        /// Same as GetScreenRect but with y flipped into top-left-origin GUI space for drawing.
        /// </summary>
        private static Rect GetGuiRect(Vector2 start, Vector2 end)
        {
            start.y = Screen.height - start.y;
            end.y = Screen.height - end.y;
            return Rect.MinMaxRect(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y),
                Mathf.Max(start.x, end.x), Mathf.Max(start.y, end.y));
        }

        /// <summary>
        /// Draws four strips inside the rectangle's edges with Unity's built-in white texture,
        /// tinted by the current GUI.color.
        /// </summary>
        private static void DrawBorder(Rect rect, float thickness)
        {
            GUI.DrawTexture(new Rect(rect.xMin, rect.yMin, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMin, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMin, rect.yMin, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.yMin, thickness, rect.height), Texture2D.whiteTexture);
        }

        /// <summary>
        /// Stored contents of one control group. Dead or destroyed units stay in the list and are
        /// filtered whenever the entry is read.
        /// </summary>
        private sealed class ControlGroupEntry
        {
            public RtsBuilding Building;
            public readonly List<RtsUnit> Units = new List<RtsUnit>();

            /// <summary>
            /// True while at least one live unit remains or the building is live and still on the
            /// player team.
            /// </summary>
            public bool HasSelection =>
                Units.Any(unit => unit != null && unit.IsAlive) ||
                (Building != null && Building.IsAlive &&
                 Building.Team == RtsTeam.Player);

            /// <summary>
            /// Counts live units only, so a group stored with 12 units, 3 of them since killed,
            /// reports 9.
            /// </summary>
            public int UnitCount =>
                Units.Count(unit => unit != null && unit.IsAlive);
        }

        /// <summary>
        /// Pending left-click modes; None means left clicks select.
        /// </summary>
        private enum CommandCursorMode
        {
            None = 0,
            AttackMove = 1,
            Repair = 2,
            Patrol = 3,
            Guard = 4
        }

        /// <summary>
        /// Default has no texture in contextCursors and always maps to the system cursor.
        /// </summary>
        private enum ContextCursorType
        {
            Default = 0,
            Move = 1,
            Attack = 2,
            GatherFood = 3,
            ChopWood = 4,
            Mine = 5,
            Farm = 6,
            Build = 7,
            Repair = 8,
            DropOff = 9,
            Garrison = 10,
            Gate = 11,
            Rally = 12,
            Guard = 13,
            Patrol = 14,
            Invalid = 15
        }
    }
}
