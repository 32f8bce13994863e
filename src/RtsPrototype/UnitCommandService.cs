/*
 * Turns player orders into per-unit calls and returns a numbered command record for each order.
 * Move, directed move and attack-move first pass through PrepareMultiMapNavCorridor, which may
 * replace the destination or cancel the order; CreateFormationAssignments then pairs each living
 * player unit with a navmesh-snapped formation slot. Gather orders either send every worker to one
 * node or spread them over nearby nodes of the same type according to current load. The formation
 * type and spacing multiplier set through SetFormation persist across later orders, and
 * nextSequence numbers every returned record, including empty ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class UnitCommandService
    {
        /// <summary>
        /// A single counter is shared by all command types; with post-increment the first command
        /// gets 1, and cancelled orders still consume a number.
        /// </summary>
        private uint nextSequence = 1;

        public RtsFormationType Formation { get; private set; }
        /// <summary>
        /// Multiplies the size-based spacing in CreateFormationAssignments; the one-argument
        /// SetFormation resets it to 1.
        /// </summary>
        public float FormationSpacingMultiplier { get; private set; } = 1f;

        public void SetFormation(RtsFormationType formation)
        {
            Formation = formation;
            FormationSpacingMultiplier = 1f;
        }

        public void SetFormation(RtsFormationType formation, float spacingMultiplier)
        {
            Formation = formation;
            // Clamped to the range 0.65 to 1.5, so a request of 2 becomes 1.5.
            FormationSpacingMultiplier = Mathf.Clamp(spacingMultiplier, 0.65f, 1.5f);
        }

        public MoveCommand IssueMove(IReadOnlyList<RtsUnit> units, Vector3 destination, Vector3 cameraForward, bool queued = false)
        {
            // A false result means no path could be prepared: the record comes back with no unit
            // ids and no unit receives an order.
            if (!PrepareMultiMapNavCorridor(units, ref destination))
                return new MoveCommand(nextSequence++, new List<int>(), destination, queued);

            var assignments = CreateFormationAssignments(units, destination, cameraForward);
            var ids = new List<int>(assignments.Count);
            foreach (var (unit, assignedDestination) in assignments)
            {
                // Queued orders go onto each unit's queue instead of replacing its current order.
                if (queued)
                    unit.QueueMoveTo(assignedDestination);
                else
                    unit.MoveTo(assignedDestination);
                ids.Add(unit.UnitId);
            }

            // The record holds the batch destination, possibly corridor-adjusted, and not the
            // per-unit slots.
            return new MoveCommand(nextSequence++, ids, destination, queued);
        }

        /// <summary>
        /// Directed-move: layout formation around a facing direction with a
        /// drag-drawn width. Unqueued units also take the drag direction as
        /// their formation facing.
        /// </summary>
        public MoveCommand IssueDirectedMove(
            IReadOnlyList<RtsUnit> units,
            Vector3 destination,
            Vector3 facingForward,
            float desiredWidth,
            bool queued = false)
        {
            if (!PrepareMultiMapNavCorridor(units, ref destination))
                return new MoveCommand(nextSequence++, new List<int>(), destination, queued);

            // Passing desiredWidth selects the directed layout; a width of zero or less falls back
            // to the default layout inside CreateFormationAssignments.
            var assignments = CreateFormationAssignments(units, destination, facingForward, desiredWidth);
            var ids = new List<int>(assignments.Count);
            foreach (var (unit, assignedDestination) in assignments)
            {
                if (queued)
                    unit.QueueMoveTo(assignedDestination);
                else
                    unit.MoveTo(assignedDestination);
                // Face the drag direction once the move is issued immediately.
                if (!queued)
                    unit.SetFormationFacing(facingForward);
                ids.Add(unit.UnitId);
            }

            return new MoveCommand(nextSequence++, ids, destination, queued);
        }

        public MoveCommand IssueAttackMove(IReadOnlyList<RtsUnit> units, Vector3 destination, Vector3 cameraForward)
        {
            if (!PrepareMultiMapNavCorridor(units, ref destination))
                return new MoveCommand(nextSequence++, new List<int>(), destination, false);

            var assignments = CreateFormationAssignments(units, destination, cameraForward);
            var ids = new List<int>(assignments.Count);
            foreach (var (unit, assignedDestination) in assignments)
            {
                // Attack-move has no queued variant, so its record is always marked unqueued.
                unit.AttackMoveTo(assignedDestination);
                ids.Add(unit.UnitId);
            }

            return new MoveCommand(nextSequence++, ids, destination, false);
        }

        /// <summary>
        /// Prepares the battlefield corridor for the batch, builds a complete
        /// path to the destination, and replaces the batch destination with
        /// the safe one found. No-op outside multi-map mode.
        /// </summary>
        private static bool PrepareMultiMapNavCorridor(
            IReadOnlyList<RtsUnit> units,
            ref Vector3 destination)
        {
            // Every early true leaves destination unchanged, so callers proceed with the clicked
            // point.
            if (!RtsMatchSetup.IsMultiMapMode)
                return true;

            var corridor = RtsGrandBattleSectorNavMeshV59.Instance;
            if (corridor == null || !corridor.Configured ||
                !corridor.IsInsideBattlefield(destination))
                return true;

            // The corridor is prepared for the whole batch before a representative is chosen, so
            // this step runs even when no unit turns out to be active.
            corridor.PrepareCorridor(units, destination);

            // Use the first unit's position as the path origin; all units in
            // the batch share roughly the same start point or will follow the
            // same corridor path without per-unit path computation thrash.
            var representative = units?.FirstOrDefault(u =>
                u != null && u.gameObject.activeInHierarchy);
            if (representative == null)
                return true;

            // This is the only branch that returns false and cancels the order.
            if (!corridor.TryPrepareCompletePathV117(
                representative.transform.position,
                destination,
                out var safeDestination))
                return false;

            destination = safeDestination;
            return true;
        }

        private List<(RtsUnit unit, Vector3 destination)> CreateFormationAssignments(
            IReadOnlyList<RtsUnit> units,
            Vector3 destination,
            Vector3 cameraForward,
            float desiredWidth = -1f)
        {
            // Null, non-player and dead units are dropped; ordering by role priority and then
            // UnitId makes the unit-to-slot pairing repeatable for the same selection.
            var movableUnits = units
                .Where(unit => unit != null && unit.Team == RtsTeam.Player && unit.IsAlive)
                .OrderBy(GetFormationRolePriority)
                .ThenBy(unit => unit.UnitId)
                .ToList();
            // Spacing widens with batch size before scaling: 12 units use 1.7, and with a
            // multiplier of 1.5 that becomes 2.55.
            var unitSpacing = (movableUnits.Count >= 20 ? 1.9f : movableUnits.Count >= 10 ? 1.7f : 1.5f) * FormationSpacingMultiplier;
            // When desiredWidth is set, lay the formation out to that width
            // along the given facing instead of using the default layout.
            var formation = desiredWidth > 0f
                ? FormationPlanner.CreateDirectedFormation(destination, movableUnits.Count, unitSpacing, cameraForward, Formation, desiredWidth).ToList()
                : FormationPlanner.CreateFormation(destination, movableUnits.Count, unitSpacing, cameraForward, Formation).ToList();
            // Flattening removes camera pitch; a camera looking straight down yields a near-zero
            // vector, so world forward is used instead.
            var flatForward = Vector3.ProjectOnPlane(cameraForward, Vector3.up).normalized;
            if (flatForward.sqrMagnitude < 0.001f)
                flatForward = Vector3.forward;
            // Slots are sorted front to back along the flat facing, with ties broken by x and then
            // z, so index pairing sends priority-0 melee to the front and workers to the back.
            // Example: facing +z with slots 2 ahead, level with and 2 behind the destination, a
            // Swordsman, an Archer and a Worker get them in that order.
            formation = formation
                .OrderByDescending(position => Vector3.Dot(position - destination, flatForward))
                .ThenBy(position => position.x)
                .ThenBy(position => position.z)
                .ToList();
            var assignments = new List<(RtsUnit unit, Vector3 destination)>(movableUnits.Count);
            // Pairing is by index, so it needs the formation to hold at least one slot per movable
            // unit.
            for (var index = 0; index < movableUnits.Count; index++)
            {
                var assigned = formation[index];
                // Snaps each slot to the nearest navmesh point within 2.75 units; if none is
                // found, the raw slot is kept.
                if (NavMesh.SamplePosition(assigned, out var sample, 2.75f, NavMesh.AllAreas))
                    assigned = sample.position;
                assignments.Add((movableUnits[index], assigned));
            }

            return assignments;
        }

        private static int GetFormationRolePriority(RtsUnit unit)
        {
            // Lower values take earlier and more forward slots; roles not listed share Healer's 3.
            return unit.Role switch
            {
                RtsUnitRole.FemaleSwordsman or RtsUnitRole.Swordsman or RtsUnitRole.FemalePikeman or RtsUnitRole.Pikeman or RtsUnitRole.RoyalGuard or RtsUnitRole.IronJuggernaut => 0,
                RtsUnitRole.Cavalry or RtsUnitRole.Scout or RtsUnitRole.SteppeLancer => 1,
                RtsUnitRole.FemaleArcher or RtsUnitRole.Archer or RtsUnitRole.Crossbowman or RtsUnitRole.LongbowRanger => 2,
                RtsUnitRole.Healer => 3,
                RtsUnitRole.Siege => 4,
                RtsUnitRole.Worker => 5,
                _ => 3
            };
        }

        public GatherCommand IssueGather(IReadOnlyList<RtsUnit> units, ResourceNode node, PlayerEconomy economy)
        {
            // Keeps player units whose CanGather is true, in UnitId order, and sends all of them
            // to the one node.
            var workers = units.Where(unit => unit != null && unit.Team == RtsTeam.Player && unit.CanGather).OrderBy(unit => unit.UnitId).ToList();
            var ids = new List<int>(workers.Count);
            foreach (var worker in workers)
            {
                worker.AssignGather(node, economy);
                ids.Add(worker.UnitId);
            }

            return new GatherCommand(nextSequence++, ids, node.NodeId, node.Type);
        }

        /// <summary>
        /// Spreads the selected workers across nearby nodes of the same
        /// resource type, preferring nodes below a soft per-node worker
        /// ceiling, then the least loaded and closest ones.
        /// </summary>
        public GatherCommand IssueDistributedGather(
            IReadOnlyList<RtsUnit> units,
            ResourceNode primaryNode,
            PlayerEconomy economy,
            float clusterRadius = 10f,
            int softWorkersPerNode = 3)
        {
            // Workers closest to the clicked node choose first, so they tend to get it or its
            // nearest neighbours before farther workers do.
            var workers = units.Where(unit => unit != null && unit.Team == RtsTeam.Player && unit.IsAlive && unit.CanGather)
                .OrderBy(unit => (unit.transform.position - primaryNode.transform.position).sqrMagnitude)
                .ThenBy(unit => unit.UnitId)
                .ToList();
            // With zero or one eligible worker there is nothing to spread, so the plain gather
            // runs on the original unit list.
            if (workers.Count <= 1)
                return IssueGather(units, primaryNode, economy);

            var radiusSq = clusterRadius * clusterRadius;
            // Cluster members are undepleted nodes of the same type within clusterRadius, compared
            // squared (a radius of 10 compares against 100), ordered clicked node first, then by
            // distance and NodeId.
            var cluster = Object.FindObjectsByType<ResourceNode>()
                .Where(node => node != null && !node.IsDepleted && node.Type == primaryNode.Type
                               && (node.transform.position - primaryNode.transform.position).sqrMagnitude <= radiusSq)
                .OrderBy(node => node == primaryNode ? 0 : 1)
                .ThenBy(node => (node.transform.position - primaryNode.transform.position).sqrMagnitude)
                .ThenBy(node => node.NodeId)
                .ToList();
            // An empty cluster occurs when the clicked node is itself depleted and has no live
            // neighbours; the clicked node is then used anyway.
            if (cluster.Count == 0)
                cluster.Add(primaryNode);

            // Current per-node worker counts (in-flight targets count as
            // arrived so re-issuing mid-trip doesn't double-stack the node).
            var load = cluster.ToDictionary(node => node, node =>
                Object.FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.CanGather && unit.GatherTarget == node && !workers.Contains(unit)));
            var ids = new List<int>(workers.Count);
            foreach (var worker in workers)
            {
                // Each worker makes a greedy choice: nodes under the soft cap first, then lowest
                // load, then distance, then NodeId. Example with cap 3, A at load 2 and B at 0:
                // the first two workers go to B, the third takes whichever of A or B is closer
                // since both hold 2, and a fourth goes to the one still under 3.
                var target = cluster
                    .OrderBy(node => load[node] >= softWorkersPerNode ? 1 : 0)
                    .ThenBy(node => load[node])
                    .ThenBy(node => (worker.transform.position - node.transform.position).sqrMagnitude)
                    .ThenBy(node => node.NodeId)
                    .First();
                worker.AssignGather(target, economy);
                // Counting each assignment at once keeps later workers in the loop from stacking
                // on the same node.
                load[target]++;
                ids.Add(worker.UnitId);
            }

            // Report the right-clicked node so HUD feedback refers to the
            // node that was clicked, even though the batch spread across its
            // cluster.
            return new GatherCommand(nextSequence++, ids, primaryNode.NodeId, primaryNode.Type);
        }

        public AttackCommand IssueAttack(IReadOnlyList<RtsUnit> units, ICombatTarget target)
        {
            // Only null and team are filtered here; every remaining unit gets the same target in
            // UnitId order.
            var attackers = units.Where(unit => unit != null && unit.Team == RtsTeam.Player).OrderBy(unit => unit.UnitId).ToList();
            var ids = new List<int>(attackers.Count);
            foreach (var unit in attackers)
            {
                unit.AssignAttack(target);
                ids.Add(unit.UnitId);
            }

            // The record identifies the target only by its CombatId.
            return new AttackCommand(nextSequence++, ids, target.CombatId);
        }
    }
}
