/*
 * Posts a snapshot of the running match to the backend at a fixed real-time pace, then acts on the
 * commands the backend returns in its reply. HeartbeatLoop drives SendHeartbeat, which builds the
 * payload through CaptureTelemetry and its helpers (Faction, Hero, Battles, Sieges) and then hands
 * each returned command to Run. Run dispatches by command_type, and every outcome goes back
 * through Status and PostStatus; SaveStatus is shared by the save and shutdown paths. The counters
 * and timestamps kept between beats produce the per-beat deltas, and matchId lives only while a
 * match is started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RtsPrototype
{
    /// <summary>
    /// Link between the running game and its backend (the server that ThreeKingdomsLiveDataSync
    /// points at): every HeartbeatSeconds of real time it posts the telemetry of RtsServerTypes.cs,
    /// runs the control commands handed back in the reply and posts each command's status. The
    /// commands are the ones those types carry: "announcement" (payload_json holds an
    /// RtsServerAnnouncementPayload) shows its message, "save" saves the match, "shutdown" quits
    /// after countdown_seconds, saving first when save_before is set.
    /// </summary>
    public sealed class RtsServerRuntimeBridge : MonoBehaviour
    {
        public const string HeartbeatPath = "/api/runtime/heartbeat";
        public const string CommandStatusPath = "/api/runtime/command-status";
        /// <summary>
        /// Real time, so a paused match still reports. The "since last" counts of battleOps cover
        /// this span.
        /// </summary>
        const float HeartbeatSeconds = 5f;
        /// <summary>
        /// Seconds. A request still open after this is aborted and counts as failed, so a slow
        /// heartbeat marks the link as down.
        /// </summary>
        const int RequestTimeoutSeconds = 4;
        /// <summary>
        /// Units of both sides within one square of this size (metres) count as one battle; a
        /// damaged building with enemies within SiegeRadius counts as a siege.
        /// </summary>
        const float BattleCellSize = 40f, SiegeRadius = 25f, LowMorale = 0.5f;

        /// <summary>
        /// One per game process, so a rebuilt runtime keeps reporting as the same instance.
        /// </summary>
        public static readonly string InstanceId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Taken once, when the class is first used, and sent unchanged with every beat in
        /// round-trip ("o") form.
        /// </summary>
        static readonly string StartedUtc = DateTime.UtcNow.ToString("o");

        /// <summary>
        /// Random id for the current match. It is set on the first beat that sees a started match
        /// and cleared on any beat outside one, so each new match reports a fresh id.
        /// </summary>
        string matchId;
        /// <summary>
        /// Values seen at the previous beat. CaptureTelemetry subtracts them to get the since-last
        /// figures and then overwrites them. They start at zero, so the first beat covers
        /// everything since launch.
        /// </summary>
        int lastPlayerLost, lastEnemyKills, lastFrame;
        float lastTime;
        /// <summary>
        /// Holds only the outcome of the last heartbeat, so that each change between up and down is
        /// logged once.
        /// </summary>
        bool reachable = true;

        /// <summary>
        /// Read on every request, so a changed URL on the sync instance applies from the next post.
        /// Without a sync instance, the default of a new LiveDataSyncConfig is used.
        /// </summary>
        static string ServerUrl => ThreeKingdomsLiveDataSync.Instance != null ? ThreeKingdomsLiveDataSync.Instance.ServerUrl : new LiveDataSyncConfig().serverUrl;

        private void Start() { StartCoroutine(HeartbeatLoop()); }

        IEnumerator HeartbeatLoop()
        {
            while (true)
            {
                // Yielding the nested enumerator waits for the whole heartbeat, including the
                // reply and command dispatch. Beats therefore never overlap, and the real spacing
                // is HeartbeatSeconds plus the request time, up to RequestTimeoutSeconds. Commands
                // started as their own coroutines are not waited for.
                yield return SendHeartbeat();
                yield return new WaitForSecondsRealtime(HeartbeatSeconds);
            }
        }

        IEnumerator SendHeartbeat()
        {
            RtsServerHeartbeatResponse response = null;
            // Telemetry is captured before the request is created, so it describes the moment of
            // sending. The request is disposed at the end of the using block; commands run only
            // afterwards, from the parsed response.
            using (UnityWebRequest request = Post(HeartbeatPath, JsonUtility.ToJson(CaptureTelemetry())))
            {
                yield return request.SendWebRequest();
                // Logged only when the link goes down or comes back, not on every beat.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    if (reachable) Debug.LogWarning("[ServerBridge] heartbeat failed • " + request.url + " • " + request.error);
                    reachable = false;
                    yield break;
                }
                if (!reachable) Debug.Log("[ServerBridge] heartbeat ok • " + request.url);
                reachable = true;
                // JsonUtility throws ArgumentException on malformed JSON; response then stays
                // null, and no command runs.
                try { response = JsonUtility.FromJson<RtsServerHeartbeatResponse>(request.downloadHandler.text); }
                catch (ArgumentException ex) { Debug.LogWarning("[ServerBridge] unreadable heartbeat reply • " + ex.Message); }
            }
            // A reply with no commands array is ignored, and null entries are skipped without any
            // status report.
            if (response?.commands == null) yield break;
            foreach (RtsServerControlCommand command in response.commands)
                if (command != null) Run(command);
        }

        void Run(RtsServerControlCommand command)
        {
            Debug.Log("[ServerBridge] command " + command.command_type + " • " + command.command_uuid);
            switch (command.command_type)
            {
                case "announcement":
                    RtsServerAnnouncementPayload announcement = null;
                    // A malformed payload leaves announcement null, which is then reported as
                    // failed, the same as a missing message.
                    try { announcement = JsonUtility.FromJson<RtsServerAnnouncementPayload>(command.payload_json); }
                    catch (ArgumentException) { }
                    if (string.IsNullOrWhiteSpace(announcement?.message)) { Report(command, "failed", null, "payload_json has no message"); break; }
                    RtsTopNotification.Show(announcement.message, RtsNotificationType.Info, 8f);
                    Debug.Log("[ServerBridge] announcement • " + announcement.message);
                    Report(command, "completed", announcement.message, null);
                    break;
                case "save":
                    // SaveStatus runs at once when the argument is evaluated, so the save happens
                    // in this frame; only the posting of its result is deferred to the coroutine.
                    StartCoroutine(PostStatus(SaveStatus(command)));
                    break;
                case "shutdown":
                    // Runs as its own coroutine, so the countdown does not hold up the heartbeat
                    // loop.
                    StartCoroutine(Shutdown(command));
                    break;
                default:
                    Report(command, "failed", null, "unknown command_type " + command.command_type);
                    break;
            }
        }

        IEnumerator Shutdown(RtsServerControlCommand command)
        {
            // A zero or negative countdown skips the warning and the wait, going straight to the
            // final status.
            if (command.countdown_seconds > 0)
            {
                // "running" tells the backend the command was accepted but is not finished; the
                // final status follows after the wait. For example, countdown_seconds 30 shows a
                // banner and waits 30 real seconds, unaffected by pause.
                Report(command, "running", "shutdown in " + command.countdown_seconds + "s", null);
                RtsTopNotification.Show("MÁY CHỦ ĐÓNG SAU " + command.countdown_seconds + " GIÂY", RtsNotificationType.Warning, 8f);
                yield return new WaitForSecondsRealtime(command.countdown_seconds);
            }
            // Any non-zero save_before requests a save, and the save's own completed or failed
            // status becomes the shutdown's status.
            RtsServerCommandStatusPayload status = command.save_before != 0 ? SaveStatus(command) : Status(command, "completed", "shutdown", null);
            // A failed save keeps the game running, so nothing unsaved is lost.
            yield return PostStatus(status);
            if (status.status != "completed") yield break;
            Debug.Log("[ServerBridge] shutdown • " + command.command_uuid);
            // Application.Quit returns immediately and is ignored in the editor. The status post
            // was already awaited above, so it goes out before the process ends.
            Application.Quit();
        }

        /// <summary>
        /// Saves through GameSaveController, as the settings window's save button does.
        /// </summary>
        RtsServerCommandStatusPayload SaveStatus(RtsServerControlCommand command)
        {
            // Uses the first GameSaveController found. If none exists, a failed status is returned
            // without saving.
            GameSaveController save = FindAnyObjectByType<GameSaveController>();
            if (save == null) return Status(command, "failed", null, "no GameSaveController");
            // When Save() returns false, the controller's Status text becomes the failure reason.
            if (!save.Save()) return Status(command, "failed", null, save.Status);
            RtsServerCommandStatusPayload status = Status(command, "completed", save.Status, null);
            // LastSavePath is read only after a successful save; saveName is just its file-name
            // part.
            status.savePath = save.LastSavePath;
            status.saveName = Path.GetFileName(save.LastSavePath);
            return status;
        }

        void Report(RtsServerControlCommand command, string status, string message, string reason)
        {
            // Fire-and-forget: the caller continues at once, and a failed post is only logged.
            StartCoroutine(PostStatus(Status(command, status, message, reason)));
        }

        static RtsServerCommandStatusPayload Status(RtsServerControlCommand command, string status, string message, string reason)
        {
            return new RtsServerCommandStatusPayload { commandUuid = command.command_uuid, instanceId = InstanceId, status = status, message = message, reason = reason };
        }

        /// <summary>
        /// Failures are logged and not retried, so a lost status is never resent.
        /// </summary>
        IEnumerator PostStatus(RtsServerCommandStatusPayload status)
        {
            using (UnityWebRequest request = Post(CommandStatusPath, JsonUtility.ToJson(status)))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                    Debug.LogWarning("[ServerBridge] status report failed • " + status.commandUuid + " • " + request.error);
            }
        }

        static UnityWebRequest Post(string path, string json)
        {
            // The body is sent as raw JSON with that content type.
            UnityWebRequest request = UnityWebRequest.Post(ServerUrl + path, json, "application/json");
            request.timeout = RequestTimeoutSeconds;
            return request;
        }

        RtsServerHeartbeatPayload CaptureTelemetry()
        {
            // Units need unit data and must exist, and buildings must be alive. These arrays feed
            // every count in the payload.
            RtsUnit[] units = FindObjectsByType<RtsUnit>().Where(u => u != null && u.Data != null && u.Exists).ToArray();
            RtsBuilding[] buildings = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.IsAlive).ToArray();
            GameFlowController flow = GameFlowController.Instance;
            bool started = flow != null && flow.IsStarted;
            if (!started) matchId = null;
            else if (matchId == null) matchId = Guid.NewGuid().ToString("N");
            GameStatistics statistics = GameStatistics.Instance;
            int playerLost = statistics != null ? statistics.PlayerUnitsLost : 0, enemyKills = statistics != null ? statistics.EnemyKills : 0;
            // Real seconds since the previous beat. For example, 300 frames in 5 s gives an fps of
            // 60 and a frameMs of about 16.7. On the first beat both baselines are zero, so the
            // figure is the average since launch.
            float seconds = Time.unscaledTime - lastTime;
            float fps = seconds > 0f ? (Time.frameCount - lastFrame) / seconds : 0f;
            RtsServerBattleTelemetry[] battles = Battles(units);
            RtsServerSiegeTelemetry[] sieges = Sieges(units, buildings);
            // Status is checked in order: no flow controller gives "starting", not started gives
            // "menu", a finished match gives "finished", paused gives "paused", otherwise
            // "running". playersOnline is fixed at one, and only the player and enemy factions are
            // reported.
            var payload = new RtsServerHeartbeatPayload
            {
                instanceId = InstanceId,
                serverName = Environment.MachineName,
                status = flow == null ? "starting" : !started ? "menu" : RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished ? "finished" : flow.IsPaused ? "paused" : "running",
                matchId = matchId,
                mapName = RtsMatchSetup.MapPreset.ToString(),
                gameMode = RtsMatchSetup.GameMode.ToString(),
                playersOnline = 1,
                maxPlayers = RtsMatchSetup.ActiveFactionSlots,
                totalUnits = units.Length,
                totalBuildings = buildings.Length,
                worldTime = Time.time,
                startedUtc = StartedUtc,
                factions = new[] { Faction(RtsTeam.Player, units, buildings), Faction(RtsTeam.Enemy, units, buildings) },
                unitRoles = units.GroupBy(u => (u.Team, u.Role)).Select(g => new RtsServerUnitRoleTelemetry
                {
                    factionId = FactionId(g.Key.Team), roleId = (int)g.Key.Role, roleName = g.Key.Role.ToString(),
                    aliveCount = g.Count(), avgHealth = g.Average(u => u.Health)
                }).ToArray(),
                heroes = FindObjectsByType<RtsHero>().Where(h => h != null).Select(Hero).ToArray(),
                strategicSites = FindObjectsByType<StrategicSettlement>().Where(s => s != null).Select(s => new RtsServerStrategicSiteTelemetry
                {
                    siteName = s.SiteName, siteKind = s.Kind.ToString(), ownerTeam = s.Owner.HasValue ? (int)s.Owner.Value : -1,
                    capture01 = s.Capture01, foodTax = s.FoodTax, woodTax = s.WoodTax, goldTax = s.GoldTax
                }).ToArray(),
                metadata = new RtsServerRuntimeMetadata
                {
                    unityVersion = Application.unityVersion, platform = Application.platform.ToString(),
                    gameDataVersion = ThreeKingdomsGameData.ContentVersion,
                    enemyUnits = units.Count(u => u.Team == RtsTeam.Enemy), enemyBuildings = buildings.Count(b => b.Team == RtsTeam.Enemy)
                },
                battleOps = new RtsServerBattleOpsTelemetry
                {
                    fps = fps, frameMs = fps > 0f ? 1000f / fps : 0f,
                    playerLostSinceLast = playerLost - lastPlayerLost, enemyLostSinceLast = enemyKills - lastEnemyKills,
                    retreatingUnits = units.Count(u => u.IsEmergencyRetreating), lowMoraleUnits = units.Count(u => u.Morale01 < LowMorale),
                    activeBattles = battles.Length, activeSieges = sieges.Length,
                    heroDuel = HeroDuelController.Instance != null ? HeroDuelController.Instance.LastResult : ""
                },
                battles = battles,
                sieges = sieges
            };
            // Baselines are stored only after the payload is built, so this beat's deltas use the
            // previous beat's values.
            lastPlayerLost = playerLost; lastEnemyKills = enemyKills; lastFrame = Time.frameCount; lastTime = Time.unscaledTime;
            return payload;
        }

        /// <summary>
        /// The player's faction is the one chosen; every enemy unit belongs to the match's first AI
        /// slot. Only the player has an economy.
        /// </summary>
        static int FactionId(RtsTeam team)
        {
            // All enemy units map to slot 1, whatever AI slots the match has. The player uses the
            // live faction choice, falling back to slot 0.
            if (team == RtsTeam.Enemy) return (int)RtsMatchSetup.GetFactionSlot(1);
            return (int)(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsMatchSetup.GetFactionSlot(0));
        }

        static RtsServerFactionTelemetry Faction(RtsTeam team, RtsUnit[] units, RtsBuilding[] buildings)
        {
            // Only the player side looks up an economy, so enemy resources and population are
            // reported as zero.
            PlayerEconomy economy = team == RtsTeam.Player ? FindAnyObjectByType<PlayerEconomy>() : null;
            return new RtsServerFactionTelemetry
            {
                factionId = FactionId(team), factionName = ThreeKingdomsCatalog.GetFactionName((RtsFaction)FactionId(team)),
                players = team == RtsTeam.Player ? 1 : 0,
                units = units.Count(u => u.Team == team), buildings = buildings.Count(b => b.Team == team),
                food = economy != null ? economy.Food : 0, wood = economy != null ? economy.Wood : 0, gold = economy != null ? economy.Gold : 0,
                population = economy != null ? economy.Population : 0, populationCapacity = economy != null ? economy.PopulationCapacity : 0
            };
        }

        static RtsServerHeroTelemetry Hero(RtsHero hero)
        {
            // A hero without an RtsUnit or unit data reports zero health and "fallen". Its faction
            // then falls back to the player's.
            RtsUnit unit = hero.GetComponent<RtsUnit>();
            bool hasUnit = unit != null && unit.Data != null;
            return new RtsServerHeroTelemetry
            {
                heroCode = hero.HeroCode, heroName = hero.HeroName, factionId = FactionId(unit != null ? unit.Team : RtsTeam.Player),
                level = hero.Level, health = hasUnit ? unit.Health : 0f, maxHealth = hasUnit ? unit.MaxHealth : 0f,
                status = !hasUnit || !unit.Exists ? "fallen" : unit.IsGarrisoned ? "garrisoned" : "alive", corpsId = hero.CorpsId
            };
        }

        static RtsServerBattleTelemetry[] Battles(RtsUnit[] units)
        {
            var cells = new Dictionary<Vector2Int, RtsServerBattleTelemetry>();
            foreach (RtsUnit unit in units)
            {
                // Units that exist but are not alive are left out of battles.
                if (!unit.IsAlive) continue;
                Vector3 p = unit.transform.position;
                // For example, a unit at x 85, z -10 lands in cell (2, -1), since 85/40 floors to
                // 2 and -10/40 floors to -1; its battleId is "2:-1".
                var cell = new Vector2Int(Mathf.FloorToInt(p.x / BattleCellSize), Mathf.FloorToInt(p.z / BattleCellSize));
                if (!cells.TryGetValue(cell, out RtsServerBattleTelemetry battle)) cells[cell] = battle = new RtsServerBattleTelemetry { battleId = cell.x + ":" + cell.y };
                if (unit.Team == RtsTeam.Player) battle.playerUnits++; else battle.enemyUnits++;
                // Positions are summed here and divided once counting is done, which gives the
                // mean position of the units in the cell.
                battle.centerX += p.x; battle.centerZ += p.z;
            }
            var battles = new List<RtsServerBattleTelemetry>();
            foreach (RtsServerBattleTelemetry battle in cells.Values)
            {
                // A cell counts as a battle only when both sides are present in it.
                if (battle.playerUnits == 0 || battle.enemyUnits == 0) continue;
                int count = battle.playerUnits + battle.enemyUnits;
                battle.centerX /= count; battle.centerZ /= count;
                // For example, 8 player and 5 enemy units make 13, which is "medium"; 40 or more
                // is "high", and under 12 is "low".
                battle.intensity = count >= 40 ? "high" : count >= 12 ? "medium" : "low";
                battles.Add(battle);
            }
            return battles.ToArray();
        }

        static RtsServerSiegeTelemetry[] Sieges(RtsUnit[] units, RtsBuilding[] buildings)
        {
            var sieges = new List<RtsServerSiegeTelemetry>();
            foreach (RtsBuilding building in buildings)
            {
                // Only damaged buildings that are not under construction can be besieged.
                if (!building.IsDamaged || building.IsUnderConstruction) continue;
                Vector3 p = building.transform.position;
                // Comparing squared distance avoids a square root; with a radius of 25 the limit
                // is 625. The distance is full 3D, height included, and any team other than the
                // owner's counts as enemy.
                int enemies = units.Count(u => u.IsAlive && u.Team != building.Team && (u.transform.position - p).sqrMagnitude <= SiegeRadius * SiegeRadius);
                if (enemies == 0) continue;
                // Each building makes its own siege entry, named by its GameObject name.
                sieges.Add(new RtsServerSiegeTelemetry
                {
                    siteName = building.name, buildingType = building.Type.ToString(), ownerTeam = (int)building.Team,
                    health = building.Health, maxHealth = building.MaxHealth, nearbyEnemies = enemies
                });
            }
            return sieges.ToArray();
        }
    }
}
