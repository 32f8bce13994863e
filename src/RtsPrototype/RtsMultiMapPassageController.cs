/*
 * Keeps a strategic graph of regions joined by one-way passages for multi-map play, and moves
 * player units between battlefields along it. Orders arrive in three forms. A passage command
 * makes units walk to a gate and departs them once one comes within reach. A transfer hides units
 * and gives them an arrival time. A smart route plan chains several transfers along a path found
 * by a shortest-path search. Update walks these lists each frame: due transfers go to
 * CompleteTransferV468, which either places units on the destination NavMesh or, for a battlefield
 * not on screen, parks them hidden and starts the plan's next leg. A two-second tick simulates
 * economy, threat and garrisons of the other regions, and region ownership and stats are saved to
 * and loaded from PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// World-map passage graph: regional economy/threat, garrisons and timed travel between battlefields.
    /// </summary>
    public sealed class RtsMultiMapPassageController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key root. Each region writes six values under SavePrefix + id + "." (player,
        /// enemy, pg, eg, eco, threat). The active region is stored under the literal key at the
        /// end of SaveRuntimeState, which equals SavePrefix + "active".
        /// </summary>
        private const string SavePrefix = "RTS.MultiMap.V2.";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component; a
        /// second component created while one exists destroys itself, so every static caller
        /// reaches the first one.
        /// </summary>
        public static RtsMultiMapPassageController Instance { get; private set; }

        /// <summary>
        /// Strategic record for one region. Center and Arrival are canonical coordinates and are
        /// passed through the battlefield binding's ToPresentationPosition before being used in the
        /// scene. PlayerOwned and EnemyOwned are separate flags, so both false means neutral.
        /// LastSimulatedAt is stamped at creation only.
        /// </summary>
        [Serializable] public sealed class RegionState { public string Id, DisplayName; public Vector3 Center, Arrival;
            public bool IsHome, IsCity, PlayerOwned, EnemyOwned;
            public int PlayerGarrison, EnemyGarrison;
            public float Economy, Threat, LastSimulatedAt; }
        /// <summary>
        /// One directed edge of the graph; AddBi always creates the two directions together.
        /// FromGate is where units leave and ToGate is where they land. RouteCost and TravelSeconds
        /// both feed the path cost in FindSmartRouteV100. A disabled passage is skipped by the
        /// search, by passage commands and by the window.
        /// </summary>
        [Serializable] public sealed class PassageState { public string Id, FromRegion, ToRegion;
            public Vector3 FromGate, ToGate; public string Kind;
            public float TravelSeconds, RouteCost;
            public bool RequiresFriendlyDestination, Enabled = true; }
        /// <summary>
        /// A group of units in transit. The units stay inactive while listed, and ArriveAt is
        /// compared with Time.unscaledTime. PassageId may be a synthetic id (the "fast-v464:"
        /// prefix, or the capital recall id) that matches no passage. SmartPlanIdV100 of 0 means
        /// the order belongs to no plan.
        /// </summary>
        [Serializable] private sealed class TransferOrder { public string SourceRegion, DestinationRegion, PassageId;
            public float ArriveAt; public TransitStance Stance;
            public bool HasMoveAfterArrival; public Vector3 MoveAfterArrival;
            public bool IsCapitalRecallV486; public Vector3 CapitalRecallPointV486;
            public int SmartPlanIdV100;
            public List<RtsUnit> Units = new List<RtsUnit>(); }
        /// <summary>
        /// A pending walk-to-gate order. ProcessPassageCommandsV475 turns it into a transfer when a
        /// member reaches the gate, and drops it when ExpiresAt passes. SmartPlanIdV100 above 0
        /// ties it to a plan and lifts the same-region check.
        /// </summary>
        private sealed class PassageCommandV475 { public string PassageId; public float ExpiresAt; public int SmartPlanIdV100;
            public readonly List<RtsUnit> Units = new List<RtsUnit>(); }
        /// <summary>
        /// A multi-leg route. PassageIds is the ordered path and LegIndex is the leg now in
        /// progress. Units is the membership checked on every departure and arrival. The plan is
        /// removed on completion, on failure, after ExpiresAt, or when a new plan takes any of its
        /// units.
        /// </summary>
        private sealed class SmartRoutePlanV100 { public int Id; public string SourceRegion, DestinationRegion; public int LegIndex;
            public Vector3 FinalPoint; public bool HasFinalPoint; public float ExpiresAt;
            public readonly List<string> PassageIds = new List<string>();
            public readonly List<RtsUnit> Units = new List<RtsUnit>(); }

        private readonly List<RegionState> regions = new List<RegionState>();
        private readonly List<PassageState> passages = new List<PassageState>();
        /// <summary>
        /// Transfers in flight; removed by ProcessTransfers when due, and re-added by
        /// CompleteTransferV468 when the destination has no NavMesh yet.
        /// </summary>
        private readonly List<TransferOrder> transfers = new List<TransferOrder>();
        private readonly List<PassageCommandV475> passageCommandsV475 = new List<PassageCommandV475>();
        private readonly List<SmartRoutePlanV100> smartRoutePlansV100 = new List<SmartRoutePlanV100>();
        /// <summary>
        /// Starts at 1 and only increments, so plan ids are unique within a session and 0 stays
        /// free to mean "no plan" in orders.
        /// </summary>
        private int nextSmartRoutePlanIdV100 = 1;
        /// <summary>
        /// Strategic location of the army. It is written on arrival, by SetActiveRegion,
        /// RecallTransfer and the configure methods, and it is what path starts, the battlefront
        /// shortcut and offscreen simulation key on.
        /// </summary>
        private string activeRegion = "home";
        /// <summary>
        /// Battlefield currently shown; it can differ from activeRegion, and an empty value falls
        /// back to activeRegion through ViewedRegionId.
        /// </summary>
        private string viewedRegion = "home";
        private bool windowOpen;
        private Rect window = new Rect(26, 92, 610, 620);
        private Vector2 scroll;
        private string message = "";
        /// <summary>
        /// The message is shown in the window only while Time.unscaledTime is below this. Fail sets
        /// 3 s and Warn sets 4 s; other callers pick their own spans.
        /// </summary>
        private float messageUntil;
        /// <summary>
        /// Next time the two-second strategic tick in Update may run.
        /// </summary>
        private float nextSimulationAt;
        /// <summary>
        /// Throttles passage command checks to at most once every 0.1 s of unscaled time.
        /// </summary>
        private float nextPassageCommandProbeV475;
        public IReadOnlyList<RegionState> Regions => regions;
        public IReadOnlyList<PassageState> Passages => passages;
        public string ActiveRegionId => activeRegion;
        /// <summary>V46.9: camera/view network đã stream; không đổi quyền sở hữu chiến lược.</summary>
        public string ViewedRegionId => !string.IsNullOrEmpty(viewedRegion) ? viewedRegion : activeRegion;
        /// <summary>
        /// Center of the viewed region (not the active one) in presentation space. Without a
        /// runtime binding the canonical Center is returned, and an unknown region yields
        /// Vector3.zero.
        /// </summary>
        public Vector3 ActiveCenter {
            get {
                var r = FindRegion(ViewedRegionId);
                if (r == null) return Vector3.zero;
                return RtsBattlefieldRuntimeBindingV43.Instance != null
                    ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(r.Id, r.Center)
                    : r.Center;
            }
        }
        public bool IsOpen => windowOpen;
        /// <summary>
        /// Arguments are source region, destination region and announced travel seconds. The fast
        /// travel and recall paths pass their fixed delays instead of a passage's TravelSeconds.
        /// </summary>
        public event Action<string, string, float> TravelStarted;
        public event Action<string> TravelArrived;

        /// <summary>
        /// Copy handed to callers so the private TransferOrder lists cannot be changed from
        /// outside.
        /// </summary>
        public sealed class TransferSnapshot
        {
            public string DestinationRegion;
            public string PassageId;
            public float ArriveAt;
            public int UnitCount;
            public RtsMultiMapPassageController.TransitStance Stance;
        }
        [Serializable]
        public enum TransitStance { Normal, ScoutAhead, Concealed, ForcedMarch, AmbushReady }
        /// <summary>
        /// Covers every transfer, including fast travel and recall orders. UnitCount skips
        /// destroyed entries, so a transfer whose units all died still appears with a count of 0.
        /// </summary>
        public IReadOnlyList<TransferSnapshot> GetPlayerTransfers()
        {
            return transfers.Select(t => new TransferSnapshot {
                DestinationRegion = t.DestinationRegion, PassageId = t.PassageId,
                ArriveAt = t.ArriveAt, UnitCount = t.Units.Count(u => u != null), Stance = t.Stance
            }).ToList();
        }

        /// <summary>
        /// Only the first transfer with this passage id is changed. Negative seconds are clamped to
        /// 0, so this can only push arrival later.
        /// </summary>
        public bool DelayTransfer(string passageId, float seconds)
        {
            var t = transfers.FirstOrDefault(x => x.PassageId == passageId);
            if (t == null) return false;
            t.ArriveAt += Mathf.Max(0f, seconds);
            return true;
        }
        /// <summary>
        /// Leaving ForcedMarch costs 1.5 s. Entering it saves 2 s but never sets arrival closer
        /// than half a second from now. Example: ArriveAt = now + 1 switched to ForcedMarch becomes
        /// max(now + 0.5, now − 1) = now + 0.5. Setting the same stance again changes no time.
        /// </summary>
        public bool SetTransferStance(string passageId, TransitStance stance)
        {
            var t = transfers.FirstOrDefault(x => x.PassageId == passageId);
            if (t == null) return false;
            if (t.Stance == TransitStance.ForcedMarch && stance != TransitStance.ForcedMarch)
                t.ArriveAt += 1.5f;
            if (stance == TransitStance.ForcedMarch && t.Stance != TransitStance.ForcedMarch)
                t.ArriveAt = Mathf.Max(Time.unscaledTime + .5f, t.ArriveAt - 2f);
            t.Stance = stance;
            return true;
        }
        /// <summary>
        /// Removes units from the tail of the transfer and destroys their GameObjects. A null entry
        /// still counts toward the losses requested. Example: with units [A, null] and losses = 1,
        /// only the null is removed and 1 is returned. The transfer is dropped once it is empty.
        /// </summary>
        public int ApplyTransferLosses(string passageId, int losses)
        {
            var t = transfers.FirstOrDefault(x => x.PassageId == passageId);
            if (t == null || losses <= 0) return 0;
            int removed = 0;
            for (int i = t.Units.Count - 1; i >= 0 && removed < losses; removed++, i--)
            {
                var u = t.Units[i]; t.Units.RemoveAt(i);
                if (u != null) UnityEngine.Object.Destroy(u.gameObject);
            }
            if (t.Units.Count == 0) transfers.Remove(t);
            return removed;
        }
        /// <summary>
        /// Puts the units of the first matching transfer back at the source side. The return point
        /// is the passage's FromGate. When the passage id is unknown, there is also no source
        /// region, so the point is Vector3.zero. The point is converted to presentation space only
        /// when the source region is known.
        /// </summary>
        public bool RecallTransfer(string passageId)
        {
            var t = transfers.FirstOrDefault(x => x.PassageId == passageId);
            if (t == null) return false;
            var route = passages.FirstOrDefault(x => x.Id == passageId);
            var from = route != null ? FindRegion(route.FromRegion) : null;
            var returnPoint = route != null ? route.FromGate : (from != null ? from.Arrival : Vector3.zero);
            if (from != null && RtsBattlefieldRuntimeBindingV43.Instance != null)
                returnPoint = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(from.Id, returnPoint);
            int slot = 0;
            foreach (var u in t.Units)
            {
                if (u == null) continue;
                u.gameObject.SetActive(true);
                // Four-wide grid at 1.4 spacing, counted only over live units. Example: the sixth
                // live unit (slot 5) lands at +1.4 x and +1.4 z.
                u.TeleportForRegion(returnPoint + new Vector3(slot % 4 * 1.4f, 0f, slot / 4 * 1.4f));
                slot++;
            }
            transfers.Remove(t);
            // The army is treated as back in the source region: activeRegion changes, the camera
            // jumps to its canonical Center, and TravelArrived fires for the source id.
            if (from != null) { activeRegion = from.Id; Focus(from.Center); TravelArrived?.Invoke(from.Id); }
            Warn("Đội quân đã quay lại tuyến xuất phát.");
            return true;
        }

        /// <summary>
        /// The order matters. The default graph must exist before LoadRuntimeState can apply saved
        /// values to its regions. In multi-map mode ConfigureTrueMultiMapV45 then replaces that
        /// graph unless both capital regions are already present.
        /// </summary>
        private void Awake()
        {
            if (Instance && Instance != this) { Destroy(this); return; }
            Instance = this; BuildDefaultGraph(); LoadRuntimeState();
            viewedRegion = activeRegion;
            if (RtsMatchSetup.IsMultiMapMode)
                ConfigureTrueMultiMapV45();
        }
        /// <summary>
        /// Saves ownership and stats on teardown, so values changed after the last explicit save
        /// persist too.
        /// </summary>
        private void OnDestroy() { SaveRuntimeState(); if (Instance == this) Instance = null; }
        private void Update()
        {
            // Closing the window and returning here also freezes transfers, passage commands and
            // simulation whenever input is blocked or multi-map mode is off.
            if (!RtsGameplayUiGate.InputAllowed || !RtsMatchSetup.IsMultiMapMode) { windowOpen = false; return; }
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F7)) windowOpen = !windowOpen;
            // Transfers are processed before passage commands. A command that departs this frame
            // is therefore first checked for arrival on a later frame.
            ProcessTransfers();
            ProcessPassageCommandsV475();
            // The strategic tick runs at most every 2 s of unscaled time, and 2 is passed as dt,
            // so the rates in SimulateOffscreenRegions are per second.
            if (Time.unscaledTime < nextSimulationAt) return;
            nextSimulationAt = Time.unscaledTime + 2f;
            SimulateOffscreenRegions(2f);
            RefreshStrategicSitesFromWorld();
        }

        /// <summary>
        /// Watches pending walk-to-gate commands and converts one that has reached its gate into a
        /// transfer. It runs every 0.1 s, and not at all while any transfer is in flight, so one
        /// group crosses at a time.
        /// </summary>
        private void ProcessPassageCommandsV475()
        {
            if (Time.unscaledTime < nextPassageCommandProbeV475) return;
            nextPassageCommandProbeV475 = Time.unscaledTime + .1f;
            if (transfers.Count > 0) return;
            // Horizontal trigger radius of 10.5 units, compared as a square distance (110.25) to
            // avoid a square root per unit.
            const float triggerSqr = 10.5f * 10.5f;
            for (int i = passageCommandsV475.Count - 1; i >= 0; i--)
            {
                var cmd = passageCommandsV475[i];
                // Expired or null commands are dropped without a message. Explicit commands last
                // 60 s and plan legs last 300 s.
                if (cmd == null || Time.unscaledTime > cmd.ExpiresAt)
                {
                    passageCommandsV475.RemoveAt(i);
                    continue;
                }
                var route = passages.FirstOrDefault(p => p != null && p.Enabled && p.Id == cmd.PassageId);
                if (route == null) { passageCommandsV475.RemoveAt(i); continue; }
                // Dead units, destroyed units and units no longer on the player team are pruned
                // before any test, so an emptied command is discarded rather than departing with
                // nobody.
                cmd.Units.RemoveAll(u => u == null || !u.IsAlive || u.Team != RtsTeam.Player);
                if (cmd.Units.Count == 0) { passageCommandsV475.RemoveAt(i); continue; }
                // Only explicit commands (no plan) are cancelled when any member strays more than
                // 96 units past the source region's box. Plan legs keep going.
                if (cmd.SmartPlanIdV100 <= 0 && !cmd.Units.All(u => IsUnitPhysicallyInsideRegionV124(u, route.FromRegion, 96f)))
                {
                    passageCommandsV475.RemoveAt(i);
                    Debug.Log($"[Passage V29] explicit order cancelled • passage={route.Id} • samePhysical={cmd.Units.All(u => IsUnitPhysicallyInsideRegionV124(u, route.FromRegion, 96f))}");
                    continue;
                }
                var rawGate = GetPresentationGate(route);
                var triggerPoint = rawGate;
                // The gate is snapped to NavMesh with a wide 32-unit search so the trigger point
                // matches where agents can actually stand.
                if (NavMesh.SamplePosition(rawGate, out var navGate, 32f, NavMesh.AllAreas))
                    triggerPoint = navGate.position;
                // A single active unit within the radius departs the whole group, including
                // members still walking.
                bool arrived = cmd.Units.Any(u => u != null && u.gameObject.activeInHierarchy &&
                    (u.transform.position - triggerPoint).WithY(0f).sqrMagnitude <= triggerSqr);
                if (!arrived) continue;
                var ordered = cmd.Units.Where(u => u != null && u.IsAlive).Distinct().ToList();
                passageCommandsV475.RemoveAt(i);
                if (QueueTravelUnitsViaPassageV475(route, ordered, cmd.SmartPlanIdV100))
                    Debug.Log($"[Passage Order V47.5] ENTER • {route.FromRegion} -> {route.ToRegion} • passage={route.Id} • ordered={ordered.Count} • smartPlan={cmd.SmartPlanIdV100}");
                // After one command enters, the scan stops; the transfer it creates also blocks
                // further scans until that transfer resolves.
                break;
            }
        }

        /// <summary>
        /// Gives the selected player units an explicit order to walk to a passage's source gate;
        /// the crossing happens later in ProcessPassageCommandsV475. The region checks refuse
        /// orders from another map: the viewed region must be the source, the loaded battlefield
        /// (when known) must be the source, and every unit must be within 96 units of the source
        /// box.
        /// </summary>
        public bool MoveSelectedArmyToPassageV474(string passageId)
        {
            var route = passages.FirstOrDefault(p => p != null && p.Enabled && p.Id == passageId);
            if (route == null) return Fail("Không tìm thấy lối thông này.");
            if (!string.Equals(ViewedRegionId, route.FromRegion, StringComparison.Ordinal))
                return Fail("Hãy xem đúng map chứa lối thông rồi chọn quân trên map đó.");
            string loaded = RtsTrueMultiMapPhase3V40.Instance != null ? RtsTrueMultiMapPhase3V40.Instance.LoadedBattlefieldId : string.Empty;
            if (!string.IsNullOrEmpty(loaded) && !string.Equals(loaded, route.FromRegion, StringComparison.Ordinal))
                return Fail("Lối thông chỉ nhận lệnh trực tiếp từ quân đang ở cùng chiến trường.");
            var selection = UnityEngine.Object.FindAnyObjectByType<RtsSelectionController>();
            if (selection == null) return false;
            var units = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && u.gameObject.activeInHierarchy).Distinct().ToList();
            if (units.Count == 0) return Fail("Hãy chọn quân trước khi ra lệnh đi qua lối thông.");
            if (units.Any(u => !IsUnitPhysicallyInsideRegionV124(u, route.FromRegion, 96f)))
                return Fail("Tất cả quân được chọn phải đang ở cùng map với lối thông.");
            // Units already inside a transfer are refused before any earlier commands are cleared,
            // so a rejected order leaves existing orders untouched.
            if (units.Any(IsUnitInTransitV465)) return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi.");
            // Each unit is held by at most one passage command, so earlier commands lose these
            // units first.
            CancelPassageOrdersForUnitsV475(units);
            var command = new PassageCommandV475 {
                PassageId = route.Id,
                ExpiresAt = Time.unscaledTime + 60f
            };
            command.Units.AddRange(units);
            passageCommandsV475.Add(command);
            var gate = GetPresentationGate(route);
            // Here the gate is snapped within only 10 units, while the trigger check in
            // ProcessPassageCommandsV475 uses 32; the walk target and the trigger point can differ
            // slightly.
            if (NavMesh.SamplePosition(gate, out var navGate, 10f, NavMesh.AllAreas)) gate = navGate.position;
            var lazyNav = RtsGrandBattleSectorNavMeshV59.Instance;
            // When the sector NavMesh system covers the gate, its prepared endpoint replaces the
            // gate even if the path stays partial; the partial case is only logged.
            if (lazyNav != null && lazyNav.Configured && units.Count > 0 && lazyNav.IsInsideBattlefield(gate))
            {
                if (!lazyNav.PreparePassageGateV145(units[0].transform.position, gate, out var preparedGate))
                {
                    Debug.LogWarning($"[Passage Nav V145] gate path still partial • passage={route.Id} • using prepared endpoint={preparedGate}");
                }
                gate = preparedGate;
            }
            int assigned = 0;
            for (int i = 0; i < units.Count; i++)
            {
                // Golden-angle spiral arrangement around the gate.
                const float golden = 2.3999631f;
                var unit = units[i];
                float angle = i * golden;
                // The radius grows with √i and is capped at 7. Example: i = 4 gives 0.75 + 2 ×
                // 0.72 = 2.19 at angle 4 × 2.39996 rad; the cap applies from i = 76 on.
                float radius = Mathf.Min(7f, .75f + Mathf.Sqrt(i) * .72f);
                var destination = gate + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                if (NavMesh.SamplePosition(destination, out var a, 4f, NavMesh.AllAreas)) destination = a.position;
                unit.MoveTo(destination);
                assigned++;
            }
            message = $"Đã ra lệnh {assigned} quân đi qua lối thông → {FindRegion(route.ToRegion)?.DisplayName ?? route.ToRegion}.";
            messageUntil = Time.unscaledTime + 3f;
            Debug.Log($"[Passage Order V47.5] ASSIGN • {route.FromRegion} -> {route.ToRegion} • passage={route.Id} • units={assigned} • gate={gate}");
            // The loop counts every unit, so with the non-empty guard above this returns true
            // whenever the order was issued.
            return assigned > 0;
        }

        /// <summary>
        /// Strips the given units from every passage command and deletes commands left empty. Null
        /// commands and destroyed members are purged along the way.
        /// </summary>
        public void CancelPassageOrdersForUnitsV475(IEnumerable<RtsUnit> units)
        {
            if (units == null) return;
            var removalSet = new HashSet<RtsUnit>(units.Where(u => u != null));
            if (removalSet.Count == 0) return;
            for (int i = passageCommandsV475.Count - 1; i >= 0; i--)
            {
                var command = passageCommandsV475[i];
                if (command == null) { passageCommandsV475.RemoveAt(i); continue; }
                command.Units.RemoveAll(u => u == null || removalSet.Contains(u));
                if (command.Units.Count == 0) passageCommandsV475.RemoveAt(i);
            }
        }

        /// <summary>
        /// Starts a timed transfer along one passage: units are deactivated and listed with an
        /// arrival time. RequiresFriendlyDestination is enforced here against current ownership,
        /// not when the route was planned.
        /// </summary>
        private bool QueueTravelUnitsViaPassageV475(PassageState route, List<RtsUnit> units, int smartPlanIdV100 = 0)
        {
            if (route == null || units == null || units.Count == 0) return false;
            var target = FindRegion(route.ToRegion);
            if (target == null) return Fail("Không tìm thấy vùng đích.");
            if (route.RequiresFriendlyDestination && !target.PlayerOwned) return Fail("Tuyến này chỉ mở khi đã chiếm vùng đích.");
            // The caller's list is replaced with a filtered copy, and that copy becomes the
            // transfer's Units. A caller that passes a plan's list does not share it with the
            // transfer.
            units = units.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).Distinct().ToList();
            if (units.Count == 0) return false;
            if (units.Any(IsUnitInTransitV465))
                return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi.");
            // Deactivation is what hides units during travel, and IsUnitInTransitV465 is what
            // blocks new orders for them.
            foreach (var u in units) u.gameObject.SetActive(false);
            transfers.Add(new TransferOrder {
                SourceRegion = route.FromRegion, DestinationRegion = route.ToRegion,
                PassageId = route.Id, ArriveAt = Time.unscaledTime + Mathf.Max(.2f, route.TravelSeconds), SmartPlanIdV100 = smartPlanIdV100, Units = units
            });
            if (RtsMultiMapSceneStreamingV5.Instance != null)
                RtsMultiMapSceneStreamingV5.Instance.NotifyArmyDeparted(route.FromRegion, route.ToRegion, units.Count, route.TravelSeconds);
            // A plan member that died or was filtered out before departing is only logged here;
            // the plan keeps it until ContinueSmartRouteAfterArrivalV100 prunes dead units.
            if (smartPlanIdV100 > 0)
            {
                var plan = smartRoutePlansV100.FirstOrDefault(p => p != null && p.Id == smartPlanIdV100);
                int plannedAlive = plan != null ? plan.Units.Count(u => u != null && u.IsAlive) : units.Count;
                if (plannedAlive != units.Count)
                    Debug.LogWarning($"[SmartRoute V9 ATOMIC] membership mismatch at DEPART • plan={smartPlanIdV100} • plannedAlive={plannedAlive} • departing={units.Count}");
            }
            Debug.Log($"[Passage V47.5] DEPART • {route.FromRegion} -> {route.ToRegion} • passage={route.Id} • units={units.Count}");
            TravelStarted?.Invoke(route.FromRegion, route.ToRegion, route.TravelSeconds);
            return true;
        }

        /// <summary>
        /// Gets a plan member back onto a NavMesh. The unit is reactivated, its agent enabled, and
        /// it is warped to the mesh near its own position within 18 units, or else near
        /// fallbackPoint within 32. Returns false when there is no agent or no mesh in either
        /// search.
        /// </summary>
        private bool RepairSmartRouteMemberV9(RtsUnit unit, Vector3 fallbackPoint)
        {
            if (unit == null || !unit.IsAlive) return false;
            if (!unit.gameObject.activeInHierarchy) unit.gameObject.SetActive(true);
            var agent = unit.GetComponent<NavMeshAgent>();
            if (agent == null) return false;
            // An agent that is already enabled and on the mesh needs nothing, and is counted as
            // recovered.
            if (agent.enabled && agent.isOnNavMesh) return true;
            if (!NavMesh.SamplePosition(unit.transform.position, out var sampled, 18f, NavMesh.AllAreas) &&
                !NavMesh.SamplePosition(fallbackPoint, out sampled, 32f, NavMesh.AllAreas))
                return false;
            if (!agent.enabled) agent.enabled = true;
            bool warped = agent.Warp(sampled.position);
            if (warped) Debug.Log($"[SmartRoute V9 ATOMIC] repaired off-mesh member • unit={unit.name} • pos={sampled.position}");
            return warped;
        }

        /// <summary>
        /// Sends a plan's units to the gate of one leg on the battlefield being shown. It creates a
        /// 300 s passage command tied to the plan, repairs off-mesh members, then orders a grid
        /// move around the gate. It refuses a leg whose source is not the strategic activeRegion.
        /// </summary>
        private bool AssignUnitsToPassageV100(PassageState route, List<RtsUnit> units, int smartPlanId)
        {
            if (route == null || units == null) return false;
            units = units.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && u.gameObject.activeInHierarchy).Distinct().ToList();
            if (units.Count == 0) return false;
            if (!string.Equals(route.FromRegion, activeRegion, StringComparison.Ordinal)) return false;
            CancelPassageOrdersForUnitsV475(units);
            var command = new PassageCommandV475 {
                PassageId = route.Id,
                ExpiresAt = Time.unscaledTime + 300f,
                SmartPlanIdV100 = smartPlanId
            };
            command.Units.AddRange(units);
            passageCommandsV475.Add(command);
            var gate = GetPresentationGate(route);
            int recovered = 0;
            // Repair runs before the move orders, because MoveTo on an agent that is disabled or
            // off the mesh cannot path. Units that cannot be repaired still receive the order.
            for (int i = 0; i < units.Count; i++)
                if (RepairSmartRouteMemberV9(units[i], gate)) recovered++;
            if (NavMesh.SamplePosition(gate, out var navGate, 32f, NavMesh.AllAreas)) gate = navGate.position;
            // The grid is √n wide, centred on the gate along x and extended along +z. Example: 5
            // units → 3 columns; unit 4 is at c = 1, r = 1 → offset (0, 0, 1.35).
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(units.Count)));
            int issued = 0;
            for (int i = 0; i < units.Count; i++)
            {
                int c = i % columns;
                int r = i / columns;
                var point = gate + new Vector3((c - (columns - 1) * .5f) * 1.35f, 0f, r * 1.35f);
                if (NavMesh.SamplePosition(point, out var navPoint, 6f, NavMesh.AllAreas)) point = navPoint.position;
                // Any running command is stopped first so the gate move is not queued behind or
                // overridden by the old order.
                units[i].StopCurrentCommand();
                units[i].MoveTo(point);
                issued++;
            }
            Debug.Log($"[SmartRoute V101] LEG ASSIGN • plan={smartPlanId} • {route.FromRegion}->{route.ToRegion} • passage={route.Id} • units={issued}");
            return issued > 0;
        }

        /// <summary>
        /// Dijkstra search over enabled passages. It returns the ordered list of passages from
        /// source to destination, an empty list when they are the same region, or null when either
        /// id is unknown or the destination cannot be reached.
        /// </summary>
        private List<PassageState> FindSmartRouteV100(string sourceId, string destinationId)
        {
            if (string.IsNullOrEmpty(sourceId) || string.IsNullOrEmpty(destinationId)) return null;
            if (string.Equals(sourceId, destinationId, StringComparison.Ordinal)) return new List<PassageState>();
            var distance = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            var previous = new Dictionary<string, PassageState>(StringComparer.OrdinalIgnoreCase);
            var unvisited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in regions)
            {
                if (r == null) continue;
                distance[r.Id] = float.PositiveInfinity;
                unvisited.Add(r.Id);
            }
            // Only regions in the graph have distances, so an unknown source or destination ends
            // the search before any work.
            if (!distance.ContainsKey(sourceId) || !distance.ContainsKey(destinationId)) return null;
            distance[sourceId] = 0f;
            while (unvisited.Count > 0)
            {
                string current = null; float best = float.PositiveInfinity;
                // The unvisited region with the smallest distance is found by a linear scan, which
                // is enough for a graph of a few regions.
                foreach (var id in unvisited)
                    if (distance[id] < best) { best = distance[id]; current = id; }
                // The search stops once the destination is picked, or when every remaining region
                // is unreachable (all at infinity).
                if (current == null || string.Equals(current, destinationId, StringComparison.Ordinal)) break;
                unvisited.Remove(current);
                foreach (var p in passages.Where(x => x != null && x.Enabled && string.Equals(x.FromRegion, current, StringComparison.Ordinal)))
                {
                    var toState = FindRegion(p.ToRegion);
                    // Friendly-only passages are used only when the destination is already
                    // player-owned at planning time.
                    if (toState == null || (p.RequiresFriendlyDestination && !toState.PlayerOwned)) continue;
                    // Edge weight is RouteCost plus 5% of TravelSeconds, floored at 0.01 and 0.2.
                    // Example: cost 1 and 4 s gives 1 + 4 × 0.05 = 1.2, so cost matters far more
                    // than time.
                    float alt = best + Mathf.Max(.01f, p.RouteCost) + Mathf.Max(.2f, p.TravelSeconds) * .05f;
                    if (alt >= distance[p.ToRegion]) continue;
                    distance[p.ToRegion] = alt; previous[p.ToRegion] = p;
                }
            }
            if (!previous.ContainsKey(destinationId)) return null;
            var reversed = new List<PassageState>();
            string cursor = destinationId; int guard = 0;
            // Walks previous links back from the destination; the 32-hop guard bounds the loop,
            // and a missing link returns null instead of a partial path.
            while (!string.Equals(cursor, sourceId, StringComparison.Ordinal) && guard++ < 32)
            {
                if (!previous.TryGetValue(cursor, out var hop)) return null;
                reversed.Add(hop); cursor = hop.FromRegion;
            }
            reversed.Reverse(); return reversed;
        }

        /// <summary>
        /// True when the unit lies within the region's square footprint, measured on x and z around
        /// the canonical Center and widened by margin. The half size comes from the grand battle
        /// multi-map when present, otherwise 2048 for "central" and 512 for any other region.
        /// Example: "central" with margin 72 accepts |dx| and |dz| up to 2120.
        /// </summary>
        private bool IsUnitPhysicallyInsideRegionV124(RtsUnit unit, string regionId, float margin = 72f)
        {
            if (unit == null || string.IsNullOrEmpty(regionId)) return false;
            var region = FindRegion(regionId);
            if (region == null) return false;
            float half = RtsGrandBattleMultiMapV58.Instance != null ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(regionId) : (regionId.Equals("central", StringComparison.Ordinal) ? 2048f : 512f);
            var p = unit.transform.position;
            return Mathf.Abs(p.x - region.Center.x) <= half + margin && Mathf.Abs(p.z - region.Center.z) <= half + margin;
        }

        /// <summary>
        /// Picks the region holding the most selected units by footprint; with strict &gt; a tie
        /// goes to the region listed first. When no unit is inside any footprint, it falls back to
        /// the regions recorded by the multi-map runtime. Disagreeing records give null, and no
        /// records give activeRegion.
        /// </summary>
        private string ResolveSelectedArmyRegionV100(List<RtsUnit> units)
        {
            string best = null; int bestCount = 0;
            foreach (var region in regions)
            {
                if (region == null) continue;
                int count = units.Count(u => u != null && IsUnitPhysicallyInsideRegionV124(u, region.Id));
                if (count > bestCount) { bestCount = count; best = region.Id; }
            }
            if (bestCount > 0) return best;
            var multi = RtsTrueMultiMapPhase3V40.Instance;
            string common = null;
            foreach (var unit in units)
            {
                if (unit == null) continue;
                string id = null;
                if (multi != null) multi.TryGetEntityRegion(unit.gameObject, out id);
                if (string.IsNullOrEmpty(id)) continue;
                if (common == null) common = id;
                else if (!string.Equals(common, id, StringComparison.Ordinal)) return null;
            }
            return !string.IsNullOrEmpty(common) ? common : activeRegion;
        }

        /// <summary>
        /// Handles a ground click on the viewed map with units selected elsewhere by planning and
        /// starting a multi-leg route to the click. It returns false without a message when the
        /// army is already on the viewed, loaded battlefield, leaving the click as a local move for
        /// other code.
        /// </summary>
        public bool TryQueueSmartCrossMapMoveForSelectionV100(Vector3 destinationPoint)
        {
            if (!RtsMatchSetup.IsMultiMapMode) return false;
            var selection = UnityEngine.Object.FindAnyObjectByType<RtsSelectionController>();
            if (selection == null) return false;
            var units = selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).Distinct().ToList();
            if (units.Count == 0) return false;
            if (units.Any(IsUnitInTransitV465))
                return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi.");
            var destinationId = ViewedRegionId;
            string sourceId = ResolveSelectedArmyRegionV100(units);
            string physical = RtsTrueMultiMapPhase3V40.Instance != null ? RtsTrueMultiMapPhase3V40.Instance.LoadedBattlefieldId : string.Empty;
            // All units inside the viewed footprint and the loaded battlefield equal to the viewed
            // one means the army is physically here. The resolved source is then treated as stale
            // and no route is built.
            if (units.All(u => IsUnitPhysicallyInsideRegionV124(u, destinationId)) && !string.IsNullOrEmpty(physical) && string.Equals(physical, destinationId, StringComparison.Ordinal))
            {
                if (!string.Equals(sourceId, destinationId, StringComparison.Ordinal))
                    Debug.LogWarning($"[SmartRoute V115] stale region suppressed • source={sourceId} • physical={physical} • viewed={destinationId} • units={units.Count}");
                return false;
            }
            Debug.Log($"[SmartRoute V115] EVAL • strategic={activeRegion} • physical={physical} • viewed={destinationId} • resolvedSource={sourceId} • units={units.Count}");
            if (string.IsNullOrEmpty(sourceId) || string.IsNullOrEmpty(destinationId)) return false;
            if (string.Equals(sourceId, destinationId, StringComparison.Ordinal)) return false;
            var route = FindSmartRouteV100(sourceId, destinationId);
            if (route == null || route.Count == 0)
                return Fail("Không tìm thấy tuyến xuyên map hợp lệ tới chiến trường đang xem.");
            var set = new HashSet<RtsUnit>(units);
            // A unit belongs to at most one plan, so any plan sharing a unit with this selection
            // is discarded whole before the new one is added.
            smartRoutePlansV100.RemoveAll(p => p.Units.Any(u => u != null && set.Contains(u)));
            CancelPassageOrdersForUnitsV475(units);
            var plan = new SmartRoutePlanV100 {
                Id = nextSmartRoutePlanIdV100++,
                SourceRegion = sourceId,
                DestinationRegion = destinationId,
                LegIndex = 0,
                FinalPoint = destinationPoint,
                HasFinalPoint = true,
                ExpiresAt = Time.unscaledTime + 300f
            };
            plan.Units.AddRange(units);
            plan.PassageIds.AddRange(route.Select(r => r.Id));
            smartRoutePlansV100.Add(plan);
            // The plan is added to the list before starting, because the start methods look it up
            // by id.
            BeginSmartRouteWithoutViewSwitchV5(plan.Id);
            string path = string.Join(" -> ", route.Select(r => FindRegion(r.ToRegion)?.DisplayName ?? r.ToRegion));
            message = $"{units.Count} quân đang hành quân xuyên map: {path}.";
            messageUntil = Time.unscaledTime + 4f;
            Debug.Log($"[SmartRoute V101] PLAN • id={plan.Id} • {sourceId}->{destinationId} • legs={route.Count} • units={units.Count} • final={destinationPoint}");
            return true;
        }

        /// <summary>
        /// Starts leg 0 of a plan. If the source battlefield is the one shown, units must walk to
        /// the gate, after waiting for loading and navigation. Otherwise the first transfer is
        /// queued at once with no walk, and activeRegion moves to the source so later legs line up
        /// with it.
        /// </summary>
        private void BeginSmartRouteWithoutViewSwitchV5(int planId)
        {
            var plan = smartRoutePlansV100.FirstOrDefault(p => p != null && p.Id == planId);
            if (plan == null || plan.LegIndex >= plan.PassageIds.Count) return;
            var passage = passages.FirstOrDefault(p => p != null && p.Id == plan.PassageIds[plan.LegIndex]);
            if (passage == null) return;
            if (string.Equals(plan.SourceRegion, ViewedRegionId, StringComparison.Ordinal))
            {
                // Một order chỉ chạy trong đúng một scene battlefield; không được vector-warp
                // đội quân sang map khác rồi order map đó đuổi theo thông qua NavMesh-void.
                StartCoroutine(BeginSmartRouteWhenSourceReadyV100(plan.Id));
                return;
            }
            activeRegion = plan.SourceRegion;
            // A failed first departure removes the plan, so no half-started plan stays in the
            // list.
            if (!QueueTravelUnitsViaPassageV475(passage, plan.Units, plan.Id))
            {
                smartRoutePlansV100.Remove(plan);
                Fail("Không thể bắt đầu tuyến xuyên map ngoài màn hình.");
                return;
            }
            Debug.Log($"[SmartRoute V5] OFFSCREEN START • plan={plan.Id} • source={plan.SourceRegion} • viewed={ViewedRegionId} • first={passage.Id}");
        }

        /// <summary>
        /// Waits up to 10 s of real time for the additive loader, then rebuilds navigation with a
        /// frame on each side before the gate walk is ordered.
        /// </summary>
        private IEnumerator BeginSmartRouteWhenSourceReadyV100(int planId)
        {
            float deadline = Time.unscaledTime + 10f;
            while (RtsAdditiveBattlefieldLoaderV41.Instance != null &&
                   (RtsAdditiveBattlefieldLoaderV41.Instance.Busy) && Time.unscaledTime < deadline)
                yield return null;
            yield return null;
            RtsBootstrap.Instance?.RebuildNavigationForRegion();
            yield return null;
            // The plan is looked up again after the waits because it may have been replaced or
            // removed meanwhile.
            var plan = smartRoutePlansV100.FirstOrDefault(p => p != null && p.Id == planId);
            if (plan == null || plan.LegIndex >= plan.PassageIds.Count) yield break;
            activeRegion = plan.SourceRegion;
            var passage = passages.FirstOrDefault(p => p != null && p.Id == plan.PassageIds[plan.LegIndex]);
            // A null passage here, for example after a graph reconfigure, makes
            // AssignUnitsToPassageV100 return false, and the plan is dropped.
            if (!AssignUnitsToPassageV100(passage, plan.Units, plan.Id))
            {
                smartRoutePlansV100.Remove(plan);
                Fail("Không thể đưa quân tới lối thông đầu tiên.");
            }
        }

        /// <summary>
        /// Runs when a plan's transfer arrives: prunes dead members, repairs members that should
        /// have arrived but did not, then either finishes the plan with a formation move to
        /// FinalPoint or starts the next leg from the arrival region.
        /// </summary>
        private void ContinueSmartRouteAfterArrivalV100(int planId, string arrivedRegion, List<RtsUnit> units)
        {
            var plan = smartRoutePlansV100.FirstOrDefault(p => p != null && p.Id == planId);
            if (plan == null) return;
            plan.Units.RemoveAll(u => u == null || !u.IsAlive);
            var arrivedAliveV17 = units != null
                ? units.Where(u => u != null && u.IsAlive).Distinct().ToList()
                : new List<RtsUnit>();
            // Members that are alive but absent from the arriving group were lost between legs.
            // Only those still active in the scene get a repair toward the region's canonical
            // Arrival point.
            var missingArrivedV17 = plan.Units.Where(u => u != null && u.IsAlive && !arrivedAliveV17.Contains(u)).ToList();
            if (missingArrivedV17.Count > 0)
            {
                Debug.LogWarning($"[SmartRoute V17 ATOMIC] ARRIVAL MEMBERSHIP MISMATCH • plan={plan.Id} • expectedAlive={plan.Units.Count} • arrivedAlive={arrivedAliveV17.Count} • missing={missingArrivedV17.Count} • region={arrivedRegion}");
                var arrivedRegionState = FindRegion(arrivedRegion);
                var repairPoint = arrivedRegionState != null ? arrivedRegionState.Arrival : Vector3.zero;
                foreach (var unit in missingArrivedV17)
                    if (unit != null && unit.gameObject.activeInHierarchy) RepairSmartRouteMemberV9(unit, repairPoint);
            }
            // The 300 s plan lifetime is checked only on arrival, so a leg already in flight
            // always lands but the plan then ends.
            if (plan.Units.Count == 0 || Time.unscaledTime > plan.ExpiresAt) { smartRoutePlansV100.Remove(plan); return; }
            plan.LegIndex++;
            // Arriving at the destination region completes the plan even if listed legs remain.
            if (plan.LegIndex >= plan.PassageIds.Count || string.Equals(arrivedRegion, plan.DestinationRegion, StringComparison.Ordinal))
            {
                if (plan.HasFinalPoint)
                {
                    var point = plan.FinalPoint;
                    if (NavMesh.SamplePosition(point, out var nav2, 24f, NavMesh.AllAreas)) point = nav2.position;
                    // Square grid at 1.25 spacing behind FinalPoint. Inactive members, such as
                    // those parked offscreen, are skipped, so an offscreen completion issues no
                    // moves.
                    int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(plan.Units.Count)));
                    for (int i = 0; i < plan.Units.Count; i++)
                    {
                        var unit = plan.Units[i];
                        if (unit == null || !unit.gameObject.activeInHierarchy) continue;
                        int c = i % columns, r = i / columns;
                        var p = point + new Vector3((c - (columns - 1) * .5f) * 1.25f, 0f, r * 1.25f);
                        if (NavMesh.SamplePosition(p, out var nav, 8f, NavMesh.AllAreas)) p = nav.position;
                        unit.MoveTo(p);
                    }
                }
                Debug.Log($"[SmartRoute V101] COMPLETE • id={plan.Id} • region={arrivedRegion} • units={plan.Units.Count}");
                smartRoutePlansV100.Remove(plan);
                return;
            }
            var next = passages.FirstOrDefault(p => p != null && p.Id == plan.PassageIds[plan.LegIndex]);
            // The next leg must start where the army landed; otherwise the plan is abandoned
            // instead of teleporting units across maps.
            if (next == null || !string.Equals(next.FromRegion, arrivedRegion, StringComparison.Ordinal))
            { smartRoutePlansV100.Remove(plan); Fail("Tuyến xuyên map bị gián đoạn tại " + (FindRegion(arrivedRegion)?.DisplayName ?? arrivedRegion) + "."); return; }
            // On the shown battlefield the next leg is a visible walk to the gate. Anywhere else
            // it departs immediately as a hidden transfer, which is how a whole plan can run
            // offscreen.
            bool assigned = string.Equals(arrivedRegion, ViewedRegionId, StringComparison.Ordinal)
                ? AssignUnitsToPassageV100(next, plan.Units, plan.Id)
                : QueueTravelUnitsViaPassageV475(next, plan.Units, plan.Id);
            if (!assigned)
            { smartRoutePlansV100.Remove(plan); Fail("Tuyến xuyên map bị gián đoạn tại " + (FindRegion(arrivedRegion)?.DisplayName ?? arrivedRegion) + "."); }
        }

        /// <summary>
        /// Single-map fallback graph of five regions and five two-way links, built only when the
        /// list is empty. The capital recall and fast travel code use other region ids, so those
        /// paths have no matching regions in this graph.
        /// </summary>
        private void BuildDefaultGraph()
        {
            if (regions.Count > 0) return;
            regions.Add(NewRegion("home", "Thành Chính", new Vector3(0, 0, 0), new Vector3(8, 0, 8), true, true, true, false));
            regions.Add(NewRegion("central", "Trung Nguyên", new Vector3(42, 0, 20), new Vector3(37, 0, 17), false, true, false, false));
            regions.Add(NewRegion("forest", "Lâm Địa", new Vector3(-42, 0, 26), new Vector3(-37, 0, 22), false, false, false, false));
            regions.Add(NewRegion("mountain", "Sơn Địa", new Vector3(25, 0, -46), new Vector3(24, 0, -38), false, true, false, false));
            regions.Add(NewRegion("river", "Thủy Vực", new Vector3(-28, 0, -44), new Vector3(-20, 0, -36), false, false, false, false));
            AddBi("home-central", "home", "central", new Vector3(14, 0, 5), new Vector3(30, 0, 15), "Quan đạo", 4f, 1f, false);
            AddBi("home-forest", "home", "forest", new Vector3(-14, 0, 7), new Vector3(-30, 0, 18), "Đường rừng", 5f, 1.2f, false);
            AddBi("central-mountain", "central", "mountain", new Vector3(38, 0, 4), new Vector3(27, 0, -30), "Sơn đạo", 6f, 1.5f, false);
            AddBi("central-river", "central", "river", new Vector3(28, 0, 8), new Vector3(-12, 0, -28), "Bến thuyền", 5.5f, 1.35f, false);
            AddBi("river-home", "river", "home", new Vector3(-20, 0, -30), new Vector3(-10, 0, -6), "Thủy lộ", 6f, 1.25f, false);
        }
        /// <summary>
        /// Player-owned regions start with garrison 8, economy 1 and threat 0.12. Enemy-owned
        /// regions start with enemy garrison 8, economy 0.55 and threat 0.85. Neutral ones get
        /// economy 0.55, threat 0.12 and no garrisons.
        /// </summary>
        private RegionState NewRegion(string id, string name, Vector3 center, Vector3 arrival, bool home, bool city, bool player, bool enemy)
        {
            return new RegionState { Id = id, DisplayName = name, Center = center, Arrival = arrival, IsHome = home, IsCity = city,
                PlayerOwned = player, EnemyOwned = enemy, PlayerGarrison = player ? 8 : 0, EnemyGarrison = enemy ? 8 : 0,
                Economy = player ? 1f : .55f, Threat = enemy ? .85f : .12f, LastSimulatedAt = Time.unscaledTime };
        }
        /// <summary>
        /// Creates the two directions as id + "-a" (a → b) and id + "-b" (b → a), with the gates
        /// swapped, so each side lands on the other's exit gate.
        /// </summary>
        private void AddBi(string id, string a, string b, Vector3 gateA, Vector3 gateB, string kind, float seconds, float cost, bool requireFriendly)
        {
            passages.Add(new PassageState { Id = id + "-a", FromRegion = a, ToRegion = b, FromGate = gateA, ToGate = gateB, Kind = kind, TravelSeconds = seconds, RouteCost = cost, RequiresFriendlyDestination = requireFriendly });
            passages.Add(new PassageState { Id = id + "-b", FromRegion = b, ToRegion = a, FromGate = gateB, ToGate = gateA, Kind = kind, TravelSeconds = seconds, RouteCost = cost, RequiresFriendlyDestination = requireFriendly });
        }

        /// <summary>Canonical strategic graph: two capital maps linked through contested regions.</summary>
        public void ConfigureTrueMultiMapV45()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            // Returns early when both capitals exist, so a graph already in this form (or the
            // grand battle graph, which also has them) is kept.
            if (regions.Any(r => r.Id == "capital_player") && regions.Any(r => r.Id == "capital_enemy")) return;
            // Clearing transfers drops armies in flight; their units remain deactivated, with
            // nothing left to reactivate them.
            regions.Clear(); passages.Clear(); transfers.Clear();
            regions.Add(NewRegion("capital_player", "Thành Chính Phe Ta", new Vector3(-90, 0, -70), new Vector3(-82, 0, -62), true, true, true, false));
            regions.Add(NewRegion("central", "Trung Nguyên Tranh Chấp", new Vector3(0, 0, 0), new Vector3(-8, 0, -4), false, true, false, false));
            regions.Add(NewRegion("forest", "Lâm Địa Tranh Chấp", new Vector3(-45, 0, 30), new Vector3(-37, 0, 25), false, false, false, false));
            regions.Add(NewRegion("mountain", "Sơn Địa Tranh Chấp", new Vector3(42, 0, -28), new Vector3(34, 0, -23), false, true, false, false));
            regions.Add(NewRegion("river", "Thủy Vực Tranh Chấp", new Vector3(-8, 0, -48), new Vector3(-4, 0, -39), false, false, false, false));
            regions.Add(NewRegion("capital_enemy", "Thành Chính Phe Địch", new Vector3(90, 0, 70), new Vector3(82, 0, 62), false, true, false, true));
            AddBi("pc-forest", "capital_player", "forest", new Vector3(-76, 0, -58), new Vector3(-55, 0, 20), "Quan đạo", 5f, 1f, false);
            AddBi("pc-river", "capital_player", "river", new Vector3(-76, 0, -66), new Vector3(-20, 0, -42), "Thủy lộ", 6f, 1.2f, false);
            AddBi("forest-central", "forest", "central", new Vector3(-32, 0, 25), new Vector3(-14, 0, 5), "Đường rừng", 5f, 1.15f, false);
            AddBi("river-central", "river", "central", new Vector3(-4, 0, -34), new Vector3(-4, 0, -14), "Bến thuyền", 5.5f, 1.25f, false);
            AddBi("central-mountain", "central", "mountain", new Vector3(14, 0, -5), new Vector3(30, 0, -20), "Sơn đạo", 6f, 1.4f, false);
            AddBi("central-ec", "central", "capital_enemy", new Vector3(14, 0, 8), new Vector3(76, 0, 58), "Quan đạo", 6f, 1.25f, false);
            AddBi("mountain-ec", "mountain", "capital_enemy", new Vector3(52, 0, -18), new Vector3(80, 0, 56), "Sơn đạo", 7f, 1.5f, false);
            // Saves the fresh defaults right away, so the new ids overwrite any older values
            // stored under the same keys.
            activeRegion = "capital_player"; SaveRuntimeState();
        }

        /// <summary>
        /// Grand-battle graph: every faction city links to the central battlefield through two lanes,
        /// plus conditional geographic routes between battlefields.
        /// </summary>
        public void ConfigureGrandBattleV58()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            // Faction count is clamped to 2..8; slot 0 is always the player capital and slot 1 the
            // enemy capital.
            int resolvedSlots = Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots, 2, 8);
            // Skips rebuilding when the graph already has this shape. Example: 4 slots needs 5
            // regions, "central", 4 capital regions and at least 16 passages, because each slot
            // adds two AddBi pairs.
            if (regions.Count == resolvedSlots + 1 &&
                regions.Any(r => r.Id == "central") &&
                regions.Count(r => r.Id == "capital_player" || r.Id == "capital_enemy" || (!string.IsNullOrEmpty(r.Id) && r.Id.StartsWith("capital_slot_", StringComparison.Ordinal))) == resolvedSlots &&
                passages.Count >= resolvedSlots * 4)
            {
                return;
            }
            regions.Clear(); passages.Clear(); transfers.Clear();
            // An invalid catalog leaves the graph empty, since the lists were already cleared
            // above.
            if (!RtsGrandBattlePassageCatalogV19.Validate(out var dataError))
            {
                Debug.LogError("[Passage V19 DATA] INVALID CATALOG • " + dataError);
                return;
            }
            regions.Add(NewRegion("central", "ĐẠI CHIẾN TRƯỜNG TRUNG TÂM", Vector3.zero, Vector3.zero, false, false, false, false));
            // The central battlefield is overridden to low economy and high threat, with no
            // garrisons.
            var center = FindRegion("central"); if (center != null) { center.Economy = .15f; center.Threat = .9f; center.PlayerGarrison = 0; center.EnemyGarrison = 0; }
            for (int slotIndex = 0; slotIndex < resolvedSlots; slotIndex++)
            {
                int directionIndex = RtsMatchSetup.GetStrategicDirectionIndex(slotIndex);
                if (!RtsGrandBattlePassageCatalogV19.TryGetByDirection(directionIndex, out var conf))
                { Debug.LogError($"[Passage V19 DATA] MISSING DIRECTION • slot={slotIndex + 1} • direction={directionIndex}"); continue; }
                var center2 = conf.CityCenter;
                // Slots 3 and up get "capital_slot_" plus the one-based slot number, for example
                // slot index 2 → "capital_slot_3"; the audit below rebuilds the same ids.
                string cityId = slotIndex == 0 ? "capital_player" : slotIndex == 1 ? "capital_enemy" : "capital_slot_" + (slotIndex + 1);
                var profile = FactionDataCatalogV63.Get(RtsMatchSetup.GetFactionSlot(slotIndex));
                var template = RtsMapTemplateCatalogV4.Get(RtsMatchSetup.GetCityTemplateSlot(slotIndex));
                string cityName = template != null ? template.displayName : "Thành Slot " + (slotIndex + 1);
                string factionName = profile != null ? profile.shortName : "Phe " + (slotIndex + 1);
                var arrival = conf.CityArrival;
                bool friendly = slotIndex == 0, enemy = slotIndex > 0;
                regions.Add(NewRegion(cityId, cityName + " • " + factionName, center2, arrival, friendly, true, friendly, enemy));
                var cr = FindRegion(cityId); if (cr != null) { cr.PlayerGarrison = friendly ? 8 : 0; cr.EnemyGarrison = enemy ? 8 : 0; cr.Threat = enemy ? .75f : .12f; }
                var a1 = conf.CityLane1Gate; var b1 = conf.CentralLane1Gate;
                var a2 = conf.CityLane2Gate; var b2 = conf.CentralLane2Gate;
                // Each lane pair yields ids such as "grand-slot-1-lane-a-a" (city → central) and
                // "grand-slot-1-lane-a-b" (central → city). The audit and LaneLabelV14 search for
                // these substrings.
                AddBi("grand-slot-" + (slotIndex + 1) + "-lane-a", cityId, "central", a1, b1, "Đại chiến lộ A", 4.5f, 1f, false);
                AddBi("grand-slot-" + (slotIndex + 1) + "-lane-b", cityId, "central", a2, b2, "Đại chiến lộ B", 4.5f, 1f, false);
                Debug.Log($"[Passage V19 DATA] slot={slotIndex + 1} • dir={directionIndex}:{conf.DirectionName} • A1={a1} -> B1={b1} • A2={a2} -> B2={b2}");
            }
            int reachableGeoRoutesV137 = 0;
            foreach (var geo in RtsGeographicBattleRouteV137.Routes)
            {
                if (!RtsGeographicBattleRouteV137.TryResolveForCurrentPlayerBattle(geo, out string from, out Vector3 fromOrigin,
                    out string to, out Vector3 toOrigin, out string geoReason))
                {
                    Debug.Log($"[GeoRoute V138] CLOSED • {geo.Label} • reason={geoReason}");
                    continue;
                }
                // Catalog gate offsets are 2D (x, y) and are mapped onto the world's x and z
                // around each battlefield's origin.
                Vector3 gateA = fromOrigin + new Vector3(geo.GateA.x, 0f, geo.GateA.y);
                Vector3 gateB = toOrigin + new Vector3(geo.GateB.x, 0f, geo.GateB.y);
                AddBi("geo-v138-" + from + "-" + to, from, to, gateA, gateB,
                    "ĐỊA LÝ • " + geo.Label, 4.5f, .80f, false);
                // Counts directed passages, two per opened route.
                reachableGeoRoutesV137 += 2;
                Debug.Log($"[GeoRoute V138] OPEN • {geo.Label} • {from} ↔ {to} • reason={geoReason}");
            }
            // Cross-check city-central A/B are structurally symmetrical and named lane1/lane2.
            for (int i = 0; i < resolvedSlots; i++)
            {
                string cityId = i == 0 ? "capital_player" : (i == 1 ? "capital_enemy" : "capital_slot_" + (i + 1));
                var cityToCentral = passages.Where(x => x.Enabled && string.Equals(x.FromRegion, cityId, StringComparison.Ordinal) && string.Equals(x.ToRegion, "central", StringComparison.Ordinal) && x.Id.StartsWith("grand-slot-" + (i + 1) + "-", StringComparison.Ordinal)).ToList();
                var centralToCity = passages.Where(x => x.Enabled && string.Equals(x.FromRegion, "central", StringComparison.Ordinal) && string.Equals(x.ToRegion, cityId, StringComparison.Ordinal) && x.Id.StartsWith("grand-slot-" + (i + 1) + "-", StringComparison.Ordinal)).ToList();
                // Lane A needs both its outbound "-lane-a-a" and its return "-lane-a-b"; lane B
                // likewise.
                bool lane1 = cityToCentral.Any(x => x.Id.Contains("lane-a-a")) && centralToCity.Any(x => x.Id.Contains("lane-a-b"));
                bool lane2 = cityToCentral.Any(x => x.Id.Contains("lane-b-a")) && centralToCity.Any(x => x.Id.Contains("lane-b-b"));
                int directionIndex = RtsMatchSetup.GetStrategicDirectionIndex(i);
                bool dataMatch = false;
                if (RtsGrandBattlePassageCatalogV19.TryGetByDirection(directionIndex, out var conf))
                {
                    var a1 = cityToCentral.FirstOrDefault(x => x.Id.Contains("lane-a-a"));
                    var b1 = cityToCentral.FirstOrDefault(x => x.Id.Contains("lane-b-a"));
                    var a2 = centralToCity.FirstOrDefault(x => x.Id.Contains("lane-a-b"));
                    var b2 = centralToCity.FirstOrDefault(x => x.Id.Contains("lane-b-b"));
                    // Every gate must match the catalog within 0.05 units, in both directions, for
                    // the slot to pass.
                    dataMatch = a1 != null && b1 != null && a2 != null && b2 != null &&
                        Vector3.Distance(a1.FromGate, conf.CityLane1Gate) <= .05f && Vector3.Distance(a1.ToGate, conf.CentralLane1Gate) <= .05f &&
                        Vector3.Distance(b1.FromGate, conf.CityLane2Gate) <= .05f && Vector3.Distance(b1.ToGate, conf.CentralLane2Gate) <= .05f &&
                        Vector3.Distance(a2.FromGate, conf.CentralLane1Gate) <= .05f && Vector3.Distance(a2.ToGate, conf.CityLane1Gate) <= .05f &&
                        Vector3.Distance(b2.FromGate, conf.CentralLane2Gate) <= .05f && Vector3.Distance(b2.ToGate, conf.CityLane2Gate) <= .05f;
                }
                if (cityToCentral.Count != 2 || centralToCity.Count != 2 || !lane1 || !lane2 || !dataMatch) Debug.LogError($"[Passage V19 AUDIT] INVALID • slot={i + 1} • city={cityId} • out={cityToCentral.Count} • back={centralToCity.Count} • A={lane1} • B={lane2} • dataMatch={dataMatch}");
                else Debug.Log($"[Passage V19 AUDIT] PASS • slot={i + 1} • city={cityId} • A1<->B1 + A2<->B2 • dataMatch=TRUE • centralDirection={directionIndex}");
            }
            // Both strategic and viewed region reset to the player capital, and the graph's
            // defaults are saved.
            activeRegion = "capital_player"; viewedRegion = activeRegion; SaveRuntimeState();
            Debug.Log($"[RealMultiMap V138] graph ready • cities={resolvedSlots} • regions={regions.Count} • routes={passages.Count} • conditionalGeoRoutes={reachableGeoRoutesV137}");
        }

        /// <summary>
        /// V46.14: source gate is a shared scene-local world coordinate. Convert it once for presentation;
        /// route logic keeps the canonical frame underneath.
        /// </summary>
        public Vector3 GetPresentationGate(PassageState route)
        {
            // Converts the passage's source gate into presentation space. It snaps to NavMesh
            // within 12 units only when the source battlefield is viewed or loaded, because other
            // battlefields have no mesh to sample.
            if (route == null) return Vector3.zero;
            Vector3 gate = RtsBattlefieldRuntimeBindingV43.Instance != null
                ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(route.FromRegion, route.FromGate)
                : route.FromGate;
            string physical = RtsTrueMultiMapPhase3V40.Instance != null
                ? RtsTrueMultiMapPhase3V40.Instance.LoadedBattlefieldId
                : string.Empty;
            if (string.Equals(route.FromRegion, ViewedRegionId, StringComparison.Ordinal) ||
                string.Equals(route.FromRegion, physical, StringComparison.Ordinal))
            {
                if (NavMesh.SamplePosition(gate, out var hit, 12f, NavMesh.AllAreas)) gate = hit.position;
            }
            return gate;
        }
        public Vector3 GetPresentationGate(string passageId)
        {
            return GetPresentationGate(passages.FirstOrDefault(x => string.Equals(x.Id, passageId, StringComparison.Ordinal)));
        }

        /// <summary>
        /// Moves the strategic location without any transfer, optionally focusing the camera on the
        /// canonical Center, and saves.
        /// </summary>
        public bool SetActiveRegion(string id, bool focusCamera = true)
        {
            var r = FindRegion(id); if (r == null) return false;
            activeRegion = id;
            if (focusCamera) Focus(r.Center);
            SaveRuntimeState(); return true;
        }
        public void OpenStrategicMap() { windowOpen = true; }
        public void CloseStrategicMap() { windowOpen = false; }
        public void SetRegionOwnership(string id, bool playerOwned, bool enemyOwned = false)
        {
            var r = FindRegion(id); if (r == null) return;
            r.PlayerOwned = playerOwned; r.EnemyOwned = enemyOwned;
            // Taking a region caps its threat at 0.45 and removes the enemy garrison; losing it
            // changes nothing but the flags.
            if (playerOwned) { r.Threat = Mathf.Min(r.Threat, .45f); r.EnemyGarrison = 0; }
            SaveRuntimeState();
        }
        /// <summary>
        /// Threat is clamped to 0..1 and not saved here; it persists at the next save.
        /// </summary>
        public void SetRegionThreat(string id, float threat) { var r = FindRegion(id); if (r != null) r.Threat = Mathf.Clamp01(threat); }
        public bool IsRegionOwned(string id) { var r = FindRegion(id); return r != null && r.PlayerOwned; }
        public IEnumerable<RegionState> OwnedCities() { return regions.Where(r => r.IsCity && r.PlayerOwned); }
        /// <summary>
        /// Plans an automatic multi-leg march from wherever the selected army is to a region's
        /// canonical Center. This is the same plan machinery as a ground click, and it fails with a
        /// message instead of teleporting when no route exists.
        /// </summary>
        public bool QueueTravelSelectedArmy(string destinationId)
        {
            var target = FindRegion(destinationId); if (target == null) return Fail("Không tìm thấy vùng đích.");
            var selection = UnityEngine.Object.FindAnyObjectByType<RtsSelectionController>();
            var units = selection != null ? selection.SelectedUnits.Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).Distinct().ToList() : new List<RtsUnit>();
            if (units.Count == 0) return Fail("Hãy chọn quân của mình trước.");
            if (units.Any(IsUnitInTransitV465))
                return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi trước khi ra lệnh khác.");
            string desired = ResolveSelectedArmyRegionV100(units);
            // Normally unreachable, because ResolveSelectedArmyRegionV100 returns null only when
            // unit records disagree; this then falls back to activeRegion.
            if (string.IsNullOrEmpty(desired)) desired = activeRegion;
            if (string.Equals(desired, destinationId, StringComparison.Ordinal)) return Fail("Đạo quân đã ở chiến trường đích.");
            var smartPath = FindSmartRouteV100(desired, destinationId);
            if (smartPath == null || smartPath.Count == 0) return Fail("Không tìm thấy đường xuyên map hợp lệ tới " + target.DisplayName + ".");
            var set = new HashSet<RtsUnit>(units);
            smartRoutePlansV100.RemoveAll(p => p.Units.Any(set.Contains));
            CancelPassageOrdersForUnitsV475(units);
            var smartPlan = new SmartRoutePlanV100 { Id = nextSmartRoutePlanIdV100++, SourceRegion = desired, DestinationRegion = destinationId, LegIndex = 0, FinalPoint = target.Center, HasFinalPoint = true, ExpiresAt = Time.unscaledTime + 300f };
            smartPlan.Units.AddRange(units); smartPlan.PassageIds.AddRange(smartPath.Select(r => r.Id));
            smartRoutePlansV100.Add(smartPlan);
            BeginSmartRouteWithoutViewSwitchV5(smartPlan.Id);
            string path = string.Join(" -> ", smartPath.Select(r => FindRegion(r.ToRegion)?.DisplayName ?? r.ToRegion));
            message = "Tự tìm đường xuyên map: " + path + ".";
            messageUntil = Time.unscaledTime + 4f;
            Debug.Log($"[SmartRoute V123 AUTO] PLAN • id={smartPlan.Id} • {desired}->{destinationId} • legs={smartPath.Count} • units={units.Count} • path={path}");
            return true;
        }

        /// <summary>
        /// Switches the displayed battlefield: the loader is asked for its scene and the map system
        /// activates it. Ownership and activeRegion stay unchanged.
        /// </summary>
        public bool ViewRegionV469(string regionId, bool focus = true)
        {
            var region = FindRegion(regionId);
            if (region == null) return Fail("Không tìm thấy battlefield: " + regionId);
            viewedRegion = regionId;
            RtsAdditiveBattlefieldLoaderV41.Instance?.RequestBattlefield(regionId);
            RtsTrueMultiMapV28.Instance?.Activate(regionId, focus);
            Debug.Log($"[MapView V46.9] VIEW • strategic={activeRegion} • viewed={viewedRegion}");
            message = $"Đang xem {region.DisplayName}. Chọn quân ở map khác rồi click mặt đất để hành quân xuyên map.";
            messageUntil = Time.unscaledTime + 3f;
            return true;
        }

        public void SyncViewedRegionToArmyV469()
        {
            viewedRegion = activeRegion;
        }

        /// <summary>
        /// A unit counts as in transit while any transfer lists it; this blocks new orders for
        /// hidden units.
        /// </summary>
        private bool IsUnitInTransitV465(RtsUnit unit)
        {
            if (unit == null) return false;
            return transfers.Any(t => t != null && t.Units != null && t.Units.Contains(unit));
        }

        public bool HasPendingTransferV465
        {
            get { return transfers.Any(t => t != null && t.Units.Any(u => u != null)); }
        }
        /// <summary>
        /// True while CompleteTransferV468 runs. Because each run clears it, overlapping arrivals
        /// can clear it while another is still placing.
        /// </summary>
        public bool ArrivalPlacementInProgressV476 { get; private set; }

        /// <summary>
        /// Iterates backward so due transfers can be removed in place. Each due transfer gets its
        /// own coroutine, so several can complete in parallel.
        /// </summary>
        private void ProcessTransfers()
        {
            for (int i = transfers.Count - 1; i >= 0; i--)
            {
                var t = transfers[i];
                if (t == null || Time.unscaledTime < t.ArriveAt) continue;
                transfers.RemoveAt(i);
                StartCoroutine(CompleteTransferV468(t));
            }
        }
        /// <summary>
        /// A transfer is canonical when its passage is enabled and its endpoints equal the
        /// transfer's source and destination exactly.
        /// </summary>
        private bool IsCanonicalTransferRouteV14(TransferOrder t, PassageState route)
        {
            if (t == null || route == null || !route.Enabled) return false;
            return string.Equals(route.FromRegion, t.SourceRegion, StringComparison.Ordinal)
                && string.Equals(route.ToRegion, t.DestinationRegion, StringComparison.Ordinal);
        }
        /// <summary>
        /// True only for one "central" end and one city region. Two non-central ids (for example a
        /// recall source and the capital) or two centrals return false.
        /// </summary>
        private bool IsCityCentralPairV14(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            bool aCentral = string.Equals(a, "central", StringComparison.Ordinal);
            bool bCentral = string.Equals(b, "central", StringComparison.Ordinal);
            if (aCentral == bCentral) return false;
            string city = aCentral ? b : a;
            var region = FindRegion(city);
            return region != null && region.IsCity;
        }
        /// <summary>
        /// Maps passage ids to lane numbers for logs: "lane-a" → "1", "lane-b" → "2", anything else
        /// "?".
        /// </summary>
        private static string LaneLabelV14(string passageId)
        {
            if (string.IsNullOrEmpty(passageId)) return "?";
            if (passageId.IndexOf("lane-a", StringComparison.Ordinal) >= 0) return "1";
            if (passageId.IndexOf("lane-b", StringComparison.Ordinal) >= 0) return "2";
            return "?";
        }
        /// <summary>
        /// Landing point in canonical space. It is the passage's ToGate whenever a passage is
        /// known, otherwise the region's Arrival, otherwise Vector3.zero. Both branches below
        /// return ToGate when a passage exists, so the canonical check only matters for
        /// readability.
        /// </summary>
        private Vector3 ResolveCanonicalArrivalV117(TransferOrder t, PassageState route, RegionState target)
        {
            Vector3 fallback = route != null ? route.ToGate : (target != null ? target.Arrival : Vector3.zero);
            if (target == null) return fallback;
            // Both lanes into and out of a city/central preserve their own closed-loop contract.
            // Ignoring route.ToGate here used to teleport lane A/B onto the default arrival,
            // producing the visible "A -> exit -> back into A" gate bounce.
            if (route != null && IsCanonicalTransferRouteV14(t, route)) return route.ToGate;
            return fallback;
        }
        // Loader/streaming MUST finish before target NavMesh is captured.
        private IEnumerator CompleteTransferV468(TransferOrder t)
        {
            // The flag is raised before any check, so every early exit below must clear it again.
            ArrivalPlacementInProgressV476 = true;
            if (t == null) { ArrivalPlacementInProgressV476 = false; yield break; }
            // A transfer into its own source region is refused; its units are not re-added
            // anywhere and stay inactive.
            if (string.Equals(t.SourceRegion, t.DestinationRegion, StringComparison.Ordinal))
            {
                Debug.LogWarning("[Passage V14] SAME REGION TRANSFER BLOCKED • " + t.SourceRegion + " -> " + t.DestinationRegion + " • passage=" + t.PassageId);
                ArrivalPlacementInProgressV476 = false;
                yield break;
            }
            var target = FindRegion(t.DestinationRegion);
            var route = passages.FirstOrDefault(p => p.Id == t.PassageId);
            // City↔central transfers must match an enabled passage with exactly these endpoints,
            // unless they are trusted fast travel; anything else is stopped here.
            if (IsCityCentralPairV14(t.SourceRegion, t.DestinationRegion) && !IsCanonicalTransferRouteV14(t, route) &&
                !(t.PassageId != null && t.PassageId.StartsWith("fast-v464:", StringComparison.Ordinal)))
            {
                Debug.LogError("[Passage V14] INVALID/UNPAIRED TRANSFER BLOCKED • " + t.SourceRegion + " -> " + t.DestinationRegion + " • requested=" + t.PassageId + " • route=" + (route != null ? route.Id : "NULL"));
                message = "Lối thông không hợp lệ: chuyển vùng đã bị chặn để bảo toàn cặp cổng 1–1.";
                messageUntil = Time.unscaledTime + 4f;
                ArrivalPlacementInProgressV476 = false;
                yield break;
            }
            // activeRegion follows the army the moment arrival starts, before loading or
            // placement, and is saved at once.
            activeRegion = t.DestinationRegion;
            SaveRuntimeState();
            if (RtsMultiMapSceneStreamingV5.Instance != null)
                RtsMultiMapSceneStreamingV5.Instance.RequestRegionLoaded(t.DestinationRegion);
            // BACKGROUND COMPLETION:
            // When the destination battlefield is not displayed, never build/warm NavMesh for it.
            // Place the units at the strategic arrival point, keep them hidden and continue any
            // pending route plan.
            if (!string.Equals(t.DestinationRegion, ViewedRegionId, StringComparison.Ordinal))
            {
                // Offscreen arrivals land on the paired gate in presentation space but are placed
                // by transform with agents off, because no mesh exists there to warp onto.
                Vector3 offscreenArrival = ResolveCanonicalArrivalV117(t, route, target);
                if (target != null && RtsBattlefieldRuntimeBindingV43.Instance != null)
                    offscreenArrival = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(target.Id, offscreenArrival);

                for (int i = 0; i < t.Units.Count; i++)
                {
                    var u = t.Units[i];
                    if (u == null) continue;
                    // Agents stay disabled while the destination scene is not displayed.
                    var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                    if (agent != null && agent.enabled) agent.enabled = false;
                    u.transform.position = offscreenArrival;
                    RtsTrueMultiMapPhase3V40.Instance?.CommitEntityRegionV477(u.gameObject, t.DestinationRegion);
                    u.CompletePassageTransferV30(t.DestinationRegion);
                    // Units stay hidden here; they show again only when a later transfer completes
                    // on the viewed battlefield, or when a plan repair reactivates them.
                    if (u.gameObject.activeSelf) u.gameObject.SetActive(false);
                }

                // Continuing the plan from here makes the next leg a hidden transfer (the region
                // is not viewed), so a multi-leg route advances without loading any scene.
                if (t.SmartPlanIdV100 > 0)
                    ContinueSmartRouteAfterArrivalV100(t.SmartPlanIdV100, t.DestinationRegion, t.Units);
                if (RtsMultiMapSceneStreamingV5.Instance != null)
                    RtsMultiMapSceneStreamingV5.Instance.NotifyArmyArrived(t.DestinationRegion);
                TravelArrived?.Invoke(t.DestinationRegion);
                Debug.Log($"[CrossMap V5] OFFSCREEN ARRIVE • {t.SourceRegion}->{t.DestinationRegion} • viewed={ViewedRegionId} • units={t.Units.Count(u => u != null)}");
                message = "Đội quân đã tới " + (target != null ? target.DisplayName : t.DestinationRegion) + " (ngoài màn hình).";
                messageUntil = Time.unscaledTime + 3f;
                ArrivalPlacementInProgressV476 = false;
                yield break;
            }

            // Arrival must not win a race against a still-active additive battlefield load.
            float timeout = Time.unscaledTime + 10f;
            while (RtsAdditiveBattlefieldLoaderV41.Instance != null &&
                   (RtsAdditiveBattlefieldLoaderV41.Instance.Busy) && Time.unscaledTime < timeout)
                yield return null;

            // Final guard: request the destination battlefield and wait for the loader again.
            if (RtsAdditiveBattlefieldLoaderV41.Instance != null)
                RtsAdditiveBattlefieldLoaderV41.Instance.RequestBattlefield(t.DestinationRegion);
            // The second wait covers a load started by RequestBattlefield just above; both waits
            // are capped at 10 s of real time.
            timeout = Time.unscaledTime + 10f;
            while (RtsAdditiveBattlefieldLoaderV41.Instance != null &&
                   RtsAdditiveBattlefieldLoaderV41.Instance.Busy && Time.unscaledTime < timeout)
                yield return null;

            // Rebuild navigation for the destination battlefield before placing units.
            // Repeated frames are needed because some zone controllers activate their children later.
            yield return null;
            // Navigation is rebuilt between yielded frames so zones that activate late are on the
            // mesh before units are sampled.
            RtsBootstrap.Instance?.RebuildNavigationForRegion();
            yield return null;
            yield return null;

            // The same paired endpoint as the offscreen branch, so a lane always lands on its own
            // exit gate whether or not the map is shown.
            var basePos = ResolveCanonicalArrivalV117(t, route, target);
            if (target != null && RtsBattlefieldRuntimeBindingV43.Instance != null)
                basePos = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(target.Id, basePos);
            Debug.Log($"[Arrival V14 PAIRED] {t.SourceRegion} -> {t.DestinationRegion} • passage={(route != null ? route.Id : "INVALID")} • lane={LaneLabelV14(route != null ? route.Id : null)} • pairedEndpoint={basePos}");
            // The gate is first searched within 18 units, then the region Center within 80, before
            // the timed retry loop below.
            bool navReady = NavMesh.SamplePosition(basePos, out var anchor, 18f, NavMesh.AllAreas);
            if (navReady) basePos = anchor.position;
            else if (NavMesh.SamplePosition(target != null ? target.Center : Vector3.zero, out anchor, 80f, NavMesh.AllAreas))
            {
                basePos = anchor.position;
                navReady = true;
            }
            // Retries every 0.1 s of real time for up to 4 s, requesting lazy navigation each
            // round and widening the sample radius to 32.
            float navReadyDeadline = Time.unscaledTime + 4f;
            while (!navReady && Time.unscaledTime < navReadyDeadline)
            {
                // Retry after the destination zones have had time to activate.
                RtsGrandBattleMultiMapV58.Instance?.ConfigureLazyNavigation(t.DestinationRegion);
                yield return new WaitForSecondsRealtime(.10f);
                navReady = NavMesh.SamplePosition(basePos, out anchor, 32f, NavMesh.AllAreas);
                if (navReady) basePos = anchor.position;
            }
            // Without a mesh the arrival stops here; the order goes back on the transfer list so it
            // is retried 2 s later, and the units stay inactive.
            if (!navReady)
            {
                Debug.LogWarning($"[CapitalNav V62] transfer deferred • destination NavMesh unavailable • region={t.DestinationRegion} • units={t.Units.Count(u => u != null)}");
                // Deferred arrivals go back on the list with ArriveAt two seconds ahead, so
                // ProcessTransfers starts a fresh attempt then; the units remain inactive and
                // counted as in transit.
                t.ArriveAt = Time.unscaledTime + 2f;
                transfers.Add(t);
                message = "Battlefield đích chưa có NavMesh; đội quân vẫn được giữ an toàn ngoài map.";
                messageUntil = Time.unscaledTime + 3f;
                ArrivalPlacementInProgressV476 = false;
                yield break;
            }
            // The sector around the landing point is stamped into the mesh and given a frame to
            // settle before units are placed.
            RtsGrandBattleMultiMapV58.Instance?.ConfigureLazyNavigation(t.DestinationRegion);
            RtsGrandBattleSectorNavMeshV59.Instance?.EnsureAround(basePos, 1);
            yield return null;

            // Keep the original convoy shape, but stamp every member onto navigable ground first.
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(1, t.Units.Count))));
            // Grid centred on basePos on both axes at 2.2 spacing. Example: 5 units → 3 columns
            // and 2 rows; unit 4 (c = 1, r = 1) lands at offset (0, 0, 1.1).
            int rows = Mathf.Max(1, Mathf.CeilToInt(t.Units.Count / (float)columns));
            var retryUnits = new List<RtsUnit>();
            for (int i = 0; i < t.Units.Count; i++)
            {
                var u = t.Units[i]; if (u == null) continue;
                int c = i % columns, r = i / columns;
                var raw = basePos + new Vector3((c - (columns - 1) * .5f) * 2.2f, 0f, (r - (rows - 1) * .5f) * 2.2f);
                // A slot with no mesh within 18 units falls back to basePos itself, stacking such
                // units on the anchor.
                Vector3 p = NavMesh.SamplePosition(raw, out var hit, 18f, NavMesh.AllAreas) ? hit.position : basePos;
                var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null && agent.enabled) agent.enabled = false;
                u.transform.position = p;
                u.gameObject.SetActive(true);
                u.TeleportForRegion(p);
                RtsTrueMultiMapPhase3V40.Instance?.CommitEntityRegionV477(u.gameObject, t.DestinationRegion);
                u.CompletePassageTransferV30(t.DestinationRegion);
                if (u.IsSelected) u.SetSelected(true);
                // Units whose agent is missing or not enabled on the mesh after placement get one
                // retry after the next frame.
                if (agent == null || !agent.enabled || !agent.isOnNavMesh) retryUnits.Add(u);
            }
            yield return null;
            // V59: one agent retry after destination sector colliders have been stamped into NavMesh.
            for (int i = retryUnits.Count - 1; i >= 0; i--)
            {
                var u = retryUnits[i];
                if (u == null) { retryUnits.RemoveAt(i); continue; }
                var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh) { retryUnits.RemoveAt(i); continue; }
                // Retries use a golden-angle spiral further out than the grid, with radius 4 +
                // 2.5·√(i+1), searching 36 units. Example: i = 0 gives radius 6.5.
                float angle = i * 2.3999631f;
                float radius = 4f + 2.5f * Mathf.Sqrt(i + 1f);
                var raw = basePos + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                if (NavMesh.SamplePosition(raw, out var hit, 36f, NavMesh.AllAreas)) u.TeleportForRegion(hit.position);
            }
            yield return null;
            // Placed means on the mesh and within 128 units of the destination footprint. The
            // count only feeds the arrival log.
            int placed = 0, failed = 0;
            foreach (var u in t.Units)
            {
                if (u == null) continue;
                var agent = u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                if (agent != null && agent.enabled && agent.isOnNavMesh && IsUnitPhysicallyInsideRegionV124(u, t.DestinationRegion, 128f)) placed++;
                else failed++;
            }
            // Re-assert visual feedback after final placement for agents enabled during arrival.
            foreach (var u in t.Units)
            {
                if (u == null || !u.gameObject.activeInHierarchy || !u.IsSelected) continue;
                u.SetSelected(true);
                u.GetComponent<RtsCrossMapSelectionIndicatorV478>()?.RefreshAfterCrossMapArrivalV114();
            }
            // Selection visuals are re-applied for 18 more frames, because agents enabled during
            // arrival can reset them after this frame.
            StartCoroutine(RestoreSelectionFeedbackV115(t.Units));
            // A recall order snaps the rally point to the mesh within 24 units and uses recall
            // stances; otherwise an optional follow-up move is sent. The two are exclusive.
            if (t.IsCapitalRecallV486)
            {
                var rally = t.CapitalRecallPointV486;
                if (NavMesh.SamplePosition(rally, out var hit, 24f, NavMesh.AllAreas)) rally = hit.position;
                ApplyCapitalRecallOrdersV486(t.Units, rally);
                FogOfWarController.Instance?.RefreshResourceVisibilityNowV486();
                Debug.Log($"[Capital Recall V48.6] ARRIVE • units={t.Units.Count(u => u != null)} • rally={rally}");
            }
            else if (t.HasMoveAfterArrival)
            {
                // Continue the destination command after placement.
                var destinationPoint = t.MoveAfterArrival;
                // The follow-up destination is snapped within 18 units; if that fails the raw
                // point is used.
                if (NavMesh.SamplePosition(destinationPoint, out var destHit, 18f, NavMesh.AllAreas)) destinationPoint = destHit.position;
                foreach (var u in t.Units)
                    if (u != null && u.gameObject.activeInHierarchy) u.MoveTo(destinationPoint);
            }
            // Plan continuation runs after placement, so a next leg from the viewed battlefield
            // starts from units already on the mesh.
            if (t.SmartPlanIdV100 > 0)
            {
                ContinueSmartRouteAfterArrivalV100(t.SmartPlanIdV100, t.DestinationRegion, t.Units);
            }
            if (RtsMultiMapSceneStreamingV5.Instance != null)
                RtsMultiMapSceneStreamingV5.Instance.NotifyArmyArrived(t.DestinationRegion);
            TravelArrived?.Invoke(t.DestinationRegion);
            Debug.Log($"[CrossMap V47.7] ARRIVE READY • {t.SourceRegion} -> {t.DestinationRegion} • units={t.Units.Count(u => u != null)} • placed={placed} • failed={failed} • onMeshReady={failed == 0} • moveAfter={t.HasMoveAfterArrival}");
            message = "Đội quân đã tới " + (target != null ? target.DisplayName : t.DestinationRegion) + ".";
            messageUntil = Time.unscaledTime + 3f;
            // The in-progress flag is held until the end of the frame so systems reading it this
            // frame still see placement under way.
            yield return new WaitForEndOfFrame();
            ArrivalPlacementInProgressV476 = false;
        }

        /// <summary>
        /// Each frame for 18 frames, re-asserts the selection indicator on selected active units
        /// and adds the indicator component where missing. It stops if the list is null.
        /// </summary>
        private IEnumerator RestoreSelectionFeedbackV115(List<RtsUnit> units)
        {
            for (int frame = 0; frame < 18; frame++)
            {
                yield return null;
                if (units == null) yield break;
                foreach (var u in units)
                {
                    if (u == null || !u.gameObject.activeInHierarchy || !u.IsSelected) continue;
                    var indicator = u.GetComponent<RtsCrossMapSelectionIndicatorV478>();
                    if (indicator == null) indicator = u.gameObject.AddComponent<RtsCrossMapSelectionIndicatorV478>();
                    indicator.SetSelected(true);
                    indicator.RefreshAfterCrossMapArrivalV114();
                }
            }
        }

        /// <summary>
        /// Ground-click cross-map move that departs along the first leg at once, with no walk to
        /// the gate. It returns false without a message for a local move. Unlike the smart variant
        /// it keeps existing plans and does not require units to be alive.
        /// </summary>
        public bool TryQueueCrossMapMoveForSelectionV468(Vector3 destinationPoint)
        {
            if (!RtsMatchSetup.IsMultiMapMode) return false;
            var selection = UnityEngine.Object.FindAnyObjectByType<RtsSelectionController>();
            if (selection == null) return false;
            var units = selection.SelectedUnits.Where(u => u != null && u.Team == RtsTeam.Player).Distinct().ToList();
            if (units.Count == 0) return false;
            if (units.Any(IsUnitInTransitV465))
                return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi.");
            string destinationId = ViewedRegionId;
            string sourceId = ResolveSelectedArmyRegionV100(units);
            if (string.IsNullOrEmpty(sourceId) || string.IsNullOrEmpty(destinationId)) return false;
            if (string.Equals(sourceId, destinationId, StringComparison.Ordinal))
            {
                Debug.Log($"[CrossMap V14] LOCAL MOVE • region={destinationId} • no transfer queued • units={units.Count}");
                return false;
            }
            // Use a real passage route from the army's region to the viewed map.
            var route = FindSmartRouteV100(sourceId, destinationId);
            if (route == null || route.Count == 0)
                return Fail("Không có lối thông vật lý hợp lệ tới map đang xem.");
            var first = route[0];
            // The first leg must start in the resolved source region; a mismatch fails rather than
            // moving units from the wrong map.
            if (first == null || !string.Equals(first.FromRegion, sourceId, StringComparison.Ordinal))
                return Fail("Lối thông không khớp đầu xuất phát.");
            // V14/V19: explicit city/central traffic must use catalog-declared A1/A2/B1/B2 gates.
            if (IsCityCentralPairV14(first.FromRegion, first.ToRegion) && first.Id.IndexOf("grand-slot-", StringComparison.Ordinal) < 0)
                return Fail("Tuyến Thành ↔ Chiến Trường Chính không phải cặp cổng canonical.");
            // The plan is registered before the first departure and removed if that departure
            // fails, so no orphan plan remains.
            var plan = new SmartRoutePlanV100 {
                Id = nextSmartRoutePlanIdV100++,
                SourceRegion = sourceId,
                DestinationRegion = destinationId,
                LegIndex = 0,
                FinalPoint = destinationPoint,
                HasFinalPoint = true,
                ExpiresAt = Time.unscaledTime + 300f
            };
            plan.Units.AddRange(units);
            plan.PassageIds.AddRange(route.Select(r => r.Id));
            smartRoutePlansV100.Add(plan);
            if (!QueueTravelUnitsViaPassageV475(first, units, plan.Id))
            {
                smartRoutePlansV100.Remove(plan);
                return false;
            }
            Debug.Log($"[CrossMap V14] REAL PASSAGE QUEUED • {sourceId}->{destinationId} • first={first.Id} • lane={LaneLabelV14(first.Id)} • legs={route.Count} • units={units.Count}");
            message = $"{units.Count} quân đang đi qua lối thông đã ghép cặp tới vị trí đã chọn.";
            messageUntil = Time.unscaledTime + 3f;
            return true;
        }

        /// <summary>
        /// Strategic drift for every region except the active one, with dt in seconds. Example with
        /// dt = 2 for an owned region: economy +0.005, clamped to 0.15..2; threat −0.004; and while
        /// garrison &lt; 30 and economy &gt; 0.7, an 8% chance of +1 garrison. Unowned regions gain
        /// threat 0.003, and enemy-owned ones have a 6% chance of +1 enemy garrison below 30.
        /// </summary>
        private void SimulateOffscreenRegions(float dt)
        {
            foreach (var r in regions)
            {
                if (r.Id == activeRegion) continue;
                if (r.PlayerOwned)
                {
                    r.Economy = Mathf.Clamp(r.Economy + dt * .0025f, .15f, 2f);
                    if (r.PlayerGarrison < 30 && r.Economy > .7f) r.PlayerGarrison += UnityEngine.Random.value < .08f ? 1 : 0;
                    r.Threat = Mathf.Max(0f, r.Threat - dt * .002f);
                }
                else
                {
                    r.Threat = Mathf.Clamp01(r.Threat + dt * .0015f);
                    if (r.EnemyOwned && r.EnemyGarrison < 30) r.EnemyGarrison += UnityEngine.Random.value < .06f ? 1 : 0;
                }
                // This warning repeats on every tick for as long as an owned region stays above
                // 0.82 threat.
                if (r.PlayerOwned && r.Threat > .82f) Warn("CẢNH BÁO: " + r.DisplayName + " đang bị đe dọa cao!");
            }
        }
        /// <summary>
        /// Claims a non-home region for the player when any player building stands within 14 units
        /// of its canonical Center. The change is one-way and unsaved here; it persists at the next
        /// save.
        /// </summary>
        private void RefreshStrategicSitesFromWorld()
        {
            var buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>();
            foreach (var r in regions)
            {
                if (r.IsHome) continue;
                bool friendlyNearby = buildings.Any(b => b != null && b.Team == RtsTeam.Player && Vector3.Distance(b.transform.position, r.Center) < 14f);
                if (friendlyNearby && !r.PlayerOwned)
                {
                    r.PlayerOwned = true; r.EnemyOwned = false; r.EnemyGarrison = 0; r.PlayerGarrison = Mathf.Max(r.PlayerGarrison, 4);
                    Warn("ĐÃ CHIẾM: " + r.DisplayName + " • mở điểm dịch chuyển nhanh.");
                }
            }
        }
        /// <summary>
        /// Changes the view before moving the camera, so the camera lands on a loaded battlefield.
        /// Unlike SetActiveRegion, the strategic location stays unchanged.
        /// </summary>
        public void FocusRegion(string id)
        {
            var r = FindRegion(id);
            if (r == null) return;
            // Switch the battlefield view first so the camera does not land on an unloaded scene.
            if (!string.Equals(viewedRegion, id, StringComparison.Ordinal)) ViewRegionV469(id, false);
            var focusPoint = RtsBattlefieldRuntimeBindingV43.Instance != null
                ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(id, r.Center)
                : r.Center;
            Focus(focusPoint);
            Debug.Log($"[GoTo V101] REGION • id={id} • focus={focusPoint}");
        }

        /// <summary>
        /// Shows the battlefield holding an object, then centres on fallbackWorldPosition. The
        /// entity's recorded region is kept unless the region nearest the point is more than 64
        /// units closer. Example: recorded region at 100 and nearest at 30 → 30 + 64 = 94 &lt; 100,
        /// so the nearest region is viewed.
        /// </summary>
        public bool FocusObjectV101(GameObject target, Vector3 fallbackWorldPosition)
        {
            // With no target, the camera moves without changing the view and the method reports
            // false.
            if (target == null) { Focus(fallbackWorldPosition); return false; }
            string desired = null;
            var multi = RtsTrueMultiMapPhase3V40.Instance;
            if (multi != null) multi.TryGetEntityRegion(target, out desired);
            // Prefer the region nearest to the requested point unless the entity's own region
            // is nearly as close to it.
            var nearest = regions.Where(r => r != null).OrderBy(r => (fallbackWorldPosition - r.Center).WithY(0f).sqrMagnitude).FirstOrDefault();
            if (nearest != null)
            {
                float nearestDistance = (fallbackWorldPosition - nearest.Center).WithY(0f).magnitude;
                var desiredState = FindRegion(desired);
                float desiredDistance = desiredState != null ? (fallbackWorldPosition - desiredState.Center).WithY(0f).magnitude : float.PositiveInfinity;
                if (string.IsNullOrEmpty(desired) || desiredState == null || nearestDistance + 64f < desiredDistance)
                    desired = nearest.Id;
            }
            if (string.IsNullOrEmpty(desired)) desired = activeRegion;
            if (!string.IsNullOrEmpty(desired) && !string.Equals(viewedRegion, desired, StringComparison.Ordinal))
                ViewRegionV469(desired, false);
            Focus(fallbackWorldPosition);
            Debug.Log($"[GoTo V102] OBJECT • name={target.name} • region={desired} • focus={fallbackWorldPosition}");
            return true;
        }
        /// <summary>
        /// Camera jumps are allowed only to player-owned regions; nothing is moved.
        /// </summary>
        public bool QuickTravelCamera(string id) { var r = FindRegion(id); if (r == null || !r.PlayerOwned) return false; FocusRegion(id); return true; }
        /// <summary>
        /// Affects only the first passage with this id; the reverse direction of an AddBi pair has
        /// its own id and must be toggled separately.
        /// </summary>
        public bool SetPassageEnabled(string passageId, bool enabled)
        {
            var p = passages.FirstOrDefault(x => x.Id == passageId); if (p == null) return false; p.Enabled = enabled; return true;
        }
        private RegionState FindRegion(string id) { return regions.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal)); }
        /// <summary>
        /// Finds the camera controller on each call; with none in the scene, focusing does nothing.
        /// </summary>
        private static void Focus(Vector3 p) { var cam = UnityEngine.Object.FindAnyObjectByType<RtsCameraController>(); if (cam != null) cam.FocusAt(p); }
        private bool Fail(string text) { message = text; messageUntil = Time.unscaledTime + 3f; return false; }
        private void Warn(string text) { message = text; messageUntil = Time.unscaledTime + 4f; Debug.Log("[MultiMap] " + text); }
        /// <summary>
        /// Writes ownership, garrisons, economy and threat for every region, plus the active
        /// region, then flushes PlayerPrefs to storage.
        /// </summary>
        private void SaveRuntimeState()
        {
            foreach (var r in regions)
            {
                string k = SavePrefix + r.Id + ".";
                PlayerPrefs.SetInt(k + "player", r.PlayerOwned ? 1 : 0); PlayerPrefs.SetInt(k + "enemy", r.EnemyOwned ? 1 : 0);
                PlayerPrefs.SetInt(k + "pg", r.PlayerGarrison); PlayerPrefs.SetInt(k + "eg", r.EnemyGarrison);
                PlayerPrefs.SetFloat(k + "eco", r.Economy); PlayerPrefs.SetFloat(k + "threat", r.Threat);
            }
            PlayerPrefs.SetString("RTS.MultiMap.V2.active", activeRegion); PlayerPrefs.Save();
        }
        /// <summary>
        /// Saved booleans are applied only if their key exists, and the numeric values fall back to
        /// the current ones, so new regions keep their defaults. The active region defaults to
        /// "home".
        /// </summary>
        private void LoadRuntimeState()
        {
            activeRegion = PlayerPrefs.GetString("RTS.MultiMap.V2.active", "home");
            foreach (var r in regions)
            {
                string k = SavePrefix + r.Id + ".";
                if (PlayerPrefs.HasKey(k + "player")) r.PlayerOwned = PlayerPrefs.GetInt(k + "player", r.PlayerOwned ? 1 : 0) != 0;
                if (PlayerPrefs.HasKey(k + "enemy")) r.EnemyOwned = PlayerPrefs.GetInt(k + "enemy", r.EnemyOwned ? 1 : 0) != 0;
                r.PlayerGarrison = PlayerPrefs.GetInt(k + "pg", r.PlayerGarrison);
                r.EnemyGarrison = PlayerPrefs.GetInt(k + "eg", r.EnemyGarrison);
                r.Economy = PlayerPrefs.GetFloat(k + "eco", r.Economy);
                r.Threat = PlayerPrefs.GetFloat(k + "threat", r.Threat);
            }
        }
        /// <summary>
        /// Clears in-flight state between sessions without touching the graph or saved stats.
        /// viewedRegion is left unchanged, and units inside cleared transfers stay inactive.
        /// </summary>
        public static void ResetTransientSession()
        {
            if (Instance != null) { Instance.transfers.Clear(); Instance.passageCommandsV475.Clear(); Instance.smartRoutePlansV100.Clear(); Instance.windowOpen = false; Instance.message = ""; Instance.activeRegion = "home"; }
        }

        /// <summary>
        /// V46.3: picks the battlefield reachable by a direct passage from the active region,
        /// preferring regions not yet owned and, among them, the most threatened.
        /// </summary>
        public string GetBattlefrontDestinationV463()
        {
            // Among enabled passages leaving the active region, unowned destinations come first,
            // then higher threat. Example: an owned target at threat 0.9 ranks after an unowned
            // one at 0.2.
            var onward = passages
                .Where(p => p.Enabled && p.FromRegion == activeRegion)
                .Select(p => new { p, to = FindRegion(p.ToRegion) })
                .Where(x => x.to != null)
                .OrderBy(x => x.to.PlayerOwned ? 1 : 0)
                .ThenByDescending(x => x.to.Threat)
                .Select(x => x.p)
                .FirstOrDefault();
            if (onward == null) return null;
            return onward.ToRegion;
        }

        /// <summary>
        /// The shortcut goes through the smart route march, so units use physical gates rather than
        /// instant travel.
        /// </summary>
        public bool QueueTravelSelectedArmyToBattlefrontV463()
        {
            string target = GetBattlefrontDestinationV463();
            if (string.IsNullOrEmpty(target)) return Fail("Không tìm thấy chiến trường có tuyến trực tiếp.");
            bool queued = QueueTravelSelectedArmy(target);
            if (queued) Debug.Log($"[Passage V117] battlefront shortcut issued PHYSICAL-GATE march • {activeRegion} -> {target} • no instant travel");
            return queued;
        }

        /// <summary>
        /// V46.4: trusted destinations have guaranteed fast travel. Battlefields with real roads must
        /// use their physical passage. No vision/fog/resource is gated by this method.
        /// </summary>
        public bool IsFastTravelAvailableV464(string destinationId)
        {
            // Available for the active region, the two fixed ids "capital_player" and "central",
            // any owned region, or a region with a usable direct passage from the active one.
            var destination = FindRegion(destinationId);
            if (destination == null) return false;
            if (string.Equals(destinationId, activeRegion, StringComparison.Ordinal)) return true;
            if (string.Equals(destinationId, "capital_player", StringComparison.Ordinal) ||
                string.Equals(destinationId, "central", StringComparison.Ordinal)) return true;
            if (destination.PlayerOwned) return true;
            return passages.Any(p => p.Enabled && p.FromRegion == activeRegion && p.ToRegion == destinationId &&
                (!p.RequiresFriendlyDestination || destination.PlayerOwned));
        }

        public bool QueueFastTravelSelectedArmyV464(string destinationId)
        {
            var destination = FindRegion(destinationId);
            if (destination == null) return Fail("Không tìm thấy vùng đích.");
            if (string.Equals(destinationId, activeRegion, StringComparison.Ordinal))
            {
                Focus(destination.Center);
                Warn("Bạn đang ở " + destination.DisplayName + ".");
                return true;
            }
            if (!IsFastTravelAvailableV464(destinationId)) return Fail("Vùng này hiện chưa mở tuyến dịch chuyển nhanh.");
            // Trusted destinations are the same fixed ids and owned regions that
            // IsFastTravelAvailableV464 already accepts.
            bool trustedArmy = string.Equals(destinationId, "capital_player", StringComparison.Ordinal) ||
                string.Equals(destinationId, "central", StringComparison.Ordinal) || destination.PlayerOwned;
            var road = passages.FirstOrDefault(p => p.Enabled && p.FromRegion == activeRegion && p.ToRegion == destinationId &&
                (!p.RequiresFriendlyDestination || destination.PlayerOwned));
            // An untrusted destination with a direct road becomes a normal march; an untrusted one
            // without a road has already failed the availability check above.
            if (!trustedArmy && road != null) return QueueTravelSelectedArmy(destinationId);
            if (!trustedArmy) return Fail("Không có tuyến nhanh tới vùng này.");

            var selection = UnityEngine.Object.FindAnyObjectByType<RtsSelectionController>();
            var units = selection != null ? selection.SelectedUnits.Where(u => u != null && u.Team == RtsTeam.Player).Distinct().ToList() : new List<RtsUnit>();
            if (units.Count == 0) return Fail("Hãy chọn quân của mình trước.");
            if (units.Any(IsUnitInTransitV465))
                return Fail("Đơn vị đang chuyển vùng. Hãy chờ tới nơi trước khi ra lệnh khác.");
            string source = activeRegion;
            foreach (var u in units) u.gameObject.SetActive(false);
            // Fixed transit delay for trusted fast travel.
            const float transferDelay = 1.5f;
            // The synthetic "fast-v464:" id exempts this transfer from the city-central pairing
            // check on arrival, and its 1.5 s delay ignores passage times.
            transfers.Add(new TransferOrder { SourceRegion = source, DestinationRegion = destinationId,
                PassageId = "fast-v464:" + source + "->" + destinationId, ArriveAt = Time.unscaledTime + transferDelay, Units = units });
            if (RtsMultiMapSceneStreamingV5.Instance != null)
                RtsMultiMapSceneStreamingV5.Instance.NotifyArmyDeparted(source, destinationId, units.Count, transferDelay);
            Debug.Log($"[FastTravel V46.5] DEPART • {source} -> {destinationId} • units={units.Count} • guaranteed={trustedArmy}");
            TravelStarted?.Invoke(source, destinationId, transferDelay);
            message = $"{units.Count} quân đang dịch chuyển nhanh tới {destination.DisplayName}.";
            messageUntil = Time.unscaledTime + 3f;
            return true;
        }

        /// <summary>
        /// Pulls player units back to the capital rally point. Units already in the capital and
        /// active get orders at once; everyone else is hidden and sent in one 0.35 s recall
        /// transfer. Units inside existing transfers are stripped from them first, and because they
        /// are inactive they land in the remote group.
        /// </summary>
        public bool QueueCapitalRecallV486(System.Collections.Generic.IEnumerable<RtsUnit> requestedUnits, Vector3 rallyPoint)
        {
            if (!RtsMatchSetup.IsMultiMapMode) return Fail("Triệu hồi quân lực chỉ dùng trong MultiMap.");
            var capital = FindRegion("capital_player");
            if (capital == null) return Fail("Không tìm thấy Thành Chính.");
            var all = requestedUnits == null ? new List<RtsUnit>() : requestedUnits.Where(u => u != null && u.Team == RtsTeam.Player && u.Exists && !u.IsGarrisoned).Distinct().ToList();
            if (all.Count == 0) return Fail("Không có quân lực có thể triệu hồi.");
            CancelPassageOrdersForUnitsV475(all);
            var recallSet = new HashSet<RtsUnit>(all);
            // Transfers left empty after removing recalled units are deleted, so their arrival
            // never runs.
            for (int i = transfers.Count - 1; i >= 0; i--)
            {
                var old = transfers[i];
                if (old == null) { transfers.RemoveAt(i); continue; }
                old.Units.RemoveAll(u => u == null || recallSet.Contains(u));
                if (old.Units.Count == 0) transfers.RemoveAt(i);
            }
            var runtime = RtsTrueMultiMapPhase3V40.Instance;
            var direct = new List<RtsUnit>();
            var remote = new List<RtsUnit>();
            foreach (var u in all)
            {
                u.StopCurrentCommand();
                string owner = null;
                if (runtime != null && runtime.TryGetEntityRegion(u.gameObject, out owner) &&
                    string.Equals(owner, "capital_player", StringComparison.Ordinal) && u.gameObject.activeInHierarchy)
                    direct.Add(u);
                else remote.Add(u);
            }
            ApplyCapitalRecallOrdersV486(direct, rallyPoint);
            if (remote.Count > 0)
            {
                foreach (var u in remote) if (u.gameObject.activeSelf) u.gameObject.SetActive(false);
                transfers.Add(new TransferOrder { SourceRegion = "multi-region-recall", DestinationRegion = "capital_player", PassageId = "capital-recall-v486",
                    ArriveAt = Time.unscaledTime + .35f, IsCapitalRecallV486 = true, CapitalRecallPointV486 = rallyPoint, Units = remote });
                if (RtsMultiMapSceneStreamingV5.Instance != null)
                    RtsMultiMapSceneStreamingV5.Instance.NotifyArmyDeparted(activeRegion, "capital_player", remote.Count, .35f);
                TravelStarted?.Invoke(activeRegion, "capital_player", .35f);
            }
            // The view jumps to the capital so the player watches both the local recall orders and
            // the recall transfer's arrival.
            ViewRegionV469("capital_player", true);
            Debug.Log($"[Capital Recall V48.6] CALL • total={all.Count} • local={direct.Count} • remote={remote.Count} • rally={rallyPoint}");
            message = $"TRIỆU HỒI QUÂN LỰC • {all.Count} đơn vị đang về Thành Chính.";
            messageUntil = Time.unscaledTime + 4f;
            RtsTopNotification.Show("TRIỆU HỒI QUÂN LỰC • Toàn quân về Thành Chính", RtsNotificationType.Info, 3f);
            return true;
        }
        /// <summary>
        /// Grid at 1.55 spacing behind the rally point, each slot snapped to the mesh within 12
        /// units. Gatherers stop auto-gathering, hold ground and move; the others take a defensive
        /// stance and attack-move.
        /// </summary>
        private static void ApplyCapitalRecallOrdersV486(System.Collections.Generic.IReadOnlyList<RtsUnit> units, Vector3 rallyPoint)
        {
            if (units == null || units.Count == 0) return;
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(units.Count)));
            for (int i = 0; i < units.Count; i++)
            {
                // Grid slots are indexed by list position, so skipped units leave gaps in the
                // formation.
                var u = units[i]; if (u == null || !u.Exists || u.IsGarrisoned) continue;
                int c = i % columns, r = i / columns;
                var p = rallyPoint + new Vector3((c - (columns - 1) * .5f) * 1.55f, 0f, r * 1.55f);
                if (NavMesh.SamplePosition(p, out var hit, 12f, NavMesh.AllAreas)) p = hit.position;
                u.StopCurrentCommand();
                if (u.CanGather) { u.SetAutoResourceGather(false); u.SetStance(RtsCombatStance.HoldGround); u.MoveTo(p); }
                else { u.SetStance(RtsCombatStance.Defensive); u.AttackMoveTo(p); }
            }
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            // A negative depth draws this GUI above GUI with higher depth values.
            GUI.depth = -9000;
            string next = GetBattlefrontDestinationV463();
            if (RtsUserSettings.BattlefieldShortcutVisible && !string.IsNullOrEmpty(next))
            {
                var button = new Rect(Mathf.Max(12f, Screen.width - 286f), 112f, 270f, 42f);
                // The shortcut button appears only when settings allow it and a battlefront target
                // exists.
                if (GUI.Button(button, RtsUiIconRegistry.ContentWithText(UiIconId.Attack, "RA CHIẾN TRƯỜNG • " + NameOf(next), "Đi tới chiến trường đang chọn")))
                    QueueTravelSelectedArmyToBattlefrontV463();
                GUI.Label(new Rect(button.x, button.yMax + 2f, button.width, 20f), "Chọn quân rồi nhấn để chuyển thẳng sang map tranh chấp");
            }
            if (!windowOpen) return;
            // The fixed window id keeps the window's drag state stable between frames.
            window = GUI.Window(938214, window, DrawWindow, "BẢN ĐỒ CHIẾN LƯỢC / LỐI THÔNG  [Ctrl+F7]");
        }

        /// <summary>
        /// Lists every region with control, garrisons, economy and threat, then the passages and
        /// transfers leaving the active region, then the current message while it is still live.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.Label("V2: quyền kiểm soát • đồn trú • kinh tế • nguy cơ • thời gian hành quân.");
            GUILayout.Label("Khu vực hiện tại: " + NameOf(activeRegion));
            GUILayout.Space(5);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(430));
            foreach (var r in regions)
            {
                GUILayout.BeginVertical("box");
                string control = r.PlayerOwned ? "TA" : (r.EnemyOwned ? "ĐỊCH" : "TRUNG LẬP");
                GUILayout.Label($"{r.DisplayName}  • {control}  • Đồn trú Ta {r.PlayerGarrison} / Địch {r.EnemyGarrison}");
                GUILayout.Label($"Kinh tế {r.Economy:0.00}  • Nguy cơ {Mathf.RoundToInt(r.Threat * 100f)}%");
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera, "ĐẾN VỊ TRÍ", "Dịch camera tới khu vực"), GUILayout.Height(30f))) FocusRegion(r.Id);
                // The march button is enabled only when a direct enabled passage leads from the
                // active region; clicking it still plans a smart route.
                var p = passages.FirstOrDefault(x => x.Enabled && x.FromRegion == activeRegion && x.ToRegion == r.Id);
                GUI.enabled = p != null && r.Id != activeRegion;
                string tLabel = p != null ? $"HÀNH QUÂN {p.TravelSeconds:0.#}s" : "KHÔNG CÓ TUYẾN";
                if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Move, tLabel, "Hành quân tới khu vực qua tuyến hợp lệ"), GUILayout.Height(30f))) QueueTravelSelectedArmy(r.Id);
                GUI.enabled = true;
                // The camera button is enabled only for owned regions, the same rule
                // QuickTravelCamera applies.
                GUI.enabled = r.PlayerOwned;
                if (GUILayout.Button(RtsUiIconRegistry.Content(UiIconId.CenterCamera, "Dịch camera tới vùng sở hữu", "CAMERA"), GUILayout.Width(110), GUILayout.Height(30f))) QuickTravelCamera(r.Id);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            GUILayout.Label("Tuyến từ khu vực hiện tại:");
            foreach (var p in passages.Where(p => p.FromRegion == activeRegion && p.Enabled))
                GUILayout.Label($"• {p.Kind}: {NameOf(p.FromRegion)} → {NameOf(p.ToRegion)} • {p.TravelSeconds:0.#}s • cost {p.RouteCost:0.##}");
            if (transfers.Count > 0)
            {
                GUILayout.Label("Đội đang hành quân:");
                foreach (var t in transfers) GUILayout.Label($"• {t.Units.Count} quân → {NameOf(t.DestinationRegion)} • còn {Mathf.Max(0, t.ArriveAt - Time.unscaledTime):0.0}s");
            }
            if (Time.unscaledTime < messageUntil) GUILayout.Label(message);
            GUI.DragWindow(new Rect(0,0,10000,28));
        }
        /// <summary>
        /// Unknown ids are shown raw, for example synthetic regions that are not in the graph.
        /// </summary>
        private string NameOf(string id) { var r = FindRegion(id); return r != null ? r.DisplayName : id; }
    }
}
