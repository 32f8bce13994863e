/*
 * Keeps units, buildings and resource nodes in line with the selection, navigation and region
 * systems by sweeping the scene on three timers once the faction is confirmed. It creates itself
 * after scene load and keeps one instance. A unit pass every 0.55 s syncs selection flags,
 * attaches indicator and enemy glow components, clamps NavMeshAgent settings, remembers each
 * unit's last moved position and fills in missing regions. A world pass every 2.75 s assigns
 * capital regions, gives player town centers a one-time rally point and assigns regions to
 * resource nodes. An 8 s audit only logs the counts the unit pass cached.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class RtsV485FiftyUpgradePack : MonoBehaviour
    {
        public static RtsV485FiftyUpgradePack Instance { get; private set; }
        /// <summary>
        /// Keyed by building CombatId, so a town center gets an automatic rally point at most once,
        /// even if HasRallyPoint later reads false again.
        /// </summary>
        readonly HashSet<int> rallyDone = new HashSet<int>();
        /// <summary>
        /// Keyed by UnitId; a new position is recorded only while the agent is on the NavMesh and
        /// the unit has moved more than 0.1 units since the last record.
        /// </summary>
        readonly Dictionary<int, Vector3> lastHealthyPosition = new Dictionary<int, Vector3>();
        /// <summary>
        /// Stamped with the unscaled time whenever lastHealthyPosition is updated for the same id.
        /// </summary>
        readonly Dictionary<int, float> lastMovedAt = new Dictionary<int, float>();
        /// <summary>
        /// Due times on the unscaled clock; they start at 0, so all three passes run in the first
        /// frame after confirmation.
        /// </summary>
        float nextFast, nextWorld, nextAudit;
        /// <summary>
        /// Start at -1 because real counts are never negative, so the first unit pass always logs.
        /// </summary>
        int lastSelected = -1, lastEnemies = -1, lastOffMesh = -1, lastWorkers = -1;
        /// <summary>
        /// Runs after the first scene loads and adds the component only when none exists; Awake
        /// handles any second copy.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void EnsureRuntime()
        {
            if (FindAnyObjectByType<RtsV485FiftyUpgradePack>() == null) new GameObject("RTS V48.5 • 50 Upgrade Pack V").AddComponent<RtsV485FiftyUpgradePack>();
        }
        void Awake()
        {
            // A duplicate destroys its whole GameObject, not just the component, so the first
            // instance remains the only one.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this; DontDestroyOnLoad(gameObject);
            // Disables any RtsV484FiftyUpgradePack in the scene so it stops doing its own periodic
            // work.
            var v484 = FindAnyObjectByType<RtsV484FiftyUpgradePack>(); if (v484 != null) v484.enabled = false;
            Debug.Log("[V48.5 50UP-V] Online • V48.4 periodic coordinator retired • gameplay-safe consolidation active.");
        }
        void Update()
        {
            if (FactionController.Instance == null || !FactionController.Instance.IsConfirmed) return;
            // Unscaled time keeps the sweeps running while Time.timeScale is 0.
            float now = Time.unscaledTime;
            if (now >= nextFast) { nextFast = now + .55f; SweepUnits(now); }
            if (now >= nextWorld) { nextWorld = now + 2.75f; SweepWorld(); }
            if (now >= nextAudit) { nextAudit = now + 8f; Audit(); }
        }
        void SweepUnits(float now)
        {
            // Inactive units are included so they still get indicators and are counted as workers
            // or selected.
            var all = FindObjectsByType<RtsUnit>(FindObjectsInactive.Include);
            var selection = FindAnyObjectByType<RtsSelectionController>();
            var passages = RtsMultiMapPassageController.Instance;
            var region = RtsTrueMultiMapPhase3V40.Instance;
            // With a selection controller, its SelectedUnits list is the source of truth; the set
            // makes each membership test a hash lookup.
            HashSet<RtsUnit> selectedSet = new HashSet<RtsUnit>(); if (selection != null) foreach (var u in selection.SelectedUnits) if (u != null) selectedSet.Add(u);
            int sel = 0, enemies = 0, stuck = 0, workers = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var u = all[i]; if (u == null) continue; int id = u.UnitId;
                var indicator = u.GetComponent<RtsCrossMapSelectionIndicatorV478>(); if (indicator == null) indicator = u.gameObject.AddComponent<RtsCrossMapSelectionIndicatorV478>();
                // Without a controller, the unit's own flag stands, and only the indicator is
                // updated from it.
                bool selected = selection != null ? selectedSet.Contains(u) : u.IsSelected;
                if (selected && !u.IsSelected) u.SetSelected(true);
                // Deselection is forced only when a controller exists, so a unit missing from its
                // list is cleared.
                if (selection != null && !selected && u.IsSelected) u.SetSelected(false);
                indicator.SetSelected(selected);
                if (selected) sel++;
                // Enemies count only while Exists is true; each one gets the glow marker attached
                // again every pass.
                if (u.Team == RtsTeam.Enemy && u.Exists) { enemies++; RtsEnemyGlowMarkerV474.Attach(u); }
                if (u.CanGather) workers++;
                // While an arrival placement is running, agent tuning and region fill are skipped,
                // but the unit has already been counted above.
                if (passages != null && passages.ArrivalPlacementInProgressV476) continue;
                var agent = u.GetComponent<NavMeshAgent>();
                if (agent != null)
                {
                    // areaMask ~0 lets the agent use every NavMesh area.
                    agent.autoRepath = true; agent.autoBraking = true; agent.updatePosition = true; agent.updateRotation = true; agent.areaMask = ~0;
                    agent.acceleration = Mathf.Max(agent.acceleration, 32f); agent.angularSpeed = Mathf.Max(agent.angularSpeed, 960f);
                    agent.radius = Mathf.Clamp(agent.radius, .19f, .34f); agent.height = Mathf.Clamp(agent.height, 1.6f, 3.35f); agent.baseOffset = Mathf.Clamp(agent.baseOffset, -.04f, .18f);
                    agent.stoppingDistance = Mathf.Clamp(agent.stoppingDistance, .04f, 1f); agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                    // Spreads avoidance priority over 18..79 by id, for example id 70 gives 18 + 8
                    // = 26 and id -5 gives 18 + 5 = 23.
                    agent.avoidancePriority = 18 + Mathf.Abs(id % 62);
                    // An agent with almost no speed takes the move speed from its data, but never
                    // below 0.1.
                    if (agent.speed < .1f && u.Data != null) agent.speed = Mathf.Max(.1f, u.Data.moveSpeed);
                    if (agent.isActiveAndEnabled && agent.isOnNavMesh)
                    {
                        // The squared distance 0.01 equals a 0.1 unit move.
                        if (!lastHealthyPosition.TryGetValue(id, out Vector3 last) || Vector3.SqrMagnitude(last - u.transform.position) > .01f) { lastHealthyPosition[id] = u.transform.position; lastMovedAt[id] = now; }
                    }
                    else if (u.gameObject.activeInHierarchy && u.Exists) stuck++;
                }
                // A unit with no region is committed to the passage controller's active region;
                // nothing happens if that id is empty.
                if (region != null && !region.TryGetEntityRegion(u.gameObject, out _)) { string fallback = passages != null ? passages.ActiveRegionId : string.Empty; if (!string.IsNullOrEmpty(fallback)) region.CommitEntityRegionV477(u.gameObject, fallback); }
            }
            // Logs only when one of the four counts changes, which avoids a log line every 0.55 s.
            if (sel != lastSelected || enemies != lastEnemies || stuck != lastOffMesh || workers != lastWorkers) { lastSelected = sel; lastEnemies = enemies; lastOffMesh = stuck; lastWorkers = workers; Debug.Log($"[V48.5 UnitSync] selected={sel} • enemies={enemies} • workers={workers} • offMesh={stuck}"); }
        }
        void SweepWorld()
        {
            var region = RtsTrueMultiMapPhase3V40.Instance; var passages = RtsMultiMapPassageController.Instance;
            foreach (var b in FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include))
            {
                if (b == null) continue; string n = b.gameObject.name ?? string.Empty;
                // A player capital is recognised by Stronghold type or a case-insensitive name
                // match. It is re-committed to "capital_player" on every world pass.
                if (region != null && b.Team == RtsTeam.Player && (b.Type == RtsBuildingType.Stronghold || n.IndexOf("Player Capital", System.StringComparison.OrdinalIgnoreCase) >= 0)) region.CommitEntityRegionV477(b.gameObject, "capital_player");
                if (region != null && b.Team == RtsTeam.Enemy && (b.Type == RtsBuildingType.Stronghold || n.IndexOf("Enemy Capital", System.StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Enemy Stronghold", System.StringComparison.OrdinalIgnoreCase) >= 0)) region.CommitEntityRegionV477(b.gameObject, "capital_enemy");
                // Only player town centers without a rally point that have not been handled
                // before.
                if (b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter && !b.HasRallyPoint && !rallyDone.Contains(b.CombatId))
                {
                    // Aims 11 units ahead of the building and snaps to the NavMesh within 20
                    // units; if sampling fails, the raw point is used.
                    Vector3 point = b.transform.position + b.transform.forward * 11f; if (NavMesh.SamplePosition(point, out var hit, 20f, ~0)) point = hit.position;
                    b.SetRallyPoint(point); rallyDone.Add(b.CombatId);
                }
            }
            foreach (var node in FindObjectsByType<ResourceNode>(FindObjectsInactive.Include))
            {
                if (node == null || !node.gameObject.activeInHierarchy) continue;
                // Unlike units, nodes without a region fall back to the viewed region, not the
                // active one.
                if (region != null && !region.TryGetEntityRegion(node.gameObject, out _)) { string fallback = passages != null ? passages.ViewedRegionId : string.Empty; if (!string.IsNullOrEmpty(fallback)) region.CommitEntityRegionV477(node.gameObject, fallback); }
            }
        }
        void Audit()
        {
            // Shows "-" for both region ids when there is no passage controller.
            var p = RtsMultiMapPassageController.Instance; string a = p != null ? p.ActiveRegionId : "-", v = p != null ? p.ViewedRegionId : "-";
            int remembered = lastHealthyPosition.Count; Debug.Log($"[V48.5 Audit] active={a} • viewed={v} • selected={lastSelected} • enemies={lastEnemies} • offMesh={lastOffMesh} • navRemembered={remembered}");
        }
    }
}
