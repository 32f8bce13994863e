/*
 * Places units and buildings at spawn positions that lie on the NavMesh and are clear of
 * obstacles, and moves each faction capital from its legacy centre to its battlefield city centre.
 * Army, hero, trained-unit and enemy spawns each take a desired point, snap it to the NavMesh with
 * a search radius suited to the case, and pass the result to CreateUnit. The army path retries
 * points on golden-angle rings and uses IsUnitSpawnClearV12 to reject points occupied by
 * buildings, resource nodes, units or wall-named geometry. The capital migration shifts each
 * object at most once, using a set of moved objects that its shift helpers share. Its order is
 * fixed: typed objects first, then named roots, then gate opening, ground creation, purging of
 * duplicates and a final audit.
 */
using UnityEngine;
using UnityEngine.AI;
using System.Collections.Generic;
using System.Linq;

namespace RtsPrototype
{
    public sealed partial class RtsBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Spawns one unit per planned grid slot and reports how many were placed against count. A
        /// slot that gets no clear spot after 24 tries is logged as an error and left out of the
        /// total.
        /// </summary>
        private void SpawnArmy(RtsTeam team, Vector3 origin, int count, Color color)
        {
            // Grid spacing is 2.15 units. The loop walks the planned positions, while count is
            // only used in the log and notification text.
            IReadOnlyList<Vector3> positions = FormationPlanner.CreateGrid(origin, count, 2.15f, Vector3.forward);

            int spawnedCount = 0;
            for (int index = 0; index < positions.Count; index++)
            {
                // Player armies are all workers. Enemy slots alternate, so indices 0 and 3 of six
                // become Siege and 1, 2, 4 and 5 become Swordsman.
                RtsUnitRole role = team == RtsTeam.Player
                    ? RtsUnitRole.Worker
                    : (index % 3 == 0 ? RtsUnitRole.Siege : RtsUnitRole.Swordsman);

                RtsUnit spawned = null;
                for (int attempt = 0; attempt < 24 && spawned == null; attempt++)
                {
                    // The angle advances 137.508° per slot and 47° per retry, so neighbouring
                    // slots search in different directions.
                    float angle = (index * 137.508f + attempt * 47f) * Mathf.Deg2Rad;
                    // Ring radius grows in steps of six attempts through integer division. Attempt
                    // 0 uses 0, attempts 1–5 use 2, attempts 6–11 use 5.5, and attempts 18–23 use
                    // 12.5.
                    float ring = attempt == 0 ? 0f : 2f + (attempt / 6) * 3.5f;
                    Vector3 desired = positions[index] + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                    // Multiplying attempt by 31 gives each retry its own angular seed inside
                    // ResolveSafeUnitSpawn.
                    Vector3 safe = ResolveSafeUnitSpawn(desired, index + attempt * 31);
                    // The clearance check is repeated here because ResolveSafeUnitSpawn returns
                    // the raw desired point when none of its candidates pass.
                    if (!IsUnitSpawnClearV12(safe, 0.82f)) continue;
                    // The last argument is the registerPopulation flag, so only player army units
                    // count toward population.
                    spawned = CreateUnit(team, safe, color, role, team == RtsTeam.Player);
                }

                if (spawned != null)
                {
                    spawnedCount++;
                }
                else
                {
                    Debug.LogError($"[SpawnGuard V12] FAILED • team={team} role={role} index={index}/{count} • unit was NOT silently counted");
                }
            }

            Debug.Log($"[SpawnGuard V12] army spawn complete • team={team} requested={count} spawned={spawnedCount} • no silent-loss policy");
            if (spawnedCount < count)
            {
                // When any slot failed, a warning notification stays on screen for 6 seconds.
                RtsTopNotification.Show(
                    $"CẢNH BÁO KHỞI TẠO QUÂN • {spawnedCount}/{count} • hệ thống đã chặn spawn kẹt trong công trình",
                    RtsNotificationType.Warning,
                    6f);
            }
        }

