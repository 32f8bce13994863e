/*
 * Turns the player's mouse and keyboard input into construction and production commands: single
 * buildings placed from a rotatable preview, Wall and Gate lines dragged out as segments,
 * automatic House, camp and tower placement, unit training queues, Market trades, rally points,
 * upgrades, sales and special building actions. Initialize must run first to supply the camera,
 * economy, selection controller and bootstrap. Update then polls input each frame and sends it
 * either to the rally-point flow or to the placement flow. The placement state (pendingType, the
 * preview objects and the line preview lists) is shared between Update, the preview builders and
 * the commit methods. CancelPlacement is the single reset that destroys the previews and releases
 * the selection controller's input suppression. A spot is judged once to colour the preview and
 * again at commit, so a spot that becomes blocked after hovering is rejected before any resources
 * are spent.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// Only one instance is reachable through Instance at a time: Initialize assigns it, and
    /// OnDestroy clears it only if it still points at this object, so destroying an older
    /// controller never clears a newer one.
    /// </summary>
    public sealed class BuildingPlacementController : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize. worldCamera feeds every screen-to-world raycast here, so
        /// placement, rally and hover commands need Initialize to have run first.
        /// </summary>
        private Camera worldCamera;
        /// <summary>
        /// The source for spending and affordability for buildings, trades and training checks;
        /// several getters treat a null economy as not ready rather than throwing.
        /// </summary>
        private PlayerEconomy economy;
        /// <summary>
        /// Supplies the chosen workers and receives InputSuppressed = true while placement runs, so
        /// its own click and drag handling stays idle; CancelPlacement and OnDestroy set the flag
        /// back to false.
        /// </summary>
        private RtsSelectionController selection;
        /// <summary>
        /// Passed into each new RtsBuilding's Initialize, and used to show the build marker after
        /// placement and the move marker after a rally point is set.
        /// </summary>
        private RtsBootstrap bootstrap;
        /// <summary>
        /// A non-null value means placement mode is active and names the type being placed. Only
        /// CancelPlacement sets it back to null, and BeginPlacement always passes through
        /// CancelPlacement before setting it.
        /// </summary>
        private RtsBuildingType? pendingType;
        /// <summary>
        /// Collider-less cube that follows the cursor and shows validity by its colour.
        /// PlaceBuilding takes its position and rotation from this cube's transform when it
        /// commits.
        /// </summary>
        private GameObject preview;
        /// <summary>
        /// A thin slab sized to the logical occupancy rather than to the model; previewRange is
        /// created only while placing a WatchTower.
        /// </summary>
        private GameObject previewFootprint;
        private GameObject previewRange;
        /// <summary>
        /// Created on the first valid ground hover during rally placement; after that it is only
        /// hidden and shown, never recreated.
        /// </summary>
        private GameObject rallyPreview;
        /// <summary>
        /// Recomputed every frame by UpdatePreview and forced to false while the cursor is over the
        /// HUD. Update calls PlaceBuilding on a left click only while it is true.
        /// </summary>
        private bool placementValid;
        private string status = "Ready";
        /// <summary>
        /// Gold paid for 100 Food and for 100 Wood at the Market. Each trade lowers its rate by 5,
        /// down to floors of 30 and 35; RecoverMarketRates raises both back toward 50 and 60.
        /// </summary>
        private int marketFoodGold = 50;
        private int marketWoodGold = 60;
        /// <summary>
        /// The Time.time at which both rates next recover by one step. A value of 0 means no
        /// recovery is scheduled, which is the state once both rates are back at their maxima.
        /// </summary>
        private float nextMarketRecovery;
        /// <summary>
        /// Yaw in degrees for single-building placement. The bracket keys change it in steps of 90,
        /// and it is kept when Shift repeats a placement.
        /// </summary>
        private float placementRotation;
        /// <summary>
        /// Stage of the rally flow: 0 is idle, 1 waits for the player to click a production
        /// building, and 2 waits for a ground click for rallySource.
        /// </summary>
        private int rallyPlacementStage;
        private RtsBuilding rallySource;
        /// <summary>
        /// Two-click sell confirmation: the building armed by the first HUD sell click, and the
        /// unscaled time until which a second click on that same building completes the sale.
        /// </summary>
        private RtsBuilding pendingSellBuilding;
        private float pendingSellUntil;
        /// <summary>
        /// Drag state for Wall and Gate lines. The start and end are raw raycast hits;
        /// RebuildLinearPreview derives the segment axis from them and stores the resulting yaw in
        /// linearPreviewRotation, which CommitLinearPlacement reuses.
        /// </summary>
        private bool linearDragActive;
        private Vector3 linearStartWorld;
        private Vector3 linearEndWorld;
        private float linearPreviewRotation;
        /// <summary>
        /// Totals for the current line preview. RebuildLinearPreview recomputes them and
        /// ClearLinearPreview zeroes them; the public Linear getters pass them to the HUD.
        /// </summary>
        private int linearValidCount;
        private int linearInvalidCount;
        private int linearFoodCost;
        private int linearWoodCost;
        private int linearGoldCost;
        private int linearGateReplacementCount;
        /// <summary>
        /// Three parallel lists indexed by segment: the marker object, its world position, and
        /// whether the segment was valid when previewed. CommitLinearPlacement walks positions and
        /// validity together, so all three must stay the same length.
        /// </summary>
        private readonly List<GameObject> linearPreviewSegments = new List<GameObject>();
        private readonly List<Vector3> linearPreviewPositions = new List<Vector3>();
        private readonly List<bool> linearPreviewValidity = new List<bool>();
        // Logical occupancy is kept separate from the physical model size.  Model scales can expand for visual quality without forcing collision changes.
        public const int LogicalOccupancyCellsPerAxisV97 = 2;

        /// <summary>
        /// Assigned in Initialize rather than Awake, so it stays null until the bootstrap hands
        /// this controller its dependencies.
        /// </summary>
        public static BuildingPlacementController Instance { get; private set; }
        public string Status { get { return status; } }
        public bool IsPlacing { get { return pendingType.HasValue; } }
        /// <summary>
        /// Wall and Gate are placed by dragging out a line of segments; every other type uses the
        /// single-click preview.
        /// </summary>
        public bool IsLinearPlacement { get { return pendingType.HasValue && (pendingType.Value == RtsBuildingType.Wall || pendingType.Value == RtsBuildingType.Gate); } }
        public int LinearValidSegments { get { return linearValidCount; } }
        public int LinearInvalidSegments { get { return linearInvalidCount; } }
        /// <summary>
        /// Built from the totals of valid segments only. With a unit cost of 0F/40W/0G and three
        /// green segments it reads "0F / 120W / 0G".
        /// </summary>
        public string LinearCostLabel { get { return linearFoodCost + "F / " + linearWoodCost + "W / " + linearGoldCost + "G"; } }
        public int LinearGateReplacements { get { return linearGateReplacementCount; } }
        /// <summary>
        /// True during both stages of the rally flow. Update handles this flow before placement and
        /// skips placement while it runs.
        /// </summary>
        public bool IsSettingRallyPoint { get { return rallyPlacementStage > 0; } }
        // V107 Input Ownership 2.0: in-flight building placement owns drag/click
        // interactions until its own placement/cancel flow runs.
        public static bool IsCapturingSelectionInput { get { return Instance != null && (Instance.IsPlacing || Instance.IsSettingRallyPoint); } }

        /// <summary>
        /// Scans every RtsBuilding in the scene on each read; only completed, living player
        /// buildings of a production type count.
        /// </summary>
        public bool HasProductionBuilding { get { return FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction && IsProductionBuilding(building.Type); }); } }
        public string MarketRates { get { return "Food 100->" + marketFoodGold + "G / Wood 100->" + marketWoodGold + "G"; } }
        /// <summary>
        /// Both need a completed, living player Market and at least 100 of the traded resource,
        /// which matches the 100-unit lots that TradeFoodForGold and TradeWoodForGold spend.
        /// </summary>
        public bool CanTradeFood { get { return HasMarket() && economy != null && economy.Food >= 100; } }
        public bool CanTradeWood { get { return HasMarket() && economy != null && economy.Wood >= 100; } }
        /// <summary>
        /// Reads TotalTrainingQueue, so it is true whenever any counted production building has an
        /// entry queued.
        /// </summary>
        public bool CanCancelTraining { get { return TotalTrainingQueue > 0; } }
        public string FoodTradeLabel { get { return "100F → " + marketFoodGold + "G"; } }
        public string WoodTradeLabel { get { return "100W → " + marketWoodGold + "G"; } }
        /// <summary>
        /// Both read the first completed, living player TownCenter found. Cooperatives, which also
        /// train workers through GetProducer, do not show up here, and with no TownCenter the
        /// values are 0.
        /// </summary>
        public int WorkerTrainingQueue { get { RtsBuilding townCenter = GetPlayerTownCenter(); return townCenter != null ? townCenter.TrainingQueue : 0; } }
        public float WorkerTrainingProgress { get { RtsBuilding townCenter = GetPlayerTownCenter(); return townCenter != null ? townCenter.TrainingProgress : 0f; } }
        public bool CanQueueWorker { get { return CanQueueUnit(RtsUnitRole.Worker); } }
        /// <summary>
        /// Returns the first failing reason in this order: no TownCenter, no economy, full
        /// population, then Food below 50. With 30 Food the text asks for 20 more. The 50 here is a
        /// literal, separate from the cost that RtsUnitEconomyRules reports.
        /// </summary>
        public string WorkerPurchaseHint { get { return GetPlayerTownCenter() == null ? "Nhà Chính đã bị phá hủy" : economy == null ? "Kinh tế chưa sẵn sàng" : economy.Population >= economy.PopulationCapacity ? "Dân số đã đầy - hãy xây Nhà Dân" : economy.Food < 50 ? "Cần thêm " + (50 - economy.Food) + " Lương Thực" : "Sẵn sàng huấn luyện"; } }
        /// <summary>
        /// Unique faction roles also need the current faction to own the role and the
        /// FactionMastery technology. After that, the role needs a completed producer with fewer
        /// than 8 queued, an economy able to pay the cost, a free population slot and its age
        /// unlocked. A missing AgeProgressionController counts as unlocked.
        /// </summary>
        public bool CanQueueUnit(RtsUnitRole role)
        {
            if (FactionUniqueContent.IsUniqueRole(role)) { if (!FactionUniqueContent.IsRoleForCurrentFaction(role) || TechnologyController.Instance == null || !TechnologyController.Instance.FactionMastery) return false; }
            int f, w, g; GetRecruitmentCost(role, out f, out w, out g); int requiredAge = GetRequiredAge(role); RtsBuilding producer = GetProducer(role); return producer != null && producer.TrainingQueue < 8 && economy != null && economy.CanAfford(f,w,g) && economy.Population < economy.PopulationCapacity && (AgeProgressionController.Instance == null || AgeProgressionController.Instance.IsUnlocked(requiredAge));
        }
        /// <summary>
        /// Checks the same conditions as CanQueueUnit but reports only the first one that fails, in
        /// this order: faction, age, producer, queue size, economy, population, cost. Age comes
        /// before the producer, so a locked role names its age even when no producer exists.
        /// </summary>
        public string GetRecruitmentHint(RtsUnitRole role)
        {
            if (FactionUniqueContent.IsUniqueRole(role)) {
                if (!FactionUniqueContent.IsRoleForCurrentFaction(role)) return "Không thuộc phe hiện tại";
                if (TechnologyController.Instance == null || !TechnologyController.Instance.FactionMastery) return "Cần nghiên cứu công nghệ phe";
            }
            int requiredAge = GetRequiredAge(role);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) return "Mở ở Thời đại " + ToRoman(requiredAge);
            RtsBuildingType producerType = GetProducerType(role); RtsBuilding producer = GetProducer(role);
            if (producer == null) return "Cần xây " + GetProducerName(producerType);
            if (producer.TrainingQueue >= 8) return "Hàng chờ đã đầy (8/8)";
            if (economy == null) return "Kinh tế chưa sẵn sàng";
            if (economy.Population >= economy.PopulationCapacity) return "Dân số đầy - xây Nhà Dân";
            int food, wood, gold; GetRecruitmentCost(role, out food, out wood, out gold); if (!economy.CanAfford(food, wood, gold)) return "Không đủ tài nguyên"; return "Bấm để thêm vào hàng chờ";
        }
        /// <summary>
        /// Zero parts are left out and the rest are joined by two spaces. A cost of 50 Food, 0 Wood
        /// and 20 Gold gives "50F  20G", and a free role gives an empty string.
        /// </summary>
        public string GetRecruitmentCostLabel(RtsUnitRole role) { int f, w, g; GetRecruitmentCost(role, out f, out w, out g); string label = f > 0 ? f + "F" : ""; if (w > 0) label += (label.Length > 0 ? "  " : "") + w + "W"; if (g > 0) label += (label.Length > 0 ? "  " : "") + g + "G"; return label; }
        public int GetProducerQueue(RtsUnitRole role) { RtsBuilding producer = GetProducer(role); return producer != null ? producer.TrainingQueue : 0; }
        public float GetProducerProgress(RtsUnitRole role) { RtsBuilding producer = GetProducer(role); return producer != null ? producer.TrainingProgress : 0f; }
        /// <summary>
        /// GetRoleQueue counts only the entries of this role in the chosen producer.
        /// GetRoleTrainingProgress reports progress only when that role is the one currently
        /// training there, and 0 otherwise.
        /// </summary>
        public int GetRoleQueue(RtsUnitRole role) { RtsBuilding producer = GetProducer(role); return producer != null ? producer.CountQueued(role) : 0; }
        public float GetRoleTrainingProgress(RtsUnitRole role) { RtsBuilding producer = GetProducer(role); return producer != null && producer.TrainingQueue > 0 && producer.CurrentTrainingRole == role ? producer.TrainingProgress : 0f; }
        /// <summary>
        /// Divides the base time by the age training-speed multiplier and rounds up. A 25 s base
        /// with a 1.5 multiplier gives 16.67, shown as "17s"; without an age controller the
        /// multiplier is 1.
        /// </summary>
        public string GetTrainingTimeLabel(RtsUnitRole role) { float multiplier = AgeProgressionController.Instance != null ? AgeProgressionController.Instance.TrainingSpeedMultiplier : 1f; return Mathf.CeilToInt(RtsBuilding.GetTrainingTime(role)/multiplier) + "s"; }
        /// <summary>
        /// Ignored during placement. The amount is clamped to 1 through 5, and every unit goes to
        /// the one producer chosen at the start. Queuing stops at the first refusal: asking for 10
        /// makes five attempts, and if the third fails the status reports x2.
        /// </summary>
        public void QueueUnitFromHud(RtsUnitRole role, int requestedAmount = 1)
        {
            if (IsPlacing) return;
            int requiredAge = GetRequiredAge(role);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) { status = GetRecruitmentHint(role); return; }
            RtsBuilding producer = GetProducer(role); if (producer == null) { status = GetRecruitmentHint(role); return; }
            int queued = 0; int amount = Mathf.Clamp(requestedAmount, 1, 5);
            for (int i = 0; i < amount; i++) { if (!producer.TryQueueUnit(role)) break; queued++; }
            status = queued > 0 ? "Đã thêm x" + queued + " " + role + " vào hàng chờ" : "Không thể tuyển " + role + ": " + GetRecruitmentHint(role);
        }
        /// <summary>
        /// Among completed, living player buildings of the role's producer type (Workers also
        /// accept a Cooperative), picks the one with the shortest queue, breaking ties by the
        /// lowest current progress. Returns null when none qualifies.
        /// </summary>
        private RtsBuilding GetProducer(RtsUnitRole role) { RtsBuildingType type = GetProducerType(role); return FindObjectsByType<RtsBuilding>().Where(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && (building.Type == type || (role == RtsUnitRole.Worker && building.Type == RtsBuildingType.Cooperative)) && building.IsAlive && !building.IsUnderConstruction; }).OrderBy(delegate(RtsBuilding building) { return building.TrainingQueue; }).ThenBy(delegate(RtsBuilding building) { return building.TrainingProgress; }).FirstOrDefault(); }
        /// <summary>
        /// Standard roles are mapped first, then unique faction roles defer to
        /// FactionUniqueContent, and every remaining role trains at the Barracks.
        /// </summary>
        private static RtsBuildingType GetProducerType(RtsUnitRole role) { if (role == RtsUnitRole.Worker) return RtsBuildingType.TownCenter; if (role == RtsUnitRole.Cavalry || role == RtsUnitRole.Scout) return RtsBuildingType.Stable; if (role == RtsUnitRole.Healer) return RtsBuildingType.Temple; if (role == RtsUnitRole.Siege) return RtsBuildingType.SiegeWorkshop; if (FactionUniqueContent.IsUniqueRole(role)) return FactionUniqueContent.GetProducerType(role); return RtsBuildingType.Barracks; }
        private static string GetProducerName(RtsBuildingType type) { switch (type) { case RtsBuildingType.TownCenter: return "Nhà Chính"; case RtsBuildingType.Cooperative: return "Hợp Tác Xã"; case RtsBuildingType.Barracks: return "Trại Lính"; case RtsBuildingType.Stable: return "Chuồng Ngựa"; case RtsBuildingType.Temple: return "Đền"; case RtsBuildingType.SiegeWorkshop: return "Xưởng Công Thành"; default: return type.ToString(); } }
        private static int GetRequiredAge(RtsUnitRole role) { return RtsUnitEconomyRules.GetRequiredAge(role); }
        /// <summary>
        /// Only ages 2 and 3 have their own numerals; any other value, including 4, prints "I".
        /// This is why GetConstructionHint handles age 4 itself.
        /// </summary>
        private static string ToRoman(int value) { switch (value) { case 2: return "II"; case 3: return "III"; default: return "I"; } }
        private static void GetRecruitmentCost(RtsUnitRole role, out int food, out int wood, out int gold) { RtsUnitEconomyRules.GetCost(role, out food, out wood, out gold); }
        /// <summary>
        /// Requires a selected worker and an economy before anything else. Wonder and Cooperative
        /// are limited to one living player building each, and ones still under construction count.
        /// The AgriculturalExtensionCenter also needs a completed Cooperative. The last check is
        /// whether the building cost can be paid.
        /// </summary>
        public bool CanBeginBuilding(RtsBuildingType type)
        {
            if (selection == null || !selection.HasWorker || economy == null) return false;
            int requiredAge = GetBuildingRequiredAge(type);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) return false;
            if (type == RtsBuildingType.Wonder && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Wonder && building.IsAlive; })) return false;
            if (type == RtsBuildingType.Cooperative && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Cooperative && building.IsAlive; })) return false;
            if (type == RtsBuildingType.AgriculturalExtensionCenter && !HasOperationalCooperativeV108()) return false;
            int food, wood, gold; GetCost(type, out food, out wood, out gold); return economy.CanAfford(food, wood, gold);
        }
        /// <summary>
        /// Reports the first failing condition, but in a different order from CanBeginBuilding.
        /// Age, the Wonder and Cooperative limits and the Cooperative prerequisite come before
        /// worker selection, economy and cost, so a locked building that is also unaffordable names
        /// its age.
        /// </summary>
        public string GetConstructionHint(RtsBuildingType type)
        {
            int requiredAge = GetBuildingRequiredAge(type);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) return "Mở ở Thời đại " + (requiredAge == 4 ? "IV" : ToRoman(requiredAge));
            if (type == RtsBuildingType.Wonder && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Wonder && building.IsAlive; })) return "Chỉ được xây một Kỳ Quan";
            if (type == RtsBuildingType.Cooperative && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Cooperative && building.IsAlive; })) return "Mỗi người chơi chỉ được có 1 Hợp Tác Xã; có thể xây lại sau khi nhà cũ bị phá";
            if (type == RtsBuildingType.AgriculturalExtensionCenter && !HasOperationalCooperativeV108()) return "Cần xây hoàn tất Hợp Tác Xã trước";
            if (selection == null || !selection.HasWorker) return "Hãy chọn ít nhất một Nông Dân"; if (economy == null) return "Kinh tế chưa sẵn sàng"; int food, wood, gold; GetCost(type, out food, out wood, out gold); if (!economy.CanAfford(food, wood, gold)) return "Không đủ tài nguyên"; return "Bấm để chọn vị trí xây dựng";
        }
        public string GetConstructionCostLabel(RtsBuildingType type) { int food, wood, gold; GetCost(type, out food, out wood, out gold); string label = food > 0 ? food + "F" : ""; if (wood > 0) label += (label.Length > 0 ? "  " : "") + wood + "W"; if (gold > 0) label += (label.Length > 0 ? "  " : "") + gold + "G"; return label; }
        public Color GetConstructionColor(RtsBuildingType type) { return GetColor(type); }
        /// <summary>
        /// Drops any placement in progress without changing the status, then starts the new one.
        /// BeginPlacement still runs its own age, uniqueness and worker checks and may refuse.
        /// </summary>
        public void BeginPlacementFromHud(RtsBuildingType type) { if (IsPlacing) CancelPlacement(null); BeginPlacement(type); }
        /// <summary>
        /// The uniqueness checks count a Cooperative that is still being built, but this one
        /// requires a Cooperative whose construction has finished.
        /// </summary>
        private static bool HasOperationalCooperativeV108(){return FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building){return building.Team==RtsTeam.Player && building.Type==RtsBuildingType.Cooperative && building.IsAlive && !building.IsUnderConstruction;});}
        /// <summary>
        /// A positive requiredAge in the data record wins. Otherwise RecruitmentHall, Gate and
        /// HouseholdOffice need age 2; SiegeWorkshop, Armory and AgriculturalExtensionCenter need
        /// age 3; Wonder needs age 4; everything else needs age 1.
        /// </summary>
        private static int GetBuildingRequiredAge(RtsBuildingType type) { BuildingTypeDataRecord data = ThreeKingdomsGameData.GetBuildingType(type); if (data != null && data.requiredAge > 0) return data.requiredAge; if (type == RtsBuildingType.RecruitmentHall || type == RtsBuildingType.Gate || type == RtsBuildingType.HouseholdOffice) return 2; if (type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Armory || type == RtsBuildingType.AgriculturalExtensionCenter) return 3; if (type == RtsBuildingType.Wonder) return 4; return 1; }
        /// <summary>
        /// Adds up the queue lengths of every building of the six training types found in the
        /// scene.
        /// </summary>
        public int TotalTrainingQueue { get { return FindObjectsByType<RtsBuilding>().Where(delegate(RtsBuilding building) { return building.Type == RtsBuildingType.Barracks || building.Type == RtsBuildingType.TownCenter || building.Type == RtsBuildingType.Cooperative || building.Type == RtsBuildingType.Stable || building.Type == RtsBuildingType.Temple || building.Type == RtsBuildingType.SiegeWorkshop; }).Sum(delegate(RtsBuilding building) { return building.TrainingQueue; }); } }

        /// <summary>
        /// Must run before the first Update that reaches placement, rally or hover handling, since
        /// those use the camera, selection and bootstrap set here.
        /// </summary>
        public void Initialize(Camera cameraToUse, PlayerEconomy playerEconomy, RtsSelectionController selectionController, RtsBootstrap worldBootstrap)
        {
            Instance = this;
            worldCamera = cameraToUse;
            economy = playerEconomy;
            selection = selectionController;
            bootstrap = worldBootstrap;
        }

        /// <summary>
        /// Routes input once per frame, and the order matters: end-of-match cleanup, then market
        /// recovery, then the UI click filters, hotkeys, the rally flow and finally placement. Each
        /// stage can return early so that later stages never see the same input.
        /// </summary>
        private void Update()
        {
            // Once the match has finished, any placement or rally flow is torn down and nothing
            // else runs, market recovery included.
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished)
            {
                if (IsPlacing) CancelPlacement("Match finished");
                if (IsSettingRallyPoint)
                {
                    rallyPlacementStage = 0;
                    rallySource = null;
                    if (rallyPreview != null) rallyPreview.SetActive(false);
                    if (selection != null) selection.InputSuppressed = false;
                    status = "Match finished";
                }
                return;
            }
            // Runs before the UI filters, so rates keep recovering while the cursor is over the
            // HUD or an overlay is open.
            RecoverMarketRates();
            // A left-click press over the music panel, minimap or HUD ends the frame here, so
            // neither the hotkeys nor placement see that click.
            if ((RtsMusicController.IsScreenPointInside(Input.mousePosition) || RtsMinimap.IsScreenPointInside(Input.mousePosition) || RtsHud.IsScreenPointInside(Input.mousePosition)) && Input.GetMouseButtonDown(0)) return;
            if (WorkerBuildMenuOverlay.IsOpen) return;
            // Shift and Ctrl turn the T, Y and F2 hotkeys into alternate unit choices, and Ctrl
            // also gates the food trade. Every hotkey below is ignored while a building type is
            // pending.
            bool infantryCounterModifier = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool cavalryCounterModifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // T trains Siege with Ctrl, Pikeman with Shift and Swordsman otherwise. Ctrl is tested
            // first, so Ctrl+Shift+T queues Siege.
            if (Input.GetKeyDown(KeyCode.T) && pendingType == null)
            {
                if (cavalryCounterModifier) QueueSiege();
                else if (infantryCounterModifier) QueuePikeman();
                else QueueInfantry();
            }
            // Y follows the same pattern: Crossbowman with Ctrl, Healer with Shift, Archer
            // otherwise.
            if (Input.GetKeyDown(KeyCode.Y) && pendingType == null)
            {
                if (cavalryCounterModifier) QueueCrossbow();
                else if (infantryCounterModifier) QueueHealer();
                else QueueArcher();
            }
            if (Input.GetKeyDown(KeyCode.N) && pendingType == null) QueueWorker();
            if (Input.GetKeyDown(KeyCode.F2) && pendingType == null)
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) QueueScout();
                else QueueCavalry();
            }
            // Ctrl+Z sells Food and comma sells Wood; L, X, F8 and F11 act on the friendly
            // building under the cursor.
            if (cavalryCounterModifier && Input.GetKeyDown(KeyCode.Z) && pendingType == null) TradeFoodForGold();
            if (Input.GetKeyDown(KeyCode.Comma) && pendingType == null) TradeWoodForGold();
            if (Input.GetKeyDown(KeyCode.R) && pendingType == null) BeginRallyPlacementFromHud();
            if (Input.GetKeyDown(KeyCode.L) && pendingType == null) UpgradeHoveredBuilding();
            if (Input.GetKeyDown(KeyCode.X) && pendingType == null) SellHoveredBuilding();
            if (Input.GetKeyDown(KeyCode.F8) && pendingType == null) CancelHoveredTraining();
            if (Input.GetKeyDown(KeyCode.F11) && pendingType == null) UseHoveredBuildingSpecial();
            // The rally flow takes over the frame, so its clicks never reach placement.
            if (IsSettingRallyPoint) { UpdateRallyPreview(); UpdateRallyPlacement(); return; }
            if (!IsPlacing) return;

            // Set on every placement frame, not only in BeginPlacement, so the flag stays on for
            // as long as a type is pending.
            selection.InputSuppressed = true;
            // Over the HUD the preview and overlays are hidden and validity is cleared, so a click
            // on a HUD button cannot place the building underneath it.
            if (RtsHud.IsScreenPointInside(Input.mousePosition))
            {
                placementValid = false;
                if (preview != null) preview.SetActive(false);
                if (previewFootprint != null) previewFootprint.SetActive(false);
                if (previewRange != null) previewRange.SetActive(false);
                return;
            }
            UpdatePreview();
            // The bracket keys rotate by 90 degrees in either direction. The value is unbounded,
            // but it is only used through Quaternion.Euler, so it wraps naturally.
            if (Input.GetKeyDown(KeyCode.LeftBracket)) placementRotation -= 90f;
            if (Input.GetKeyDown(KeyCode.RightBracket)) placementRotation += 90f;
            if (preview != null) preview.transform.rotation = Quaternion.Euler(0f, placementRotation, 0f);
            // Escape or right click cancels before any left-click handling in the same frame.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelPlacement("Building cancelled"); return; }
            // Wall and Gate use press, drag and release instead of a single click, so the
            // single-click path below is skipped for them.
            if (IsLinearPlacement) { UpdateLinearPlacementInput(); return; }
            if (Input.GetMouseButtonDown(0) && placementValid) PlaceBuilding();
        }

        /// <summary>
        /// Refuses, with a status and a notification, when RecruitmentHall, SiegeWorkshop, Gate or
        /// Wonder is not yet unlocked (here a missing AgeProgressionController counts as locked),
        /// when a Wonder or Cooperative already exists, or when no worker is selected. Otherwise it
        /// resets any previous placement, creates the coloured preview cube and its overlays, and
        /// suppresses selection input.
        /// </summary>
        private void BeginPlacement(RtsBuildingType type)
        {
            // Diagnostic log only in multi-map mode; the null-conditional reads keep it from
            // throwing when the match or passage controller is absent.
            if (RtsMatchSetup.IsMultiMapMode) Debug.Log(string.Format("[MultiMap Build] Begin {0} • matchFinished={1} • input={2} • region={3}", type, RtsMatchController.Instance?.IsFinished, RtsGameplayUiGate.InputAllowed, RtsMultiMapPassageController.Instance?.ActiveRegionId));
            if (type == RtsBuildingType.RecruitmentHall && (AgeProgressionController.Instance == null || !AgeProgressionController.Instance.IsUnlocked(2))) { status = "Chiêu Hiền Quán mở ở Quận Huyện (Age II)"; RtsTopNotification.Show(status, RtsNotificationType.Warning, 3.4f); return; }
            if (type == RtsBuildingType.SiegeWorkshop && (AgeProgressionController.Instance == null || !AgeProgressionController.Instance.IsUnlocked(3))) { status = "Siege Workshop unlocks in Castle Age"; RtsTopNotification.Show("XƯỞNG CÔNG THÀNH MỞ Ở THỜI ĐẠI III", RtsNotificationType.Warning, 3.4f); return; }
            if (type == RtsBuildingType.Gate && (AgeProgressionController.Instance == null || !AgeProgressionController.Instance.IsUnlocked(2))) { status = "Gate unlocks in Feudal Age"; RtsTopNotification.Show("CỔNG THÀNH MỞ Ở THỜI ĐẠI II", RtsNotificationType.Warning, 3.4f); return; }
            if (type == RtsBuildingType.Wonder && (AgeProgressionController.Instance == null || !AgeProgressionController.Instance.IsUnlocked(4))) { status = "Wonder unlocks in Imperial Age"; RtsTopNotification.Show("ĐẠI KỲ QUAN MỞ Ở THỜI ĐẠI IV", RtsNotificationType.Warning, 3.4f); return; }
            if (type == RtsBuildingType.Wonder && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Wonder && building.IsAlive; })) { status = "Only one Wonder may be built"; RtsTopNotification.Show("CHỈ ĐƯỢC XÂY MỘT ĐẠI KỲ QUAN", RtsNotificationType.Error, 3.4f); return; }
            if (type == RtsBuildingType.Cooperative && FindObjectsByType<RtsBuilding>().Any(delegate(RtsBuilding building) { return building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Cooperative && building.IsAlive; })) { status = "Mỗi người chơi chỉ được có 1 Hợp Tác Xã; có thể xây lại sau khi nhà cũ bị phá"; RtsTopNotification.Show(status, RtsNotificationType.Error, 3.4f); return; }
            if (!selection.HasWorker) { status = "Select at least one worker first"; RtsTopNotification.Show("CẦN CHỌN ÍT NHẤT MỘT NÔNG DÂN", RtsNotificationType.Error, 3.4f); return; }
            // Passing null keeps the status text while destroying any earlier preview and line
            // markers.
            CancelPlacement(null);
            pendingType = type; placementRotation = 0f;
            Vector3 scale = GetScale(type);
            preview = GameObject.CreatePrimitive(PrimitiveType.Cube);
            preview.name = type + " Preview";
            preview.transform.localScale = scale;
            // The collider is disabled so the preview does not block the camera raycast and does
            // not appear in the overlap checks that judge its own validity.
            preview.GetComponent<Collider>().enabled = false;
            BuildingPlacementPreviewStyleDataRecord style = ThreeKingdomsGameData.GetBuildingPlacementPreviewStyle(type);
            // The colour comes from the placement style record when one exists, with green as the
            // default. Alpha is the style's preview_alpha clamped to 0..1, or 0.65 without a
            // style.
            Color color = style != null ? GameplayVisualDataRuntime.ParseHex(style.valid_hex, new Color(0.2f,0.9f,0.35f)) : new Color(0.2f, 0.9f, 0.35f); color.a = style != null ? Mathf.Clamp01(style.preview_alpha) : 0.65f;
            preview.GetComponent<Renderer>().material.color = color;
            CreatePlacementOverlays(type, scale);
            selection.InputSuppressed = true;
            status = type == RtsBuildingType.Wall || type == RtsBuildingType.Gate ? "Giữ chuột trái và kéo để dựng tuyến " + type + "; Esc để hủy" : "Place " + type + " with left click; Esc to cancel";
        }

        /// <summary>
        /// Casts the cursor onto the world up to 500 units away. With no hit, the preview is hidden
        /// and placement becomes invalid. Otherwise the cube is lifted so its base sits on y = 0: a
        /// House 2 units tall is centred at y = 1. Validity uses the Gate, Harbor or general rule,
        /// and the colour and overlays follow the result.
        /// </summary>
        private void UpdatePreview()
        {
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 500f)) { placementValid = false; preview.SetActive(false); return; }
            preview.SetActive(true);
            Vector3 scale = GetScale(pendingType.Value);
            Vector3 position = hit.point;
            position.y = scale.y * 0.5f;
            preview.transform.position = position;
            placementValid = pendingType.Value == RtsBuildingType.Gate ? IsGatePositionValid(position, scale, preview.transform.rotation, out _) : pendingType.Value == RtsBuildingType.Harbor ? IsHarborWaterPositionValidV135(position, scale, preview.transform.rotation) : IsPositionValid(position, scale, preview.transform.rotation);
            BuildingPlacementPreviewStyleDataRecord style = ThreeKingdomsGameData.GetBuildingPlacementPreviewStyle(pendingType.Value);
            Color color = placementValid ? (style != null ? GameplayVisualDataRuntime.ParseHex(style.valid_hex, new Color(0.2f,0.9f,0.35f)) : new Color(0.2f, 0.9f, 0.35f)) : (style != null ? GameplayVisualDataRuntime.ParseHex(style.invalid_hex, new Color(0.95f,0.15f,0.10f)) : new Color(0.95f, 0.15f, 0.1f)); color.a = style != null ? Mathf.Clamp01(style.preview_alpha) : 0.65f;
            preview.GetComponent<Renderer>().material.color = color;
            UpdatePlacementOverlays(position, scale, color);
        }

        /// <summary>
        /// Rebuilds the overlay objects for a new placement. The footprint slab is the logical
        /// occupancy, twice the model on X and Z, enlarged by 4 percent: a House of 3 by 3 gets a
        /// slab of 6.24 by 6.24.
        /// </summary>
        private void CreatePlacementOverlays(RtsBuildingType type, Vector3 scale)
        {
            if (previewFootprint != null) Destroy(previewFootprint);
            if (previewRange != null) Destroy(previewRange);
            previewFootprint = GameObject.CreatePrimitive(PrimitiveType.Cube);
            previewFootprint.name = type + " Footprint Preview";
            // The collider is removed so the slab cannot be hit by the cursor raycast or caught by
            // the overlap validity checks.
            Destroy(previewFootprint.GetComponent<Collider>());
            Vector3 footprint = GetLogicalOccupancyWorldSizeV98(scale);
            previewFootprint.transform.localScale = new Vector3(footprint.x * 1.04f, 0.025f, footprint.z * 1.04f);
            previewFootprint.GetComponent<Renderer>().material.color = new Color(0.2f,0.9f,0.35f,0.28f);
            // Only the WatchTower gets a range disc. The primitive cylinder is 1 unit wide, so a
            // scale of 12 draws a disc 12 units across, tinted with the style's range colour at
            // alpha 0.12.
            if (type == RtsBuildingType.WatchTower)
            {
                previewRange = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                previewRange.name = "Watch Tower Range Preview";
                Destroy(previewRange.GetComponent<Collider>());
                previewRange.transform.localScale = new Vector3(12f, 0.012f, 12f);
                BuildingPlacementPreviewStyleDataRecord style = ThreeKingdomsGameData.GetBuildingPlacementPreviewStyle(type);
                Color rangeColor = style != null ? GameplayVisualDataRuntime.ParseHex(style.range_hex, new Color(1f,0.75f,0.1f)) : new Color(1f,0.75f,0.1f); rangeColor.a = 0.12f; previewRange.GetComponent<Renderer>().material.color = rangeColor;
            }
        }

        /// <summary>
        /// Keeps both overlays in step with the preview. They are shown only while the preview
        /// itself is active and sit just above y = 0 under its position. The footprint takes the
        /// preview's current valid or invalid colour, with the style's footprint alpha or 0.28 by
        /// default.
        /// </summary>
        private void UpdatePlacementOverlays(Vector3 position, Vector3 scale, Color stateColor)
        {
            if (previewFootprint != null)
            {
                previewFootprint.SetActive(preview != null && preview.activeSelf);
                previewFootprint.transform.position = new Vector3(position.x, 0.035f, position.z);
                previewFootprint.transform.rotation = Quaternion.Euler(0f, placementRotation, 0f);
                previewFootprint.GetComponent<Renderer>().material.color = new Color(stateColor.r, stateColor.g, stateColor.b, ThreeKingdomsGameData.GetBuildingPlacementPreviewStyle(pendingType.Value)?.footprint_alpha ?? 0.28f);
            }
            if (previewRange != null) { previewRange.SetActive(preview != null && preview.activeSelf); previewRange.transform.position = new Vector3(position.x, 0.04f, position.z); }
        }

        /// <summary>
        /// Shown only in rally stage 2 once a source has been chosen. The cursor hit is snapped to
        /// the nearest NavMesh point within 3 units, the same snapping UpdateRallyPlacement uses,
        /// so the marker shows where the rally point will land.
        /// </summary>
        private void UpdateRallyPreview()
        {
            if (rallyPlacementStage != 2 || rallySource == null || worldCamera == null) { if (rallyPreview != null) rallyPreview.SetActive(false); return; }
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 500f) || !NavMesh.SamplePosition(hit.point, out NavMeshHit nav, 3f, NavMesh.AllAreas)) { if (rallyPreview != null) rallyPreview.SetActive(false); return; }
            if (rallyPreview == null) { rallyPreview = GameObject.CreatePrimitive(PrimitiveType.Cylinder); rallyPreview.name = "Rally Placement Preview"; Destroy(rallyPreview.GetComponent<Collider>()); rallyPreview.transform.localScale = new Vector3(0.55f,0.035f,0.55f); }
            rallyPreview.SetActive(true); rallyPreview.transform.position = nav.position + Vector3.up * 0.04f; rallyPreview.GetComponent<Renderer>().material.color = new Color(0.15f,0.75f,1f,0.75f);
        }

        // Automatic housing is a utility action, not a construction menu action.
        // It reuses the ordinary BuildingPlacementController placement validation
        // and resource spending path, without setting a pending manual preview.
        public bool TryAutoPlaceHouse(Vector3 origin, out RtsBuilding placedBuilding)
        {
            // Gives up without spending when placement is in progress, population capacity is
            // already 1000 or more, a player House is still under construction, or the cost cannot
            // be paid. As a result, only one auto-placed House is ever in progress at a time.
            placedBuilding = null;
            if (economy == null || bootstrap == null || IsPlacing) return false;
            if (economy.PopulationCapacity >= 1000) return false;
            bool houseConstructionActive = FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.House && building.IsUnderConstruction);
            if (houseConstructionActive) return false;
            GetCost(RtsBuildingType.House, out int food, out int wood, out int gold);
            if (!economy.CanAfford(food, wood, gold)) return false;
            Vector3 scale = GetScale(RtsBuildingType.House);
            Quaternion rotation = Quaternion.identity;
            Vector3 chosen = Vector3.zero;
            bool foundPosition = false;
            // Search around the origin, expanding in small rings until a
            // navigable and unobstructed rectangle is found.
            for (int ring = 0; ring < 4 && !foundPosition; ring++)
            {
                // Four rings of growing radius and density: radii 8, 12.5, 17 and 21.5 with 12,
                // 16, 20 and 24 samples. Each ring is turned a further 17 degrees, so ring 1
                // starts at 17 degrees instead of repeating ring 0's angles. The first valid
                // sample in ring order wins.
                float radius = 8f + ring * 4.5f;
                int samples = 12 + ring * 4;
                for (int i = 0; i < samples; i++)
                {
                    float angle = (i * (360f / samples) + ring * 17f) * Mathf.Deg2Rad;
                    Vector3 candidate = origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // Each candidate is snapped onto the NavMesh within 3 units, then raised to
                    // half the House height before the occupancy test.
                    if (!NavMesh.SamplePosition(candidate, out NavMeshHit nav, 3f, NavMesh.AllAreas)) continue;
                    candidate = nav.position; candidate.y = scale.y * 0.5f;
                    if (!IsPositionValid(candidate, scale, rotation)) continue;
                    chosen = candidate; foundPosition = true; break;
                }
            }
            if (!foundPosition) return false;
            // TrySpend is still checked even though CanAfford passed, and a failure returns false
            // before anything is created.
            if (!economy.TrySpend(food, wood, gold)) return false;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "House";
            go.transform.position = chosen;
            go.transform.localScale = scale;
            go.transform.rotation = rotation;
            go.GetComponent<Renderer>().material.color = GetColor(RtsBuildingType.House);
            // The component is added and initialized before BeginConstruction, the same order
            // every placement path here uses. No worker is assigned to the new House.
            placedBuilding = go.AddComponent<RtsBuilding>();
            placedBuilding.Initialize(RtsBuildingType.House, economy, bootstrap);
            placedBuilding.BeginConstruction();
            GameStatistics.Instance?.RecordBuilding();
            GameEventLog.Instance?.Add("Auto Build placed House");
            status = "Auto Build placed House";
            return true;
        }

        // Automatic expansion for player economy structures.  Source-resource grouping prevents
        // duplicate granaries, lumber camps or mining camps beside the same resource.
        public bool TryAutoPlaceEconomyBuilding(RtsBuildingType type, Vector3 resourceOrigin, out RtsBuilding placedBuilding)
        {
            // Only Granary, LumberCamp and MiningCamp are accepted. A build is skipped while one
            // of that type is under construction anywhere, or when a completed one already stands
            // within 18 units of resourceOrigin (compared as a squared distance, 324).
            placedBuilding = null;
            if (economy == null || bootstrap == null || IsPlacing) return false;
            if (type != RtsBuildingType.Granary && type != RtsBuildingType.LumberCamp && type != RtsBuildingType.MiningCamp) return false;
            bool constructionActive = FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == type && building.IsUnderConstruction);
            if (constructionActive) return false;
            bool sourceOccupied = FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction && building.Type == type && (building.transform.position - resourceOrigin).sqrMagnitude <= 18f * 18f);
            if (sourceOccupied) return false;
            GetCost(type, out int food, out int wood, out int gold);
            if (!economy.CanAfford(food, wood, gold)) return false;
            Vector3 scale = GetScale(type); Quaternion rotation = Quaternion.identity;
            Vector3 chosen = Vector3.zero; bool success = false;
            // Three rings, tighter than the House search: radii 5.5, 8 and 10.5 with 12, 16 and 20
            // samples, each ring turned a further 23 degrees. NavMesh snapping here reaches only
            // 2.5 units.
            for (int ring = 0; ring < 3 && !success; ring++)
            {
                float radius = 5.5f + ring * 2.5f; int samples = 12 + ring * 4;
                for (int i = 0; i < samples; i++)
                {
                    float angle = (i * (360f / samples) + ring * 23f) * Mathf.Deg2Rad;
                    Vector3 candidate = resourceOrigin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (!NavMesh.SamplePosition(candidate, out NavMeshHit nav, 2.5f, NavMesh.AllAreas)) continue;
                    candidate = nav.position; candidate.y = scale.y * 0.5f;
                    if (!IsPositionValid(candidate, scale, rotation)) continue;
                    chosen = candidate; success = true; break;
                }
            }
            if (!success || !economy.TrySpend(food, wood, gold)) return false;
            // The build steps match TryAutoPlaceHouse. Spending happens only after a valid spot is
            // found, and a failed TrySpend returns false with nothing created.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = type.ToString(); go.transform.position = chosen; go.transform.localScale = scale; go.transform.rotation = rotation; go.GetComponent<Renderer>().material.color = GetColor(type);
            placedBuilding = go.AddComponent<RtsBuilding>(); placedBuilding.Initialize(type, economy, bootstrap);
            if (type == RtsBuildingType.Harbor) RtsHarborV135.Attach(placedBuilding);
            placedBuilding.BeginConstruction(); GameStatistics.Instance?.RecordBuilding(); GameEventLog.Instance?.Add("Auto Build placed " + type); status = "Auto Build placed " + type; return true;
        }

        /// <summary>
        /// Places one WatchTower toward a threat. It is skipped during placement, while another
        /// player WatchTower is under construction, or when the cost cannot be paid. Candidates are
        /// tried in a fixed order of preference; each must pass the NavMesh snap, the occupancy
        /// test, and a spacing of 9 units from every living player tower.
        /// </summary>
        public bool TryAutoPlaceWatchTower(Vector3 defenseOrigin, Vector3 threatDirection, out RtsBuilding placedBuilding)
        {
            placedBuilding = null; if (economy == null || bootstrap == null || IsPlacing) return false;
            bool towerConstructionActive = FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.WatchTower && building.IsUnderConstruction);
            if (towerConstructionActive) return false;
            GetCost(RtsBuildingType.WatchTower, out int food, out int wood, out int gold); if (!economy.CanAfford(food, wood, gold)) return false;
            // The threat direction is flattened onto the ground. If almost nothing is left, for
            // example from a straight-down vector, forward is used instead. right is the
            // horizontal perpendicular given by up × direction.
            Vector3 scale = GetScale(RtsBuildingType.WatchTower); Quaternion rotation = Quaternion.identity; Vector3 direction = Vector3.ProjectOnPlane(threatDirection, Vector3.up).normalized; if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward; Vector3 right = Vector3.Cross(Vector3.up, direction).normalized;
            // Seven offsets, ordered from nearest the threat outward: 9 ahead; 8 ahead and 5 to
            // either side; 6 ahead and 8 to either side; then 7 behind and 5 to either side.
            Vector3[] offsets = { direction*9f, direction*8f+right*5f, direction*8f-right*5f, direction*6f+right*8f, direction*6f-right*8f, -direction*7f+right*5f, -direction*7f-right*5f }; Vector3 chosen = Vector3.zero; bool found=false;
            foreach(Vector3 offset in offsets)
            {
                Vector3 candidate = defenseOrigin + offset;
                if (!NavMesh.SamplePosition(candidate, out NavMeshHit nav, 3f, NavMesh.AllAreas)) continue;
                candidate=nav.position; candidate.y=scale.y*.5f;
                if (!IsPositionValid(candidate,scale,rotation)) continue;
                // Living towers still under construction count too; the comparison uses squared
                // distance (81).
                bool tooCloseToExistingTower=FindObjectsByType<RtsBuilding>().Any(building=>building.Team==RtsTeam.Player&&building.IsAlive&&building.Type==RtsBuildingType.WatchTower&&(building.transform.position-candidate).sqrMagnitude<9f*9f);
                if(tooCloseToExistingTower)continue;
                chosen=candidate;found=true;break;
            }
            if(!found||!economy.TrySpend(food,wood,gold))return false;
            GameObject go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name="WatchTower";go.transform.position=chosen;go.transform.localScale=scale;go.transform.rotation=rotation;go.GetComponent<Renderer>().material.color=GetColor(RtsBuildingType.WatchTower);placedBuilding=go.AddComponent<RtsBuilding>();placedBuilding.Initialize(RtsBuildingType.WatchTower,economy,bootstrap);placedBuilding.BeginConstruction();GameStatistics.Instance?.RecordBuilding();GameEventLog.Instance?.Add("Auto Build placed WatchTower");status="Auto Build placed WatchTower";return true;
        }

        /// <summary>
        /// Needs walkable NavMesh within 1.5 units of the ground point, then tests an overlap box
        /// of 92 percent of the logical occupancy (twice the model on X and Z). A House of 3 by 2
        /// by 3 tests half-extents of 2.76, 0.92 and 2.76. Only colliders named Grassland, or
        /// triggers, are tolerated, and an empty overlap is valid.
        /// </summary>
        private static bool IsPositionValid(Vector3 position, Vector3 scale, Quaternion rotation)
        {
            if (!NavMesh.SamplePosition(new Vector3(position.x, 0f, position.z), out NavMeshHit groundHit, 1.5f, NavMesh.AllAreas)) return false;
            Vector3 occupancy = GetLogicalOccupancyWorldSizeV98(scale);
            Collider[] hits = Physics.OverlapBox(position, occupancy * 0.46f, rotation, ~0, QueryTriggerInteraction.Collide);
            return hits.All(collider => collider.name == "Grassland" || collider.isTrigger);
        }

        /// <summary>
        /// A Harbor is judged on water, not on NavMesh. Four rotated corners and the centre, with
        /// the corners at 46 percent of the model size from the centre, must all be buildable
        /// water; for the 9 by 6 Harbor those offsets are 4.14 and 2.76. The overlap box uses the
        /// model size rather than the doubled occupancy, and it also tolerates any collider that
        /// belongs to a water surface.
        /// </summary>
        private static bool IsHarborWaterPositionValidV135(Vector3 position, Vector3 scale, Quaternion rotation)
        {
            Vector3 half = new Vector3(scale.x * 0.46f, 0f, scale.z * 0.46f);
            foreach (Vector3 local in new[] { new Vector3(-half.x,0,-half.z), new Vector3(half.x,0,-half.z), new Vector3(-half.x,0,half.z), new Vector3(half.x,0,half.z), Vector3.zero })
            {
                if (!RtsWaterSurfaceV135.ContainsBuildableWaterPoint(position + rotation * local, 0f)) return false;
            }
            Collider[] hits = Physics.OverlapBox(position, new Vector3(scale.x * 0.45f, scale.y * 0.5f, scale.z * 0.45f), rotation, ~0, QueryTriggerInteraction.Collide);
            return hits.All(c => c == null || c.isTrigger || c.name == "Grassland" || c.GetComponentInParent<RtsWaterSurfaceV135>() != null);
        }

        /// <summary>
        /// Returns the player Walls that a Gate here would replace. The overlap box is slightly
        /// tighter than in the general test (42 instead of 46 percent of occupancy); for a Gate of
        /// 5 by 3 by 1 that gives 4.2, 1.26 and 0.84. Any hit other than Grassland or a living
        /// player Wall, triggers included, empties the result, and so do more than two distinct
        /// walls. The list therefore holds zero, one or two walls.
        /// </summary>
        private static List<RtsBuilding> FindReplaceablePlayerWalls(Vector3 position, Vector3 scale, Quaternion rotation)
        {
            List<RtsBuilding> walls = new List<RtsBuilding>();
            if (!NavMesh.SamplePosition(new Vector3(position.x, 0f, position.z), out _, 1.5f, NavMesh.AllAreas)) return walls;
            Vector3 occupancy = GetLogicalOccupancyWorldSizeV98(scale);
            Collider[] hits = Physics.OverlapBox(position, occupancy * 0.42f, rotation, ~0, QueryTriggerInteraction.Collide);
            foreach (Collider hit in hits)
            {
                if (hit == null || hit.name == "Grassland") continue;
                RtsBuilding building = hit.GetComponentInParent<RtsBuilding>();
                if (building == null || building.Team != RtsTeam.Player || building.Type != RtsBuildingType.Wall || !building.IsAlive) { walls.Clear(); return walls; }
                if (!walls.Contains(building)) walls.Add(building);
            }
            if (walls.Count > 2) walls.Clear();
            return walls;
        }

        // V80: a Gate must be valid when its footprint is flat land, but can also replace one
        // or two player Walls when the footprint is not otherwise free.  Replacement collection
        // is explicit and runs only after the player spends resources and clicks inside that
        // Gate's real logical occupancy.  If the Gate cannot be placed, preview exposes no replacement set.
        private static bool IsGatePositionValid(Vector3 position, Vector3 scale, Quaternion rotation, out List<RtsBuilding> replaceableWalls)
        {
            // Free ground is valid, with an empty replacement list. Otherwise the Gate is valid
            // only when every collider inside the tighter replacement box belongs to one or two
            // player Walls, and those walls are returned so the caller can remove them after
            // paying.
            replaceableWalls = new List<RtsBuilding>();
            if (IsPositionValid(position, scale, rotation)) return true;
            replaceableWalls = FindReplaceablePlayerWalls(position, scale, rotation);
            return replaceableWalls.Count > 0;
        }

        /// <summary>
        /// Null, non-Wall and non-player entries are filtered out and duplicates removed before
        /// anything is destroyed; the array snapshot keeps the loop independent of the input
        /// sequence. Destroy takes effect at the end of the frame, and a single log line reports
        /// how many walls went.
        /// </summary>
        private static void RemoveWallsForGate(IEnumerable<RtsBuilding> walls)
        {
            if (walls == null) return;
            int removedTemplates = 0;
            foreach (RtsBuilding wall in walls.Where(wall => wall != null && wall.Type == RtsBuildingType.Wall && wall.Team == RtsTeam.Player).Distinct().ToArray())
            {
                removedTemplates++;
                Destroy(wall.gameObject);
            }
            if (removedTemplates > 0) GameEventLog.Instance?.Add(removedTemplates + " Wall segment(s) replaced by Gate");
        }

        /// <summary>
        /// A press starts a drag at the ground point under the cursor and rebuilds the preview;
        /// holding moves the end point and rebuilds every frame; releasing commits. A press that
        /// hits nothing does not start a drag, so the matching release is ignored.
        /// </summary>
        private void UpdateLinearPlacementInput()
        {
            if (!pendingType.HasValue || !IsLinearPlacement || worldCamera == null) return;
            if (Input.GetMouseButtonDown(0))
            {
                if (!Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 500f)) return;
                linearDragActive = true;
                linearStartWorld = hit.point;
                linearEndWorld = hit.point;
                RebuildLinearPreview();
            }
            if (linearDragActive && Input.GetMouseButton(0) && Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit dragHit, 500f))
            {
                linearEndWorld = dragHit.point;
                RebuildLinearPreview();
            }
            if (linearDragActive && Input.GetMouseButtonUp(0))
            {
                linearDragActive = false;
                CommitLinearPlacement();
            }
        }

        /// <summary>
        /// Rebuilds every marker from scratch on each call. Segments are laid along the horizontal
        /// drag axis at a fixed spacing: Walls use max(3.65, 0.92 × width) = 3.68 and Gates use
        /// max(4.6, 0.96 × width) = 4.8. The count is floor(distance / spacing) + 1, clamped to
        /// 1..40, so a 10-unit Wall drag gives three segments at 0, 3.68 and 7.36.
        /// </summary>
        private void RebuildLinearPreview()
        {
            ClearLinearPreview();
            if (!pendingType.HasValue) return;
            RtsBuildingType type = pendingType.Value;
            Vector3 scale = GetScale(type);
            Vector3 start = linearStartWorld;
            Vector3 end = linearEndWorld;
            start.y = scale.y * 0.5f;
            end.y = scale.y * 0.5f;
            Vector3 axisRaw = Vector3.ProjectOnPlane(end - start, Vector3.up);
            float distance = axisRaw.magnitude;
            // A drag shorter than 0.05 units has no usable direction, so the line defaults to
            // world X and yields a single segment at the start point.
            Vector3 axis = distance > 0.05f ? axisRaw.normalized : Vector3.right;
            float spacing = type == RtsBuildingType.Gate ? Mathf.Max(4.6f, scale.x * 0.96f) : Mathf.Max(3.65f, scale.x * 0.92f);
            int count = Mathf.Clamp(Mathf.FloorToInt(distance / spacing) + 1, 1, 40);
            // Unity's yaw turns local X toward negative Z, so the angle is negated to lay each
            // segment's long side along the drag. Dragging toward +Z gives 90, applied as -90,
            // which points local X at +Z.
            linearPreviewRotation = Mathf.Atan2(axis.z, axis.x) * Mathf.Rad2Deg;
            Quaternion rotation = Quaternion.Euler(0f, -linearPreviewRotation, 0f);
            GetCost(type, out int unitFood, out int unitWood, out int unitGold);
            linearValidCount = 0; linearInvalidCount = 0;
            for (int i = 0; i < count; i++)
            {
                float offset = count <= 1 ? 0f : Mathf.Min(distance, i * spacing);
                Vector3 position = start + axis * offset;
                position.y = scale.y * 0.5f;
                bool valid = type == RtsBuildingType.Gate ? IsGatePositionValid(position, scale, rotation, out _) : IsPositionValid(position, scale, rotation);
                linearPreviewPositions.Add(position);
                linearPreviewValidity.Add(valid);
                // Valid segments add to the green count and, for Gates, to the number of walls
                // they would replace; invalid segments are counted as red and cost nothing.
                if (valid) { linearValidCount++; if (type == RtsBuildingType.Gate) linearGateReplacementCount += FindReplaceablePlayerWalls(position, scale, rotation).Count; } else linearInvalidCount++;
                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                marker.name = type + " Line Preview " + i;
                Destroy(marker.GetComponent<Collider>());
                marker.transform.position = position;
                marker.transform.localScale = scale;
                marker.transform.rotation = rotation;
                marker.GetComponent<Renderer>().material.color = valid ? new Color(0.18f,0.92f,0.34f,0.58f) : new Color(0.96f,0.14f,0.10f,0.62f);
                linearPreviewSegments.Add(marker);
            }
            // The line cost is the unit cost times the green segments only. affordable only
            // changes the status text; CommitLinearPlacement pays segment by segment and stops at
            // the first one it cannot afford.
            linearFoodCost = unitFood * linearValidCount; linearWoodCost = unitWood * linearValidCount; linearGoldCost = unitGold * linearValidCount;
            bool affordable = economy != null && economy.Food >= linearFoodCost && economy.Wood >= linearWoodCost && economy.Gold >= linearGoldCost;
            status = type + " line • xanh " + linearValidCount + " • đỏ " + linearInvalidCount + (type == RtsBuildingType.Gate && linearGateReplacementCount > 0 ? " • thay Wall " + linearGateReplacementCount : "") + " • Cost " + linearFoodCost + "F " + linearWoodCost + "W " + linearGoldCost + "G" + (affordable ? "" : " • KHÔNG ĐỦ TÀI NGUYÊN");
            // While a line is previewed, the single-building preview and its overlays are hidden
            // so only the line markers show.
            if (preview != null) preview.SetActive(false);
            if (previewFootprint != null) previewFootprint.SetActive(false);
            if (previewRange != null) previewRange.SetActive(false);
        }

        /// <summary>
        /// Handles each previewed segment in order. Red segments count as blocked; green ones are
        /// checked again and then paid for one at a time. The first failed payment stops the loop
        /// and counts every remaining position as stopped for resources: with five positions and
        /// payment failing at the third, three are counted. Walls a Gate replaces are removed only
        /// after that Gate's cost is paid.
        /// </summary>
        private void CommitLinearPlacement()
        {
            if (!pendingType.HasValue || linearPreviewPositions.Count == 0) return;
            RtsBuildingType type = pendingType.Value;
            Vector3 scale = GetScale(type);
            Quaternion rotation = Quaternion.Euler(0f, -linearPreviewRotation, 0f);
            GetCost(type, out int unitFood, out int unitWood, out int unitGold);
            List<RtsBuilding> constructed = new List<RtsBuilding>();
            int blocked = 0, resourceStopped = 0;
            for (int i = 0; i < linearPreviewPositions.Count; i++)
            {
                if (!linearPreviewValidity[i]) { blocked++; continue; }
                Vector3 position = linearPreviewPositions[i];
                List<RtsBuilding> gateReplacements = null;
                bool stillValid = type == RtsBuildingType.Gate ? IsGatePositionValid(position, scale, rotation, out gateReplacements) : IsPositionValid(position, scale, rotation);
                if (!stillValid) { blocked++; continue; }
                if (economy == null || !economy.TrySpend(unitFood, unitWood, unitGold)) { resourceStopped += linearPreviewPositions.Count - i; break; }
                if (gateReplacements != null && gateReplacements.Count > 0) RemoveWallsForGate(gateReplacements);
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = type.ToString();
                go.transform.position = position;
                go.transform.localScale = scale;
                go.transform.rotation = rotation;
                go.GetComponent<Renderer>().material.color = GetColor(type);
                RtsBuilding building = go.AddComponent<RtsBuilding>();
                building.Initialize(type, economy, bootstrap);
                building.BeginConstruction();
                constructed.Add(building);
                GameStatistics.Instance?.RecordBuilding();
            }
            // Workers are handed out before the status is built. The builder count in the message
            // is capped at the number of segments actually placed.
            AssignWorkersAcrossLinearConstruction(constructed);
            if (constructed.Count > 0) GameEventLog.Instance?.Add(type + " line constructed: " + constructed.Count + " segment(s)");
            int builders = selection != null ? selection.SelectedUnits.Count(unit => unit != null && unit.IsAlive && unit.CanGather) : 0;
            string message = type + " line: " + constructed.Count + " đặt";
            if (constructed.Count > 0 && builders > 0) message += " • " + Mathf.Min(builders, constructed.Count) + " chain builder(s)";
            if (blocked > 0) message += " • " + blocked + " ô bị chặn"; if (resourceStopped > 0) message += " • dừng vì thiếu tài nguyên";
            // Holding Shift on release reopens placement for the same type right after the reset,
            // with the rotation restored.
            ClearLinearPreview();
            float rotationAfterLine = placementRotation;
            bool keepPlacementMode = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            CancelPlacement(message);
            if (keepPlacementMode) { BeginPlacement(type); placementRotation = rotationAfterLine; }
        }

        /// <summary>
        /// Selected living gatherers, ordered by UnitId, each get a contiguous run of segments. Run
        /// w spans floor(w × n / k) to floor((w + 1) × n / k), where n is the segment count and k =
        /// min(workers, n); 7 segments and 3 workers give runs 0–1, 2–3 and 4–6. Each worker beyond
        /// n is sent to repair the nearest segment still under construction.
        /// </summary>
        private void AssignWorkersAcrossLinearConstruction(List<RtsBuilding> buildings)
        {
            if (selection == null || buildings == null || buildings.Count == 0) return;
            RtsUnit[] workers = selection.SelectedUnits.Where(unit => unit != null && unit.IsAlive && unit.CanGather).OrderBy(unit => unit.UnitId).ToArray();
            if (workers.Length == 0) return;
            int assigned = Mathf.Min(workers.Length, buildings.Count);
            for (int w = 0; w < assigned; w++)
            {
                int start = Mathf.FloorToInt((float)(w * buildings.Count) / assigned);
                int end = Mathf.FloorToInt((float)((w + 1) * buildings.Count) / assigned);
                // Segments that are gone or already finished are dropped from a worker's chain.
                List<RtsBuilding> segment = buildings.Skip(start).Take(Mathf.Max(1, end - start)).Where(building => building != null && building.IsAlive && building.IsUnderConstruction).ToList();
                workers[w].AssignConstructionChain(segment);
            }
            for (int workerIndex = assigned; workerIndex < workers.Length; workerIndex++)
            {
                RtsBuilding nearest = buildings.Where(building => building != null && building.IsAlive && building.IsUnderConstruction).OrderBy(building => workerIndex < workers.Length ? (workers[workerIndex].transform.position - building.transform.position).sqrMagnitude : 0f).FirstOrDefault();
                if (nearest != null) workers[workerIndex].AssignRepair(nearest);
            }
        }

        /// <summary>
        /// Destroys every line marker, empties the three parallel lists together, then zeroes the
        /// line totals, so the HUD getters read 0 until the next rebuild.
        /// </summary>
        private void ClearLinearPreview()
        {
            foreach (GameObject marker in linearPreviewSegments) if (marker != null) Destroy(marker);
            linearPreviewSegments.Clear(); linearPreviewPositions.Clear(); linearPreviewValidity.Clear();
            linearValidCount = 0; linearInvalidCount = 0; linearFoodCost = 0; linearWoodCost = 0; linearGoldCost = 0; linearGateReplacementCount = 0;
        }

        /// <summary>
        /// Commits the single-building preview. The spot is checked again against the preview's
        /// current transform, since the world may have changed since the last UpdatePreview. A
        /// blocked spot or a failed payment leaves placement active. Replaced walls are removed
        /// only after payment. The new building starts at the preview's position and rotation, and
        /// every selected living gatherer is told to build it.
        /// </summary>
        private void PlaceBuilding()
        {
            RtsBuildingType type = pendingType.Value;
            Vector3 scale = GetScale(type);
            List<RtsBuilding> gateReplacements = null;
            bool stillValid = preview != null && (type == RtsBuildingType.Harbor ? IsHarborWaterPositionValidV135(preview.transform.position, scale, preview.transform.rotation) : type == RtsBuildingType.Gate ? IsGatePositionValid(preview.transform.position, scale, preview.transform.rotation, out gateReplacements) : IsPositionValid(preview.transform.position, scale, preview.transform.rotation));
            if (!stillValid) { status = "Vị trí vừa bị chặn - hãy chọn vị trí khác"; RtsTopNotification.Show("KHÔNG THỂ XÂY TẠI VỊ TRÍ NÀY", RtsNotificationType.Error, 3.4f); placementValid = false; return; }
            GetCost(type, out int foodCost, out int woodCost, out int goldCost);
            if (!economy.TrySpend(foodCost, woodCost, goldCost)) { status = "Not enough resources for " + type; RtsTopNotification.Show("KHÔNG ĐỦ NGUYÊN LIỆU ĐỂ XÂY " + type.ToString().ToUpperInvariant(), RtsNotificationType.Error, 3.4f); return; }
            Vector3 placementPosition = preview.transform.position;
            Vector3 constructedScale = GetScale(type);
            if (gateReplacements != null && gateReplacements.Count > 0) RemoveWallsForGate(gateReplacements);
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = type.ToString();
            go.transform.position = placementPosition;
            go.transform.localScale = constructedScale;
            go.transform.rotation = Quaternion.Euler(0f, placementRotation, 0f);
            go.GetComponent<Renderer>().material.color = GetColor(type);
            RtsBuilding building = go.AddComponent<RtsBuilding>();
            building.Initialize(type, economy, bootstrap);
            if (type == RtsBuildingType.Harbor) RtsHarborV135.Attach(building);
            building.BeginConstruction();
            bootstrap.ShowBuildMarker(placementPosition);
            foreach (RtsUnit worker in selection.SelectedUnits) if (worker != null && worker.IsAlive && worker.CanGather) worker.AssignRepair(building);
            GameStatistics.Instance?.RecordBuilding();
            GameEventLog.Instance?.Add(type + " constructed");
            // Shift is read before CancelPlacement. While it is held, placement restarts for the
            // same type, and the rotation is carried over and applied again to the new preview.
            bool keepPlacementMode = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float rotationAfterPlacement = placementRotation;
            CancelPlacement(type + " completed");
            if (keepPlacementMode)
            {
                BeginPlacement(type);
                placementRotation = rotationAfterPlacement;
                if (preview != null) preview.transform.rotation = Quaternion.Euler(0f, placementRotation, 0f);
            }
        }

        /// <summary>
        /// The hotkey helpers each report a fixed status per outcome; the actual cost, population
        /// and queue checks happen inside TryQueueUnit.
        /// </summary>
        private void QueueInfantry() { RtsBuilding b=GetProducer(RtsUnitRole.Swordsman); if(b==null){status="Build a Barracks first";return;} status=b.TryQueueUnit(RtsUnitRole.Swordsman)?"Swordsman added to training queue":"Need 50 Food, 20 Gold and free population"; }
        /// <summary>
        /// Pikeman, Crossbowman and Siege check their age first, and here a missing
        /// AgeProgressionController counts as locked.
        /// </summary>
        private void QueuePikeman() { if(AgeProgressionController.Instance==null||!AgeProgressionController.Instance.IsUnlocked(2)){status="Pikeman unlocks in Feudal Age";return;} RtsBuilding b=GetProducer(RtsUnitRole.Pikeman);status=b!=null&&b.TryQueueUnit(RtsUnitRole.Pikeman)?"Pikeman added to Barracks queue":"Need Barracks, 60 Food and 30 Wood"; }
        private void QueueCrossbow() { if(AgeProgressionController.Instance==null||!AgeProgressionController.Instance.IsUnlocked(3)){status="Crossbowman unlocks in Castle Age";return;} RtsBuilding b=GetProducer(RtsUnitRole.Crossbowman);status=b!=null&&b.TryQueueUnit(RtsUnitRole.Crossbowman)?"Crossbowman added to Barracks queue":"Need Barracks, 50 Food, 40 Wood and 40 Gold"; }
        private void QueueSiege() { if(AgeProgressionController.Instance==null||!AgeProgressionController.Instance.IsUnlocked(3)){status="Player Siege unlocks in Castle Age";return;} RtsBuilding b=GetProducer(RtsUnitRole.Siege);status=b!=null&&b.TryQueueUnit(RtsUnitRole.Siege)?"Siege unit added to Workshop queue":"Need Workshop, 100 Wood and 100 Gold"; }
        private void QueueArcher() { RtsBuilding barracks = GetProducer(RtsUnitRole.Archer); if (barracks == null) { status = "Build a Barracks first"; return; } status = barracks.TryQueueUnit(RtsUnitRole.Archer) ? "Archer added to training queue" : "Need 40 Food, 30 Wood, 30 Gold and free population"; }
        /// <summary>
        /// Healers come from the Temple through GetProducer, whatever the local variable is called.
        /// </summary>
        private void QueueHealer() { RtsBuilding barracks = GetProducer(RtsUnitRole.Healer); if (barracks == null) { status = "Build a Temple first"; return; } status = barracks.TryQueueUnit(RtsUnitRole.Healer) ? "Healer added to Temple queue" : "Need 60 Food, 50 Gold and free population"; }
        public void QueueWorkerFromHud() { if (IsPlacing) return; QueueWorker(); }
        /// <summary>
        /// Always uses the first completed TownCenter rather than GetProducer, so this hotkey path
        /// never uses a Cooperative.
        /// </summary>
        private void QueueWorker() { RtsBuilding townCenter = GetPlayerTownCenter(); if (townCenter == null) { status = "Không thể mua Nông Dân: Nhà Chính đã bị phá hủy"; return; } status = townCenter.TryQueueUnit(RtsUnitRole.Worker) ? "Đã thêm Nông Dân vào hàng chờ Nhà Chính" : "Không thể mua Nông Dân: " + WorkerPurchaseHint; }
        private static RtsBuilding GetPlayerTownCenter() { return FindObjectsByType<RtsBuilding>().FirstOrDefault(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive && !building.IsUnderConstruction); }
        private void QueueCavalry() { RtsBuilding stable = GetProducer(RtsUnitRole.Cavalry); if (stable == null) { status = "Build a Stable first"; return; } status = stable.TryQueueUnit(RtsUnitRole.Cavalry) ? "Cavalry added to Stable queue" : "Need 80 Food, 60 Gold and free population"; }
        private void QueueScout() { RtsBuilding stable = GetProducer(RtsUnitRole.Scout); if (stable == null) { status = "Build a Stable first"; return; } status = stable.TryQueueUnit(RtsUnitRole.Scout) ? "Scout added to Stable queue" : "Need 40 Food, 20 Gold and free population"; }
        private bool HasMarket() { return FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Market && building.IsAlive && !building.IsUnderConstruction); }
        /// <summary>
        /// Spends 100 Food, refunds the current rate as Gold, then lowers the rate by 5 with a
        /// floor of 30 and pushes recovery 45 seconds into the future. Five trades in a row pay 50,
        /// 45, 40, 35 and 30, and the rate then stays at 30.
        /// </summary>
        private void TradeFoodForGold() { if (!HasMarket()) { status = "Build a Market before trading"; return; } if (!economy.TrySpend(100, 0, 0)) { status = "Need 100 Food to trade"; return; } economy.Refund(ResourceType.Gold, marketFoodGold); status = "Market traded 100 Food for " + marketFoodGold + " Gold"; marketFoodGold = Mathf.Max(30, marketFoodGold - 5); nextMarketRecovery = Time.time + 45f; GameEventLog.Instance?.Add(status); }
        public void TradeFoodFromHud() { if (!IsPlacing) TradeFoodForGold(); }
        /// <summary>
        /// The same scheme for Wood, with a floor of 35: successive trades pay 60, 55, 50, 45, 40
        /// and 35.
        /// </summary>
        private void TradeWoodForGold() { if (!HasMarket()) { status = "Build a Market before trading"; return; } if (!economy.TrySpend(0, 100, 0)) { status = "Need 100 Wood to trade"; return; } economy.Refund(ResourceType.Gold, marketWoodGold); status = "Market traded 100 Wood for " + marketWoodGold + " Gold"; marketWoodGold = Mathf.Max(35, marketWoodGold - 5); nextMarketRecovery = Time.time + 45f; GameEventLog.Instance?.Add(status); }
        public void TradeWoodFromHud() { if (!IsPlacing) TradeWoodForGold(); }
        /// <summary>
        /// Starts rally stage 1, where the player picks the production building by clicking it;
        /// refused when no completed production building exists.
        /// </summary>
        public void BeginRallyPlacementFromHud()
        {
            if (!HasProductionBuilding) { status = "Cần ít nhất một nhà có khả năng huấn luyện quân"; return; }
            if (IsPlacing) CancelPlacement(null);
            rallySource = null; rallyPlacementStage = 1;
            status = "Đặt cờ: chọn Nhà Chính, Trại Lính, Chuồng Ngựa, Đền, Xưởng, Hợp Tác Xã hoặc Chiêu Hiền Quán";
        }

        public bool CanSetRallyForBuilding(RtsBuilding building)
        {
            return building != null && building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction && IsProductionBuilding(building.Type);
        }

        /// <summary>
        /// Skips stage 1 when the HUD already knows the building and goes straight to the ground
        /// click.
        /// </summary>
        public void BeginRallyPlacementForBuilding(RtsBuilding building)
        {
            if (!CanSetRallyForBuilding(building)) { status = "Công trình này không sản xuất quân"; return; }
            if (IsPlacing) CancelPlacement(null);
            rallySource = building; rallyPlacementStage = 2;
            status = "Bấm lên mặt đất để đặt cờ cho " + building.Type;
        }

        public void UpgradeBuildingFromHud(RtsBuilding building)
        {
            AttemptBuildingUpgrade(building);
        }

        /// <summary>
        /// The result of CancelNextTraining decides the message; a null building reports an empty
        /// queue.
        /// </summary>
        public void CancelBuildingTrainingFromHud(RtsBuilding building)
        {
            status = building != null && building.CancelNextTraining() ? "Đã hủy đơn đầu tiên và hoàn 50% tài nguyên" : "Công trình không có hàng huấn luyện";
        }

        /// <summary>
        /// Tower targeting is tried first and wins when it succeeds. Gates, Siege Workshops,
        /// HouseholdOffices and Armories each get their own action, and any other building reports
        /// that it has no special action.
        /// </summary>
        public void UseBuildingSpecialFromHud(RtsBuilding building)
        {
            if (building != null && building.CycleTowerTargeting())
            {
                status = "Mục tiêu Tháp: " + building.TowerTargetingMode;
                return;
            }
            if (building != null && building.Type == RtsBuildingType.Gate) { string mode=building.CycleGateControlMode(); status=mode!=null?"Gate control: "+mode:"Không thể đổi trạng thái Gate"; return; }
            if (building != null && building.Type == RtsBuildingType.SiegeWorkshop) { string mode = building.CycleSiegeMode(); status = mode != null ? "Công Thành Xưởng: " + mode : "Không thể đổi khí giới"; return; }
            if (building != null && building.Type == RtsBuildingType.HouseholdOffice) { LaborAdministrationController.Instance?.TogglePanel(true); status = "Mở Hộ Tào Phủ - quản lý lao dịch"; return; }
            if (building != null && building.Type == RtsBuildingType.Armory) { CityDefenseController.Instance?.ShowPanel(); status = "Mở Quân Khí Khố - quân cụ phòng thành"; return; }
            status = "Công trình này chưa có thao tác đặc biệt";
        }

        /// <summary>
        /// Uses unscaled time, so pausing or slowing the game does not stretch the 3-second window.
        /// </summary>
        public bool IsSellConfirmationPending(RtsBuilding building)
        {
            return building != null && pendingSellBuilding == building && Time.unscaledTime <= pendingSellUntil;
        }

        /// <summary>
        /// TownCenters and dead buildings cannot be sold. The first click arms the confirmation for
        /// 3 seconds, and a second click on the same building within that time sells it and
        /// disarms. Clicking a different building arms the confirmation for that one instead.
        /// </summary>
        public void SellBuildingFromHud(RtsBuilding building)
        {
            if (building == null || !building.IsAlive || building.Type == RtsBuildingType.TownCenter)
            {
                status = "Không thể bán công trình này";
                return;
            }
            if (!IsSellConfirmationPending(building))
            {
                pendingSellBuilding = building;
                pendingSellUntil = Time.unscaledTime + 3f;
                status = "Bấm BÁN lần nữa trong 3 giây để xác nhận";
                return;
            }
            string name = building.Type.ToString();
            pendingSellBuilding = null; pendingSellUntil = 0f;
            building.Sell();
            status = "Đã bán " + name + " và hoàn tài nguyên";
        }

        /// <summary>
        /// Escape or right click cancels at either stage, and left clicks over the HUD or minimap
        /// are ignored. In stage 1, the clicked collider must itself carry a living player
        /// production building. In stage 2, the ground point is snapped to the NavMesh within 3
        /// units, and if the source has died in the meantime the flow returns to stage 1.
        /// </summary>
        private void UpdateRallyPlacement()
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { rallyPlacementStage = 0; rallySource = null; if (rallyPreview != null) rallyPreview.SetActive(false); status = "Đã hủy đặt cờ tập kết"; return; }
            if (!Input.GetMouseButtonDown(0) || RtsHud.IsScreenPointInside(Input.mousePosition) || RtsMinimap.IsScreenPointInside(Input.mousePosition)) return;
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 500f)) { status = "Vị trí không hợp lệ"; return; }
            if (rallyPlacementStage == 1)
            {
                RtsBuilding selected = hit.collider.GetComponent<RtsBuilding>();
                if (selected == null || selected.Team != RtsTeam.Player || !selected.IsAlive || !IsProductionBuilding(selected.Type)) { status = "Hãy chọn một nhà sản xuất quân của bạn"; return; }
                rallySource = selected; rallyPlacementStage = 2;
                status = "Đã chọn " + selected.Type + " - bấm lên mặt đất để đặt cờ";
                return;
            }
            if (!NavMesh.SamplePosition(hit.point, out NavMeshHit nav, 3f, NavMesh.AllAreas)) { status = "Điểm tập kết phải nằm trên vùng quân có thể di chuyển"; return; }
            if (rallySource == null || !rallySource.IsAlive) { rallyPlacementStage = 1; rallySource = null; status = "Nhà đã chọn không còn tồn tại - hãy chọn lại nhà sản xuất"; return; }
            rallySource.SetRallyPoint(nav.position);
            bootstrap.ShowMoveMarker(nav.position);
            status = "Đã đặt cờ tập kết cho " + rallySource.Type;
            rallyPlacementStage = 0; rallySource = null; if (rallyPreview != null) rallyPreview.SetActive(false);
        }

        /// <summary>
        /// The seven types that can train units and therefore accept a rally point.
        /// </summary>
        private static bool IsProductionBuilding(RtsBuildingType type) { return type == RtsBuildingType.TownCenter || type == RtsBuildingType.Barracks || type == RtsBuildingType.Stable || type == RtsBuildingType.Temple || type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Cooperative || type == RtsBuildingType.RecruitmentHall; }

        private void UpgradeHoveredBuilding() { RtsBuilding building = GetHoveredFriendlyBuilding(); AttemptBuildingUpgrade(building); }

        /// <summary>
        /// A null or dead building fails at once. Otherwise the result of TryUpgrade alone decides
        /// success; on failure the message cannot tell which reason applied, so it lists them all.
        /// </summary>
        private void AttemptBuildingUpgrade(RtsBuilding building)
        {
            if (building == null || !building.IsAlive) { status = "Nâng cấp thất bại: chưa chọn công trình hợp lệ"; RtsTopNotification.Show("NÂNG CẤP THẤT BẠI • CHƯA CHỌN CÔNG TRÌNH", RtsNotificationType.BuildingUpgradeFailure, 3.4f); return; }
            string name = ThreeKingdomsCatalog.GetBuildingName(building.Type).ToUpperInvariant();
            if (building.TryUpgrade()) { status = name + " đã nâng lên cấp " + building.UpgradeLevel; RtsTopNotification.Show("NÂNG CẤP THÀNH CÔNG • " + name + " • CẤP " + building.UpgradeLevel, RtsNotificationType.BuildingUpgradeSuccess, 4.2f); return; }
            status = "Nâng cấp thất bại: công trình không hỗ trợ, đã tối đa hoặc thiếu tài nguyên";
            RtsTopNotification.Show("NÂNG CẤP THẤT BẠI • " + name + " • TỐI ĐA CẤP 3 / THIẾU TÀI NGUYÊN", RtsNotificationType.BuildingUpgradeFailure, 4f);
        }

        /// <summary>
        /// The hotkey sells at once, without the HUD's two-click confirmation; TownCenters are
        /// refused.
        /// </summary>
        private void SellHoveredBuilding()
        {
            RtsBuilding building = GetHoveredFriendlyBuilding();
            if (building == null || building.Type == RtsBuildingType.TownCenter) { status = "Hover a sellable friendly building"; return; }
            string name = building.Type.ToString(); building.Sell(); status = name + " sold for 50% base resources";
        }

        /// <summary>
        /// Prefers the hovered friendly building when it has a queue; otherwise falls back to the
        /// first player building found with anything queued.
        /// </summary>
        private void CancelHoveredTraining()
        {
            RtsBuilding building = GetHoveredFriendlyBuilding();
            if (building == null || building.TrainingQueue <= 0) building = FindObjectsByType<RtsBuilding>().FirstOrDefault(candidate => candidate.Team == RtsTeam.Player && candidate.TrainingQueue > 0);
            status = building != null && building.CancelNextTraining() ? "Training cancelled; 50% resources refunded" : "No active training queue to cancel";
        }

        public void CancelTrainingFromHud()
        {
            if (!IsPlacing) CancelHoveredTraining();
        }

        private void UseHoveredBuildingSpecial()
        {
            RtsBuilding building = GetHoveredFriendlyBuilding();
            if (building != null && building.CycleTowerTargeting()) { status = "Watch Tower targeting: " + building.TowerTargetingMode; return; }
            if (building != null && building.Type == RtsBuildingType.Gate) { string mode=building.CycleGateControlMode(); status=mode!=null?"Gate control: "+mode:"Không thể đổi trạng thái Gate"; return; }
            status = "Hover a Watch Tower or Gate";
        }

        /// <summary>
        /// Each time the timer expires, both rates rise by 5, up to 50 and 60. Another step is
        /// scheduled 45 seconds later only if either rate is still below its maximum. After two
        /// Food trades (rate 40) with Wood untouched, recovery gives 45, then 50, and then the
        /// timer is cleared.
        /// </summary>
        private void RecoverMarketRates()
        {
            if (nextMarketRecovery <= 0f || Time.time < nextMarketRecovery) return;
            marketFoodGold = Mathf.Min(50, marketFoodGold + 5);
            marketWoodGold = Mathf.Min(60, marketWoodGold + 5);
            nextMarketRecovery = marketFoodGold < 50 || marketWoodGold < 60 ? Time.time + 45f : 0f;
        }

        /// <summary>
        /// Unlike rally stage 1, this walks up the hierarchy from the hit collider, so a child
        /// collider of a building still counts.
        /// </summary>
        private RtsBuilding GetHoveredFriendlyBuilding()
        {
            if (!Physics.Raycast(worldCamera.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 500f)) return null;
            RtsBuilding building = hit.collider.GetComponentInParent<RtsBuilding>();
            return building != null && building.Team == RtsTeam.Player ? building : null;
        }

        /// <summary>
        /// The common reset for every exit from placement: it ends any drag, destroys the line
        /// markers, preview and overlays, clears the pending type and validity, and releases
        /// selection input. A null or empty status leaves the current text untouched.
        /// </summary>
        private void CancelPlacement(string newStatus)
        {
            linearDragActive = false;
            ClearLinearPreview();
            if (preview != null) Destroy(preview);
            if (previewFootprint != null) Destroy(previewFootprint);
            if (previewRange != null) Destroy(previewRange);
            preview=null; previewFootprint=null; previewRange=null; pendingType=null; placementValid=false;
            if (selection != null) selection.InputSuppressed = false;
            if (!string.IsNullOrEmpty(newStatus)) status = newStatus;
        }

        /// <summary>
        /// Physical model size per type. It sets the cube scale and the preview size and, doubled
        /// on X and Z, the logical occupancy. Types not listed, such as TownCenter or Barracks, use
        /// 4 by 2.5 by 4.
        /// </summary>
        private static Vector3 GetScale(RtsBuildingType type)
        {
            if (type == RtsBuildingType.House) return new Vector3(3f, 2f, 3f);
            if (type == RtsBuildingType.Farm) return new Vector3(4f, 0.5f, 4f);
            if (type == RtsBuildingType.WatchTower) return new Vector3(2f, 4f, 2f);
            if (type == RtsBuildingType.Stable) return new Vector3(5f, 2.5f, 5f);
            if (type == RtsBuildingType.Market) return new Vector3(4f, 2f, 4f);
            if (type == RtsBuildingType.Wall) return new Vector3(4f, 2f, .7f);
            if (type == RtsBuildingType.Granary || type == RtsBuildingType.LumberCamp || type == RtsBuildingType.MiningCamp) return new Vector3(3.5f, 2f, 3.5f);
            if (type == RtsBuildingType.Temple) return new Vector3(5f, 3f, 5f);
            if (type == RtsBuildingType.SiegeWorkshop) return new Vector3(6f, 3f, 5f);
            if (type == RtsBuildingType.Gate) return new Vector3(5f, 3f, 1f);
            if (type == RtsBuildingType.RecruitmentHall) return new Vector3(5.5f,3.2f,5.0f);
            if (type == RtsBuildingType.HouseholdOffice) return new Vector3(5f,3f,4.5f);
            if (type == RtsBuildingType.Armory) return new Vector3(5.5f,3.2f,5f);
            if (type == RtsBuildingType.Cooperative) return new Vector3(4.5f,2.8f,4.5f);
            if (type == RtsBuildingType.AgriculturalExtensionCenter) return new Vector3(4.5f,3f,4.5f);
            if (type == RtsBuildingType.Wonder) return new Vector3(8f, 7f, 8f);
            if (type == RtsBuildingType.Harbor) return new Vector3(9f, 2.4f, 6f);
            return new Vector3(4f, 2.5f, 4f);
        }

        /// <summary>
        /// Example: a Wall of 4 by 2 by 0.7 occupies 8 by 2 by 1.4.
        /// </summary>
        private static Vector3 GetLogicalOccupancyWorldSizeV98(Vector3 physical)
        {
            // Occupancy is widened only on XZ; height keeps the physical model size.
            return new Vector3(physical.x * LogicalOccupancyCellsPerAxisV97, physical.y, physical.z * LogicalOccupancyCellsPerAxisV97);
        }

        /// <summary>
        /// Listed types have fixed cell counts. Other types take twice their model size on X and Z,
        /// rounded up, with at least 2 per axis: a House of 3 by 3 gives 6 by 6, and an unlisted 4
        /// by 4 type gives 8 by 8.
        /// </summary>
        public static Vector2Int GetLogicalOccupiedCellsV97(RtsBuildingType type)
        {
            if (type == RtsBuildingType.Stable || type == RtsBuildingType.RecruitmentHall || type == RtsBuildingType.AgriculturalExtensionCenter || type == RtsBuildingType.Granary || type == RtsBuildingType.LumberCamp) return new Vector2Int(2,3);
            if (type == RtsBuildingType.MiningCamp || type == RtsBuildingType.Cooperative || type == RtsBuildingType.Harbor) return new Vector2Int(3,3);
            if (type == RtsBuildingType.Temple) return new Vector2Int(4,4);
            if (type == RtsBuildingType.SiegeWorkshop || type == RtsBuildingType.Armory) return new Vector2Int(3,4);
            if (type == RtsBuildingType.Wonder) return new Vector2Int(5,5);
            if (type == RtsBuildingType.Wall) return new Vector2Int(1,1);
            if (type == RtsBuildingType.Gate) return new Vector2Int(3,1);
            Vector3 physical = GetScale(type);
            // Default: keep a 2x2 logical minimum, expanded only along X/Z footprint dimensions.
            Vector2Int cells = new Vector2Int(Mathf.Max(1, Mathf.CeilToInt(physical.x * LogicalOccupancyCellsPerAxisV97)), Mathf.Max(1, Mathf.CeilToInt(physical.z * LogicalOccupancyCellsPerAxisV97)));
            if (type != RtsBuildingType.Wall && type != RtsBuildingType.Gate) { cells.x = Mathf.Max(2, cells.x); cells.y = Mathf.Max(2, cells.y); }
            return cells;
        }

        /// <summary>
        /// A data record supplies all three costs when one exists; only without one do the literal
        /// tables below apply. These same costs feed the affordability checks, the labels and the
        /// spending.
        /// </summary>
        private static void GetCost(RtsBuildingType type, out int food, out int wood, out int gold)
        {
            BuildingTypeDataRecord record = ThreeKingdomsGameData.GetBuildingType(type);
            if (record != null) { food=record.foodCost; wood=record.woodCost; gold=record.goldCost; return; }
            // Without a record, Food is charged only for the Wonder.
            food = type == RtsBuildingType.Wonder ? 1500 : 0;
            // Fallback values used when no data record exists.
            wood = type == RtsBuildingType.House ? 100 : type == RtsBuildingType.Farm ? 75 : type == RtsBuildingType.WatchTower ? 120 : type == RtsBuildingType.Stable ? 200 : type == RtsBuildingType.Market ? 160 : type == RtsBuildingType.Wall ? 40 : type == RtsBuildingType.Blacksmith ? 180 : type == RtsBuildingType.Granary ? 120 : type == RtsBuildingType.LumberCamp ? 140 : type == RtsBuildingType.MiningCamp ? 140 : type == RtsBuildingType.Temple ? 220 : type == RtsBuildingType.SiegeWorkshop ? 300 : type == RtsBuildingType.Gate ? 120 : type == RtsBuildingType.RecruitmentHall ? 260 : type == RtsBuildingType.HouseholdOffice ? 180 : type == RtsBuildingType.Armory ? 240 : type == RtsBuildingType.Cooperative ? 220 : type == RtsBuildingType.AgriculturalExtensionCenter ? 300 : type == RtsBuildingType.Wonder ? 1500 : type == RtsBuildingType.Harbor ? 420 : 150;
            gold = type == RtsBuildingType.WatchTower ? 80 : type == RtsBuildingType.Barracks ? 50 : type == RtsBuildingType.Stable ? 80 : type == RtsBuildingType.Market ? 60 : type == RtsBuildingType.Blacksmith ? 100 : type == RtsBuildingType.MiningCamp ? 40 : type == RtsBuildingType.Temple ? 150 : type == RtsBuildingType.SiegeWorkshop ? 200 : type == RtsBuildingType.Gate ? 50 : type == RtsBuildingType.RecruitmentHall ? 220 : type == RtsBuildingType.HouseholdOffice ? 100 : type == RtsBuildingType.Armory ? 180 : type == RtsBuildingType.Cooperative ? 50 : type == RtsBuildingType.AgriculturalExtensionCenter ? 150 : type == RtsBuildingType.Wonder ? 1200 : type == RtsBuildingType.Harbor ? 180 : 0;
        }

        /// <summary>
        /// Final colour of the placed building cube by type; unlisted types get a neutral
        /// grey-blue.
        /// </summary>
        private static Color GetColor(RtsBuildingType type)
        {
            if (type == RtsBuildingType.House) return new Color(0.76f,0.58f,0.34f);
            if (type == RtsBuildingType.Farm) return new Color(0.62f,0.48f,0.16f);
            if (type == RtsBuildingType.WatchTower) return new Color(0.38f,0.40f,0.46f);
            if (type == RtsBuildingType.Stable) return new Color(0.48f,0.31f,0.18f);
            if (type == RtsBuildingType.Market) return new Color(0.20f,0.58f,0.48f);
            if (type == RtsBuildingType.Wall) return new Color(0.52f,0.52f,0.54f);
            if (type == RtsBuildingType.Blacksmith) return new Color(0.23f,0.24f,0.28f);
            if (type == RtsBuildingType.Granary) return new Color(.70f,.52f,.16f);
            if (type == RtsBuildingType.LumberCamp) return new Color(.24f,.40f,.16f);
            if (type == RtsBuildingType.MiningCamp) return new Color(.55f,.48f,.26f);
            if (type == RtsBuildingType.Temple) return new Color(.72f,.72f,.82f);
            if (type == RtsBuildingType.SiegeWorkshop) return new Color(.36f,.30f,.24f);
            if (type == RtsBuildingType.Gate) return new Color(.42f,.40f,.36f);
            if (type == RtsBuildingType.RecruitmentHall) return new Color(.56f,.22f,.16f);
            if (type == RtsBuildingType.HouseholdOffice) return new Color(.48f,.32f,.16f);
            if (type == RtsBuildingType.Armory) return new Color(.30f,.28f,.25f);
            if (type == RtsBuildingType.Cooperative) return new Color(.54f,.42f,.20f);
            if (type == RtsBuildingType.AgriculturalExtensionCenter) return new Color(.36f,.52f,.22f);
            if (type == RtsBuildingType.Wonder) return new Color(.78f,.68f,.30f);
            if (type == RtsBuildingType.Harbor) return new Color(.16f,.44f,.58f);
            return new Color(0.48f,0.50f,0.56f);
        }

        /// <summary>
        /// Releases selection input so it is not left suppressed, clears the singleton only if it
        /// still refers to this controller, and removes the line markers and the preview.
        /// </summary>
        private void OnDestroy()
        {
            if (selection != null) selection.InputSuppressed = false;
            if (Instance == this) Instance = null;
            ClearLinearPreview();
            if (preview != null) Destroy(preview);
        }
    }
}
