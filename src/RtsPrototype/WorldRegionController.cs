/*
 * Keeps five world regions as separate root objects and shows only the current one, moving a
 * player party between them through portals. Initialize creates the records with inactive roots,
 * and CaptureInitialHomeRegion then adopts the starting map as the home region; the other regions
 * are built from code the first time they are entered or restored. RequestTransition picks a party
 * near a portal and hands it to TransitionRoutine, which hides the old root, keeps fog per region,
 * rebuilds navigation and teleports the party to the entry point. CaptureRegionStates snapshots
 * every region for saving, and the Prepare, Clear, Activate and Finalize methods are separate
 * restore steps for the caller to run; most of them do nothing until the initial capture has
 * happened. An OnGUI overlay, toggled with Insert, draws the route map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public sealed class WorldRegionController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still points at this instance,
        /// so a later controller's reference is never wiped by an older one.
        /// </summary>
        public static WorldRegionController Instance { get; private set; }

        /// <summary>
        /// Before CaptureInitialHomeRegion sets current this reports HomeFront, even though no
        /// region root is active yet.
        /// </summary>
        public RtsWorldRegion CurrentRegion => current == null ? RtsWorldRegion.HomeFront : current.id;
        public string CurrentRegionName => current == null ? "HOME FRONT" : current.displayName;
        public bool IsHomeRegion => CurrentRegion == RtsWorldRegion.HomeFront;
        /// <summary>
        /// True only after the initial capture and while any region other than HomeFront is
        /// current.
        /// </summary>
        public bool SuppressStandardMatchEnd => initialCaptured && !IsHomeRegion;
        public bool IsTransitioning => transitioning;
        /// <summary>
        /// Counts regions with at least one visit; home counts as soon as it is captured, because
        /// the capture sets its visits to 1.
        /// </summary>
        public int VisitedRegionCount => regions.Values.Count(region => region.visits > 0);
        public bool WorldRouteOverlayVisible => worldRouteOverlay;
        public string Status { get; private set; } = "World regions preparing";
        public void SetWorldRouteOverlayVisible(bool visible) => worldRouteOverlay = visible;

        /// <summary>
        /// Counts living player units in the current selection within radius, comparing squared
        /// distances. With the default 9 m, radiusSq is 81, so a unit 8.5 m away (72.25) counts and
        /// one 9.5 m away (90.25) does not. Returns 0 when no selection controller was given.
        /// </summary>
        public int GetSelectedPartyCountNear(Vector3 point, float radius = 9f)
        {
            if (selection == null) return 0;
            float radiusSq = radius * radius;
            return selection.SelectedUnits.Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && (unit.transform.position - point).sqrMagnitude <= radiusSq);
        }

        /// <summary>
        /// Searches the whole scene rather than the selection; the 3.3 m default matches the
        /// fallback radius in RequestTransition.
        /// </summary>
        public int GetPlayerCountNear(Vector3 point, float radius = 3.3f)
        {
            float radiusSq = radius * radius;
            return FindObjectsByType<RtsUnit>().Count(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && (unit.transform.position - point).sqrMagnitude <= radiusSq);
        }

        /// <summary>
        /// Runtime record per region: root parents every object of the region so one SetActive
        /// shows or hides it all, built guards the one-time build, and exploredFogCells holds the
        /// fog snapshot while the region is not current.
        /// </summary>
        private sealed class RegionRuntime
        {
            public RtsWorldRegion id;
            public string displayName;
            public GameObject root;
            public bool built;
            public int visits;
            public List<int> exploredFogCells = new();
        }

        /// <summary>
        /// Filled with five records by Initialize and never shrinks; the "/5" in
        /// FinalizeMultiRegionRestore reflects this count.
        /// </summary>
        private readonly Dictionary<RtsWorldRegion, RegionRuntime> regions = new();
        private RtsBootstrap bootstrap;
        private RtsSelectionController selection;
        private RtsCameraController cameraController;
        private RegionRuntime current;
        /// <summary>
        /// Set once by CaptureInitialHomeRegion; transitions, map-object registration, saving and
        /// most restore steps return early until then.
        /// </summary>
        private bool initialCaptured;
        /// <summary>
        /// Blocks a second transition coroutine from starting while one is in progress, including
        /// during its one-frame yield.
        /// </summary>
        private bool transitioning;
        /// <summary>
        /// Time.time threshold before which RequestTransition ignores portals. Each entry point
        /// lies 7 m from that region's return portal (68 against 75), inside the 9 m party range,
        /// so this delay keeps arrivals from being picked up straight away.
        /// </summary>
        private float transitionCooldownUntil;
        private bool worldRouteOverlay;
        private GUIStyle routeTitleStyle;
        private GUIStyle routeNodeStyle;
        private GUIStyle routeDetailStyle;
        /// <summary>
        /// A 1x1 white texture tinted through GUI.color to draw flat panels, nodes and route lines.
        /// </summary>
        private Texture2D uiWhite;


        private void Awake()
        {
            Instance = this;
            uiWhite = new Texture2D(1, 1);
            uiWhite.SetPixel(0, 0, Color.white);
            uiWhite.Apply();
        }

        private void Update()
        {
            // Insert toggles the overlay; Escape only closes it and never opens it.
            if (Input.GetKeyDown(KeyCode.Insert)) worldRouteOverlay = !worldRouteOverlay;
            if (worldRouteOverlay && Input.GetKeyDown(KeyCode.Escape)) worldRouteOverlay = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (uiWhite != null) Destroy(uiWhite);
        }

        /// <summary>
        /// Must run before CaptureInitialHomeRegion, which looks up the HomeFront record created
        /// here. The bootstrap reference is later used to spawn patrols and rebuild navigation.
        /// </summary>
        public void Initialize(RtsBootstrap worldBootstrap, RtsSelectionController selectionController, RtsCameraController rtsCameraController)
        {
            bootstrap = worldBootstrap;
            selection = selectionController;
            cameraController = rtsCameraController;
            CreateRegionRecord(RtsWorldRegion.HomeFront, "HOME FRONT");
            CreateRegionRecord(RtsWorldRegion.CentralRegion, "CENTRAL REGION");
            CreateRegionRecord(RtsWorldRegion.ForestPass, "FOREST PASS");
            CreateRegionRecord(RtsWorldRegion.MountainFort, "MOUNTAIN FORT");
            CreateRegionRecord(RtsWorldRegion.RiverCrossing, "RIVER CROSSING");
        }

        /// <summary>
        /// Roots start inactive, so anything parented under them stays hidden until the region is
        /// activated. The indexer assignment means a repeated id replaces the earlier record.
        /// </summary>
        private void CreateRegionRecord(RtsWorldRegion id, string displayName)
        {
            var root = new GameObject("WORLD REGION - " + displayName);
            root.SetActive(false);
            regions[id] = new RegionRuntime
            {
                id = id,
                displayName = displayName,
                root = root,
                built = false,
                visits = 0
            };
        }

        /// <summary>
        /// Runs at most once, after the starting map exists: it makes home current, marks it built
        /// and visited, moves the existing map objects under its root and adds the portal to
        /// Central. A second call, or a missing HomeFront record, returns without changes.
        /// </summary>
        public void CaptureInitialHomeRegion()
        {
            if (initialCaptured || !regions.TryGetValue(RtsWorldRegion.HomeFront, out var home)) return;
            current = home;
            home.root.SetActive(true);
            home.built = true;
            home.visits = 1;
            // The reparenting keeps world positions, so nothing moves on screen.
            ReparentExistingMapObjects(home.root.transform);
            CreateHomePortals(home);

            var fog = FogOfWarController.Instance;
            // Replaces the record's empty list with the fog explored so far, so a later return
            // home can restore it.
            if (fog != null) home.exploredFogCells = fog.CaptureExploredCells();
            initialCaptured = true;
            Status = "THÀNH TRÌ KHỞI ĐẦU • East Gate leads to TRUNG NGUYÊN";
            GameEventLog.Instance?.Add("THẾ GIỚI MỞ: Rời thành qua cổng phía Đông để tranh tài nguyên Trung Nguyên.");
        }

        /// <summary>
        /// Moves only objects that the scene searches find at this moment; objects spawned later
        /// have to be attached through RegisterMapObject.
        /// </summary>
        private static void ReparentExistingMapObjects(Transform root)
        {
            foreach (var unit in FindObjectsByType<RtsUnit>())
                if (unit != null) unit.transform.SetParent(root, true);
            foreach (var building in FindObjectsByType<RtsBuilding>())
                if (building != null) building.transform.SetParent(root, true);
            foreach (var resource in FindObjectsByType<ResourceNode>())
                if (resource != null) resource.transform.SetParent(root, true);
            foreach (var treasure in FindObjectsByType<StrategicTreasure>())
                if (treasure != null) treasure.transform.SetParent(root, true);
            foreach (var capture in FindObjectsByType<StrategicCaptureSite>())
                if (capture != null) capture.transform.SetParent(root, true);
            foreach (var discovery in FindObjectsByType<StrategicDiscovery>())
                if (discovery != null) discovery.transform.SetParent(root, true);
            foreach (var camp in FindObjectsByType<NeutralCamp>())
                if (camp != null) camp.transform.SetParent(root, true);
        }

        private void EnsureRouteStyles()
        {
            // Built lazily because GUI.skin can only be read inside OnGUI; the title style's null
            // check stands for all three styles, since they are created together.
            if (routeTitleStyle != null) return;
            routeTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            routeTitleStyle.normal.textColor = Color.white;
            routeNodeStyle = new GUIStyle(GUI.skin.box) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            routeNodeStyle.normal.textColor = Color.white;
            routeDetailStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperLeft, wordWrap = true };
            routeDetailStyle.normal.textColor = new Color(0.88f, 0.93f, 1f);
        }

        private void OnGUI()
        {
            // The small hint bar in the top-right corner is drawn whenever gameplay UI is visible;
            // the full route panel follows only while the overlay flag is set.
            if (!RtsGameplayUiGate.Visible) return;
            EnsureRouteStyles();
            var hint = new Rect(Screen.width - 270, 8, 258, 28);
            GUI.color = new Color(0.02f, 0.025f, 0.035f, 0.82f);
            GUI.DrawTexture(hint, uiWhite);
            GUI.color = Color.white;
            GUI.Label(new Rect(hint.x + 8, hint.y + 4, hint.width - 16, 20), "INSERT WORLD ROUTES  •  " + CurrentRegionName, routeDetailStyle);
            if (!worldRouteOverlay) return;

            // The panel is capped at 680x470 but shrinks to leave 40 px at each side and 45 px
            // above and below. On a 1280x720 screen it is 680x470 with its corner at (300, 125).
            float width = Mathf.Min(680, Screen.width - 80);
            float height = Mathf.Min(470, Screen.height - 90);
            var panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.color = new Color(0.015f, 0.02f, 0.03f, 0.96f);
            GUI.DrawTexture(panel, uiWhite);
            GUI.color = Color.white;
            GUI.Label(new Rect(panel.x + 18, panel.y + 10, panel.width - 78, 34), "WORLD REGIONS • EXPEDITION ROUTES", routeTitleStyle);
            if (GUI.Button(new Rect(panel.xMax - 42, panel.y + 10, 30, 28), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng World Regions", "X")))
            {
                worldRouteOverlay = false;
                // Returns at once so no route nodes are drawn in the frame in which the panel
                // closes.
                return;
            }

            // The node layout follows the portals built below: home links only to the central hub,
            // and the hub links to Forest Pass north, Mountain Fort east and River Crossing south.
            var home = new Vector2(panel.x + 85, panel.center.y);
            var hub = new Vector2(panel.center.x, panel.center.y);
            var forest = new Vector2(panel.center.x, panel.y + 92);
            var mountain = new Vector2(panel.xMax - 88, panel.center.y);
            var river = new Vector2(panel.center.x, panel.yMax - 85);
            DrawRouteLine(home, hub);
            DrawRouteLine(hub, forest);
            DrawRouteLine(hub, mountain);
            DrawRouteLine(hub, river);
            DrawRegionNode(RtsWorldRegion.HomeFront, home, "HOME\nFRONT");
            DrawRegionNode(RtsWorldRegion.CentralRegion, hub, "CENTRAL\nREGION");
            DrawRegionNode(RtsWorldRegion.ForestPass, forest, "FOREST\nPASS");
            DrawRegionNode(RtsWorldRegion.MountainFort, mountain, "MOUNTAIN\nFORT");
            DrawRegionNode(RtsWorldRegion.RiverCrossing, river, "RIVER\nCROSSING");
            GUI.Label(new Rect(panel.x + 22, panel.yMax - 48, panel.width - 44, 34), "Glowing border portal → selected units within 9m travel together. Region state, resources, forward bases and fog persist through Multi-Region Save V2.", routeDetailStyle);
        }

        /// <summary>
        /// Colour and caption share the same priority: the current region is amber and "HERE", a
        /// visited region is blue, and any other is grey. The 108x62 box is centred on the given
        /// point.
        /// </summary>
        private void DrawRegionNode(RtsWorldRegion id, Vector2 center, string label)
        {
            bool current = CurrentRegion == id;
            bool visited = regions.TryGetValue(id, out var region) && region.visits > 0;
            var rect = new Rect(center.x - 54, center.y - 31, 108, 62);
            GUI.color = current ? new Color(0.95f, 0.68f, 0.16f, 0.95f) : visited ? new Color(0.18f, 0.5f, 0.72f, 0.9f) : new Color(0.18f, 0.2f, 0.25f, 0.9f);
            GUI.DrawTexture(rect, uiWhite);
            GUI.color = Color.white;
            GUI.Box(rect, label + (current ? "\n• HERE •" : visited ? "\nVISITED" : "\nUNVISITED"), routeNodeStyle);
        }

        /// <summary>
        /// Draws a 4 px bar from 'from' with length equal to the distance, rotated about 'from' by
        /// the angle of delta. GUI.matrix is saved and restored so the rotation does not tilt later
        /// drawing, and near-zero lengths are skipped because their angle is meaningless.
        /// </summary>
        private void DrawRouteLine(Vector2 from, Vector2 to)
        {
            Vector2 delta = to - from;
            float length = delta.magnitude;
            if (length <= 0.1f) return;
            var oldMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            GUI.color = new Color(0.55f, 0.68f, 0.82f, 0.85f);
            GUI.DrawTexture(new Rect(from.x, from.y - 2, length, 4), uiWhite);
            GUI.matrix = oldMatrix;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Attaches a newly created object to the current region's root, so it hides and shows with
        /// that region and is found by the save and clear methods. It is ignored before the initial
        /// capture, and objects already under this controller are left where they are.
        /// </summary>
        public void RegisterMapObject(GameObject mapObject)
        {
            if (!initialCaptured || current == null || mapObject == null) return;
            if (mapObject.transform.IsChildOf(transform)) return;
            mapObject.transform.SetParent(current.root.transform, true);
        }

        private void CreateHomePortals(RegionRuntime region)
        {
            // Enters Central at x = -68, 7 m from Central's west gate back home at x = -75.
            CreatePortal(region, "To Central Region", new Vector3(75, 0.6f, 0), RtsWorldRegion.CentralRegion, new Vector3(-68, 0, 0), new Color(0.95f, 0.72f, 0.18f));
        }

        private void BuildRegionIfNeeded(RegionRuntime region)
        {
            // The built flag makes the build one-time. HomeFront has no case because its content
            // comes from the existing map in CaptureInitialHomeRegion.
            if (region.built) return;
            region.built = true;
            switch (region.id)
            {
                case RtsWorldRegion.CentralRegion: BuildCentralRegion(region); break;
                case RtsWorldRegion.ForestPass: BuildForestPass(region); break;
                case RtsWorldRegion.MountainFort: BuildMountainFort(region); break;
                case RtsWorldRegion.RiverCrossing: BuildRiverCrossing(region); break;
            }
        }

        /// <summary>
        /// The hub region: its four portals sit 75 m out along each axis, and each one enters its
        /// target 68 m out on the side facing back toward Central.
        /// </summary>
        private void BuildCentralRegion(RegionRuntime region)
        {
            CreateRegionBanner(region, "TRUNG NGUYÊN • CHIẾN TRƯỜNG TÀI NGUYÊN", new Color(0.58f, 0.46f, 0.24f));
            CreateRoad(new Vector3(0, 0.035f, 0), new Vector3(145, 0.04f, 10), new Color(0.42f, 0.32f, 0.2f), region);
            CreateRoad(new Vector3(0, 0.04f, 0), new Vector3(10, 0.04f, 145), new Color(0.42f, 0.32f, 0.2f), region);
            CreateObstacle(region, "Crossroads Stone West", new Vector3(-28, 1.2f, 24), new Vector3(7, 2.4f, 5), new Color(0.36f, 0.32f, 0.28f));
            CreateObstacle(region, "Crossroads Stone East", new Vector3(31, 1.2f, -22), new Vector3(6, 2.4f, 5), new Color(0.36f, 0.32f, 0.28f));
            CreateResource(region, ResourceType.Food, "Regional Food Market", new Vector3(-22, 0.8f, -28), PrimitiveType.Sphere, new Vector3(3, 1.7f, 3), 1500, new Color(0.62f, 0.18f, 0.42f));
            CreateResource(region, ResourceType.Wood, "Regional Timber", new Vector3(26, 1.5f, 30), PrimitiveType.Cylinder, new Vector3(3, 1.8f, 3), 1800, new Color(0.16f, 0.42f, 0.16f));
            CreateResource(region, ResourceType.Gold, "Regional Gold", new Vector3(34, 1f, -31), PrimitiveType.Cube, new Vector3(3.8f, 2.4f, 3.8f), 1400, new Color(0.94f, 0.68f, 0.10f));
            CreatePortal(region, "West Gate • Home Front", new Vector3(-75, 0.6f, 0), RtsWorldRegion.HomeFront, new Vector3(68, 0, 0), new Color(0.3f, 0.75f, 1f));
            CreatePortal(region, "North Route • Forest Pass", new Vector3(0, 0.6f, 75), RtsWorldRegion.ForestPass, new Vector3(0, 0, -68), new Color(0.25f, 0.9f, 0.35f));
            CreatePortal(region, "East Route • Mountain Fort", new Vector3(75, 0.6f, 0), RtsWorldRegion.MountainFort, new Vector3(-68, 0, 0), new Color(0.78f, 0.68f, 0.58f));
            CreatePortal(region, "South Route • River Crossing", new Vector3(0, 0.6f, -75), RtsWorldRegion.RiverCrossing, new Vector3(0, 0, 68), new Color(0.2f, 0.65f, 1f));
            SpawnRegionalPatrol(region, new Vector3(14, 0, 12), 3);
        }

        private void BuildForestPass(RegionRuntime region)
        {
            CreateRegionBanner(region, "FOREST PASS", new Color(0.12f, 0.45f, 0.18f));
            // Seven walls alternate sides, with even i on the negative x side, and move outward
            // and northward as i grows. For example, i = 0 gives (-26, z -42), i = 1 gives (29, z
            // -28) and i = 6 gives (-44, z 42).
            for (int i = 0; i < 7; i++)
            {
                float side = i % 2 == 0 ? -1 : 1;
                CreateObstacle(region, "Forest Wall " + i, new Vector3(side * (26 + i * 3), 1.5f, -42 + i * 14), new Vector3(9, 3, 8), new Color(0.08f, 0.30f, 0.11f));
            }
            CreateRoad(new Vector3(0, 0.04f, 0), new Vector3(12, 0.04f, 150), new Color(0.34f, 0.28f, 0.17f), region);
            CreateResource(region, ResourceType.Wood, "Ancient Timber A", new Vector3(-16, 1.5f, 18), PrimitiveType.Cylinder, new Vector3(2.8f, 1.8f, 2.8f), 1200, new Color(0.10f, 0.46f, 0.14f));
            CreateResource(region, ResourceType.Wood, "Ancient Timber B", new Vector3(20, 1.5f, 38), PrimitiveType.Cylinder, new Vector3(2.8f, 1.8f, 2.8f), 1200, new Color(0.10f, 0.46f, 0.14f));
            CreateResource(region, ResourceType.Food, "Forest Berries", new Vector3(10, 0.8f, -8), PrimitiveType.Sphere, new Vector3(2.5f, 1.5f, 2.5f), 850, new Color(0.62f, 0.14f, 0.44f));
            CreatePortal(region, "South Trail • Central Region", new Vector3(0, 0.6f, -75), RtsWorldRegion.CentralRegion, new Vector3(0, 0, 68), new Color(0.95f, 0.72f, 0.18f));
            SpawnRegionalPatrol(region, new Vector3(-5, 0, 35), 5);
        }

        private void BuildMountainFort(RegionRuntime region)
        {
            CreateRegionBanner(region, "MOUNTAIN FORT", new Color(0.42f, 0.40f, 0.38f));
            CreateObstacle(region, "Mountain Ridge North", new Vector3(0, 2.2f, 31), new Vector3(46, 4.4f, 7), new Color(0.34f, 0.34f, 0.36f));
            CreateObstacle(region, "Mountain Ridge South", new Vector3(0, 2.2f, -30), new Vector3(42, 4.4f, 7), new Color(0.34f, 0.34f, 0.36f));
            CreateObstacle(region, "Fort Rock", new Vector3(34, 2.5f, 5), new Vector3(12, 5, 18), new Color(0.30f, 0.29f, 0.28f));
            CreateResource(region, ResourceType.Gold, "Mountain Gold A", new Vector3(18, 1, 14), PrimitiveType.Cube, new Vector3(3.5f, 2.4f, 3.5f), 1100, new Color(0.96f, 0.70f, 0.08f));
            CreateResource(region, ResourceType.Gold, "Mountain Gold B", new Vector3(44, 1, -18), PrimitiveType.Cube, new Vector3(3.5f, 2.4f, 3.5f), 1000, new Color(0.96f, 0.70f, 0.08f));
            CreatePortal(region, "West Road • Central Region", new Vector3(-75, 0.6f, 0), RtsWorldRegion.CentralRegion, new Vector3(68, 0, 0), new Color(0.95f, 0.72f, 0.18f));
            SpawnRegionalPatrol(region, new Vector3(25, 0, 0), 6);
        }

        private void BuildRiverCrossing(RegionRuntime region)
        {
            CreateRegionBanner(region, "RIVER CROSSING", new Color(0.12f, 0.48f, 0.70f));
            // The river is a flat cube with its collider removed, so it is only visual; the 12x32
            // road laid over it spans the river's 18 m width.
            var river = GameObject.CreatePrimitive(PrimitiveType.Cube);
            river.name = "Decorative River";
            river.transform.position = new Vector3(0, 0.07f, 0);
            river.transform.localScale = new Vector3(160, 0.08f, 18);
            Destroy(river.GetComponent<Collider>());
            river.GetComponent<Renderer>().material.color = new Color(0.08f, 0.42f, 0.72f, 1f);
            river.transform.SetParent(region.root.transform, true);
            CreateRoad(new Vector3(0, 0.12f, 0), new Vector3(12, 0.12f, 32), new Color(0.52f, 0.40f, 0.24f), region);
            CreateObstacle(region, "River Bank West", new Vector3(-44, 0.8f, 13), new Vector3(38, 1.6f, 4), new Color(0.28f, 0.40f, 0.22f));
            CreateObstacle(region, "River Bank East", new Vector3(44, 0.8f, -13), new Vector3(38, 1.6f, 4), new Color(0.28f, 0.40f, 0.22f));
            CreateResource(region, ResourceType.Food, "River Food", new Vector3(-34, 0.8f, -28), PrimitiveType.Sphere, new Vector3(2.6f, 1.5f, 2.6f), 950, new Color(0.58f, 0.15f, 0.45f));
            CreateResource(region, ResourceType.Wood, "River Timber", new Vector3(38, 1.5f, 30), PrimitiveType.Cylinder, new Vector3(2.6f, 1.7f, 2.6f), 950, new Color(0.13f, 0.42f, 0.16f));
            CreatePortal(region, "North Road • Central Region", new Vector3(0, 0.6f, 75), RtsWorldRegion.CentralRegion, new Vector3(0, 0, -68), new Color(0.95f, 0.72f, 0.18f));
            SpawnRegionalPatrol(region, new Vector3(28, 0, -28), 4);
        }

        /// <summary>
        /// Every banner sits at the same spot (z = 64) in its own region, so they never show
        /// together. Its collider is removed.
        /// </summary>
        private void CreateRegionBanner(RegionRuntime region, string label, Color color)
        {
            var banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            banner.name = "Region Landmark • " + label;
            banner.transform.position = new Vector3(0, 0.35f, 64);
            banner.transform.localScale = new Vector3(18, 0.7f, 2);
            banner.GetComponent<Renderer>().material.color = color;
            Destroy(banner.GetComponent<Collider>());
            banner.transform.SetParent(region.root.transform, true);
        }

        /// <summary>
        /// The collider is removed so the road is visual only; obstacles, by contrast, keep their
        /// cube colliders.
        /// </summary>
        private static void CreateRoad(Vector3 position, Vector3 scale, Color color, RegionRuntime region)
        {
            var road = GameObject.CreatePrimitive(PrimitiveType.Cube);
            road.name = "Regional Road";
            road.transform.position = position;
            road.transform.localScale = scale;
            road.GetComponent<Renderer>().material.color = color;
            Destroy(road.GetComponent<Collider>());
            road.transform.SetParent(region.root.transform, true);
        }

        private static void CreateObstacle(RegionRuntime region, string name, Vector3 position, Vector3 scale, Color color)
        {
            var obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obstacle.name = name;
            obstacle.transform.position = position;
            obstacle.transform.localScale = scale;
            obstacle.GetComponent<Renderer>().material.color = color;
            obstacle.transform.SetParent(region.root.transform, true);
        }

        /// <summary>
        /// The ResourceNode is initialised with its type, capacity and colour before the visuals
        /// are attached, and the object is parented last with its world position kept.
        /// </summary>
        private static void CreateResource(RegionRuntime region, ResourceType type, string name, Vector3 position, PrimitiveType primitiveType, Vector3 scale, int capacity, Color color)
        {
            var resourceObject = GameObject.CreatePrimitive(primitiveType);
            resourceObject.name = name;
            resourceObject.transform.position = position;
            resourceObject.transform.localScale = scale;
            resourceObject.AddComponent<ResourceNode>().Initialize(type, capacity, color);
            ResourceWorldSpriteVisual.Attach(resourceObject, type, false);
            ThreeKingdomsWorldVisualV2.DecorateResource(resourceObject, type);
            resourceObject.transform.SetParent(region.root.transform, true);
        }

        private void SpawnRegionalPatrol(RegionRuntime region, Vector3 origin, int count)
        {
            // No patrol spawns at all while a peaceful test controller is active, even when the
            // region is built for the first time.
            if (PeacefulTestController.Instance != null && PeacefulTestController.Instance.Active) return;
            // Units are laid out in rows of three, 2 m apart, and every third unit (i = 0, 3, ...)
            // is a pikeman. For example, i = 4 is placed at origin + (2, 0, 2) as a swordsman.
            // Spawning goes through the bootstrap passed to Initialize.
            for (int i = 0; i < count; i++)
            {
                var role = i % 3 == 0 ? RtsUnitRole.Pikeman : RtsUnitRole.Swordsman;
                var unit = bootstrap.SpawnEnemyUnit(origin + new Vector3((i % 3) * 2f, 0, (i / 3) * 2f), role);
                if (unit != null) unit.transform.SetParent(region.root.transform, true);
            }
        }

        /// <summary>
        /// The cylinder's physics collider is removed. The WorldRegionPortal component receives
        /// this controller, the target region and the entry point, which RequestTransition later
        /// reads back through TargetRegion and TargetEntryPoint.
        /// </summary>
        private void CreatePortal(RegionRuntime region, string label, Vector3 position, RtsWorldRegion target, Vector3 targetEntry, Color color)
        {
            var portal = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            portal.name = "Region Portal • " + label;
            portal.transform.position = position;
            portal.transform.localScale = new Vector3(4.5f, 0.14f, 4.5f);
            var collider = portal.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            portal.GetComponent<Renderer>().material.color = color;
            portal.AddComponent<WorldRegionPortal>().Initialize(this, target, targetEntry, label);
            portal.transform.SetParent(region.root.transform, true);
        }


        /// <summary>
        /// Returns an empty list before the initial capture. The current region's fog is refreshed
        /// first, because the stored lists only update when a region is left. Regions are ordered
        /// by enum value so the output has a stable order, and regions that are not built keep only
        /// their metadata.
        /// </summary>
        public List<SavedRegionState> CaptureRegionStates()
        {
            if (!initialCaptured) return new List<SavedRegionState>();
            var fog = FogOfWarController.Instance;
            if (current != null && fog != null) current.exploredFogCells = fog.CaptureExploredCells();
            var result = new List<SavedRegionState>();
            foreach (var region in regions.Values.OrderBy(region => (int)region.id))
            {
                var saved = new SavedRegionState
                {
                    regionId = (int)region.id,
                    displayName = region.displayName,
                    built = region.built,
                    visits = region.visits,
                    exploredFogCells = region.exploredFogCells != null ? new List<int>(region.exploredFogCells) : new List<int>()
                };
                if (region.built && region.root != null)
                {
                    // Searches with includeInactive true, so units under hidden region roots are
                    // saved too.
                    foreach (var unit in region.root.GetComponentsInChildren<RtsUnit>(true))
                    {
                        // Skips units whose Exists is false, even though they are still in the
                        // hierarchy.
                        if (unit == null || !unit.Exists) continue;
                        saved.units.Add(new SavedUnit {
                            team = unit.Team,
                            role = unit.Role,
                            position = unit.SavePosition - Vector3.up,
                            health = unit.Health,
                            experience = unit.Experience,
                            isElite = unit.IsElite,
                            isCommander = unit.IsCommander,
                            isHero = unit.GetComponent<RtsHero>() != null,
                            carriedResource = unit.CarriedResource,
                            carriedAmount = unit.CarriedAmount,
                            armyHeroCode = unit.ArmyHeroCode,
                            siegeMode = unit.GetComponent<SiegeEngineSpecialization>() != null ? (int)unit.GetComponent<SiegeEngineSpecialization>().Mode : -1,
                            autoResourceGather = unit.AutoResourceGatherEnabled
                        });
                    }
                    foreach (var building in region.root.GetComponentsInChildren<RtsBuilding>(true))
                    {
                        // Only living buildings are written out; destroyed ones still under the
                        // root are dropped from the save.
                        if (building == null || !building.IsAlive) continue;
                        saved.buildings.Add(new SavedBuilding {
                            team = building.Team,
                            type = building.Type,
                            position = building.transform.position,
                            health = building.Health,
                            rallyPoint = building.RallyPoint,
                            hasRallyPoint = building.HasRallyPoint,
                            upgradeLevel = building.UpgradeLevel,
                            rotationY = building.transform.eulerAngles.y,
                            gateOpen = building.IsGateOpen,
                            isUnderConstruction = building.IsUnderConstruction
                        });
                    }
                    foreach (var resource in region.root.GetComponentsInChildren<ResourceNode>(true))
                    {
                        if (resource == null) continue;
                        saved.resources.Add(new SavedResource {
                            type = resource.Type,
                            position = resource.transform.position,
                            scale = resource.transform.localScale,
                            remaining = resource.Remaining,
                            initialCapacity = resource.InitialCapacity
                        });
                    }
                }
                result.Add(saved);
            }
            return result;
        }

        /// <summary>
        /// Restores per-region visits and fog lists and makes sure every region saved as built
        /// exists. Building runs the region's build method, which spawns its default resources and
        /// patrol; ClearDynamicRegionObjectsForRestore removes units, buildings and resources under
        /// built roots. Null entries and ids that are not defined are skipped, negative visits are
        /// clamped to 0, and each matched root is left inactive.
        /// </summary>
        public void PrepareForMultiRegionRestore(List<SavedRegionState> savedRegions)
        {
            if (!initialCaptured || savedRegions == null) return;
            foreach (var saved in savedRegions)
            {
                if (saved == null || !System.Enum.IsDefined(typeof(RtsWorldRegion), saved.regionId)) continue;
                var id = (RtsWorldRegion)saved.regionId;
                if (!regions.TryGetValue(id, out var region)) continue;
                if (saved.built) BuildRegionIfNeeded(region);
                region.visits = Mathf.Max(0, saved.visits);
                region.exploredFogCells = saved.exploredFogCells != null ? new List<int>(saved.exploredFogCells) : new List<int>();
                if (region.root != null) region.root.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys units, buildings and resource nodes under every built root, including home,
        /// while roads, obstacles, banners and portals stay. Unity's Destroy takes effect at the
        /// end of the frame, so these objects are still found until then.
        /// </summary>
        public void ClearDynamicRegionObjectsForRestore()
        {
            foreach (var region in regions.Values)
            {
                if (region.root == null || !region.built) continue;
                foreach (var unit in region.root.GetComponentsInChildren<RtsUnit>(true))
                    if (unit != null) Destroy(unit.gameObject);
                foreach (var building in region.root.GetComponentsInChildren<RtsBuilding>(true))
                    if (building != null) Destroy(building.gameObject);
                foreach (var resource in region.root.GetComponentsInChildren<ResourceNode>(true))
                    if (resource != null) Destroy(resource.gameObject);
            }
        }

        /// <summary>
        /// Returns to a home-only layout: it clears the dynamic objects in all built regions, hides
        /// every root, and makes home current with a 1 s portal cooldown. Visits and fog lists are
        /// left unchanged.
        /// </summary>
        public void PrepareLegacyHomeRestore()
        {
            if (!initialCaptured) return;
            ClearDynamicRegionObjectsForRestore();
            foreach (var region in regions.Values)
                if (region.root != null) region.root.SetActive(false);
            if (regions.TryGetValue(RtsWorldRegion.HomeFront, out var home))
            {
                home.root.SetActive(true);
                current = home;
                transitionCooldownUntil = Time.time + 1f;
                transitioning = false;
            }
        }

        /// <summary>
        /// Returns false without changes for an id that is not defined or has no record. Otherwise
        /// it hides every root, builds the target on first use and makes it current, without
        /// touching visits or fog.
        /// </summary>
        public bool ActivateRegionForRestore(int regionId)
        {
            if (!System.Enum.IsDefined(typeof(RtsWorldRegion), regionId)) return false;
            var id = (RtsWorldRegion)regionId;
            if (!regions.TryGetValue(id, out var target)) return false;
            foreach (var region in regions.Values)
                if (region.root != null) region.root.SetActive(false);
            BuildRegionIfNeeded(target);
            target.root.SetActive(true);
            current = target;
            return true;
        }

        public void FinalizeMultiRegionRestore(int activeRegionId)
        {
            // Falls back to HomeFront when the saved active id cannot be activated.
            if (!ActivateRegionForRestore(activeRegionId)) ActivateRegionForRestore((int)RtsWorldRegion.HomeFront);
            var fog = FogOfWarController.Instance;
            if (fog != null && current != null) fog.RestoreExploredCells(current.exploredFogCells);
            bootstrap?.RebuildNavigationForRegion();
            // The camera focuses on the first living player unit found under the active root; if
            // there is none, the camera stays where it is.
            var party = current != null ? current.root.GetComponentsInChildren<RtsUnit>(true).FirstOrDefault(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player) : null;
            if (party != null) cameraController?.FocusAt(party.transform.position);
            transitionCooldownUntil = Time.time + 1.5f;
            transitioning = false;
            // For example, "CENTRAL REGION • restored • visited 3/5".
            Status = CurrentRegionName + " • restored • visited " + VisitedRegionCount + "/5";
            GameEventLog.Instance?.Add("Multi-region save restored at " + CurrentRegionName);
        }

        /// <summary>
        /// Does nothing before the initial capture, during a transition, inside the cooldown or for
        /// a null portal. The party is the selected living units within 9 m of the portal (81
        /// squared); if that is empty, it falls back to living player units within 3.3 m in the
        /// whole scene. No coroutine starts if both are empty.
        /// </summary>
        public void RequestTransition(WorldRegionPortal portal)
        {
            if (!initialCaptured || transitioning || portal == null || Time.time < transitionCooldownUntil) return;
            float range = 9f;
            var party = selection != null
                ? selection.SelectedUnits.Where(unit => unit != null && unit.IsAlive && (unit.transform.position - portal.transform.position).sqrMagnitude <= range * range).ToList()
                : new List<RtsUnit>();
            if (party.Count == 0)
            {
                var localArmy = FindObjectsByType<RtsUnit>().Where(unit => unit != null && unit.IsAlive && unit.Team == RtsTeam.Player && (unit.transform.position - portal.transform.position).sqrMagnitude <= 3.3f * 3.3f).ToList();
                party = localArmy;
            }
            if (party.Count == 0) return;
            StartCoroutine(TransitionRoutine(portal.TargetRegion, portal.TargetEntryPoint, party));
        }

        private IEnumerator TransitionRoutine(RtsWorldRegion targetId, Vector3 targetEntry, List<RtsUnit> party)
        {
            // An unknown target exits before transitioning is set, so later requests are not
            // blocked.
            if (!regions.TryGetValue(targetId, out var target)) yield break;
            transitioning = true;
            string from = current != null ? current.displayName : "UNKNOWN";
            Status = "EXPEDITION " + from + " → " + target.displayName + " • Party " + party.Count;
            GameEventLog.Instance?.Add("Expedition departing for " + target.displayName + " with " + party.Count + " unit(s)");

            foreach (var unit in party)
            {
                if (unit == null) continue;
                unit.StopCurrentCommand();
                // Detaching the party before the old root is deactivated keeps the units active;
                // left under that root, they would be hidden along with it.
                unit.transform.SetParent(null, true);
            }

            var fog = FogOfWarController.Instance;
            // Stores the fog of the region being left so it can be restored on a later return.
            if (current != null && fog != null) current.exploredFogCells = fog.CaptureExploredCells();
            if (current != null) current.root.SetActive(false);
            BuildRegionIfNeeded(target);
            target.root.SetActive(true);
            current = target;
            // Counts every entry, including return trips, so visits can exceed 1.
            current.visits++;
            bootstrap.RebuildNavigationForRegion();
            // Waits one frame after activating the region and rebuilding navigation, so the party
            // is placed only after the new region is in place.
            yield return null;

            // A grid with 1.65 m spacing facing forward around the entry point; any unit without a
            // grid slot is sent to the entry point itself.
            var positions = FormationPlanner.CreateGrid(targetEntry, party.Count, 1.65f, Vector3.forward);
            for (int i = 0; i < party.Count; i++)
            {
                var unit = party[i];
                // Skips units destroyed during the one-frame wait.
                if (unit == null) continue;
                var destination = i < positions.Count ? positions[i] : targetEntry;
                unit.TeleportForRegion(destination);
                unit.transform.SetParent(target.root.transform, true);
            }
            // On a first visit the stored list is the empty one created with the record, so the
            // fog starts unexplored.
            if (fog != null) fog.RestoreExploredCells(current.exploredFogCells);
            selection?.SetTravelSelection(party);
            cameraController?.FocusAt(targetEntry);
            // A 2.25 s cooldown, longer than the 1.5 s used after a restore, because the party
            // lands 7 m from the return portal.
            transitionCooldownUntil = Time.time + 2.25f;
            transitioning = false;
            Status = current.displayName + " • Party " + party.Count + " • Visits " + current.visits;
            GameEventLog.Instance?.Add("Entered " + current.displayName + " with " + party.Count + " unit(s)");
        }
    }
}
