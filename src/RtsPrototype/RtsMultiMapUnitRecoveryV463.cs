/*
 * Every 0.75 unscaled seconds in multi-map mode, unless the passage controller is placing
 * arrivals, this scans active, existing, ungarrisoned player units and repairs two failure cases.
 * Gatherers overlapping a live player TownCenter collider are moved first to sampled navmesh just
 * outside that building. Other units whose agent is disabled or off the navmesh are sampled onto
 * navmesh near where they stand, or failing that near the passage controller's active center, then
 * warped there. A summary is logged whenever any unit was found off-mesh or rescued.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// Last-resort unit recovery for the multi-map match. It never moves buildings;
    /// it only restores a stranded live player unit to walkable ground and moves
    /// workers caught inside a player-owned TownCenter collider out beside it.
    public sealed class RtsMultiMapUnitRecoveryV463 : MonoBehaviour
    {
        /// <summary>
        /// Compared against Time.unscaledTime, so audits continue even when timeScale is zero.
        /// </summary>
        float nextAudit;
        const float AuditInterval = 0.75f;

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode || Time.unscaledTime < nextAudit) return;
            var passage = RtsMultiMapPassageController.Instance;
            // Returning here leaves nextAudit unchanged, so the audit runs on the first frame
            // after placement finishes instead of waiting a full interval.
            if (passage != null && passage.ArrivalPlacementInProgressV476) return;
            nextAudit = Time.unscaledTime + AuditInterval;
            int repaired = 0, active = 0, workersUnstuck = 0;
            // Built once per audit and shared by every worker rescue check in the loop below.
            var playerTowns = FindObjectsByType<RtsBuilding>()
                .Where(b => b != null && b.IsAlive && b.Team == RtsTeam.Player && b.Type == RtsBuildingType.TownCenter)
                .ToArray();
            foreach (var unit in FindObjectsByType<RtsUnit>())
            {
                if (unit == null || !unit.gameObject.activeInHierarchy || !unit.Exists || unit.Team != RtsTeam.Player || unit.IsGarrisoned) continue;
                var agent = unit.GetComponent<NavMeshAgent>();
                // Runs before the navmesh check, so a worker standing on valid navmesh inside a
                // town collider is still moved; a successful rescue skips the off-mesh repair.
                if (unit.CanGather && TryRescueWorkerFromTownCenter(unit, agent, playerTowns)) { workersUnstuck++; continue; }
                if (agent != null && agent.enabled && agent.isOnNavMesh) continue;
                // Counts every off-mesh unit, including ones with no agent, which are counted but
                // cannot be repaired.
                active++;
                if (agent == null) continue;
                if (!agent.enabled) agent.enabled = true;
                var pos = unit.transform.position;
                NavMeshHit hit;
                bool ok = NavMesh.SamplePosition(pos, out hit, 18f, NavMesh.AllAreas);
                // Wider fallback: 220 units around the passage's active center, or around the unit
                // itself when no passage controller exists.
                if (!ok) ok = NavMesh.SamplePosition(passage != null ? passage.ActiveCenter : pos, out hit, 220f, NavMesh.AllAreas);
                if (!ok) continue;
                // The transform is moved even if Warp fails, so the unit still leaves its stranded
                // spot.
                unit.transform.position = hit.position;
                if (agent.Warp(hit.position) || agent.isOnNavMesh)
                {
                    agent.isStopped = false;
                    repaired++;
                    Debug.Log($"[MultiMap Recovery V47.6] repaired {unit.Role} • pos={hit.position}");
                }
            }
            if (active > 0 || workersUnstuck > 0) Debug.Log($"[MultiMap Recovery V47.6] active offMesh={active} • repaired={repaired} • workersUnstuck={workersUnstuck}");
        }

        static bool TryRescueWorkerFromTownCenter(RtsUnit unit, NavMeshAgent agent, RtsBuilding[] towns)
        {
            Vector3 p = unit.transform.position;
            foreach (RtsBuilding town in towns)
            {
                var col = town.GetComponent<Collider>();
                if (col == null || !col.enabled) continue;
                // ClosestPoint returns p itself when p is inside the collider, so this passes for
                // units inside or within 0.05 units (0.0025 squared) of the surface.
                if (((col.ClosestPoint(p) - p).sqrMagnitude) > 0.0025f) continue;
                var b = col.bounds;
                // Example: extents x=4, z=6 give a probe ring of radius 6 + 3.5 = 9.5 around the
                // bounds center.
                float radius = Mathf.Max(b.extents.x, b.extents.z) + 3.5f;
                // Four cardinal directions are tried before the four diagonals; the first usable
                // sample wins.
                Vector3[] dirs = {Vector3.forward, Vector3.right, Vector3.back, Vector3.left, (Vector3.forward + Vector3.right).normalized,
                    (Vector3.back + Vector3.right).normalized, (Vector3.back + Vector3.left).normalized, (Vector3.forward + Vector3.left).normalized};
                foreach (Vector3 d in dirs)
                {
                    // Probe keeps the unit's own height so sampling searches near its current
                    // level.
                    Vector3 probe = b.center + d * radius; probe.y = p.y;
                    if (!NavMesh.SamplePosition(probe, out var hit, 10f, NavMesh.AllAreas)) continue;
                    // Samples that fall back inside the axis-aligned bounds are rejected so the
                    // worker is not returned into the building.
                    if (col.bounds.Contains(hit.position)) continue;
                    if (agent != null && !agent.enabled) agent.enabled = true;
                    unit.transform.position = hit.position;
                    if (agent != null && agent.enabled) agent.Warp(hit.position);
                    if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
                    Debug.Log($"[Worker AntiStuck V46.4] rescued from TownCenter • pos={hit.position}");
                    return true;
                }
            }
            return false;
        }
    }
}
