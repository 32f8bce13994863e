/*
 * Runs the enemy side of a match from Unity's per-frame Update: it accrues a war budget, schedules
 * and sizes attack waves, and splits each spawned wave into siege, assault and flank squads that
 * rally before they attack. Each wave first advances a six-step strategic phase cycle, then
 * samples the player's army and defenses to pick a tactical plan, formation and production focus,
 * and the unit roles follow from these. Periodic reviews, on separate timers, launch or retarget
 * squads, pull guards back to the stronghold and retreat badly hurt units. A decaying threat map
 * of player positions steers flank rallies and target choice. Waves pay the player a gold bounty
 * once no enemy unit is left alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Coordinates enemy waves and defenses.
    /// </summary>
    public sealed class EnemyAiController : MonoBehaviour
    {
        /// <summary>
        /// World service that spawns enemy units and defenses; set only by Initialize, so Update
        /// and the spawn paths assume Initialize ran first.
        /// </summary>
        private RtsBootstrap bootstrap;
        /// <summary>
        /// Enemy base; most timed work stops once it is destroyed, and wave origins, guard posts
        /// and tower slots are placed relative to it.
        /// </summary>
        private RtsBuilding stronghold;
        private RtsMatchController match;
        private GameFlowController gameFlow;
        /// <summary>
        /// Absolute Time.time at which the next wave may launch; Update pushes it back by 5 seconds
        /// while too many squads are still fighting.
        /// </summary>
        private float nextWaveTime;
        /// <summary>
        /// Set by LaunchWave and cleared by CheckWaveCleared when no enemy unit remains, together
        /// with rewardedWave so each wave number pays its bounty once.
        /// </summary>
        private bool awaitingWaveClear;
        private int rewardedWave;
        /// <summary>
        /// Chosen by AnalyzePlayerState at each wave; it then drives formation, role mix, flank
        /// reserves and raid targeting.
        /// </summary>
        private string tacticalPlan = "SCOUTING";
        private string formationPlan = "GRID";
        /// <summary>
        /// Player counts from the latest AnalyzePlayerState call; UpdateStrategicPhase reads
        /// playerDefenses before the refresh, so it sees the previous wave's sample.
        /// </summary>
        private int playerWorkers;
        private int playerRanged;
        private int playerMounted;
        private int playerMilitary;
        private int playerDefenses;
        private float nextTacticalReview;
        private float nextDefenseCall;
        /// <summary>
        /// Number of units sent to retreat in the latest battlefield review; three or more forces
        /// the RECOVER phase at the next wave.
        /// </summary>
        private int retreatingUnits;
        private float nextIncomeTick;
        private float nextBaseInvestment;
        /// <summary>
        /// Enemy war budget, raised by income ticks up to 1000, and spent on waves and watch
        /// towers; it is kept at or above zero.
        /// </summary>
        private float warBudget = 220f;
        private string productionFocus = "BALANCED";
        /// <summary>
        /// Watch-tower slots already handled, from 0 to 4; it also indexes the next slot offset
        /// near the stronghold.
        /// </summary>
        private int defensiveInvestments;
        /// <summary>
        /// Squads from all waves; squads with no living unit are pruned when a wave forms squads
        /// and on each squad review.
        /// </summary>
        private readonly List<TacticalSquad> tacticalSquads = new List<TacticalSquad>();
        private int nextSquadId = 1;
        private float nextSquadReview;
        private string squadStatus = "IDLE";
        private float nextThreatScan;
        /// <summary>
        /// Clustered memory of player positions with decaying scores, rebuilt every threat scan and
        /// read by GetThreatAt.
        /// </summary>
        private readonly List<ThreatMemory> threatMemory = new List<ThreatMemory>();
        private string threatStatus = "UNKNOWN";
        /// <summary>
        /// Last rally point picked by ChooseSafestFlankRally.
        /// </summary>
        private Vector3 safestFlankPoint;
        private string strategicPhase = "SCOUT";
        /// <summary>
        /// Wave number for which the phase was last chosen, so UpdateStrategicPhase runs once per
        /// wave; -1 forces the next call to choose.
        /// </summary>
        private int lastPhaseWave = -1;
        private float strategicAggression = 0.7f;
        private string strategicObjective = "Map reconnaissance";
        private int strategicCycle;

        public int WaveNumber { get; private set; }
        public int AdaptiveBonus { get; private set; }
        public string TacticalPlan { get { return tacticalPlan; } }
        public string FormationPlan { get { return formationPlan; } }
        public int RetreatingUnits { get { return retreatingUnits; } }
        public int WarBudget { get { return Mathf.FloorToInt(warBudget); } }
        public string ProductionFocus { get { return productionFocus; } }
        public int DefensiveInvestments { get { return defensiveInvestments; } }
        public string SquadStatus { get { return squadStatus; } }
        /// <summary>
        /// Counts rallying and launched squads alike, as long as at least one unit is alive.
        /// </summary>
        public int ActiveSquads { get { return tacticalSquads.Count(squad => squad.units.Any(unit => unit != null && unit.IsAlive)); } }
        public string ThreatStatus { get { return threatStatus; } }
        public string StrategicPhase { get { return strategicPhase; } }
        public string StrategicObjective { get { return strategicObjective; } }
        public float StrategicAggression { get { return strategicAggression; } }
        public int DevelopmentAge { get { return GetDevelopmentAge(); } }
        public bool StrongholdAlive
        {
            get { return stronghold != null && stronghold.IsAlive; }
        }

        /// <summary>
        /// Whole seconds until the next wave, rounded up and never negative; reads 0 once the
        /// stronghold falls or the match ends.
        /// </summary>
        public int SecondsToNextWave
        {
            get
            {
                if (!StrongholdAlive || match == null || match.IsFinished)
                {
                    return 0;
                }

                return Mathf.Max(0, Mathf.CeilToInt(nextWaveTime - Time.time));
            }
        }

        /// <summary>
        /// Must run before the first Update. With no flow controller, the Normal timings apply:
        /// first wave after 32 seconds (Easy 70, Hard 26), first income tick after 3 seconds, first
        /// tower attempt after 38 seconds (Hard 30).
        /// </summary>
        public void Initialize(RtsBootstrap worldBootstrap, RtsBuilding enemyStronghold,
            RtsMatchController matchController, GameFlowController flowController)
        {
            bootstrap = worldBootstrap;
            stronghold = enemyStronghold;
            match = matchController;
            gameFlow = flowController;
            float firstWaveDelay = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 70f : gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? 26f : 32f;
            nextWaveTime = Time.time + firstWaveDelay;
            nextIncomeTick = Time.time + 3f;
            nextBaseInvestment = Time.time + (gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? 30f : 38f);
        }

        /// <summary>
        /// Rebuilds wave-derived state from a saved wave number. The budget is 160 plus 32 per
        /// wave, and one tower slot counts as used per four waves, to at most four: wave 10 gives a
        /// 480 budget and 2 slots. The next wave waits at least 8 seconds.
        /// </summary>
        public void RestoreWaveState(int waveNumber, int secondsUntilNextWave)
        {
            WaveNumber = Mathf.Max(0, waveNumber);
            nextWaveTime = Time.time + Mathf.Max(8, secondsUntilNextWave);
            warBudget = Mathf.Max(160f, 160f + WaveNumber * 32f);
            defensiveInvestments = Mathf.Clamp(WaveNumber / 4, 0, 4);
            // The phase is restored without logging and lastPhaseWave is reset, so the next wave
            // chooses its phase afresh.
            RestoreStrategicPhaseFromWave();
            nextIncomeTick = Time.time + 3f;
            nextBaseInvestment = Time.time + 18f;
        }

        /// <summary>
        /// Each gate below returns before any economy, review or wave work, and records why in
        /// squadStatus instead.
        /// </summary>
        private void Update()
        {
            if (!RtsMatchSetup.EnemyAiEnabled || !RtsMatchSetup.AiMilitaryEnabled)
            {
                squadStatus = "MATCH SETUP • ENEMY MILITARY AI DISABLED";
                return;
            }

            if (PeacefulTestController.Instance != null && PeacefulTestController.Instance.Active)
            {
                squadStatus = "PEACEFUL TEST • ENEMY AI DISABLED";
                return;
            }

            if (RtsMatchSetup.IsMultiMapMode)
            {
                var loader = RtsAdditiveBattlefieldLoaderV41.Instance;
                if (loader == null || !loader.HasAuthoredScene("capital_enemy"))
                {
                    squadStatus = "MULTIMAP COMPAT • LEGACY PHYSICAL WAVES PAUSED";
                    return;
                }
            }

            if (WorldRegionController.Instance != null && !WorldRegionController.Instance.IsHomeRegion)
            {
                squadStatus = "HOME FRONT AI PAUSED • PARTY EXPLORING " + WorldRegionController.Instance.CurrentRegionName;
                return;
            }

            // Income and tower investment run before the wave checks, so a wave launched this
            // frame can spend this tick's income.
            UpdateWarEconomy();
            CheckWaveCleared();

            // Three independent timers: battlefield review every 1.1 seconds, squad review every
            // 0.65 seconds, and threat scan every 2.2 seconds.
            if (StrongholdAlive && match != null && !match.IsFinished && Time.time >= nextTacticalReview)
            {
                nextTacticalReview = Time.time + 1.1f;
                ReviewBattlefield();
            }

            if (StrongholdAlive && match != null && !match.IsFinished && Time.time >= nextSquadReview)
            {
                nextSquadReview = Time.time + 0.65f;
                ReviewTacticalSquads();
            }

            if (StrongholdAlive && match != null && !match.IsFinished && Time.time >= nextThreatScan)
            {
                nextThreatScan = Time.time + 2.2f;
                UpdateThreatMemory();
            }

            if (!StrongholdAlive || match == null || match.IsFinished || Time.time < nextWaveTime)
            {
                return;
            }

            // Only launched squads count against the cap; rallying squads do not hold back a new
            // wave.
            int activeSquadCount = tacticalSquads.Count(squad => squad.launched && squad.units.Any(unit => unit != null && unit.IsAlive));
            int maximumConcurrentWaves = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 1 : gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? 3 : 2;

            if (activeSquadCount >= maximumConcurrentWaves)
            {
                nextWaveTime = Time.time + 5f;
                squadStatus = "HOLDING REINFORCEMENTS • " + activeSquadCount.ToString() + " ACTIVE SQUADS";
                return;
            }

            // LaunchWave increments WaveNumber and may change strategicPhase, so the interval
            // below uses the new wave's values.
            LaunchWave();
            float pressureAdjustment = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 25f : gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? -5f : 0f;
            float dynamicIntervalAdjustment = GetPressureIntervalAdjustment();
            // Seconds added to the interval by the new phase; PROBE and RAID fall to the last
            // branch and add 2.
            float phaseAdjustment = strategicPhase == "RECOVER" ? 8f : strategicPhase == "SCOUT" ? 5f : strategicPhase == "MAIN ASSAULT" ? -1f : strategicPhase == "BREACH" ? 0f : 2f;
            float minimumInterval = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 42f : 18f;
            // Example on Normal, wave 5 just launched (RAID phase) with no pressure change: 40 - 6
            // + 0 + 0 + 2 = 36 seconds, above the 18-second floor (42 on Easy).
            nextWaveTime = Time.time + Mathf.Max(minimumInterval,
                40f - WaveNumber * 1.2f + pressureAdjustment + dynamicIntervalAdjustment + phaseAdjustment);
        }

        /// <summary>
        /// Called only from Update after the stronghold is known alive, so stronghold is not null
        /// here.
        /// </summary>
        private void LaunchWave()
        {
            WaveNumber++;
            awaitingWaveClear = true;
            // Every 10th wave (15th on Easy) gets a commander, and every 5th (8th on Easy) an
            // elite; the commander is checked first, so wave 10 on Normal gets a commander only.
            int commanderWaveInterval = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 15 : 10;
            int eliteWaveInterval = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 8 : 5;

            if (GameEventLog.Instance != null)
            {
                GameEventLog.Instance.Add("Enemy wave " + WaveNumber +
                    " incoming" + (WaveNumber % commanderWaveInterval == 0 ? " - COMMANDER DETECTED" : WaveNumber % eliteWaveInterval == 0 ? " - ELITE DETECTED" : string.Empty));
            }

            int scalingAdjustment = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? -1 : gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? 1 : 0;
            // Order matters: the phase picks the tactical plan, the plan and player counts pick
            // the formation, and the phase and counts pick the production focus, which then sets
            // the cost and unit roles.
            UpdateStrategicPhase();
            AnalyzePlayerState();
            SelectFormationPlan();
            // Every living player building counts here, not just defenses.
            int playerArmySize = UnityEngine.Object.FindObjectsByType<RtsUnit>().Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive);
            int playerDefenseCount = UnityEngine.Object.FindObjectsByType<RtsBuilding>().Count(building =>
                building.Team == RtsTeam.Player && building.IsAlive);

            // The enemy wave grows when the player has many buildings
            // or a larger army.
            AdaptiveBonus = Mathf.Clamp(playerArmySize / 12 + playerDefenseCount / 8, 0, 2);
            // Adaptive bonus example: 25 units and 9 buildings give 2 + 1 = 3, clamped to 2.
            SelectProductionFocus();
            // One extra unit per 220 of budget, capped at 1 on Easy and 2 otherwise.
            int economicBonus = Mathf.Clamp(Mathf.FloorToInt(warBudget / 220f), 0, gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 1 : 2);
            int phaseBonus = strategicPhase == "MAIN ASSAULT" ? 2 : strategicPhase == "BREACH" ? 1 : strategicPhase == "PROBE" ? -1 : strategicPhase == "RECOVER" ? -2 : 0;
            float scalingPerWave = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 0.4f : 0.7f;
            // Example on Normal, wave 3 (MAIN ASSAULT), AdaptiveBonus 1, budget 450: 2 +
            // ceil(2.1)=3 + 0 + 1 + 2 + 2 = 10 units, inside the 2 to 12 range.
            int count = Mathf.Clamp(2 + Mathf.CeilToInt(WaveNumber * scalingPerWave) + scalingAdjustment + AdaptiveBonus + economicBonus + phaseBonus, 2, 12);
            float waveCost = EstimateWaveCost(count);
            // With a BALANCED focus, 10 units cost 10 × 52 × 0.34 = 176.8, leaving 273.2 of a 450
            // budget.
            warBudget = Mathf.Max(0f, warBudget - waveCost);
            // Every fourth wave spawns as a raid from a map edge, at x = 70, or x = -70 when the
            // wave is also a multiple of 8; other waves spawn 6 units behind the stronghold.
            Vector3 waveOrigin = WaveNumber % 4 == 0
                ? new Vector3(WaveNumber % 8 == 0 ? -70f : 70f, 0f, -25f)
                : stronghold.transform.position + Vector3.back * 6f;
            if (WaveNumber % 4 == 0)
            {
                GameEventLog.Instance?.Add("Flank raid detected from the map edge");
            }
            RtsFormationType formationType = formationPlan == "LINE" ? RtsFormationType.Line : formationPlan == "WEDGE" ? RtsFormationType.Wedge : RtsFormationType.Grid;
            // One position per unit, so positions.Count rather than count decides how many units
            // spawn.
            IReadOnlyList<Vector3> positions = FormationPlanner.CreateFormation(waveOrigin, count, 1.6f, Vector3.back, formationType);
            RtsBuilding playerWonder = UnityEngine.Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(building =>
                building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Wonder && building.IsAlive);
            var spawnedUnits = new List<RtsUnit>();

            for (int index = 0; index < positions.Count; index++)
            {
                RtsUnitRole role = SelectWaveRole(index, positions.Count);
                // Index 0 becomes the commander or elite; SelectWaveRole never makes index 0
                // siege, so that unit is never a siege unit.
                RtsUnit spawned = bootstrap.SpawnEnemyUnit(positions[index], role);
                if (WaveNumber % commanderWaveInterval == 0 && index == 0)
                {
                    spawned.ConfigureCommander();
                }
                else if (WaveNumber % eliteWaveInterval == 0 && index == 0)
                {
                    spawned.ConfigureElite();
                }
                spawnedUnits.Add(spawned);
            }
            // Any living player Wonder becomes the preferred target of every squad from this wave.
            CreateWaveSquads(spawnedUnits, waveOrigin, playerWonder);
        }

        /// <summary>
        /// Splits a spawned wave into up to three squads: siege with its escorts, a main assault,
        /// and a flank reserve.
        /// </summary>
        private void CreateWaveSquads(List<RtsUnit> spawnedUnits, Vector3 waveOrigin, RtsBuilding playerWonder)
        {
            // Drop squads that have no surviving units.
            tacticalSquads.RemoveAll(squad => !squad.units.Any(unit => unit != null && unit.IsAlive));
            if (spawnedUnits == null || spawnedUnits.Count == 0)
            {
                return;
            }

            ICombatTarget wonderTarget = playerWonder != null ? playerWonder : null;
            var siege = spawnedUnits.Where(unit => unit.Role == RtsUnitRole.Siege).ToList();
            // Only these two ranged roles are split off here; SelectWaveRole only hands out Siege,
            // Archer and Swordsman, so swordsmen make up the melee list.
            var ranged = spawnedUnits.Where(unit => unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher).ToList();
            var melee = spawnedUnits
                .Where(unit => unit.Role != RtsUnitRole.Siege &&
                               unit.Role != RtsUnitRole.Archer && unit.Role != RtsUnitRole.FemaleArcher)
                .ToList();
            // Reserves a quarter of the wave, from 1 to 4 units, on raid plans or every fourth
            // wave. Example: 10 units give 2.
            int reserveCount = tacticalPlan == "ECONOMY RAID" || WaveNumber % 4 == 0
                ? Mathf.Clamp(spawnedUnits.Count / 4, 1, 4) : 0;
            var flank = new List<RtsUnit>();
            // Taken from the tail of the melee list, and at least one melee unit always stays
            // behind for escorts or the assault.
            while (reserveCount > 0 && melee.Count > 1)
            {
                flank.Add(melee[melee.Count - 1]);
                melee.RemoveAt(melee.Count - 1);
                reserveCount--;
            }

            if (siege.Count > 0)
            {
                // Escorts come from the front of the melee list: 2 per siege unit, from 2 to 5,
                // and never more melee than remain. Example: one siege unit takes 2 swordsmen.
                int screenCount = Mathf.Min(melee.Count, Mathf.Clamp(siege.Count * 2, 2, 5));
                var escorts = new List<RtsUnit>(siege);
                for (int index = 0; index < screenCount; index++)
                {
                    escorts.Add(melee[0]);
                    melee.RemoveAt(0);
                }

                // Rally offsets keep the squads apart, and the delays stagger them: flank at 1.2,
                // assault at 1.8 and siege at 2.6 seconds.
                AddSquad("SIEGE", escorts, waveOrigin + new Vector3(-4f, 0f, -3f), 2.6f,
                    wonderTarget);
            }

            if (melee.Count > 0 || ranged.Count > 0)
            {
                var main = new List<RtsUnit>();
                main.AddRange(melee);
                main.AddRange(ranged);
                AddSquad("ASSAULT", main, waveOrigin + new Vector3(2f, 0f, -2f), 1.8f,
                    wonderTarget);
            }

            if (flank.Count > 0)
            {
                // The flank rally is picked from the current threat map, so it avoids places where
                // player forces were recently seen.
                Vector3 flankRally = ChooseSafestFlankRally(waveOrigin);
                AddSquad("FLANK", flank, flankRally, 1.2f,
                    wonderTarget);
            }

            squadStatus = "RALLYING " + ActiveSquads + " / " + strategicPhase;
            GameEventLog.Instance?.Add("Enemy squads forming: " + ActiveSquads + " [" + strategicPhase + "]");
        }

        /// <summary>
        /// Registers a squad of the living units given and marches them into a role formation at
        /// the rally point; ReviewTacticalSquads later decides when it launches.
        /// </summary>
        private void AddSquad(string role, List<RtsUnit> units, Vector3 rallyPoint, float delay,
            ICombatTarget preferredTarget)
        {
            if (units == null || units.Count == 0)
            {
                return;
            }

            var squad = new TacticalSquad
            {
                id = nextSquadId++,
                role = role,
                rallyPoint = rallyPoint,
                launchAt = Time.time + delay,
                target = preferredTarget
            };
            squad.units.AddRange(units.Where(unit => unit != null && unit.IsAlive));
            tacticalSquads.Add(squad);

            // Flank squads use a wedge, siege squads a line, and all others a grid, with a tighter
            // 1.45 spacing than the spawn formation.
            RtsFormationType roleFormation = role == "FLANK" ? RtsFormationType.Wedge : role == "SIEGE" ? RtsFormationType.Line : RtsFormationType.Grid;
            IReadOnlyList<Vector3> positions = FormationPlanner.CreateFormation(rallyPoint, squad.units.Count, 1.45f, Vector3.back, roleFormation);
            for (int unitIndex = 0; unitIndex < squad.units.Count; unitIndex++)
            {
                // Assumes CreateFormation returns at least one position per squad unit.
                squad.units[unitIndex].TacticalMoveTo(positions[unitIndex]);
            }
        }

        /// <summary>
        /// Launches rallied squads once they are gathered or overdue, retargets launched squads
        /// whose target died, and builds the RALLY/ATTACK status text.
        /// </summary>
        private void ReviewTacticalSquads()
        {
            tacticalSquads.RemoveAll(squad => !squad.units.Any(unit => unit != null && unit.IsAlive));
            if (tacticalSquads.Count == 0)
            {
                squadStatus = "IDLE";
                return;
            }

            int rallyingCount = 0;
            int attackingCount = 0;
            foreach (TacticalSquad squad in tacticalSquads)
            {
                // Dead units are removed from each squad's own list, so later counts and leader
                // picks only see living units.
                squad.units.RemoveAll(unit => unit == null || !unit.IsAlive);
                if (squad.units.Count == 0)
                {
                    continue;
                }

                if (!squad.launched)
                {
                    rallyingCount++;
                    // Cohesive means at least 60% of the units, rounded up and at least one, are
                    // within 4.5 units of the rally point (20.25 is 4.5 squared). Example: 5 units
                    // need 3 near it.
                    bool cohesive = squad.units.Count(unit =>
                        (unit.transform.position - squad.rallyPoint).sqrMagnitude <= 20.25f) >= Mathf.Max(1, Mathf.CeilToInt(squad.units.Count * 0.6f));
                    bool escortPresent = squad.role != "SIEGE" || HasLivingSiegeEscort(squad);
                    // A squad launches at launchAt if cohesive, or 4 seconds after it regardless.
                    // A siege squad also needs a nearby escort, but only until 6 seconds past
                    // launchAt.
                    if ((Time.time >= squad.launchAt && cohesive || Time.time >= squad.launchAt + 4f) && (escortPresent || Time.time >= squad.launchAt + 6f))
                    {
                        LaunchSquad(squad);
                        // A squad launched in this pass counts as attacking already.
                        attackingCount++;
                    }
                }
                else
                {
                    attackingCount++;
                    if (squad.target == null || !squad.target.IsAlive)
                    {
                        RetargetSquad(squad);
                    }
                }
            }

            squadStatus = rallyingCount > 0 ? "RALLY " + rallyingCount + " / ATTACK " + attackingCount : "ATTACK " + attackingCount;
        }

        /// <summary>
        /// True when the squad has no living siege unit, or when some living non-siege member is
        /// within 8 units (64 is 8 squared) of the first siege unit.
        /// </summary>
        private bool HasLivingSiegeEscort(TacticalSquad squad)
        {
            RtsUnit siege = squad.units.FirstOrDefault(unit => unit.Role == RtsUnitRole.Siege && unit.IsAlive);
            if (siege == null)
            {
                return true;
            }
            return squad.units.Any(unit => unit.IsAlive && unit.Role != RtsUnitRole.Siege &&
                (unit.transform.position - siege.transform.position).sqrMagnitude <= 64f);
        }

        /// <summary>
        /// The launched flag is set before the leader check, so an empty squad is still treated as
        /// launched and is not retried.
        /// </summary>
        private void LaunchSquad(TacticalSquad squad)
        {
            squad.launched = true;
            RtsUnit leader = squad.units.FirstOrDefault(unit => unit != null && unit.IsAlive);
            if (leader == null)
            {
                return;
            }

            // A living preferred target, such as the Wonder, is kept; otherwise one is chosen from
            // the leader's position.
            if (squad.target == null || !squad.target.IsAlive)
            {
                squad.target = SelectSquadTarget(squad, leader);
            }

            foreach (var unit in squad.units)
            {
                if (unit == null || !unit.IsAlive)
                {
                    continue;
                }

                // If the squad has no target, each unit falls back to its own role-based target,
                // and units with none get no order.
                var target = squad.target != null && squad.target.IsAlive
                    ? squad.target : SelectTargetFor(unit, unit.Role);
                if (target != null)
                {
                    unit.AssignAttack(target);
                }
            }
            GameEventLog.Instance?.Add("Enemy " + squad.role + " squad launched");
        }

        /// <summary>
        /// Gives every living member the same new target; when none is found, the squad keeps its
        /// dead target and is retried on the next review.
        /// </summary>
        private void RetargetSquad(TacticalSquad squad)
        {
            RtsUnit leader = squad.units.FirstOrDefault(unit => unit != null && unit.IsAlive);
            if (leader == null)
            {
                return;
            }
            squad.target = SelectSquadTarget(squad, leader);
            if (squad.target == null)
            {
                return;
            }
            foreach (var unit in squad.units)
            {
                if (unit != null && unit.IsAlive)
                {
                    unit.AssignAttack(squad.target);
                }
            }
        }

        /// <summary>
        /// Chooses a target by squad role: assault squads in MAIN ASSAULT go for the first living
        /// Town Center found, flank squads for the safest worker, and siege squads for defenses
        /// first; any other case falls back to SelectTargetFor for the leader.
        /// </summary>
        private ICombatTarget SelectSquadTarget(TacticalSquad squad, RtsUnit leader)
        {
            var buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>().Where(building =>
                building.Team == RtsTeam.Player && building.IsAlive).ToList();
            var units = UnityEngine.Object.FindObjectsByType<RtsUnit>().Where(unit =>
                unit.Team == RtsTeam.Player && unit.IsAlive).ToList();

            if (strategicPhase == "MAIN ASSAULT" && squad.role == "ASSAULT")
            {
                var hall = buildings.FirstOrDefault(building => building.Type == RtsBuildingType.TownCenter);
                if (hall != null) return hall;
            }

            if (squad.role == "FLANK")
            {
                // Threat outweighs distance: a worker 10 units away in a quiet area scores 2,
                // while one 3 units away under threat 1 scores 18.18, so the far worker is chosen.
                var economic = units.Where(unit => unit.Role == RtsUnitRole.Worker)
                    .OrderBy(unit => GetThreatAt(unit.transform.position) * 18f +
                             (unit.transform.position - leader.transform.position).sqrMagnitude * 0.02f)
                    .FirstOrDefault();
                if (economic != null) return economic;
            }

            if (squad.role == "SIEGE")
            {
                // Siege squads rank watch towers, then walls and gates, then Town Centers, then
                // anything else, and break ties by squared distance to the leader.
                var defenseBreaker = buildings.OrderBy(building => building.Type == RtsBuildingType.WatchTower ? 0 : building.Type == RtsBuildingType.Wall || building.Type == RtsBuildingType.Gate ? 1 : building.Type == RtsBuildingType.TownCenter ? 2 : 3)
                    .ThenBy(building => (building.transform.position - leader.transform.position).sqrMagnitude).FirstOrDefault();
                if (defenseBreaker != null) return defenseBreaker;
            }

            return SelectTargetFor(leader, leader.Role);
        }

        /// <summary>
        /// Decays every memory by 0.015 per second since it was last seen, stamps it as seen now,
        /// then adds the value of each living player building and unit to the nearest memory.
        /// </summary>
        private void UpdateThreatMemory()
        {
            float now = Time.time;
            foreach (var memory in threatMemory)
            {
                float age = now - memory.lastSeen;
                // With a 2.2-second scan interval, each scan removes about 0.033 from a score.
                if (age > 0f) memory.score = Mathf.Max(0f, memory.score - age * 0.015f);
                memory.lastSeen = now;
            }

            foreach (var building in UnityEngine.Object.FindObjectsByType<RtsBuilding>().Where(candidate => candidate.Team == RtsTeam.Player && candidate.IsAlive).ToArray())
            {
                float value = building.Type == RtsBuildingType.WatchTower ? 5f : building.Type == RtsBuildingType.Wall || building.Type == RtsBuildingType.Gate ? 2.8f : building.Type == RtsBuildingType.TownCenter ? 3.8f : 1.1f;
                RememberThreat(building.transform.position, value);
            }

            foreach (var unit in UnityEngine.Object.FindObjectsByType<RtsUnit>().Where(candidate => candidate.Team == RtsTeam.Player && candidate.IsAlive).ToArray())
            {
                // Siege counts most among units, all four ranged roles count 2, workers barely
                // count, and every other role counts 1.3.
                float value = unit.Role == RtsUnitRole.Siege ? 3.4f : unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger ? 2f : unit.Role == RtsUnitRole.Worker ? 0.35f : 1.3f;
                RememberThreat(unit.transform.position, value);
            }

            // Memories that fade to 0.08 or below are dropped; threatStatus stays UNKNOWN until
            // the first scan, and reads LOW when no memory remains.
            threatMemory.RemoveAll(memory => memory.score <= 0.08f);
            float maximum = threatMemory.Count > 0 ? threatMemory.Max(memory => memory.score) : 0f;
            threatStatus = maximum >= 8f ? "HIGH" : maximum >= 4f ? "MEDIUM" : "LOW";
        }

        /// <summary>
        /// Merges a sighting into the nearest memory within 10 units (100 is 10 squared) or starts
        /// a new one. A watch tower seen each scan gives 5, then about 8.58 (4.967 × 0.72 + 5), and
        /// rises toward the cap of 16.
        /// </summary>
        private void RememberThreat(Vector3 position, float value)
        {
            var nearby = threatMemory.Where(memory => (memory.position - position).sqrMagnitude <= 100f)
                .OrderBy(memory => (memory.position - position).sqrMagnitude).FirstOrDefault();
            if (nearby == null)
            {
                threatMemory.Add(new ThreatMemory { position = position, score = Mathf.Clamp(value, 0f, 16f), lastSeen = Time.time });
                return;
            }
            // Merged memories drift 35% toward each new sighting, so one memory can follow a
            // moving group or sit between several sources.
            nearby.position = Vector3.Lerp(nearby.position, position, 0.35f);
            nearby.score = Mathf.Clamp(nearby.score * 0.72f + value, 0f, 16f);
            nearby.lastSeen = Time.time;
        }

        /// <summary>
        /// Sums memory scores with a linear falloff to zero at 24 units (576 is 24 squared).
        /// Example: a score of 10 at 12 units adds 5.
        /// </summary>
        private float GetThreatAt(Vector3 position)
        {
            float total = 0f;
            foreach (var memory in threatMemory)
            {
                float distance = (memory.position - position).sqrMagnitude;
                if (distance > 576f) continue;
                float falloff = 1f - Mathf.Sqrt(distance) / 24f;
                total += memory.score * Mathf.Clamp01(falloff);
            }
            return total;
        }

        /// <summary>
        /// Tries six points, 10, 16 and 22 units to either side of the line toward the player and 3
        /// units forward, and picks the lowest of 1.4 times the threat at the point plus the threat
        /// 45% of the way toward the player.
        /// </summary>
        private Vector3 ChooseSafestFlankRally(Vector3 waveOrigin)
        {
            Vector3 playerCenter = GetPlayerCenter();
            Vector3 toPlayer = Vector3.ProjectOnPlane(playerCenter - waveOrigin, Vector3.up).normalized;
            // When the player center is straight above or below the origin, the normalized
            // direction is zero, so the code falls back to Vector3.back.
            if (toPlayer.sqrMagnitude < 0.01f) toPlayer = Vector3.back;
            Vector3 sideways = Vector3.Cross(Vector3.up, toPlayer).normalized;
            Vector3 bestPoint = waveOrigin + sideways * 10f;
            float bestScore = float.MaxValue;
            float[] forwardSteps = { 10f, 16f, 22f };
            for (int side = -1; side <= 1; side += 2)
            {
                foreach (float step in forwardSteps)
                {
                    Vector3 candidate = waveOrigin + sideways * side * step + toPlayer * 3f;
                    float threat = GetThreatAt(candidate);
                    float pathThreat = GetThreatAt(Vector3.Lerp(candidate, playerCenter, 0.45f));
                    float score = threat * 1.4f + pathThreat;
                    // Ties keep the earlier candidate; the first candidate always beats
                    // float.MaxValue, so the initial bestPoint is only a placeholder.
                    if (score < bestScore) { bestScore = score; bestPoint = candidate; }
                }
            }
            safestFlankPoint = bestPoint;
            return bestPoint;
        }

        /// <summary>
        /// Uses the first living player Town Center found, otherwise the mean position of living
        /// player units, and the world origin when the player has neither.
        /// </summary>
        private Vector3 GetPlayerCenter()
        {
            var hall = UnityEngine.Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(building => building.Team == RtsTeam.Player && building.IsAlive && building.Type == RtsBuildingType.TownCenter);
            if (hall != null) return hall.transform.position;
            var units = UnityEngine.Object.FindObjectsByType<RtsUnit>().Where(unit => unit.Team == RtsTeam.Player && unit.IsAlive).ToArray();
            if (units.Length == 0) return Vector3.zero;
            Vector3 total = Vector3.zero;
            foreach (var unit in units) total += unit.transform.position;
            return total / units.Length;
        }

        /// <summary>
        /// Handles the timed parts of the war economy: budget income every few seconds and a
        /// watch-tower attempt every 40 seconds.
        /// </summary>
        private void UpdateWarEconomy()
        {
            if (!StrongholdAlive || match == null || match.IsFinished)
            {
                return;
            }

            if (Time.time >= nextIncomeTick)
            {
                nextIncomeTick = Time.time + (gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 4.5f : 3f);
                float difficultyAdjustment = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Hard ? 5f : gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? -3f : 0f;
                // Income per tick on Easy is 6 + 0.6 per wave, every 4.5 seconds; otherwise 12 +
                // 1.2 per wave plus 5 on Hard, every 3 seconds. Example on Hard, wave 5: 23 per
                // tick.
                float income = gameFlow != null && gameFlow.Difficulty == RtsDifficulty.Easy ? 6f + WaveNumber * 0.6f : 12f + WaveNumber * 1.2f + difficultyAdjustment;
                warBudget = Mathf.Min(1000f, warBudget + Mathf.Max(6f, income));
            }

            if (Time.time >= nextBaseInvestment)
            {
                nextBaseInvestment = Time.time + 40f;
                TryInvestInDefense();
            }
        }

        /// <summary>
        /// Phase rules come first: BREACH forces SIEGE, RAID forces RAID, and SCOUT and PROBE force
        /// BALANCED. Only MAIN ASSAULT and RECOVER reach the counter rules below.
        /// </summary>
        private void SelectProductionFocus()
        {
            if (strategicPhase == "BREACH")
            {
                productionFocus = "SIEGE";
                return;
            }

            if (strategicPhase == "RAID")
            {
                productionFocus = "RAID";
                return;
            }

            if (strategicPhase == "SCOUT" || strategicPhase == "PROBE")
            {
                productionFocus = "BALANCED";
                return;
            }

            if (playerDefenses >= 3)
            {
                productionFocus = "SIEGE";
                return;
            }

            // Example: 10 military units with 5 ranged meets max(3, 5) = 5, so the wave is built
            // against ranged units.
            if (playerRanged >= Mathf.Max(3, playerMilitary / 2))
            {
                productionFocus = "ANTI-RANGED";
                return;
            }

            if (playerMounted >= Mathf.Max(3, playerMilitary / 3))
            {
                productionFocus = "RANGED";
                return;
            }

            if (playerWorkers >= 7 && WaveNumber % 3 == 0)
            {
                productionFocus = "RAID";
                return;
            }

            productionFocus = "BALANCED";
        }

        /// <summary>
        /// Charges a third of a nominal unit price per unit, and never more than the whole budget,
        /// so spending a wave cannot take the budget below zero.
        /// </summary>
        private float EstimateWaveCost(int count)
        {
            float unitCost = productionFocus == "SIEGE" ? 82f : productionFocus == "RANGED" ? 58f : 52f;
            return Mathf.Min(warBudget, count * unitCost * 0.34f);
        }

        /// <summary>
        /// Builds at most four watch towers at fixed offsets around the stronghold. The price is
        /// 155 while a player unit is within 35 units of the stronghold and 210 otherwise, and
        /// nothing happens if the budget is too low.
        /// </summary>
        private void TryInvestInDefense()
        {
            if (stronghold == null || bootstrap == null || defensiveInvestments >= 4)
            {
                return;
            }

            bool underPressure = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(unit => unit.Team == RtsTeam.Player && unit.IsAlive)
                .Any(unit => (unit.transform.position - stronghold.transform.position).sqrMagnitude < 35f * 35f);
            int cost = underPressure ? 155 : 210;
            if (warBudget < cost)
            {
                return;
            }

            int investmentIndex = defensiveInvestments;
            Vector3[] offsets =
            {
                new Vector3(-9f, 0f, -3f),
                new Vector3(9f, 0f, -3f),
                new Vector3(-7f, 0f, 8f),
                new Vector3(7f, 0f, 8f)
            };
            Vector3 buildPosition = stronghold.transform.position + offsets[Mathf.Clamp(investmentIndex, 0, offsets.Length - 1)];
            bool alreadyExists = UnityEngine.Object.FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Enemy && building.IsAlive &&
                (building.transform.position - buildPosition).sqrMagnitude < 4f * 4f);
            // An enemy building already within 4 units of the slot uses up the slot at no cost, so
            // the next attempt moves on to the next offset.
            if (alreadyExists)
            {
                defensiveInvestments++;
                return;
            }

            bootstrap.SpawnEnemyDefense(buildPosition, RtsBuildingType.WatchTower);
            warBudget -= cost;
            defensiveInvestments++;
            GameEventLog.Instance?.Add("Enemy invested " + cost + " war budget in a Watch Tower");
        }

        /// <summary>
        /// A LINE is chosen when the plan is ranged support or the player is ranged-heavy, even
        /// over a MELEE PUSH plan: 8 military with 4 ranged gives MELEE PUSH but 4 ≥ max(4, 4), so
        /// LINE.
        /// </summary>
        private void SelectFormationPlan()
        {
            if (!RtsMatchSetup.AiFormationEnabled)
            {
                formationPlan = "GRID";
                return;
            }
            if (tacticalPlan == "RANGED SUPPORT" || playerRanged >= Mathf.Max(4, playerMilitary / 2))
            {
                formationPlan = "LINE";
            }
            else if (tacticalPlan == "ECONOMY RAID" || tacticalPlan == "MELEE PUSH")
            {
                formationPlan = "WEDGE";
            }
            else
            {
                formationPlan = "GRID";
            }
        }

        /// <summary>
        /// Resets the retreat count, then, at most every 6 seconds while a player unit is within 18
        /// units of the stronghold, recalls nearby guards. Then it sends hurt units under pressure
        /// back to the stronghold.
        /// </summary>
        private void ReviewBattlefield()
        {
            var enemies = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(unit => unit.Team == RtsTeam.Enemy && unit.IsAlive).ToArray();
            retreatingUnits = 0;
            if (enemies.Length == 0 || stronghold == null)
            {
                return;
            }

            var players = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(unit => unit.Team == RtsTeam.Player && unit.IsAlive).ToArray();
            bool defenseNeeded = players.Any(unit => (unit.transform.position - stronghold.transform.position).sqrMagnitude <= 18f * 18f);
            if (defenseNeeded && Time.time >= nextDefenseCall)
            {
                nextDefenseCall = Time.time + 6f;
                GameEventLog.Instance?.Add("Enemy defense call: units regrouping near Stronghold");
                // Guards are enemy units not in a launched squad, nearest to the stronghold first:
                // 3 plus one per three waves, from 3 to 8. Those under 28% health are skipped.
                foreach (var guard in enemies.Where(unit => !IsUnitInLaunchedSquad(unit))
                    .OrderBy(unit => (unit.transform.position - stronghold.transform.position).sqrMagnitude)
                    .Take(Mathf.Clamp(3 + WaveNumber / 3, 3, 8)))
                {
                    if (guard.Health / guard.MaxHealth < 0.28f)
                    {
                        continue;
                    }
                    // Each guard holds a post 7 units from the stronghold on its current bearing,
                    // or behind the stronghold if it stands on it.
                    Vector3 offset = (guard.transform.position - stronghold.transform.position).normalized * 7f;
                    if (offset.sqrMagnitude < 0.01f)
                    {
                        offset = Vector3.back * 7f;
                    }
                    guard.TacticalMoveTo(stronghold.transform.position + offset);
                }
            }

            foreach (var enemy in enemies)
            {
                // A unit retreats only at 22% health or less and with a player unit within 9
                // units.
                float fraction = enemy.MaxHealth > 0f ? enemy.Health / enemy.MaxHealth : 1f;
                if (fraction > 0.22f)
                {
                    continue;
                }

                bool nearPlayerPressure = players.Any(player =>
                    (player.transform.position - enemy.transform.position).sqrMagnitude <= 9f * 9f);
                if (!nearPlayerPressure)
                {
                    continue;
                }

                retreatingUnits++;
                Vector3 awayFromPressure = enemy.transform.position - GetNearestPlayerPosition(enemy.transform.position, players);
                if (awayFromPressure.sqrMagnitude < 0.01f)
                {
                    // If the nearest player sits on the unit, the fallback direction points from
                    // the unit toward the stronghold, placing the safe point past the stronghold.
                    awayFromPressure = stronghold.transform.position - enemy.transform.position;
                }
                awayFromPressure = Vector3.ProjectOnPlane(awayFromPressure, Vector3.up).normalized;
                Vector3 safePoint = stronghold.transform.position + awayFromPressure * 5.5f;
                enemy.TacticalMoveTo(safePoint);
            }
        }

        /// <summary>
        /// Linear scan of every squad's unit list, run for each candidate guard.
        /// </summary>
        private bool IsUnitInLaunchedSquad(RtsUnit unit)
        {
            return tacticalSquads.Any(squad => squad.launched && squad.units.Contains(unit));
        }

        /// <summary>
        /// Returns from itself when the array is empty; the caller only uses it after finding a
        /// player within 9 units.
        /// </summary>
        private static Vector3 GetNearestPlayerPosition(Vector3 from, RtsUnit[] players)
        {
            Vector3 nearest = from;
            float bestDistance = float.MaxValue;
            foreach (var player in players)
            {
                float distance = (player.transform.position - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = player.transform.position;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Runs once per wave number. A budget under 115 or three or more recent retreats forces
        /// RECOVER and leaves strategicCycle unchanged. Otherwise wave 1 is SCOUT, 2 PROBE, 3 MAIN
        /// ASSAULT, 4 BREACH or MAIN ASSAULT, 5 RAID and 6 RECOVER, repeating from wave 7.
        /// </summary>
        private void UpdateStrategicPhase()
        {
            if (lastPhaseWave == WaveNumber)
            {
                return;
            }

            lastPhaseWave = WaveNumber;
            if (warBudget < 115f || retreatingUnits >= 3)
            {
                SetStrategicPhase("RECOVER", "Rebuild war budget and preserve surviving squads", 0.35f);
                return;
            }

            int cycleStep = Mathf.Max(0, (WaveNumber - 1) % 6);
            strategicCycle = Mathf.Max(0, (WaveNumber - 1) / 6);
            switch (cycleStep)
            {
                case 0: SetStrategicPhase("SCOUT", "Map reconnaissance and threat sampling", 0.55f); break;
                case 1: SetStrategicPhase("PROBE", "Test the weakest defensive approach", 0.7f); break;
                case 2: SetStrategicPhase("MAIN ASSAULT", "Commit coordinated combat squads", 1f); break;
                // playerDefenses still holds the previous wave's sample, since AnalyzePlayerState
                // runs after this in LaunchWave.
                case 3: SetStrategicPhase(playerDefenses >= 2 ? "BREACH" : "MAIN ASSAULT", playerDefenses >= 2 ? "Break towers, walls and gates" : "Exploit open defenses", 1.1f); break;
                case 4: SetStrategicPhase("RAID", "Strike workers and exposed economy", 0.9f); break;
                default: SetStrategicPhase("RECOVER", "Regroup survivors and rebuild war budget", 0.4f); break;
            }
        }

        /// <summary>
        /// Mirrors the cycle in UpdateStrategicPhase but always picks BREACH on step 3 and ignores
        /// the RECOVER budget and retreat override, because no player sample is available on
        /// restore.
        /// </summary>
        private void RestoreStrategicPhaseFromWave()
        {
            lastPhaseWave = -1;
            int cycleStep = Mathf.Max(0, (WaveNumber - 1) % 6);
            strategicCycle = Mathf.Max(0, (WaveNumber - 1) / 6);
            if (WaveNumber <= 0 || cycleStep == 0) SetStrategicPhase("SCOUT", "Map reconnaissance and threat sampling", 0.55f, false);
            else if (cycleStep == 1) SetStrategicPhase("PROBE", "Test the weakest defensive approach", 0.7f, false);
            else if (cycleStep == 2) SetStrategicPhase("MAIN ASSAULT", "Commit coordinated combat squads", 1f, false);
            else if (cycleStep == 3) SetStrategicPhase("BREACH", "Break towers, walls and gates", 1.1f, false);
            else if (cycleStep == 4) SetStrategicPhase("RAID", "Strike workers and exposed economy", 0.9f, false);
            else SetStrategicPhase("RECOVER", "Regroup survivors and rebuild war budget", 0.4f, false);
        }

        /// <summary>
        /// Always stores the values, but logs only when the phase or objective text changes and
        /// logging is asked for.
        /// </summary>
        private void SetStrategicPhase(string phase, string objective, float aggression, bool log = true)
        {
            bool changed = strategicPhase != phase || strategicObjective != objective;
            strategicPhase = phase;
            strategicObjective = objective;
            strategicAggression = aggression;
            if (log && changed)
            {
                GameEventLog.Instance?.Add("Enemy strategy: " + phase + " - " + objective);
            }
        }

        /// <summary>
        /// Samples living player units and defensive buildings, then sets the tactical plan. RAID,
        /// BREACH, SCOUT and PROBE map straight to plans; MAIN ASSAULT and RECOVER fall through to
        /// the counter rules. The plan is logged every wave.
        /// </summary>
        private void AnalyzePlayerState()
        {
            var playerUnits = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(unit => unit.Team == RtsTeam.Player && unit.IsAlive).ToArray();
            playerWorkers = playerUnits.Count(unit => unit.Role == RtsUnitRole.Worker);
            playerRanged = playerUnits.Count(unit =>
                unit.Role == RtsUnitRole.Archer || unit.Role == RtsUnitRole.FemaleArcher || unit.Role == RtsUnitRole.Crossbowman || unit.Role == RtsUnitRole.LongbowRanger);
            playerMounted = playerUnits.Count(unit =>
                unit.Role == RtsUnitRole.Cavalry || unit.Role == RtsUnitRole.Scout || unit.Role == RtsUnitRole.SteppeLancer);
            // Every non-worker counts as military, including healers and siege.
            playerMilitary = Mathf.Max(0, playerUnits.Length - playerWorkers);
            playerDefenses = UnityEngine.Object.FindObjectsByType<RtsBuilding>().Count(building =>
                building.Team == RtsTeam.Player && building.IsAlive &&
                (building.Type == RtsBuildingType.WatchTower || building.Type == RtsBuildingType.Wall ||
                 building.Type == RtsBuildingType.Gate));

            if (strategicPhase == "RAID") tacticalPlan = "ECONOMY RAID";
            else if (strategicPhase == "BREACH") tacticalPlan = "SIEGE PRESSURE";
            else if (strategicPhase == "SCOUT") tacticalPlan = "BALANCED ASSAULT";
            else if (strategicPhase == "PROBE") tacticalPlan = playerDefenses >= 2 ? "SIEGE PRESSURE" : "BALANCED ASSAULT";
            else if (playerDefenses >= 3) tacticalPlan = "SIEGE PRESSURE";
            else if (playerRanged >= Mathf.Max(3, playerMilitary / 2))
            {
                tacticalPlan = "MELEE PUSH";
            }
            else if (playerMilitary >= 7)
            {
                tacticalPlan = "RANGED SUPPORT";
            }
            else
            {
                tacticalPlan = "BALANCED ASSAULT";
            }

            GameEventLog.Instance?.Add("Enemy plan: " + tacticalPlan);
        }

        /// <summary>
        /// Makes the last k slots siege once development age is 3 or more and the wave leans toward
        /// siege, with k = 1 + defenses/3 from 1 to 3 and slot 0 excluded. Example: 8 units and 4
        /// defenses make indices 6 and 7 siege. The rest follow repeating index patterns.
        /// </summary>
        private RtsUnitRole SelectWaveRole(int index, int count)
        {
            if (DevelopmentAge >= 3 &&
                (productionFocus == "SIEGE" || tacticalPlan == "SIEGE PRESSURE" || WaveNumber % 3 == 0) &&
                index >= Mathf.Max(1, count - Mathf.Clamp(1 + playerDefenses / 3, 1, 3)))
            {
                return RtsUnitRole.Siege;
            }

            if (productionFocus == "ANTI-RANGED")
            {
                // Against ranged players the wave is mostly swordsmen, with an archer in every
                // fifth slot.
                return index % 5 == 4 ? RtsUnitRole.Archer : RtsUnitRole.Swordsman;
            }

            if (productionFocus == "RANGED")
                return index % 3 == 0 ? RtsUnitRole.Swordsman : RtsUnitRole.Archer;

            if (productionFocus == "RAID")
                return index % 3 == 0 ? RtsUnitRole.Archer : RtsUnitRole.Swordsman;

            if (tacticalPlan == "MELEE PUSH")
                return index % 4 == 3 ? RtsUnitRole.Archer : RtsUnitRole.Swordsman;

            if (tacticalPlan == "RANGED SUPPORT")
                return index % 2 == 0 ? RtsUnitRole.Archer : RtsUnitRole.Swordsman;

            return index % 3 == 2 ? RtsUnitRole.Archer : RtsUnitRole.Swordsman;
        }

        /// <summary>
        /// Maps the wave number to an age from 1 to 4, reached sooner on Hard and later on Easy;
        /// without a flow controller, one age is added per three waves.
        /// </summary>
        private int GetDevelopmentAge()
        {
            if (gameFlow == null) return Mathf.Clamp(1 + WaveNumber / 3, 1, 4);
            if (gameFlow.Difficulty == RtsDifficulty.Easy)
            {
                if (WaveNumber >= 13) return 4;
                if (WaveNumber >= 8) return 3;
                if (WaveNumber >= 4) return 2;
                return 1;
            }
            if (gameFlow.Difficulty == RtsDifficulty.Hard)
            {
                if (WaveNumber >= 7) return 4;
                if (WaveNumber >= 4) return 3;
                if (WaveNumber >= 2) return 2;
                return 1;
            }
            if (WaveNumber >= 10) return 4;
            if (WaveNumber >= 6) return 3;
            if (WaveNumber >= 3) return 2;
            return 1;
        }

        /// <summary>
        /// Picks a target for one unit from living player units and buildings. Raid plans take the
        /// nearest worker or economy building first; siege units rank walls, towers, gates and Town
        /// Centers; archers prefer workers, healers and light armor; others prefer ranged units and
        /// healers. Returns null when the player has nothing left.
        /// </summary>
        private ICombatTarget SelectTargetFor(RtsUnit attacker, RtsUnitRole role)
        {
            var playerUnits = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(candidate => candidate.Team == RtsTeam.Player && candidate.IsAlive)
                .ToArray();
            var playerBuildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                .Where(candidate => candidate.Team == RtsTeam.Player && candidate.IsAlive)
                .ToArray();

            if (tacticalPlan == "ECONOMY RAID")
            {
                RtsUnit nearestWorker = playerUnits
                    .Where(unit => unit.Role == RtsUnitRole.Worker)
                    .OrderBy(unit => (unit.transform.position - attacker.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (nearestWorker != null)
                {
                    return nearestWorker;
                }

                RtsBuilding resourceBuilding = playerBuildings
                    .Where(building => building.Type == RtsBuildingType.Granary ||
                        building.Type == RtsBuildingType.LumberCamp ||
                        building.Type == RtsBuildingType.MiningCamp ||
                        building.Type == RtsBuildingType.TownCenter)
                    .OrderBy(building => (building.transform.position - attacker.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (resourceBuilding != null)
                {
                    return resourceBuilding;
                }
            }

            if (role == RtsUnitRole.Siege)
            {
                // A siege unit never falls back to units: with no player building it gets null.
                return playerBuildings
                    .OrderBy(candidate => candidate.Type == RtsBuildingType.Wall ? 0 : candidate.Type == RtsBuildingType.WatchTower ? 1 : candidate.Type == RtsBuildingType.Gate ? 2 : candidate.Type == RtsBuildingType.TownCenter ? 3 : 4)
                    .ThenBy(candidate => (candidate.transform.position - attacker.transform.position).sqrMagnitude)
                    .FirstOrDefault();
            }

            if (role == RtsUnitRole.Archer || role == RtsUnitRole.FemaleArcher)
            {
                RtsUnit ranged = playerUnits
                    .OrderBy(candidate => candidate.Role == RtsUnitRole.Worker || candidate.Role == RtsUnitRole.Healer ? 0 : candidate.ArmorClass == RtsArmorClass.Light ? 1 : 2)
                    .ThenBy(candidate => (candidate.transform.position - attacker.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (ranged != null)
                {
                    return ranged;
                }
            }
            else
            {
                RtsUnit anyUnit = playerUnits
                    .OrderBy(candidate => candidate.Role == RtsUnitRole.Archer || candidate.Role == RtsUnitRole.FemaleArcher || candidate.Role == RtsUnitRole.Crossbowman || candidate.Role == RtsUnitRole.LongbowRanger || candidate.Role == RtsUnitRole.Healer ? 0 : 1)
                    .ThenBy(candidate => (candidate.transform.position - attacker.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (anyUnit != null)
                {
                    return anyUnit;
                }
            }

            // With no player unit left, the building chosen balances threat against distance, each
            // point of threat weighing as much as 400 squared units of distance.
            return playerBuildings
                .OrderBy(candidate => GetThreatAt(candidate.transform.position) * 12f +
                         (candidate.transform.position - attacker.transform.position).sqrMagnitude * 0.03f)
                .FirstOrDefault();
        }

        /// <summary>
        /// Seconds added to the next wave interval: 5 when the player's Town Center is under 45%
        /// health, 3 with three or fewer combat units, and -2.5 with ten or more.
        /// </summary>
        private float GetPressureIntervalAdjustment()
        {
            RtsBuilding center = UnityEngine.Object.FindObjectsByType<RtsBuilding>()
                .FirstOrDefault(building => building.Team == RtsTeam.Player &&
                    building.Type == RtsBuildingType.TownCenter && building.IsAlive);
            int combatUnits = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive && unit.Role != RtsUnitRole.Worker);

            if (center != null && center.Health / center.MaxHealth < 0.45f)
            {
                return 5f;
            }

            if (combatUnits <= 3)
            {
                return 3f;
            }

            if (combatUnits >= 10)
            {
                return -2.5f;
            }

            return 0f;
        }

        /// <summary>
        /// Pays the bounty once per wave number, when no enemy unit of any kind is alive, guards
        /// included. Example: clearing wave 6 gives 40 + 60 = 100 gold.
        /// </summary>
        private void CheckWaveCleared()
        {
            if (!awaitingWaveClear || rewardedWave == WaveNumber)
            {
                return;
            }

            bool anyEnemy = UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Any(unit => unit.Team == RtsTeam.Enemy && unit.IsAlive);
            if (anyEnemy)
            {
                return;
            }

            awaitingWaveClear = false;
            // If a later wave launched before this one cleared, the bounty uses the latest wave
            // number.
            rewardedWave = WaveNumber;
            int reward = 40 + WaveNumber * 10;
            PlayerEconomy economy = UnityEngine.Object.FindAnyObjectByType<PlayerEconomy>();
            if (economy != null)
            {
                economy.Refund(ResourceType.Gold, reward);
            }
            GameEventLog.Instance?.Add("Wave " + WaveNumber + " cleared: +" + reward + " Gold bounty");
        }

        /// <summary>
        /// Runtime state of one squad: rally point and launch time while rallying, then a shared
        /// target once launched.
        /// </summary>
        private sealed class TacticalSquad
        {
            public int id;
            public string role;
            public Vector3 rallyPoint;
            public float launchAt;
            public bool launched;
            public ICombatTarget target;
            public readonly List<RtsUnit> units = new List<RtsUnit>();
        }

        /// <summary>
        /// One cluster of player presence; its score stays within 0 to 16 and decays by time since
        /// lastSeen.
        /// </summary>
        private sealed class ThreatMemory
        {
            public Vector3 position;
            public float score;
            public float lastSeen;
        }
    }
}
