/*
 * Runs the player's strategic layer from one scene component: it spawns map objectives, keeps
 * attack alerts and reward counters, and drives a set of timed automation reviews from Update.
 * Each review scans the scene for units and buildings, acts on them, and writes a status string
 * that other code reads through the public properties. The emergency review runs every second
 * whether or not automation is on. It sets emergencyEconomyMode, which the progression, army,
 * production and resource-split logic all read. Initialize must run before CreateMapObjectives and
 * before Tab or Space is pressed, because those paths use the references it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class StrategicMapController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilt from scratch on every Tab press and used with idleWorkerIndex to step through
        /// idle workers in UnitId order. Keeping it as a field means the same list object is
        /// reused.
        /// </summary>
        private readonly List<RtsUnit> idleWorkerCycle = new();
        private RtsSelectionController selection;
        private PlayerEconomy economy;
        private RtsCameraController cameraController;
        /// <summary>
        /// Grows by one on each Tab press. It is wrapped with a modulo against the current idle
        /// count before use, so it never indexes past the list.
        /// </summary>
        private int idleWorkerIndex;
        private Vector3 lastAttackPosition;
        /// <summary>
        /// Starting far in the past makes AlertSeconds read 0 and TryGetRecentAttackPosition return
        /// false until the first report. It also means the 1.5 second throttle in ReportAttack lets
        /// the first report through.
        /// </summary>
        private float lastAttackTime = -100f;
        private bool objectivesCreated;
        private bool autoBuildEnabled;
        private float nextAutoBuildTick;
        /// <summary>
        /// Builder targets per unfinished building in RunAutoBuildPass; a Wonder asks for the
        /// larger count.
        /// </summary>
        private const int DefaultBuildersPerConstruction = 3;
        private const int WonderBuildersPerConstruction = 5;
        /// <summary>
        /// FindBestResourceNode skips nodes that already have this many assigned gatherers. The
        /// fallback search in RunAutoBuildPass can still exceed it.
        /// </summary>
        private const int MaxWorkersPerResourceNode = 3;
        /// <summary>
        /// Per-resource gatherer counts. RecountAutoWorkers recomputes them from the scene, and
        /// IncrementAutoCount bumps them between recounts so the split choice moves on within a
        /// single pass.
        /// </summary>
        private int autoFoodWorkers;
        private int autoWoodWorkers;
        private int autoGoldWorkers;
        private bool autoProductionEnabled;
        private float nextAutoProductionTick;
        /// <summary>
        /// Each next...Attempt or next...Review field below is a Time.time deadline. Zero means the
        /// step is due on the next check, which is why restart and the toggles reset them to zero.
        /// </summary>
        private float nextAutoHousingAttempt;
        /// <summary>
        /// Counts of buildings this controller placed itself. They enforce the caps of two camps
        /// per drop-off type and four towers, and restart resets them.
        /// </summary>
        private int autoHousesPlaced;
        private float nextAutoInfrastructureAttempt;
        private int autoGranariesPlaced;
        private int autoLumberCampsPlaced;
        private int autoMiningCampsPlaced;
        private float nextAutoDefenseAttempt;
        private int autoTowersPlaced;
        private string autoProductionStatus = "OFF";
        private float nextAutoRepairReview;
        private string housingStatus = "OK";
        private string infrastructureStatus = "OK";
        private string defenseStatus = "OK";
        private int autoRepairWorkers;
        private string repairStatus = "OK";
        /// <summary>
        /// True while any crisis condition holds in ReviewEmergencyEconomy. It pauses progression,
        /// forces army defence, raises the worker target and reshapes the resource split.
        /// </summary>
        private bool emergencyEconomyMode;
        private float nextEmergencyReview;
        private int evacuatedWorkers;
        private string emergencyStatus = "STABLE";
        private float nextAutoProgressionReview;
        private int autoAgeUps;
        private string progressionStatus = "READY";
        private float nextEnemyCompositionReview;
        /// <summary>
        /// Enemy counts by role family from the last composition review. ChooseAutoMilitaryRole
        /// reads them to pick counter units.
        /// </summary>
        private int enemyMeleeObserved;
        private int enemyRangedObserved;
        private int enemyMountedObserved;
        private int enemySiegeObserved;
        private string counterArmyStatus = "BALANCED";
        private float nextStrategicArmyReview;
        private int autoGuardUnits;
        /// <summary>
        /// Refreshed whenever the army review sees a critical threat. It defines both the 14 second
        /// counter-push window and the 18 second counter-push expiry.
        /// </summary>
        private float lastStrategicThreatTime;
        /// <summary>
        /// Cooldown deadline set 28 seconds after each launched counter-push.
        /// </summary>
        private float nextCounterPushAllowed;
        private int autoCounterPushUnits;
        private string armyResponseStatus = "STANDBY";
        private string counterPushStatus = "READY";

        /// <summary>
        /// Set only by Initialize. The static entry points return early while it is null.
        /// </summary>
        public static StrategicMapController Instance { get; private set; }
        public bool AutoBuildEnabled => autoBuildEnabled;
        public bool AutoProductionEnabled => autoProductionEnabled;
        public string AutoProductionStatus => autoProductionStatus;
        public string HousingStatus => housingStatus;
        public int AutoHousesPlaced => autoHousesPlaced;
        public string InfrastructureStatus => infrastructureStatus;
        /// <summary>
        /// The total counts only buildings placed by TryHandleEconomyInfrastructure, not camps the
        /// player built by hand.
        /// </summary>
        public int AutoInfrastructurePlaced => autoGranariesPlaced + autoLumberCampsPlaced + autoMiningCampsPlaced;
        public string DefenseStatus => defenseStatus;
        public int AutoTowersPlaced => autoTowersPlaced;
        public string RepairStatus => repairStatus;
        public int AutoRepairWorkers => autoRepairWorkers;
        public bool EmergencyEconomyMode => emergencyEconomyMode;
        public string EmergencyStatus => emergencyStatus;
        public int EvacuatedWorkers => evacuatedWorkers;
        public string ProgressionStatus => progressionStatus;
        public int AutoAgeUps => autoAgeUps;
        public string CounterArmyStatus => counterArmyStatus;
        public int EnemyMeleeObserved => enemyMeleeObserved;
        public int EnemyRangedObserved => enemyRangedObserved;
        public int EnemyMountedObserved => enemyMountedObserved;
        public int EnemySiegeObserved => enemySiegeObserved;
        public string ArmyResponseStatus => armyResponseStatus;
        public int AutoGuardUnits => autoGuardUnits;
        public string CounterPushStatus => counterPushStatus;
        public int AutoCounterPushUnits => autoCounterPushUnits;
        public int AutoFoodWorkers => autoFoodWorkers;
        public int AutoWoodWorkers => autoWoodWorkers;
        public int AutoGoldWorkers => autoGoldWorkers;
        public string Status { get; private set; } = "Explore the expanded map";
        public int TreasuresCollected { get; private set; }
        public int TotalTreasures { get; private set; }
        /// <summary>
        /// Scans the whole scene on every read, so it always reflects current ownership without any
        /// cached count.
        /// </summary>
        public int SitesControlled => FindObjectsByType<StrategicCaptureSite>().Count(site => site.IsPlayerControlled);
        public int TotalSites { get; private set; }
        public int Discoveries { get; private set; }
        public int TotalDiscoveries { get; private set; }
        /// <summary>
        /// Counts down from 12 seconds after the last accepted attack report. An attack at t=100
        /// read at t=103.2 gives ceil(8.8)=9, and any read from t=112 on gives 0.
        /// </summary>
        public int AlertSeconds => Mathf.Max(0, Mathf.CeilToInt(12f - (Time.time - lastAttackTime)));

        /// <summary>
        /// Stores the collaborators and registers this component as the static Instance used by
        /// ReportAttack, TryGetRecentAttackPosition and the spawn helpers.
        /// </summary>
        public void Initialize(RtsSelectionController selectionController, PlayerEconomy playerEconomy, RtsCameraController rtsCameraController)
        {
            Instance = this;
            selection = selectionController;
            economy = playerEconomy;
            cameraController = rtsCameraController;
        }

        /// <summary>
        /// Runs at most once per component because of the objectivesCreated guard, so repeated
        /// calls do not duplicate objectives. The totals come from the array lengths: 6 treasures,
        /// 3 capture sites and 4 discoveries.
        /// </summary>
        public void CreateMapObjectives()
        {
            if (objectivesCreated) return;
            objectivesCreated = true;
            Vector3[] treasures = {
                new(-64,0,48), new(-18,0,-65), new(28,0,61), new(66,0,-38), new(2,0,3), new(47,0,14)
            };
            foreach (var p in treasures) CreateTreasure(p);

            Vector3[] sites = { new(-30, 0, 12), new(0, 0, -25), new(31, 0, 25) };
            // CreateCaptureSite reads Instance.economy, so this loop depends on Initialize having
            // run first.
            foreach (var p in sites) CreateCaptureSite(p);

            Vector3[] discoveries = { new(-70,0,-4), new(-4,0,70), new(70,0,4), new(4,0,-70) };
            foreach (var p in discoveries) CreateDiscovery(p);
            TotalTreasures = treasures.Length; TotalSites = sites.Length; TotalDiscoveries = discoveries.Length;
        }

        /// <summary>
        /// Each timed block sets its next deadline before calling its review, so reviews stay at
        /// least one interval apart however long a frame takes. The emergency review comes first,
        /// so the passes later in the same frame read a fresh emergencyEconomyMode.
        /// </summary>
        private void Update()
        {
            // Once the match is finished, every key and every review in this component stops.
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            if (Input.GetKeyDown(KeyCode.Tab)) SelectNextIdleWorker();
            // Unlike the blocks below, this review does not depend on either automation toggle.
            if (Time.time >= nextEmergencyReview)
            {
                nextEmergencyReview = Time.time + 1f;
                ReviewEmergencyEconomy();
            }
            if (autoProductionEnabled && Time.time >= nextAutoProgressionReview)
            {
                nextAutoProgressionReview = Time.time + 5f;
                ReviewAutoProgression();
            }
            // The composition counts feed ChooseAutoMilitaryRole in the production pass further
            // down this method.
            if (autoProductionEnabled && Time.time >= nextEnemyCompositionReview)
            {
                nextEnemyCompositionReview = Time.time + 3f;
                ReviewEnemyComposition();
            }
            if (autoProductionEnabled && Time.time >= nextStrategicArmyReview)
            {
                nextStrategicArmyReview = Time.time + 1.25f;
                ReviewStrategicArmyResponse();
            }
            // Shift with Backslash toggles auto production; Backslash alone toggles auto build.
            if (Input.GetKeyDown(KeyCode.Backslash))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ToggleAutoProduction();
                else ToggleAutoBuild();
            }
            if (autoBuildEnabled && Time.time >= nextAutoBuildTick)
            {
                nextAutoBuildTick = Time.time + 1f;
                RunAutoBuildPass();
            }
            if (autoProductionEnabled && Time.time >= nextAutoProductionTick)
            {
                nextAutoProductionTick = Time.time + 2f;
                RunAutoProductionPass();
            }
            // Space jumps to the latest attack while the 12 second alert is live; otherwise it
            // selects the whole army.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                if (AlertSeconds > 0)
                {
                    cameraController.FocusAt(lastAttackPosition);
                    Status = "Focused latest attack alert";
                }
                else SelectAllMilitary();
            }
        }

        /// <summary>
        /// Turns both automations off and zeroes the review deadlines, so each review is due again
        /// on the next Update. It also clears the counters and returns the status strings to their
        /// starting text.
        /// </summary>
        public void ResetForMatchRestart()
        {
            autoBuildEnabled = false; autoProductionEnabled = false; nextAutoBuildTick = 0f;
            nextAutoProductionTick = 0f; nextAutoHousingAttempt = 0f; nextAutoInfrastructureAttempt = 0f; nextAutoDefenseAttempt = 0f; nextAutoRepairReview = 0f; nextEmergencyReview = 0f;
            nextAutoProgressionReview = 0f; nextEnemyCompositionReview = 0f; nextStrategicArmyReview = 0f; lastStrategicThreatTime = 0f; nextCounterPushAllowed = 0f;
            autoFoodWorkers = 0; autoWoodWorkers = 0; autoGoldWorkers = 0; autoHousesPlaced = 0;
            autoGranariesPlaced = 0; autoLumberCampsPlaced = 0; autoMiningCampsPlaced = 0;
            autoTowersPlaced = 0; autoRepairWorkers = 0; autoAgeUps = 0; autoGuardUnits = 0; autoCounterPushUnits = 0;
            evacuatedWorkers = 0; enemyMeleeObserved = 0; enemyRangedObserved = 0; enemyMountedObserved = 0; enemySiegeObserved = 0; emergencyEconomyMode = false;
            autoProductionStatus = "OFF"; housingStatus = "OK"; infrastructureStatus = "OK"; defenseStatus = "OK"; repairStatus = "OK"; emergencyStatus = "STABLE"; progressionStatus = "READY"; counterArmyStatus = "BALANCED"; armyResponseStatus = "STANDBY"; counterPushStatus = "READY"; Status = "Ready";
        }


        /// <summary>
        /// Disables both automations and freezes the status strings. Update also stops once the
        /// match controller reports IsFinished.
        /// </summary>
        public void HandleMatchEnded()
        {
            autoBuildEnabled = false;
            autoProductionEnabled = false;
            autoProductionStatus = "MATCH ENDED";
            progressionStatus = "MATCH ENDED";
            counterArmyStatus = "MATCH ENDED";
            armyResponseStatus = "MATCH ENDED";
            counterPushStatus = "MATCH ENDED";
            emergencyStatus = "MATCH ENDED";
            defenseStatus = "MATCH ENDED";
            repairStatus = "MATCH ENDED";
            infrastructureStatus = "MATCH ENDED";
            housingStatus = "MATCH ENDED";
            Status = RtsMatchController.Instance != null ? RtsMatchController.Instance.Result : "Match ended";
        }

        /// <summary>
        /// Reports the last accepted attack position if it is no older than maxAge seconds. An
        /// attack at t=50 queried at t=57 with the default 8 succeeds; at t=58.5 the method returns
        /// false and the out value stays Vector3.zero.
        /// </summary>
        public static bool TryGetRecentAttackPosition(out Vector3 position, float maxAge = 8f)
        {
            position = Vector3.zero;
            if (Instance == null || Time.time - Instance.lastAttackTime > maxAge) return false;
            position = Instance.lastAttackPosition;
            return true;
        }

        /// <summary>
        /// Reports arriving within 1.5 seconds of the last accepted one are dropped, and the
        /// earlier position is kept. An attack at t=10 followed by one at t=11 keeps the first,
        /// while one at t=11.6 replaces it and restarts the alert.
        /// </summary>
        public static void ReportAttack(Vector3 position)
        {
            if (Instance == null || Time.time - Instance.lastAttackTime < 1.5f) return;
            Instance.lastAttackPosition = position;
            Instance.lastAttackTime = Time.time;
            Instance.Status = "ALERT: forces under attack - press Space";
            GameEventLog.Instance?.Add(Instance.Status);
        }

        /// <summary>
        /// Credits the reward through economy.Refund, raises the counter, and posts the status to
        /// the event log when one exists.
        /// </summary>
        public void CollectTreasure(ResourceType type, int amount)
        {
            economy.Refund(type, amount);
            TreasuresCollected++;
            Status = "Treasure found: +" + amount + " " + type;
            GameEventLog.Instance?.Add(Status);
        }

        public void RecordDiscovery(ResourceType rewardType, int reward)
        {
            economy.Refund(rewardType, reward);
            Discoveries++;
            Status = "Scout discovery: +" + reward + " " + rewardType;
            GameEventLog.Instance?.Add(Status);
        }

        /// <summary>
        /// Sorting by UnitId gives a stable cycle order, and the modulo copes with the idle list
        /// shrinking between presses. With 3 idle workers and an index of 4, worker 4%3=1 is
        /// selected and the index becomes 2.
        /// </summary>
        private void SelectNextIdleWorker()
        {
            idleWorkerCycle.Clear();
            idleWorkerCycle.AddRange(FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && unit.IsIdle).OrderBy(unit => unit.UnitId));
            if (idleWorkerCycle.Count == 0) { Status = "No idle workers"; return; }
            idleWorkerIndex %= idleWorkerCycle.Count;
            RtsUnit worker = idleWorkerCycle[idleWorkerIndex++];
            selection.SelectOnly(new[] { worker });
            cameraController.FocusAt(worker.transform.position);
            Status = "Selected idle Worker";
        }

        /// <summary>
        /// Decides, once a second, whether the economy is in crisis. It can pull up to three
        /// threatened gatherers back toward a defended drop-off. The crisis triggers are four or
        /// fewer workers, a missing town centre or one at 55% health or less, and three or more
        /// enemies within 24 units of it.
        /// </summary>
        private void ReviewEmergencyEconomy()
        {
            if (economy == null)
            {
                emergencyEconomyMode = false;
                emergencyStatus = "NO ECONOMY";
                return;
            }
            RtsBuilding townCenter = FindObjectsByType<RtsBuilding>().FirstOrDefault(building =>
                building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.TownCenter);
            RtsUnit[] workers = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.IsAlive && unit.Role == RtsUnitRole.Worker).ToArray();
            RtsUnit[] enemies = FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Enemy && unit.IsAlive).ToArray();
            // Max(1, ...) guards against a zero MaxHealth. A missing town centre counts as 0%, so
            // it is reported as BASE CRITICAL 0%.
            float townCenterPercent = townCenter != null ? townCenter.Health / Mathf.Max(1f, townCenter.MaxHealth) : 0f;
            // With no town centre, every living enemy counts as near, so any three enemies
            // anywhere trigger the raid condition.
            int nearEnemies = townCenter != null
                ? enemies.Count(enemy => (enemy.transform.position - townCenter.transform.position).sqrMagnitude <= 24f * 24f)
                : enemies.Length;
            bool workerCrisis = workers.Length <= 4;
            bool townCenterCrisis = townCenter == null || townCenterPercent <= 0.55f;
            bool massiveRaid = nearEnemies >= 3;

            emergencyEconomyMode = workerCrisis || townCenterCrisis || massiveRaid;
            if (!emergencyEconomyMode)
            {
                emergencyStatus = "STABLE";
                evacuatedWorkers = 0;
                return;
            }

            // The worker collapse label wins over the others. ECONOMY RAID appears only when the
            // town centre is healthy, so a raid on a damaged base reads as BASE CRITICAL, for
            // example 50% at 500 of 1000 health.
            emergencyStatus = workerCrisis
                ? "WORKER COLLAPSE"
                : !townCenterCrisis
                    ? "ECONOMY RAID " + nearEnemies
                    : "BASE CRITICAL " + Mathf.CeilToInt(townCenterPercent * 100f) + "%";

            // Evacuation also needs the match setting that allows it, at least one worker and at
            // least one enemy. Otherwise the mode stays on but nobody is moved.
            if (!RtsMatchSetup.WorkersMayAutoEvacuate || workers.Length == 0 || enemies.Length == 0)
            {
                evacuatedWorkers = 0;
                return;
            }

            RtsBuilding anchor = FindSafestEconomicAnchor(workers, enemies);
            if (anchor == null)
            {
                evacuatedWorkers = 0;
                return;
            }

            // Only gatherers that are not already retreating or repairing, and that have an enemy
            // within 8 units, qualify. The most threatened go first, and at most three move per
            // review, which means three per second.
            RtsUnit[] exposedWorkers = workers
                .Where(worker => worker.IsGathering
                    && !worker.IsEmergencyRetreating
                    && worker.RepairTarget == null
                    && enemies.Any(enemy => (enemy.transform.position - worker.transform.position).sqrMagnitude <= 8f * 8f))
                .OrderBy(worker => GetNearestEnemyDistanceSquared(worker.transform.position, enemies))
                .Take(3)
                .ToArray();

            evacuatedWorkers = exposedWorkers.Length;
            foreach (RtsUnit worker in exposedWorkers)
            {
                Vector3 enemyPosition = GetNearestEnemyPosition(worker.transform.position, enemies);
                // The retreat direction runs from the nearest enemy through the anchor, flattened
                // onto the ground plane. If the enemy stands on the anchor, the normalized vector
                // is zero and the worker-to-anchor direction is used instead.
                Vector3 awayFromEnemy = Vector3.ProjectOnPlane(anchor.transform.position - enemyPosition, Vector3.up).normalized;
                if (awayFromEnemy.sqrMagnitude < 0.01f)
                    awayFromEnemy = Vector3.ProjectOnPlane(anchor.transform.position - worker.transform.position, Vector3.up).normalized;
                // The target is 3.5 units past the anchor on the side away from the threat. If
                // both directions are zero, it is the anchor itself.
                Vector3 safeTarget = anchor.transform.position + awayFromEnemy * 3.5f;
                worker.EmergencyRetreatTo(safeTarget, 6f);
            }
        }

        /// <summary>
        /// Picks the player building that best balances distance from enemies against closeness to
        /// the workforce. The score is the squared distance to the nearest enemy minus 0.08 times
        /// the squared distance to the workers' centroid.
        /// </summary>
        private static RtsBuilding FindSafestEconomicAnchor(RtsUnit[] workers, RtsUnit[] enemies)
        {
            RtsBuilding[] anchors = FindObjectsByType<RtsBuilding>()
                .Where(building => building.Team == RtsTeam.Player
                    && building.IsAlive
                    && !building.IsUnderConstruction
                    && (building.Type == RtsBuildingType.TownCenter
                        || building.Type == RtsBuildingType.WatchTower
                        || building.Type == RtsBuildingType.Granary
                        || building.Type == RtsBuildingType.LumberCamp
                        || building.Type == RtsBuildingType.MiningCamp))
                .ToArray();
            if (anchors.Length == 0) return null;

            Vector3 workerCenter = Vector3.zero;
            foreach (RtsUnit worker in workers) workerCenter += worker.transform.position;
            // The Max(1, ...) keeps the division defined for an empty worker array. The current
            // caller never passes one.
            workerCenter /= Mathf.Max(1, workers.Length);

            // Anchor A with its nearest enemy 20 units away and 10 units from the centroid scores
            // 400-8=392. Anchor B, 15 units from an enemy but on the centroid, scores 225, so A
            // wins. With no enemies, every score starts from float.MaxValue.
            return anchors
                .OrderByDescending(anchor => GetNearestEnemyDistanceSquared(anchor.transform.position, enemies)
                    - (anchor.transform.position - workerCenter).sqrMagnitude * 0.08f)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns float.MaxValue when the enemy array is empty.
        /// </summary>
        private static float GetNearestEnemyDistanceSquared(Vector3 position, RtsUnit[] enemies)
        {
            float best = float.MaxValue;
            foreach (RtsUnit enemy in enemies)
                best = Mathf.Min(best, (enemy.transform.position - position).sqrMagnitude);
            return best;
        }

        /// <summary>
        /// Returns the query position itself when there are no enemies.
        /// </summary>
        private static Vector3 GetNearestEnemyPosition(Vector3 position, RtsUnit[] enemies)
        {
            Vector3 best = position;
            float bestDistance = float.MaxValue;
            foreach (RtsUnit enemy in enemies)
            {
                float distance = (enemy.transform.position - position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = enemy.transform.position;
            }
            return best;
        }

        /// <summary>
        /// Makes at most one age-up or research per review, every 5 seconds. Progression pauses
        /// during an emergency, when 6 or fewer housing slots are free, or while a house or town
        /// centre is under construction.
        /// </summary>
        private void ReviewAutoProgression()
        {
            AgeProgressionController age = AgeProgressionController.Instance;
            TechnologyController technology = TechnologyController.Instance;
            if (economy == null || age == null) { progressionStatus = "NO AGE SYSTEM"; return; }
            if (emergencyEconomyMode) { progressionStatus = "PAUSED / EMERGENCY"; return; }

            int freeHousing = Mathf.Max(0, economy.PopulationCapacity - economy.Population);
            bool housingRecoveryActive = FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Player && building.IsAlive && building.IsUnderConstruction
                && (building.Type == RtsBuildingType.House || building.Type == RtsBuildingType.TownCenter));
            if (freeHousing <= 6 || housingRecoveryActive)
            {
                progressionStatus = freeHousing <= 6 ? "PAUSED / HOUSING" : "PAUSED / BUILD";
                return;
            }

            // While a higher age is available, it takes priority. If the reserve is not met, the
            // method returns without touching technology, so research waits until the age-up
            // happens.
            if (age.AgeLevel < 4 && age.CanAdvance)
            {
                GetAutoAgeReserve(age.AgeLevel + 1, out int food, out int wood, out int gold);
                if (economy.Food >= food && economy.Wood >= wood && economy.Gold >= gold)
                {
                    int previousAge = age.AgeLevel;
                    // Success is detected by comparing AgeLevel before and after. If the level did
                    // not rise, control falls through to the save-for-age status.
                    age.TryAdvanceAge();
                    if (age.AgeLevel > previousAge)
                    {
                        autoAgeUps++;
                        progressionStatus = "AUTO AGE " + age.AgeLevel;
                        GameEventLog.Instance?.Add("Auto progression advanced to " + age.AgeName);
                        return;
                    }
                }
                progressionStatus = "SAVE FOR AGE " + (age.AgeLevel + 1);
                return;
            }

            if (technology == null) { progressionStatus = age.AgeLevel >= 4 ? "AGE MAX" : "NO TECH"; return; }
            // Tech levels are capped by the current age and never pass 3, so age 2 allows levels
            // up to 2.
            int maxTechLevel = Mathf.Min(3, age.AgeLevel);

            // Each branch checks the reserve, researches, and returns only if the level actually
            // rose. A failed attempt moves on to the next tech in the fixed order: attack, health,
            // armor, doctrines, mounted, siege, then mastery. Attack at level 1 needs wood 175 and
            // gold 175, plus the buffers in HasTechReserve.
            if (technology.AttackLevel < maxTechLevel && technology.CanResearchAttack
                && HasTechReserve(0, 100 + technology.AttackLevel * 75, 100 + technology.AttackLevel * 75))
            {
                int before = technology.AttackLevel;
                technology.ResearchAttack();
                if (technology.AttackLevel > before) { progressionStatus = "TECH ATTACK " + technology.AttackLevel; return; }
            }
            if (technology.HealthLevel < maxTechLevel && technology.CanResearchHealth
                && HasTechReserve(120 + technology.HealthLevel * 80, 0, 120 + technology.HealthLevel * 80))
            {
                int before = technology.HealthLevel;
                technology.ResearchHealth();
                if (technology.HealthLevel > before) { progressionStatus = "TECH HEALTH " + technology.HealthLevel; return; }
            }
            if (technology.ArmorLevel < maxTechLevel && technology.CanResearchArmor
                && HasTechReserve(0, 90 + technology.ArmorLevel * 70, 90 + technology.ArmorLevel * 70))
            {
                int before = technology.ArmorLevel;
                technology.ResearchArmor();
                if (technology.ArmorLevel > before) { progressionStatus = "TECH ARMOR " + technology.ArmorLevel; return; }
            }
            if (age.AgeLevel >= 2 && !technology.MeleeDoctrine && technology.CanResearchMeleeDoctrine && HasTechReserve(0, 180, 140))
            {
                technology.ResearchMeleeDoctrine();
                if (technology.MeleeDoctrine) { progressionStatus = "TECH MELEE DOCTRINE"; return; }
            }
            if (age.AgeLevel >= 2 && !technology.RangedDoctrine && technology.CanResearchRangedDoctrine && HasTechReserve(0, 160, 160))
            {
                technology.ResearchRangedDoctrine();
                if (technology.RangedDoctrine) { progressionStatus = "TECH RANGED DOCTRINE"; return; }
            }
            if (age.AgeLevel >= 3 && !technology.MountedTactics && technology.CanResearchMountedTactics && HasTechReserve(220, 0, 180))
            {
                technology.ResearchMountedTactics();
                if (technology.MountedTactics) { progressionStatus = "TECH MOUNTED"; return; }
            }
            if (age.AgeLevel >= 3 && !technology.SiegeEngineering && technology.CanResearchSiegeEngineering && HasTechReserve(0, 240, 220))
            {
                technology.ResearchSiegeEngineering();
                if (technology.SiegeEngineering) { progressionStatus = "TECH SIEGE"; return; }
            }
            // Faction mastery uses a flat check of 500 of each resource instead of HasTechReserve.
            if (age.AgeLevel >= 3 && !technology.FactionMastery && technology.CanResearchFactionMastery
                && economy.Food >= 500 && economy.Wood >= 500 && economy.Gold >= 500)
            {
                technology.ResearchFactionMastery();
                if (technology.FactionMastery) { progressionStatus = "TECH FACTION MASTERY"; return; }
            }
            progressionStatus = age.AgeLevel >= 4 ? "AGE MAX / TECH SAVE" : "PROGRESSION READY";
        }

        /// <summary>
        /// These are the stockpiles auto progression waits for before calling TryAdvanceAge. Any
        /// age other than 2 or 3, including 4, gets the largest set.
        /// </summary>
        private static void GetAutoAgeReserve(int nextAge, out int food, out int wood, out int gold)
        {
            if (nextAge == 2) { food = 750; wood = 250; gold = 350; return; }
            if (nextAge == 3) { food = 1120; wood = 350; gold = 720; return; }
            food = 1600; wood = 500; gold = 1180;
        }

        /// <summary>
        /// Adds a fixed buffer of 260 food, 220 wood and 180 gold on top of the cost, so research
        /// leaves a working stockpile. A 175/175 wood and gold cost therefore needs at least 260
        /// food, 395 wood and 355 gold.
        /// </summary>
        private bool HasTechReserve(int foodCost, int woodCost, int goldCost)
        {
            if (economy == null) return false;
            return economy.Food >= foodCost + 260
                && economy.Wood >= woodCost + 220
                && economy.Gold >= goldCost + 180;
        }

        /// <summary>
        /// Resetting the tick and running a pass right away makes the first queue happen on the
        /// same frame as the toggle.
        /// </summary>
        public void ToggleAutoProduction()
        {
            autoProductionEnabled = !autoProductionEnabled;
            nextAutoProductionTick = 0f;
            autoProductionStatus = autoProductionEnabled ? "ON" : "OFF";
            Status = autoProductionEnabled
                ? "AUTO PRODUCTION ON - conservative queues"
                : "AUTO PRODUCTION OFF";
            GameEventLog.Instance?.Add(Status);
            if (autoProductionEnabled) RunAutoProductionPass();
        }

        /// <summary>
        /// Unlike the toggle, this does nothing when the state is unchanged, and it changes neither
        /// Status nor the event log.
        /// </summary>
        public void SetAutoProduction(bool enabled)
        {
            if (autoProductionEnabled == enabled) return;
            autoProductionEnabled = enabled;
            nextAutoProductionTick = 0f;
            autoProductionStatus = enabled ? "ON" : "OFF";
            if (enabled) RunAutoProductionPass();
        }

        /// <summary>
        /// Runs every 1.25 seconds. It turns nearby enemy strength into either a town centre guard
        /// or, once the threat has passed, a short counter-push. Commanders and workers are never
        /// commanded here, and the UnitId ordering keeps selection deterministic.
        /// </summary>
        private void ReviewStrategicArmyResponse()
        {
            RtsUnit[] playerMilitary = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.IsAlive && unit.Role != RtsUnitRole.Worker && !unit.IsCommander)
                .OrderBy(unit => unit.UnitId).ToArray();
            autoGuardUnits = playerMilitary.Count(unit => unit.IsAutoGuarding);

            RtsBuilding townCenter = FindObjectsByType<RtsBuilding>().FirstOrDefault(building =>
                building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.TownCenter);
            if (townCenter == null)
            {
                ReleaseStrategicGuards(playerMilitary);
                armyResponseStatus = "NO TC";
                return;
            }

            // Threat is weighted within 30 units of the town centre: siege counts 3, cavalry and
            // steppe lancers 2, and everything else 1. One siege plus one cavalry gives 5, which
            // is critical.
            RtsUnit[] nearEnemies = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Enemy && unit.IsAlive
                && (unit.transform.position - townCenter.transform.position).sqrMagnitude <= 30f * 30f).ToArray();
            int threat = 0;
            foreach (RtsUnit enemy in nearEnemies)
                threat += enemy.Role == RtsUnitRole.Siege ? 3 : enemy.Role == RtsUnitRole.Cavalry || enemy.Role == RtsUnitRole.SteppeLancer ? 2 : 1;

            bool critical = emergencyEconomyMode || threat >= 4;
            // An emergency counts as critical even with no enemies near, so it also keeps
            // refreshing the threat time.
            if (critical) lastStrategicThreatTime = Time.time;

            if (!critical)
            {
                if (autoGuardUnits > 0) ReleaseStrategicGuards(playerMilitary);
                // A counter-push needs a critical threat in the last 14 seconds, the listed
                // reserves, no emergency, and the cooldown to have expired. In every other
                // non-critical case, finished pushes are released instead.
                bool recentThreat = Time.time - lastStrategicThreatTime <= 14f;
                bool reserveOk = !emergencyEconomyMode && economy != null && economy.Food >= 260 && economy.Wood >= 220 && economy.Gold >= 120;
                if (recentThreat && reserveOk && Time.time >= nextCounterPushAllowed)
                    TryLaunchCounterPush(playerMilitary, townCenter);
                else
                    ReleaseFinishedCounterPushes(playerMilitary);

                armyResponseStatus = autoCounterPushUnits > 0
                    ? "COUNTER-PUSH " + autoCounterPushUnits
                    : "STANDBY";
                return;
            }

            // A critical threat forces any active counter-push to be recalled before guards are
            // assigned.
            if (autoCounterPushUnits > 0) ReleaseFinishedCounterPushes(playerMilitary, true);

            // The guard target is 2 plus half the threat, at least 3, and capped at 55% of the
            // army rounded up. Threat 5 with 10 units gives 4, and threat 12 with 10 units is
            // capped at 6. With only 2 units the target is 3, but only 2 can be found.
            int desiredGuards = Mathf.Clamp(2 + threat / 2, 3, Mathf.Max(3, Mathf.CeilToInt(playerMilitary.Length * 0.55f)));
            // Melee units are drafted first, then ranged, then healers, then siege, nearest to the
            // town centre first. Only the shortfall below the current guard count is taken.
            RtsUnit[] reinforcements = playerMilitary
                .Where(unit => unit.CanStrategicAutoCommand && !unit.IsAutoGuarding)
                .OrderBy(unit => unit.Role == RtsUnitRole.Siege ? 3 : unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger ? 1 : unit.Role == RtsUnitRole.Healer ? 2 : 0)
                .ThenBy(unit => (unit.transform.position - townCenter.transform.position).sqrMagnitude)
                .Take(Mathf.Max(0, desiredGuards - autoGuardUnits))
                .ToArray();
            foreach (RtsUnit unit in reinforcements) unit.AssignAutoGuard(townCenter);
            autoGuardUnits = playerMilitary.Count(unit => unit.IsAutoGuarding);
            armyResponseStatus = "DEFEND TC " + autoGuardUnits + "/" + desiredGuards + " • THREAT " + threat;
        }

        /// <summary>
        /// Sends a task force to the position of the enemy closest to the town centre. It needs at
        /// least 4 military units and at least 3 eligible attackers. The target is a fixed position
        /// captured at launch, not the moving unit.
        /// </summary>
        private void TryLaunchCounterPush(RtsUnit[] playerMilitary, RtsBuilding townCenter)
        {
            if (townCenter == null || playerMilitary.Length < 4) return;
            RtsUnit[] enemyUnits = FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Enemy && unit.IsAlive).ToArray();
            if (enemyUnits.Length == 0) { counterPushStatus = "NO TARGET"; return; }
            RtsUnit primaryEnemy = enemyUnits.OrderBy(unit => (unit.transform.position - townCenter.transform.position).sqrMagnitude).FirstOrDefault();
            if (primaryEnemy == null) return;

            // The force size is 35% of the army rounded up, clamped between 3 and 8. For example,
            // 10 units gives 4 and 30 units gives 8.
            int desired = Mathf.Clamp(Mathf.CeilToInt(playerMilitary.Length * 0.35f), 3, 8);
            // Guards, units already pushing and healers are excluded. Melee units go before
            // ranged, ranged before siege, and nearer units go first within each group.
            RtsUnit[] task = playerMilitary.Where(unit =>
                    unit.CanStrategicAutoCommand && !unit.IsAutoGuarding && !unit.IsAutoCounterPushing && unit.Role != RtsUnitRole.Healer)
                .OrderBy(unit => unit.Role == RtsUnitRole.Siege ? 2 : unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger ? 1 : 0)
                .ThenBy(unit => (unit.transform.position - townCenter.transform.position).sqrMagnitude)
                .Take(desired)
                .ToArray();
            if (task.Length < 3) { counterPushStatus = "WAIT FORCE"; return; }

            Vector3 target = primaryEnemy.transform.position;
            foreach (RtsUnit unit in task) unit.AssignAutoCounterPush(target);
            autoCounterPushUnits = task.Length;
            // The 28 second cooldown starts only when a push actually launches. The WAIT FORCE and
            // NO TARGET exits leave it untouched.
            nextCounterPushAllowed = Time.time + 28f;
            counterPushStatus = "LAUNCHED " + autoCounterPushUnits;
            GameEventLog.Instance?.Add("Auto counter-push launched: " + autoCounterPushUnits + " units");
        }

        /// <summary>
        /// Recalls pushing units when forced, during an emergency, or more than 18 seconds after
        /// the last critical threat. Otherwise it counts those still active and keeps
        /// autoCounterPushUnits in step.
        /// </summary>
        private void ReleaseFinishedCounterPushes(RtsUnit[] playerMilitary, bool force = false)
        {
            int active = 0;
            foreach (RtsUnit unit in playerMilitary)
            {
                if (unit == null || !unit.IsAutoCounterPushing) continue;
                bool abort = force || emergencyEconomyMode || Time.time - lastStrategicThreatTime > 18f;
                if (abort) unit.ReleaseAutoCounterPush();
                else active++;
            }
            autoCounterPushUnits = active;
            // READY appears only after the cooldown has also expired. Otherwise the previous push
            // status text remains.
            if (force && active == 0) counterPushStatus = "ABORTED / DEFEND";
            else if (active == 0 && Time.time >= nextCounterPushAllowed) counterPushStatus = "READY";
        }

        /// <summary>
        /// Releases every auto-guard in the given array and zeroes the count without rescanning.
        /// </summary>
        private void ReleaseStrategicGuards(RtsUnit[] playerMilitary)
        {
            foreach (RtsUnit unit in playerMilitary)
                if (unit != null && unit.IsAutoGuarding) unit.ReleaseAutoGuard();
            autoGuardUnits = 0;
        }

        /// <summary>
        /// Recounts living enemies by role family every 3 seconds. Workers and healers are skipped,
        /// scouts count as mounted, and any role not listed counts as melee. The thresholds still
        /// use the total enemy count, workers included.
        /// </summary>
        private void ReviewEnemyComposition()
        {
            RtsUnit[] enemyUnits = FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Enemy && unit.IsAlive).ToArray();
            enemyMeleeObserved = 0; enemyRangedObserved = 0; enemyMountedObserved = 0; enemySiegeObserved = 0;
            foreach (RtsUnit unit in enemyUnits)
            {
                switch (unit.Role)
                {
                    case RtsUnitRole.Worker:
                    case RtsUnitRole.Healer: break;
                    case RtsUnitRole.Archer:
                    case RtsUnitRole.Crossbowman:
                    case RtsUnitRole.LongbowRanger:
                    case RtsUnitRole.FemaleArcher: enemyRangedObserved++; break;
                    case RtsUnitRole.Cavalry:
                    case RtsUnitRole.Scout:
                    case RtsUnitRole.SteppeLancer: enemyMountedObserved++; break;
                    case RtsUnitRole.Siege: enemySiegeObserved++; break;
                    default: enemyMeleeObserved++; break;
                }
            }
            if (enemyUnits.Length == 0) { counterArmyStatus = "NO ENEMY INTEL"; return; }
            // Mounted is checked first, then ranged, siege and melee. With 12 enemies, 4 mounted
            // meets Max(3, 4) and gives INTEL MOUNTED 4. This label is overwritten by
            // ChooseAutoMilitaryRole whenever production picks a unit.
            if (enemyMountedObserved >= Mathf.Max(3, enemyUnits.Length / 3)) counterArmyStatus = "INTEL MOUNTED " + enemyMountedObserved;
            else if (enemyRangedObserved >= Mathf.Max(4, enemyUnits.Length / 3)) counterArmyStatus = "INTEL RANGED " + enemyRangedObserved;
            else if (enemySiegeObserved >= 2) counterArmyStatus = "INTEL SIEGE " + enemySiegeObserved;
            else if (enemyMeleeObserved >= Mathf.Max(5, enemyUnits.Length / 2)) counterArmyStatus = "INTEL MELEE " + enemyMeleeObserved;
            else counterArmyStatus = "INTEL MIXED";
        }

        /// <summary>
        /// Queues at most one unit per pass, every 2 seconds. Housing comes first, then workers up
        /// to a target, then an emergency reserve check, then one counter-aware military unit. This
        /// pass also writes housingStatus, which the auto-build code shares.
        /// </summary>
        private void RunAutoProductionPass()
        {
            if (economy == null) { autoProductionStatus = "NO ECONOMY"; return; }

            int freeHousing = Mathf.Max(0, economy.PopulationCapacity - economy.Population);
            bool housingRecoveryActive = FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Player && building.IsAlive
                && building.Type == RtsBuildingType.House && building.IsUnderConstruction);
            if (economy.PopulationCapacity >= 1000)
                housingStatus = "MAX " + economy.PopulationCapacity;
            else if (freeHousing <= 4 && housingRecoveryActive)
                housingStatus = "BUILDING HOUSE";
            else if (freeHousing <= 4)
                housingStatus = "HOUSE NEEDED";
            else
                housingStatus = "OK +" + freeHousing;
            // With 4 or fewer free housing slots, nothing is queued, even if a house is already
            // rising.
            if (freeHousing <= 4)
            {
                autoProductionStatus = housingRecoveryActive
                    ? "WAIT HOUSE +" + freeHousing
                    : "HOUSE NEEDED +" + freeHousing;
                return;
            }

            RtsUnit[] playerUnits = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.IsAlive).ToArray();
            int workerCount = playerUnits.Count(unit => unit.Role == RtsUnitRole.Worker);
            int militaryCount = playerUnits.Count(unit => unit.Role != RtsUnitRole.Worker && !unit.IsCommander);
            // The worker target is a share of the worker and military total. Normally 20 workers
            // and 10 military give ceil(11.4)=12. In an emergency the share is 0.48, giving 15,
            // with the bounds widened from 6–28 to 8–30.
            int desiredWorkers = emergencyEconomyMode
                ? Mathf.Clamp(Mathf.Max(8, Mathf.CeilToInt((workerCount + militaryCount) * 0.48f)), 8, 30)
                : Mathf.Clamp(Mathf.Max(6, Mathf.CeilToInt((workerCount + militaryCount) * 0.38f)), 6, 28);

            RtsBuilding[] productionBuildings = FindObjectsByType<RtsBuilding>().Where(building =>
                building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction).ToArray();
            RtsBuilding townCenter = productionBuildings
                .Where(building => building.Type == RtsBuildingType.TownCenter)
                .OrderBy(building => building.TrainingQueue)
                .FirstOrDefault();
            // Uses the town centre with the shortest queue and adds a worker only while its queue
            // is below 2, so several passes can stack at most two.
            if (workerCount < desiredWorkers && townCenter != null && townCenter.TrainingQueue < 2 && townCenter.TryQueueUnit(RtsUnitRole.Worker))
            { autoProductionStatus = (emergencyEconomyMode ? "EMERGENCY " : "") + "WORKER " + workerCount + "/" + desiredWorkers; return; }

            // During an emergency, military production stops below these stockpiles, so workers
            // keep priority for resources.
            if (emergencyEconomyMode && (economy.Food < 320 || economy.Wood < 260 || economy.Gold < 140))
            {
                autoProductionStatus = "EMERGENCY RESERVE";
                return;
            }

            RtsUnitRole role = ChooseAutoMilitaryRole(playerUnits);
            RtsBuildingType producerType = GetAutoProducerType(role);
            // The producer must have safe queue room. Queue length, then x and z position, break
            // ties so the same building is chosen from pass to pass.
            RtsBuilding producer = productionBuildings
                .Where(building => building.Type == producerType && building.HasSafeAutoProductionRoom)
                .OrderBy(building => building.TrainingQueue)
                .ThenBy(building => building.transform.position.x)
                .ThenBy(building => building.transform.position.z)
                .FirstOrDefault();

            if (producer == null) { autoProductionStatus = "WAIT " + producerType; return; }
            if (producer.TryQueueUnit(role)) { autoProductionStatus = "QUEUE " + role + " / " + counterArmyStatus; return; }
            // Reached when TryQueueUnit refuses, which the status attributes to resources or age.
            autoProductionStatus = "WAIT RES/AGE " + role + " / " + counterArmyStatus;
        }

        /// <summary>
        /// Picks the next military role from counts of the player's army, the last enemy intel and
        /// unlocked producers. The branches are checked in priority order, and each one stops
        /// applying once its target count is reached. Writes counterArmyStatus as a side effect.
        /// </summary>
        private RtsUnitRole ChooseAutoMilitaryRole(RtsUnit[] playerUnits)
        {
            int swordsmen = playerUnits.Count(unit => unit.Role == RtsUnitRole.Swordsman || unit.Role == RtsUnitRole.FemaleSwordsman || unit.Role == RtsUnitRole.RoyalGuard || unit.Role == RtsUnitRole.IronJuggernaut);
            int ranged = playerUnits.Count(unit => unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger);
            int pikemen = playerUnits.Count(unit => unit.Role == RtsUnitRole.Pikeman || unit.Role == RtsUnitRole.FemalePikeman);
            int cavalry = playerUnits.Count(unit => unit.Role == RtsUnitRole.Cavalry || unit.Role == RtsUnitRole.Scout || unit.Role == RtsUnitRole.SteppeLancer);
            int healers = playerUnits.Count(unit => unit.Role == RtsUnitRole.Healer);
            int siege = playerUnits.Count(unit => unit.Role == RtsUnitRole.Siege);
            int military = swordsmen + ranged + pikemen + cavalry + healers + siege;
            AgeProgressionController age = AgeProgressionController.Instance;
            bool pikemanUnlocked = age != null && age.IsUnlocked(RtsUnitEconomyRules.GetRequiredAge(RtsUnitRole.Pikeman));
            bool siegeUnlocked = age != null && age.IsUnlocked(RtsUnitEconomyRules.GetRequiredAge(RtsUnitRole.Siege)) && HasCompletedProducer(RtsBuildingType.SiegeWorkshop);
            bool stableReady = HasCompletedProducer(RtsBuildingType.Stable);
            bool templeReady = HasCompletedProducer(RtsBuildingType.Temple);
            bool healerUnlocked = age != null && age.IsUnlocked(RtsUnitEconomyRules.GetRequiredAge(RtsUnitRole.Healer));

            // Military planner: every branch is conditional. AI saves resources for
            // an appropriate answer instead of spamming the first available unit.
            if (military >= 6 && healers == 0 && templeReady && healerUnlocked)
            {
                // The healer branch fires only at 6 or more military units with no healer, a
                // finished temple and the required age.
                counterArmyStatus = "SUSTAIN / HEALER";
                return RtsUnitRole.Healer;
            }
            // With 5 mounted enemies, pikemen are added until there are Max(2, ceil(2.75))=3.
            if (enemyMountedObserved >= 3 && pikemanUnlocked && pikemen < Mathf.Max(2, Mathf.CeilToInt(enemyMountedObserved * 0.55f)))
            {
                counterArmyStatus = "ANTI-MOUNTED / PIKEMAN";
                return RtsUnitRole.Pikeman;
            }
            // With 4 ranged enemies, cavalry is added until there are Max(2, ceil(1.6))=2. A
            // stable must be finished.
            if (enemyRangedObserved >= 4 && stableReady && cavalry < Mathf.Max(2, Mathf.CeilToInt(enemyRangedObserved * 0.40f)))
            {
                counterArmyStatus = "FLANK RANGED / CAVALRY";
                return RtsUnitRole.Cavalry;
            }
            if (enemySiegeObserved >= 2 && stableReady && cavalry < Mathf.Max(2, enemySiegeObserved))
            {
                counterArmyStatus = "HUNT SIEGE / CAVALRY";
                return RtsUnitRole.Cavalry;
            }
            // Counts enemy towers, walls, gates and strongholds. Seven of them ask for 7/3=2 siege
            // units, clamped to between 1 and 3.
            int enemyDefenses = FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Enemy
                && building.IsAlive
                && (building.Type == RtsBuildingType.WatchTower || building.Type == RtsBuildingType.Wall
                    || building.Type == RtsBuildingType.Gate || building.Type == RtsBuildingType.Stronghold));
            if (enemyDefenses >= 3 && siegeUnlocked && siege < Mathf.Clamp(enemyDefenses / 3, 1, 3))
            {
                counterArmyStatus = "BREACH / SIEGE";
                return RtsUnitRole.Siege;
            }
            // With 10 melee enemies, archers are added until there are ceil(4.5)=5.
            if (enemyMeleeObserved >= 5 && ranged < Mathf.Max(2, Mathf.CeilToInt(enemyMeleeObserved * 0.45f)))
            {
                counterArmyStatus = "ANTI-MELEE / ARCHER";
                return RtsUnitRole.Archer;
            }

            // Balanced internal rotation using faction-featured roles.
            counterArmyStatus = "BALANCED";
            // The balanced rotation keeps ranged units at about half the swordsmen, with at least
            // 2. For example, 4 swordsmen and 1 archer give an archer next.
            if (ranged < Mathf.Max(2, swordsmen / 2)) return RtsUnitRole.Archer;
            if (pikemanUnlocked && pikemen < Mathf.Max(1, cavalry / 2)) return RtsUnitRole.Pikeman;
            if (swordsmen <= ranged) return RtsUnitRole.Swordsman;
            // Cavalry is kept at roughly one fifth of the army once a stable is finished.
            // Otherwise swordsmen fill the gap.
            if (stableReady && cavalry < Mathf.Max(1, military / 5)) return RtsUnitRole.Cavalry;
            return RtsUnitRole.Swordsman;
        }

        /// <summary>
        /// Only finished, living player buildings count, so a stable still under construction does
        /// not unlock cavalry.
        /// </summary>
        private static bool HasCompletedProducer(RtsBuildingType type)
        {
            return FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction && building.Type == type);
        }

        /// <summary>
        /// Every role not listed, including archers, pikemen and swordsmen, maps to the barracks.
        /// </summary>
        private static RtsBuildingType GetAutoProducerType(RtsUnitRole role)
        {
            return role switch
            {
                RtsUnitRole.Worker => RtsBuildingType.TownCenter,
                RtsUnitRole.Cavalry or RtsUnitRole.Scout or RtsUnitRole.SteppeLancer => RtsBuildingType.Stable,
                RtsUnitRole.Healer => RtsBuildingType.Temple,
                RtsUnitRole.Siege => RtsBuildingType.SiegeWorkshop,
                _ => RtsBuildingType.Barracks
            };
        }

        /// <summary>
        /// Resetting the tick and running a pass right away makes assignments start on the toggle
        /// frame.
        /// </summary>
        public void ToggleAutoBuild()
        {
            autoBuildEnabled = !autoBuildEnabled;
            nextAutoBuildTick = 0f;
            Status = autoBuildEnabled ? "AUTO BUILD ON - idle Workers prioritize unfinished buildings" : "AUTO BUILD OFF";
            GameEventLog.Instance?.Add(Status);
            if (autoBuildEnabled) RunAutoBuildPass();
        }

        /// <summary>
        /// Does nothing if the state is unchanged, and writes no event-log entry.
        /// </summary>
        public void SetAutoBuild(bool enabled)
        {
            if (autoBuildEnabled == enabled) return;
            autoBuildEnabled = enabled;
            nextAutoBuildTick = 0f;
            Status = autoBuildEnabled ? "AUTO BUILD ON" : "AUTO BUILD OFF";
            if (autoBuildEnabled) RunAutoBuildPass();
        }

        /// <summary>
        /// Places one house near the town centre when 4 or fewer slots are free, no house is
        /// already rising, and the 8 second retry timer has passed. Returns true only when
        /// placement succeeds with a non-null house; the build pass ignores the result.
        /// </summary>
        private bool TryHandleHousingPressure()
        {
            if (!autoBuildEnabled || economy == null) return false;
            if (economy.PopulationCapacity >= 1000)
            {
                housingStatus = "MAX " + economy.PopulationCapacity;
                return false;
            }

            int freeHousing = Mathf.Max(0, economy.PopulationCapacity - economy.Population);
            if (freeHousing > 4) return false;

            RtsBuilding[] allBuildings = FindObjectsByType<RtsBuilding>();
            bool houseAlreadyRising = allBuildings.Any(building =>
                building.Team == RtsTeam.Player && building.IsAlive
                && building.Type == RtsBuildingType.House && building.IsUnderConstruction);
            if (houseAlreadyRising)
            {
                housingStatus = "BUILDING HOUSE";
                return false;
            }

            if (Time.time < nextAutoHousingAttempt) return false;
            // The timer is set before placement, so a failed attempt is retried 8 seconds later
            // rather than every pass.
            nextAutoHousingAttempt = Time.time + 8f;

            BuildingPlacementController placement = FindObjectsByType<BuildingPlacementController>().FirstOrDefault();
            if (placement == null || placement.IsPlacing)
            {
                housingStatus = "HOUSE NEEDED";
                return false;
            }

            // When there are several town centres, the one closest to the world origin is used.
            RtsBuilding townCenter = allBuildings
                .Where(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.TownCenter)
                .OrderBy(building => building.transform.position.sqrMagnitude)
                .FirstOrDefault();
            if (townCenter == null) { housingStatus = "HOUSE NEEDED / NO TC"; return false; }

            if (placement.TryAutoPlaceHouse(townCenter.transform.position, out RtsBuilding house))
            {
                autoHousesPlaced++;
                housingStatus = "AUTO HOUSE #" + autoHousesPlaced;
                Status = "AUTO BUILD: House placed automatically";
                return house != null;
            }

            // The 100 wood threshold only chooses the label. The actual refusal comes from
            // TryAutoPlaceEconomyBuilding's counterpart for houses.
            housingStatus = economy.Wood < 100 ? "HOUSE NEED 100W" : "NO SAFE HOUSE SLOT";
            return false;
        }

        /// <summary>
        /// Places at most one drop-off camp per call, near a resource node with at least two
        /// gatherers that is more than 18 units from any matching drop-off or town centre. Wood is
        /// checked first, then food, then gold. Each type is capped at two placements by this
        /// controller and skipped while one of that type is rising.
        /// </summary>
        private bool TryHandleEconomyInfrastructure()
        {
            if (!autoBuildEnabled || economy == null || Time.time < nextAutoInfrastructureAttempt) return false;
            BuildingPlacementController placement = FindObjectsByType<BuildingPlacementController>().FirstOrDefault();
            if (placement == null || placement.IsPlacing) return false;

            RtsUnit[] players = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.IsAlive && unit.Role == RtsUnitRole.Worker
                && unit.IsGathering && unit.GatherTarget != null).ToArray();
            // Fewer than 3 active gatherers with a target means there is no cluster worth serving.
            if (players.Length < 3)
            {
                infrastructureStatus = "OK";
                return false;
            }

            ResourceType[] priorities = { ResourceType.Wood, ResourceType.Food, ResourceType.Gold };
            for (int p = 0; p < priorities.Length; p++)
            {
                ResourceType type = priorities[p];
                RtsBuildingType buildingType = GetDropOffBuildingType(type);
                if (GetAutoInfrastructureCount(buildingType) >= 2) continue;
                bool dropOffAlreadyRising = FindObjectsByType<RtsBuilding>().Any(building =>
                    building.Team == RtsTeam.Player && building.IsAlive
                    && building.Type == buildingType && building.IsUnderConstruction);
                if (dropOffAlreadyRising) continue;

                // Groups gatherers by their node, keeps nodes with two or more, and tries the
                // busiest first. Position breaks ties deterministically. For example, three wood
                // gatherers on a node 25 units from the town centre, with no lumber camp, lead to
                // a LumberCamp there.
                var groups = players
                    .Where(worker => worker.GatherTarget.Type == type)
                    .GroupBy(worker => worker.GatherTarget)
                    .Where(group => group.Count() >= 2)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key.transform.position.x)
                    .ThenBy(group => group.Key.transform.position.z);
                foreach (var group in groups)
                {
                    ResourceNode anchor = group.Key;
                    bool farFromDropOff = GetNearestDropOffDistance(type, anchor.transform.position) > 18f;
                    if (!farFromDropOff) continue;

                    // The 15 second timer starts only once a qualifying node is found. The loop
                    // then stops after that single attempt, whether it succeeds or fails.
                    nextAutoInfrastructureAttempt = Time.time + 15f;
                    if (placement.TryAutoPlaceEconomyBuilding(buildingType, anchor.transform.position, out RtsBuilding building))
                    {
                        IncrementInfrastructureCount(buildingType);
                        infrastructureStatus = "AUTO " + buildingType + " #" + GetAutoInfrastructureCount(buildingType);
                        Status = "AUTO BUILD: " + buildingType + " placed near " + type;
                        return building != null;
                    }
                    infrastructureStatus = "WAIT " + buildingType;
                    return false;
                }
            }

            infrastructureStatus = "OK";
            return false;
        }

        /// <summary>
        /// Every resource other than food and wood maps to a mining camp.
        /// </summary>
        private static RtsBuildingType GetDropOffBuildingType(ResourceType type)
        {
            return type switch
            {
                ResourceType.Food => RtsBuildingType.Granary,
                ResourceType.Wood => RtsBuildingType.LumberCamp,
                _ => RtsBuildingType.MiningCamp
            };
        }

        /// <summary>
        /// Returns float.MaxValue when no finished drop-off exists, which the caller treats as far
        /// away.
        /// </summary>
        private static float GetNearestDropOffDistance(ResourceType type, Vector3 position)
        {
            float best = float.MaxValue;
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
            {
                if (building.Team != RtsTeam.Player || !building.IsAlive || building.IsUnderConstruction) continue;
                bool matches = building.Type == RtsBuildingType.TownCenter
                    || (type == ResourceType.Food && building.Type == RtsBuildingType.Granary)
                    || (type == ResourceType.Wood && building.Type == RtsBuildingType.LumberCamp)
                    || (type == ResourceType.Gold && building.Type == RtsBuildingType.MiningCamp);
                if (!matches) continue;
                best = Mathf.Min(best, Vector3.Distance(position, building.transform.position));
            }
            return best;
        }

        private int GetAutoInfrastructureCount(RtsBuildingType type)
        {
            if (type == RtsBuildingType.Granary) return autoGranariesPlaced;
            if (type == RtsBuildingType.LumberCamp) return autoLumberCampsPlaced;
            if (type == RtsBuildingType.MiningCamp) return autoMiningCampsPlaced;
            return 0;
        }

        private void IncrementInfrastructureCount(RtsBuildingType type)
        {
            if (type == RtsBuildingType.Granary) autoGranariesPlaced++;
            else if (type == RtsBuildingType.LumberCamp) autoLumberCampsPlaced++;
            else if (type == RtsBuildingType.MiningCamp) autoMiningCampsPlaced++;
        }

        /// <summary>
        /// Places one watch tower toward the weighted centre of nearby enemies. It needs the cap of
        /// 4 not yet reached, more than 6 free housing slots unless capacity is at least 1000, and
        /// 220 wood and 120 gold in reserve. It also needs no tower already rising, and 3 or more
        /// enemies within 32 units of the town centre.
        /// </summary>
        private bool TryHandleBaseDefense()
        {
            if (!autoBuildEnabled || economy == null || Time.time < nextAutoDefenseAttempt) return false;
            if (autoTowersPlaced >= 4) { defenseStatus = "CAP 4"; return false; }
            int freeHousingForTower = Mathf.Max(0, economy.PopulationCapacity - economy.Population);
            bool housingOkForTower = economy.PopulationCapacity >= 1000 || freeHousingForTower > 6;
            if (!housingOkForTower || economy.Wood < 220 || economy.Gold < 120)
            {
                defenseStatus = housingOkForTower ? "RESERVE RES" : "WAIT HOUSING";
                return false;
            }

            BuildingPlacementController placement = FindObjectsByType<BuildingPlacementController>().FirstOrDefault();
            if (placement == null || placement.IsPlacing) return false;
            bool towerAlreadyRising = FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Player && building.IsAlive
                && building.Type == RtsBuildingType.WatchTower && building.IsUnderConstruction);
            if (towerAlreadyRising) { defenseStatus = "BUILDING TOWER"; return false; }

            RtsBuilding townCenter = FindObjectsByType<RtsBuilding>()
                .Where(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.TownCenter)
                .OrderBy(building => building.transform.position.sqrMagnitude)
                .FirstOrDefault();
            if (townCenter == null) { defenseStatus = "NO TC"; return false; }

            RtsUnit[] nearEnemies = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Enemy && unit.IsAlive
                && (unit.transform.position - townCenter.transform.position).sqrMagnitude <= 32f * 32f).ToArray();
            if (nearEnemies.Length < 3) { defenseStatus = nearEnemies.Length == 0 ? "OK" : "WATCH " + nearEnemies.Length; return false; }

            // Siege is weighted 2.5, archers, female archers and crossbowmen 1.4, and the rest 1.
            // Two swordsmen at (10,0,0) and a siege unit at (0,0,10) give (20,0,25)/4.5 ≈
            // (4.4,0,5.6).
            Vector3 weightedThreat = Vector3.zero;
            float totalWeight = 0f;
            foreach (RtsUnit enemy in nearEnemies)
            {
                float weight = enemy.Role == RtsUnitRole.Siege ? 2.5f
                    : enemy.Role == RtsUnitRole.Archer || enemy.Role == RtsUnitRole.FemaleArcher
                        || enemy.Role == RtsUnitRole.Crossbowman ? 1.4f : 1f;
                weightedThreat += enemy.transform.position * weight;
                totalWeight += weight;
            }
            weightedThreat /= Mathf.Max(0.01f, totalWeight);
            Vector3 threatDirection = weightedThreat - townCenter.transform.position;
            // The 20 second timer is set right before placement, so both success and failure wait
            // before the next attempt.
            nextAutoDefenseAttempt = Time.time + 20f;
            if (placement.TryAutoPlaceWatchTower(townCenter.transform.position, threatDirection, out RtsBuilding tower))
            {
                autoTowersPlaced++;
                defenseStatus = "AUTO TOWER #" + autoTowersPlaced;
                Status = "AUTO BUILD: WatchTower placed against " + nearEnemies.Length + " enemies";
                return tower != null;
            }
            defenseStatus = economy.Wood < 120 || economy.Gold < 80 ? "NEED TOWER RES" : "NO SAFE TOWER SLOT";
            return false;
        }

        /// <summary>
        /// Sends workers to the single most urgent damaged building, every 1.5 seconds. Urgency is
        /// ranked by type priority, then by lowest health ratio, then by position. Repairs stop
        /// claiming workers while wood is 100 or less.
        /// </summary>
        private void ReviewSmartRepairs(RtsUnit[] allWorkers)
        {
            if (!autoBuildEnabled || economy == null || Time.time < nextAutoRepairReview) return;
            nextAutoRepairReview = Time.time + 1.5f;
            autoRepairWorkers = allWorkers.Count(worker => worker != null && worker.IsAutoRepairing);
            if (economy.Wood <= 100)
            {
                // Below the wood floor, the method only updates the label; it issues no release
                // command.
                repairStatus = autoRepairWorkers > 0 ? "STOPPING / RESERVE WOOD" : "RESERVE WOOD";
                return;
            }

            RtsBuilding[] damaged = FindObjectsByType<RtsBuilding>()
                .Where(building => building.Team == RtsTeam.Player && building.IsAlive
                    && !building.IsUnderConstruction && building.IsDamaged)
                .OrderBy(building => GetRepairPriority(building))
                .ThenBy(building => building.Health / Mathf.Max(1f, building.MaxHealth))
                .ThenBy(building => building.transform.position.x)
                .ThenBy(building => building.transform.position.z)
                .ToArray();
            if (damaged.Length == 0) { repairStatus = "OK"; return; }

            RtsBuilding target = damaged[0];
            float healthRatio = target.Health / Mathf.Max(1f, target.MaxHealth);
            // A building is critical at 45% health or less, or at 65% or less for a town centre.
            // That allows 1, 2 or 3 workers, and 3 only for a town centre at 35% or less. A town
            // centre at 30% therefore gets up to 3.
            bool critical = healthRatio <= 0.45f || (target.Type == RtsBuildingType.TownCenter && healthRatio <= 0.65f);
            int deployLimit = critical ? 2 : 1;
            if (target.Type == RtsBuildingType.TownCenter && healthRatio <= 0.35f) deployLimit = 3;
            // Workers already on the target count toward the limit, so repeated reviews top it up
            // rather than stack workers.
            int alreadyRepairing = allWorkers.Count(worker => worker.RepairTarget == target);
            int needed = Mathf.Max(0, deployLimit - alreadyRepairing);
            RtsUnit[] deployment = allWorkers.Where(worker => worker.IsIdle)
                .OrderBy(worker => (worker.transform.position - target.transform.position).sqrMagnitude)
                .Take(needed).ToArray();
            foreach (RtsUnit worker in deployment) { worker.AssignAutoRepair(target); needed--; }

            // If a critical target has nobody on it and no idle worker exists, one reassignable
            // worker not already repairing is pulled over.
            if (needed > 0 && critical && alreadyRepairing + deployment.Length == 0)
            {
                RtsUnit worker = allWorkers.Where(candidate => candidate.CanAutoBuildReassign && candidate.RepairTarget == null)
                    .OrderBy(candidate => (candidate.transform.position - target.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (worker != null) worker.AssignAutoRepair(target);
            }

            autoRepairWorkers = allWorkers.Count(worker => worker != null && worker.IsAutoRepairing);
            repairStatus = target.Type + " " + Mathf.CeilToInt(healthRatio * 100f) + "% • " + autoRepairWorkers + " auto repair";
        }

        /// <summary>
        /// Lower numbers are repaired first. Types not listed share priority 5 with houses, and
        /// walls come last.
        /// </summary>
        private static int GetRepairPriority(RtsBuilding building)
        {
            return building.Type switch
            {
                RtsBuildingType.TownCenter => 0,
                RtsBuildingType.WatchTower => 1,
                RtsBuildingType.Gate => 2,
                RtsBuildingType.Granary or RtsBuildingType.LumberCamp or RtsBuildingType.MiningCamp => 3,
                RtsBuildingType.Barracks or RtsBuildingType.Stable or RtsBuildingType.SiegeWorkshop or RtsBuildingType.Temple => 4,
                RtsBuildingType.House => 5,
                RtsBuildingType.Wall => 6,
                _ => 5
            };
        }

        /// <summary>
        /// Runs every second while auto build is on. It handles housing, towers and camps, then
        /// fills construction sites, then repairs, then sends idle workers to gather. Construction
        /// comes before repair and gathering, so unfinished buildings get first claim on idle
        /// workers.
        /// </summary>
        private void RunAutoBuildPass()
        {

            // When the match setup bars workers from choosing new jobs, the whole pass is skipped
            // and only Status changes.
            if (!RtsMatchSetup.WorkersMayChooseNewJobs)
            {
                Status = "NÔNG DÂN: THỦ CÔNG - không tự nhận công việc mới";
                return;
            }

            if (RtsMatchSetup.WorkersMayAutoBuild)
            {
                TryHandleHousingPressure();
                TryHandleBaseDefense();
                TryHandleEconomyInfrastructure();
            }

            // Without an economy, free housing is treated as 99, so house sites get no priority.
            int freeHousing = economy != null ? Mathf.Max(0, economy.PopulationCapacity - economy.Population) : 99;
            bool housingPressure = economy != null
                && economy.PopulationCapacity < 1000
                && freeHousing <= 6;
            // Under housing pressure, houses sort first. After that, sites with the least
            // progress, then type and position. When auto build is disabled by match setup, the
            // list is empty, so no builders are assigned.
            RtsBuilding[] unfinished = RtsMatchSetup.WorkersMayAutoBuild ? FindObjectsByType<RtsBuilding>()
                .Where(building => building.Team == RtsTeam.Player && building.IsAlive && building.IsUnderConstruction)
                .OrderBy(building => housingPressure && building.Type == RtsBuildingType.House ? 0 : 1)
                .ThenBy(building => building.ConstructionProgress)
                .ThenBy(building => (int)building.Type)
                .ThenBy(building => building.transform.position.x)
                .ThenBy(building => building.transform.position.z)
                .ToArray() : Array.Empty<RtsBuilding>();
            RtsUnit[] allWorkers = FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && unit.IsAlive).OrderBy(unit => unit.UnitId).ToArray();

            int assignedBuilders = 0;
            foreach (RtsBuilding building in unfinished)
            {
                int desiredBuilders = building.Type == RtsBuildingType.Wonder ? WonderBuildersPerConstruction : DefaultBuildersPerConstruction;
                // Builders and repairers are both recognised by RepairTarget, because construction
                // is assigned through AssignRepair.
                int alreadyAssigned = allWorkers.Count(worker => worker.RepairTarget == building);
                int needed = Mathf.Max(0, desiredBuilders - alreadyAssigned);
                if (needed <= 0) continue;

                RtsUnit[] nearestIdle = allWorkers
                    .Where(worker => worker.IsIdle)
                    .OrderBy(worker => (worker.transform.position - building.transform.position).sqrMagnitude)
                    .Take(needed)
                    .ToArray();

                foreach (RtsUnit worker in nearestIdle)
                {
                    worker.AssignRepair(building);
                    assignedBuilders++;
                    needed--;
                }

                // Emergency Protocol may occupy every idle Worker. Continue
                // construction by safely moving the nearest current gatherer.
                if (needed > 0 && alreadyAssigned + nearestIdle.Length == 0)
                {
                    RtsUnit emergencyReassignment = allWorkers
                        .Where(worker => worker.CanAutoBuildReassign && worker.RepairTarget == null)
                        .OrderBy(worker => (worker.transform.position - building.transform.position).sqrMagnitude)
                        .FirstOrDefault();
                    if (emergencyReassignment != null)
                    {
                        emergencyReassignment.AssignRepair(building);
                        assignedBuilders++;
                    }
                }
            }

            // Repairs receive the same worker snapshot. A worker that just got a construction job
            // is recognised there through RepairTarget.
            if (RtsMatchSetup.WorkersMayAutoRepair) ReviewSmartRepairs(allWorkers);

            ResourceNode[] resources = FindObjectsByType<ResourceNode>().Where(node => !node.IsDepleted).ToArray();
            RecountAutoWorkers(allWorkers);
            // The split is computed once per pass. IncrementAutoCount then moves the counts after
            // each assignment, so consecutive idle workers spread across resources.
            CalculateDesiredResourceSplit(allWorkers.Length, out int desiredFood, out int desiredWood, out int desiredGold);
            int assignedGatherers = 0;

            if (RtsMatchSetup.WorkerAutoFindResources)
            {
                foreach (RtsUnit worker in allWorkers.Where(unit => unit.IsIdle))
                {
                    ResourceType needed = ChooseMostNeededResource(desiredFood, desiredWood, desiredGold);
                    ResourceNode target = FindBestResourceNode(worker, needed, resources, allWorkers);
                    // If no node of the needed type has room, the least crowded node of any type
                    // is used, nearest first. This ignores the per-node cap.
                    if (target == null) target = resources.OrderBy(node => CountWorkersOnNode(node, allWorkers))
                        .ThenBy(node => (node.transform.position - worker.transform.position).sqrMagnitude).FirstOrDefault();
                    if (target == null) continue;
                    worker.AssignGather(target, economy);
                    assignedGatherers++;
                    IncrementAutoCount(target.Type);
                }
            }

            RecountAutoWorkers(allWorkers);
            // When housing is short and no house is rising, Status shows the housing problem
            // instead of the assignment summary. The HOUSE NEEDED label is applied only if no more
            // specific label is already set.
            if (economy != null && economy.PopulationCapacity < 1000
                && Mathf.Max(0, economy.PopulationCapacity - economy.Population) <= 4)
            {
                bool houseAlreadyRising = FindObjectsByType<RtsBuilding>().Any(building =>
                    building.Team == RtsTeam.Player && building.IsAlive
                    && building.Type == RtsBuildingType.House && building.IsUnderConstruction);
                if (!houseAlreadyRising)
                {
                    if (!housingStatus.StartsWith("AUTO HOUSE") && !housingStatus.StartsWith("NO SAFE") && !housingStatus.StartsWith("HOUSE NEED")) housingStatus = "HOUSE NEEDED";
                    Status = "AUTO BUILD: " + housingStatus + " • F/W/G " + autoFoodWorkers + "/" + autoWoodWorkers + "/" + autoGoldWorkers;
                    return;
                }
            }

            Status = "AUTO BUILD: " + unfinished.Length + " unfinished • +" + assignedBuilders
                + " builders • +" + assignedGatherers + " gatherers • F/W/G " + autoFoodWorkers + "/" + autoWoodWorkers + "/" + autoGoldWorkers;
        }

        /// <summary>
        /// Splits the gatherers (workers without a RepairTarget) by weights. The base weights
        /// change in an emergency, and bonuses go to the scarcest resource and to any stock below
        /// its floor. Gold takes the remainder so the three shares add up to the gatherer count. If
        /// several resources tie for lowest, each gets the bonus.
        /// </summary>
        private void CalculateDesiredResourceSplit(int totalWorkers, out int desiredFood, out int desiredWood, out int desiredGold)
        {
            int activeGatherers = Mathf.Max(0, totalWorkers - FindObjectsByType<RtsUnit>().Count(unit =>
                unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && unit.IsAlive && unit.RepairTarget != null));
            float foodWeight = emergencyEconomyMode ? 0.48f : 0.42f;
            float woodWeight = emergencyEconomyMode ? 0.42f : 0.34f;
            float goldWeight = emergencyEconomyMode ? 0.10f : 0.24f;
            if (economy != null)
            {
                int lowest = Mathf.Min(economy.Food, Mathf.Min(economy.Wood, economy.Gold));
                if (economy.Food == lowest) foodWeight += 0.12f;
                if (economy.Wood == lowest) woodWeight += 0.12f;
                if (economy.Gold == lowest) goldWeight += 0.12f;
                if (economy.Food < 250) foodWeight += 0.08f;
                if (economy.Wood < 180) woodWeight += 0.08f;
                if (economy.Gold < 140) goldWeight += 0.08f;
            }
            // Normal weights with food 100, wood 300 and gold 200 give food 0.42+0.12+0.08=0.62,
            // wood 0.34 and gold 0.24, for a total of 1.20. With 12 gatherers that is food
            // round(6.2)=6, wood round(3.4)=3 and gold 12-9=3.
            float totalWeight = foodWeight + woodWeight + goldWeight;
            desiredFood = Mathf.RoundToInt(activeGatherers * foodWeight / totalWeight);
            desiredWood = Mathf.RoundToInt(activeGatherers * woodWeight / totalWeight);
            desiredGold = Mathf.Max(0, activeGatherers - desiredFood - desiredWood);
        }

        /// <summary>
        /// Compares shortfalls relative to each target. A target of zero scores -1, so any positive
        /// target wins over it, and ties go to food, then wood. Food 3 of 6 scores 0.5, wood 3 of 3
        /// scores 0, and gold 1 of 3 scores 0.67, so gold is chosen.
        /// </summary>
        private ResourceType ChooseMostNeededResource(int desiredFood, int desiredWood, int desiredGold)
        {
            float foodDeficit = desiredFood <= 0 ? -1f : (float)(desiredFood - autoFoodWorkers) / Mathf.Max(1, desiredFood);
            float woodDeficit = desiredWood <= 0 ? -1f : (float)(desiredWood - autoWoodWorkers) / Mathf.Max(1, desiredWood);
            float goldDeficit = desiredGold <= 0 ? -1f : (float)(desiredGold - autoGoldWorkers) / Mathf.Max(1, desiredGold);
            if (foodDeficit >= woodDeficit && foodDeficit >= goldDeficit) return ResourceType.Food;
            if (woodDeficit >= goldDeficit) return ResourceType.Wood;
            return ResourceType.Gold;
        }

        /// <summary>
        /// Returns null when every node of the type is at the cap. Otherwise it returns the least
        /// crowded node, nearest first.
        /// </summary>
        private ResourceNode FindBestResourceNode(RtsUnit worker, ResourceType type, ResourceNode[] resources, RtsUnit[] workers)
        {
            return resources.Where(node => node.Type == type && CountWorkersOnNode(node, workers) < MaxWorkersPerResourceNode)
                .OrderBy(node => CountWorkersOnNode(node, workers))
                .ThenBy(node => (node.transform.position - worker.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>
        /// Counts every living worker targeting the node, including those not gathering at that
        /// moment. RecountAutoWorkers, by contrast, requires IsGathering.
        /// </summary>
        private static int CountWorkersOnNode(ResourceNode node, RtsUnit[] workers)
        {
            return workers.Count(worker => worker != null && worker.IsAlive && worker.GatherTarget == node);
        }

        /// <summary>
        /// Only workers actively gathering are counted, so walking or idle workers with a stale
        /// target are left out.
        /// </summary>
        private void RecountAutoWorkers(RtsUnit[] workers)
        {
            autoFoodWorkers = workers.Count(worker => worker != null && worker.IsGathering && worker.GatherTarget != null && worker.GatherTarget.Type == ResourceType.Food);
            autoWoodWorkers = workers.Count(worker => worker != null && worker.IsGathering && worker.GatherTarget != null && worker.GatherTarget.Type == ResourceType.Wood);
            autoGoldWorkers = workers.Count(worker => worker != null && worker.IsGathering && worker.GatherTarget != null && worker.GatherTarget.Type == ResourceType.Gold);
        }

        private void IncrementAutoCount(ResourceType type)
        {
            if (type == ResourceType.Food) autoFoodWorkers++;
            else if (type == ResourceType.Wood) autoWoodWorkers++;
            else if (type == ResourceType.Gold) autoGoldWorkers++;
        }

        /// <summary>
        /// Runs the full auto-build pass, including construction and repair, not only idle-worker
        /// gathering.
        /// </summary>
        private void AutoAssignIdleWorkers() { RunAutoBuildPass(); }

        /// <summary>
        /// Unlike the army review, this selection also includes commanders.
        /// </summary>
        private void SelectAllMilitary()
        {
            RtsUnit[] military = FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Player && unit.IsAlive && unit.Role != RtsUnitRole.Worker).ToArray();
            selection.SelectOnly(military);
            Status = "Selected entire army: " + military.Length + " units";
        }

        /// <summary>
        /// A 0.8-tall cube raised 0.45 sits just above ground level. Its collider is kept, unlike
        /// the two helpers below.
        /// </summary>
        private static void CreateTreasure(Vector3 position)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Neutral Treasure"; go.transform.position = position + Vector3.up * 0.45f; go.transform.localScale = new(1.2f, 0.8f, 0.85f);
            go.GetComponent<Renderer>().material.color = new Color(0.9f, 0.6f, 0.08f);
            go.AddComponent<StrategicTreasure>();
        }

        /// <summary>
        /// A flat disc with its collider removed. It reads Instance.economy, so CreateMapObjectives
        /// must run after Initialize.
        /// </summary>
        private static void CreateCaptureSite(Vector3 position)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Sacred Site"; go.transform.position = position + Vector3.up * 0.12f; go.transform.localScale = new(3.2f, 0.12f, 3.2f);
            go.GetComponent<Renderer>().material.color = new Color(0.72f, 0.68f, 0.42f);
            Destroy(go.GetComponent<Collider>());
            go.AddComponent<StrategicCaptureSite>().Initialize(Instance.economy);
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall, so scale 1 raised by 1 puts its base on the
        /// ground. The collider is removed.
        /// </summary>
        private static void CreateDiscovery(Vector3 position)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Discovery Landmark"; go.transform.position = position + Vector3.up; go.transform.localScale = new(0.7f, 1f, 0.7f);
            go.GetComponent<Renderer>().material.color = new Color(0.2f, 0.8f, 0.75f);
            Destroy(go.GetComponent<Collider>());
            go.AddComponent<StrategicDiscovery>();
        }
    }
}