        /// <summary>
        /// Searches up to 36 points around desired and returns the first NavMesh hit that passes
        /// the clearance test. If none passes, it returns desired unchanged.
        /// </summary>
        private static Vector3 ResolveSafeUnitSpawn(Vector3 desired, int sequence)
        {
            for (int attempt = 0; attempt < 36; attempt++)
            {
                float angle = (sequence * 137.508f + attempt * 61f) * Mathf.Deg2Rad;
                // Attempt 0 probes the exact point. Later attempts use rings of 1.5, 3.7, 5.9 and
                // so on, with the last six reaching 1.5 + 5 × 2.2 = 12.5.
                float ring = attempt == 0 ? 0f : 1.5f + (attempt / 6) * 2.2f;
                Vector3 candidate = desired + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                // The search radius is tighter (1.8) for the exact point and wider (3.5) for
                // offset candidates.
                if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, attempt == 0 ? 1.8f : 3.5f, NavMesh.AllAreas))
                {
                    if (IsUnitSpawnClearV12(hit.position, 0.82f)) return hit.position;
                }
            }
            return desired;
        }

        /// <summary>
        /// Returns false when any non-trigger collider near the point belongs to a building,
        /// resource node or unit, or has "Wall", "Building" or "House" anywhere in its name,
        /// ignoring case.
        /// </summary>
        private static bool IsUnitSpawnClearV12(Vector3 point, float radius)
        {
            // The sphere is raised 0.9 units so it sits at body height rather than in the ground.
            // Its radius never drops below 0.55, and it queries all layers.
            Collider[] blockers = Physics.OverlapSphere(point + Vector3.up * 0.9f, Mathf.Max(0.55f, radius), ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < blockers.Length; i++)
            {
                Collider collider = blockers[i];
                // Triggers are returned by the query but skipped here, so only solid colliders can
                // block a spawn.
                if (collider == null || collider.isTrigger) continue;
                if (collider.GetComponentInParent<RtsBuilding>() != null) return false;
                if (collider.GetComponentInParent<ResourceNode>() != null) return false;
                if (collider.GetComponentInParent<RtsUnit>() != null) return false;
                // The name test catches scenery that carries none of the three component types.
                string n = collider.gameObject.name ?? string.Empty;
                if (n.IndexOf("Wall", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Building", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("House", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Runs EnsureFieldControllable on every existing, non-garrisoned unit and counts those
        /// that report a recovery. A log entry is written only when at least one unit was
        /// recovered.
        /// </summary>
        private static void ValidateStartingUnits()
        {
            int recovered = 0;
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (unit == null || !unit.Exists || unit.IsGarrisoned) continue;
                if (unit.EnsureFieldControllable()) recovered++;
            }
            // The null-conditional call skips logging when no GameEventLog instance exists.
            if (recovered > 0) GameEventLog.Instance?.Add($"Đã phục hồi vị trí điều khiển cho {recovered} đơn vị khởi đầu.");
        }

        public RtsUnit SpawnHeroPlayerUnit(Vector3 desiredPosition, RtsUnitRole role)
        {
            // V5 CENTRAL-LOCK: hero remains persistent territory data if the
            // viewed region is CENTRAL. It cannot be instantiated or selected there.
            if (!RtsCentralHeroMaterializationGateV5.CanMaterializeAt(desiredPosition))
            {
                Debug.Log("[HeroGate V5] SpawnHeroPlayerUnit blocked on CENTRAL; hero data preserved.");
                return null;
            }
            Vector3 spawnPosition = desiredPosition;
            // Multi-map arenas use a 48-unit search so a hero placed far from the mesh still lands
            // on it. Single-map mode searches only 5 units.
            if (NavMesh.SamplePosition(desiredPosition, out NavMeshHit hit, RtsMatchSetup.IsMultiMapMode ? 48.0f : 5.0f, NavMesh.AllAreas))
            {
                spawnPosition = hit.position;
            }
            else if (RtsMatchSetup.IsMultiMapMode)
            {
                Debug.LogWarning($"[CapitalNav V62] hero spawn deferred • no NavMesh near {desiredPosition}");
                return null;
            }

            // Heroes register population, unlike trained and enemy units.
            RtsUnit hero = CreateUnit(RtsTeam.Player, spawnPosition, new Color(0.95f, 0.72f, 0.12f), role, registerPopulation: true);
            if (hero != null)
            {
                // -1 appears in the log when economy is null.
                Debug.Log($"[Population V43] HERO REGISTERED • role={role} • population={(economy != null ? economy.Population : -1)}/{(economy != null ? economy.PopulationCapacity : -1)}");
            }
            return hero;
        }

        /// <summary>
        /// Creates a trained player unit. In multi-map mode with a known source building, a point
        /// that is implausible for the viewed region is first replaced by a regional anchor.
        /// </summary>
        public RtsUnit SpawnTrainedPlayerUnit(Vector3 desiredPosition, RtsUnitRole role, RtsBuilding sourceBuilding = null)
        {
            Vector3 spawnPosition = desiredPosition;
            if (RtsMatchSetup.IsMultiMapMode && sourceBuilding != null && RtsMultiMapPassageController.Instance != null)
            {
                RtsMultiMapPassageController passage = RtsMultiMapPassageController.Instance;
                string viewedRegion = passage.ViewedRegionId;
                // Region ids are matched case-insensitively. An unknown viewed region skips the
                // repair entirely.
                RtsMultiMapPassageController.RegionState viewedState = passage.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, viewedRegion, System.StringComparison.OrdinalIgnoreCase));
                if (viewedState != null)
                {
                    // The default half-size is 512 when no grand-battle map instance exists.
                    float halfSize = RtsGrandBattleMultiMapV58.Instance != null ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(viewedState.Id) : 512.0f;
                    Vector3 deltaFromCenter = desiredPosition - viewedState.Center;
                    deltaFromCenter.y = 0.0f;
                    // A 64-unit margin is allowed past the arena edge. With half-size 512, a point
                    // is rejected once |dx| or |dz| exceeds 576.
                    bool outsideViewedArena = Mathf.Abs(deltaFromCenter.x) > halfSize + 64.0f || Mathf.Abs(deltaFromCenter.z) > halfSize + 64.0f;
                    // In CAPITALS, do not trust a worker position collected from CENTRAL.
                    bool capital = string.Equals(viewedState.Id, "capital_player", System.StringComparison.OrdinalIgnoreCase);
                    // This flags a region centred more than 1000 units from the world origin
                    // receiving a point within 700 units of it. For example, a region centred at
                    // (1500, 0, 0) receiving (200, 0, 100) is flagged.
                    bool centralOrigin = viewedState.Center.sqrMagnitude > (1000.0f * 1000.0f) && desiredPosition.sqrMagnitude < (700.0f * 700.0f);
                    if (outsideViewedArena || centralOrigin)
                    {
                        // Keep the spawn on the viewed navigation sheet. Using a
                        // CENTRAL coordinate here made the agent belong to another
                        // NavMesh and could not issue a valid move order.
                        Vector3 safeRegionalAnchor = capital ? ResolveHomeArmySpawnV66(RtsTeam.Player) : viewedState.Arrival;
                        spawnPosition = NavMesh.SamplePosition(safeRegionalAnchor, out NavMeshHit regionalHit, 48.0f, NavMesh.AllAreas)
                            ? regionalHit.position
                            : safeRegionalAnchor;
                        Debug.LogWarning($"[TrainingSpawn V39] stale production spawn rejected • building={sourceBuilding.name} • requested={desiredPosition} • region={viewedState.Id} • repaired={spawnPosition}");
                    }
                }
            }

            // Every path ends with an 8-unit snap. If that finds nothing, the unit is still
            // created at spawnPosition.
            if (NavMesh.SamplePosition(spawnPosition, out NavMeshHit hit, 8.0f, NavMesh.AllAreas))
            {
                spawnPosition = hit.position;
            }

            // Trained units pass false for registerPopulation.
            return CreateUnit(RtsTeam.Player, spawnPosition, new Color(0.12f, 0.46f, 0.92f), role, false);
        }

        public RtsUnit SpawnEnemyUnit(Vector3 desiredPosition, RtsUnitRole role)
        {
            // Peaceful test mode suppresses enemy spawns by returning null, so callers must handle
            // a null result.
            if (gameFlow != null && gameFlow.IsPeacefulTest)
            {
                return null;
            }

            Vector3 spawnPosition = desiredPosition;
            if (NavMesh.SamplePosition(desiredPosition, out NavMeshHit hit, 5.0f, NavMesh.AllAreas))
            {
                spawnPosition = hit.position;
            }

            return CreateUnit(RtsTeam.Enemy, spawnPosition, new Color(0.8f, 0.16f, 0.12f), role, false);
        }

        /// <summary>
        /// Builds an enemy defence as a plain cube with an RtsBuilding component and registers it
        /// with the world region controller when one exists.
        /// </summary>
        public RtsBuilding SpawnEnemyDefense(Vector3 desiredPosition, RtsBuildingType type)
        {
            if (gameFlow != null && gameFlow.IsPeacefulTest)
            {
                return null;
            }

            // Walls are thin and wide, watch towers are tall and narrow, and every other type gets
            // a 4 × 3 × 4 block.
            Vector3 scale = type switch
            {
                RtsBuildingType.Wall => new Vector3(4.0f, 2.0f, 0.7f),
                RtsBuildingType.WatchTower => new Vector3(2.0f, 4.0f, 2.0f),
                _ => new Vector3(4.0f, 3.0f, 4.0f)
            };

            GameObject root = GameObject.CreatePrimitive(PrimitiveType.Cube);
            root.name = $"Enemy {type}";
            // The height is set to half the cube's scale, so its base rests at y = 0 whatever
            // desiredPosition.y holds.
            root.transform.position = new Vector3(desiredPosition.x, scale.y * 0.5f, desiredPosition.z);
            root.transform.localScale = scale;
            // Reading Renderer.material gives this cube its own material instance, so the colour
            // change affects only this cube.
            root.GetComponent<Renderer>().material.color = new Color(0.42f, 0.08f, 0.06f);

            RtsBuilding building = root.AddComponent<RtsBuilding>();
            building.Initialize(type, RtsTeam.Enemy, null, this, false);
            WorldRegionController.Instance?.RegisterMapObject(root);
            return building;
        }

        /// <summary>
        /// Moves objects around the legacy capital centres onto the battlefield city centres for
        /// both factions. It returns early when the passage controller or either capital region is
        /// missing. Wall removal runs after the shifts, so gate segments are matched against the
        /// destination centre where they now stand.
        /// </summary>
        private void MigrateLegacyCapitalsToRealMultiMapV61()
        {
            RtsMultiMapPassageController passage = RtsMultiMapPassageController.Instance;
            if (passage == null) return;
            RtsMultiMapPassageController.RegionState player = passage.Regions.FirstOrDefault(r => r.Id == "capital_player");
            RtsMultiMapPassageController.RegionState enemy = passage.Regions.FirstOrDefault(r => r.Id == "capital_enemy");
            if (player == null || enemy == null) return;

            Vector3 legacyPlayerCenter = ThreeKingdomsMapController.PlayerCapitalCenter;
            Vector3 legacyEnemyCenter = ThreeKingdomsMapController.EnemyCapitalCenter;
            Vector3 playerBattlefieldDestination = RtsFactionBattlefieldLayout.ResolveCityCenter(player.Id, player.Center);
            Vector3 enemyBattlefieldDestination = RtsFactionBattlefieldLayout.ResolveCityCenter(enemy.Id, enemy.Center);
            // Each object keeps its position relative to its capital. For example, legacy (0, 0,
            // 50) moving to (1200, 0, 50) adds (1200, 0, 0) to everything in range.
            Vector3 playerOffset = playerBattlefieldDestination - legacyPlayerCenter;
            Vector3 enemyOffset = enemyBattlefieldDestination - legacyEnemyCenter;
            // This set is shared by every shift call below and guarantees that no object moves
            // twice.
            HashSet<int> moved = new HashSet<int>();
            int playerObjects = 0;
            int enemyObjects = 0;

            // Inactive objects are included so that hidden capital pieces move together with
            // visible ones.
            RtsBuilding[] buildings = Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include);
            foreach (RtsBuilding building in buildings)
            {
                if (building == null) continue;
                // Buildings move only with their own team's capital and within 110 units of it.
                // Enemy buildings carrying the Xiangyang castle marker stay where they are.
                if (building.Team == RtsTeam.Player && HorizontalSqr(building.transform.position - legacyPlayerCenter) <= 110.0f * 110.0f)
                    playerObjects += ShiftOnceV61(building.transform, playerOffset, moved);
                else if (building.Team == RtsTeam.Enemy && HorizontalSqr(building.transform.position - legacyEnemyCenter) <= 110.0f * 110.0f && building.GetComponent<RtsXiangyangCastleMarkerV1>() == null)
                    enemyObjects += ShiftOnceV61(building.transform, enemyOffset, moved);
            }

            ResourceNode[] nodes = Object.FindObjectsByType<ResourceNode>(FindObjectsInactive.Include);
            foreach (ResourceNode node in nodes)
            {
                if (node == null) continue;
                float dp = HorizontalSqr(node.transform.position - legacyPlayerCenter);
                float de = HorizontalSqr(node.transform.position - legacyEnemyCenter);
                // Nodes have no team, so each goes to the nearer legacy centre within 190 units. A
                // tie goes to the player.
                if (dp <= 190.0f * 190.0f && dp <= de) playerObjects += ShiftOnceV61(node.transform, playerOffset, moved);
                else if (de <= 190.0f * 190.0f) enemyObjects += ShiftOnceV61(node.transform, enemyOffset, moved);
            }

            SupplyConvoy[] convoys = Object.FindObjectsByType<SupplyConvoy>(FindObjectsInactive.Include);
            foreach (SupplyConvoy convoy in convoys)
            {
                if (convoy == null) continue;
                // Convoys use a 120-unit radius and follow their team's capital.
                if (convoy.Team == RtsTeam.Player && HorizontalSqr(convoy.transform.position - legacyPlayerCenter) <= 120.0f * 120.0f)
                    playerObjects += ShiftOnceV61(convoy.transform, playerOffset, moved);
                else if (convoy.Team == RtsTeam.Enemy && HorizontalSqr(convoy.transform.position - legacyEnemyCenter) <= 120.0f * 120.0f)
                    enemyObjects += ShiftOnceV61(convoy.transform, enemyOffset, moved);
            }

            // Named roots are shifted after the typed passes. Any building, node or convoy already
            // moved above is skipped by the shared set even when it is itself a root, and is kept
            // in place when it sits under a shifted root.
            ShiftNamedCapitalRootsV61("Player Capital", legacyPlayerCenter, playerOffset, moved, ref playerObjects);
            ShiftNamedCapitalRootsV61("Player Quan Dao", legacyPlayerCenter, playerOffset, moved, ref playerObjects);
            ShiftNamedCapitalRootsV61("Enemy Capital", legacyEnemyCenter, enemyOffset, moved, ref enemyObjects);
            ShiftNamedCapitalRootsV61("Enemy Quan Dao", legacyEnemyCenter, enemyOffset, moved, ref enemyObjects);

            // Each migrated capital district opens toward CENTRAL: the wall
            // segments on the side facing it are removed.
            EnsureCapitalGateTowardCentralV133("Player Capital District", playerBattlefieldDestination);
            EnsureCapitalGateTowardCentralV133("Enemy Capital District", enemyBattlefieldDestination);

            // Ground is created around each region centre, not around the resolved city centre.
            EnsureRuntimeCapitalGroundV61(player.Id, player.Center);
            EnsureRuntimeCapitalGroundV61(enemy.Id, enemy.Center);
            // Duplicate legacy visual roots are purged after the shifts and before the audit.
            PurgeLegacyCapitalVisualDuplicatesV62();
            // The audit counts player TownCenters and enemy Strongholds, including inactive ones,
            // for the log only.
            int playerCapitals = System.Linq.Enumerable.Count(
                Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include),
                b => b != null && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter);
            int enemyCapitals = System.Linq.Enumerable.Count(
                Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include),
                b => b != null && b.Team == RtsTeam.Enemy && b.Type == RtsBuildingType.Stronghold);
            Debug.Log($"[RealMultiMap V133] migrated fixed faction capitals • " +
                      $"playerObjects={playerObjects} • enemyObjects={enemyObjects} • " +
                      $"playerBattlefield={player.Center} • playerCity={playerBattlefieldDestination} • " +
                      $"enemyBattlefield={enemy.Center} • enemyCity={enemyBattlefieldDestination} • CENTRAL={Vector3.zero}");
            Debug.Log($"[CapitalAuthority V62] canonical audit • PlayerTownCenter={playerCapitals} • EnemyStronghold={enemyCapitals} • legacyCapitalVisualRoots=0 expected");
        }

        /// <summary>
        /// Removes the capital wall segments that face the world origin. The gate side is the wall
        /// on the dominant axis of the direction toward the origin. For a city at (1200, 0, 300)
        /// that direction is about (-0.97, 0, -0.24), which picks "West Wall". A city exactly at
        /// the origin normalizes to zero, which picks "East Wall".
        /// </summary>
        private static void EnsureCapitalGateTowardCentralV133(string districtToken, Vector3 cityCenter)
        {
            Vector3 toCentral = (-cityCenter).normalized;
            bool xAxis = Mathf.Abs(toCentral.x) >= Mathf.Abs(toCentral.z);
            string gate = xAxis ? (toCentral.x < 0.0f ? "West Wall" : "East Wall") : (toCentral.z < 0.0f ? "South Wall" : "North Wall");
            int removed = 0;
            RtsBuilding[] buildings = Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include);
            foreach (RtsBuilding building in buildings)
            {
                if (building == null || string.IsNullOrEmpty(building.name)) continue;
                if (building.name.IndexOf(districtToken, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A building must match both the district token and the gate side name.
                if (building.name.IndexOf(gate, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Only wall segments within the gate opening on the side facing
                // CENTRAL are removed.
                Vector3 p = building.transform.position;
                // Only segments within 16 units of the city centre along the wall's length are
                // removed. For a west or east gate that length runs along z.
                if ((xAxis ? Mathf.Abs(p.z - cityCenter.z) : Mathf.Abs(p.x - cityCenter.x)) > 16.0f) continue;
                // Colliders are disabled and the object deactivated first, because Destroy only
                // takes effect at the end of the frame. This opens the gap for physics right away.
                foreach (Collider collider in building.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null) collider.enabled = false;
                }
                building.gameObject.SetActive(false);
                Destroy(building.gameObject);
                removed++;
            }
            Debug.Log($"[FixedMap V133] CITY GATE SAFE • {districtToken} • city={cityCenter} • side={gate} • removedWallSegments={removed}");
        }

        /// <summary>
        /// Destroys root objects whose names start with either legacy capital-visual prefix. Only
        /// parentless transforms are checked, so whole hierarchies go at once.
        /// </summary>
        private static void PurgeLegacyCapitalVisualDuplicatesV62()
        {
            int removed = 0;
            Transform[] transforms = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include);
            foreach (Transform t in transforms)
            {
                if (t == null || t.parent != null || string.IsNullOrEmpty(t.name)) continue;
                bool legacy = t.name.StartsWith("Faction Capital ", System.StringComparison.OrdinalIgnoreCase) ||
                              t.name.StartsWith("Đại Thành Visual •", System.StringComparison.OrdinalIgnoreCase);
                if (!legacy) continue;
                removed++;
                Destroy(t.gameObject);
            }
            if (removed > 0) Debug.Log($"[CapitalAuthority V62] removed duplicate legacy capital visual roots={removed} • canonical Bootstrap/MultiMap capitals preserved");
        }

        /// <summary>
        /// Squared distance on the XZ plane, ignoring height, so radius tests compare against r²
        /// without a square root. For example, (3, 10, 4) gives 25.
        /// </summary>
        private static float HorizontalSqr(Vector3 v) => v.x * v.x + v.z * v.z;

        /// <summary>
        /// Adds offset to the transform's position once and returns 1, or returns 0 if the object
        /// is already in the moved set or the transform is null.
        /// </summary>
        private static int ShiftOnceV61(Transform t, Vector3 offset, HashSet<int> moved)
        {
            if (t == null) return 0;
            // Objects are keyed by the hash of their entity id. A repeated key makes Add return
            // false.
            int id = t.gameObject.GetEntityId().GetHashCode();
            if (!moved.Add(id)) return 0;
            t.position += offset;
            return 1;
        }

        /// <summary>
        /// Moves each parentless root whose name contains token and that lies within 150 units of
        /// the legacy centre. Descendants move with their root, except those already shifted by an
        /// earlier pass.
        /// </summary>
        private static void ShiftNamedCapitalRootsV61(string token, Vector3 legacyCenter, Vector3 offset, HashSet<int> moved, ref int count)
        {
            Transform[] transforms = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include);
            foreach (Transform t in transforms)
            {
                if (t == null || t.parent != null || string.IsNullOrEmpty(t.name)) continue;
                if (t.name.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (HorizontalSqr(t.position - legacyCenter) > 150.0f * 150.0f) continue;
                Transform[] children = t.GetComponentsInChildren<Transform>(true);
                // World positions are captured before the shift so descendants that were already
                // moved can be put back exactly.
                Vector3[] before = children.Select(c => c.position).ToArray();
                int shifted = ShiftOnceV61(t, offset, moved);
                for (int i = 0; shifted > 0 && i < children.Length; i++)
                {
                    // A descendant found in the moved set was shifted on its own earlier.
                    // Restoring its recorded position stops it from being moved a second time
                    // through its parent.
                    if (children[i] != t && moved.Contains(children[i].gameObject.GetEntityId().GetHashCode())) children[i].position = before[i];
                }
                count += shifted;
            }
        }

        /// <summary>
        /// Creates an invisible collision slab and a textured plane covering a region, unless
        /// ground with the same name already exists. Repeated calls do nothing.
        /// </summary>
        public static void EnsureRuntimeCapitalGroundV61(string regionId, Vector3 center)
        {
            string groundName = "REAL MULTIMAP GROUND • " + regionId;
            if (GameObject.Find(groundName) != null) return;
            GameObject original = GameObject.Find("V46.2 Capital Battlefield Expansion");
            // The expansion object counts as existing ground only if it sits within 5 units of
            // center horizontally (25 = 5²).
            if (original != null && HorizontalSqr(original.transform.position - center) < 25.0f) return;
            // A showcase/demo scene may already contain its own large capital ground.
            // Do not layer another expanded capital platform above it on the active subscene.

            float half = RtsGrandBattleMultiMapV58.Instance != null ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(regionId) : 512.0f;
            // With the 512 default, the ground is 1024 units on a side.
            float size = half * 2.0f;

            // Invisible physical platform with the same footprint as the visible ground.
            GameObject physical = GameObject.CreatePrimitive(PrimitiveType.Cube);
            physical.name = groundName;
            // The cube is 1 unit thick, so its top lies at center.y - 0.05, just under the visible
            // plane at +0.015.
            physical.transform.position = center + new Vector3(0.0f, -0.55f, 0.0f);
            physical.transform.localScale = new Vector3(size, 1.0f, size);
            Renderer physicalRenderer = physical.GetComponent<Renderer>();
            if (physicalRenderer != null) physicalRenderer.enabled = false;

            GameObject visible = GameObject.CreatePrimitive(PrimitiveType.Plane);
            visible.name = "REAL MULTIMAP VISUAL • " + regionId;
            visible.transform.position = center + new Vector3(0.0f, 0.015f, 0.0f);
            // A Unity plane primitive is 10 units wide, hence the division by 10.
            visible.transform.localScale = new Vector3(size / 10.0f, 1.0f, size / 10.0f);
            Collider planeCollider = visible.GetComponent<Collider>();
            // The plane's collider is removed so only the hidden cube handles physics.
            if (planeCollider != null) Destroy(planeCollider);
            Renderer renderer = visible.GetComponent<Renderer>();
            if (renderer != null)
            {
                Texture groundTexture = Resources.Load<Texture>("RTS/Ground/RtsGround");
                if (groundTexture == null) groundTexture = Resources.Load<Texture>("RtsGround");
                // Unlit keeps capital colours stable across every scene and avoids
                // night/fog/lighting from flattening the large original CENTRAL ground.
                Shader shader = Shader.Find("Unlit/Texture");
                if (shader == null) shader = Shader.Find("Standard");
                // If neither shader is found, the renderer's existing material is reused.
                Material material = shader != null ? new Material(shader) : renderer.material;
                if (groundTexture != null)
                {
                    groundTexture.wrapMode = TextureWrapMode.Repeat;
                    material.mainTexture = groundTexture;
                    // The texture repeats once per 96 units, and never fewer than 4 times. A
                    // 1024-unit ground tiles about 10.67 times.
                    material.mainTextureScale = new Vector2(Mathf.Max(4.0f, size / 96.0f), Mathf.Max(4.0f, size / 96.0f));
                }
                material.color = Color.white;
                renderer.material = material;
            }
        }


        /// <summary>
        /// Builds a walled square courtyard around an auxiliary capital slot, coloured from its
        /// faction profile, with a gate gap on the side facing the world origin. Region ids that do
        /// not start with "capital_slot_" are ignored.
        /// </summary>
        public static void EnsureAuxiliaryCityPerimeterV68(string regionId, Vector3 center)
        {
            if (string.IsNullOrEmpty(regionId) || !regionId.StartsWith("capital_slot_", System.StringComparison.OrdinalIgnoreCase)) return;
            center = RtsFactionBattlefieldLayout.ResolveCityCenter(regionId, center);
            string perimeterName = "V68 AUX CITY PERIMETER • " + regionId;
            // The name is checked after the centre is resolved, so a second call for the same
            // region does nothing.
            if (GameObject.Find(perimeterName) != null) return;
            int slot = 2;
            // TryParse writes 0 on failure, which replaces the default of 2. The clamp then maps
            // that to slot index 0. For example, "capital_slot_3" becomes index 2.
            int.TryParse(regionId.Substring("capital_slot_".Length), out slot);
            slot = Mathf.Clamp(slot - 1, 0, RtsMatchSetup.ActiveFactionSlots - 1);
            FactionDataProfileV63 profile = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(slot));
            // Walls are the faction's primary colour blended 55% toward brown, or plain brown
            // without a profile.
            Color wallColor = profile != null ? Color.Lerp(profile.primary, new Color(0.45f,0.34f,0.23f), 0.55f) : new Color(0.45f,0.34f,0.23f);
            GameObject root = new GameObject(perimeterName);
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = (profile != null ? profile.capital : "Aux City") + " • Courtyard";
            floor.transform.SetParent(root.transform, true);
            floor.transform.position = center + new Vector3(0.0f, 0.025f, 0.0f);
            floor.transform.localScale = new Vector3(143.0f, 0.05f, 143.0f);
            Renderer fr = floor.GetComponent<Renderer>(); if (fr != null) fr.material.color = new Color(0.36f,0.29f,0.21f);
            // The courtyard floor is visual only: its collider is removed.
            Collider fc = floor.GetComponent<Collider>(); if (fc != null) Destroy(fc);
            // Each segment is parented to the root while keeping its world position, and is
            // rotated only around the vertical axis.
            System.Action<Vector3, Vector3, float, string> segment = (pos, scale, yaw, name) => {
                GameObject seg = GameObject.CreatePrimitive(PrimitiveType.Cube); seg.name = name; seg.transform.SetParent(root.transform, true); seg.transform.position = pos; seg.transform.localScale = scale; seg.transform.rotation = Quaternion.Euler(0.0f,yaw,0.0f);
                Renderer r = seg.GetComponent<Renderer>(); if (r != null) r.material.color = wallColor;
            };
            // From -70 to 70 in steps of 4 gives 36 segments per wall at ±72. The 70.01 bound
            // keeps the last step despite float rounding.
            for (float x=-70.0f;x<=70.01f;x+=4.0f) { segment(center + new Vector3(x,1.5f,-72.0f), new Vector3(4.5f,3.0f,0.9f), 0.0f, perimeterName + " • South Wall"); segment(center + new Vector3(x,1.5f,72.0f), new Vector3(4.5f,3.0f,0.9f), 0.0f, perimeterName + " • North Wall"); }
            Vector3 cityToCentral = (-center).normalized;
            bool gateXAxis = Mathf.Abs(cityToCentral.x) >= Mathf.Abs(cityToCentral.z);
            for (float z=-70.0f;z<=70.01f;z+=4.0f) {
                // Values of |z| up to 10.2 cover z = -10, -6, -2, 2, 6 and 10, so six segments are
                // left out on the gate side.
                bool openingWide = Mathf.Abs(z) <= 10.2f;
                if (!(gateXAxis && cityToCentral.x < 0.0f && openingWide)) segment(center + new Vector3(-72.0f,1.5f,z), new Vector3(4.5f,3.0f,0.9f), 90.0f, perimeterName + " • West Wall");
                if (!(gateXAxis && cityToCentral.x > 0.0f && openingWide)) segment(center + new Vector3(72.0f,1.5f,z), new Vector3(4.5f,3.0f,0.9f), 90.0f, perimeterName + " • East Wall");
            }
            // North and south gates are cut after building, by destroying the segments within 10.2
            // units of the centre's x. Destroy is deferred to the end of the frame, so the child
            // enumeration is not disturbed.
            if (!gateXAxis) {
                foreach (Transform child in root.transform) {
                    if (child == null) continue;
                    if (((cityToCentral.z > 0.0f && child.name.EndsWith("North Wall", System.StringComparison.OrdinalIgnoreCase)) ||
                         (cityToCentral.z < 0.0f && child.name.EndsWith("South Wall", System.StringComparison.OrdinalIgnoreCase))) &&
                        Mathf.Abs(child.position.x - center.x) <= 10.2f)
                        Destroy(child.gameObject);
                }
            }
            // Corner towers are 5.2 units tall, centred at 2.6, so they stand on the same base as
            // the 3-unit walls.
            Vector3[] posts = {center+new Vector3(-72.0f,2.6f,-72.0f),center+new Vector3(-72.0f,2.6f,72.0f),center+new Vector3(72.0f,2.6f,-72.0f),center+new Vector3(72.0f,2.6f,72.0f)};
            for (int i=0;i<posts.Length;i++) segment(posts[i], new Vector3(3.0f,5.2f,3.0f), 0.0f, perimeterName + " • Corner Tower " + (i+1));
            Debug.Log($"[RealMultiMap V133] auxiliary city perimeter • region={regionId} • faction={(profile != null ? profile.name : "-")} • cityCenter={center} • fixed-offset layout");
        }
    }
}
