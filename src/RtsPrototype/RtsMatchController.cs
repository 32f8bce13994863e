/*
 * Tracks the state of an RTS match and decides when it ends. StartMatch clears the end flags,
 * resumes every unit and runs a first check. Update then recounts live units and buildings every
 * half second through CheckArmies, which either hands off to CheckTrueMultiMapEnd or applies the
 * standard end rules. Every ending, including the public Declare methods, goes through
 * FinishMatch, which acts once per match: it stops units, removes projectiles and notifies other
 * controllers. RestartCurrentMatch is accepted only after a finish, and ResetForMainMenu clears
 * counters and flags.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMatchController : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only while it still points at this
        /// object, so destroying an older copy leaves a newer one registered.
        /// </summary>
        public static RtsMatchController Instance { get; private set; }
        public int PlayerUnits { get; private set; }
        public int EnemyUnits { get; private set; }
        public int EnemyBuildings { get; private set; }
        public bool TownCenterAlive { get; private set; }
        public bool IsFinished { get; private set; }
        public bool PlayerVictory { get; private set; }
        /// <summary>
        /// FinishMatch rewrites this with a VICTORY or DEFEAT prefix. The peaceful, exploration and
        /// multi-map checks rewrite it while play continues.
        /// </summary>
        public string Result { get; private set; } = "Battle in progress";
        public string EndReason { get; private set; } = "";
        public bool IsRestarting { get; private set; }
        public float ElapsedSeconds { get; private set; }

        private float nextCheckTime;
        private bool started;
        /// <summary>
        /// These two latches stay false until a player town center and some enemy unit or building
        /// have each been counted once. Until both are set, the standard end rules are skipped.
        /// </summary>
        private bool hasSeenTownCenter;
        private bool hasSeenEnemyPresence;
        /// <summary>
        /// Latches once the player has had any unit, or in multi-map mode any garrison. The
        /// out-of-troops defeat applies only after this is set.
        /// </summary>
        private bool hasSeenPlayerArmyV164;
        private float matchStartTime;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Unlike StartMatch, this leaves matchStartTime and the units untouched. Clearing started
        /// stops Update from running checks.
        /// </summary>
        public void ResetForMainMenu()
        {
            started = false;
            IsFinished = false;
            IsRestarting = false;
            PlayerVictory = false;
            EndReason = string.Empty;
            Result = "Battle in progress";
            PlayerUnits = 0;
            EnemyUnits = 0;
            EnemyBuildings = 0;
            TownCenterAlive = false;
            ElapsedSeconds = 0f;
            nextCheckTime = 0f;
            hasSeenTownCenter = false;
            hasSeenEnemyPresence = false;
            hasSeenPlayerArmyV164 = false;
        }

        public void StartMatch()
        {
            IsFinished = false;
            IsRestarting = false;
            PlayerVictory = false;
            EndReason = "";
            Result = "Battle in progress";
            started = true;
            matchStartTime = Time.time;

            hasSeenTownCenter = false;
            hasSeenEnemyPresence = false;
            hasSeenPlayerArmyV164 = false;

            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>(FindObjectsInactive.Include))
            {
                if (unit != null)
                {
                    unit.ResumeAfterMatchStart();
                }
            }

            // Runs an immediate check so the counters and Result are filled in before the first
            // Update tick.
            CheckArmies();
        }

        private void Update()
        {
            // In practice mode no periodic check runs, so ElapsedSeconds and the counts stay at
            // their last values.
            if (RtsMatchSetup.IsPracticeMode)
            {
                return;
            }

            if (!started || IsFinished || Time.time < nextCheckTime)
            {
                return;
            }

            // Example: a start at 10 s and a tick at 12.3 s give ElapsedSeconds 2.3 and the next
            // check at 12.8. Between checks, ElapsedSeconds is not updated.
            ElapsedSeconds = Time.time - matchStartTime;
            nextCheckTime = Time.time + 0.5f;
            CheckArmies();
        }

        private void CheckArmies()
        {
            // Peaceful test mode reports zero enemies and runs no end rule. The seen-latches are
            // not touched in this branch.
            if (PeacefulTestController.Instance != null && PeacefulTestController.Instance.Active)
            {
                PlayerUnits = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player);
                EnemyUnits = 0;
                EnemyBuildings = 0;
                TownCenterAlive = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include).Any(building => building != null && building.IsAlive && building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter);
                Result = "Peaceful Test Mode • No Enemy";
                return;
            }

            // The counters are rebuilt from scratch on every pass. Dead or destroyed objects are
            // skipped, and units on any other team are not counted.
            PlayerUnits = 0;
            EnemyUnits = 0;
            EnemyBuildings = 0;
            TownCenterAlive = false;

            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>(FindObjectsInactive.Include))
            {
                if (unit == null || !unit.IsAlive)
                {
                    continue;
                }

                if (unit.Team == RtsTeam.Player)
                {
                    PlayerUnits++;
                }
                else if (unit.Team == RtsTeam.Enemy)
                {
                    EnemyUnits++;
                }
            }

            if (PlayerUnits > 0)
            {
                hasSeenPlayerArmyV164 = true;
            }

            // Enemy buildings of any type are counted. Only a live player TownCenter sets
            // TownCenterAlive.
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include))
            {
                if (building == null || !building.IsAlive)
                {
                    continue;
                }

                if (building.Team == RtsTeam.Enemy)
                {
                    EnemyBuildings++;
                }

                if (building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter)
                {
                    TownCenterAlive = true;
                }
            }

            if (RtsMatchSetup.IsMultiMapMode)
            {
                CheckTrueMultiMapEnd();
                return;
            }

            // While exploration suppresses the standard end, neither the end rules nor the latches
            // below run.
            if (WorldRegionController.Instance != null && WorldRegionController.Instance.SuppressStandardMatchEnd)
            {
                Result = "Exploring " + WorldRegionController.Instance.CurrentRegionName;
                return;
            }

            if (TownCenterAlive)
            {
                hasSeenTownCenter = true;
            }

            if (EnemyUnits > 0 || EnemyBuildings > 0)
            {
                hasSeenEnemyPresence = true;
            }

            // Example: if no enemy has ever been counted, losing every unit or the town center
            // still does not end the match.
            if (!hasSeenTownCenter || !hasSeenEnemyPresence)
            {
                return;
            }

            // Defeat is checked before victory, so a pass where both sides are wiped out counts as
            // a loss. Example: with PlayerUnits 0 and EnemyUnits 0 and EnemyBuildings 0 under
            // Conquest, the match ends in defeat.
            if (hasSeenPlayerArmyV164 && PlayerUnits == 0)
            {
                FinishMatch(false, "Đã hết quân");
                return;
            }

            // Conquest needs both enemy counts at zero. DestroyEnemyBase ignores any enemy units
            // that remain.
            if (RtsMatchSetup.VictoryMode == RtsVictoryMode.Conquest && EnemyUnits == 0 && EnemyBuildings == 0)
            {
                FinishMatch(true, "Enemy forces eliminated");
                return;
            }

            if (RtsMatchSetup.VictoryMode == RtsVictoryMode.DestroyEnemyBase && EnemyBuildings == 0)
            {
                FinishMatch(true, "Enemy base destroyed");
                return;
            }

            // Town center loss is checked last, so a victory found on the same pass takes
            // precedence.
            if (!TownCenterAlive)
            {
                FinishMatch(false, "Town Center destroyed");
            }
        }

        private void CheckTrueMultiMapEnd()
        {
            RtsMultiMapPassageController passageController = RtsMultiMapPassageController.Instance;
            if (passageController == null)
            {
                Result = "MultiMap • waiting for strategic graph";
                return;
            }

            // Capitals are found by fixed region ids. A capital counts as standing only when held
            // by its own side alone, so a missing region or shared ownership counts as fallen.
            RtsMultiMapPassageController.RegionState playerCapital = passageController.Regions.FirstOrDefault(r => r.Id == "capital_player");
            RtsMultiMapPassageController.RegionState enemyCapital = passageController.Regions.FirstOrDefault(r => r.Id == "capital_enemy");
            bool playerCapitalStanding = playerCapital != null && playerCapital.PlayerOwned && !playerCapital.EnemyOwned;
            bool enemyCapitalStanding = enemyCapital != null && enemyCapital.EnemyOwned && !enemyCapital.PlayerOwned;

            // Negative garrisons are clamped before summing; for example, 3, -1 and 2 give 5.
            int enemyGarrison = passageController.Regions.Sum(r => Mathf.Max(0, r.EnemyGarrison));
            int playerGarrison = passageController.Regions.Sum(r => Mathf.Max(0, r.PlayerGarrison));
            int playerTotalArmy = PlayerUnits + playerGarrison;
            if (playerTotalArmy > 0)
            {
                hasSeenPlayerArmyV164 = true;
            }

            if (enemyCapitalStanding)
            {
                // Result is set here only while the enemy capital stands. Otherwise it keeps its
                // previous text unless a later step rewrites it.
                Result = "MultiMap • " + passageController.ActiveRegionId + " • Enemy capital standing • enemy garrison " + enemyGarrison;
            }

            if (hasSeenPlayerArmyV164 && playerTotalArmy <= 0)
            {
                FinishMatch(false, "Đã hết toàn bộ quân");
                return;
            }

            if (!playerCapitalStanding)
            {
                FinishMatch(false, "Thành Chính phe ta đã thất thủ");
                return;
            }

            // In this mode the method never declares victory; it only reports the owned camp count
            // against 8. For example, 5 owned camps show "5/8" with the locked label, and 8 or
            // more show the enabled label.
            if (RtsMatchSetup.JingzhouVictoryEnabled)
            {
                RtsCentralFieldCampControllerV75 camps = RtsCentralFieldCampControllerV75.Instance;
                int ownedCamps = camps != null ? camps.OwnedCampCountV4 : 0;
                Result = "Kinh Châu • " + ownedCamps + "/8 • " + (ownedCamps >= 8 ? "FINAL HIT ENABLED" : "VICTORY LOCKED");
                hasSeenTownCenter = true;
                hasSeenEnemyPresence = true;
                return;
            }

            if (!enemyCapitalStanding)
            {
                FinishMatch(true, "Đã chiếm Thành Chính phe địch");
                return;
            }

            // Keeps the standard-mode latches set during a running multi-map match, though this
            // method does not read them itself.
            hasSeenTownCenter = true;
            hasSeenEnemyPresence = true;
        }

        /// <summary>
        /// DeclareVictory and DeclareDefeat are ignored in peaceful test mode. The user-exit
        /// variant below is not.
        /// </summary>
        public void DeclareVictory(string reason)
        {
            if (PeacefulTestController.Instance != null && PeacefulTestController.Instance.Active)
            {
                return;
            }

            FinishMatch(true, reason);
        }

        public void DeclareDefeat(string reason)
        {
            if (PeacefulTestController.Instance != null && PeacefulTestController.Instance.Active)
            {
                return;
            }

            FinishMatch(false, reason);
        }

        public void DeclareDefeatFromUserExitV165(string reason)
        {
            // A null or whitespace reason is replaced by the default text. The log reads
            // EndReason, which keeps the earlier reason if the match had already ended, because
            // FinishMatch returns early in that case.
            FinishMatch(false, string.IsNullOrWhiteSpace(reason) ? "Tự thoát trận" : reason);
            Debug.Log("[V165 EXIT] explicit user defeat committed • reason=" + EndReason);
        }

        public void RestartCurrentMatch()
        {
            // Accepted only once the match has finished and no restart is pending. IsRestarting
            // stays true after the handoff until StartMatch or ResetForMainMenu clears it.
            if (!IsFinished || IsRestarting)
            {
                return;
            }

            IsRestarting = true;
            Time.timeScale = 1f;

            if (RtsBootstrap.Instance == null)
            {
                // The flag is cleared again here so a later call can retry once the bootstrap
                // exists.
                IsRestarting = false;
                Debug.LogError("Cannot restart RTS match: RtsBootstrap is unavailable.");
                return;
            }

            GameEventLog.Instance?.Add("Restarting match from initial snapshot");
            RtsBootstrap.Instance.RestartMatch();
        }

        /// <summary>
        /// The first call wins: later calls, whatever their result or reason, change nothing.
        /// </summary>
        private void FinishMatch(bool victory, string reason)
        {
            if (IsFinished)
            {
                return;
            }

            ElapsedSeconds = Mathf.Max(0f, Time.time - matchStartTime);
            IsFinished = true;
            PlayerVictory = victory;
            // Example: FinishMatch(true, " ") gives EndReason "Victory" and Result "VICTORY -
            // Victory".
            EndReason = string.IsNullOrWhiteSpace(reason) ? (victory ? "Victory" : "Defeat") : reason;
            Result = (victory ? "VICTORY - " : "DEFEAT - ") + EndReason;

            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>(FindObjectsInactive.Include))
            {
                if (unit != null)
                {
                    unit.StopForMatchEnd();
                }
            }

            // Units are searched including inactive objects, but projectiles are searched without
            // that flag, so this loop reaches only active ones.
            foreach (RtsProjectile projectile in FindObjectsByType<RtsProjectile>())
            {
                if (projectile != null)
                {
                    Destroy(projectile.gameObject);
                }
            }

            StrategicMapController.Instance?.HandleMatchEnded();

            GameEventLog.Instance?.Add(Result);
        }
    }
}
