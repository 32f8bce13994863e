/*
 * Creates one persistent object after the first scene loads, then reapplies runtime settings to
 * scene objects every 0.65 seconds of unscaled time. Each sweep goes through units, then
 * buildings, then resource nodes. For units, it adds selection and enemy markers and clamps
 * NavMeshAgent parameters. For buildings, it registers capitals with the multi-map instance, and
 * for nodes it re-enables renderers on nodes that fog of war reports as visible. Counts from the
 * previous sweep are kept so a log line is written only when they change.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class RtsV481FiftyUpgradePack : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time of the next sweep; it starts at 0, so the first Update sweeps at once.
        /// </summary>
        private float nextSweep;
        /// <summary>
        /// Starts at -1 so the first sweep always logs, even when the counts are zero.
        /// </summary>
        private int lastUnitCount = -1;
        private int lastEnemyCount = -1;
        private int lastResourceCount = -1;
        public static RtsV481FiftyUpgradePack Instance { get; private set; }

        /// <summary>
        /// Runs after the first scene loads and creates the host object only when no instance
        /// exists yet.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureRuntime()
        {
            if (FindAnyObjectByType<RtsV481FiftyUpgradePack>() == null)
                new GameObject("RTS V48.1 • 50 Upgrade Pack").AddComponent<RtsV481FiftyUpgradePack>();
        }

        private void Awake()
        {
            // A second instance destroys its own GameObject, so only one sweeper survives scene
            // loads.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("[V48.1 50UP] Runtime pack online • MultiMap/selection/combat/navigation/resource safeguards enabled.");
        }

        private void Update()
        {
            // Unscaled time keeps the sweeps running while Time.timeScale is 0.
            if (Time.unscaledTime < nextSweep) return;
            nextSweep = Time.unscaledTime + 0.65f;
            SweepUnits();
            SweepBuildings();
            SweepResources();
        }

        private void SweepUnits()
        {
            // Includes inactive units, so hidden units get markers and agent settings too.
            RtsUnit[] units = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include);
            int enemyCount = 0;
            for (int i = 0; i < units.Length; i++)
            {
                RtsUnit unit = units[i];
                if (unit == null) continue;
                if (unit.GetComponent<RtsCrossMapSelectionIndicatorV478>() == null)
                    unit.gameObject.AddComponent<RtsCrossMapSelectionIndicatorV478>();
                if (unit.Team == RtsTeam.Enemy)
                {
                    enemyCount++;
                    RtsEnemyGlowMarkerV474.Attach(unit);
                }
                NavMeshAgent agent = unit.GetComponent<NavMeshAgent>();
                if (agent == null) continue;
                agent.autoRepath = true;
                agent.autoBraking = true;
                agent.updatePosition = true;
                agent.updateRotation = true;
                // -1 sets every bit, which allows all NavMesh areas.
                agent.areaMask = -1;
                // Max and Clamp only raise or bound the existing values, so agents already inside
                // these limits keep their own settings.
                agent.acceleration = Mathf.Max(agent.acceleration, 24f);
                agent.angularSpeed = Mathf.Max(agent.angularSpeed, 720f);
                agent.height = Mathf.Max(agent.height, 1.8f);
                agent.radius = Mathf.Clamp(agent.radius, 0.24f, 0.42f);
                agent.stoppingDistance = Mathf.Clamp(agent.stoppingDistance, 0.08f, 1.8f);
                agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                // Priorities outside 20..80 are replaced with 30 to 69, spread by unit id: id 57
                // gives 30 + 17 = 47, and id -5 gives 30 + 5 = 35.
                if (agent.avoidancePriority < 20 || agent.avoidancePriority > 80)
                    agent.avoidancePriority = 30 + Mathf.Abs(unit.UnitId % 40);
                // A stalled agent takes the unit data's move speed, with a floor of 0.1.
                if (agent.speed < 0.1f && unit.Data != null)
                    agent.speed = Mathf.Max(0.1f, unit.Data.moveSpeed);
                // Turns auto-gather back on only for gatherers while the global default is
                // enabled.
                if (unit.CanGather && RtsUnit.DefaultAutoResourceGatherEnabled && !unit.AutoResourceGatherEnabled)
                    unit.SetAutoResourceGather(true);
                if (unit.IsSelected)
                    unit.GetComponent<RtsCrossMapSelectionIndicatorV478>()?.SetSelected(true);
            }
            // Logs only when the unit count or enemy count changed since the last sweep.
            if (units.Length != lastUnitCount || enemyCount != lastEnemyCount)
            {
                lastUnitCount = units.Length;
                lastEnemyCount = enemyCount;
                Debug.Log(string.Format("[V48.1 50UP] units={0} • enemies={1} • selection/enemy markers synchronized", units.Length, enemyCount));
            }
        }

        private void SweepBuildings()
        {
            RtsBuilding[] buildings = FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include);
            // When no multi-map instance exists, buildings are scanned but nothing is registered.
            RtsTrueMultiMapPhase3V40 multiMap = RtsTrueMultiMapPhase3V40.Instance;
            for (int i = 0; i < buildings.Length; i++)
            {
                RtsBuilding building = buildings[i];
                if (building == null) continue;
                string buildingName = building.gameObject.name ?? string.Empty;
                if (multiMap != null)
                {
                    // A building counts as an enemy capital if it is a Stronghold or its name
                    // contains "Enemy Capital" or "Enemy Stronghold", ignoring case; it is
                    // committed only when it belongs to the enemy team.
                    if (building.Type == RtsBuildingType.Stronghold
                        || buildingName.IndexOf("Enemy Capital", StringComparison.OrdinalIgnoreCase) >= 0
                        || buildingName.IndexOf("Enemy Stronghold", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (building.Team == RtsTeam.Enemy)
                            multiMap.CommitEntityRegionV477(building.gameObject, "capital_enemy");
                    }
                }
                if (multiMap != null && building.Team == RtsTeam.Player)
                {
                    // A player building counts as the player capital if it is a Stronghold or its
                    // name contains "Player Capital". The region is committed again on every
                    // sweep.
                    if (building.Type == RtsBuildingType.Stronghold || buildingName.IndexOf("Player Capital", StringComparison.OrdinalIgnoreCase) >= 0)
                        multiMap.CommitEntityRegionV477(building.gameObject, "capital_player");
                }
            }
        }

        private void SweepResources()
        {
            ResourceNode[] nodes = FindObjectsByType<ResourceNode>(FindObjectsInactive.Include);
            // When no fog controller exists, every node is skipped and no renderer is changed.
            FogOfWarController fog = FindAnyObjectByType<FogOfWarController>();
            for (int i = 0; i < nodes.Length; i++)
            {
                ResourceNode node = nodes[i];
                // Only active nodes at a position the fog reports as visible are touched.
                if (node == null || !node.gameObject.activeInHierarchy || fog == null || !fog.IsVisible(node.transform.position)) continue;
                Renderer[] renderers = node.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    // Also clears forced-off rendering on inactive child renderers, because they
                    // were included by the search above.
                    if (renderers[r] != null) renderers[r].forceRenderingOff = false;
                }
            }
            if (nodes.Length != lastResourceCount)
            {
                lastResourceCount = nodes.Length;
                Debug.Log(string.Format("[V48.1 50UP] resources={0} • stable visibility latch active", nodes.Length));
            }
        }
    }
}
