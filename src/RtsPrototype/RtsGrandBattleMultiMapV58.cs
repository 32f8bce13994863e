/*
 * Sets up and checks the region layout for multi-map matches. Once the faction choice is
 * confirmed, it asks the passage controller to configure its graph, subscribes to that
 * controller's arrival event, and audits the topology. Each arrival builds navigation only for the
 * region just entered. The size comes from HalfSizeFor, and the center is taken from the region's
 * runtime center, the origin for an authored scene, or a capital center. Strategic routes are
 * allowed only between CENTRAL and an army base, and geo-v138 passages are the one base-to-base
 * exception. F9 toggles a draggable window that shows the last audit and can rerun it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsGrandBattleMultiMapV58 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component.
        /// </summary>
        public static RtsGrandBattleMultiMapV58 Instance { get; private set; }
        public const int MaxArmies = 8;
        public const string CentralRegion = "central";
        public const float CentralHalfSize = 2048f;
        public const float BaseHalfSize = 512f;
        public const float CentralGateRadius = 1790f;
        public static readonly string[] BaseRegionIds = { "capital_player", "capital_enemy" };
        RtsMultiMapPassageController graph;
        bool showAudit;
        Rect auditRect = new Rect(34f, 90f, 560f, 370f);
        string lastAudit = "";

        void Awake()
        {
            // A duplicate removes only its own component, not its GameObject, and Instance keeps
            // pointing at the first copy.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }

        void Start()
        {
            // Disabling the component outside multi-map mode stops Unity from calling Update and
            // OnGUI on it.
            if (!RtsMatchSetup.IsMultiMapMode) { enabled = false; return; }
            if (FactionController.Instance == null || !FactionController.Instance.IsConfirmed)
            {
                Debug.Log("[MatchLifecycle] RealMultiMap component present early • initialization blocked until KHỞI BINH");
                // Initialization is deferred rather than skipped, so a component that loads before
                // confirmation still configures the graph afterwards.
                StartCoroutine(StartAfterMatchCommit());
                return;
            }
            InitializeCommittedMatch();
        }

        System.Collections.IEnumerator StartAfterMatchCommit()
        {
            // WaitUntil re-evaluates the predicate every frame until both the controller exists
            // and it reports confirmation.
            yield return new WaitUntil(() => FactionController.Instance != null && FactionController.Instance.IsConfirmed);
            InitializeCommittedMatch();
        }

        void InitializeCommittedMatch()
        {
            graph = RtsMultiMapPassageController.Instance;
            if (graph == null) { Debug.LogError("[RealMultiMap Port] Passage graph unavailable."); return; }
            // The graph is configured before subscribing and auditing, so the first audit sees the
            // configured regions and passages.
            graph.ConfigureGrandBattleV58();
            graph.TravelArrived += OnTravelArrived;
            AuditTopology(true);
        }

        void OnDestroy()
        {
            // Unsubscribing keeps the controller from invoking a handler on a destroyed component.
            if (graph != null) graph.TravelArrived -= OnTravelArrived;
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F9)) showAudit = !showAudit;
        }

        void OnTravelArrived(string regionId) { ConfigureLazyNavigation(regionId); }

        public void ConfigureLazyNavigation(string regionId)
        {
            if (string.IsNullOrEmpty(regionId)) return;
            // Never allocate the complete battlefield here. V59 owns per-region
            // NavMesh sectors.
            var nav = RtsGrandBattleSectorNavMeshV59.Instance;
            // The sector builder is created on demand the first time any region is entered without
            // one in the scene.
            if (nav == null)
            {
                var navObject = new GameObject("RTS Real MultiMap Lazy NavMesh");
                nav = navObject.AddComponent<RtsGrandBattleSectorNavMeshV59>();
            }
            float half = HalfSizeFor(regionId);
            bool central = string.Equals(regionId, CentralRegion, StringComparison.OrdinalIgnoreCase);
            // v61: while the battlefield is physically loaded, use the region's
            // runtime center for the NavMesh builder.
            if (graph == null) graph = RtsMultiMapPassageController.Instance;
            bool authoredBattlefield = RtsAdditiveBattlefieldLoaderV41.Instance != null && RtsAdditiveBattlefieldLoaderV41.Instance.HasAuthoredScene(regionId);
            bool physicalBattlefield = RtsAdditiveBattlefieldLoaderV41.Instance != null && RtsAdditiveBattlefieldLoaderV41.Instance.RuntimePhysicalReadyV61;
            Vector3 lazyCenter = Vector3.zero;
            // The case-insensitive lookup gives null when there is no graph or no region with that
            // id.
            var runtimeRegion = graph != null ? graph.Regions.FirstOrDefault(r => string.Equals(r.Id, regionId, StringComparison.OrdinalIgnoreCase)) : null;
            // Precedence: a loaded physical battlefield uses the runtime region center; otherwise
            // an authored scene keeps the origin and only widens the half size; otherwise the two
            // capitals use their fixed centers; any other region stays at the origin.
            if (physicalBattlefield && runtimeRegion != null)
            {
                lazyCenter = runtimeRegion.Center;
            }
            else if (authoredBattlefield)
            {
                // For example, a WorldSide of 4000 gives max(512, 1200) = 1200, while a WorldSide
                // of 1000 gives 300, which is raised to 512.
                half = Mathf.Max(BaseHalfSize, ThreeKingdomsMapController.WorldSide * 0.30f);
            }
            else if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase))
                lazyCenter = ThreeKingdomsMapController.PlayerCapitalCenter;
            else if (string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase))
                lazyCenter = ThreeKingdomsMapController.EnemyCapitalCenter;
            // The last argument is sectors per axis: 4 for CENTRAL (4x4 = 16, as logged) and 2 for
            // everything else (2x2 = 4).
            nav.ConfigureForBattlefield(regionId, lazyCenter, half, half,
                central ? 4 : 2);
            Debug.Log($"[RealMultiMap Port] lazy battlefield navigation • region={regionId} • center={lazyCenter} • side={half * 2f:0} • chunks={(central ? 16 : 4)} max");
        }

        public float HalfSizeFor(string regionId)
        {
            // CENTRAL gives 2048 (a 4096 side), an army base gives 512 (1024), and any other id
            // gives 208 (416).
            if (string.Equals(regionId, CentralRegion, StringComparison.OrdinalIgnoreCase)) return CentralHalfSize;
            if (IsArmyBase(regionId)) return BaseHalfSize;
            return 208f;
        }

        public bool IsArmyBase(string regionId)
        {
            if (string.IsNullOrEmpty(regionId)) return false;
            if (BaseRegionIds.Any(x => string.Equals(x, regionId, StringComparison.OrdinalIgnoreCase))) return true;
            // Besides the two fixed capitals, any id beginning with capital_slot_ counts as a
            // base; null or empty is never a base.
            return regionId.StartsWith("capital_slot_", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsLegalStrategicRoute(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return false;
            // CENTRAL is the only traffic artery. City-to-city routes are illegal.
            bool fromCentral = string.Equals(from, CentralRegion, StringComparison.OrdinalIgnoreCase);
            bool toCentral = string.Equals(to, CentralRegion, StringComparison.OrdinalIgnoreCase);
            // For example, central→capital_enemy and capital_player→central are legal, while
            // capital_player→capital_enemy and central→some non-base region are not.
            return (fromCentral && IsArmyBase(to)) || (toCentral && IsArmyBase(from));
        }

        /// <summary>
        /// Supplemental terrain roads/gorges are geographic routes, not a new
        /// strategic topology.  They may connect one base to another base,
        /// never touching CENTRAL.
        /// </summary>
        bool IsLegalSupplementalGeographicRouteV138(RtsMultiMapPassageController.PassageState p)
        {
            if (p == null || string.IsNullOrEmpty(p.Id)) return false;
            if (!p.Id.StartsWith("geo-v138-", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(p.FromRegion, CentralRegion, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.ToRegion, CentralRegion, StringComparison.OrdinalIgnoreCase)) return false;
            return IsArmyBase(p.FromRegion) && IsArmyBase(p.ToRegion) &&
                   !string.Equals(p.FromRegion, p.ToRegion, StringComparison.OrdinalIgnoreCase);
        }

        public bool AuditTopology(bool log)
        {
            if (graph == null) graph = RtsMultiMapPassageController.Instance;
            if (graph == null) return false;
            int slots = graph.Regions.Count(r => IsArmyBase(r.Id));
            int centrals = graph.Regions.Count(r => string.Equals(r.Id, CentralRegion, StringComparison.OrdinalIgnoreCase));
            int supplemental = graph.Passages.Count(IsLegalSupplementalGeographicRouteV138);
            // A passage counts as illegal only if it fails both the CENTRAL rule and the geo-v138
            // base-to-base rule.
            int illegal = graph.Passages.Count(p => !IsLegalStrategicRoute(p.FromRegion, p.ToRegion) && !IsLegalSupplementalGeographicRouteV138(p));
            // This total includes disabled passages, unlike the per-city lane counts below, which
            // count only enabled ones.
            int centralRoutes = graph.Passages.Count(p => IsLegalStrategicRoute(p.FromRegion, p.ToRegion));
            // With 3 active slots this gives 3 cities and 3*2*2 = 12 CENTRAL routes; 0 or 1 slots
            // is raised to 2 (8 routes), and anything above 8 is capped at 8 (32).
            int expectedRoutePairs = Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots, 2, 8);
            // Two outbound + two inbound lanes per supported city.
            int expectedEndpointCount = expectedRoutePairs * 2 * 2;
            int bad = 0;
            var summary = new System.Text.StringBuilder();
            foreach (var city in graph.Regions.Where(r => IsArmyBase(r.Id)))
            {
                int outbound = graph.Passages.Count(p => p != null && p.Enabled && string.Equals(p.FromRegion, city.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(p.ToRegion, CentralRegion, StringComparison.OrdinalIgnoreCase));
                int inbound = graph.Passages.Count(p => p != null && p.Enabled && string.Equals(p.FromRegion, CentralRegion, StringComparison.OrdinalIgnoreCase) && string.Equals(p.ToRegion, city.Id, StringComparison.OrdinalIgnoreCase));
                // A city is bad unless it has exactly two enabled lanes in each direction; three
                // outbound lanes fail as well as one.
                if (!(outbound == 2 && inbound == 2)) bad++;
                if (summary.Length > 0) summary.Append(" • ");
                summary.Append(city.Id).Append(":").Append(outbound).Append("→/").Append(inbound).Append("←");
            }
            // Every condition must hold at once; for example, one extra base region or one stray
            // passage turns the result into ERROR even when each city has its lanes.
            bool ok = slots == expectedRoutePairs && centrals == 1 && illegal == 0 && centralRoutes == expectedEndpointCount && bad == 0;
            lastAudit = $"{(ok ? "OK" : "ERROR")} • cities={slots}/{expectedRoutePairs} • central={centrals}/1 • centralRoutes={centralRoutes}/{expectedEndpointCount} • geoRoutes={supplemental} • lanes=2x2/city • badCities={bad} • illegal={illegal}";
            if (log)
            {
                string detail = summary.Length > 0 ? " • " + summary : string.Empty;
                if (ok) Debug.Log($"[RealMultiMap V70] {lastAudit} • every city has 2 OUT + 2 IN routes via CENTRAL" + detail);
                else Debug.LogError($"[RealMultiMap V70] {lastAudit}" + detail);
            }
            return ok;
        }

        void OnGUI()
        {
            // Diagnostic visibility must obey the global title/loading gate too.
            if (!showAudit || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            GUI.depth = -32500;
            // Storing the returned rect keeps the window where the user dragged it between frames.
            auditRect = GUI.Window(580058, auditRect, DrawAudit, "REAL MULTIMAP • F9");
        }

        void DrawAudit(int id)
        {
            if (GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Information, "AUDIT TOPOLOGY", "Kiểm tra topology REAL MultiMap"))) AuditTopology(true);
            GUILayout.Label(lastAudit);
            GUILayout.Space(4f);
            GUILayout.Label("CENTRAL: 4096 x 4096 • lazy 4x4 NavMesh sectors");
            GUILayout.Label("CITY MAP: 1024 x 1024 • lazy 2x2 NavMesh sectors");
            GUILayout.Label("Route rule: each City ↔ CENTRAL only");
            if (graph != null) GUILayout.Label("Viewed/active: " + graph.ViewedRegionId + " / " + graph.ActiveRegionId);
            // Only the top 24 pixels act as the drag handle, so clicks on the button below are not
            // taken as drags.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }
    }
}
