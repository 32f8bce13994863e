/*
 * Drives a single RTS unit every frame: player and automatic combat, move orders, worker gathering
 * and drop-off, construction and repair, farm work, guarding, patrols and timed buffs. Update
 * checks these tasks in a fixed priority order, and the first active task usually handles the
 * frame and returns. The tasks share one set of fields: the Assign methods set them, and
 * StopCurrentCommand, CancelCombat and CancelGathering clear them. When the unit's region is
 * hidden, an offscreen mode turns off its renderers, colliders and NavMeshAgent, moves the
 * transform directly, and keeps a snapshot of the player's last order.
 * ResumePersistentCommandSnapshotV30 reissues that order once the region is shown again.
 * Initialize or RebindPhysicalV60 must run before Update, because Data, agent and the renderers
 * are only assigned there.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// Unity adds a Collider and a NavMeshAgent whenever this component is added. Initialize can
    /// therefore use the agent straight away, while most other paths still check it for null
    /// because RebindPhysicalV60 and offscreen mode disable it.
    /// </summary>
    [RequireComponent(typeof(Collider), typeof(NavMeshAgent))]
    public sealed class RtsUnit : MonoBehaviour, ICombatTarget
    {
        /// <summary>
        /// The kind of player order a snapshot holds. CapturePersistentCommandV30 picks the first
        /// matching kind in a fixed priority (Attack, Gather, Repair, Farm, Guard, AttackMove,
        /// Patrol, Move). None means no snapshot is held.
        /// </summary>
        private enum PersistentOrderKindV30
        {
            None = 0,
            Move = 1,
            Attack = 2,
            Gather = 3,
            Repair = 4,
            Farm = 5,
            Guard = 6,
            AttackMove = 7,
            Patrol = 8
        }

        /// <summary>
        /// PlayerPrefs key holding the default auto-gather preference as 1 or 0.
        /// DefaultAutoResourceGatherEnabled reads it and SetDefaultAutoResourceGather writes it.
        /// </summary>
        private const string AutoResourceDefaultKey = "RTS.Worker.AutoResource.Default";
        /// <summary>
        /// Squared and compared against the closest point on the farm collider, so a worker within
        /// 1.5 units of the farm's edge counts as arrived, whatever the farm's size.
        /// </summary>
        private const float FarmArrivalDistance = 1.5f;
        /// <summary>
        /// Lower bound for the agent's stopping distance on gather approaches. A data stopping
        /// distance of 0.15 becomes 0.35.
        /// </summary>
        private const float ResourceArrivalDistance = 0.35f;
        /// <summary>
        /// Extra slack added to the stopping distance before a stalled gatherer counts as still
        /// wanting to move. It keeps workers standing at a node from being treated as stuck.
        /// </summary>
        private const float ResourceRecoveryDistance = 0.8f;
        /// <summary>
        /// Used after BeginReturnResources finds no compatible drop-off. Update will not try
        /// another return until this many seconds have passed, so it does not scan every building
        /// each frame.
        /// </summary>
        private const float DropOffRetryDelaySeconds = 2.5f;
        /// <summary>
        /// Radius around resourceClusterAnchor. FindNearestResource prefers nodes inside it, which
        /// keeps a worker on its local patch while that patch has any non-depleted node.
        /// </summary>
        private const float WorkerClusterRadius = 14f;
        /// <summary>
        /// QueueMoveTo silently ignores new waypoints once the queue holds this many.
        /// </summary>
        private const int MaxQueuedWaypoints = 12;
        /// <summary>
        /// Default search radius for TryAssignNearbyConstruction, measured from the worker's
        /// current position.
        /// </summary>
        private const float BuildingSearchRadius = 36f;
        /// <summary>
        /// Added to the building's collider half-extents to form the ellipse that
        /// GetRepairApproachPoint spreads builders around. The ring radius is never less than 1.5.
        /// </summary>
        private const float WorkerWorkRingPadding = 0.95f;
        private const float WorkerWorkSampleDistance = 2.5f;
        private const float WorkerGroundFallbackSampleDistance = 3f;
        /// <summary>
        /// Auto-assigned repairs of finished buildings stop once the owning economy holds this much
        /// wood or less. Player repair orders and construction are not affected.
        /// </summary>
        private const int AutoRepairWoodReserve = 80;
        private const float BuildingArrivalDistance = 1.65f;
        /// <summary>
        /// Seconds between construction or repair ticks of a single worker in UpdateRepair.
        /// </summary>
        private const float BuildingWorkInterval = 0.5f;
        /// <summary>
        /// Builders within this distance of the building's centre count toward the shared-work
        /// divisor in UpdateRepair.
        /// </summary>
        private const float BuildingWorkerContributionRadius = 7f;
        private const float GuardEnemySearchRadius = 11f;
        /// <summary>
        /// Squared distance, so a guard that has drifted more than 5 units from its building walks
        /// back when no enemy is near.
        /// </summary>
        private const float GuardReturnDistanceSq = 25f;

        /// <summary>
        /// One counter shared by all instances. Initialize and RebindPhysicalV60 each take a fresh
        /// value, so a rebound unit gets a new UnitId rather than keeping its old one.
        /// </summary>
        private static int nextId = 1;
        private NavMeshAgent agent;
        private Collider ownCollider;
        private Renderer bodyRenderer;
        private GameObject selectionRing;
        private Color baseColor;
        /// <summary>
        /// Paired with gatherEconomy. Most gathering logic needs both to be set, and
        /// CancelGathering clears both.
        /// </summary>
        private ResourceNode gatherTarget;
        private PlayerEconomy gatherEconomy;
        /// <summary>
        /// Drifts toward each node FindNearestResource picks (35% per pick), so a worker's
        /// preferred patch follows where it has actually been working.
        /// </summary>
        private Vector3 resourceClusterAnchor;
        private bool hasResourceClusterAnchor;
        /// <summary>
        /// Next game time at which a harvest may happen. AssignGather sets it to 0 so the first
        /// harvest on arrival is immediate.
        /// </summary>
        private float nextGatherTime;
        /// <summary>
        /// The stuck detector in CheckWorkerGatherRecovery uses these: the next check time, when a
        /// continuous stall began (0 when not stalled), and the position sampled at the last check.
        /// </summary>
        private float nextWorkerRecoveryCheck;
        private float workerStuckSince;
        private Vector3 workerRecoveryPosition;
        /// <summary>
        /// Earliest time Update may call BeginReturnResources again after a failed drop-off search.
        /// </summary>
        private float nextDropOffRetry;
        private int carriedAmount;
        /// <summary>
        /// The resource kind of the current cargo. It is set only when a harvest starts with an
        /// empty load, and it decides which buildings accept the drop-off.
        /// </summary>
        private ResourceType carriedType;
        /// <summary>
        /// True while the worker is walking cargo to dropOffTarget. In Update it outranks farming,
        /// guarding, target search and gathering.
        /// </summary>
        private bool returningResources;
        private RtsBuilding dropOffTarget;
        private RtsBuilding farmTarget;
        private RtsBuilding garrisonHost;
        private bool isGarrisoned;
        /// <summary>
        /// The position before entering a garrison. SavePosition reports it while garrisoned, since
        /// the transform stays wherever the unit was hidden.
        /// </summary>
        private Vector3 preGarrisonPosition;
        /// <summary>
        /// Buildings still to construct after the current repairTarget. AdvanceConstructionChain
        /// consumes it and skips entries that have finished or been destroyed.
        /// </summary>
        private readonly Queue<RtsBuilding> constructionChain = new Queue<RtsBuilding>();
        private GameObject cargoVisual;
        private PlayerEconomy owningEconomy;
        /// <summary>
        /// The same object viewed as a Unity object and as a combat interface. AssignAttackInternal
        /// sets both together and CancelCombat clears both together. Update checks
        /// attackTargetObject first because Unity's overloaded null test catches a destroyed
        /// target.
        /// </summary>
        private MonoBehaviour attackTargetObject;
        private ICombatTarget attackTarget;
        private float nextAttackTime;
        private float nextTargetSearchTime;
        private float nextRepathTime;
        private float nextKiteTime;
        /// <summary>
        /// True for targets the unit picked itself (target search or guard scan). Only these can be
        /// broken by the leash in ShouldBreakAutoEngagement. CapturePersistentCommandV30 never
        /// snapshots them.
        /// </summary>
        private bool attackTargetAutoAcquired;
        /// <summary>
        /// Where an automatic engagement started: the guarded building's position, or the unit's
        /// own position. The leash and the Defensive return-to-anchor both measure from it.
        /// </summary>
        private Vector3 engagementAnchor;
        private bool hasEngagementAnchor;
        private WorldHealthBar healthBar;
        private bool attackMove;
        /// <summary>
        /// Set for attack-moves issued by AssignAutoCounterPush. ReleaseAutoCounterPush only
        /// cancels these, and snapshots ignore them.
        /// </summary>
        private bool attackMoveAutoAssigned;
        private Vector3 attackMoveDestination;
        private RtsBuilding repairTarget;
        private bool repairAutoAssigned;
        /// <summary>
        /// When true, a worker that finishes or loses its build target searches for other
        /// unfinished buildings nearby. Player build and repair orders set it; auto-repair clears
        /// it.
        /// </summary>
        private bool continueNearbyConstruction;
        /// <summary>
        /// A fixed spot on the work ring around repairTarget. It is cached so a worker keeps the
        /// same spot instead of recomputing it each frame, and it is recomputed only when
        /// hasRepairApproachPoint is false.
        /// </summary>
        private Vector3 repairApproachPoint;
        private bool hasRepairApproachPoint;
        private float nextRepairTime;
        /// <summary>
        /// Permanent damage factor. Level-ups add 0.1 per level, and the elite and commander setups
        /// multiply it.
        /// </summary>
        private float damageMultiplier = 1f;
        private float battleCryMultiplier = 1f;
        private float battleCryUntil;
        /// <summary>
        /// Permanent max-health factor, raised by ConfigureElite and ConfigureCommander.
        /// </summary>
        private float maxHealthMultiplier = 1f;
        private bool patrolActive;
        private Vector3 patrolStart;
        /// <summary>
        /// patrolStart is recorded with y forced to 0. patrolToEnd chooses which of the two points
        /// is the current leg's goal.
        /// </summary>
        private Vector3 patrolEnd;
        private bool patrolToEnd;
        private RtsBuilding guardTarget;
        private bool guardAutoAssigned;
        private float nextGuardScan;
        /// <summary>
        /// Seconds of fast movement built up by a charge-capable unit. At 2 it sets chargeReady,
        /// and the next hit in GetAttackDamage spends both.
        /// </summary>
        private float chargeMeter;
        private bool chargeReady;
        /// <summary>
        /// Timed armor bonus from ApplyHeroGuard or ApplyTownBell. While defenseUntil is in the
        /// future, Update also skips automatic target search.
        /// </summary>
        private float defenseBonus;
        private float defenseUntil;
        private float nextHealTime;
        /// <summary>
        /// While in the future, the worker reports IsEmergencyRetreating and is left out of idle
        /// and auto-build reassignment.
        /// </summary>
        private float emergencyRetreatUntil;
        private readonly Queue<Vector3> moveWaypoints = new Queue<Vector3>();
        /// <summary>
        /// Set by TrySetSafeDestination when it is asked to remember the command. Stuck recovery,
        /// offscreen movement and snapshot capture all read it as the unit's current move goal.
        /// </summary>
        private Vector3 lastCommandDestination;
        private bool hasCommandDestination;
        private Vector3 formationFacing;
        private bool hasFormationFacing;
        /// <summary>
        /// Stuck detection for plain move commands in UpdateCommandMovementRecovery: the next check
        /// time, when a stall began, and the position at the last check.
        /// </summary>
        private float nextMovementRecoveryCheck;
        private float commandStuckSince;
        private Vector3 commandRecoveryPosition;
        /// <summary>
        /// Timed multipliers for hero aura, army formation speed, supply, terrain and ambush.
        /// Update resets each group to neutral once its deadline passes.
        /// </summary>
        private float heroAuraDamageMultiplier = 1f;
        private float heroAuraArmorBonus;
        private float heroAuraUntil;
        private float armyFormationSpeedUntil;
        private float supplyDamageMultiplier = 1f;
        private float supplySpeedMultiplier = 1f;
        private float supplyUntil;
        private float terrainDamageMultiplier = 1f;
        private float terrainSpeedMultiplier = 1f;
        private float terrainUntil;
        private float ambushDamageMultiplier = 1f;
        private float ambushUntil;
        private bool offscreenSimulationV28;
        /// <summary>
        /// Parallel arrays. Each bool records whether the matching renderer or collider was enabled
        /// on entering offscreen mode, so leaving restores the exact earlier states.
        /// </summary>
        private Renderer[] offscreenRenderersV28;
        private bool[] offscreenRendererStatesV28;
        private Collider[] offscreenCollidersV28;
        private bool[] offscreenColliderStatesV28;
        /// <summary>
        /// The snapshot of the player's order kept while offscreen. persistentOrderSerialV30 counts
        /// captures and appears only in the log. nextPersistentOrderDiagV30 limits TICK log lines
        /// to one every 2 unscaled seconds.
        /// </summary>
        private PersistentOrderKindV30 persistentOrderKindV30;
        private Vector3 persistentOrderDestinationV30;
        private MonoBehaviour persistentOrderTargetV30;
        private uint persistentOrderSerialV30;
        private float nextPersistentOrderDiagV30;
        private string persistentOrderRegionV30 = string.Empty;
        /// <summary>
        /// Set by ReturnResourcesAndRest. After the next deposit the worker drops its gather target
        /// and stands still instead of going back to the node.
        /// </summary>
        private bool restAfterDropoff;
        /// <summary>
        /// Default terrain name. Update puts this same string back once terrainUntil passes.
        /// </summary>
        public string TacticalTerrainName { get; private set; } = "Đồng Bằng";
        public float Morale01 { get; private set; } = 1f;
        public bool IsHiddenInAmbush { get; private set; }
        public bool IsOffscreenSimulationV28 => offscreenSimulationV28;
        private string offscreenRegionV28 = string.Empty;
        public string PersistentOrderNameV30
        {
            get { return persistentOrderKindV30.ToString(); }
        }
        public string PersistentOrderRegionV30
        {
            get { return persistentOrderRegionV30; }
        }
        public bool HasPersistentOrderSnapshotV30
        {
            get { return persistentOrderKindV30 != PersistentOrderKindV30.None; }
        }
        /// <summary>
        /// Records what the unit is doing so the order can be replayed after a region change. The
        /// first matching branch wins. Units that are dead or garrisoned clear their snapshot
        /// instead.
        /// </summary>
        public void CapturePersistentCommandV30(string regionId)
        {
            if (!IsAlive || isGarrisoned)
            {
                ClearPersistentCommandV30("not-alive");
                return;
            }
            PersistentOrderKindV30 next = PersistentOrderKindV30.None;
            MonoBehaviour target = null;
            Vector3 dest = transform.position;
            // Only player-issued attacks are captured. Targets picked automatically fall through
            // to the lower-priority orders.
            if (attackTargetObject != null && attackTarget != null && attackTarget.IsAlive && !attackTargetAutoAcquired)
            {
                next = PersistentOrderKindV30.Attack;
                target = attackTargetObject;
                dest = attackTarget.CombatPosition;
            }
            else if (gatherTarget != null && gatherEconomy != null)
            {
                next = PersistentOrderKindV30.Gather;
                target = gatherTarget;
                dest = gatherTarget.transform.position;
            }
            else if (repairTarget != null)
            {
                next = PersistentOrderKindV30.Repair;
                target = repairTarget;
                dest = repairTarget.transform.position;
            }
            else if (farmTarget != null)
            {
                next = PersistentOrderKindV30.Farm;
                target = farmTarget;
                dest = farmTarget.transform.position;
            }
            else if (guardTarget != null && !guardAutoAssigned)
            {
                next = PersistentOrderKindV30.Guard;
                target = guardTarget;
                dest = guardTarget.transform.position;
            }
            else if (attackMove && !attackMoveAutoAssigned)
            {
                next = PersistentOrderKindV30.AttackMove;
                dest = attackMoveDestination;
            }
            else if (patrolActive)
            {
                next = PersistentOrderKindV30.Patrol;
                dest = patrolToEnd ? patrolEnd : patrolStart;
            }
            else if (hasCommandDestination)
            {
                next = PersistentOrderKindV30.Move;
                dest = lastCommandDestination;
            }
            if (next == PersistentOrderKindV30.None)
            {
                // Keep the last valid snapshot during temporary command interruptions.
                return;
            }
            // Each successful capture overwrites the earlier snapshot and raises the serial by
            // one. A capture that finds no order keeps the older snapshot.
            persistentOrderKindV30 = next;
            persistentOrderDestinationV30 = dest;
            persistentOrderTargetV30 = target;
            // A null region becomes empty. Tick and Resume treat an empty stored region as
            // matching any region.
            persistentOrderRegionV30 = regionId ?? string.Empty;
            persistentOrderSerialV30++;
            Debug.Log($"[MultiMap Command V30] SNAPSHOT • unit={UnitId} • order={persistentOrderKindV30} • region={persistentOrderRegionV30} • serial={persistentOrderSerialV30} • dest={persistentOrderDestinationV30}");
        }
        /// <summary>
        /// Resets the kind, target and region but leaves persistentOrderDestinationV30 as it was.
        /// ResumePersistentCommandSnapshotV30 clears first and reads the destination afterwards, so
        /// it relies on this.
        /// </summary>
        public void ClearPersistentCommandV30(string reason)
        {
            if (persistentOrderKindV30 != PersistentOrderKindV30.None)
            {
                Debug.Log($"[MultiMap Command V30] CLEAR • unit={UnitId} • order={persistentOrderKindV30} • region={persistentOrderRegionV30} • reason={reason}");
            }
            persistentOrderKindV30 = PersistentOrderKindV30.None;
            persistentOrderTargetV30 = null;
            persistentOrderRegionV30 = string.Empty;
        }
        /// <summary>
        /// Called when a unit arrives through a passage. It drops the snapshot and any move state,
        /// then stamps the new region. The kind stays None, so HasPersistentOrderSnapshotV30 is
        /// false afterwards.
        /// </summary>
        public void CompletePassageTransferV30(string destinationRegion)
        {
            ClearPersistentCommandV30("passage-arrival");
            hasCommandDestination = false;
            moveWaypoints.Clear();
            commandStuckSince = 0f;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.ResetPath();
            }
            persistentOrderRegionV30 = destinationRegion ?? string.Empty;
        }
        /// <summary>
        /// Advances the snapshot order by moving the transform directly, with no NavMesh. It
        /// returns true when it handled the order this frame, and false when there is no snapshot,
        /// the unit is dead, or the stored region is another one (compared case-insensitively).
        /// </summary>
        public bool TickPersistentCommandSnapshotV30(string regionId)
        {
            if (!IsAlive || persistentOrderKindV30 == PersistentOrderKindV30.None)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(persistentOrderRegionV30) && !string.Equals(persistentOrderRegionV30, regionId ?? string.Empty, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Floor on the frame time, so a zero-delta frame still gives a small positive step.
            float dt = Mathf.Max(0.001f, Time.deltaTime);
            // While the snapshot target object still exists (Unity null test), the goal follows
            // its live position. Otherwise the stored destination is used.
            MonoBehaviour targetObj = persistentOrderTargetV30;
            ICombatTarget combatTarget = targetObj as ICombatTarget;
            Vector3 target = persistentOrderDestinationV30;
            if (targetObj != null)
            {
                target = targetObj.transform.position;
            }
            if (persistentOrderKindV30 == PersistentOrderKindV30.Attack)
            {
                if (combatTarget == null || !combatTarget.IsAlive)
                {
                    ClearPersistentCommandV30("attack-target-gone");
                    CancelCombat();
                    return false;
                }
                // Flattened to the horizontal plane, so a height difference never counts toward
                // range or movement.
                Vector3 delta = Vector3.ProjectOnPlane(combatTarget.CombatPosition - transform.position, Vector3.up);
                float combatDistance = delta.magnitude;
                float desiredRange = Mathf.Max(0.35f, Data.attackRange);
                // Starts closing in only beyond 92% of range and stops at 88%. With range 5 the
                // unit moves when farther than 4.6, and its step is capped at distance minus 4.4,
                // so it settles inside range and does not jitter at the edge.
                if (combatDistance > desiredRange * 0.92f)
                {
                    if (delta.sqrMagnitude > 0.0001f)
                    {
                        // Each step is the smaller of speed times frame time and the distance left
                        // to the 88% mark, so it never overshoots.
                        Vector3 step = delta.normalized * Mathf.Min(Mathf.Max(0.1f, Data.moveSpeed) * dt, Mathf.Max(0f, combatDistance - desiredRange * 0.88f));
                        transform.position += step;
                    }
                }
                else if (Time.time >= nextAttackTime)
                {
                    // Cooldown floor of 0.05 s, so a zero cooldown still limits hits to one per
                    // frame at most.
                    nextAttackTime = Time.time + Mathf.Max(0.05f, Data.attackCooldown);
                    // GetAttackDamage spends a ready cavalry charge and any ambush bonus, so an
                    // offscreen hit uses them up exactly as an onscreen one would.
                    float resolvedDamage = CombatBalance.ResolveDamage(GetAttackDamage(), DamageType, combatTarget);
                    RtsBuilding targetBuilding = combatTarget as RtsBuilding;
                    // Siege units hitting a building use the siege damage path at factor 1. Other
                    // building hits pass this unit as attacker, and unit targets take the resolved
                    // amount directly.
                    if (Role == RtsUnitRole.Siege && targetBuilding != null)
                    {
                        targetBuilding.TakeSiegeDamage(resolvedDamage, this, 1f);
                    }
                    else if (targetBuilding != null)
                    {
                        targetBuilding.TakeDamage(resolvedDamage, this);
                    }
                    else
                    {
                        combatTarget.TakeDamage(resolvedDamage);
                    }
                }
            }
            else
            {
                Vector3 delta = Vector3.ProjectOnPlane(target - transform.position, Vector3.up);
                // Arrival radius: stopping distance plus 0.2, with a floor of 0.35. A stopping
                // distance of 0.15 gives 0.35, and 0.5 gives 0.7.
                float stop = Mathf.Max(0.35f, Data.stoppingDistance + 0.2f);
                if (delta.magnitude <= stop)
                {
                    // Only Move and AttackMove finish on arrival. They snap onto the goal's x and
                    // z and clear the snapshot. Other kinds, such as Guard or Gather, stay on the
                    // snapshot and keep holding position.
                    if (persistentOrderKindV30 == PersistentOrderKindV30.Move || persistentOrderKindV30 == PersistentOrderKindV30.AttackMove)
                    {
                        transform.position = new Vector3(target.x, transform.position.y, target.z);
                        ClearPersistentCommandV30("destination-reached");
                        hasCommandDestination = false;
                    }
                }
                else if (delta.sqrMagnitude > 0.0001f)
                {
                    transform.position += delta.normalized * Mathf.Min(Mathf.Max(0.1f, Data.moveSpeed) * dt, delta.magnitude);
                }
            }
            // Unscaled time keeps this diagnostic going at one line every 2 s even while the game
            // is paused.
            if (Time.unscaledTime >= nextPersistentOrderDiagV30)
            {
                nextPersistentOrderDiagV30 = Time.unscaledTime + 2f;
                Debug.Log($"[MultiMap Command V30] TICK • unit={UnitId} • order={persistentOrderKindV30} • region={regionId} • pos={transform.position} • dest={target}");
            }
            return true;
        }
        /// <summary>
        /// Turns a snapshot back into a real NavMesh order. It leaves offscreen mode first, because
        /// RecoverAgentToNavMesh is what re-enables the agent that offscreen mode disabled. Returns
        /// false when there is nothing to resume, the region does not match, or no NavMesh is
        /// nearby.
        /// </summary>
        public bool ResumePersistentCommandSnapshotV30(string regionId)
        {
            if (persistentOrderKindV30 == PersistentOrderKindV30.None)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(persistentOrderRegionV30) && !string.Equals(persistentOrderRegionV30, regionId ?? string.Empty, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (offscreenSimulationV28)
            {
                SetOffscreenSimulationV28(false, regionId);
            }
            if (!RecoverAgentToNavMesh()) return false;
            // Kind and target are copied before clearing because the clear nulls the target. The
            // destination survives the clear and is read below.
            PersistentOrderKindV30 kind = persistentOrderKindV30;
            MonoBehaviour snapshotTarget = persistentOrderTargetV30;
            ClearPersistentCommandV30("resumed");
            switch (kind)
            {
                case PersistentOrderKindV30.Move:
                    hasCommandDestination = true;
                    lastCommandDestination = persistentOrderDestinationV30;
                    // TrySetSafeDestination also sets hasCommandDestination and
                    // lastCommandDestination, so the two lines above only matter if the
                    // destination cannot be set.
                    return TrySetSafeDestination(persistentOrderDestinationV30, 8f);
                case PersistentOrderKindV30.AttackMove:
                    attackMove = true; attackMoveAutoAssigned = false; attackMoveDestination = persistentOrderDestinationV30;
                    hasCommandDestination = true; lastCommandDestination = persistentOrderDestinationV30;
                    return TrySetSafeDestination(persistentOrderDestinationV30, 8f);
                case PersistentOrderKindV30.Attack:
                    // Target-based orders reissue only while their target still exists. A missing
                    // or dead target breaks out to the final false.
                    if (snapshotTarget is ICombatTarget attack && attack.IsAlive) { AssignAttack(attack); return true; }
                    break;
                case PersistentOrderKindV30.Gather:
                    // Gather also needs gatherEconomy to survive the offscreen stay. Nothing in
                    // the offscreen path clears it.
                    if (snapshotTarget is ResourceNode node && gatherEconomy != null) { AssignGather(node, gatherEconomy); return true; }
                    break;
                case PersistentOrderKindV30.Repair:
                    if (snapshotTarget is RtsBuilding building) { AssignRepair(building); return true; }
                    break;
                case PersistentOrderKindV30.Farm:
                    if (snapshotTarget is RtsBuilding farm) { AssignFarmWork(farm); return true; }
                    break;
                case PersistentOrderKindV30.Guard:
                    if (snapshotTarget is RtsBuilding guard) { AssignGuard(guard); return true; }
                    break;
                case PersistentOrderKindV30.Patrol:
                    // The patrol starts again from where the unit now stands, heading to the
                    // stored destination, which is whichever leg it was on when captured.
                    AssignPatrol(persistentOrderDestinationV30); return true;
            }
            return false;
        }
        /// <summary>
        /// Switches offscreen mode. Asking for the current state only refreshes the region (when
        /// hidden). Entering snapshots the order, then turns off every child renderer and collider,
        /// inactive ones included, and disables the agent. Leaving restores only renderers and
        /// colliders; the agent comes back through RecoverAgentToNavMesh.
        /// </summary>
        public void SetOffscreenSimulationV28(bool hidden, string regionId)
        {
            if (hidden == offscreenSimulationV28)
            {
                if (hidden) offscreenRegionV28 = regionId ?? string.Empty;
                return;
            }
            offscreenSimulationV28 = hidden;
            offscreenRegionV28 = regionId ?? string.Empty;
            if (hidden)
            {
                // Captured before the agent is disabled. The snapshot reads task fields only, but
                // it must happen while the unit still counts as alive and ungarrisoned.
                CapturePersistentCommandV30(regionId);
                offscreenRenderersV28 = GetComponentsInChildren<Renderer>(true);
                offscreenRendererStatesV28 = new bool[offscreenRenderersV28.Length];
                for (int i = 0; i < offscreenRenderersV28.Length; i++)
                {
                    Renderer r = offscreenRenderersV28[i];
                    if (r == null) continue;
                    offscreenRendererStatesV28[i] = r.enabled;
                    r.enabled = false;
                }
                offscreenCollidersV28 = GetComponentsInChildren<Collider>(true);
                offscreenColliderStatesV28 = new bool[offscreenCollidersV28.Length];
                for (int i = 0; i < offscreenCollidersV28.Length; i++)
                {
                    Collider c = offscreenCollidersV28[i];
                    if (c == null) continue;
                    offscreenColliderStatesV28[i] = c.enabled;
                    c.enabled = false;
                }
                if (agent != null && agent.enabled)
                {
                    // Unity only allows isStopped on an agent placed on a NavMesh, so the stop is
                    // guarded before the agent is turned off.
                    if (agent.isOnNavMesh) agent.isStopped = true;
                    agent.enabled = false;
                }
                if (selectionRing != null) selectionRing.SetActive(false);
                Debug.Log($"[MultiMap Command V28] OFFSCREEN ENTER • unit={UnitId} • command={CurrentCommandName} • region={offscreenRegionV28}");
                return;
            }
            if (offscreenRenderersV28 != null && offscreenRendererStatesV28 != null)
            {
                // Restored by index and bounded by both array lengths. A renderer destroyed while
                // hidden is skipped, and its saved state is ignored.
                for (int i = 0; i < offscreenRenderersV28.Length && i < offscreenRendererStatesV28.Length; i++)
                    if (offscreenRenderersV28[i] != null) offscreenRenderersV28[i].enabled = offscreenRendererStatesV28[i];
            }
            if (offscreenCollidersV28 != null && offscreenColliderStatesV28 != null)
            {
                for (int i = 0; i < offscreenCollidersV28.Length && i < offscreenColliderStatesV28.Length; i++)
                    if (offscreenCollidersV28[i] != null) offscreenCollidersV28[i].enabled = offscreenColliderStatesV28[i];
            }
            Debug.Log($"[MultiMap Command V28] OFFSCREEN EXIT • unit={UnitId} • command={CurrentCommandName} • region={offscreenRegionV28}");
            offscreenRegionV28 = string.Empty;
        }
        /// <summary>
        /// True when the unit has anything worth simulating while its region is hidden: a snapshot,
        /// a player-issued attack, a move goal, or a worker task.
        /// </summary>
        public bool HasPersistentIssuedOrderV29
        {
            get
            {
                if (!IsAlive || isGarrisoned) return false;
                if (HasPersistentOrderSnapshotV30) return true;
                if (attackTargetObject != null && attackTarget != null && attackTarget.IsAlive && !attackTargetAutoAcquired) return true;
                if (hasCommandDestination) return true;
                if (gatherTarget != null || repairTarget != null || returningResources || farmTarget != null) return true;
                return false;
            }
        }
        /// <summary>
        /// Used by outside region logic to force hidden mode. If already hidden it only moves the
        /// unit to the given region.
        /// </summary>
        public void EnsureExternalOffscreenModeV29(string regionId)
        {
            if (!offscreenSimulationV28) SetOffscreenSimulationV28(true, regionId);
            else offscreenRegionV28 = regionId ?? string.Empty;
        }
        /// <summary>
        /// Runs the snapshot tick when possible. When there is no snapshot, or the tick declines
        /// (for example because of a region mismatch or a dead attack target), it falls back to the
        /// direct offscreen attack and move simulation.
        /// </summary>
        public void TickPersistentIssuedOrderExternalV29()
        {
            if (!HasPersistentIssuedOrderV29) return;
            if (HasPersistentOrderSnapshotV30 && TickPersistentCommandSnapshotV30(offscreenRegionV28)) return;
            TickOffscreenCommandV28();
        }
        private float nextOffscreenDiagnosticV28;
        /// <summary>
        /// Direct simulation while hidden. A live player-issued attack comes first, then a pending
        /// move goal. Worker tasks are not advanced here. It returns at once unless offscreen mode
        /// is on and Data is set.
        /// </summary>
        private void TickOffscreenCommandV28()
        {
            if (!offscreenSimulationV28 || !IsAlive || Data == null) return;
            if (attackTargetObject != null && attackTarget != null && attackTarget.IsAlive && !attackTargetAutoAcquired)
            {
                Vector3 delta = Vector3.ProjectOnPlane(attackTarget.CombatPosition - transform.position, Vector3.up);
                float combatDistance = delta.magnitude;
                float desiredRange = Mathf.Max(0.35f, Data.attackRange);
                if (combatDistance > desiredRange * 0.92f)
                {
                    float simulatedMoveSpeed = Mathf.Max(0.1f, Data.moveSpeed);
                    float step = simulatedMoveSpeed * Time.deltaTime;
                    if (delta.sqrMagnitude > 0.0001f)
                    {
                        // Same 92%/88% band as the snapshot tick. The unit also turns toward the
                        // target at up to 720 degrees per second.
                        Vector3 simulatedStep = delta.normalized * Mathf.Min(step, Mathf.Max(0f, combatDistance - desiredRange * 0.88f));
                        transform.position += simulatedStep;
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 720f * Time.deltaTime);
                    }
                }
                else if (Time.time >= nextAttackTime)
                {
                    nextAttackTime = Time.time + Mathf.Max(0.05f, Data.attackCooldown);
                    // Liveness is sampled before the hit, so experience goes only to the unit
                    // whose hit turned a living target dead.
                    bool targetWasAlive = attackTarget.IsAlive;
                    float resolvedDamage = CombatBalance.ResolveDamage(GetAttackDamage(), DamageType, attackTarget);
                    RtsBuilding targetBuilding = attackTarget as RtsBuilding;
                    if (Role == RtsUnitRole.Siege && targetBuilding != null)
                    {
                        SiegeEngineSpecialization spec = GetComponent<SiegeEngineSpecialization>();
                        // A SiegeEngineSpecialization component, if present, may change building
                        // damage and is told about each hit. This matches the onscreen path in
                        // UpdateCombat.
                        float modifiedDamage = spec != null ? spec.ModifyBuildingDamage(targetBuilding, resolvedDamage) : resolvedDamage;
                        targetBuilding.TakeSiegeDamage(modifiedDamage, this, 1f);
                        if (spec != null) spec.OnBuildingHit(targetBuilding, modifiedDamage);
                    }
                    else if (targetBuilding != null)
                    {
                        targetBuilding.TakeDamage(resolvedDamage, this);
                    }
                    else
                    {
                        attackTarget.TakeDamage(resolvedDamage);
                    }
                    if (targetWasAlive && !attackTarget.IsAlive) AwardExperience(35);
                }
                if (Time.unscaledTime >= nextOffscreenDiagnosticV28)
                {
                    nextOffscreenDiagnosticV28 = Time.unscaledTime + 2f;
                    Debug.Log($"[MultiMap Command V28] OFFSCREEN ATTACK • unit={UnitId} • target={attackTargetObject.name} • alive={attackTarget.IsAlive} • distance={combatDistance:F1} • region={offscreenRegionV28}");
                }
                return;
            }
            if (hasCommandDestination)
            {
                Vector3 delta = Vector3.ProjectOnPlane(lastCommandDestination - transform.position, Vector3.up);
                float distance = delta.magnitude;
                // Within 0.35 units the unit snaps onto the goal and drops it, so a later region
                // resume will not re-path to a point it already reached.
                if (distance <= 0.35f)
                {
                    transform.position = new Vector3(lastCommandDestination.x, transform.position.y, lastCommandDestination.z);
                    hasCommandDestination = false;
                }
                else
                {
                    float simulatedMoveSpeed = Mathf.Max(0.1f, Data.moveSpeed);
                    float step = simulatedMoveSpeed * Time.deltaTime;
                    transform.position += delta.normalized * Mathf.Min(step, distance);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 720f * Time.deltaTime);
                }
                if (Time.unscaledTime >= nextOffscreenDiagnosticV28)
                {
                    nextOffscreenDiagnosticV28 = Time.unscaledTime + 2f;
                    Debug.Log($"[MultiMap Command V28] OFFSCREEN MOVE • unit={UnitId} • remaining={distance:F1} • region={offscreenRegionV28}");
                }
            }
        }
        /// <summary>
        /// Reactivates a unit after its region becomes visible. A matching snapshot is resumed
        /// first. Otherwise the unit leaves offscreen mode, goes back onto the NavMesh, and
        /// continues its live state: attack, worker task, move goal, or guard, attack-move or
        /// patrol, in that order.
        /// </summary>
        public bool ResumePersistentCommandAfterRegionMaterializedV27()
        {
            if (!IsAlive || isGarrisoned) return false;
            if (HasPersistentOrderSnapshotV30 && ResumePersistentCommandSnapshotV30(offscreenRegionV28)) return true;
            if (offscreenSimulationV28)
            {
                SetOffscreenSimulationV28(false, offscreenRegionV28);
            }
            if (!RecoverAgentToNavMesh()) return false;
            // Safe here because RecoverAgentToNavMesh has just returned true, which means the
            // agent is enabled and on the mesh.
            agent.isStopped = false;
            agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            if (attackTargetObject != null && attackTarget != null && attackTarget.IsAlive)
            {
                // Zeroing the repath timer lets UpdateCombat set a path to the target on the very
                // next frame.
                nextRepathTime = 0f;
                return true;
            }
            if (gatherTarget != null || repairTarget != null || returningResources || farmTarget != null)
            {
                // Those workers already have explicit navmesh tasks. Do not force-cancel them.
                return true;
            }
            if (hasCommandDestination)
            {
                // The sample radius of 6 tolerates a saved goal that drifted slightly off the
                // mesh.
                return TrySetSafeDestination(lastCommandDestination, 6f);
            }
            ResumePersistentOrder();
            return true;
        }
        /// <summary>
        /// Both read game settings on each access. The interval has a floor of 0.05 s (default
        /// 1.25) and the amount has a floor of 1 (default 5).
        /// </summary>
        private static float BaseGatherInterval => Mathf.Max(0.05f, ThreeKingdomsGameData.GetSettingFloat("worker.gather_interval_seconds", 1.25f));
        private static int GatherAmount => Mathf.Max(1, ThreeKingdomsGameData.GetSettingInt("worker.gather_amount", 5));

        public int UnitId { get; private set; }
        public int CombatId => UnitId;
        public RtsTeam Team { get; private set; }
        public bool IsSelected { get; private set; }
        public float Health { get; private set; }
        public RtsUnitData Data { get; private set; }
        /// <summary>
        /// Exists is only health above zero. IsAlive also excludes garrisoned units, so other units
        /// stop targeting them while Update still keeps them around.
        /// </summary>
        public bool Exists => Health > 0f;
        public bool IsAlive => Health > 0f && !isGarrisoned;
        public bool IsGarrisoned => isGarrisoned;
        public RtsBuilding GarrisonHost => garrisonHost;
        /// <summary>
        /// Garrisoned units report where they stood before entering, not the hidden transform.
        /// </summary>
        public Vector3 SavePosition => isGarrisoned ? preGarrisonPosition : transform.position;
        public Vector3 CombatPosition => transform.position;
        public RtsUnitRole Role => Data.role;
        public RtsDamageType DamageType => CombatBalance.GetDamageType(Role);
        public RtsArmorClass ArmorClass => CombatBalance.GetArmorClass(Role);
        public float DisplayAttackPower => Data != null ? Data.attackDamage * damageMultiplier : 0f;
        public float DisplayDefensePower => Data != null ? Data.armor + defenseBonus + heroAuraArmorBonus : 0f;
        public float DisplayAttackRange => Data != null ? Data.attackRange : 0f;
        /// <summary>
        /// Live agent speed once an agent exists, so buffs and terrain show up. Otherwise the base
        /// data speed.
        /// </summary>
        public float DisplayMoveSpeed => agent != null ? agent.speed : (Data != null ? Data.moveSpeed : 0f);
        /// <summary>
        /// Only workers gather, farm, build and repair. Data must already be set.
        /// </summary>
        public bool CanGather => Data.role == RtsUnitRole.Worker;
        public int CarriedAmount => carriedAmount;
        public ResourceType CarriedResource => carriedType;
        public ResourceNode GatherTarget => gatherTarget;
        public RtsBuilding FarmTarget => farmTarget;
        public bool IsGathering => gatherTarget != null && gatherEconomy != null && IsAlive;
        public bool IsFarming => farmTarget != null && farmTarget.IsAlive && IsAlive;
        public bool AutoResourceGatherEnabled => autoResourceGatherEnabled;
        private bool autoResourceGatherEnabled = true;
        /// <summary>
        /// How long a worker keeps searching for a replacement node of the same type after its node
        /// is depleted. When the window ends the worker goes into the stopped state.
        /// </summary>
        private const float ResourceRetargetWindowSecondsV104 = 10f;
        private bool resourceRetargetPendingV104;
        private ResourceType resourceRetargetTypeV104;
        private float resourceRetargetDeadlineV104;
        private float nextResourceRetargetAttemptV104;
        /// <summary>
        /// Set when the retarget window runs out. CurrentCommandName then shows Stop, and IsIdle
        /// and CanAutoBuildReassign return false until a new move, gather or stop order clears it.
        /// </summary>
        private bool workerResourceStoppedV104;
        /// <summary>
        /// A stored PlayerPrefs value wins. Otherwise the game setting decides, defaulting to true.
        /// </summary>
        public static bool DefaultAutoResourceGatherEnabled => PlayerPrefs.GetInt(AutoResourceDefaultKey, ThreeKingdomsGameData.GetSettingBool("worker.auto_resource_default", true) ? 1 : 0) != 0;
        /// <summary>
        /// Saves the preference at once. With applyExisting it also pushes the value to every
        /// player worker now in the scene.
        /// </summary>
        public static void SetDefaultAutoResourceGather(bool enabled, bool applyExisting)
        {
            PlayerPrefs.SetInt(AutoResourceDefaultKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            if (!applyExisting) return;
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>())
            {
                if (unit != null && unit.CanGather && unit.Team == RtsTeam.Player) unit.SetAutoResourceGather(enabled);
            }
        }
        /// <summary>
        /// Turning the option off also releases a depleted target when the worker carries nothing,
        /// so it stands still instead of waiting on an empty node.
        /// </summary>
        public void SetAutoResourceGather(bool enabled)
        {
            if (!CanGather) return;
            autoResourceGatherEnabled = enabled;
            if (!enabled && gatherTarget != null && gatherTarget.IsDepleted && carriedAmount <= 0)
            {
                gatherTarget = null; hasResourceClusterAnchor = false;
                if (agent != null && agent.isOnNavMesh) agent.ResetPath();
            }
        }
        /// <summary>
        /// Sets the flag with no side effects, for restoring saved state.
        /// </summary>
        public void RestoreAutoResourceGather(bool enabled)
        {
            if (CanGather) autoResourceGatherEnabled = enabled;
        }
        /// <summary>
        /// Base plus a per-age bonus, then the player's technology multiplier, then ten times for
        /// gold. Example: base 20, 5 per age, age 3 gives 30; a 1.2 multiplier rounds to 36; gold
        /// makes it 360. Gold applies when carrying gold or when targeting a gold node.
        /// </summary>
        public int CarryCapacity
        {
            get
            {
                int baseCapacity = Mathf.Max(1, ThreeKingdomsGameData.GetSettingInt("worker.carry_capacity_base", 20));
                int ageBonus = Mathf.Max(0, ThreeKingdomsGameData.GetSettingInt("worker.carry_capacity_per_age", 5));
                int effectiveCapacity = baseCapacity + (AgeProgressionController.Instance != null ? (AgeProgressionController.Instance.AgeLevel - 1) * ageBonus : 0);
                if (Team == RtsTeam.Player && WorkerAgriculturalTechnologyController.Instance != null)
                    effectiveCapacity = Mathf.RoundToInt(effectiveCapacity * WorkerAgriculturalTechnologyController.Instance.GetCarryCapacityMultiplier());
                if (carriedType == ResourceType.Gold || (gatherTarget != null && gatherTarget.Type == ResourceType.Gold))
                    effectiveCapacity *= 10;
                return Mathf.Max(1, effectiveCapacity);
            }
        }
        /// <summary>
        /// The faction health multiplier applies only to player units. Health is not rescaled when
        /// these factors change.
        /// </summary>
        public float MaxHealth => Data.maxHealth * maxHealthMultiplier * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetUnitHealthMultiplier(Role) : 1f);
        public RtsCombatStance Stance { get; private set; }
        public int Level { get; private set; } = 1;
        public int Experience { get; private set; }
        public bool IsElite { get; private set; }
        public bool IsCommander { get; private set; }

        public string ArmyHeroCode { get; private set; } = string.Empty;


        /// <summary>
        /// Stays -1 until Initialize sets 0 for player units and 1 for others. The setter clamps
        /// any value to 0 through 7.
        /// </summary>
        public int ForceSlotIndexV4 { get; private set; } = -1;

        public void SetForceSlotIndexV4(int slot)
        {
            ForceSlotIndexV4 = Mathf.Clamp(slot, 0, 7);
        }
        public bool IsInHeroArmy => !string.IsNullOrEmpty(ArmyHeroCode);
        public RtsBuilding RepairTarget => repairTarget;
        /// <summary>
        /// The queued buildings plus the one being built now, counted only while it is still under
        /// construction.
        /// </summary>
        public int ConstructionChainRemaining => constructionChain.Count + (repairTarget != null && repairTarget.IsUnderConstruction ? 1 : 0);
        public bool IsAutoRepairing => repairTarget != null && repairAutoAssigned && !repairTarget.IsUnderConstruction;
        public bool IsEmergencyRetreating => Time.time < emergencyRetreatUntil;
        public bool IsAutoGuarding => guardTarget != null && guardAutoAssigned;
        public bool IsAutoCounterPushing => attackMove && attackMoveAutoAssigned;
        /// <summary>
        /// Player combat units without a player-issued order that would be lost. Guard and attack
        /// targets count as free only when the unit picked them automatically.
        /// </summary>
        public bool CanStrategicAutoCommand =>
            IsAlive && Team == RtsTeam.Player && Stance != RtsCombatStance.NoAttack && Role != RtsUnitRole.Worker &&
            !IsCommander && !patrolActive && repairTarget == null && gatherTarget == null && (guardTarget == null || guardAutoAssigned) &&
            (attackTarget == null || attackTargetAutoAcquired);
        public int QueuedWaypointCount => moveWaypoints.Count;
        /// <summary>
        /// Counts a pending path, any speed above 0.2 units per second (0.04 squared), or a path
        /// with more than 0.15 left beyond the stopping distance.
        /// </summary>
        public bool IsMoving
        {
            get
            {
                if (agent == null || !agent.enabled || !agent.isOnNavMesh || !IsAlive) return false;
                if (agent.pathPending) return true;
                if (agent.velocity.sqrMagnitude > 0.04f) return true;
                return agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.15f;
            }
        }
        /// <summary>
        /// Labels are checked in priority order and the first match wins. A worker with a repair
        /// target therefore shows Build or Repair even while also returning cargo.
        /// </summary>
        public string CurrentCommandName
        {
            get
            {
                if (isGarrisoned) return "Garrisoned";
                if (IsEmergencyRetreating) return "Emergency Retreat";
                if (farmTarget != null) return "Farm Work";
                if (repairTarget != null)
                {
                    // The count adds the current building to the queued ones: two queued while
                    // building one reads "Build Chain (3)".
                    if (repairTarget.IsUnderConstruction && constructionChain.Count > 0) return "Build Chain (" + (constructionChain.Count + 1) + ")";
                    return repairTarget.IsUnderConstruction ? "Build" : "Repair";
                }
                if (returningResources) return "Return Resource";
                if (resourceRetargetPendingV104) return "Find " + resourceRetargetTypeV104;
                if (workerResourceStoppedV104) return "Stop";
                if (gatherTarget != null) return "Gather " + gatherTarget.Type;
                if (attackTarget != null) return attackTargetAutoAcquired ? "Auto Attack" : "Attack";
                if (guardTarget != null) return guardAutoAssigned ? "Auto Guard" : "Guard";
                if (patrolActive) return "Patrol";
                if (attackMove) return attackMoveAutoAssigned ? "Auto Counter-Push" : "Attack-Move";
                if (moveWaypoints.Count > 0) return "Queued Move (" + moveWaypoints.Count + ")";
                if (HasPersistentOrderSnapshotV30) return "V30 " + PersistentOrderNameV30;
                if (agent != null && agent.isOnNavMesh && agent.hasPath) return "Move";
                return "Idle";
            }
        }
        public bool CanAutoBuildReassign => IsAlive && CanGather && !IsEmergencyRetreating && !workerResourceStoppedV104 && constructionChain.Count == 0 && farmTarget == null && repairTarget == null && attackTarget == null && guardTarget == null && !patrolActive;
        /// <summary>
        /// Needs an agent on the mesh with no path and no task of any kind. A worker in the stopped
        /// state after the retarget window ends is not idle.
        /// </summary>
        public bool IsIdle => IsAlive && !IsEmergencyRetreating && !workerResourceStoppedV104 && constructionChain.Count == 0 && farmTarget == null && agent != null && agent.isOnNavMesh && !agent.hasPath && attackTarget == null && gatherTarget == null && repairTarget == null && !patrolActive && guardTarget == null;

        /// <summary>
        /// Clears every task and stops the agent. Update returns early while the match is finished,
        /// so the stop holds until ResumeAfterMatchStart.
        /// </summary>
        public void StopForMatchEnd()
        {
            constructionChain.Clear();
            continueNearbyConstruction = false;
            CancelGathering();
            CancelCombat();
            hasFormationFacing = false;
            farmTarget = null;
            repairTarget = null;
            repairAutoAssigned = false;
            hasRepairApproachPoint = false;
            attackMove = false;
            attackMoveAutoAssigned = false;
            patrolActive = false;
            guardTarget = null;
            guardAutoAssigned = false;
            moveWaypoints.Clear();
            hasCommandDestination = false;
            hasFormationFacing = false;
            commandStuckSince = 0f;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
            }
        }

        /// <summary>
        /// Needed because Update skips the per-frame isStopped reset while the match is finished.
        /// </summary>
        public void ResumeAfterMatchStart()
        {
            if (agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = false;
                agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            }
        }

        /// <summary>
        /// Re-creates the identity and stats of a restored unit without the visuals that Initialize
        /// builds. The agent is left disabled and at base data speed, with no faction multiplier.
        /// RecoverAgentToNavMesh or Update's speed refresh fixes both later.
        /// </summary>
        public void RebindPhysicalV60(RtsTeam team, RtsUnitData data, Color color, PlayerEconomy playerEconomy, float restoredHealth)
        {
            UnitId = nextId++;
            Team = team;
            Data = data;
            baseColor = color;
            owningEconomy = playerEconomy;
            bodyRenderer = GetComponent<Renderer>();
            ownCollider = GetComponent<Collider>();
            agent = GetComponent<NavMeshAgent>();
            if (bodyRenderer != null && bodyRenderer.sharedMaterial != null)
            {
                // Writing to material makes a per-object copy. The sharedMaterial check avoids
                // doing this for a renderer with no material.
                bodyRenderer.material.color = color;
            }
            // Clamped to at least 1, so a saved health of 0 restores a living unit.
            Health = Mathf.Clamp(restoredHealth, 1f, MaxHealth);
            if (agent != null)
            {
                agent.enabled = false;
                agent.speed = data.moveSpeed;
                agent.acceleration = 24f;
                agent.angularSpeed = 720f;
                agent.stoppingDistance = data.stoppingDistance;
                agent.radius = data.role == RtsUnitRole.Worker ? 0.27f : 0.32f;
                agent.height = 1.8f;
                agent.baseOffset = -1f;
            }
            enabled = true;
        }

        /// <summary>
        /// Full setup of a newly spawned unit: team, stats, agent tuning, selection ring, health
        /// bar and marker components. It also gives the unit a fresh UnitId, so it must run exactly
        /// once per spawn.
        /// </summary>
        public void Initialize(RtsTeam team, RtsUnitData data, Color color, PlayerEconomy playerEconomy)
        {
            ForceSlotIndexV4 = team == RtsTeam.Player ? 0 : 1;
            UnitId = nextId++;
            Team = team;
            Data = data;
            Health = MaxHealth;
            baseColor = color;
            owningEconomy = playerEconomy;
            bodyRenderer = GetComponent<Renderer>();
            bodyRenderer.material.color = color;
            RtsVisualFactory.DecorateUnit(gameObject, team, data.role, color);
            agent = GetComponent<NavMeshAgent>();
            ownCollider = GetComponent<Collider>();
            // Switches the agent to the first baked NavMesh agent type if it uses a different one.
            // The agent is turned off during the change and turned back on only if it was on
            // before.
            if (agent != null && NavMesh.GetSettingsCount() > 0)
            {
                int expectedAgentType = NavMesh.GetSettingsByIndex(0).agentTypeID;
                if (agent.agentTypeID != expectedAgentType)
                {
                    bool wasEnabled = agent.enabled;
                    if (wasEnabled) agent.enabled = false;
                    agent.agentTypeID = expectedAgentType;
                    if (wasEnabled) agent.enabled = true;
                }
            }
            agent.speed = data.moveSpeed * (team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(data.role) : 1f);
            agent.acceleration = 24f;
            agent.angularSpeed = 720f;
            agent.stoppingDistance = data.stoppingDistance;
            agent.radius = data.role == RtsUnitRole.Worker ? 0.27f : 0.32f;
            agent.height = 1.8f;
            agent.baseOffset = -1f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            // Spreads avoidance priorities over 30 to 69 by id, so crowded units yield in a
            // consistent order. Id 45 gets 35.
            agent.avoidancePriority = 30 + UnitId % 40;
            commandRecoveryPosition = transform.position;
            if (CanGather)
            {
                // In a match run by GameFlowController the match setup decides. Otherwise the
                // stored default preference does.
                autoResourceGatherEnabled = GameFlowController.Instance != null ? RtsMatchSetup.WorkersContinueResources : DefaultAutoResourceGatherEnabled;
            }
            CreateSelectionRing();
            if (GetComponent<RtsCrossMapSelectionIndicatorV478>() == null) gameObject.AddComponent<RtsCrossMapSelectionIndicatorV478>();
            healthBar = WorldHealthBar.Attach(transform, 1.45f, 1.35f);
            healthBar.SetNormalized(1f);
            if (CanGather) WorkerTaskIndicator.Attach(this);
            if (Team == RtsTeam.Enemy) RtsEnemyGlowMarkerV474.Attach(this);
        }

        /// <summary>
        /// Clones the shared RtsUnitData with Instantiate before changing it, so other units using
        /// the asset are unaffected. The three branches are battering ram, catapult, and any other
        /// mode. Catapult example: cooldown 2 becomes max(1.6, 2.44) = 2.44. Ram: cooldown 2
        /// becomes max(0.8, 1.64) = 1.64.
        /// </summary>
        public void ConfigureSiegeSpecialization(SiegeEngineMode mode)
        {
            if (Role != RtsUnitRole.Siege || Data == null) return;
            RtsUnitData specialized = UnityEngine.Object.Instantiate(Data);
            specialized.name = Data.name + " " + mode;
            if (mode == SiegeEngineMode.BatteringRam)
            {
                specialized.attackRange = 1.8f;
                specialized.attackDamage *= 1.1f;
                specialized.attackCooldown = Mathf.Max(0.8f, specialized.attackCooldown * 0.82f);
                specialized.moveSpeed *= 0.92f;
                specialized.usesProjectile = false;
            }
            else if (mode == SiegeEngineMode.Catapult)
            {
                specialized.attackRange = 9.5f;
                specialized.attackDamage *= 1.05f;
                specialized.attackCooldown = Mathf.Max(1.6f, specialized.attackCooldown * 1.22f);
                specialized.moveSpeed *= 0.78f;
                specialized.usesProjectile = true;
                specialized.projectileSpeed = Mathf.Max(9f, specialized.projectileSpeed);
            }
            else
            {
                specialized.attackRange = 1.7f;
                specialized.attackDamage *= 0.55f;
                specialized.attackCooldown = Mathf.Max(0.9f, specialized.attackCooldown);
                specialized.moveSpeed *= 0.88f;
                specialized.usesProjectile = false;
            }
            Data = specialized;
            if (agent != null)
            {
                // The agent is refreshed from the cloned data so the new speed and stopping
                // distance apply at once.
                agent.speed = specialized.moveSpeed * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(Role) : 1f);
                agent.stoppingDistance = specialized.stoppingDistance;
            }
        }

        /// <summary>
        /// Teleports a unit that exists and is not garrisoned onto the NavMesh near the
        /// destination, searching within 2.5 units, and drops all tasks. It returns false, without
        /// changing anything, when no mesh point is found.
        /// </summary>
        public bool RelocateForSiege(Vector3 destination)
        {
            if (!Exists || IsGarrisoned || agent == null) return false;
            if (!NavMesh.SamplePosition(destination, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) return false;
            CancelGathering();
            CancelCombat();
            farmTarget = null;
            repairTarget = null;
            attackMove = false;
            patrolActive = false;
            guardTarget = null;
            moveWaypoints.Clear();
            // Warp keeps an agent on the mesh consistent with its new position. An agent off the
            // mesh can only be placed through the transform.
            if (agent.isOnNavMesh) agent.Warp(hit.position);
            else transform.position = hit.position;
            agent.isStopped = false;
            return true;
        }
        /// <summary>
        /// The cross-map indicator is added lazily only when selecting, so deselecting a unit
        /// without one creates nothing. The body tint moves 35% toward white.
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
            RtsCrossMapSelectionIndicatorV478 indicator = GetComponent<RtsCrossMapSelectionIndicatorV478>();
            if (indicator == null && selected) indicator = gameObject.AddComponent<RtsCrossMapSelectionIndicatorV478>();
            indicator?.SetSelected(selected);
            GetComponent<UnitWorldSpriteVisual>()?.SetSelected(selected);
            healthBar?.SetSelectedVisible(selected);
            if (selectionRing != null)
            {
                selectionRing.SetActive(selected);
            }
            if (bodyRenderer != null)
            {
                bodyRenderer.material.color = selected ? Color.Lerp(baseColor, Color.white, 0.35f) : baseColor;
            }
        }
        /// <summary>
        /// Snaps the goal onto the NavMesh within sampleRadius (keeping the raw point if nothing is
        /// found) and rejects it only when the computed path is invalid. Partial paths are
        /// accepted. When rememberCommand is false the goal is not recorded as a player move, so
        /// stuck recovery and snapshots ignore it.
        /// </summary>
        private bool TrySetSafeDestination(Vector3 destination, float sampleRadius = 3f, bool rememberCommand = true)
        {
            if (agent == null || !agent.isOnNavMesh || !IsAlive) return false;
            if (NavMesh.SamplePosition(destination, out NavMeshHit sampledHit, sampleRadius, NavMesh.AllAreas))
            {
                destination = sampledHit.position;
            }
            NavMeshPath testedPath = new NavMeshPath();
            if (!agent.CalculatePath(destination, testedPath) || testedPath.status == NavMeshPathStatus.PathInvalid)
            {
                return false;
            }
            if (rememberCommand)
            {
                lastCommandDestination = destination;
                hasCommandDestination = true;
                commandStuckSince = 0f;
                commandRecoveryPosition = transform.position;
            }
            return agent.SetDestination(destination);
        }

        /// <summary>
        /// Re-paths plain move commands that have stalled. Other tasks handle their own movement,
        /// so this does nothing while one is active. It checks every 0.65 s.
        /// </summary>
        private void UpdateCommandMovementRecovery()
        {
            if (!hasCommandDestination || agent == null || !agent.isOnNavMesh || !IsAlive) return;
            if (attackTarget != null || gatherTarget != null || returningResources || repairTarget != null) return;
            if (Time.time < nextMovementRecoveryCheck) return;
            nextMovementRecoveryCheck = Time.time + 0.65f;
            if (agent.pathPending) return;
            // No path left, or close to the end. The goal is dropped only when truly within 2
            // units (4 squared). Otherwise it is kept for a later retry.
            if (!agent.hasPath || agent.remainingDistance <= agent.stoppingDistance + 0.55f)
            {
                commandStuckSince = 0f;
                if ((transform.position - lastCommandDestination).sqrMagnitude <= 4f) hasCommandDestination = false;
                return;
            }
            // Moved less than about 0.19 units (0.035 squared) since the last check, 0.65 s ago.
            bool deepStalled = (transform.position - commandRecoveryPosition).sqrMagnitude < 0.035f;
            commandRecoveryPosition = transform.position;
            if (!deepStalled)
            {
                commandStuckSince = 0f;
                return;
            }
            // The first stalled check only stamps the time. Re-pathing happens only after 2.2 s of
            // checks that stall in a row.
            if (commandStuckSince <= 0f)
            {
                commandStuckSince = Time.time;
                return;
            }
            if (Time.time - commandStuckSince < 2.2f) return;
            commandStuckSince = 0f;
            agent.ResetPath();
            // If the goal cannot be reached again, it is dropped and the next queued waypoint, if
            // any, takes over.
            if (!TrySetSafeDestination(lastCommandDestination, 5f))
            {
                hasCommandDestination = false;
                if (moveWaypoints.Count > 0) UpdateWaypoints();
            }
        }

        /// <summary>
        /// The facing is flattened to the ground plane. A vertical or zero vector is ignored.
        /// </summary>
        public void SetFormationFacing(Vector3 facing)
        {
            Vector3 flat = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            if (flat.sqrMagnitude < 0.001f) return;
            formationFacing = flat;
            hasFormationFacing = true;
        }

        /// <summary>
        /// Turns an arrived unit to its formation facing at 360 degrees per second. It is skipped
        /// while any task is active or the path still has more than 0.35 left beyond the stopping
        /// distance. Within 2 degrees it snaps and clears the flag, so this runs once per
        /// SetFormationFacing.
        /// </summary>
        private void UpdateFormationFacing()
        {
            if (!hasFormationFacing || agent == null || !agent.isOnNavMesh || !IsAlive) return;
            if (attackTarget != null || repairTarget != null || gatherTarget != null || returningResources || patrolActive || guardTarget != null || attackMove) return;
            if (agent.pathPending) return;
            if (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.35f) return;
            Quaternion desired = Quaternion.LookRotation(formationFacing, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, desired, 360f * Time.deltaTime);
            if (Quaternion.Angle(transform.rotation, desired) <= 2f)
            {
                transform.rotation = desired;
                hasFormationFacing = false;
            }
        }

        /// <summary>
        /// Player move order. It clears every task, the stopped-worker state and the emergency
        /// timer before pathing. TrySetSafeDestination then records the goal for stuck recovery and
        /// snapshots.
        /// </summary>
        public void MoveTo(Vector3 destination)
        {
            if (Team != RtsTeam.Player || agent == null || !IsAlive) return;
            workerResourceStoppedV104 = false;
            emergencyRetreatUntil = 0f;
            CancelGathering();
            CancelCombat();
            farmTarget = null;
            repairTarget = null;
            repairAutoAssigned = false;
            hasRepairApproachPoint = false;
            constructionChain.Clear();
            continueNearbyConstruction = false;
            attackMove = false;
            attackMoveAutoAssigned = false;
            patrolActive = false;
            guardTarget = null;
            guardAutoAssigned = false;
            moveWaypoints.Clear();
            if (!RecoverAgentToNavMesh()) return;
            agent.isStopped = false;
            agent.stoppingDistance = Data.stoppingDistance;
            TrySetSafeDestination(destination, 4f);
        }
        /// <summary>
        /// Turns the agent on and, if it is still off the mesh, moves it to the nearest mesh point
        /// within 8 units. Returns false for dead units or when no mesh is near.
        /// </summary>
        private bool RecoverAgentToNavMesh()
        {
            if (agent == null || !IsAlive) return false;
            if (!agent.enabled) agent.enabled = true;
            if (agent.isOnNavMesh) return true;
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 8f, NavMesh.AllAreas))
                return false;
            transform.position = hit.position;
            return agent.isOnNavMesh || agent.Warp(hit.position);
        }

        /// <summary>
        /// Makes sure a field unit can be clicked and can move: collider on, agent on the mesh,
        /// agent not stopped. Returns true if anything was changed or the agent needed recovery.
        /// </summary>
        public bool EnsureFieldControllable()
        {
            if (!Exists || isGarrisoned) return false;
            bool changed = false;
            if (ownCollider == null) ownCollider = GetComponent<Collider>();
            if (ownCollider != null && !ownCollider.enabled)
            {
                ownCollider.enabled = true;
                changed = true;
            }

            bool needsNavRecovery = agent == null || !agent.enabled || !agent.isOnNavMesh;
            if (!RecoverAgentToNavMesh()) return changed;
            if (agent.isStopped)
            {
                agent.isStopped = false;
                changed = true;
            }
            return changed || needsNavRecovery;
        }

        /// <summary>
        /// A lighter move than MoveTo. It works for any team and leaves the emergency timer, repair
        /// auto flags, construction queue and stopped-worker state alone. EmergencyRetreatTo relies
        /// on the timer surviving.
        /// </summary>
        public void TacticalMoveTo(Vector3 destination)
        {
            if (agent == null || !agent.isOnNavMesh || !IsAlive) return;
            CancelGathering();
            CancelCombat();
            farmTarget = null;
            repairTarget = null;
            continueNearbyConstruction = false;
            attackMove = false;
            patrolActive = false;
            guardTarget = null;
            moveWaypoints.Clear();
            agent.stoppingDistance = Data.stoppingDistance;
            TrySetSafeDestination(destination, 4f);
        }

        /// <summary>
        /// Player workers only. The hold lasts at least 2 s, and during it the worker reports an
        /// emergency retreat and is left out of idle and auto-build checks.
        /// </summary>
        public void EmergencyRetreatTo(Vector3 destination, float holdSeconds = 5f)
        {
            if (!CanGather || Team != RtsTeam.Player || !IsAlive) return;
            emergencyRetreatUntil = Time.time + Mathf.Max(2f, holdSeconds);
            TacticalMoveTo(destination);
        }
        /// <summary>
        /// Sends a worker to a finished farm that has a free worker slot. A worker that is carrying
        /// cargo drops it off first, with farmTarget kept set.
        /// </summary>
        public bool AssignFarmWork(RtsBuilding farm)
        {
            if (!CanGather || Team != RtsTeam.Player || farm == null || !farm.IsAlive || farm.IsUnderConstruction || farm.Type != RtsBuildingType.Farm || !farm.HasFarmWorkerSlot || agent == null || !agent.isOnNavMesh) return false;
            StopCurrentCommand();
            emergencyRetreatUntil = 0f;
            if (!RecoverAgentToNavMesh()) return false;
            agent.isStopped = false;
            farmTarget = farm;
            gatherEconomy = owningEconomy;
            if (carriedAmount > 0)
            {
                BeginReturnResources();
                return true;
            }
            // Heads for the point on the farm's collider closest to the worker, snapped to the
            // mesh within 3 units.
            Vector3 approach = farm.GetComponent<Collider>().ClosestPoint(transform.position);
            if (NavMesh.SamplePosition(approach, out NavMeshHit hit, 3f, NavMesh.AllAreas)) approach = hit.position;
            agent.stoppingDistance = 1.15f;
            agent.SetDestination(approach);
            return true;
        }

        /// <summary>
        /// Keeps the worker at its farm, re-pathing every 0.45 s while farther than 1.5 units from
        /// the collider. Nothing here adds resources. The target is dropped if the farm dies, is
        /// unfinished, or is no longer a farm.
        /// </summary>
        private void UpdateFarmWork()
        {
            if (farmTarget == null || !farmTarget.IsAlive || farmTarget.IsUnderConstruction || farmTarget.Type != RtsBuildingType.Farm) { farmTarget = null; return; }
            Vector3 approach = farmTarget.GetComponent<Collider>().ClosestPoint(transform.position);
            if ((approach - transform.position).sqrMagnitude > FarmArrivalDistance * FarmArrivalDistance)
            {
                if (Time.time >= nextRepathTime)
                {
                    nextRepathTime = Time.time + 0.45f;
                    if (NavMesh.SamplePosition(approach, out NavMeshHit hit, 3f, NavMesh.AllAreas)) approach = hit.position;
                    agent.SetDestination(approach);
                }
                return;
            }
            if (agent.hasPath) agent.ResetPath();
            agent.stoppingDistance = Data.stoppingDistance;
        }

        /// <summary>
        /// Hides the unit inside a building. Once isGarrisoned is set, IsAlive is false, so the
        /// unit is skipped by targeting, healing and Update. The collider and every child renderer
        /// are turned off before the building registers the unit.
        /// </summary>
        public bool EnterGarrison(RtsBuilding building)
        {
            if (!Exists || isGarrisoned || Team != RtsTeam.Player || building == null || !building.CanAcceptGarrison(this)) return false;
            StopCurrentCommand();
            farmTarget = null;
            preGarrisonPosition = transform.position;
            garrisonHost = building;
            isGarrisoned = true;
            SetSelected(false);
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = true;
            }
            if (ownCollider != null) ownCollider.enabled = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            building.RegisterGarrison(this);
            return true;
        }

        /// <summary>
        /// Reverses EnterGarrison. The unit is placed at the mesh point within 4 units of
        /// exitPoint, or stays where it is if none is found. The old host is told only after the
        /// unit is visible and movable again.
        /// </summary>
        public void ExitGarrison(Vector3 exitPoint)
        {
            if (!isGarrisoned) return;
            RtsBuilding previous = garrisonHost;
            isGarrisoned = false;
            garrisonHost = null;
            if (ownCollider != null) ownCollider.enabled = true;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
            if (agent != null)
            {
                agent.enabled = true;
                if (NavMesh.SamplePosition(exitPoint, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                {
                    if (agent.isOnNavMesh) agent.Warp(hit.position);
                    else transform.position = hit.position;
                }
                agent.isStopped = false;
                agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            }
            previous?.UnregisterGarrison(this);
        }

        /// <summary>
        /// Sends a player worker to a resource node and resets the cluster anchor, stuck timers and
        /// harvest timer for it. A worker already carrying cargo delivers it first, with the new
        /// node kept as its target.
        /// </summary>
        public void AssignGather(ResourceNode node, PlayerEconomy economy)
        {
            if (!CanGather || Team != RtsTeam.Player || node == null || node.IsDepleted || economy == null || agent == null) return;
            workerResourceStoppedV104 = false;
            emergencyRetreatUntil = 0f;
            if (!RecoverAgentToNavMesh()) return;
            agent.isStopped = false;
            farmTarget = null;
            guardTarget = null;
            guardAutoAssigned = false;
            gatherTarget = node;
            gatherEconomy = economy;
            resourceRetargetPendingV104 = false;
            resourceClusterAnchor = node.transform.position;
            hasResourceClusterAnchor = true;
            CancelCombat();
            repairTarget = null;
            constructionChain.Clear();
            continueNearbyConstruction = false;
            attackMove = false;
            moveWaypoints.Clear();
            nextGatherTime = 0f;
            workerStuckSince = 0f;
            workerRecoveryPosition = transform.position;
            if (carriedAmount > 0)
            {
                BeginReturnResources();
                return;
            }
            // AutoResource must select a valid NavMesh resource approach point.
            // Do not fall back to moving to an invalid/in-range position or reset the destination every tick.
            Vector3 approach = node.GetApproachPoint(transform.position);
            if (!NavMesh.SamplePosition(approach, out NavMeshHit hit, 8f, NavMesh.AllAreas))
            {
                // Falls back to the node's own position with a wider 10-unit search. If both fail,
                // the order is dropped rather than left pointing at an unreachable spot.
                if (!NavMesh.SamplePosition(node.transform.position, out hit, 10f, NavMesh.AllAreas))
                {
                    Debug.LogWarning($"[Worker Gather V46.0] no reachable NavMesh near {node.name} at {node.transform.position}");
                    gatherTarget = null;
                    gatherEconomy = null;
                    return;
                }
            }
            approach = hit.position;
            agent.stoppingDistance = Mathf.Max(Data != null ? Data.stoppingDistance : 0.15f, ResourceArrivalDistance);
            agent.SetDestination(approach);
            RtsResourceFieldIdentityV131 assignedField = node.GetComponent<RtsResourceFieldIdentityV131>();
            Debug.Log($"[Worker Gather V141] ASSIGN • {name} -> {node.name} • type={node.Type} • object={(assignedField != null ? assignedField.DisplayName : "legacy")} • approach={approach} • remaining={node.Remaining}");
        }

        /// <summary>
        /// Per-frame driver. It expires timed buffs, runs charge, healing and recovery, then
        /// handles the first active task in priority order: combat, repair, cargo return, farm,
        /// guard, auto target search, resource retarget, then gathering or patrol and waypoints.
        /// Most tasks return after handling the frame.
        /// </summary>
        private void Update()
        {
            if (isGarrisoned || !Exists) return;
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            if (offscreenSimulationV28)
            {
                TickOffscreenCommandV28();
                return;
            }
            // Re-enabled every frame, so a collider or agent stop left by garrison, offscreen or
            // match-end code is undone as soon as normal updates resume.
            if (ownCollider != null && !ownCollider.enabled) ownCollider.enabled = true;
            if (agent != null && agent.isOnNavMesh && agent.isStopped) agent.isStopped = false;
            if (battleCryMultiplier > 1f && Time.time >= battleCryUntil)
            {
                battleCryMultiplier = 1f;
            }
            if (defenseBonus > 0f && Time.time >= defenseUntil)
            {
                defenseBonus = 0f;
            }
            if (Time.time >= heroAuraUntil)
            {
                heroAuraDamageMultiplier = 1f;
                heroAuraArmorBonus = 0f;
            }
            if (Time.time >= supplyUntil)
            {
                supplyDamageMultiplier = 1f;
                supplySpeedMultiplier = 1f;
                Morale01 = 1f;
            }
            if (Time.time >= terrainUntil)
            {
                terrainDamageMultiplier = 1f;
                terrainSpeedMultiplier = 1f;
                TacticalTerrainName = "Đồng Bằng";
            }
            if (IsHiddenInAmbush && Time.time >= ambushUntil)
            {
                IsHiddenInAmbush = false;
                ambushDamageMultiplier = 1f;
            }
            // Unless an army formation speed is active, agent speed is rebuilt from base speed,
            // faction, supply and terrain every frame. Example: 4 × 1.1 × 0.9 × 1 = 3.96. Any
            // speed set directly by a buff method lasts only until the next frame.
            if (Time.time >= armyFormationSpeedUntil && agent != null && Data != null)
            {
                agent.speed = Data.moveSpeed * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(Role) : 1f) * supplySpeedMultiplier * terrainSpeedMultiplier;
            }
            UpdateCharge();
            if (Role == RtsUnitRole.Healer && Time.time >= nextHealTime)
            {
                HealNearbyAlly();
            }
            UpdateCommandMovementRecovery();
            UpdateFormationFacing();
            // The target is checked through its Unity object so a destroyed target fails here and
            // falls into the cleanup branch below.
            if (attackTargetObject != null && attackTarget != null && attackTarget.IsAlive)
            {
                if (ShouldBreakAutoEngagement())
                {
                    Vector3 returnAnchor = engagementAnchor;
                    // Defensive units return to where their automatic fight began. Units with a
                    // guard, attack-move or patrol order go back to that order instead.
                    bool restoreDefensiveDiscipline = Stance == RtsCombatStance.Defensive && attackTargetAutoAcquired && hasEngagementAnchor && guardTarget == null && !attackMove && !patrolActive;
                    CancelCombat();
                    if (restoreDefensiveDiscipline) ReturnToDisciplineAnchor(returnAnchor);
                    else ResumePersistentOrder();
                }
                else
                {
                    UpdateCombat();
                    return;
                }
            }
            else if (attackTarget != null)
            {
                Vector3 returnAnchor = engagementAnchor;
                bool restoreDefensiveDiscipline = Stance == RtsCombatStance.Defensive && attackTargetAutoAcquired && hasEngagementAnchor && guardTarget == null && !attackMove && !patrolActive;
                CancelCombat();
                if (restoreDefensiveDiscipline) ReturnToDisciplineAnchor(returnAnchor);
                else ResumePersistentOrder();
            }
            UpdateAttackMoveArrival();
            if (repairTarget != null)
            {
                UpdateRepair();
                return;
            }
            // A worker with cargo starts returning when it is full, or when its node is gone or
            // depleted. If no drop-off exists, BeginReturnResources sets a 2.5 s delay and the
            // frame continues to the lower-priority tasks.
            if (CanGather && carriedAmount > 0 && !returningResources && gatherEconomy != null && ((carriedAmount >= CarryCapacity || gatherTarget == null || gatherTarget.IsDepleted) && Time.time >= nextDropOffRetry))
            {
                BeginReturnResources();
                if (returningResources)
                {
                    return;
                }
            }
            if (returningResources)
            {
                UpdateReturnResources();
                return;
            }
            if (farmTarget != null)
            {
                UpdateFarmWork();
                return;
            }
            // Guards scan every 0.55 s. A found enemy becomes an automatic attack and takes the
            // frame.
            if (guardTarget != null && Time.time >= nextGuardScan)
            {
                nextGuardScan = Time.time + 0.55f;
                UpdateGuardCommand();
                if (attackTarget != null) return;
            }
            // Automatic target search every 0.7 s. It is skipped for NoAttack stance, healers,
            // guards, and while a defense bonus is active. Workers join only when attack-moving or
            // when self-defence allows it (not while returning cargo).
            if (Stance != RtsCombatStance.NoAttack && Role != RtsUnitRole.Healer && Time.time >= defenseUntil && guardTarget == null && (Role != RtsUnitRole.Worker || attackMove || CanWorkerSelfDefendV474()) && (Team == RtsTeam.Enemy || attackMove || Team == RtsTeam.Player) && Time.time >= nextTargetSearchTime)
            {
                nextTargetSearchTime = Time.time + 0.7f;
                AcquireNearestPlayerTarget();
                if (attackTarget != null)
                {
                    return;
                }
            }
            // While a retarget window is open, it owns the frame. UpdateResourceRetargetV104
            // returns true until it finds a node or gives up.
            if (resourceRetargetPendingV104 && UpdateResourceRetargetV104()) return;
            if (gatherTarget == null || gatherEconomy == null || agent == null || !agent.isOnNavMesh)
            {
                UpdatePatrol();
                UpdateWaypoints();
                return;
            }
            // The depleted node's type is remembered so the retarget search looks for the same
            // resource. With cargo, the worker delivers first and the window keeps running
            // meanwhile.
            if (gatherTarget.IsDepleted)
            {
                ResourceType depletedType = gatherTarget.Type;
                if (carriedAmount > 0)
                {
                    StartResourceRetargetWindowV104(depletedType);
                    BeginReturnResources();
                    return;
                }
                StartResourceRetargetWindowV104(depletedType);
                UpdateResourceRetargetV104();
                return;
            }
            if (CheckWorkerGatherRecovery()) return;
            // Waits until the agent is within 0.45 of its stopping distance before harvesting.
            if (agent.pathPending || agent.remainingDistance > agent.stoppingDistance + 0.45f)
            {
                return;
            }
            agent.ResetPath();
            Vector3 lookDirection = Vector3.ProjectOnPlane(gatherTarget.transform.position - transform.position, Vector3.up);
            // Turns toward the node at up to 540 degrees per second on the ground plane while
            // standing at it.
            if (lookDirection.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(lookDirection), 540f * Time.deltaTime);
            if (Time.time < nextGatherTime) return;

            ResourceType type = gatherTarget.Type;
            nextGatherTime = Time.time + GetGatherInterval(type);
            if (carriedAmount == 0) carriedType = type;
            // Harvest is capped by free capacity. With capacity 20, 15 carried and a gather amount
            // of 8, the request is min(8, 5) = 5, and the node may hand over less.
            int capacityLeft = Mathf.Max(0, CarryCapacity - carriedAmount);
            int harvested = gatherTarget.Harvest(Mathf.Min(GetGatherAmount(gatherTarget.Type), capacityLeft));
            carriedAmount += harvested;
            if (harvested > 0) Debug.Log($"[Worker Gather V46.2] HARVEST • {name} • {type}+{harvested} • cargo={carriedAmount}/{CarryCapacity} • node={gatherTarget.Remaining}");
            UpdateCargoVisual();
            if (carriedAmount >= CarryCapacity || gatherTarget.IsDepleted)
            {
                BeginReturnResources();
            }
        }

        /// <summary>
        /// Detects a gatherer stalled on its way to a node and re-paths it. Checks run every 0.75
        /// s. Moving less than 0.2 units between checks while still wanting to move counts as
        /// stalled, and after 2.6 s of stalling the worker re-paths. Returns true when it acted.
        /// </summary>
        private bool CheckWorkerGatherRecovery()
        {
            if (!CanGather || gatherTarget == null || agent == null || !agent.isOnNavMesh)
                return false;
            if (Time.time < nextWorkerRecoveryCheck)
                return false;
            nextWorkerRecoveryCheck = Time.time + 0.75f;

            if (agent.pathPending)
            {
                workerStuckSince = 0f;
                return false;
            }

            bool wantsToMove = agent.hasPath && agent.remainingDistance > agent.stoppingDistance + ResourceRecoveryDistance;
            bool deepStalled = (transform.position - workerRecoveryPosition).sqrMagnitude < 0.04f;
            workerRecoveryPosition = transform.position;

            if (!wantsToMove || !deepStalled)
            {
                workerStuckSince = 0f;
                return false;
            }
            if (workerStuckSince <= 0f)
            {
                workerStuckSince = Time.time;
                return false;
            }
            if (Time.time - workerStuckSince < 2.6f)
                return false;

            workerStuckSince = 0f;
            ResourceType type = gatherTarget.Type;
            // With auto-gather on, a stuck worker may switch to the best node of the same type.
            // Otherwise it retries its current node.
            ResourceNode replacement = autoResourceGatherEnabled ? FindNearestResource(type) : gatherTarget;
            if (replacement != null)
                gatherTarget = replacement;
            if (gatherTarget == null)
            {
                CancelGathering();
                return true;
            }
            if (NavMesh.SamplePosition(gatherTarget.GetApproachPoint(transform.position), out NavMeshHit hit, 5f, NavMesh.AllAreas))
            {
                agent.ResetPath();
                agent.SetDestination(hit.position);
                if (GameEventLog.Instance != null)
                    GameEventLog.Instance.Add("Worker recovered path to " + type);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the task fields only. Cargo, the cluster anchor and the auto-gather preference
        /// stay, so a later order can still return what the worker carries.
        /// </summary>
        private void CancelGathering()
        {
            gatherTarget = null;
            gatherEconomy = null;
            returningResources = false;
            dropOffTarget = null;
            resourceRetargetPendingV104 = false;
        }

        /// <summary>
        /// The deadline is set only when a window opens. Later calls during the same window change
        /// the type but do not extend the 10 s limit.
        /// </summary>
        private void StartResourceRetargetWindowV104(ResourceType type)
        {
            resourceRetargetTypeV104 = type;
            if (!resourceRetargetPendingV104)
            {
                resourceRetargetDeadlineV104 = Time.time + ResourceRetargetWindowSecondsV104;
                nextResourceRetargetAttemptV104 = 0f;
            }
            resourceRetargetPendingV104 = true;
            gatherTarget = null;
            Debug.Log($"[Worker Retarget V104] SEARCH START • {name} • type={type} • timeout=10s");
        }

        /// <summary>
        /// Searches every 0.75 s for a node of the remembered type. Returns true while it handles
        /// the frame (searching, found, or just timed out). Timing out puts the worker in the
        /// stopped state until a new order arrives.
        /// </summary>
        private bool UpdateResourceRetargetV104()
        {
            if (!resourceRetargetPendingV104) return false;
            if (!CanGather || !IsAlive || gatherEconomy == null || agent == null || !agent.isOnNavMesh)
            {
                resourceRetargetPendingV104 = false;
                return false;
            }
            if (Time.time >= resourceRetargetDeadlineV104)
            {
                ResourceType missingType = resourceRetargetTypeV104;
                resourceRetargetPendingV104 = false;
                workerResourceStoppedV104 = true;
                gatherTarget = null;
                hasResourceClusterAnchor = false;
                if (agent.hasPath) agent.ResetPath();
                Debug.Log($"[Worker Retarget V104] STOP • {name} • type={missingType} • no replacement for 10s");
                GameEventLog.Instance?.Add(name + " stopped: no " + missingType + " target for 10s");
                return true;
            }
            if (Time.time < nextResourceRetargetAttemptV104) return true;
            nextResourceRetargetAttemptV104 = Time.time + 0.75f;

            ResourceNode replacement = FindNearestResource(resourceRetargetTypeV104);
            if (replacement == null)
            {
                if (agent.hasPath) agent.ResetPath();
                return true;
            }
            ResourceType type = resourceRetargetTypeV104;
            resourceRetargetPendingV104 = false;
            gatherTarget = replacement;
            // First tries near the approach point within 8 units, then near the node itself using
            // a radius equal to the 10-unit window constant.
            if (NavMesh.SamplePosition(replacement.GetApproachPoint(transform.position), out NavMeshHit hit, 8f, NavMesh.AllAreas) ||
                NavMesh.SamplePosition(replacement.transform.position, out hit, ResourceRetargetWindowSecondsV104, NavMesh.AllAreas))
            {
                agent.isStopped = false;
                agent.stoppingDistance = Mathf.Max(Data != null ? Data.stoppingDistance : 0.15f, ResourceArrivalDistance);
                agent.SetDestination(hit.position);
                Debug.Log($"[Worker Retarget V104] FOUND • {name} • type={type} • node={replacement.name} • remaining={replacement.Remaining}");
            }
            else
            {
                // No reachable mesh point: the window stays open and the next attempt, 0.75 s
                // later, searches again.
                gatherTarget = null;
                resourceRetargetPendingV104 = true;
            }
            return true;
        }
        /// <summary>
        /// Town centres and agricultural extension centres accept any cargo. Granaries accept food,
        /// lumber camps wood, and mining camps gold, silver, stone and iron. Herbs can only go to
        /// the first two. The building must be finished, alive and on the same team.
        /// </summary>
        public bool CanDropOffAt(RtsBuilding building)
        {
            return CanGather && carriedAmount > 0 && building != null && building.IsAlive && !building.IsUnderConstruction && building.Team == Team && (building.Type == RtsBuildingType.TownCenter || building.Type == RtsBuildingType.AgriculturalExtensionCenter || (carriedType == ResourceType.Food && building.Type == RtsBuildingType.Granary) || (carriedType == ResourceType.Wood && building.Type == RtsBuildingType.LumberCamp) || ((carriedType == ResourceType.Gold || carriedType == ResourceType.Silver || carriedType == ResourceType.Stone || carriedType == ResourceType.Iron) && building.Type == RtsBuildingType.MiningCamp));
        }

        /// <summary>
        /// A player-directed drop-off at one chosen building. It clears the other tasks but not
        /// gatherTarget, so after depositing, the worker heads back to its node.
        /// </summary>
        public bool ForceDropOffTo(RtsBuilding building)
        {
            if (!CanDropOffAt(building) || agent == null || !agent.isOnNavMesh) return false;
            if (gatherEconomy == null) gatherEconomy = owningEconomy;
            if (gatherEconomy == null) return false;
            CancelCombat();
            constructionChain.Clear();
            continueNearbyConstruction = false;
            farmTarget = null;
            repairTarget = null;
            repairAutoAssigned = false;
            attackMove = false;
            attackMoveAutoAssigned = false;
            patrolActive = false;
            guardTarget = null;
            guardAutoAssigned = false;
            moveWaypoints.Clear();
            dropOffTarget = building;
            returningResources = true;
            Vector3 dropPoint = building.GetComponent<Collider>().ClosestPoint(transform.position);
            if (NavMesh.SamplePosition(dropPoint, out NavMeshHit hit, 12f, NavMesh.AllAreas)) dropPoint = hit.position;
            agent.stoppingDistance = 1.5f;
            agent.SetDestination(dropPoint);
            return true;
        }

        /// <summary>
        /// Picks the nearest compatible drop-off and walks to the closest point on its collider,
        /// snapped within 12 units. With no drop-off it stops and arms the retry delay that Update
        /// checks.
        /// </summary>
        private void BeginReturnResources()
        {
            if (carriedAmount <= 0 || gatherEconomy == null || agent == null || !agent.isOnNavMesh) return;
            dropOffTarget = FindNearestDropOff(carriedType);
            Debug.Log($"[Worker Gather V46.2] RETURN • {name} • cargo={carriedAmount} {carriedType} • dropoff={(dropOffTarget != null ? dropOffTarget.name : "NONE")}");
            if (dropOffTarget == null)
            {
                returningResources = false;
                agent.ResetPath();
                nextDropOffRetry = Time.time + DropOffRetryDelaySeconds;
                return;
            }
            returningResources = true;
            Vector3 target = dropOffTarget.GetComponent<Collider>().ClosestPoint(transform.position);
            if (NavMesh.SamplePosition(target, out NavMeshHit hit, 12f, NavMesh.AllAreas))
            {
                target = hit.position;
            }
            agent.stoppingDistance = 1.5f;
            agent.SetDestination(target);
        }

        /// <summary>
        /// Walks cargo to the drop-off and deposits it. A lost or unfinished drop-off starts a new
        /// search. Arrival means within 1.6 units (2.56 squared) of the building's collider. After
        /// depositing, the worker rests, retargets, stops, or goes back to its node.
        /// </summary>
        private void UpdateReturnResources()
        {
            if (carriedAmount <= 0)
            {
                returningResources = false;
                return;
            }
            if (dropOffTarget == null || !dropOffTarget.IsAlive || dropOffTarget.IsUnderConstruction)
            {
                BeginReturnResources();
                return;
            }
            Vector3 target = dropOffTarget.GetComponent<Collider>().ClosestPoint(transform.position);
            if ((target - transform.position).sqrMagnitude > 2.56f)
            {
                if (Time.time >= nextRepathTime)
                {
                    nextRepathTime = Time.time + 0.35f;
                    if (NavMesh.SamplePosition(target, out NavMeshHit hit, 3f, NavMesh.AllAreas)) target = hit.position;
                    agent.SetDestination(target);
                }
                return;
            }
            agent.ResetPath();
            ResourceType depositedType = carriedType;
            int depositedAmount = carriedAmount;
            // The stone value before the deposit is used only in the log line.
            int stoneBefore = gatherEconomy.Stone;
            gatherEconomy.Add(carriedType, carriedAmount);
            Debug.Log($"[Worker Gather V141] DEPOSIT • {name} • +{depositedAmount} {depositedType} • at={dropOffTarget?.name} • stone={stoneBefore}->{gatherEconomy.Stone}");
            FloatingCombatText.Show(transform.position + Vector3.up * 1.45f, "+" + depositedAmount + " " + depositedType, GetResourceColor(depositedType));
            carriedAmount = 0;
            returningResources = false;
            dropOffTarget = null;
            UpdateCargoVisual();
            // ReturnResourcesAndRest asked for one final delivery, so the worker drops its node
            // and idles here.
            if (restAfterDropoff)
            {
                restAfterDropoff = false;
                gatherTarget = null;
                hasResourceClusterAnchor = false;
                if (agent != null && agent.isOnNavMesh) agent.ResetPath();
                return;
            }
            if (gatherTarget == null || gatherTarget.IsDepleted)
            {
                // An open retarget window continues. With auto-gather off the worker idles.
                // Otherwise a new window starts for the type just delivered.
                if (resourceRetargetPendingV104)
                {
                    if (UpdateResourceRetargetV104()) return;
                }
                else if (!autoResourceGatherEnabled)
                {
                    gatherTarget = null;
                    hasResourceClusterAnchor = false;
                    return;
                }
                else
                {
                    StartResourceRetargetWindowV104(depositedType);
                    if (UpdateResourceRetargetV104()) return;
                }
            }
            if (gatherTarget == null) return;
            Vector3 approach = gatherTarget.GetApproachPoint(transform.position);
            if (NavMesh.SamplePosition(approach, out NavMeshHit approachHit, 3f, NavMesh.AllAreas))
            {
                approach = approachHit.position;
            }
            agent.stoppingDistance = Data.stoppingDistance;
            agent.SetDestination(approach);
        }

        /// <summary>
        /// Scans every building each call. In multi-map play, buildings outside the active region
        /// are skipped. The comparison uses squared distance from the building's pivot.
        /// </summary>
        private RtsBuilding FindNearestDropOff(ResourceType type)
        {
            RtsBuilding result = null;
            float bestDistance = float.MaxValue;
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
            {
                if (building.Team != Team || !building.IsAlive || building.IsUnderConstruction)
                    continue;
                if (RtsTrueMultiMapV28.Instance != null && !RtsTrueMultiMapV28.Instance.IsInActiveRegion(building.transform.position))
                    continue;
                bool compatible = building.Type == RtsBuildingType.TownCenter ||
                    building.Type == RtsBuildingType.AgriculturalExtensionCenter ||
                    (type == ResourceType.Food && building.Type == RtsBuildingType.Granary) ||
                    (type == ResourceType.Wood && building.Type == RtsBuildingType.LumberCamp) ||
                    ((type == ResourceType.Gold || type == ResourceType.Silver || type == ResourceType.Stone || type == ResourceType.Iron) && building.Type == RtsBuildingType.MiningCamp);
                if (!compatible)
                    continue;
                float distance = (building.transform.position - transform.position).sqrMagnitude;
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                result = building;
            }
            return result;
        }

        /// <summary>
        /// Chooses a node of the given type, balancing crowding against distance. Nodes with 3 or
        /// more other workers go last, then fewer workers, then nearer, with NodeId as the final
        /// tie-break. Example: a node with 3 workers at 4 units loses to a node with 1 worker at 20
        /// units.
        /// </summary>
        private ResourceNode FindNearestResource(ResourceType type)
        {
            ResourceNode[] candidates = FindObjectsByType<ResourceNode>()
                .Where(node => node != null && node.Type == type && !node.IsDepleted && (RtsTrueMultiMapV28.Instance == null || RtsTrueMultiMapV28.Instance.IsInActiveRegion(node.transform.position)))
                .ToArray();
            if (candidates.Length == 0) return null;

            // Counts, for each candidate, the other living workers already targeting it. This
            // scans all units once per candidate.
            Dictionary<ResourceNode, int> load = candidates.ToDictionary(node => node, node => FindObjectsByType<RtsUnit>()
                .Count(unit => unit != null && unit != this && unit.IsAlive && unit.CanGather && unit.GatherTarget == node));

            // Prefer keeping a miner near its cluster, but do not make a node completely unavailable.
            // This prevents units from idling after the local preferred patch is empty/crowded.
            IEnumerable<ResourceNode> preferred = candidates;
            if (hasResourceClusterAnchor)
            {
                const float clusterRadiusSq = WorkerClusterRadius * WorkerClusterRadius;
                ResourceNode[] localNodes = candidates.Where(node => (node.transform.position - resourceClusterAnchor).sqrMagnitude <= clusterRadiusSq).ToArray();
                if (localNodes.Length > 0) preferred = localNodes;
            }

            ResourceNode best = preferred
                .OrderBy(node => load[node] >= 3)
                .ThenBy(node => load[node])
                .ThenBy(node => (node.transform.position - this.transform.position).sqrMagnitude)
                .ThenBy(node => node.NodeId)
                .FirstOrDefault();
            if (best != null)
            {
                resourceClusterAnchor = Vector3.Lerp(resourceClusterAnchor, best.transform.position, 0.35f);
                hasResourceClusterAnchor = true;
            }
            return best;
        }

        /// <summary>
        /// Creates the cargo cube lazily the first time the worker carries something, and removes
        /// its collider so it cannot block clicks. Sizes are divided by the parent's scale so the
        /// world size stays fixed. The size grows from 0.28 to 0.38 as the load fills.
        /// </summary>
        private void UpdateCargoVisual()
        {
            if (carriedAmount <= 0)
            {
                if (cargoVisual != null) cargoVisual.SetActive(false);
                return;
            }
            if (cargoVisual == null)
            {
                cargoVisual = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cargoVisual.name = "Worker Carried Resources";
                cargoVisual.transform.SetParent(transform, false);
                Vector3 currentScale = transform.localScale;
                cargoVisual.transform.localPosition = new Vector3(0.72f / currentScale.x, 1.45f / currentScale.y, 0f);
                cargoVisual.transform.localScale = new Vector3(0.34f / currentScale.x, 0.34f / currentScale.y, 0.34f / currentScale.z);
                Destroy(cargoVisual.GetComponent<Collider>());
            }
            cargoVisual.SetActive(true);
            cargoVisual.GetComponent<Renderer>().material.color = GetResourceColor(carriedType);
            float cargoRatio = Mathf.Clamp01((float)carriedAmount / (float)CarryCapacity);
            // The spin angle comes from the time of this call, so the cube turns only when cargo
            // changes, not every frame.
            cargoVisual.transform.localRotation = Quaternion.Euler(0f, Time.time * 60f, 45f);
            float visualSize = 0.28f + cargoRatio * 0.1f;
            Vector3 parentScale = transform.localScale;
            cargoVisual.transform.localScale = new Vector3(visualSize / parentScale.x, visualSize / parentScale.y, visualSize / parentScale.z);
        }

        internal static Color GetResourceColor(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.Food: return new Color(0.85f, 0.24f, 0.18f);
                case ResourceType.Wood: return new Color(0.36f, 0.66f, 0.2f);
                case ResourceType.Gold: return new Color(1f, 0.68f, 0.08f);
                case ResourceType.Stone: return new Color(0.56f, 0.57f, 0.54f);
                case ResourceType.Iron: return new Color(0.38f, 0.42f, 0.48f);
                case ResourceType.Herbs: return new Color(0.42f, 0.7f, 0.28f);
                case ResourceType.Silver: return new Color(0.82f, 0.86f, 0.94f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Capacity is read after carriedType is set, so restored gold cargo may use the tenfold
        /// gold capacity.
        /// </summary>
        public void RestoreCargo(ResourceType type, int amount)
        {
            carriedType = type;
            carriedAmount = Mathf.Clamp(amount, 0, CarryCapacity);
            UpdateCargoVisual();
        }

        public void AssignAttack(ICombatTarget target)
        {
            AssignAttackInternal(target, false);
        }

        /// <summary>
        /// Sets the attack target. Player orders clear chain, attack-move, patrol, guard and
        /// waypoints. Automatic picks keep them so the unit can return to them afterwards. Either
        /// way, gathering and repair are dropped.
        /// </summary>
        private void AssignAttackInternal(ICombatTarget target, bool autoAcquired)
        {
            MonoBehaviour unityTarget = target as MonoBehaviour;
            RtsBuilding attackedBuildingV8 = target as RtsBuilding;
            // A protected objective building that cannot take damage yet rejects the attack. The
            // on-screen notice appears only for player-issued orders.
            if (attackedBuildingV8 != null && RtsCentralXiangyangCastleV1.Instance != null && RtsCentralXiangyangCastleV1.Instance.IsObjectiveBuildingV9(attackedBuildingV8) && !RtsCentralXiangyangCastleV1.Instance.CanReceiveDamageV8())
            {
                if (!autoAcquired) RtsTopNotification.Show("KINH CHÂU ĐANG KHÓA • phải có chủ đủ 8/8 doanh trại CENTRAL", RtsNotificationType.Warning, 2.4f);
                return;
            }
            if (!IsAlive || Stance == RtsCombatStance.NoAttack || unityTarget == null || !target.IsAlive || target.Team == Team || agent == null || !agent.isOnNavMesh)
                return;
            CancelGathering();
            repairTarget = null;
            if (!autoAcquired)
            {
                constructionChain.Clear();
                continueNearbyConstruction = false;
                attackMove = false;
                patrolActive = false;
                guardTarget = null;
                moveWaypoints.Clear();
            }
            attackTarget = target;
            attackTargetObject = unityTarget;
            attackTargetAutoAcquired = autoAcquired;
            // Guards anchor on their building. Everyone else anchors where they stand. Only
            // automatic picks use the anchor for leashing.
            engagementAnchor = guardTarget != null ? guardTarget.transform.position : transform.position;
            hasEngagementAnchor = autoAcquired;
            nextRepathTime = 0f;
            // Stopping short at 85% of range keeps the unit inside range when it arrives. Range 6
            // gives a stopping distance of 5.1.
            agent.stoppingDistance = Mathf.Max(0.35f, Data.attackRange * 0.85f);
        }

        /// <summary>
        /// Chases, kites or strikes the current target. Player units give up on enemies hidden by
        /// fog of war. Distance is measured to the closest point on the target's collider, so large
        /// buildings count as reached at their edge.
        /// </summary>
        private void UpdateCombat()
        {
            if (agent == null || !agent.isOnNavMesh)
            {
                return;
            }
            if (Team == RtsTeam.Player && attackTarget.Team == RtsTeam.Enemy && FogOfWarController.Instance != null && !FogOfWarController.Instance.IsVisible(attackTarget.CombatPosition))
            {
                CancelCombat();
                ResumePersistentOrder();
                return;
            }
            Vector3 combatPosition = attackTarget.CombatPosition;
            Collider targetCollider = attackTargetObject.GetComponent<Collider>();
            if (targetCollider != null) combatPosition = targetCollider.ClosestPoint(transform.position);
            Vector3 delta = Vector3.ProjectOnPlane(combatPosition - transform.position, Vector3.up);
            float distance = delta.magnitude;
            // Defensive ranged roles step back from units that come too close, at most once every
            // 0.55 s. With range 6 this triggers under 2.88 units and retreats 2.2 units. The step
            // is not stored as a move command.
            if (Stance == RtsCombatStance.Defensive && IsRangedCombatRole() && attackTarget is RtsUnit &&
                distance < Mathf.Max(2.2f, Data.attackRange * 0.48f) && Time.time >= nextKiteTime)
            {
                nextKiteTime = Time.time + 0.55f;
                Vector3 awayFromAttacker = Vector3.ProjectOnPlane(transform.position - attackTarget.CombatPosition, Vector3.up);
                if (awayFromAttacker.sqrMagnitude > 0.01f)
                {
                    Vector3 kitePoint = transform.position + awayFromAttacker.normalized * Mathf.Max(2.2f, Data.attackRange * 0.35f);
                    agent.stoppingDistance = Data.stoppingDistance;
                    if (TrySetSafeDestination(kitePoint, 3.5f, false)) return;
                }
            }
            if (distance > Data.attackRange)
            {
                // HoldGround never chases. A target that leaves range is simply dropped.
                if (Stance == RtsCombatStance.HoldGround)
                {
                    CancelCombat();
                    return;
                }
                // Defensive units that picked their target automatically give up once they are
                // more than 8.5 units from where the fight began.
                if (Stance == RtsCombatStance.Defensive && attackTargetAutoAcquired && hasEngagementAnchor)
                {
                    Vector3 offset = transform.position - engagementAnchor;
                    if (offset.sqrMagnitude > 8.5f * 8.5f)
                    {
                        CancelCombat();
                        ResumePersistentOrder();
                        return;
                    }
                }
                if (Time.time >= nextRepathTime)
                {
                    // Re-paths at most five times a second while chasing a moving target.
                    nextRepathTime = Time.time + 0.2f;
                    agent.SetDestination(combatPosition);
                }
                return;
            }
            agent.ResetPath();
            if (delta.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 720f * Time.deltaTime);
            if (Time.time < nextAttackTime)
            {
                return;
            }
            nextAttackTime = Time.time + Data.attackCooldown;
            GetComponent<UnitWorldSpriteVisual>()?.PlayAttack(combatPosition);
            if (Data.usesProjectile)
            {
                GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                arrow.name = Team + " Arrow";
                arrow.transform.position = transform.position + Vector3.up * 0.65f + transform.forward * 0.4f;
                arrow.transform.localScale = Vector3.one * 0.18f;
                Destroy(arrow.GetComponent<Collider>());
                // The projectile receives the raw damage from GetAttackDamage plus the damage
                // type. Only the melee branch below resolves damage and awards experience here.
                arrow.AddComponent<RtsProjectile>().Initialize(attackTarget, GetAttackDamage(), Data.projectileSpeed, Team == RtsTeam.Player ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.3f, 0.1f), this, DamageType);
            }
            else
            {
                bool targetWasAlive = attackTarget.IsAlive;
                float resolvedDamage = CombatBalance.ResolveDamage(GetAttackDamage(), DamageType, attackTarget);
                RtsBuilding targetBuilding = attackTarget as RtsBuilding;
                if (Role == RtsUnitRole.Siege && targetBuilding != null)
                {
                    SiegeEngineSpecialization spec = GetComponent<SiegeEngineSpecialization>();
                    float modifiedDamage = spec != null ? spec.ModifyBuildingDamage(targetBuilding, resolvedDamage) : resolvedDamage;
                    targetBuilding.TakeSiegeDamage(modifiedDamage, this, 1f);
                    if (spec != null) spec.OnBuildingHit(targetBuilding, modifiedDamage);
                }
                else if (targetBuilding != null)
                {
                    targetBuilding.TakeDamage(resolvedDamage, this);
                }
                else
                {
                    attackTarget.TakeDamage(resolvedDamage);
                }
                SpriteCombatVfx.Create(attackTarget.CombatPosition + Vector3.up * 0.65f, DamageType == RtsDamageType.Spear ? CombatSpriteEffect.Thrust : CombatSpriteEffect.Slash, DamageType == RtsDamageType.Spear ? 0.72f : 0.58f, 0.16f);
                if (targetWasAlive && !attackTarget.IsAlive) AwardExperience(35);
            }
        }
        /// <summary>
        /// A worker may fight back unless it is dead or carrying cargo home.
        /// </summary>
        private bool CanWorkerSelfDefendV474()
        {
            if (Role != RtsUnitRole.Worker || !IsAlive || returningResources) return false;
            return true;
        }

        /// <summary>
        /// Picks an automatic target among any units or buildings not on this team. Search range
        /// depends on stance: for example, aggro 10 and range 6 give Defensive max(7.5, 7.2) = 7.5.
        /// Workers always look at least 4.8 units out. Units are preferred over buildings, and
        /// siege units consider buildings only.
        /// </summary>
        private void AcquireNearestPlayerTarget()
        {
            RtsUnit bestTarget = null;
            float searchRange;
            switch (Stance)
            {
                case RtsCombatStance.NoAttack: searchRange = 0f; break;
                case RtsCombatStance.HoldGround: searchRange = Data.attackRange; break;
                case RtsCombatStance.Defensive: searchRange = Mathf.Max(Data.attackRange + 1.5f, Data.aggroRange * 0.72f); break;
                default: searchRange = Data.aggroRange; break;
            }
            if (Role == RtsUnitRole.Worker && !attackMove) searchRange = Mathf.Max(searchRange, Mathf.Max(4.8f, Data.attackRange + 2.4f));
            if (searchRange <= 0f) return;
            float bestScore = float.MaxValue;
            if (Role != RtsUnitRole.Siege)
            {
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>())
            {
                if (unit == this || !unit.IsAlive || unit.Team == Team) continue;
                if (Team == RtsTeam.Player && FogOfWarController.Instance != null && !FogOfWarController.Instance.IsVisible(unit.transform.position)) continue;
                float rangeSq = (unit.transform.position - transform.position).sqrMagnitude;
                if (rangeSq >= searchRange * searchRange) continue;
                float reservedDamage = ProjectileReservationTracker.GetReservedDamage(unit);
                // Ranged units skip targets that incoming projectiles are already expected to kill
                // (reserved damage of at least 92% of current health).
                if (Data.attackRange > 2.1f && reservedDamage >= unit.Health * 0.92f) continue;
                float multiplier = CombatBalance.GetMultiplier(DamageType, unit.ArmorClass);
                float missingHealthRatio = unit.MaxHealth > 0f ? unit.Health / unit.MaxHealth : 1f;
                float advantageScore = Mathf.Max(0f, multiplier - 1f) * 24f;
                float woundedScore = (1f - missingHealthRatio) * 7f;
                float threatScore = 0f;
                if (Stance == RtsCombatStance.Defensive)
                {
                    bool cavalryDefenseTarget = Role == RtsUnitRole.Cavalry || Role == RtsUnitRole.SteppeLancer;
                    bool antiCavalryThreat = unit.Role == RtsUnitRole.Pikeman || unit.Role == RtsUnitRole.FemalePikeman || unit.Role == RtsUnitRole.SteppeLancer;
                    if (cavalryDefenseTarget && antiCavalryThreat) threatScore = 18f;
                }
                // Lower is better: squared distance minus bonuses. A 1.5 damage multiplier
                // subtracts 12, a target at half health subtracts 3.5, and a Defensive cavalry
                // unit adds 18 for anti-cavalry threats so it avoids them.
                float score = rangeSq - advantageScore - woundedScore + threatScore;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestTarget = unit;
                }
            }
            }
            if (bestTarget != null)
            {
                AssignAttackInternal(bestTarget, true);
            }
            if (bestTarget != null) return;
            float bestDistanceSq = searchRange * searchRange;
            // Each building nearer than the best so far reassigns the attack, so the nearest
            // building in range is the one that remains.
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
            {
                if (!building.IsAlive || building.Team == Team) continue;
                if (Team == RtsTeam.Player && FogOfWarController.Instance != null && !FogOfWarController.Instance.IsVisible(building.transform.position)) continue;
                float distanceSq = (building.transform.position - transform.position).sqrMagnitude;
                if (distanceSq >= bestDistanceSq) continue;
                bestDistanceSq = distanceSq;
                AssignAttackInternal(building, true);
            }
        }

        /// <summary>
        /// Applies damage after armor, with at least 1 per hit: 10 damage against armor 2 and a
        /// defense bonus of 3 deals 5. Player workers take nothing while the player's faction is
        /// Shu. On death the unit frees its economy slot and is destroyed 0.15 s later.
        /// </summary>
        public void TakeDamage(float amount)
        {
            if (RtsMatchController.Instance != null && RtsMatchController.Instance.IsFinished) return;
            if (!IsAlive || amount <= 0f) return;
            float resolved = Team == RtsTeam.Player && Role == RtsUnitRole.Worker && FactionController.Instance != null && FactionController.Instance.CurrentFaction == RtsFaction.Shu ? 0f : Mathf.Max(1f, amount - Data.armor - defenseBonus - heroAuraArmorBonus);
            Health = Mathf.Max(0f, Health - resolved);
            RtsGameAudioFeedbackV1.PlayCombat();
            FloatingCombatText.Show(transform.position + Vector3.up * 1.4f, "-" + Mathf.CeilToInt(resolved), new Color(1f, 0.28f, 0.18f));
            if (healthBar != null) healthBar.SetNormalized(Health / MaxHealth);
            if (bodyRenderer != null)
            {
                bodyRenderer.material.color = Color.Lerp(Color.red, baseColor, Health / MaxHealth);
            }
            GetComponent<RtsVisualFeedback>()?.Flash(new Color(1f, 0.12f, 0.05f), 0.14f);
            GetComponent<UnitWorldSpriteVisual>()?.PlayHit();
            if (Team == RtsTeam.Player) StrategicMapController.ReportAttack(transform.position);
            if (!IsAlive)
            {
                GetComponent<UnitWorldSpriteVisual>()?.PlayDeath();
                SpriteCombatVfx.Create(transform.position + Vector3.up * 0.6f, Role == RtsUnitRole.Healer ? CombatSpriteEffect.Heal : CombatSpriteEffect.Slash, 1.1f, 0.32f);
                RtsHero hero = GetComponent<RtsHero>();
                if (Team == RtsTeam.Player) GameStatistics.Instance?.RecordPlayerUnitLost();
                if (Team == RtsTeam.Player && owningEconomy != null) owningEconomy.ReleaseUnit();
                hero?.NotifyDeath();
                if (selectionRing != null) selectionRing.SetActive(false);
                if (agent != null && agent.isOnNavMesh) agent.ResetPath();
                Destroy(gameObject, 0.15f);
            }
        }
        /// <summary>
        /// Clamped to at least 1, so restoring never kills the unit. It sets health silently, with
        /// no floating text.
        /// </summary>
        public void RestoreHealth(float value)
        {
            Health = Mathf.Clamp(value, 1f, MaxHealth);
            if (healthBar != null) healthBar.SetNormalized(Health / MaxHealth);
            if (bodyRenderer != null) bodyRenderer.material.color = Color.Lerp(Color.red, baseColor, Health / MaxHealth);
        }

        /// <summary>
        /// Ignored for dead or full-health units. The floating text shows only the amount actually
        /// gained after the cap.
        /// </summary>
        public void AddHealth(float amount)
        {
            if (!IsAlive || amount <= 0f || Health >= MaxHealth) return;
            float oldHealth = Health;
            Health = Mathf.Min(MaxHealth, Health + amount);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.4f, "+" + Mathf.CeilToInt(Health - oldHealth), new Color(0.25f, 1f, 0.35f));
            if (healthBar != null) healthBar.SetNormalized(Health / MaxHealth);
            GetComponent<RtsVisualFeedback>()?.Flash(new Color(0.2f, 1f, 0.35f), 0.18f);
            GetComponent<UnitWorldSpriteVisual>()?.PlayHeal();
        }

        public void AttackMoveTo(Vector3 destination)
        {
            AssignAttackMoveInternal(destination, false);
        }

        public void AssignAutoCounterPush(Vector3 destination)
        {
            AssignAttackMoveInternal(destination, true);
        }

        /// <summary>
        /// MoveTo clears all tasks and sets the path first. The attack-move flags are added
        /// afterwards, so NoAttack stance turns this into a plain move.
        /// </summary>
        private void AssignAttackMoveInternal(Vector3 destination, bool autoAssigned)
        {
            MoveTo(destination);
            if (Stance == RtsCombatStance.NoAttack)
            {
                attackMove = false;
                attackMoveAutoAssigned = false;
                return;
            }
            attackMove = true;
            attackMoveAutoAssigned = autoAssigned;
            // Uses the NavMesh-snapped goal when MoveTo recorded one, so the arrival check
            // compares against a reachable point.
            attackMoveDestination = hasCommandDestination ? lastCommandDestination : destination;
        }

        /// <summary>
        /// Cancels only counter-pushes that were assigned automatically. A player's attack-move is
        /// left alone.
        /// </summary>
        public void ReleaseAutoCounterPush()
        {
            if (!attackMoveAutoAssigned) return;
            attackMove = false;
            attackMoveAutoAssigned = false;
            CancelCombat();
            hasCommandDestination = false;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.stoppingDistance = Data.stoppingDistance;
            }
        }

        /// <summary>
        /// Moves the unit into another region, snapping the point onto the mesh within 12 units. An
        /// agent that is off the mesh is turned off, placed by transform and turned back on before
        /// warping.
        /// </summary>
        public void TeleportForRegion(Vector3 destination)
        {
            StopCurrentCommand();
            if (agent == null) return;
            Vector3 target = destination;
            if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 12f, NavMesh.AllAreas))
                target = hit.position;
            if (!agent.enabled || !agent.isOnNavMesh)
            {
                if (agent.enabled) agent.enabled = false;
                transform.position = target;
                agent.enabled = true;
                if (agent.isOnNavMesh) agent.Warp(target);
            }
            else
            {
                agent.Warp(target);
            }
            if (agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = false;
                agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            }
            hasCommandDestination = false;
            hasFormationFacing = false;
        }
        /// <summary>
        /// Player workers with cargo deliver it and then idle, keeping restAfterDropoff until the
        /// deposit. Without cargo they stop at once.
        /// </summary>
        public void ReturnResourcesAndRest()
        {
            if (!CanGather || Team != RtsTeam.Player || !Exists) return;
            restAfterDropoff = true;
            farmTarget = null;
            if (carriedAmount > 0)
            {
                if (gatherEconomy == null) gatherEconomy = owningEconomy;
                BeginReturnResources();
            }
            else
            {
                StopCurrentCommand();
                restAfterDropoff = false;
            }
        }

        /// <summary>
        /// The common reset used by most player orders. It clears every task and flag and leaves
        /// the agent unstopped with its data stopping distance. It keeps cargo, the auto-gather
        /// preference and the restAfterDropoff flag.
        /// </summary>
        public void StopCurrentCommand()
        {
            workerResourceStoppedV104 = false;
            emergencyRetreatUntil = 0f;
            CancelGathering();
            CancelCombat();
            farmTarget = null;
            repairTarget = null;
            repairAutoAssigned = false;
            continueNearbyConstruction = false;
            hasRepairApproachPoint = false;
            constructionChain.Clear();
            attackMove = false;
            attackMoveAutoAssigned = false;
            patrolActive = false;
            guardTarget = null;
            guardAutoAssigned = false;
            moveWaypoints.Clear();
            hasCommandDestination = false;
            hasFormationFacing = false;
            commandStuckSince = 0f;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.isStopped = false;
                agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            }
        }

        /// <summary>
        /// Adds a waypoint snapped onto the mesh within 4 units. If the agent has no path, the
        /// first waypoint starts straight away.
        /// </summary>
        public void QueueMoveTo(Vector3 destination)
        {
            if (Team != RtsTeam.Player || agent == null || !agent.isOnNavMesh) return;
            if (moveWaypoints.Count >= MaxQueuedWaypoints) return;
            constructionChain.Clear();
            continueNearbyConstruction = false;
            if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                destination = hit.position;
            moveWaypoints.Enqueue(destination);
            if (!agent.hasPath)
            {
                UpdateWaypoints();
            }
        }

        /// <summary>
        /// Starts the next waypoint once the current path has ended or is within 0.15 of the
        /// stopping distance. Waypoints replace any gathering or combat.
        /// </summary>
        private void UpdateWaypoints()
        {
            if (agent == null || !agent.isOnNavMesh || agent.pathPending) return;
            if (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.15f) return;
            if (moveWaypoints.Count == 0) return;
            CancelGathering();
            CancelCombat();
            farmTarget = null;
            agent.stoppingDistance = Data.stoppingDistance;
            TrySetSafeDestination(moveWaypoints.Dequeue(), 4f);
        }

        /// <summary>
        /// NoAttack drops all combat and attack-moves. HoldGround drops attack-moves and any
        /// automatic target but keeps a player-chosen one.
        /// </summary>
        public void SetStance(RtsCombatStance stance)
        {
            Stance = stance;
            GetComponent<UnitWorldSpriteVisual>()?.SetStance(stance);
            if (stance == RtsCombatStance.NoAttack)
            {
                attackMove = false;
                attackMoveAutoAssigned = false;
                CancelCombat();
                if (agent != null && agent.isOnNavMesh) agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            }
            else if (stance == RtsCombatStance.HoldGround)
            {
                attackMove = false;
                attackMoveAutoAssigned = false;
                if (attackTargetAutoAcquired) CancelCombat();
            }
        }

        /// <summary>
        /// Queues the given unfinished buildings of this team in order and starts the first one.
        /// continueNearbyConstruction stays on, so the worker looks for more work nearby when the
        /// queue runs out.
        /// </summary>
        public void AssignConstructionChain(IEnumerable<RtsBuilding> buildings)
        {
            if (!CanGather || Team != RtsTeam.Player || buildings == null) return;
            StopCurrentCommand();
            constructionChain.Clear();
            continueNearbyConstruction = true;
            CancelWorkerEconomyOrdersForConstruction();
            foreach (RtsBuilding building in buildings)
            {
                if (building != null && building.Team == Team && building.IsAlive && building.IsUnderConstruction)
                    constructionChain.Enqueue(building);
            }
            AdvanceConstructionChain();
        }

        /// <summary>
        /// Takes queued buildings until one is still valid and sends the worker to its ring spot.
        /// With the queue empty it falls back to searching nearby. Returns false when no work was
        /// assigned.
        /// </summary>
        private bool AdvanceConstructionChain()
        {
            while (constructionChain.Count > 0)
            {
                RtsBuilding building = constructionChain.Dequeue();
                if (building == null || !building.IsAlive || !building.IsUnderConstruction) continue;
                farmTarget = null;
                repairTarget = building;
                repairAutoAssigned = false;
                continueNearbyConstruction = true;
                repairApproachPoint = GetRepairApproachPoint(building);
                hasRepairApproachPoint = true;
                if (!RecoverAgentToNavMesh()) return false;
                agent.isStopped = false;
                agent.stoppingDistance = 0.75f;
                TrySetSafeDestination(repairApproachPoint, 4f, false);
                return true;
            }
            repairTarget = null;
            repairAutoAssigned = false;
            hasRepairApproachPoint = false;
            return continueNearbyConstruction && TryAssignNearbyConstruction();
        }
        public void AssignRepair(RtsBuilding building)
        {
            AssignRepairInternal(building, false);
        }

        public void AssignAutoRepair(RtsBuilding building)
        {
            AssignRepairInternal(building, true);
        }

        /// <summary>
        /// Manual orders keep searching for nearby construction afterwards. Automatic ones do not.
        /// The auto-repair flag is set only for finished buildings, so only those are subject to
        /// the wood reserve.
        /// </summary>
        private void AssignRepairInternal(RtsBuilding building, bool autoAssigned)
        {
            if (!CanGather || Team != RtsTeam.Player || building == null || building.Team != Team || !building.IsAlive || agent == null) return;
            StopCurrentCommand();
            constructionChain.Clear();
            continueNearbyConstruction = !autoAssigned;
            CancelWorkerEconomyOrdersForConstruction();
            repairTarget = building;
            repairAutoAssigned = autoAssigned && !building.IsUnderConstruction;
            if (!RecoverAgentToNavMesh())
            {
                repairTarget = null;
                continueNearbyConstruction = false;
                return;
            }
            agent.isStopped = false;
            repairApproachPoint = GetRepairApproachPoint(building);
            hasRepairApproachPoint = true;
            agent.stoppingDistance = 0.75f;
            TrySetSafeDestination(repairApproachPoint, 4f, false);
        }

        private void CancelWorkerEconomyOrdersForConstruction()
        {
            CancelGathering();
            farmTarget = null;
            restAfterDropoff = false;
            hasResourceClusterAnchor = false;
            workerStuckSince = 0f;
            nextDropOffRetry = 0f;
        }

        /// <summary>
        /// Picks the unfinished building within range that has the fewest assigned workers, nearest
        /// first on ties. With none found it stops searching and clears the path.
        /// </summary>
        private bool TryAssignNearbyConstruction(float searchRadius = BuildingSearchRadius)
        {
            if (!continueNearbyConstruction || !CanGather || !IsAlive || agent == null)
                return false;
            float radiusSq = searchRadius * searchRadius;
            RtsBuilding candidate = FindObjectsByType<RtsBuilding>()
                .Where(building => building != null && building.IsAlive && building.Team == Team && building.IsUnderConstruction && (building.transform.position - transform.position).sqrMagnitude <= radiusSq)
                .OrderBy(building => building.AssignedBuildWorkers)
                .ThenBy(building => (building.transform.position - transform.position).sqrMagnitude)
                .FirstOrDefault();
            if (candidate == null)
            {
                continueNearbyConstruction = false;
                if (agent.isOnNavMesh) agent.ResetPath();
                agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
                return false;
            }
            CancelWorkerEconomyOrdersForConstruction();
            repairTarget = candidate;
            repairAutoAssigned = false;
            repairApproachPoint = GetRepairApproachPoint(candidate);
            hasRepairApproachPoint = true;
            if (!RecoverAgentToNavMesh())
            {
                repairTarget = null;
                continueNearbyConstruction = false;
                return false;
            }
            agent.isStopped = false;
            agent.stoppingDistance = 0.75f;
            TrySetSafeDestination(repairApproachPoint, 4f, false);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.35f, "NEXT BUILD", new Color(0.3f, 0.9f, 1f));
            return true;
        }

        /// <summary>
        /// Spreads builders around an ellipse outside the building using the golden angle per
        /// UnitId. Id 1 gets 137.5 degrees, 2 gets 275, and 3 gets 52.5, so neighbouring ids land
        /// far apart. If the ring spot is off the mesh, the nearest point by the building is used.
        /// </summary>
        private Vector3 GetRepairApproachPoint(RtsBuilding building)
        {
            Collider buildingCollider = building.GetComponent<Collider>();
            Bounds bounds = buildingCollider != null ? buildingCollider.bounds : new Bounds(building.transform.position, building.transform.localScale);
            float angle = UnitId * 137.508f * Mathf.Deg2Rad;
            float xRadius = Mathf.Max(1.5f, bounds.extents.x + WorkerWorkRingPadding);
            float zRadius = Mathf.Max(1.5f, bounds.extents.z + WorkerWorkRingPadding);
            Vector3 elevated = new Vector3(
                bounds.center.x + Mathf.Cos(angle) * xRadius,
                transform.position.y,
                bounds.center.z + Mathf.Sin(angle) * zRadius);
            if (NavMesh.SamplePosition(elevated, out NavMeshHit sampled, WorkerWorkSampleDistance, NavMesh.AllAreas))
            {
                return sampled.position;
            }
            // If that ring spot is not reachable, use the closest NavMesh point near the building.
            Vector3 groundTarget = buildingCollider != null ? buildingCollider.ClosestPoint(transform.position) : building.transform.position;
            return NavMesh.SamplePosition(groundTarget, out NavMeshHit groundSampled, WorkerGroundFallbackSampleDistance, NavMesh.AllAreas)
                ? groundSampled.position : groundTarget;
        }

        /// <summary>
        /// Walks to the ring spot and works on the building every 0.5 s. When the building finishes
        /// or is fully repaired, the worker moves on to its queue or to nearby construction.
        /// </summary>
        private void UpdateRepair()
        {
            if (repairTarget == null || !repairTarget.IsAlive || !repairTarget.IsDamaged)
            {
                repairTarget = null;
                repairAutoAssigned = false;
                hasRepairApproachPoint = false;
                if (constructionChain.Count > 0 && AdvanceConstructionChain()) return;
                if (continueNearbyConstruction) TryAssignNearbyConstruction();
                return;
            }
            // Auto-repair of a finished building stops once wood is at or below 80, or when there
            // is no economy.
            if (repairAutoAssigned && !repairTarget.IsUnderConstruction && (owningEconomy == null || owningEconomy.Wood <= AutoRepairWoodReserve))
            {
                repairTarget = null;
                repairAutoAssigned = false;
                hasRepairApproachPoint = false;
                if (agent != null && agent.isOnNavMesh) agent.ResetPath();
                return;
            }
            if (!hasRepairApproachPoint)
            {
                repairApproachPoint = GetRepairApproachPoint(repairTarget);
                hasRepairApproachPoint = true;
            }
            Vector3 workArrivalDelta = repairApproachPoint - transform.position;
            bool tooFar = workArrivalDelta.sqrMagnitude > BuildingArrivalDistance * BuildingArrivalDistance;
            if (tooFar)
            {
                if (Time.time >= nextRepathTime)
                {
                    nextRepathTime = Time.time + 0.4f;
                    if (NavMesh.SamplePosition(repairApproachPoint, out NavMeshHit milestoneHit, 2f, NavMesh.AllAreas))
                        repairApproachPoint = milestoneHit.position;
                    agent.SetDestination(repairApproachPoint);
                }
                return;
            }
            agent.ResetPath();
            if (Time.time < nextRepairTime) return;
            nextRepairTime = Time.time + BuildingWorkInterval;
            // Counts same-team workers working on this building within 7 units of its centre, this
            // one included.
            int activeBuilders = FindObjectsByType<RtsUnit>().Count(unit =>
                unit != null && unit.IsAlive && unit.Team == Team && unit.CanGather &&
                unit.RepairTarget == repairTarget &&
                (unit.transform.position - repairTarget.transform.position).sqrMagnitude <=
                    BuildingWorkerContributionRadius * BuildingWorkerContributionRadius);
            // Each builder adds 1/sqrt(n). With 4 builders each adds 18 × 0.5 = 9 per tick, 36 in
            // total, compared with 18 for a single builder.
            float buildContribution = 1f / Mathf.Sqrt(Mathf.Max(1, activeBuilders));
            if (repairTarget.IsUnderConstruction)
            {
                repairTarget.Repair(18f * buildContribution);
                if (repairTarget != null && !repairTarget.IsUnderConstruction)
                {
                    repairTarget = null;
                    hasRepairApproachPoint = false;
                    if (constructionChain.Count > 0 && AdvanceConstructionChain()) return;
                    if (continueNearbyConstruction) TryAssignNearbyConstruction();
                }
            }
            else if (owningEconomy != null)
            {
                // Repair is charged to the owning economy. A repair tick is skipped when there is
                // no economy.
                repairTarget.TryRepairWithCost(8f * buildContribution, owningEconomy);
                if (repairTarget != null && !repairTarget.IsDamaged)
                {
                    repairTarget = null;
                    hasRepairApproachPoint = false;
                    if (continueNearbyConstruction) TryAssignNearbyConstruction();
                }
            }
        }

        /// <summary>
        /// Level is 1 + experience / 100, capped at 5. At 35 per kill, the third kill (105) reaches
        /// level 2. Each level gained adds 0.1 to the damage multiplier and heals 10% of max
        /// health. Player units record a kill statistic on every call.
        /// </summary>
        public void AwardExperience(int amount, bool heroProgress = true)
        {
            if (amount <= 0 || !IsAlive) return;
            if (Team == RtsTeam.Player) GameStatistics.Instance?.RecordKill();
            Experience += amount;
            if (heroProgress && GetComponent<RtsHero>() != null) HeroController.Instance?.AwardActiveHeroExperience(amount);
            int newLevel = Mathf.Clamp(1 + Experience / 100, 1, 5);
            if (newLevel <= Level) return;
            int levelsGained = newLevel - Level;
            Level = newLevel;
            damageMultiplier += levelsGained * 0.1f;
            AddHealth(MaxHealth * 0.1f * levelsGained);
            GetComponent<UnitWorldSpriteVisual>()?.RefreshRank();
            if (Team == RtsTeam.Player) GameEventLog.Instance?.Add(Role + " reached level " + Level);
        }

        /// <summary>
        /// Runs once. Health is reset to the new maximum, and the tint moves 55% toward purple.
        /// </summary>
        public void ConfigureElite()
        {
            if (IsElite) return;
            IsElite = true;
            maxHealthMultiplier = 1.75f;
            damageMultiplier *= 1.45f;
            Health = MaxHealth;
            transform.localScale *= 1.28f;
            baseColor = Color.Lerp(baseColor, new Color(0.8f, 0.2f, 1f), 0.55f);
            if (bodyRenderer != null) bodyRenderer.material.color = baseColor;
            GetComponent<UnitWorldSpriteVisual>()?.RefreshRank();
        }

        /// <summary>
        /// Applies the elite setup first, so the factors stack. Starting from 1, max health becomes
        /// 1.75 × 1.7 = 2.975 and damage 1.45 × 1.6 = 2.32, and scale grows by 1.28 × 1.2.
        /// </summary>
        public void ConfigureCommander()
        {
            if (IsCommander) return;
            ConfigureElite();
            IsCommander = true;
            maxHealthMultiplier *= 1.7f;
            damageMultiplier *= 1.6f;
            Health = MaxHealth;
            transform.localScale *= 1.2f;
            baseColor = Color.Lerp(baseColor, new Color(1f, 0.65f, 0.08f), 0.65f);
            if (bodyRenderer != null) bodyRenderer.material.color = baseColor;
            GetComponent<UnitWorldSpriteVisual>()?.RefreshRank();
            FloatingCombatText.Show(transform.position + Vector3.up * 1.8f, "COMMANDER", new Color(1f, 0.72f, 0.08f));
        }

        /// <summary>
        /// Multiplies base damage by every active factor. It is called once per attack, and calling
        /// it spends a ready cavalry charge (×1.75) and ends any ambush, so the next shot gets
        /// neither.
        /// </summary>
        private float GetAttackDamage()
        {
            float result = Data.attackDamage * damageMultiplier * battleCryMultiplier * heroAuraDamageMultiplier * supplyDamageMultiplier * terrainDamageMultiplier * ambushDamageMultiplier;
            if (Team == RtsTeam.Player && FactionController.Instance != null) result *= FactionController.Instance.GetUnitDamageMultiplier(Role);
            if (Team == RtsTeam.Player && TechnologyController.Instance != null) result *= TechnologyController.Instance.GetSpecialistDamageMultiplier(Role, DamageType, attackTarget);
            bool chargeCapable = Role == RtsUnitRole.Cavalry || Role == RtsUnitRole.SteppeLancer;
            if (chargeCapable && chargeReady)
            {
                chargeReady = false;
                chargeMeter = 0f;
                result *= 1.75f;
                FloatingCombatText.Show(transform.position + Vector3.up * 1.5f, "CHARGE!", new Color(1f, 0.68f, 0.08f));
                SpriteCombatVfx.Create(transform.position + Vector3.up * 1f, CombatSpriteEffect.CavalryCharge, 3.5f, 0.65f);
            }
            if (IsHiddenInAmbush) { IsHiddenInAmbush = false; ambushDamageMultiplier = 1f; ambushUntil = 0f; }
            return result;
        }

        /// <summary>
        /// Ambush damage is at least 1× and lasts at least 0.5 s. Attacking reveals the unit early
        /// through GetAttackDamage.
        /// </summary>
        public void SetForestAmbush(bool active, float multiplier = 1.25f, float duration = 3f)
        {
            if (!IsAlive) return;
            if (!active)
            {
                IsHiddenInAmbush = false;
                ambushDamageMultiplier = 1f;
                ambushUntil = 0f;
                return;
            }
            IsHiddenInAmbush = true;
            ambushDamageMultiplier = Mathf.Max(1f, multiplier);
            ambushUntil = Time.time + Mathf.Max(0.5f, duration);
        }

        public void AssignToHeroArmy(string heroCode)
        {
            ArmyHeroCode = heroCode ?? string.Empty;
        }

        /// <summary>
        /// Stacks with the current supply factors by multiplication, clamped to 0.6–1.35 for damage
        /// and 0.6–1.25 for speed. The duration can only be extended. The speed set here is
        /// replaced by Update's own formula on the next frame.
        /// </summary>
        public void ApplyStratagem(float duration, float damageMultiplier, float speedMultiplier, float moraleBonus)
        {
            if (!IsAlive || Data == null) return;
            Morale01 = Mathf.Clamp01(Morale01 + moraleBonus);
            supplyDamageMultiplier = Mathf.Clamp(supplyDamageMultiplier * damageMultiplier, 0.6f, 1.35f);
            supplySpeedMultiplier = Mathf.Clamp(supplySpeedMultiplier * speedMultiplier, 0.6f, 1.25f);
            supplyUntil = Mathf.Max(supplyUntil, Time.time + Mathf.Max(1f, duration));
            if (agent != null) agent.speed = Data.moveSpeed * supplySpeedMultiplier;
        }

        /// <summary>
        /// Replaces the terrain factors (damage 0.65–1.30, speed 0.55–1.30) and can only extend
        /// their duration.
        /// </summary>
        public void ApplyTerrainReadiness(float duration, string terrainName, float damageMultiplier, float speedMultiplier)
        {
            if (!IsAlive || Data == null) return;
            TacticalTerrainName = terrainName ?? "Đồng Bằng";
            terrainDamageMultiplier = Mathf.Clamp(damageMultiplier, 0.65f, 1.30f);
            terrainSpeedMultiplier = Mathf.Clamp(speedMultiplier, 0.55f, 1.30f);
            terrainUntil = Mathf.Max(terrainUntil, Time.time + Mathf.Max(0.5f, duration));
            if (agent != null)
            {
                float factionSpeed = Data.moveSpeed * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(Role) : 1f);
                agent.speed = factionSpeed * supplySpeedMultiplier * terrainSpeedMultiplier;
            }
        }

        /// <summary>
        /// Unlike ApplyStratagem, this replaces the supply factors and morale instead of stacking
        /// them, clamped to 0.65–1.05.
        /// </summary>
        public void ApplySupplyReadiness(float duration, float morale01, float damageMultiplier, float speedMultiplier)
        {
            if (!IsAlive || Data == null) return;
            Morale01 = Mathf.Clamp01(morale01);
            supplyDamageMultiplier = Mathf.Clamp(damageMultiplier, 0.65f, 1.05f);
            supplySpeedMultiplier = Mathf.Clamp(speedMultiplier, 0.65f, 1.05f);
            supplyUntil = Mathf.Max(supplyUntil, Time.time + Mathf.Max(0.5f, duration));
            if (agent != null)
            {
                float factionSpeed = Data.moveSpeed * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(Role) : 1f);
                agent.speed = factionSpeed * supplySpeedMultiplier;
            }
        }

        /// <summary>
        /// The formation speed (clamped 0.65–1.35) lasts until armyFormationSpeedUntil, because
        /// Update leaves agent speed alone until then.
        /// </summary>
        public void ApplyArmyCommand(float duration, float damageMultiplierBonus, float armorBonus, float speedMultiplier)
        {
            ApplyHeroAura(duration, damageMultiplierBonus, armorBonus);
            if (!IsAlive || agent == null || Data == null) return;
            armyFormationSpeedUntil = Mathf.Max(armyFormationSpeedUntil, Time.time + Mathf.Max(0.1f, duration));
            float factionSpeed = Data.moveSpeed * (Team == RtsTeam.Player && FactionController.Instance != null ? FactionController.Instance.GetMoveSpeedMultiplier(Role) : 1f);
            agent.speed = factionSpeed * Mathf.Clamp(speedMultiplier, 0.65f, 1.35f);
        }

        /// <summary>
        /// Player units only. The strongest bonus and the latest end time win, so a weaker aura
        /// never weakens a stronger one.
        /// </summary>
        public void ApplyHeroAura(float duration, float damageMultiplierBonus, float armorBonus)
        {
            if (!IsAlive || Team != RtsTeam.Player) return;
            heroAuraDamageMultiplier = Mathf.Max(heroAuraDamageMultiplier, damageMultiplierBonus);
            heroAuraArmorBonus = Mathf.Max(heroAuraArmorBonus, armorBonus);
            heroAuraUntil = Mathf.Max(heroAuraUntil, Time.time + duration);
        }

        public void ApplyHeroGuard(float duration, float armorBonus)
        {
            if (!IsAlive || Team != RtsTeam.Player) return;
            defenseBonus = Mathf.Max(defenseBonus, armorBonus);
            defenseUntil = Mathf.Max(defenseUntil, Time.time + duration);
        }

        public void ApplyBattleCry(float duration, float multiplier)
        {
            if (!IsAlive || Team != RtsTeam.Player) return;
            battleCryMultiplier = Mathf.Max(battleCryMultiplier, multiplier);
            battleCryUntil = Mathf.Max(battleCryUntil, Time.time + duration);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.4f, "BATTLE CRY!", new Color(1f, 0.72f, 0.12f));
        }

        /// <summary>
        /// Player workers get the armor bonus and walk to the shelter. While the bonus lasts,
        /// Update also skips their automatic target search.
        /// </summary>
        public void ApplyTownBell(float duration, float armorBonus, Vector3 shelterPosition)
        {
            if (!IsAlive || Team != RtsTeam.Player || Role != RtsUnitRole.Worker) return;
            defenseBonus = Mathf.Max(defenseBonus, armorBonus);
            defenseUntil = Mathf.Max(defenseUntil, Time.time + duration);
            MoveTo(shelterPosition);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.35f, "TO SAFETY!", new Color(0.3f, 0.8f, 1f));
        }

        /// <summary>
        /// Goes back and forth between the current position (with y set to 0) and the destination.
        /// UpdatePatrol flips the leg at each arrival.
        /// </summary>
        public void AssignPatrol(Vector3 destination)
        {
            if (Team != RtsTeam.Player || agent == null || !agent.isOnNavMesh) return;
            StopCurrentCommand();
            patrolStart = transform.position;
            patrolStart.y = 0f;
            patrolEnd = destination;
            patrolToEnd = true;
            patrolActive = true;
            TrySetSafeDestination(patrolEnd, 4f);
        }

        public void AssignGuard(RtsBuilding building)
        {
            AssignGuardInternal(building, false);
        }

        public void AssignAutoGuard(RtsBuilding building)
        {
            AssignGuardInternal(building, true);
        }

        /// <summary>
        /// Player units only. StopCurrentCommand resets the stopping distance, so the guard's 2.5
        /// is set afterwards.
        /// </summary>
        private void AssignGuardInternal(RtsBuilding building, bool autoAssigned)
        {
            if (Team != RtsTeam.Player || building == null || building.Team != Team || !building.IsAlive) return;
            StopCurrentCommand();
            guardTarget = building;
            guardAutoAssigned = autoAssigned;
            nextGuardScan = 0f;
            agent.stoppingDistance = 2.5f;
            TrySetSafeDestination(building.transform.position, 4f);
        }

        /// <summary>
        /// Releases only automatic guards. A player's guard order stays.
        /// </summary>
        public void ReleaseAutoGuard()
        {
            if (!guardAutoAssigned) return;
            guardTarget = null;
            guardAutoAssigned = false;
            CancelCombat();
            hasCommandDestination = false;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.ResetPath();
                agent.stoppingDistance = Data.stoppingDistance;
            }
        }

        private void UpdatePatrol()
        {
            if (!patrolActive || agent == null || !agent.isOnNavMesh || agent.pathPending) return;
            if (agent.hasPath && agent.remainingDistance > agent.stoppingDistance + 0.25f) return;
            patrolToEnd = !patrolToEnd;
            TrySetSafeDestination(patrolToEnd ? patrolEnd : patrolStart, 4f);
        }

        /// <summary>
        /// Attacks the enemy unit nearest to the guarded building within 11 units. With no enemy
        /// nearby, the unit walks back if it has drifted more than 5 units. A dead or missing
        /// building ends the guard.
        /// </summary>
        private void UpdateGuardCommand()
        {
            if (guardTarget == null || !guardTarget.IsAlive)
            {
                guardTarget = null;
                guardAutoAssigned = false;
                return;
            }
            RtsUnit nearbyEnemy = null;
            float bestDistanceSq = GuardEnemySearchRadius * GuardEnemySearchRadius;
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>())
            {
                if (!unit.IsAlive || unit.Team == Team) continue;
                float distanceSq = (unit.transform.position - guardTarget.transform.position).sqrMagnitude;
                if (distanceSq >= bestDistanceSq) continue;
                bestDistanceSq = distanceSq;
                nearbyEnemy = unit;
            }
            if (nearbyEnemy != null)
            {
                AssignAttackInternal(nearbyEnemy, true);
                return;
            }
            if ((transform.position - guardTarget.transform.position).sqrMagnitude > GuardReturnDistanceSq && agent.isOnNavMesh)
                TrySetSafeDestination(guardTarget.transform.position, 4f);
        }

        /// <summary>
        /// Cavalry build charge while moving at 4.5 or faster, and lose it at half that rate
        /// otherwise. Two seconds of fast movement makes the charge ready. Moving for 1.5 s,
        /// slowing for 1 s, then moving 1.5 s more gives 1.5 - 0.5 + 1.5 = 2.5.
        /// </summary>
        private void UpdateCharge()
        {
            if ((Role != RtsUnitRole.Cavalry && Role != RtsUnitRole.SteppeLancer) || chargeReady || agent == null || !agent.isOnNavMesh) return;
            if (agent.velocity.magnitude >= 4.5f) chargeMeter += Time.deltaTime;
            else chargeMeter = Mathf.Max(0f, chargeMeter - Time.deltaTime * 0.5f);
            if (chargeMeter >= 2f)
            {
                chargeReady = true;
                FloatingCombatText.Show(transform.position + Vector3.up * 1.5f, "CHARGE READY", new Color(1f, 0.82f, 0.18f));
            }
        }

        /// <summary>
        /// Healers count as ranged, so in Defensive stance they also kite away from attackers who
        /// come too close.
        /// </summary>
        private bool IsRangedCombatRole()
        {
            return Role == RtsUnitRole.Archer || Role == RtsUnitRole.FemaleArcher ||
                Role == RtsUnitRole.Crossbowman || Role == RtsUnitRole.LongbowRanger ||
                Role == RtsUnitRole.Healer;
        }

        /// <summary>
        /// The base interval divided by the player's technology speed factor. A 1.25 s base with a
        /// 1.25 factor gives 1.0 s. Both the divisor and the result have a floor of 0.05.
        /// </summary>
        private float GetGatherInterval(ResourceType type)
        {
            float gatherMultiplier = 1f;
            if (Team == RtsTeam.Player && WorkerAgriculturalTechnologyController.Instance != null)
                gatherMultiplier = WorkerAgriculturalTechnologyController.Instance.GetGatherSpeedMultiplier(type);
            return Mathf.Max(0.05f, BaseGatherInterval / Mathf.Max(0.05f, gatherMultiplier));
        }

        /// <summary>
        /// The base amount becomes 8 when a finished, matching collection building of this team is
        /// within 14 units. It is then scaled by age and technology and rounded: 8 × 1.2 × 1.1 =
        /// 10.56 rounds to 11.
        /// </summary>
        private int GetGatherAmount(ResourceType type)
        {
            RtsBuildingType collectionType = type == ResourceType.Food || type == ResourceType.Herbs ? RtsBuildingType.Farm :
                (type == ResourceType.Wood ? RtsBuildingType.LumberCamp : RtsBuildingType.MiningCamp);
            int gatherAmount = GatherAmount;
            foreach (RtsBuilding building in FindObjectsByType<RtsBuilding>())
            {
                if (building.Team != Team ||
                (building.Type != collectionType && building.Type != RtsBuildingType.AgriculturalExtensionCenter)) continue;
                if (!building.IsAlive || building.IsUnderConstruction) continue;
                if ((building.transform.position - transform.position).sqrMagnitude <= 14f * 14f)
                    gatherAmount = 8;
            }
            float ageGatherMultiplier = AgeProgressionController.Instance != null ? AgeProgressionController.Instance.GatherMultiplier : 1f;
            float technologyGatherMultiplier = Team == RtsTeam.Player && WorkerAgriculturalTechnologyController.Instance != null ? WorkerAgriculturalTechnologyController.Instance.GetYieldMultiplier(type) : 1f;
            int effectiveAmount = Mathf.Max(1, Mathf.RoundToInt(gatherAmount * ageGatherMultiplier * technologyGatherMultiplier));
            // Gold is heavy precious ore; it yields an order of magnitude more than other materials.
            if (type == ResourceType.Gold) effectiveAmount *= 10;
            return effectiveAmount;
        }

        /// <summary>
        /// Every 1.25 s, heals the same-team unit within 7 units (49 squared) with the lowest
        /// health ratio by 12. Units at full health are never chosen.
        /// </summary>
        private void HealNearbyAlly()
        {
            nextHealTime = Time.time + 1.25f;
            RtsUnit target = null;
            float lowestRatio = 1f;
            foreach (RtsUnit unit in FindObjectsByType<RtsUnit>())
            {
                if (unit == this || unit.Team != Team || !unit.IsAlive) continue;
                if ((unit.transform.position - transform.position).sqrMagnitude > 49f) continue;
                float ratio = unit.Health / unit.MaxHealth;
                if (ratio >= lowestRatio) continue;
                lowestRatio = ratio;
                target = unit;
            }
            if (target == null) return;
            target.AddHealth(12f);
            SpriteCombatVfx.Create(target.transform.position + Vector3.up * 1.15f, CombatSpriteEffect.Heal, 1.8f, 0.65f);
            FloatingCombatText.Show(transform.position + Vector3.up * 1.4f, "HEAL", new Color(0.35f, 1f, 0.65f));
        }

        /// <summary>
        /// Clears the target, the auto flag and the anchor, and restores the data stopping distance
        /// that AssignAttackInternal changed.
        /// </summary>
        private void CancelCombat()
        {
            attackTarget = null;
            attackTargetObject = null;
            attackTargetAutoAcquired = false;
            hasEngagementAnchor = false;
            if (agent != null) agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
        }

        /// <summary>
        /// Leash for automatic engagements, measured from the guarded building or the engagement
        /// anchor: 13 for guards, 16 while attack-moving, otherwise set by stance. With aggro 8,
        /// the default stance allows max(11, 14) = 14.
        /// </summary>
        private bool ShouldBreakAutoEngagement()
        {
            if (!attackTargetAutoAcquired || !hasEngagementAnchor || attackTargetObject == null) return false;
            float allowedDistance;
            if (guardTarget != null) allowedDistance = 13f;
            else if (attackMove) allowedDistance = 16f;
            else if (Stance == RtsCombatStance.HoldGround) allowedDistance = Mathf.Max(Data.attackRange, 2.5f);
            else if (Stance == RtsCombatStance.Defensive) allowedDistance = Mathf.Max(6f, Data.aggroRange * 0.72f);
            else allowedDistance = Mathf.Max(11f, Data.aggroRange * 1.75f);
            Vector3 anchor = guardTarget != null ? guardTarget.transform.position : engagementAnchor;
            return (transform.position - anchor).sqrMagnitude > allowedDistance * allowedDistance;
        }
        /// <summary>
        /// Walks back to the anchor unless the unit is already within 1.25 units of it.
        /// </summary>
        private void ReturnToDisciplineAnchor(Vector3 anchor)
        {
            if (agent == null || !agent.isOnNavMesh) return;
            const float DisciplineAnchorArrivalDistance = 1.25f;
            if ((transform.position - anchor).sqrMagnitude <= DisciplineAnchorArrivalDistance * DisciplineAnchorArrivalDistance) return;
            agent.stoppingDistance = Data != null ? Data.stoppingDistance : 0.15f;
            TrySetSafeDestination(anchor, 4f);
        }
        /// <summary>
        /// After combat ends, resumes the highest remaining standing order: guard, then
        /// attack-move, then patrol. With none of these the unit simply stops where it is.
        /// </summary>
        private void ResumePersistentOrder()
        {
            if (agent == null || !agent.isOnNavMesh) return;
            if (guardTarget != null && guardTarget.IsAlive)
            {
                agent.stoppingDistance = 2.5f;
                TrySetSafeDestination(guardTarget.transform.position, 4f);
                return;
            }
            if (attackMove)
            {
                agent.stoppingDistance = Data.stoppingDistance;
                TrySetSafeDestination(attackMoveDestination, 4f);
                return;
            }
            if (patrolActive)
            {
                agent.stoppingDistance = Data.stoppingDistance;
                TrySetSafeDestination(patrolToEnd ? patrolEnd : patrolStart, 4f);
            }
        }

        /// <summary>
        /// Ends an attack-move once the path has finished and the unit is within 1.5 units (2.25
        /// squared) of the goal, so the unit stops searching for fights along the way.
        /// </summary>
        private void UpdateAttackMoveArrival()
        {
            if (!attackMove || attackTarget != null || agent == null || !agent.isOnNavMesh || agent.pathPending) return;
            const float AttackMoveArrivalDistance = 0.8f;
            if (agent.hasPath && agent.remainingDistance > Mathf.Max(agent.stoppingDistance + 0.35f, AttackMoveArrivalDistance)) return;
            // A board/grid click must never keep a unit in an infinite attack-move loop.
            // Once its movement command is complete, release the combat-move state.
            if ((transform.position - attackMoveDestination).sqrMagnitude > 2.25f) return;
            attackMove = false;
            agent.stoppingDistance = Data.stoppingDistance;
            if (agent.hasPath) agent.ResetPath();
        }

        /// <summary>
        /// A flat cylinder at the unit's feet, twice the selection radius across. Its collider is
        /// removed so it never blocks clicks. It starts hidden until SetSelected shows it.
        /// </summary>
        private void CreateSelectionRing()
        {
            selectionRing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            selectionRing.name = "Selection Ring";
            selectionRing.transform.SetParent(transform, false);
            selectionRing.transform.localPosition = new Vector3(0f, -0.98f, 0f);
            selectionRing.transform.localScale = new Vector3(Data.selectionRadius * 2f, 0.025f, Data.selectionRadius * 2f);
            Destroy(selectionRing.GetComponent<Collider>());
            selectionRing.GetComponent<Renderer>().material.color = new Color(0.15f, 1f, 0.2f);
            selectionRing.SetActive(false);
        }
    }
}
