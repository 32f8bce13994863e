/*
 * Runs an in-battle peaceful test mode. While the game flow reports a started peaceful test, it
 * removes enemy units and buildings and speeds up player development on timers. Update reads
 * Time.time once per frame and fires separate schedules: resource grants, forced age advances,
 * construction repair, worker spawning and idle-worker assignment. The first active frame runs
 * BeginTestSession, which grants a starting pack and sets every timer relative to that moment.
 * OnGUI draws a window with toggles and one-shot buttons that call the same public setters and
 * actions. Initialize must run before any of this, because Active, Update and OnGUI depend on the
 * references it stores.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Explicit in-battle test mode: suspend hostile pressure and allow rapid resource/age/economy validation.
    /// </summary>
    public sealed class PeacefulTestController : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize, so the most recently initialized controller is the one exposed here.
        /// </summary>
        public static PeacefulTestController Instance { get; private set; }
        /// <summary>
        /// Mode is on only while a flow controller is attached, the game has started and it is
        /// flagged as a peaceful test. Update and the action methods check this first.
        /// </summary>
        public bool Active => gameFlow != null && gameFlow.IsStarted && gameFlow.IsPeacefulTest;
        public bool AutoResources { get; private set; } = true;
        public bool AutoAge { get; private set; } = true;
        public bool AutoConstruction { get; private set; } = true;
        public bool AutoWorkers { get; private set; } = true;
        public bool AutoEconomy { get; private set; } = true;
        /// <summary>
        /// Multiplier applied to Time.timeScale by CycleTestSpeed. It cycles through 1, 2 and 4.
        /// </summary>
        public int TestSpeed { get; private set; } = 1;
        /// <summary>
        /// Running count of enemy objects destroyed by PurgeEnemies. It is reset when a new test
        /// session begins.
        /// </summary>
        public int RemovedEnemies { get; private set; }
        public string Status { get; private set; } = "PEACEFUL TEST inactive";

        private PlayerEconomy economy;
        private GameFlowController gameFlow;
        private AgeProgressionController ageProgression;
        /// <summary>
        /// Cleared on every inactive frame, so the next active frame starts a fresh session with
        /// new grants and timers.
        /// </summary>
        private bool initializedForSession;
        /// <summary>
        /// Times compared against Time.time. That clock is scaled by Time.timeScale, so at 4x test
        /// speed each interval passes four times faster in real seconds.
        /// </summary>
        private float nextResourceTick;
        private float nextAutoAgeTime;
        private float nextConstructionAssist;
        private float nextWorkerAssist;
        private float nextEconomyAssignment;
        private float nextMilestoneCheck;
        private GUIStyle titleStyle;
        private GUIStyle textStyle;

        /// <summary>
        /// Stores the collaborators and claims the static Instance. Nothing is null-checked here,
        /// and Active stays false until a flow controller is supplied.
        /// </summary>
        public void Initialize(PlayerEconomy playerEconomy, GameFlowController flow, AgeProgressionController ageController)
        {
            Instance = this;
            economy = playerEconomy;
            gameFlow = flow;
            ageProgression = ageController;
        }

        private void OnDestroy()
        {
            // Only clears the static reference if it still points at this object, so a newer
            // controller is not unregistered.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Leaving the mode resets the session flag. Re-entering it repeats BeginTestSession
            // and its starting grant.
            if (!Active)
            {
                initializedForSession = false;
                return;
            }

            if (!initializedForSession) BeginTestSession();
            if (AutoResources && Time.time >= nextResourceTick)
            {
                // Every 5 seconds of game time this grants 120 food, 100 wood and 80 gold, which
                // works out to 24 food per second.
                nextResourceTick = Time.time + 5f;
                economy.Add(ResourceType.Food, 120);
                economy.Add(ResourceType.Wood, 100);
                economy.Add(ResourceType.Gold, 80);
                Status = "AUTO ECONOMY • +120F +100W +80G";
            }

            // The age is capped at level 4. The next attempt moves 60 s out only on success; if
            // ForceAdvanceForTest returns false, the check repeats on the following frame.
            if (AutoAge && ageProgression != null && ageProgression.AgeLevel < 4 && Time.time >= nextAutoAgeTime)
            {
                if (ageProgression.ForceAdvanceForTest())
                {
                    nextAutoAgeTime = Time.time + 60f;
                    Status = "AUTO AGE • " + ageProgression.AgeName;
                }
            }

            if (AutoConstruction && Time.time >= nextConstructionAssist)
            {
                nextConstructionAssist = Time.time + 1f;
                AssistConstruction();
            }
            if (AutoWorkers && Time.time >= nextWorkerAssist)
            {
                nextWorkerAssist = Time.time + 8f;
                AssistWorkerPopulation();
            }
            if (AutoEconomy && Time.time >= nextEconomyAssignment)
            {
                nextEconomyAssignment = Time.time + 4f;
                // This timer is set here, but only the four-second assignment timer decides when
                // BalanceWorkerEconomy runs.
                nextMilestoneCheck = Time.time + 12f;
                BalanceWorkerEconomy();
            }
            // Keep the battlefield genuinely peaceful even if a stale/base enemy is invoked manually.
            if (Time.frameCount % 60 == 0) PurgeEnemies();
        }

        private void BeginTestSession()
        {
            // The flag is set first so this body runs once per active stretch. The enemy counter
            // restarts at zero for the new session.
            initializedForSession = true;
            RemovedEnemies = 0;
            PurgeEnemies();
            economy.Add(ResourceType.Food, 1500);
            economy.Add(ResourceType.Wood, 1500);
            economy.Add(ResourceType.Gold, 1000);
            // Adds 40 population capacity alongside the resource pack so auto-spawned workers are
            // not blocked by the population cap at once.
            economy.AddPopulationCapacity(40);
            nextResourceTick = Time.time + 5f;
            // The first automatic age advance waits 45 s. Later ones wait 60 s, as set in Update
            // and AdvanceAgeNow.
            nextAutoAgeTime = Time.time + 45f;
            nextConstructionAssist = Time.time + 1f;
            nextWorkerAssist = Time.time + 8f;
            nextEconomyAssignment = Time.time + 4f;
            Status = "PEACEFUL TEST ACTIVE • NO ENEMY • AUTO DEVELOPMENT ON";
            GameEventLog.Instance?.Add(Status);
        }

        public void PurgeEnemies()
        {
            // The matches are collected into an array before Destroy is called, so the scene query
            // is not enumerated while objects are being removed. Each match adds one to
            // RemovedEnemies.
            RtsUnit[] units = FindObjectsByType<RtsUnit>().Where(unit => unit != null && unit.Team == RtsTeam.Enemy).ToArray();
            foreach (RtsUnit unit in units) { RemovedEnemies++; Destroy(unit.gameObject); }
            RtsBuilding[] buildings = FindObjectsByType<RtsBuilding>().Where(building => building != null && building.Team == RtsTeam.Enemy).ToArray();
            foreach (RtsBuilding building in buildings) { RemovedEnemies++; Destroy(building.gameObject); }
        }

        public void SetAutoResources(bool enabled) { AutoResources = enabled; Status = "AUTO RESOURCES " + (enabled ? "ON" : "OFF"); }
        public void SetAutoAge(bool enabled)
        {
            AutoAge = enabled;
            Status = "AUTO AGE " + (enabled ? "ON" : "OFF");
            // Turning auto age on pulls the next advance to at most 10 s away, but never pushes
            // back an advance that is already sooner.
            if (enabled) nextAutoAgeTime = Mathf.Min(nextAutoAgeTime, Time.time + 10f);
        }

        public void GrantResourcePack()
        {
            // Ignored outside an active session. When allowed, it adds 1000 of each of food, wood
            // and gold.
            if (!Active) return;
            economy.Add(ResourceType.Food, 1000); economy.Add(ResourceType.Wood, 1000); economy.Add(ResourceType.Gold, 1000);
            Status = "TEST GRANT • +1000 all resources";
        }

        public void AdvanceAgeNow()
        {
            if (!Active || ageProgression == null) return;
            // A manual advance also resets the auto-age timer to 60 s, so the automatic check does
            // not advance again straight away.
            if (ageProgression.ForceAdvanceForTest())
            {
                nextAutoAgeTime = Time.time + 60f;
                Status = "TEST NEXT AGE • " + ageProgression.AgeName;
            }
        }

        /// <summary>
        /// Called once per second. It adds repair to every live player building still under
        /// construction and reports how many sites were touched.
        /// </summary>
        private void AssistConstruction()
        {
            int assisted = 0;
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
            {
                if (building == null || !building.IsAlive || building.Team != RtsTeam.Player || !building.IsUnderConstruction) continue;
                assisted++;
                // Each site gets 8% of its max health with a floor of 12. For example, MaxHealth
                // 500 gives 40 per tick, while MaxHealth 100 gives 8, which rises to 12.
                building.Repair(Mathf.Max(12f, building.MaxHealth * 0.08f));
            }
            if (assisted > 0) Status = "AUTO CONSTRUCTION • assisting " + assisted + " site(s)";
        }

        /// <summary>
        /// Spawns at most one worker per call, every 8 s, next to the first finished player town
        /// center found. It does nothing when population is full, no town center exists, or the
        /// target count is reached.
        /// </summary>
        private void AssistWorkerPopulation()
        {
            if (economy == null || economy.Population >= economy.PopulationCapacity) return;
            int workerCount = 0;
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>())
                if (unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker) workerCount++;
            Vector3 spawn = Vector3.zero; bool found = false;
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
                if (building != null && building.IsAlive && building.Team == RtsTeam.Player && !building.IsUnderConstruction && building.Type == RtsBuildingType.TownCenter)
                { spawn = building.transform.position + new Vector3(4f, 0f, 2f); found = true; break; }
            // The worker target grows with age: 8 + 4 × AgeLevel, so level 0 gives 8 and level 4
            // gives 24. It is 10 when there is no age controller.
            int desired = ageProgression == null ? 10 : 8 + ageProgression.AgeLevel * 4;
            if (!found || workerCount >= desired) return;
            // Reserves the unit with a 50-food cost before spawning. If the bootstrap is missing
            // or the spawn returns null, the reservation is released and the 50 food refunded, so
            // a failed spawn costs nothing.
            if (!economy.TryReserveUnit(50, 0, 0)) return;
            RtsBootstrap bootstrap = Object.FindAnyObjectByType<RtsBootstrap>();
            if (bootstrap == null || bootstrap.SpawnTrainedPlayerUnit(spawn, RtsUnitRole.Worker, null) == null)
            {
                economy.ReleaseUnit();
                economy.Refund(ResourceType.Food, 50);
                return;
            }
            // The displayed count adds one for the worker just spawned.
            Status = "AUTO WORKERS • " + (workerCount + 1) + "/" + desired;
            GameEventLog.Instance?.Add(Status);
        }

        /// <summary>
        /// Builds a status listing finished building types the player lacks for the current age.
        /// House and Barracks are always checked, Market and Blacksmith from level 2, and Stable
        /// and SiegeWorkshop from level 3.
        /// </summary>
        private void CheckDevelopmentMilestones()
        {
            if (ageProgression == null) return;
            RtsBuilding[] buildings = FindObjectsByType<RtsBuilding>()
                .Where(building => building != null && building.IsAlive && building.Team == RtsTeam.Player && !building.IsUnderConstruction).ToArray();
            string missing = "";
            if (!buildings.Any(building => building.Type == RtsBuildingType.House)) missing += " House";
            if (!buildings.Any(building => building.Type == RtsBuildingType.Barracks)) missing += " Barracks";
            if (ageProgression.AgeLevel >= 2 && !buildings.Any(building => building.Type == RtsBuildingType.Market)) missing += " Market";
            if (ageProgression.AgeLevel >= 2 && !buildings.Any(building => building.Type == RtsBuildingType.Blacksmith)) missing += " Blacksmith";
            if (ageProgression.AgeLevel >= 3 && !buildings.Any(building => building.Type == RtsBuildingType.Stable)) missing += " Stable";
            if (ageProgression.AgeLevel >= 3 && !buildings.Any(building => building.Type == RtsBuildingType.SiegeWorkshop)) missing += " SiegeWorkshop";
            // Status changes only when something is missing. When everything exists, the previous
            // message stays.
            if (!string.IsNullOrEmpty(missing)) Status = "DEV CHECK • missing:" + missing;
        }

        /// <summary>
        /// Gives jobs to idle player workers, meaning those with no gather, farm or repair target.
        /// Food goes to the nearest farm with a free slot; otherwise each worker goes to the
        /// nearest non-depleted resource node.
        /// </summary>
        private void BalanceWorkerEconomy()
        {
            RtsUnit[] workers = FindObjectsByType<RtsUnit>().Where(unit =>
                unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker
                && unit.GatherTarget == null && unit.FarmTarget == null && unit.RepairTarget == null).ToArray();
            if (workers.Length == 0) return;
            ResourceNode[] nodes = FindObjectsByType<ResourceNode>().Where(node => node != null && !node.IsDepleted).ToArray();
            // Farms are prefiltered for a free slot. The slot is checked again per worker below,
            // because earlier assignments in this loop can fill it.
            RtsBuilding[] farms = FindObjectsByType<RtsBuilding>().Where(building => building != null && building.IsAlive && building.Team == RtsTeam.Player
                && !building.IsUnderConstruction && building.Type == RtsBuildingType.Farm && building.HasFarmWorkerSlot).ToArray();

            int assigned = 0, food = 0, wood = 0, gold = 0;
            foreach (RtsUnit worker in workers)
            {
                if (worker == null) continue;
                // Slots cycle every 20 assignments: 0–7 food, 8–14 wood, 15–19 gold. That matches
                // the 40/35/25 mix shown in the window. The counter only advances on a successful
                // assignment, so a worker left idle does not use up a slot.
                int rhythm = assigned % 20;
                ResourceType desired = rhythm < 8 ? ResourceType.Food : rhythm < 15 ? ResourceType.Wood : ResourceType.Gold;
                if (desired == ResourceType.Food)
                {
                    RtsBuilding farm = farms.Where(item => item != null && item.HasFarmWorkerSlot).OrderBy(item => (item.transform.position - worker.transform.position).sqrMagnitude).FirstOrDefault();
                    if (farm != null && worker.AssignFarmWork(farm)) { food++; assigned++; continue; }
                }
                ResourceNode node = nodes.Where(item => item.Type == desired && !item.IsDepleted).OrderBy(item => (item.transform.position - worker.transform.position).sqrMagnitude).FirstOrDefault();
                // If no node of the wanted type remains, the worker falls back to the nearest node
                // of any type. The tallies below count the node's actual type, not the one that
                // was wanted.
                if (node == null) node = nodes.Where(item => !item.IsDepleted).OrderBy(item => (item.transform.position - worker.transform.position).sqrMagnitude).FirstOrDefault();
                if (node == null) continue;
                worker.AssignGather(node, economy);
                if (node.Type == ResourceType.Food) food++;
                else if (node.Type == ResourceType.Wood) wood++;
                else if (node.Type == ResourceType.Gold) gold++;
                assigned++;
            }
            if (assigned > 0) Status = "AUTO ECONOMY • assigned " + assigned + " • F" + food + " W" + wood + " G" + gold;
        }

        public void SetAutoEconomy(bool enabled)
        {
            AutoEconomy = enabled;
            Status = "AUTO ECONOMY " + (enabled ? "ON" : "OFF");
        }

        public void SetAutoConstruction(bool enabled)
        {
            AutoConstruction = enabled;
            Status = "AUTO CONSTRUCTION " + (enabled ? "ON" : "OFF");
        }

        public void SetAutoWorkers(bool enabled)
        {
            AutoWorkers = enabled;
            Status = "AUTO WORKERS " + (enabled ? "ON" : "OFF");
        }

        public void CycleTestSpeed()
        {
            // Cycles 1x → 2x → 4x → 1x and writes the global Time.timeScale. That scales all
            // game-time behaviour, including these test timers.
            TestSpeed = TestSpeed == 1 ? 2 : (TestSpeed == 2 ? 4 : 1);
            Time.timeScale = TestSpeed;
            Status = "TEST SPEED • " + TestSpeed + "x";
            GameEventLog.Instance?.Add(Status);
        }

        private void OnGUI()
        {
            // The window is hidden when the gameplay UI gate is off, when the mode is inactive,
            // when the game is paused, or when the window manager has it closed. The window is
            // visible by default.
            if (!RtsGameplayUiGate.Visible) return;
            if (!Active || gameFlow.IsPaused || !RtsUiWindowManager.IsVisible("peaceful_test", true)) return;

            EnsureStyles();
            // The window manager supplies the current rect for this window id. The given rect is
            // the default position and size.
            Rect rect = RtsUiWindowManager.GetRect("peaceful_test", new Rect(16f, 84f, 320f, 326f));
            GUI.color = new Color(0.025f, 0.080f, 0.055f, 0.94f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(rect, GUIContent.none);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 54f, 26f), "PEACEFUL TEST • NO ENEMY", titleStyle);
            if (GUI.Button(new Rect(rect.xMax - 38f, rect.y + 6f, 28f, 24f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng Peaceful Test", "X")))
                RtsUiWindowManager.SetVisible("peaceful_test", false);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 37f, rect.width - 24f, 38f),
                "Age " + (ageProgression != null ? ageProgression.AgeLevel + " • " + ageProgression.AgeName : "-") + "\n" + Status, textStyle);

            if (GUI.Button(new Rect(rect.x + 12f, rect.y + 82f, 132f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "AUTO RES " + (AutoResources ? "ON" : "OFF"), "Tự động cấp tài nguyên"))) SetAutoResources(!AutoResources);
            if (GUI.Button(new Rect(rect.x + 156f, rect.y + 82f, 132f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "AUTO AGE " + (AutoAge ? "ON" : "OFF"), "Tự động nâng đời"))) SetAutoAge(!AutoAge);
            if (GUI.Button(new Rect(rect.x + 12f, rect.y + 120f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "+1000 ALL", "Cấp gói tài nguyên test"))) GrantResourcePack();
            // NEXT AGE is greyed out at age level 4 or with no age controller. GUI.enabled is
            // restored immediately so later controls stay clickable.
            GUI.enabled = ageProgression != null && ageProgression.AgeLevel < 4;
            if (GUI.Button(new Rect(rect.x + 166f, rect.y + 120f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Upgrade, "NEXT AGE", "Nâng ngay lên đời kế tiếp"))) AdvanceAgeNow();
            GUI.enabled = true;
            if (GUI.Button(new Rect(rect.x + 12f, rect.y + 158f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Build, "AUTO BUILD " + (AutoConstruction ? "ON" : "OFF"), "Tự động xây dựng"))) SetAutoConstruction(!AutoConstruction);
            if (GUI.Button(new Rect(rect.x + 166f, rect.y + 158f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Population, "AUTO WORKERS " + (AutoWorkers ? "ON" : "OFF"), "Tự động điều phối nông dân"))) SetAutoWorkers(!AutoWorkers);
            if (GUI.Button(new Rect(rect.x + 12f, rect.y + 196f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Gold, "AUTO ECO " + (AutoEconomy ? "ON" : "OFF"), "Tự động kinh tế"))) SetAutoEconomy(!AutoEconomy);
            if (GUI.Button(new Rect(rect.x + 166f, rect.y + 196f, 142f, 30f), RtsUiIconRegistry.ContentWithText(UiIconId.Speed, "TEST SPEED " + TestSpeed + "x", "Đổi tốc độ test"))) CycleTestSpeed();

            // These counts are rebuilt from scene queries on every OnGUI call. Economy counts
            // workers that are gathering or farming, and Builders counts workers with a repair
            // target.
            int sites = FindObjectsByType<RtsBuilding>().Count(building => building != null && building.IsAlive && building.Team == RtsTeam.Player && building.IsUnderConstruction);
            int workerCount = FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker);
            int economyCount = FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && (unit.IsGathering || unit.IsFarming));
            int constructionCount = FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && unit.Role == RtsUnitRole.Worker && unit.RepairTarget != null);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 232f, rect.width - 24f, 82f),
                "Workers: " + workerCount + " • Economy: " + economyCount + " • Builders: " + constructionCount + "\n" +
                "Construction sites: " + sites + " • Removed enemies: " + RemovedEnemies + "\nAUTO ECO target mix: Food 40% • Wood 35% • Gold 25%", textStyle);
            RtsUiWindowManager.HandleWindow("peaceful_test", rect, 34f, 220f, 120f);
        }

        private void EnsureStyles()
        {
            // Styles are created lazily on first draw, because GUI.skin is only available inside
            // OnGUI. titleStyle being set stands for both styles being ready.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = new Color(0.45f, 1f, 0.62f);
            textStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperLeft, wordWrap = true };
            textStyle.normal.textColor = Color.white;
        }
    }
}
