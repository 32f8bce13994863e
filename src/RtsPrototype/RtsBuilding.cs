/*
 * Runs one placed building: its health, upgrades, construction stages, unit training queue,
 * garrison, defensive fire, healing auras, gate behaviour, wall connectors, rally points, capture
 * and destruction. Initialize or RebindPhysicalV60 sets the type, team, economy and bootstrap
 * first; Update then drives the timed behaviour each frame, unless the match is finished or the
 * building is under construction. TryQueueUnit reserves the cost when an order is queued, and
 * Update counts that order down and spawns the unit through the bootstrap. Damage comes in through
 * TakeDamage or TakeSiegeDamage. A lethal hit on a town center from a living attacker of another
 * team hands buildings to the attacker; any other lethal hit destroys the building. The combat id
 * counter and the city alarm and siege timers are static, so every building shares them;
 * ResetStaticSessionState puts them back to their start values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using System.Linq;

namespace RtsPrototype
{
    /// <summary>
    /// The collider is needed: the selection highlight takes its bounds, an open gate turns it into
    /// a trigger, and a farm rally point is the closest point on it.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public sealed class RtsBuilding : MonoBehaviour, ICombatTarget
    {
        /// <summary>
        /// Counts every queued order, including the one in training; TryQueueUnit refuses once this
        /// many are waiting.
        /// </summary>
        public const int MaximumTrainingQueue = 8;

        /// <summary>
        /// Shared by all buildings; each Initialize or RebindPhysicalV60 takes the next value.
        /// RefreshWallNetworkVisual compares these ids so that only one building of each wall pair
        /// draws the connector.
        /// </summary>
        private static int nextCombatId = 100000;
        private PlayerEconomy economy;
        private RtsBootstrap bootstrap;
        /// <summary>
        /// Counted down in base training seconds (deltaTime times the age speed multiplier), so it
        /// is not wall-clock time; TrainingSecondsRemaining converts it.
        /// </summary>
        private float trainingRemaining;
        /// <summary>
        /// Full duration of the order at the head of the queue, kept so TrainingProgress can form a
        /// ratio; 0 when the queue is empty.
        /// </summary>
        private float currentTrainingDuration;
        /// <summary>
        /// Advanced after each successful spawn search, so successive units start at different
        /// angles around the building.
        /// </summary>
        private int spawnSequence;
        private float health;
        /// <summary>
        /// When above zero it replaces the computed MaxHealth entirely; SetRuntimeMaxHealthOverride
        /// keeps it at 1 or more.
        /// </summary>
        private float runtimeMaxHealthOverride;
        private WorldHealthBar healthBar;
        private Color baseColor;
        private float nextProductionTime;
        private float nextTowerAttackTime;
        /// <summary>
        /// Shared by the town center and temple aura branches; a building has one type, so only one
        /// of them ever uses it.
        /// </summary>
        private float nextAuraTime;
        private NavMeshObstacle navObstacle;
        private bool gateOpen;
        private bool gateLocked;
        /// <summary>
        /// Set while a hostile is inside the hard-block radius, or by an alarm; it blocks manual
        /// opening in ForceGateState.
        /// </summary>
        private bool gateEmergencyBlock;
        /// <summary>
        /// Time after which auto control may close an open gate; several callers only push it later
        /// with Mathf.Max.
        /// </summary>
        private float gateAutoCloseAt;
        private float nextGateSenseTime;
        /// <summary>
        /// Counts from the last gate scan, exposed for display.
        /// </summary>
        private int gateFriendlyPassers;
        private int gateEnemyThreats;
        private GameObject rallyFlag;
        private ResourceNode rallyResourceTarget;
        private RtsBuilding rallyFarmTarget;
        private GameObject selectionHighlight;
        private GameObject constructionShell;
        /// <summary>
        /// Records whether this building added its 10 population capacity, so removing it subtracts
        /// only what was added and a second add cannot happen.
        /// </summary>
        private bool economyEffectsApplied;
        private GameObject wallNetworkVisualRoot;
        private SiegeEngineMode selectedSiegeMode;

        public RtsBuildingType Type { get; private set; }
        public int CombatId { get; private set; }
        public RtsTeam Team { get; private set; }
        public bool IsAlive => health > 0f;
        public Vector3 CombatPosition => transform.position;
        public float Health => health;
        /// <summary>
        /// Same base damage and garrison terms as FireDefensiveBuildingAtNearestEnemy, but without
        /// the faction defensive damage multiplier. Example: a level 0 watch tower with garrison
        /// power 6 shows 18 + 6 × 2.2 = 31.2.
        /// </summary>
        public float DisplayAttackPower
        {
            get
            {
                if (Type != RtsBuildingType.WatchTower && Type != RtsBuildingType.TownCenter) return 0f;
                float baseDamage = Type == RtsBuildingType.TownCenter ? 7f + UpgradeLevel * 4f : 18f + UpgradeLevel * 9f;
                BuildingMilitaryUpgradeRecord data = CurrentBuildingUpgradeData;
                if (data != null) baseDamage += data.damageBonus;
                return baseDamage + GarrisonFirePower * (Type == RtsBuildingType.TownCenter ? 2.8f : 2.2f);
            }
        }
        /// <summary>
        /// Display value only; the damage code shown here does not read it. Example: a level 2 wall
        /// shows 9 + 2 × 2 = 13.
        /// </summary>
        public float DisplayDefensePower
        {
            get
            {
                switch (Type)
                {
                    case RtsBuildingType.Stronghold: return 12f;
                    case RtsBuildingType.Wall: return 9f + UpgradeLevel * 2f;
                    case RtsBuildingType.Gate: return 8f + UpgradeLevel * 2f;
                    case RtsBuildingType.WatchTower: return 6f + UpgradeLevel * 2f;
                    case RtsBuildingType.TownCenter: return 6f + UpgradeLevel * 2f;
                    default: return 3f + UpgradeLevel;
                }
            }
        }
        /// <summary>
        /// Matches the range used when firing. Example: a level 0 watch tower with garrison power 9
        /// gets 12 + min(2.5, 1.26) = 13.26.
        /// </summary>
        public float DisplayAttackRange
        {
            get
            {
                if (Type == RtsBuildingType.TownCenter) return 10.5f + Mathf.Min(3f, GarrisonFirePower * 0.22f);
                if (Type == RtsBuildingType.WatchTower) return 12f + (CurrentBuildingUpgradeData != null ? CurrentBuildingUpgradeData.rangeBonus : UpgradeLevel * 2.35f) + Mathf.Min(2.5f, GarrisonFirePower * 0.14f);
                return 0f;
            }
        }

        /// <summary>
        /// Null at level 0, so level 0 buildings take the hard-coded damage, range and garrison
        /// formulas.
        /// </summary>
        private BuildingMilitaryUpgradeRecord CurrentBuildingUpgradeData => UpgradeLevel <= 0 ? null : ThreeKingdomsGameData.GetBuildingUpgrade(Type, UpgradeLevel);
        /// <summary>
        /// Falls back to 1 when there is no record or the record's multiplier is not positive.
        /// </summary>
        private float BuildingUpgradeHpMultiplier => CurrentBuildingUpgradeData != null && CurrentBuildingUpgradeData.hpMultiplier > 0f ? CurrentBuildingUpgradeData.hpMultiplier : 1f;
        /// <summary>
        /// Worked out on every read, so a change in upgrade level or faction bonus moves MaxHealth
        /// without moving health; TryUpgrade adds the difference itself. The faction multiplier
        /// applies only to player buildings.
        /// </summary>
        public float MaxHealth => runtimeMaxHealthOverride > 0f
            ? runtimeMaxHealthOverride
            : GetBaseMaxHealth() * BuildingUpgradeHpMultiplier *
              (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetBuildingHealthMultiplier() : 1f);

        /// <summary>
        /// The value is floored at 1, so the health-bar division cannot divide by zero. With refill
        /// the building is set to full health; without it, current health is only clamped down to
        /// the new maximum.
        /// </summary>
        public void SetRuntimeMaxHealthOverride(float value, bool refill = true)
        {
            runtimeMaxHealthOverride = Mathf.Max(1f, value);
            if (refill)
            {
                health = runtimeMaxHealthOverride;
            }
            else
            {
                health = Mathf.Min(health, runtimeMaxHealthOverride);
            }

            if (healthBar != null)
            {
                healthBar.SetNormalized(Mathf.Clamp01(health / runtimeMaxHealthOverride));
            }
        }

        /// <summary>
        /// A data record with a positive baseHealth wins; otherwise the table is used, and types
        /// not listed, such as Stronghold, get 1200.
        /// </summary>
        private float GetBaseMaxHealth() {
            BuildingTypeDataRecord rule = ThreeKingdomsGameData.GetBuildingType(Type);
            if (rule != null && rule.baseHealth > 0f) return rule.baseHealth;
            switch (Type) {
                case RtsBuildingType.House: return 350f;
                case RtsBuildingType.Barracks: return 600f;
                case RtsBuildingType.Farm: return 250f;
                case RtsBuildingType.WatchTower: return 500f;
                case RtsBuildingType.TownCenter: return 1000f;
                case RtsBuildingType.Stable: return 700f;
                case RtsBuildingType.Market: return 550f;
                case RtsBuildingType.Wall: return 700f;
                case RtsBuildingType.Gate: return 650f;
                case RtsBuildingType.Blacksmith: return 650f;
                case RtsBuildingType.Temple: return 750f;
                case RtsBuildingType.Granary: return 450f;
                case RtsBuildingType.LumberCamp: return 450f;
                case RtsBuildingType.MiningCamp: return 450f;
                case RtsBuildingType.SiegeWorkshop: return 850f;
                case RtsBuildingType.RecruitmentHall: return 700f;
                case RtsBuildingType.HouseholdOffice: return 650f;
                case RtsBuildingType.Armory: return 800f;
                case RtsBuildingType.Cooperative: return 700f;
                case RtsBuildingType.AgriculturalExtensionCenter: return 800f;
                case RtsBuildingType.Wonder: return 2500f;
                default: return 1200f;
            }
        }
        public bool IsDamaged => health < MaxHealth;
        public int UpgradeLevel { get; private set; }
        /// <summary>
        /// Mode 0 and 1 map to their own labels; any other value reads as the siege-priority mode,
        /// which matches the third branch of the target score in
        /// FireDefensiveBuildingAtNearestEnemy.
        /// </summary>
        public string TowerTargetingMode
        {
            get
            {
                switch (towerTargetingMode)
                {
                    case 0: return "Nearest";
                    case 1: return "Lowest Health";
                    default: return "Siege First";
                }
            }
        }
        public SiegeEngineMode SelectedSiegeMode => selectedSiegeMode;
        /// <summary>
        /// Prefers the data record's name and uses built-in text per mode when the record or name
        /// is missing.
        /// </summary>
        public string SelectedSiegeModeLabel {
            get {
                SiegeEngineDataRecord rule = ThreeKingdomsGameData.GetSiegeEngine(selectedSiegeMode);
                if (rule != null && !string.IsNullOrWhiteSpace(rule.name)) return rule.name;
                return selectedSiegeMode == SiegeEngineMode.BatteringRam ? "XE PHÁ CỔNG" : selectedSiegeMode == SiegeEngineMode.Catapult ? "MÁY BẮN ĐÁ" : "THANG CÔNG THÀNH";
            }
        }
        /// <summary>
        /// Returns null unless this is a finished, living player siege workshop. It tries the next
        /// mode, then the one after, and on the third attempt the current mode again, keeping the
        /// first whose required workshop level is met. Without data records, Catapult needs level 2
        /// and AssaultLadder level 1, so at level 1 the Catapult is skipped. The modulo assumes the
        /// three modes have the values 0 to 2.
        /// </summary>
        public string CycleSiegeMode()
        {
            if (Type != RtsBuildingType.SiegeWorkshop || Team != RtsTeam.Player || IsUnderConstruction || !IsAlive) return null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                SiegeEngineMode candidate = (SiegeEngineMode)(((int)selectedSiegeMode + attempt) % 3);
                SiegeEngineDataRecord rule = ThreeKingdomsGameData.GetSiegeEngine(candidate);
                int requiredLevel = rule != null ? rule.requiredWorkshopLevel : candidate == SiegeEngineMode.Catapult ? 2 : candidate == SiegeEngineMode.AssaultLadder ? 1 : 0;
                if (UpgradeLevel >= requiredLevel) { selectedSiegeMode = candidate; GameEventLog.Instance?.Add("Công Thành Xưởng chuyển sang: " + SelectedSiegeModeLabel); return SelectedSiegeModeLabel; }
            }
            return SelectedSiegeModeLabel;
        }
        /// <summary>
        /// Status text chosen by UpgradeLevel: 0 or less, exactly 1, or 2 and above.
        /// </summary>
        public string SiegeUnlockStatus => UpgradeLevel <= 0 ? "Lv0: Xe Phá Cổng • Nâng Lv1 mở Thang Công Thành" : UpgradeLevel == 1 ? "Lv1: Ram + Thang • Nâng Lv2 mở Máy Bắn Đá" : "Lv" + UpgradeLevel + ": Đã mở đủ khí giới";
        public int TrainingQueue => trainingOrders.Count;
        /// <summary>
        /// Leaves room for automatic producers only while fewer than two orders are queued.
        /// </summary>
        public bool HasSafeAutoProductionRoom => !IsUnderConstruction && IsAlive && trainingOrders.Count < 2;
        /// <summary>
        /// Returns Worker when the queue is empty, so callers should check TrainingQueue first.
        /// </summary>
        public RtsUnitRole CurrentTrainingRole => TrainingQueue > 0 ? trainingOrders.Peek() : RtsUnitRole.Worker;
        /// <summary>
        /// Example: duration 6 with 1.5 remaining gives 1 − 0.25 = 0.75.
        /// </summary>
        public float TrainingProgress => TrainingQueue > 0 && currentTrainingDuration > 0f
            ? Mathf.Clamp01(1f - trainingRemaining / currentTrainingDuration)
            : 0f;
        /// <summary>
        /// Divides the base-second countdown by the current speed multiplier; 3 base seconds at
        /// multiplier 1.5 shows as 2 seconds.
        /// </summary>
        public float TrainingSecondsRemaining => Mathf.Max(0f, trainingRemaining / (AgeProgressionController.Instance != null ? AgeProgressionController.Instance.TrainingSpeedMultiplier : 1f));
        public Vector3 RallyPoint { get; private set; }
        public bool HasRallyPoint { get; private set; }
        /// <summary>
        /// Drops a depleted node without clearing the field, so RallyStatus and worker spawning
        /// fall back to the ground point.
        /// </summary>
        public ResourceNode RallyResourceTarget => rallyResourceTarget != null && !rallyResourceTarget.IsDepleted ? rallyResourceTarget : null;
        public RtsBuilding RallyFarmTarget => rallyFarmTarget != null && rallyFarmTarget.IsAlive && !rallyFarmTarget.IsUnderConstruction && rallyFarmTarget.Type == RtsBuildingType.Farm ? rallyFarmTarget : null;
        /// <summary>
        /// Priority is resource target, then farm target, then ground point, then none.
        /// </summary>
        public string RallyStatus => RallyResourceTarget != null ? "AUTO " + RallyResourceTarget.Type : RallyFarmTarget != null ? "AUTO FARM" : HasRallyPoint ? "GROUND" : "NONE";
        public string GateStatus => Type != RtsBuildingType.Gate ? "Không phải Cổng Thành" : (gateLocked ? "KHÓA CỔNG" : gateOpen ? "MỞ CỔNG" : "ĐÓNG CỔNG") + (gateEmergencyBlock ? " • ĐỊCH ÁP SÁT" : "") + (gateAutoControl ? " • AUTO" : " • THỦ CÔNG");
        public bool IsGateOpen => gateOpen;
        public bool GateAutoControl => gateAutoControl;
        public bool IsGateLocked => gateLocked;
        public bool GateEmergencyBlock => gateEmergencyBlock;
        public int GateFriendlyPassers => gateFriendlyPassers;
        public int GateEnemyThreats => gateEnemyThreats;
        public bool IsUnderConstruction { get; private set; }
        public float ConstructionProgress => Mathf.Clamp01(health / MaxHealth);
        /// <summary>
        /// Scans every unit in the scene on each read; it counts living same-team gatherers whose
        /// RepairTarget is this building, but only while it is under construction.
        /// </summary>
        public int AssignedBuildWorkers => IsUnderConstruction ? Object.FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == Team && unit.CanGather && unit.RepairTarget == this) : 0;
        /// <summary>
        /// Same count as AssignedBuildWorkers, but only for a finished building that is missing
        /// health.
        /// </summary>
        public int AssignedRepairWorkers => !IsUnderConstruction && IsDamaged ? Object.FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == Team && unit.CanGather && unit.RepairTarget == this) : 0;
        public bool IsSelected { get; private set; }
        public int FarmWorkerCapacity => Type == RtsBuildingType.Farm ? 4 : 0;
        /// <summary>
        /// Counts units farming this building whatever their team or alive flag; FarmWorkerCapacity
        /// caps it at 4 in Update's harvest.
        /// </summary>
        public int FarmWorkerCount => Type == RtsBuildingType.Farm ? Object.FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsFarming && unit.FarmTarget == this) : 0;
        public bool HasFarmWorkerSlot => Type == RtsBuildingType.Farm && FarmWorkerCount < FarmWorkerCapacity;
        /// <summary>
        /// A positive capacity in the upgrade record wins; otherwise town centers hold 10 + 2 per
        /// level, watch towers 5 + 2 per level, and all other types 0, which makes CanGarrison
        /// false.
        /// </summary>
        public int GarrisonCapacity
        {
            get
            {
                BuildingMilitaryUpgradeRecord data = CurrentBuildingUpgradeData;
                if (data != null && data.garrisonCapacity > 0) return data.garrisonCapacity;
                if (Type == RtsBuildingType.TownCenter) return 10 + UpgradeLevel * 2;
                if (Type == RtsBuildingType.WatchTower) return 5 + UpgradeLevel * 2;
                return 0;
            }
        }
        public int GarrisonedCount
        {
            get
            {
                // Reading the count prunes entries that were destroyed, no longer exist, or now
                // name another host, so this getter changes the list.
                garrisonedUnits.RemoveAll(unit => unit == null || !unit.Exists || unit.GarrisonHost != this);
                return garrisonedUnits.Count;
            }
        }
        /// <summary>
        /// Only player buildings accept a garrison.
        /// </summary>
        public bool CanGarrison => GarrisonCapacity > 0 && Team == RtsTeam.Player && !IsUnderConstruction && IsAlive;
        /// <summary>
        /// Counts without pruning first, so stale entries that still exist and are ranged are
        /// included until GarrisonedCount or GarrisonFirePower runs.
        /// </summary>
        public int GarrisonRangedCount => garrisonedUnits.Count(unit => unit != null && unit.Exists && (unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger));
        /// <summary>
        /// Ranged roles add 3, workers 1, healers 0 and all other roles 2. For player buildings the
        /// faction multiplier then applies and the result is rounded. Example: two archers, a
        /// swordsman and a worker give 9; with multiplier 1.2 that is round(10.8) = 11. Without a
        /// FactionController the Wei rule is used.
        /// </summary>
        public int GarrisonFirePower
        {
            get
            {
                garrisonedUnits.RemoveAll(unit => unit == null || !unit.Exists || unit.GarrisonHost != this);
                int power = 0;
                foreach (RtsUnit unit in garrisonedUnits)
                {
                    if (unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger) power += 3;
                    else if (unit.Role == RtsUnitRole.Worker) power += 1;
                    else if (unit.Role == RtsUnitRole.Healer) power += 0;
                    else power += 2;
                }
                CityDefenseRuleRecord cityRule = ThreeKingdomsGameData.GetCityDefenseRule(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei);
                if (Team == RtsTeam.Player && cityRule != null && cityRule.garrisonPowerMultiplier > 0f) power = Mathf.RoundToInt(power * cityRule.garrisonPowerMultiplier);
                return power;
            }
        }


        /// <summary>
        /// The highlight is made once, on first use, then only shown or hidden.
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            if (selectionHighlight == null)
            {
                Bounds bounds = GetComponent<Collider>().bounds;
                // The disc is sized from the collider bounds at creation time, so later changes to
                // the building's scale do not resize it.
                selectionHighlight = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                selectionHighlight.name = "Building Selection Highlight";
                selectionHighlight.transform.position = new Vector3(bounds.center.x, bounds.min.y + 0.045f, bounds.center.z);
                selectionHighlight.transform.localScale = new Vector3(bounds.extents.x + 0.38f, 0.025f, bounds.extents.z + 0.38f);
                // The disc's collider is removed so it does not block clicks or physics against
                // the building.
                Object.Destroy(selectionHighlight.GetComponent<Collider>());
                selectionHighlight.GetComponent<Renderer>().material.color = new Color(0.12f, 0.78f, 1f);
                // worldPositionStays keeps the world position and scale just set under the scaled
                // parent.
                selectionHighlight.transform.SetParent(transform, true);
            }
            selectionHighlight.SetActive(selected);
        }

        /// <summary>
        /// Rebinds an existing building object to restored state without the visual decoration,
        /// health bar, new NavMeshObstacle or population capacity that Initialize adds; it uses
        /// whatever NavMeshObstacle is already on the object.
        /// </summary>
        public void RebindPhysicalV60(
            RtsBuildingType type,
            RtsTeam team,
            PlayerEconomy playerEconomy,
            RtsBootstrap worldBootstrap,
            Color color,
            float restoredHealth)
        {
            CombatId = nextCombatId++;
            // Type and Team are set before health because MaxHealth reads both.
            Type = type;
            Team = team;
            economy = playerEconomy;
            bootstrap = worldBootstrap;
            baseColor = color;
            // Restored health is kept between 1 and the current MaxHealth, so a restored building
            // is never dead on arrival.
            health = Mathf.Clamp(restoredHealth, 1f, MaxHealth);

            Renderer rend = GetComponent<Renderer>();
            if (rend != null && rend.sharedMaterial != null)
            {
                // The tint moves from red toward the base colour as the health fraction rises; the
                // same lerp is used on damage and repair.
                rend.material.color = Color.Lerp(Color.red, baseColor, health / MaxHealth);
            }

            navObstacle = GetComponent<NavMeshObstacle>();
            WorldRegionController.Instance?.RegisterMapObject(gameObject);
            // Re-enables the component so Update runs again.
            enabled = true;
        }

        public void Initialize(RtsBuildingType type, PlayerEconomy playerEconomy, RtsBootstrap worldBootstrap)
        {
            Initialize(type, RtsTeam.Player, playerEconomy, worldBootstrap);
        }

        /// <summary>
        /// Type and Team are set before health = MaxHealth because MaxHealth depends on them.
        /// applyEconomyEffects lets callers place a player House or TownCenter without adding
        /// population capacity.
        /// </summary>
        public void Initialize(RtsBuildingType type, RtsTeam team, PlayerEconomy playerEconomy, RtsBootstrap worldBootstrap, bool applyEconomyEffects = true)
        {
            CombatId = nextCombatId++;
            Type = type;
            Team = team;
            health = MaxHealth;
            economy = playerEconomy;
            bootstrap = worldBootstrap;
            // The base colour is read before DecorateBuilding runs, and the renderer is required
            // here.
            baseColor = GetComponent<Renderer>().material.color;

            RtsVisualFactory.DecorateBuilding(gameObject, type, team, baseColor);
            Renderer rend = GetComponent<Renderer>();
            if (rend != null && RtsVisualFactory.ShouldHideCoreRenderer(type)) {
                rend.enabled = false;
            }
            BuildingWorldSpriteVisual.TryAttach(gameObject, type, team);
            gameObject.AddComponent<RtsVisualFeedback>();

            // A carving box obstacle cuts the footprint out of the navmesh while it is stationary;
            // SetGateOpenState disables it to let units through an open gate.
            navObstacle = gameObject.AddComponent<NavMeshObstacle>();
            navObstacle.shape = NavMeshObstacleShape.Box;
            navObstacle.carving = true;
            navObstacle.carveOnlyStationary = true;

            // Grants +10 population capacity and sets economyEffectsApplied so
            // RemoveEconomyEffects or BeginConstruction can take it back exactly once.
            if (applyEconomyEffects && team == RtsTeam.Player && (type == RtsBuildingType.House || type == RtsBuildingType.TownCenter))
            {
                economy.AddPopulationCapacity(10);
                economyEffectsApplied = true;
            }

            // Stronghold takes 0.68 instead of 0.72 as the first health-bar argument.
            healthBar = WorldHealthBar.Attach(
                transform,
                type == RtsBuildingType.Stronghold ? 0.68f : 0.72f,
                0.9f);
            healthBar.SetNormalized(1f);
            WorldRegionController.Instance?.RegisterMapObject(gameObject);
        }

        /// <summary>
        /// Checks run in order: objective-camp component, construction, queue limit, age unlock,
        /// faction-unique rules, cost, producer type, and finally team plus reservation. Because
        /// the reservation comes last, a refused order reserves nothing. Returns false without side
        /// effects on any refusal.
        /// </summary>
        public bool TryQueueUnit(RtsUnitRole role)
        {
            if (GetComponent<RtsCentralFieldCampObjectiveV75>() != null) return false;
            if (IsUnderConstruction || trainingOrders.Count >= MaximumTrainingQueue) return false;

            int requiredAge = RtsUnitEconomyRules.GetRequiredAge(role);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) return false;
            if (FactionUniqueContent.IsUniqueRole(role) && (!FactionUniqueContent.IsRoleForCurrentFaction(role) || TechnologyController.Instance == null || !TechnologyController.Instance.FactionMastery)) return false;
            RtsUnitEconomyRules.GetCost(role, out int food, out int wood, out int gold);
            // A siege order takes its cost, level and age requirement from the currently selected
            // siege mode's record, with food set to 0; without a record the generic siege cost
            // applies.
            if (role == RtsUnitRole.Siege)
            {
                SiegeEngineDataRecord siegeRule = ThreeKingdomsGameData.GetSiegeEngine(selectedSiegeMode);
                if (siegeRule != null)
                {
                    food = 0;
                    wood = siegeRule.woodCost;
                    gold = siegeRule.goldCost;
                    if (UpgradeLevel < siegeRule.requiredWorkshopLevel) return false;
                    if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(siegeRule.requiredAge)) return false;
                }
            }
            // Healers come from temples, siege from siege workshops, workers from town centers or
            // cooperatives, faction-unique roles from their listed producer, cavalry and scouts
            // from stables, and every other role from barracks.
            bool producerMatches = role == RtsUnitRole.Healer ? Type == RtsBuildingType.Temple :
                                   role == RtsUnitRole.Siege ? Type == RtsBuildingType.SiegeWorkshop :
                                   role == RtsUnitRole.Worker ? Type == RtsBuildingType.TownCenter || Type == RtsBuildingType.Cooperative :
                                   (FactionUniqueContent.IsUniqueRole(role) ? Type == FactionUniqueContent.GetProducerType(role) :
                                   (role == RtsUnitRole.Cavalry || role == RtsUnitRole.Scout ? Type == RtsBuildingType.Stable : Type == RtsBuildingType.Barracks));
            // Enemy buildings, a missing economy or a wrong producer fail here before
            // TryReserveUnit, so nothing is reserved for them.
            if (!(Team == RtsTeam.Player && economy != null && producerMatches && economy.TryReserveUnit(food, wood, gold))) return false;

            trainingOrders.Enqueue(role);
            // The siege mode is captured at queue time in a parallel queue holding only siege
            // orders; its head belongs to the oldest queued siege order, even if the player
            // changes the selected mode later.
            if (role == RtsUnitRole.Siege)
                siegeTrainingModes.Enqueue(selectedSiegeMode);
            // Gives a worker producer a default ground rally point the first time it queues a
            // worker without one.
            if (role == RtsUnitRole.Worker && (Type == RtsBuildingType.TownCenter || Type == RtsBuildingType.Cooperative) && !HasRallyPoint) EnsureDefaultWorkerProducerRallyV108();
            // The timer starts only when the queue goes from empty to one order; later orders
            // start when Update finishes the previous one.
            if (TrainingQueue == 1) StartCurrentTraining();
            return true;
        }
        /// <summary>
        /// First samples the navmesh in front of the building at max(8, 0.75 × scale.z + 5) within
        /// 12 units, then around the building within 18. If both fail, no rally point is set.
        /// Example: scale.z 6 gives a distance of 9.5.
        /// </summary>
        private void EnsureDefaultWorkerProducerRallyV108()
        {
            Vector3 forward = transform.forward.sqrMagnitude > 0.01f ? transform.forward.normalized : Vector3.forward;
            if (NavMesh.SamplePosition(transform.position + forward * Mathf.Max(8f, transform.localScale.z * 0.75f + 5f), out NavMeshHit hit, 12f, NavMesh.AllAreas)) SetRallyPoint(hit.position);
            else if (NavMesh.SamplePosition(transform.position, out hit, 18f, NavMesh.AllAreas)) SetRallyPoint(hit.position);
            Debug.Log($"[Rally V108] {Type} worker-producer default rally • has={HasRallyPoint} • point={RallyPoint}");
        }

        /// <summary>
        /// The count includes the order that is currently training.
        /// </summary>
        public int CountQueued(RtsUnitRole role)
        {
            int count = 0;
            foreach (RtsUnitRole queued in trainingOrders)
            {
                if (queued == role) count++;
            }
            return count;
        }

        /// <summary>
        /// A unit data record wins, floored at 0.1 seconds; then faction-unique times; then the
        /// table, with 6 seconds for roles not listed.
        /// </summary>
        public static float GetTrainingTime(RtsUnitRole role)
        {
            UnitTypeDataRecord rule = ThreeKingdomsGameData.GetUnit(role);
            if (rule != null) return Mathf.Max(0.1f, rule.trainingSeconds);
            if (FactionUniqueContent.IsUniqueRole(role)) return FactionUniqueContent.GetTrainingTime(role);
            switch (role)
            {
                case RtsUnitRole.Worker: return 4f;
                case RtsUnitRole.Swordsman: return 6f;
                case RtsUnitRole.FemaleArcher: return 7f;
                case RtsUnitRole.Archer: return 7f;
                case RtsUnitRole.Cavalry: return 10f;
                case RtsUnitRole.Scout: return 5f;
                case RtsUnitRole.Healer: return 8f;
                case RtsUnitRole.FemalePikeman: return 7f;
                case RtsUnitRole.Pikeman: return 7f;
                case RtsUnitRole.Crossbowman: return 8f;
                case RtsUnitRole.Siege: return 15f;
                default: return 6f;
            }
        }

        /// <summary>
        /// Called whenever the head of the queue changes. It clears the timers on an empty queue,
        /// and for siege orders it uses the training time of the mode stored for that order.
        /// </summary>
        private void StartCurrentTraining()
        {
            if (trainingOrders.Count == 0)
            {
                trainingRemaining = 0f;
                currentTrainingDuration = 0f;
                return;
            }

            RtsUnitRole role = trainingOrders.Peek();
            currentTrainingDuration = GetTrainingTime(role);
            if (role == RtsUnitRole.Siege && siegeTrainingModes.Count > 0)
            {
                SiegeEngineDataRecord siegeRule = ThreeKingdomsGameData.GetSiegeEngine(siegeTrainingModes.Peek());
                if (siegeRule != null) currentTrainingDuration = Mathf.Max(0.1f, siegeRule.trainingSeconds);
            }
            trainingRemaining = currentTrainingDuration;
        }

        /// <summary>
        /// These timers are static and compared with Time.time, so an alarm or siege raised by any
        /// building is seen by all of them.
        /// </summary>
        private static float cityAlarmUntil;
        private static float siegeUnderwayUntil;
        public static bool CityAlarmActive => Time.time < cityAlarmUntil;
        public static float CityAlarmRemaining => Mathf.Max(0f, cityAlarmUntil - Time.time);
        public static void ClearCityAlarm() { cityAlarmUntil = 0f; }
        /// <summary>
        /// Resets the shared counter and timers, which otherwise keep their values between
        /// sessions.
        /// </summary>
        public static void ResetStaticSessionState()
        {
            nextCombatId = 100000;
            cityAlarmUntil = 0f;
            siegeUnderwayUntil = 0f;
        }
        public static bool SiegeUnderway => Time.time < siegeUnderwayUntil;
        public static float SiegeRemaining => Mathf.Max(0f, siegeUnderwayUntil - Time.time);
        /// <summary>
        /// 0 nearest, 1 lowest health fraction, 2 siege first; CycleTowerTargeting steps through
        /// them.
        /// </summary>
        private int towerTargetingMode;
        /// <summary>
        /// Order matters: a farm returns right after its harvest step, so it never fires, heals or
        /// trains. Every other type can fire, heal and then train in the same frame.
        /// </summary>
        private void Update()
        {
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            if (IsUnderConstruction) return;

            if (Type == RtsBuildingType.Gate && Time.time >= nextGateSenseTime)
            {
                // The gate scans every 0.25 seconds instead of every frame, since each scan walks
                // all units.
                nextGateSenseTime = Time.time + 0.25f;
                UpdateSmartGate();
            }

            if (Type == RtsBuildingType.Farm && Team == RtsTeam.Player && economy != null && Time.time >= nextProductionTime)
            {
                int workers = Mathf.Clamp(FarmWorkerCount, 0, FarmWorkerCapacity);
                // The interval is max(2.5, 3.2 − 0.2 × level), which is 3.2 seconds at level 0 and
                // 2.6 at level 3. The timer moves on even with no workers.
                nextProductionTime = Time.time + Mathf.Max(2.5f, 3.2f - UpgradeLevel * 0.2f);
                if (workers > 0)
                {
                    // Example: three workers at level 2 harvest 3 × (4 + 4) = 24 food per tick.
                    int harvest = workers * (4 + UpgradeLevel * 2);
                    economy.Add(ResourceType.Food, harvest);
                    FloatingCombatText.Show(transform.position + Vector3.up * 1.15f, "+" + harvest + " Food", new Color(0.38f, 0.95f, 0.28f));
                }
                return;
            }

            // Any watch tower fires whatever its team; a town center fires only for the player and
            // only while holding a garrison.
            if (Time.time >= nextTowerAttackTime && ((Type == RtsBuildingType.WatchTower) || (Type == RtsBuildingType.TownCenter && Team == RtsTeam.Player && GarrisonedCount > 0)))
            {
                FireDefensiveBuildingAtNearestEnemy();
            }

            // Every 2 seconds it heals each living same-team unit within 10 units (squared
            // distance 100) by 4.
            if (Type == RtsBuildingType.TownCenter && Team == RtsTeam.Player && Time.time >= nextAuraTime)
            {
                nextAuraTime = Time.time + 2f;
                foreach (RtsUnit friendly in Object.FindObjectsByType<RtsUnit>())
                {
                    if (friendly.Team == Team && friendly.IsAlive && (friendly.transform.position - transform.position).sqrMagnitude <= 100f)
                    {
                        friendly.AddHealth(4f);
                    }
                }
            }

            // Every 2 seconds the temple heals units within 12 units by 6, and calls Repair(3) on
            // damaged same-team buildings in that radius. Because Repair also completes
            // construction, nearby building sites are advanced too.
            if (Type == RtsBuildingType.Temple && Team == RtsTeam.Player && Time.time >= nextAuraTime)
            {
                nextAuraTime = Time.time + 2f;
                foreach (RtsUnit friendly in Object.FindObjectsByType<RtsUnit>())
                {
                    if (friendly.Team == Team && friendly.IsAlive && (friendly.transform.position - transform.position).sqrMagnitude <= 144f)
                    {
                        friendly.AddHealth(6f);
                    }
                }
                foreach (RtsBuilding friendlyBuilding in Object.FindObjectsByType<RtsBuilding>())
                {
                    if (friendlyBuilding != this && friendlyBuilding.Team == Team && friendlyBuilding.IsAlive && friendlyBuilding.IsDamaged && (friendlyBuilding.transform.position - transform.position).sqrMagnitude <= 144f) friendlyBuilding.Repair(3f);
                }
            }

            // Only producer types with queued orders train.
            if ((Type != RtsBuildingType.Barracks && Type != RtsBuildingType.TownCenter && Type != RtsBuildingType.Cooperative && Type != RtsBuildingType.Stable && Type != RtsBuildingType.Temple && Type != RtsBuildingType.SiegeWorkshop) || TrainingQueue <= 0) return;
            float speed = AgeProgressionController.Instance != null ? AgeProgressionController.Instance.TrainingSpeedMultiplier : 1f;
            trainingRemaining -= Time.deltaTime * speed;
            // When no open spawn spot is found, the finished order waits and retries 0.4 base
            // seconds later instead of being lost.
            if (trainingRemaining > 0f) return;
            if (!TryFindOpenSpawnPosition(out Vector3 spawnPosition))
            {
                trainingRemaining = 0.4f;
                return;
            }
            RtsUnitRole role = trainingOrders.Dequeue();
            SiegeEngineMode siegeMode = selectedSiegeMode;
            // The siege mode stored at queue time is used here, not the mode selected now.
            if (role == RtsUnitRole.Siege && siegeTrainingModes.Count > 0) siegeMode = siegeTrainingModes.Dequeue();
            RtsUnit trained = bootstrap.SpawnTrainedPlayerUnit(spawnPosition, role, this);
            if (role == RtsUnitRole.Siege && trained != null)
            {
                SiegeEngineSpecialization spec = trained.GetComponent<SiegeEngineSpecialization>();
                if (spec == null) spec = trained.gameObject.AddComponent<SiegeEngineSpecialization>();
                spec.Initialize(siegeMode);
            }
            bool assignedToFarm = false;
            if (role == RtsUnitRole.Worker)
            {
                // A ground rally next to a resource or farm is turned into a gather or farm target
                // the first time, and later workers reuse that cached target.
                ResolveContextualRallyFromPoint();
                if (RallyFarmTarget != null)
                {
                    assignedToFarm = trained.AssignFarmWork(RallyFarmTarget);
                }
                else if (RallyResourceTarget != null && economy != null)
                {
                    trained.AssignGather(RallyResourceTarget, economy);
                    // The flag is also set after a gather assignment so the worker is not sent on
                    // to the ground rally point.
                    assignedToFarm = true;
                }
            }

            if (!assignedToFarm && HasRallyPoint)
            {
                trained.MoveTo(RallyPoint);
            }

            GameStatistics.Instance?.RecordTrainedUnit();
            GameEventLog.Instance?.Add(trained.Role + " trained");
            // Starts the next order at its full duration, or clears the timers if the queue is
            // empty.
            StartCurrentTraining();
        }

        /// <summary>
        /// Searches 24 points in 4 rings of 6 attempts: the angle steps 47° per attempt and 137.5°
        /// per earlier successful spawn, and the radius grows 1.15 per ring from half the larger
        /// horizontal scale plus 1.5. A point must be on the navmesh within 2.25 and have no
        /// non-trigger collider in a 0.48 sphere 0.7 above it. Example: scale 4 × 6 gives base 4.5,
        /// and attempt 13 tries 4.5 + 2 × 1.15 = 6.8.
        /// </summary>
        private bool TryFindOpenSpawnPosition(out Vector3 spawnPosition)
        {
            float baseDistance = Mathf.Max(transform.localScale.x, transform.localScale.z) * 0.5f + 1.5f;
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float angle = (spawnSequence * 137.5f + attempt * 47f + transform.eulerAngles.y) * Mathf.Deg2Rad;
                float distance = baseDistance + (attempt / 6) * 1.15f;
                Vector3 candidate = transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 2.25f, NavMesh.AllAreas) &&
                    !Physics.CheckSphere(hit.position + Vector3.up * 0.7f, 0.48f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // spawnSequence moves on only after a success, so failed frames retry from the
                    // same starting angle.
                    spawnSequence++;
                    spawnPosition = hit.position;
                    return true;
                }
            }

            // On failure the building's own position is returned together with false.
            spawnPosition = transform.position;
            return false;
        }

        /// <summary>
        /// Dead buildings and building sites are excluded, so they neither draw connectors nor
        /// count as neighbours.
        /// </summary>
        private bool IsWallNetworkMember => (Type == RtsBuildingType.Wall || Type == RtsBuildingType.Gate) && IsAlive && !IsUnderConstruction;

        public int WallNetworkNeighborCount
        {
            get
            {
                if (!IsWallNetworkMember) return 0;
                // The 6.2-unit radius (squared 38.44) matches the longest connector
                // RefreshWallNetworkVisual draws.
                return Object.FindObjectsByType<RtsBuilding>().Count(building => building != null && building != this && building.Team == Team && building.IsWallNetworkMember && (building.transform.position - transform.position).sqrMagnitude <= 38.44f);
            }
        }

        /// <summary>
        /// Asks every same-team wall or gate within 8 units (squared 64), including this one, to
        /// rebuild its own connectors.
        /// </summary>
        private void RefreshNearbyWallNetwork()
        {
            if (Type != RtsBuildingType.Wall && Type != RtsBuildingType.Gate) return;
            foreach (RtsBuilding building in Object.FindObjectsByType<RtsBuilding>())
            {
                if (building != null && building.Team == Team && (building.Type == RtsBuildingType.Wall || building.Type == RtsBuildingType.Gate) && (building.transform.position - transform.position).sqrMagnitude <= 64f)
                    building.RefreshWallNetworkVisual();
            }
        }

        /// <summary>
        /// Rebuilds from scratch. A connector is drawn only toward partners with a higher CombatId,
        /// so each pair gets one beam, owned by the lower-id building.
        /// </summary>
        private void RefreshWallNetworkVisual()
        {
            if (wallNetworkVisualRoot != null) Object.Destroy(wallNetworkVisualRoot);
            wallNetworkVisualRoot = null;
            if (!IsWallNetworkMember) return;

            wallNetworkVisualRoot = new GameObject("Wall Network Connectors");
            wallNetworkVisualRoot.transform.SetParent(transform, true);
            foreach (RtsBuilding other in Object.FindObjectsByType<RtsBuilding>())
            {
                if (other == null || other == this || other.Team != Team || !other.IsWallNetworkMember || other.CombatId <= CombatId) continue;
                Vector3 delta = Vector3.ProjectOnPlane(other.transform.position - transform.position, Vector3.up);
                float distance = delta.magnitude;
                // Horizontal gaps under 1.2 or over 6.2 get no connector.
                if (distance < 1.2f || distance > 6.2f) continue;
                Vector3 midpoint = (transform.position + other.transform.position) * 0.5f;
                // The beam spans the gap minus 2.9, so the ends stop short of both buildings; gaps
                // up to 3.26 give a length of 0.36 or less and are skipped. Example: a 5-unit gap
                // gives a 2.1-unit beam.
                float beamLength = Mathf.Max(0.35f, distance - 2.9f);
                if (beamLength <= 0.36f) continue;
                GameObject segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                segment.name = "Wall Connector";
                Object.Destroy(segment.GetComponent<Collider>());
                // The beam sits 0.45 above the lower of the two buildings, and never below a
                // height of 0.55.
                segment.transform.position = new Vector3(midpoint.x, Mathf.Max(0.55f, Mathf.Min(transform.position.y, other.transform.position.y) + 0.45f), midpoint.z);
                segment.transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
                segment.transform.localScale = new Vector3(0.42f, 0.85f, beamLength);
                segment.GetComponent<Renderer>().material.color = Color.Lerp(baseColor, other.baseColor, 0.5f);
                segment.transform.SetParent(wallNetworkVisualRoot.transform, true);
            }
        }

        /// <summary>
        /// The rebuild is delayed 0.2 seconds, longer than the 0.15-second destroy delay on death
        /// and after a sale's end-of-frame destroy, so neighbours redraw once this building is
        /// gone; beams this building owned go with it as its children.
        /// </summary>
        private void NotifyWallNeighborsBeforeRemoval()
        {
            if (Type != RtsBuildingType.Wall && Type != RtsBuildingType.Gate) return;
            foreach (RtsBuilding building in Object.FindObjectsByType<RtsBuilding>())
            {
                if (building != null && building != this && building.Team == Team && (building.Type == RtsBuildingType.Wall || building.Type == RtsBuildingType.Gate) && (building.transform.position - transform.position).sqrMagnitude <= 64f)
                    building.Invoke(nameof(RefreshWallNetworkVisual), 0.2f);
            }
        }
        public void TakeSiegeDamage(float amount, float gateBonus = 1f) => TakeSiegeDamageInternalV164(amount, null, gateBonus);
        public void TakeSiegeDamage(float amount, RtsUnit attacker, float gateBonus = 1f) => TakeSiegeDamageInternalV164(amount, attacker, gateBonus);

        /// <summary>
        /// Gates take the larger of the data weak-point multiplier and the caller's gateBonus,
        /// walls take the wall multiplier, and other types take 1. Amounts of zero or less are
        /// ignored.
        /// </summary>
        private void TakeSiegeDamageInternalV164(float amount, RtsUnit attacker, float gateBonus)
        {
            if (!IsAlive || amount <= 0f) return;
            float gateWeakPointBonus = ThreeKingdomsGameData.GetSiegeRule("gate_weak_point_multiplier", 1.35f);
            float wallBonus = ThreeKingdomsGameData.GetSiegeRule("wall_siege_multiplier", 1.12f);
            float structuralBonus = Type == RtsBuildingType.Gate ? Mathf.Max(gateWeakPointBonus, gateBonus) : Type == RtsBuildingType.Wall ? wallBonus : 1f;

            // Player walls and gates near garrisoned watch towers or town centers (within 12
            // units) take less damage: their summed fire power × 0.012, clamped to 1, moves the
            // multiplier toward 0.72. Example: gate bonus 1.35 with nearby power 25 gives 1.35 ×
            // (1 − 0.28 × 0.3) ≈ 1.237; a power of 84 or more gives the full 0.72 reduction.
            if (Team == RtsTeam.Player && (Type == RtsBuildingType.Gate || Type == RtsBuildingType.Wall))
            {
                float nearbyDefense = Mathf.Clamp01(Object.FindObjectsByType<RtsBuilding>()
                    .Where(post => post != null && post != this && post.Team == Team && post.IsAlive &&
                                   (post.Type == RtsBuildingType.WatchTower || post.Type == RtsBuildingType.TownCenter) &&
                                   (post.transform.position - transform.position).sqrMagnitude <= 144f)
                    .Sum(post => post.GarrisonFirePower) * 0.012f);
                structuralBonus *= Mathf.Lerp(1f, 0.72f, nearbyDefense);
            }

            // Any siege hit, on either team, keeps the shared siege flag up for at least 10 more
            // seconds.
            siegeUnderwayUntil = Mathf.Max(siegeUnderwayUntil, Time.time + 10f);
            if (Team == RtsTeam.Player) TriggerCityAlarm(12f);
            TakeDamageInternalV164(amount * structuralBonus, attacker);
        }


        /// <summary>
        /// Raises health like Repair but without floating text, tint, flash or construction
        /// completion; the health-bar division is guarded by a floor of 1 on MaxHealth.
        /// </summary>
        public void RepairInstantV4(float amount)
        {
            if (!IsAlive || amount <= 0f || health >= MaxHealth) return;
            health = Mathf.Min(MaxHealth, health + amount);
            if (healthBar != null) healthBar.SetNormalized(Mathf.Clamp01(health / Mathf.Max(1f, MaxHealth)));
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(false);
        }

        public void TakeDamage(float amount) => TakeDamageInternalV164(amount, null);
        public void TakeDamage(float amount, RtsUnit attacker) => TakeDamageInternalV164(amount, attacker);

        /// <summary>
        /// Ignored after the match ends, on a dead building, or for amounts of zero or less. Health
        /// drops to 0 at once, so IsAlive is false during the destroy delay and further hits do
        /// nothing.
        /// </summary>
        private void TakeDamageInternalV164(float amount, RtsUnit attacker)
        {
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            if (!IsAlive || amount <= 0f)
            {
                return;
            }
            // Captured before any capture code changes Team, so the notifications can report the
            // old owner.
            RtsTeam previousTeam = Team;
            // Uses the controller's objective check when an instance exists, and otherwise the
            // marker component on this object.
            bool promotedXiangyang = RtsCentralXiangyangCastleV1.Instance != null ? RtsCentralXiangyangCastleV1.Instance.IsObjectiveBuildingV9(this) : GetComponent<RtsXiangyangCastleMarkerV1>() != null;
            // While the controller refuses damage, the hit only shows floating text and returns
            // with health unchanged.
            if (promotedXiangyang && RtsCentralXiangyangCastleV1.Instance != null && !RtsCentralXiangyangCastleV1.Instance.CanReceiveDamageV8()) { FloatingCombatText.Show(transform.position + Vector3.up * 1.2f, "KHÓA 8/8", new Color(1f,.78f,.18f)); return; }
            // Reports before health changes, with a lethal flag that allows 0.01 of tolerance:
            // 49.995 damage on 50 health counts as lethal.
            if (promotedXiangyang) RtsCentralXiangyangCastleV1.Instance?.NotifyDamageV7(attacker, amount, amount + 0.01f >= health);
            health = Mathf.Max(0f, health - amount);
            RtsGameAudioFeedbackV1.PlayCombat();
            FloatingCombatText.Show(transform.position + Vector3.up * 1.2f, "-" + Mathf.CeilToInt(amount), new Color(1f, 0.3f, 0.16f));

            if (healthBar != null)
            {
                healthBar.SetNormalized(health / MaxHealth);
            }
            GetComponent<Renderer>().material.color = Color.Lerp(Color.red, baseColor, health / MaxHealth);
            GetComponent<RtsVisualFeedback>()?.Flash(new Color(1f, 0.12f, 0.05f), 0.14f);
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(false);

            if (Team == RtsTeam.Player)
            {
                StrategicMapController.ReportAttack(transform.position);
            }

            // Non-lethal hits stop here.
            if (IsAlive) return;

            // A lethal hit by a living attacker on a town center is a capture, not a destruction,
            // when the attacker's team differs.
            if (Type == RtsBuildingType.TownCenter && attacker != null && attacker.IsAlive)
            {
                // The objective building is never destroyed by this branch: it changes team only
                // if the attacker's side differs, refills to full health, and returns even for a
                // same-team hit.
                if (promotedXiangyang)
                {
                    if (attacker.Team != previousTeam) SetCapturedTeamV164(attacker.Team, true);
                    health = MaxHealth; if (healthBar != null) healthBar.SetNormalized(1f);
                    RtsCentralXiangyangCastleV1.Instance?.NotifyLethalResolvedV7(attacker, previousTeam); GameEventLog.Instance?.Add("THÀNH TƯƠNG DƯƠNG / CỨ ĐIỂM KINH CHÂU nhận đòn kết liễu • HP hồi 100%");
                    Debug.Log($"[XIANGYANG CAPTURE V7] old={previousTeam} • new={attacker.Team} • forceSlot={attacker.ForceSlotIndexV4} • HP={MaxHealth:0}"); return;
                }
                // A same-team lethal hit on an ordinary town center falls through to destruction.
                if (attacker.Team != previousTeam) { CaptureTownCenterV164(attacker.Team, previousTeam); return; }
            }
            // Removal order: release the garrison, schedule neighbour wall redraws, return
            // population capacity and drain training, record statistics, then destroy.
            if (GarrisonedCount > 0) UngarrisonAll();
            NotifyWallNeighborsBeforeRemoval();
            RemoveEconomyEffects();
            if (Team == RtsTeam.Player)
            {
                GameStatistics.Instance?.RecordPlayerBuildingLost();
            }
            else
            {
                GameStatistics.Instance?.RecordEnemyBuildingDestroyed();
            }
            GameEventLog.Instance?.Add(Type + " destroyed");
            Destroy(gameObject, 0.15f);
        }

        /// <summary>
        /// Transfers every living building of the old team in the same region, inactive ones
        /// included, to the capturing team, then refills this town center and updates region
        /// ownership and the capture controller.
        /// </summary>
        private void CaptureTownCenterV164(RtsTeam capturingTeam, RtsTeam previousTeam)
        {
            if (GarrisonedCount > 0) UngarrisonAll();
            string region = ResolveRegionIdV164(transform.position);
            int affected = 0;
            foreach (RtsBuilding building in Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include))
            {
                if (building == null || !building.IsAlive || building.Team != previousTeam) continue;
                // An empty region id skips the filter, so every building of the old team anywhere
                // changes hands; single-map mode returns "single" for all positions, with the same
                // effect.
                if (!string.IsNullOrEmpty(region) && !string.Equals(ResolveRegionIdV164(building.transform.position), region, System.StringComparison.OrdinalIgnoreCase)) continue;
                building.SetCapturedTeamV164(capturingTeam, building == this); affected++;
            }
            // This town center has 0 health here, so the loop skipped it as not alive; this line
            // transfers and refills it, and it is not counted in affected.
            if (Team != capturingTeam) SetCapturedTeamV164(capturingTeam, true);
            health = MaxHealth; if (healthBar != null) healthBar.SetNormalized(1f);
            var passages = RtsMultiMapPassageController.Instance;
            if (passages != null && !string.IsNullOrEmpty(region)) passages.SetRegionOwnership(region, capturingTeam == RtsTeam.Player, capturingTeam == RtsTeam.Enemy);
            RtsMultiMapCityCaptureV32.Instance?.NotifyTownCenterCapturedV164(region, capturingTeam);
            string teamName = capturingTeam == RtsTeam.Player ? "PHE TA" : "PHE ĐỊCH";
            GameEventLog.Instance?.Add($"{teamName} đã chiếm Thành Chính • {region} • chuyển quyền {affected} công trình • HP hồi 100%");
            Debug.Log($"[V164 CAPITAL CAPTURE] region={region} • old={previousTeam} • new={capturingTeam} • buildings={affected} • townHP=100%");
        }

        /// <summary>
        /// For the same team it only refills if asked and refreshes the bar. Otherwise the old
        /// team's effects are removed before Team changes, because RemoveEconomyEffects checks
        /// Team.
        /// </summary>
        public void SetCapturedTeamV164(RtsTeam newTeam, bool refill)
        {
            if (Team == newTeam) { if (refill) health = MaxHealth; if (healthBar != null) healthBar.SetNormalized(Mathf.Clamp01(health / Mathf.Max(1f, MaxHealth))); return; }
            RemoveEconomyEffects();
            Team = newTeam;
            if (newTeam == RtsTeam.Player && economy != null && (Type == RtsBuildingType.House || Type == RtsBuildingType.TownCenter))
            { economy.AddPopulationCapacity(10); economyEffectsApplied = true; }
            // Without refill, health is clamped between 1 and the new MaxHealth, which can change
            // with the team because the faction multiplier applies only to player buildings.
            if (refill) health = MaxHealth; else health = Mathf.Max(1f, Mathf.Min(health, MaxHealth));
            if (healthBar != null) healthBar.SetNormalized(Mathf.Clamp01(health / Mathf.Max(1f, MaxHealth)));
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(true);
            GetComponent<RtsVisualFeedback>()?.Flash(newTeam == RtsTeam.Player ? new Color(.15f, .75f, 1f) : new Color(1f, .22f, .12f), .14f);
        }

        /// <summary>
        /// Returns "single" outside multi-map mode, the true multi-map controller's region when
        /// present, otherwise the id of the region whose centre is nearest on the XZ plane, or an
        /// empty string when there are no regions.
        /// </summary>
        private static string ResolveRegionIdV164(Vector3 position)
        {
            if (!RtsMatchSetup.IsMultiMapMode) return "single";
            if (RtsTrueMultiMapV28.Instance != null) return RtsTrueMultiMapV28.Instance.RegionFor(position);
            var passages = RtsMultiMapPassageController.Instance;
            if (passages == null || passages.Regions == null || passages.Regions.Count == 0) return string.Empty;
            return passages.Regions.OrderBy(r => new Vector2(position.x - r.Center.x, position.z - r.Center.z).sqrMagnitude).FirstOrDefault()?.Id ?? string.Empty;
        }

        private void FireDefensiveBuildingAtNearestEnemy()
        {
            int garrisonPower = GarrisonFirePower;
            // Same range formula as DisplayAttackRange, reusing one garrison power read.
            float range = Type == RtsBuildingType.TownCenter
                ? 10.5f + Mathf.Min(3f, garrisonPower * 0.22f)
                : 12f + (CurrentBuildingUpgradeData != null ? CurrentBuildingUpgradeData.rangeBonus : UpgradeLevel * 2.35f) + Mathf.Min(2.5f, garrisonPower * 0.14f);
            RtsUnit nearestEnemy = null;
            float nearest = float.MaxValue;

            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                // Any unit on another team is a target; units outside range are skipped by squared
                // distance.
                if (!unit.IsAlive || unit.Team == Team) continue;
                float distanceSqr = (unit.transform.position - transform.position).sqrMagnitude;
                if (distanceSqr > range * range) continue;
                // Lower score wins. Mode 1 uses the health fraction; mode 2 subtracts 10000 from a
                // siege unit's squared distance, which puts any siege unit in range ahead of all
                // others while the range stays under 100.
                float priorityScore = towerTargetingMode == 1
                    ? unit.Health / Mathf.Max(1f, unit.MaxHealth)
                    : towerTargetingMode == 2
                        ? (unit.Role == RtsUnitRole.Siege ? distanceSqr - 10000f : distanceSqr)
                        : distanceSqr;
                if (priorityScore >= nearest) continue;
                nearest = priorityScore;
                nearestEnemy = unit;
            }

            // With no target the tower checks again in 0.25 seconds.
            if (nearestEnemy == null)
            {
                nextTowerAttackTime = Time.time + 0.25f;
                return;
            }


            // Firing raises the alarm; TriggerCityAlarm returns at once for non-player buildings.
            TriggerCityAlarm();
            BuildingMilitaryUpgradeRecord data = CurrentBuildingUpgradeData;
            float damageFromData = data != null ? data.damageBonus : 0f;
            float intervalMultiplier = data != null && data.attackIntervalMultiplier > 0f ? data.attackIntervalMultiplier : 1f;
            float baseDamage = Type == RtsBuildingType.TownCenter ? 7f + UpgradeLevel * 4f : 18f + UpgradeLevel * 9f;
            if (data != null) baseDamage += damageFromData;
            // Example: a level 2 watch tower without a record and with garrison power 5 deals 18 +
            // 18 + 11 = 47 before the player faction multiplier.
            float damage = baseDamage + garrisonPower * (Type == RtsBuildingType.TownCenter ? 2.8f : 2.2f);
            CityDefenseRuleRecord cityDefense = ThreeKingdomsGameData.GetCityDefenseRule(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei);
            if (Team == RtsTeam.Player && cityDefense != null && cityDefense.defensiveDamageMultiplier > 0f) damage *= cityDefense.defensiveDamageMultiplier;
            float interval = Type == RtsBuildingType.TownCenter
                ? Mathf.Max(1.15f, 1.65f - UpgradeLevel * 0.12f)
                : Mathf.Max(0.72f, 1.4f - UpgradeLevel * 0.17f);
            // Garrison power shortens the delay by up to 0.65, never below 0.58 seconds. Example:
            // a level 2 tower has interval 1.06; with power 5 the delay is 1.06 − 0.225 = 0.835.
            float delay = Mathf.Max(0.58f, interval * intervalMultiplier - Mathf.Min(0.65f, garrisonPower * 0.045f));
            nextTowerAttackTime = Time.time + delay;

            GameObject projectile = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            projectile.name = Type + " Defensive Projectile";
            projectile.transform.position = transform.position + Vector3.up * 1.5f;
            projectile.transform.localScale = Vector3.one * 0.24f;
            // The projectile's collider is removed so it cannot collide in flight.
            Object.Destroy(projectile.GetComponent<Collider>());
            projectile.AddComponent<RtsProjectile>().Initialize(nearestEnemy, damage, 15f,
                garrisonPower > 0 ? new Color(1f, 0.72f, 0.12f) : Color.yellow, null, RtsDamageType.Pierce);
        }

        /// <summary>
        /// Player only. A call with the default 12 seconds may be replaced by the faction rule's
        /// duration, the alarm lasts at least 2 seconds, and it can extend the shared end time but
        /// never shorten it.
        /// </summary>
        public void TriggerCityAlarm(float seconds = 12f)
        {
            if (Team != RtsTeam.Player) return;
            CityDefenseRuleRecord rule = ThreeKingdomsGameData.GetCityDefenseRule(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.Wei);
            if (rule != null && rule.alarmDurationSeconds > 0f && Mathf.Approximately(seconds, 12f)) seconds = rule.alarmDurationSeconds;
            cityAlarmUntil = Mathf.Max(cityAlarmUntil, Time.time + Mathf.Max(2f, seconds));
            // Alarm must mechanically close every auto-gate immediately; UI text alone is not defense.
            foreach (RtsBuilding building in Object.FindObjectsByType<RtsBuilding>())
            {
                if (building != null && building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Gate) building.ForceGateClosedForAlarm();
            }
        }

        /// <summary>
        /// Switches the gate to auto control with the emergency flag set and holds any auto-close
        /// until the alarm ends; the lock flag is left as it is.
        /// </summary>
        public void ForceGateClosedForAlarm()
        {
            if (Type != RtsBuildingType.Gate || Team != RtsTeam.Player || IsUnderConstruction || !IsAlive) return;
            gateAutoControl = true;
            gateEmergencyBlock = true;
            gateAutoCloseAt = Mathf.Max(gateAutoCloseAt, cityAlarmUntil);
            SetGateOpenState(false);
        }

        /// <summary>
        /// Locking turns auto control off and closes the gate with a log entry. Unlocking returns
        /// the gate to auto control, which may close it 0.35 seconds later.
        /// </summary>
        public bool SetGateLocked(bool locked)
        {
            if (Type != RtsBuildingType.Gate || Team != RtsTeam.Player || IsUnderConstruction || !IsAlive) return false;
            gateLocked = locked;
            if (locked)
            {
                gateAutoControl = false;
                SetGateOpenState(false, true);
            }
            else
            {
                gateAutoControl = true;
                gateAutoCloseAt = Time.time + 0.35f;
                GameEventLog.Instance?.Add("Thành Môn: BỎ KHÓA • AUTO");
            }
            return true;
        }
        /// <summary>
        /// Flips the gate and switches to manual; UpdateSmartGate still closes it afterwards if it
        /// is locked, under alarm or in an emergency, because those checks come before the
        /// manual-control return.
        /// </summary>
        public bool ToggleGate()
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || Type != RtsBuildingType.Gate || navObstacle == null)
            {
                return false;
            }
            gateAutoControl = false;
            SetGateOpenState(!gateOpen, true);
            return true;
        }

        /// <summary>
        /// Opening is refused while the gate is locked, in an emergency or under alarm; closing is
        /// always allowed. Either success clears the lock, and manual decides whether auto control
        /// stays on.
        /// </summary>
        public bool ForceGateState(bool open, bool manual)
        {
            if (Type != RtsBuildingType.Gate || Team != RtsTeam.Player || IsUnderConstruction || !IsAlive || navObstacle == null)
                return false;
            if (open && (gateLocked || gateEmergencyBlock || CityAlarmActive))
            {
                GameEventLog.Instance?.Add("Thành Môn không thể mở: đang KHÓA/BÁO ĐỘNG/ĐỊCH ÁP SÁT.");
                return false;
            }
            gateLocked = false;
            gateAutoControl = !manual;
            SetGateOpenState(open, true);
            if (!open) gateAutoCloseAt = Mathf.Max(gateAutoCloseAt, Time.time + 1f);
            return true;
        }

        /// <summary>
        /// Refused when any living unit of another team is within 4.5 units (squared 20.25). On
        /// success the gate is held open for at least 4.5 seconds; with auto control off it stays
        /// open until changed, since the auto-close step is skipped.
        /// </summary>
        public bool RequestFriendlyPassage(float holdSeconds = 1.5f)
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || Type != RtsBuildingType.Gate || navObstacle == null)
            {
                return false;
            }
            bool hostileNearby = Object.FindObjectsByType<RtsUnit>().Any(unit =>
                unit != null && unit.IsAlive && unit.Team != Team &&
                (unit.transform.position - transform.position).sqrMagnitude <= 20.25f);
            if (hostileNearby)
            {
                return false;
            }
            SetGateOpenState(true);
            gateAutoCloseAt = Mathf.Max(gateAutoCloseAt, Time.time + Mathf.Max(4.5f, holdSeconds));
            return true;
        }

        /// <summary>
        /// Steps auto, then manual open, then manual closed, then back to auto, logging each state
        /// and returning its label, or null when the building cannot act as a gate.
        /// </summary>
        public string CycleGateControlMode()
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || Type != RtsBuildingType.Gate || navObstacle == null)
            {
                return null;
            }

            if (gateAutoControl)
            {
                gateAutoControl = false;
                SetGateOpenState(true);
                GameEventLog.Instance?.Add("Gate control: MANUAL OPEN");
                return "MANUAL OPEN";
            }

            if (gateOpen)
            {
                SetGateOpenState(false);
                GameEventLog.Instance?.Add("Gate control: MANUAL CLOSED");
                return "MANUAL CLOSED";
            }

            gateAutoControl = true;
            gateAutoCloseAt = Time.time + 0.5f;
            GameEventLog.Instance?.Add("Gate control: AUTO");
            return "AUTO";
        }

        /// <summary>
        /// Unlike the other gate controls this does not require a NavMeshObstacle.
        /// </summary>
        public bool ToggleGateAutoControl()
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || Type != RtsBuildingType.Gate)
            {
                return false;
            }
            gateAutoControl = !gateAutoControl;
            if (gateAutoControl) gateAutoCloseAt = Time.time + 0.5f;
            GameEventLog.Instance?.Add("Gate control: " + (gateAutoControl ? "AUTO" : "MANUAL"));
            return true;
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so logging happens only on a real change.
        /// Opening disables the obstacle, turns the collider into a trigger, hides the core
        /// renderer and turns the detail child 90°.
        /// </summary>
        private void SetGateOpenState(bool open, bool logChange = false)
        {
            if (Type != RtsBuildingType.Gate || navObstacle == null || gateOpen == open)
            {
                return;
            }
            gateOpen = open;
            navObstacle.enabled = !gateOpen;
            Collider blockingCollider = GetComponent<Collider>();
            if (blockingCollider != null) blockingCollider.isTrigger = gateOpen;
            Renderer rend = GetComponent<Renderer>();
            if (rend != null) rend.enabled = !gateOpen;
            Transform details = transform.Find("Building Visual Details");
            if (details != null) details.localRotation = Quaternion.Euler(0f, gateOpen ? 90f : 0f, 0f);
            if (logChange) GameEventLog.Instance?.Add(GateStatus);
        }

        /// <summary>
        /// Priority order: a hostile in the hard-block radius closes the gate and raises the alarm;
        /// a player alarm keeps it shut unless the rule says otherwise; a record with
        /// enemySmartGate 0 turns the logic off for enemy gates; a lock keeps it shut; manual
        /// control stops here; otherwise friendlies open it and it closes after the delay.
        /// </summary>
        private void UpdateSmartGate()
        {
            if (Type != RtsBuildingType.Gate || !IsAlive || IsUnderConstruction) return;
            CapitalGateRuleDataRecord rule = ThreeKingdomsGameData.GetCapitalGateRule("main_gate");
            // Radii have floors: friendly at least 10, hostile at least 3, hard block at least 2.
            // The defaults are 10, 8.5 and 5.2.
            float friendlyRadius = rule != null ? Mathf.Max(10f, rule.friendlySenseRadius) : 10f;
            float hostileRadius = rule != null ? Mathf.Max(3f, rule.hostileSenseRadius) : 8.5f;
            float hardBlockRadius = rule != null ? Mathf.Max(2f, rule.hostileHardBlockRadius) : 5.2f;
            gateFriendlyPassers = 0; gateEnemyThreats = 0;
            float nearestHostile = Mathf.Infinity;
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (unit == null || !unit.IsAlive) continue;
                float distanceSqr = (unit.transform.position - transform.position).sqrMagnitude;
                if (unit.Team == Team) { if (distanceSqr <= friendlyRadius * friendlyRadius) gateFriendlyPassers++; }
                else if (distanceSqr <= hostileRadius * hostileRadius) { gateEnemyThreats++; nearestHostile = Mathf.Min(nearestHostile, distanceSqr); }
            }
            // With the default radii a hostile 6 units away counts as a threat but does not block;
            // one at 5 units blocks.
            gateEmergencyBlock = gateEnemyThreats > 0 && nearestHostile <= hardBlockRadius * hardBlockRadius;
            if (gateEmergencyBlock) { gateAutoCloseAt = Time.time + 1f; SetGateOpenState(false); if (Team == RtsTeam.Player) TriggerCityAlarm(12f); return; }
            if (Team == RtsTeam.Player && CityAlarmActive && (rule == null || rule.lockDuringAlarm != 0)) { SetGateOpenState(false); return; }
            if (Team == RtsTeam.Enemy && rule != null && rule.enemySmartGate == 0) return;
            if (gateLocked) { SetGateOpenState(false); return; }
            if (!gateAutoControl) return;
            if (gateFriendlyPassers > 0)
            {
                SetGateOpenState(true);
                // Each scan that sees a friendly pushes the close time forward, so the gate stays
                // open while units keep passing.
                gateAutoCloseAt = Time.time + (rule != null ? Mathf.Max(4.5f, rule.autoCloseDelay) : 4.5f);
            }
            else if (gateOpen && Time.time >= gateAutoCloseAt)
            {
                SetGateOpenState(false);
            }
        }

        /// <summary>
        /// UpgradeLevel is restored first, clamped to 0–3, so the health clamp uses the upgraded
        /// MaxHealth. Resource and farm rally targets are not restored; only the ground point is.
        /// </summary>
        public void RestoreState(float restoredHealth, Vector3 rallyPoint, bool hasRallyPoint,
            int upgradeLevel = 0, bool restoreGateOpen = false, bool restoreUnderConstruction = false)
        {
            UpgradeLevel = Mathf.Clamp(upgradeLevel, 0, 3);
            health = Mathf.Clamp(restoredHealth, 1f, MaxHealth);
            rallyResourceTarget = null;
            rallyFarmTarget = null;
            RallyPoint = rallyPoint;
            HasRallyPoint = hasRallyPoint;
            IsUnderConstruction = restoreUnderConstruction;
            // Marks the population capacity as already counted for finished player houses and town
            // centers without changing the economy, so a later removal subtracts it once.
            economyEffectsApplied = (Type == RtsBuildingType.House ||
                                     Type == RtsBuildingType.TownCenter) &&
                                    Team == RtsTeam.Player &&
                                    !IsUnderConstruction;
            if (IsUnderConstruction) EnterConstructionVisual();
            if (HasRallyPoint)
            {
                CreateRallyFlag();
            }
            RtsVisualFactory.AddBuildingUpgradeDetails(gameObject, UpgradeLevel);
            // Opening is applied before auto control is switched on; the next smart-gate scan may
            // close the gate if no friendlies are near.
            if (restoreGateOpen && Type == RtsBuildingType.Gate) SetGateOpenState(true);
            if (Type == RtsBuildingType.Gate)
            {
                gateAutoControl = true;
            }

            if (healthBar != null)
            {
                healthBar.SetNormalized(health / MaxHealth);
            }
            GetComponent<Renderer>().material.color = Color.Lerp(Color.red, baseColor, health / MaxHealth);
            // The connector refresh is delayed 0.15 seconds so neighbours restored in the same
            // pass exist before beams are drawn.
            if (!IsUnderConstruction && (Type == RtsBuildingType.Wall || Type == RtsBuildingType.Gate)) Invoke(nameof(RefreshNearbyWallNetwork), 0.15f);
        }

        /// <summary>
        /// Refused for building sites, which progress through Repair. The amount is capped at the
        /// missing health, and the wood cost is ceil(amount / 8), at least 1. Example: a request of
        /// 50 on a building missing 20 health costs 3 wood.
        /// </summary>
        public bool TryRepairWithCost(float requestedAmount, PlayerEconomy payer)
        {
            if (!IsAlive || IsUnderConstruction || payer == null || requestedAmount <= 0f || health >= MaxHealth)
                return false;
            float amount = Mathf.Min(requestedAmount, MaxHealth - health);
            int woodCost = Mathf.Max(1, Mathf.CeilToInt(amount / 8f));
            if (!payer.TrySpend(0, woodCost, 0))
                return false;
            Repair(amount);
            return true;
        }

        /// <summary>
        /// Also drives construction: when a building site reaches MaxHealth, CompleteConstruction
        /// runs.
        /// </summary>
        public void Repair(float amount)
        {
            if (!IsAlive || amount <= 0f || health >= MaxHealth) return;
            health = Mathf.Min(MaxHealth, health + amount);
            if (IsUnderConstruction) UpdateConstructionVisual();
            FloatingCombatText.Show(transform.position + Vector3.up, "+" + Mathf.CeilToInt(amount), new Color(0.25f, 1f, 0.35f));
            if (healthBar != null) healthBar.SetNormalized(health / MaxHealth);
            GetComponent<Renderer>().material.color = Color.Lerp(Color.red, baseColor, health / MaxHealth);
            GetComponent<RtsVisualFeedback>()?.Flash(new Color(0.2f, 1f, 0.35f), 0.18f);
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(false);
            if (IsUnderConstruction && health >= MaxHealth) CompleteConstruction();
        }

        /// <summary>
        /// Only the listed types, on a finished player building, up to level 3. Costs grow per
        /// level, and a record for the next level overrides them. Example: Barracks from level 1
        /// costs 240 wood and 90 + 70 = 160 gold.
        /// </summary>
        public bool TryUpgrade()
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || economy == null ||
                ((Type != RtsBuildingType.Farm &&
                  Type != RtsBuildingType.WatchTower &&
                  Type != RtsBuildingType.Wall &&
                  Type != RtsBuildingType.Gate &&
                  Type != RtsBuildingType.RecruitmentHall &&
                  Type != RtsBuildingType.TownCenter &&
                  Type != RtsBuildingType.Barracks &&
                  Type != RtsBuildingType.Stable &&
                  Type != RtsBuildingType.SiegeWorkshop)) ||
                UpgradeLevel >= 3) return false;

            int wood;
            int gold;
            if (Type == RtsBuildingType.Farm)
            {
                wood = 60 + UpgradeLevel * 40;
                gold = 0;
            }
            else if (Type == RtsBuildingType.RecruitmentHall)
            {
                wood = 140 + UpgradeLevel * 80;
                gold = 100 + UpgradeLevel * 90;
            }
            else if (Type == RtsBuildingType.TownCenter)
            {
                wood = 260 + UpgradeLevel * 140;
                gold = 180 + UpgradeLevel * 120;
            }
            else if (Type == RtsBuildingType.SiegeWorkshop)
            {
                wood = 190 + UpgradeLevel * 110;
                gold = 120 + UpgradeLevel * 90;
            }
            else if (Type == RtsBuildingType.Barracks || Type == RtsBuildingType.Stable)
            {
                wood = 150 + UpgradeLevel * 90;
                gold = 90 + UpgradeLevel * 70;
            }
            else if (Type == RtsBuildingType.Wall || Type == RtsBuildingType.Gate)
            {
                wood = 80 + UpgradeLevel * 50;
                gold = 30 + UpgradeLevel * 25;
            }
            else
            {
                wood = 100 + UpgradeLevel * 60;
                gold = 60 + UpgradeLevel * 40;
            }
            BuildingMilitaryUpgradeRecord nextUpgrade = ThreeKingdomsGameData.GetBuildingUpgrade(Type, UpgradeLevel + 1);
            if (nextUpgrade != null) { wood = nextUpgrade.woodCost; gold = nextUpgrade.goldCost; }
            if (!economy.TrySpend(0, wood, gold)) return false;

            float previousMax = MaxHealth;
            UpgradeLevel++;
            // Health rises by the increase in MaxHealth, so the missing amount stays the same.
            // Example: a record multiplier of 1.2 on a 1000-health town center adds 200.
            health += MaxHealth - previousMax;
            RtsVisualFactory.AddBuildingUpgradeDetails(gameObject, UpgradeLevel);
            BuildingWorldSpriteVisual spriteVisual = GetComponent<BuildingWorldSpriteVisual>();
            spriteVisual?.RefreshState(true);
            spriteVisual?.TriggerBuildingUpgradeEffectV196(UpgradeLevel);
            GetComponent<RtsVisualFeedback>()?.Flash(new Color(1f, 0.78f, 0.18f), 0.45f);
            GameEventLog.Instance?.Add(Type + " upgraded to level " + UpgradeLevel);
            return true;
        }

        /// <summary>
        /// Refunds are flat per type and do not depend on level or health; town centers cannot be
        /// sold. The building is destroyed at the end of the frame, with no delay as on death.
        /// </summary>
        public void Sell()
        {
            if (Team != RtsTeam.Player || economy == null || Type == RtsBuildingType.TownCenter) return;
            int wood = Type == RtsBuildingType.House ? 50 :
                       Type == RtsBuildingType.Barracks ? 75 :
                       Type == RtsBuildingType.Farm ? 38 :
                       Type == RtsBuildingType.Stable ? 100 :
                       Type == RtsBuildingType.Market ? 80 :
                       Type == RtsBuildingType.Wall ? 20 :
                       Type == RtsBuildingType.Blacksmith ? 90 : 60;
            int gold = Type == RtsBuildingType.Barracks ? 25 :
                       Type == RtsBuildingType.WatchTower ? 40 :
                       Type == RtsBuildingType.Stable ? 40 :
                       Type == RtsBuildingType.Market ? 30 :
                       Type == RtsBuildingType.Blacksmith ? 50 : 0;
            economy.Refund(ResourceType.Wood, wood);
            if (gold > 0) economy.Refund(ResourceType.Gold, gold);
            if (GarrisonedCount > 0) UngarrisonAll();
            NotifyWallNeighborsBeforeRemoval();

            RemoveEconomyEffects();
            GameEventLog.Instance?.Add(Type + " sold");
            Destroy(gameObject);
        }

        /// <summary>
        /// Population capacity is removed only when this building added it. Queued orders of player
        /// producers are dropped, releasing one reservation each with no resource refund.
        /// </summary>
        private void RemoveEconomyEffects()
        {
            if (economyEffectsApplied && Team == RtsTeam.Player && (Type == RtsBuildingType.House || Type == RtsBuildingType.TownCenter))
            {
                if (economy != null)
                {
                    economy.RemovePopulationCapacity(10);
                    economyEffectsApplied = false;
                }
            }
            if (Team == RtsTeam.Player && (Type == RtsBuildingType.Barracks || Type == RtsBuildingType.TownCenter || Type == RtsBuildingType.Cooperative || Type == RtsBuildingType.Stable || Type == RtsBuildingType.Temple || Type == RtsBuildingType.SiegeWorkshop) && economy != null)
            {
                while (trainingOrders.Count > 0)
                {
                    trainingOrders.Dequeue();
                    economy.ReleaseUnit();
                }
            }
        }

        /// <summary>
        /// Includes the order currently training; its head is the one Update counts down.
        /// </summary>
        private readonly Queue<RtsUnitRole> trainingOrders = new Queue<RtsUnitRole>();
        private readonly Queue<SiegeEngineMode> siegeTrainingModes = new Queue<SiegeEngineMode>();
        /// <summary>
        /// Gates start under auto control.
        /// </summary>
        private bool gateAutoControl = true;
        private readonly List<RtsUnit> garrisonedUnits = new List<RtsUnit>();

        /// <summary>
        /// Shows each "Stage N" child by progress: stage 1 always, stage 2 from 18%, stage 3 from
        /// 42%, stage 4 from 72%. Example: at half health stages 1 to 3 are visible.
        /// </summary>
        private void UpdateConstructionVisual()
        {
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(false);
            if (constructionShell == null) return;
            float progress = ConstructionProgress;
            foreach (Transform child in constructionShell.transform)
            {
                if (child == null) continue;
                string stageName = child.name;
                bool visible = stageName.StartsWith("Stage 1") || (stageName.StartsWith("Stage 2") && progress >= 0.18f) || (stageName.StartsWith("Stage 3") && progress >= 0.42f) || (stageName.StartsWith("Stage 4") && progress >= 0.72f);
                child.gameObject.SetActive(visible);
            }
            BuildingWorldSpriteVisual.EnforceCanonicalRendererStateV96(this);
        }

        /// <summary>
        /// Health is set to full even if a repair overshot or fell short, and the shell is replaced
        /// by the normal visuals.
        /// </summary>
        private void CompleteConstruction()
        {
            IsUnderConstruction = false;
            health = MaxHealth;
            if (constructionShell != null) Destroy(constructionShell);
            constructionShell = null;
            BuildingWorldSpriteVisual spriteVisual = GetComponent<BuildingWorldSpriteVisual>();
            spriteVisual?.RefreshState(true);
            Renderer rend = GetComponent<Renderer>();
            // The core renderer comes back only if no sprite visual provides a canonical 3D
            // presentation and the type is not marked as hidden.
            if (rend != null) rend.enabled = spriteVisual == null || !spriteVisual.HasCanonical3DPresentation ? !RtsVisualFactory.ShouldHideCoreRenderer(Type) : false;
            Transform details = transform.Find("Building Visual Details");
            if (details != null) details.gameObject.SetActive(true);
            BuildingWorldSpriteVisual.EnforceCanonicalRendererStateV96(this);
            // Grants the population capacity that BeginConstruction withheld, guarded by the flag
            // so it cannot be added twice.
            if (!economyEffectsApplied && Team == RtsTeam.Player && (Type == RtsBuildingType.House || Type == RtsBuildingType.TownCenter) && economy != null)
            {
                economy.AddPopulationCapacity(10);
                economyEffectsApplied = true;
            }
            if (healthBar != null) healthBar.SetNormalized(1f);
            SpriteCombatVfx.Create(transform.position + Vector3.up * 1.2f, CombatSpriteEffect.BattleCry, Mathf.Max(2.5f, transform.localScale.x), 0.8f);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.5f, "COMPLETED", new Color(0.35f, 1f, 0.45f));
            GameEventLog.Instance?.Add(Type + " construction completed");
            if (Type == RtsBuildingType.Wall || Type == RtsBuildingType.Gate) RefreshNearbyWallNetwork();
        }

        /// <summary>
        /// Replaces any previous flag. The flag is parented to the building but scaled by the
        /// inverse of the building's world scale so its parts keep their own sizes.
        /// </summary>
        private void CreateRallyFlag()
        {
            if (rallyFlag != null) Destroy(rallyFlag);
            rallyFlag = new GameObject("Rally Point Flag");
            rallyFlag.transform.SetParent(transform, true);
            rallyFlag.transform.position = RallyPoint;
            rallyFlag.transform.rotation = Quaternion.identity;
            Vector3 parentScale = transform.lossyScale;
            rallyFlag.transform.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);

            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "Rally Ring";
            ring.transform.SetParent(rallyFlag.transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.035f, 0f);
            ring.transform.localScale = new Vector3(0.72f, 0.025f, 0.72f);
            Object.Destroy(ring.GetComponent<Collider>());
            ring.GetComponent<Renderer>().material.color = new Color(0.08f, 0.52f, 1f);
            GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = "Rally Pole";
            pole.transform.SetParent(rallyFlag.transform, false);
            pole.transform.localPosition = new Vector3(0f, 0.88f, 0f);
            pole.transform.localScale = new Vector3(0.055f, 0.88f, 0.055f);
            Object.Destroy(pole.GetComponent<Collider>());
            pole.GetComponent<Renderer>().material.color = new Color(0.2f, 0.13f, 0.07f);
            GameObject banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            banner.name = "Rally Banner";
            banner.transform.SetParent(rallyFlag.transform, false);
            banner.transform.localPosition = new Vector3(0.34f, 1.45f, 0f);
            banner.transform.localScale = new Vector3(0.68f, 0.48f, 0.055f);
            Object.Destroy(banner.GetComponent<Collider>());
            banner.GetComponent<Renderer>().material.color = new Color(0.08f, 0.42f, 0.95f);
            rallyFlag.AddComponent<RallyFlagVisual>().Initialize(banner.transform, ring.GetComponent<Renderer>());
        }

        /// <summary>
        /// Cancels the head of the queue, which is the order in training, not the newest one. The
        /// refund is half of each cost rounded down, for example 75 wood returns 37. The next order
        /// starts from its full duration.
        /// </summary>
        public bool CancelNextTraining()
        {
            if (Team != RtsTeam.Player || economy == null || trainingOrders.Count == 0) return false;
            RtsUnitRole role = trainingOrders.Dequeue();
            RtsUnitEconomyRules.GetCost(role, out int food, out int wood, out int gold);
            // A siege order's refund uses the cost of the mode stored for it, which is dequeued so
            // the two queues stay paired.
            if (role == RtsUnitRole.Siege && siegeTrainingModes.Count > 0) { SiegeEngineDataRecord rule = ThreeKingdomsGameData.GetSiegeEngine(siegeTrainingModes.Dequeue()); if (rule != null) { food = 0; wood = rule.woodCost; gold = rule.goldCost; } }
            int foodRefund = food / 2;
            int woodRefund = wood / 2;
            int goldRefund = gold / 2;
            if (foodRefund > 0) economy.Refund(ResourceType.Food, foodRefund);
            if (woodRefund > 0) economy.Refund(ResourceType.Wood, woodRefund);
            if (goldRefund > 0) economy.Refund(ResourceType.Gold, goldRefund);
            economy.ReleaseUnit();
            StartCurrentTraining();
            GameEventLog.Instance?.Add(role + " training cancelled; 50% refunded");
            return true;
        }

        /// <summary>
        /// Only player watch towers can change mode; other towers keep mode 0.
        /// </summary>
        public bool CycleTowerTargeting()
        {
            if (IsUnderConstruction || Team != RtsTeam.Player || Type != RtsBuildingType.WatchTower) return false;
            towerTargetingMode = (towerTargetingMode + 1) % 3;
            GameEventLog.Instance?.Add("Watch Tower targeting: " + TowerTargetingMode);
            return true;
        }

        /// <summary>
        /// GarrisonedCount prunes stale entries before the capacity comparison.
        /// </summary>
        public bool CanAcceptGarrison(RtsUnit unit)
        {
            if (!CanGarrison || unit == null || !unit.Exists || unit.Team != Team || unit.IsGarrisoned) return false;
            return GarrisonedCount < GarrisonCapacity;
        }

        /// <summary>
        /// The unit is added only when it is not already listed.
        /// </summary>
        public void RegisterGarrison(RtsUnit unit)
        {
            if (unit == null || !garrisonedUnits.Contains(unit)) garrisonedUnits.Add(unit);
        }

        public void UnregisterGarrison(RtsUnit unit)
        {
            if (unit != null) garrisonedUnits.Remove(unit);
        }

        /// <summary>
        /// Works from a snapshot and clears the list first, so changes to garrisonedUnits during
        /// ExitGarrison do not disturb the loop. Units are spread evenly on a circle of radius
        /// max(2.5, 0.65 × scale.x + 1.25); four units on a scale-4 building land at 90° steps 3.85
        /// away.
        /// </summary>
        public int UngarrisonAll()
        {
            if (GarrisonedCount <= 0) return 0;
            int count = 0;
            RtsUnit[] exiting = garrisonedUnits.Where(unit => unit != null && unit.Exists).ToArray();
            garrisonedUnits.Clear();
            Vector3 center = transform.position;
            for (int i = 0; i < exiting.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / Mathf.Max(1, exiting.Length);
                Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Mathf.Max(2.5f, transform.localScale.x * 0.65f + 1.25f);
                exiting[i].ExitGarrison(point);
                count++;
            }
            if (count > 0) GameEventLog.Instance?.Add(Type + " ungarrisoned " + count + " unit(s)");
            return count;
        }

        /// <summary>
        /// Runs only for worker producers with a ground rally and no cached target. It picks the
        /// nearest non-depleted resource within 3.5 units of the rally point, otherwise the nearest
        /// finished same-team farm within 4, and caches it.
        /// </summary>
        private void ResolveContextualRallyFromPoint()
        {
            if ((Type != RtsBuildingType.TownCenter && Type != RtsBuildingType.Cooperative) || !HasRallyPoint || rallyResourceTarget != null || rallyFarmTarget != null) return;
            const float resourceThreshold = 3.5f * 3.5f;
            ResourceNode nearbyResource = Object.FindObjectsByType<ResourceNode>()
                .Where(node => node != null && !node.IsDepleted && (node.transform.position - RallyPoint).sqrMagnitude <= resourceThreshold)
                .OrderBy(node => (node.transform.position - RallyPoint).sqrMagnitude)
                .FirstOrDefault();
            if (nearbyResource != null)
            {
                rallyResourceTarget = nearbyResource;
                return;
            }

            const float farmThreshold = 4f * 4f;
            RtsBuilding nearbyFarm = Object.FindObjectsByType<RtsBuilding>()
                .Where(building => building != null && building != this && building.Team == Team && building.IsAlive && !building.IsUnderConstruction && building.Type == RtsBuildingType.Farm && (building.transform.position - RallyPoint).sqrMagnitude <= farmThreshold)
                .OrderBy(building => (building.transform.position - RallyPoint).sqrMagnitude)
                .FirstOrDefault();
            if (nearbyFarm != null)
            {
                rallyFarmTarget = nearbyFarm;
            }
        }

        /// <summary>
        /// Clears any resource or farm target, so the point is treated as plain ground.
        /// </summary>
        public void SetRallyPoint(Vector3 point)
        {
            rallyResourceTarget = null;
            rallyFarmTarget = null;
            RallyPoint = point;
            HasRallyPoint = true;
            CreateRallyFlag();
        }

        /// <summary>
        /// A null or depleted node makes the building's own position the ground rally point.
        /// </summary>
        public void SetRallyResourceTarget(ResourceNode resource)
        {
            if (resource == null || resource.IsDepleted)
            {
                SetRallyPoint(transform.position);
                return;
            }
            rallyFarmTarget = null;
            rallyResourceTarget = resource;
            // The flag goes to the node's approach point as seen from this building.
            RallyPoint = resource.GetApproachPoint(transform.position);
            HasRallyPoint = true;
            CreateRallyFlag();
        }

        public void SetRallyFarmTarget(RtsBuilding farm)
        {
            if (farm == null || !farm.IsAlive || farm.IsUnderConstruction || farm.Type != RtsBuildingType.Farm)
            {
                SetRallyPoint(transform.position);
                return;
            }
            rallyResourceTarget = null;
            rallyFarmTarget = farm;
            // The flag goes to the point on the farm's collider closest to this building.
            RallyPoint = farm.GetComponent<Collider>().ClosestPoint(transform.position);
            HasRallyPoint = true;
            CreateRallyFlag();
        }

        /// <summary>
        /// Player only, and only once per construction. Capacity granted at Initialize is taken
        /// back so CompleteConstruction grants it again. Health starts at 8% of MaxHealth, at least
        /// 1; a 350-health house starts at 28.
        /// </summary>
        public void BeginConstruction()
        {
            if (Team != RtsTeam.Player || IsUnderConstruction) return;
            if (economyEffectsApplied && economy != null && (Type == RtsBuildingType.House || Type == RtsBuildingType.TownCenter))
            {
                economy.RemovePopulationCapacity(10);
                economyEffectsApplied = false;
            }
            IsUnderConstruction = true;
            health = Mathf.Max(1f, MaxHealth * 0.08f);
            EnterConstructionVisual();
            GetComponent<BuildingWorldSpriteVisual>()?.RefreshState(true);
            if (healthBar != null)
            {
                healthBar.SetNormalized(ConstructionProgress);
            }
            GameEventLog.Instance?.Add(Type + " construction started");
        }

        /// <summary>
        /// Hides the core renderer and details and rebuilds the shell. Parts are parented with
        /// local coordinates, so their sizes are fractions of the building's own scale.
        /// </summary>
        private void EnterConstructionVisual()
        {
            Renderer rend = GetComponent<Renderer>();
            if (rend != null) rend.enabled = false;
            Transform details = transform.Find("Building Visual Details");
            if (details != null) details.gameObject.SetActive(false);

            if (constructionShell != null) Destroy(constructionShell);
            constructionShell = new GameObject("Construction Visual V2");
            constructionShell.transform.SetParent(transform, false);
            constructionShell.transform.localScale = Vector3.one;

            // Staged construction: foundation, scaffold, main frame and roof timbers appear as progress grows.
            CreateConstructionPart("Stage 1 Foundation", PrimitiveType.Cube, new Vector3(0f, -0.44f, 0f), new Vector3(0.94f, 0.12f, 0.94f), new Color(0.44f, 0.38f, 0.30f));
            // Places four scaffold posts at the corners (±0.4, ±0.4).
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    CreateConstructionPart("Stage 2 Scaffold Post", PrimitiveType.Cylinder, new Vector3(x * 0.40f, -0.05f, z * 0.40f), new Vector3(0.055f, 0.45f, 0.055f), new Color(0.34f, 0.18f, 0.07f));
                }
            }
            CreateConstructionPart("Stage 2 Scaffold Beam Front", PrimitiveType.Cube, new Vector3(0f, 0.12f, -0.42f), new Vector3(0.86f, 0.055f, 0.055f), new Color(0.34f, 0.18f, 0.07f));
            CreateConstructionPart("Stage 2 Scaffold Beam Back", PrimitiveType.Cube, new Vector3(0f, 0.12f, 0.42f), new Vector3(0.86f, 0.055f, 0.055f), new Color(0.34f, 0.18f, 0.07f));
            CreateConstructionPart("Stage 2 Scaffold Beam Left", PrimitiveType.Cube, new Vector3(-0.42f, 0.12f, 0f), new Vector3(0.055f, 0.055f, 0.86f), new Color(0.34f, 0.18f, 0.07f));
            CreateConstructionPart("Stage 2 Scaffold Beam Right", PrimitiveType.Cube, new Vector3(0.42f, 0.12f, 0f), new Vector3(0.055f, 0.055f, 0.86f), new Color(0.34f, 0.18f, 0.07f));
            CreateConstructionPart("Stage 3 Timber Frame L", PrimitiveType.Cube, new Vector3(-0.30f, 0.10f, 0f), new Vector3(0.08f, 0.72f, 0.08f), new Color(0.28f, 0.12f, 0.045f));
            CreateConstructionPart("Stage 3 Timber Frame R", PrimitiveType.Cube, new Vector3(0.30f, 0.10f, 0f), new Vector3(0.08f, 0.72f, 0.08f), new Color(0.28f, 0.12f, 0.045f));
            CreateConstructionPart("Stage 3 Timber Crossbeam", PrimitiveType.Cube, new Vector3(0f, 0.43f, 0f), new Vector3(0.72f, 0.08f, 0.08f), new Color(0.28f, 0.12f, 0.045f));
            // The two roof frames lean ±23° around the z axis to form a ridge.
            CreateConstructionPart("Stage 4 Roof Frame L", PrimitiveType.Cube, new Vector3(-0.18f, 0.52f, 0f), new Vector3(0.52f, 0.07f, 0.82f), new Color(0.43f, 0.18f, 0.075f)).transform.localRotation = Quaternion.Euler(0f, 0f, 23f);
            CreateConstructionPart("Stage 4 Roof Frame R", PrimitiveType.Cube, new Vector3(0.18f, 0.52f, 0f), new Vector3(0.52f, 0.07f, 0.82f), new Color(0.43f, 0.18f, 0.075f)).transform.localRotation = Quaternion.Euler(0f, 0f, -23f);
            UpdateConstructionVisual();
            BuildingWorldSpriteVisual.EnforceCanonicalRendererStateV96(this);
        }

        /// <summary>
        /// Requires constructionShell to be set first. Each part loses its collider, shares a
        /// cached colour material when the factory returns one, and neither casts nor receives
        /// shadows.
        /// </summary>
        private GameObject CreateConstructionPart(string name, PrimitiveType primitive, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(constructionShell.transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            Collider collider = part.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                Material shared = RtsVisualFactory.GetSharedPrimitiveMaterialV98(color);
                if (shared != null) renderer.sharedMaterial = shared;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return part;
        }
    }
}
