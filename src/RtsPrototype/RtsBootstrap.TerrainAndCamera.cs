/*
 * Builds the runtime world and places the player's starting army. BuildRuntimeNavMesh bakes a
 * NavMesh over either the whole map or, in multi-map mode, the active region, and keeps the handle
 * so OnDestroy can remove it. The static helpers add the sun and fog, the single-map ground,
 * obstacles and resources, and a camera with exactly one enabled audio listener. The two
 * starting-army methods and the public HomeArmySpawnV66 all get their target from
 * ResolveHomeArmySpawnV66, which searches a ring around the capital for a NavMesh point. Every
 * placement step calls NavMesh.SamplePosition, so it can only succeed after the NavMesh has been
 * built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed partial class RtsBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Gathers collider geometry inside a square box, adds a flat scope plane in multi-map
        /// mode, bakes with the first registered agent settings, and registers the result in
        /// navMeshInstance. It then makes every NavMeshAgent use the baked agent type and logs
        /// triangulation and arrival-probe diagnostics.
        /// </summary>
        private void BuildRuntimeNavMesh()
        {
            var sources = new List<NavMeshBuildSource>();
            var markups = new List<NavMeshBuildMarkup>();
            // The defaults cover the whole map plus a 24-unit margin, centred on the world origin.
            // They apply outside multi-map mode, and also when no region matches ActiveRegionId.
            var builderCenter = Vector3.zero;
            float builderSide = ThreeKingdomsMapController.WorldSide + 24f;
            NavMeshBuildSource scopeSource = default;
            if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null) {
                var activeRegion = RtsMultiMapPassageController.Instance.Regions.FirstOrDefault(r => r.Id == RtsMultiMapPassageController.Instance.ActiveRegionId);
                if (activeRegion != null) {
                    // Runtime battlefields own their scene-local authored NavMesh.  Keep the
                    // builder centered at the prefab origin when such a scene is mounted;
                    // otherwise the stale pre-normalization world-north center would silently
                    // produce an empty mesh even though the loaded prefab contains walkable
                    // NavMeshSurfaces and portal links.
                    builderCenter = RtsAdditiveBattlefieldLoaderV41.Instance != null
                        && RtsAdditiveBattlefieldLoaderV41.Instance.HasAuthoredScene(activeRegion.Id)
                        ? Vector3.zero
                        : activeRegion.Center;
                    // Region ids pick the bake size. The two capitals get 416, the four named
                    // field regions get 208, and any other id gets 52. For example, "river" gives
                    // a 208 by 208 footprint.
                    builderSide = activeRegion.Id == "capital_player" || activeRegion.Id == "capital_enemy" ? 416f :
                        activeRegion.Id == "forest" || activeRegion.Id == "central" || activeRegion.Id == "mountain" || activeRegion.Id == "river" ? 208f : 52f;
                }
            }
            // The box is 28 units tall, so collection only reaches 14 units above and below
            // builderCenter.y.
            var bounds = new Bounds(
                builderCenter,
                new Vector3(builderSide, 28f, builderSide));
            // The mask ~0 collects physics colliders on every layer, and they are all tagged with
            // area 0. The empty markups list means no object is overridden or excluded.
            NavMeshBuilder.CollectSources(bounds, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
            // V46.0: multi-map introduces per-region bounds. Add one explicit
            // authored mesh-source plane so runtime building cannot be empty
            // just because units/buildings do not all carry NavMeshModifier.
            if (RtsMatchSetup.IsMultiMapMode) {
                // The quad lies at local y = 0 with corners at plus or minus half the side. For a
                // 208 side they sit at ±104, and the indices 0,1,2 and 0,2,3 split the square into
                // two triangles. This gives the build at least one walkable surface even when no
                // collider is collected.
                float scopeHalf = builderSide * 0.5f;
                var scopeMesh = new Mesh();
                scopeMesh.vertices = new[] {
                    new Vector3(-scopeHalf, 0f, -scopeHalf),
                    new Vector3(-scopeHalf, 0f,  scopeHalf),
                    new Vector3( scopeHalf, 0f,  scopeHalf),
                    new Vector3( scopeHalf, 0f, -scopeHalf)
                };
                scopeMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                scopeMesh.RecalculateBounds();
                // The TRS matrix moves the local quad to builderCenter, so it lines up with the
                // collection bounds in world space.
                scopeSource = new NavMeshBuildSource {
                    shape = NavMeshBuildSourceShape.Mesh,
                    sourceObject = scopeMesh,
                    transform = Matrix4x4.TRS(builderCenter, Quaternion.identity, Vector3.one),
                    area = 0
                };
                sources.Add(scopeSource);
            }
            // If any agent settings are registered, the first one is reused, so the bake matches
            // that agent type. Otherwise new default settings are created.
            int settingsCount = NavMesh.GetSettingsCount();
            NavMeshBuildSettings buildSettings = settingsCount > 0
                ? NavMesh.GetSettingsByIndex(0)
                : NavMesh.CreateSettings();
            buildSettings.overrideVoxelSize = true;
            // Larger areas use coarser voxels to keep the voxel grid small. A capital side of 416
            // gives about 1189 voxels across at 0.35, compared with 4160 at 0.1. Field regions and
            // the 52-unit fallback use the finer 0.1.
            buildSettings.voxelSize = builderSide >= 400f ? 0.35f : 0.1f;
            buildSettings.overrideTileSize = true;
            // The tile size is in voxels, so each tile spans 128 × 0.35 = 44.8 units on a capital
            // bake and 12.8 units otherwise.
            buildSettings.tileSize = 128;
            // Setting the minimum region area to zero keeps small disconnected islands instead of
            // culling them.
            buildSettings.minRegionArea = 0f;
            // The build position and rotation are identity because both the collected sources and
            // the scope plane already carry world-space transforms.
            var buildPosition = Vector3.zero;
            var navMeshData = NavMeshBuilder.BuildNavMeshData(
                buildSettings,
                sources,
                bounds,
                buildPosition,
                Quaternion.identity);
            if (navMeshData != null)
            {
                // The handle is kept so that OnDestroy can remove this data. The NavMesh it adds
                // stays loaded even if the diagnostics below report an error.
                navMeshInstance = NavMesh.AddNavMeshData(navMeshData);
                var arrivalCenter = builderCenter;
                // The arrival point is the active region's Arrival. When the binding instance
                // exists, it is first converted through ToPresentationPosition, so the probe
                // checks where units actually arrive.
                if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null) {
                    var activeRegion = RtsMultiMapPassageController.Instance.Regions.FirstOrDefault(r => r.Id == RtsMultiMapPassageController.Instance.ActiveRegionId);
                    if (activeRegion != null) arrivalCenter = RtsBattlefieldRuntimeBindingV43.Instance != null ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(activeRegion.Id, activeRegion.Arrival) : activeRegion.Arrival;
                }
                // CalculateTriangulation covers all NavMesh data currently loaded, not only this
                // bake. The bounds start at the first vertex and grow to include the rest, and
                // they stay default when there are no vertices.
                var triangulation = NavMesh.CalculateTriangulation();
                var triangulationBounds = default(Bounds);
                if (triangulation.vertices.Length > 0) {
                    triangulationBounds = new Bounds(triangulation.vertices[0], Vector3.zero);
                    for (int tv = 1; tv < triangulation.vertices.Length; tv++) triangulationBounds.Encapsulate(triangulation.vertices[tv]);
                }
                // The probe succeeds if any NavMesh polygon lies within 18 units of the arrival
                // point.
                var arrivalProbe = NavMesh.SamplePosition(arrivalCenter, out var probeHit, 18f, NavMesh.AllAreas);
                int alignedAgents = 0;
                // Inactive agents are included, so units that are activated later already use the
                // baked type. An enabled agent is switched off while its type changes and is then
                // re-enabled, while a disabled agent stays disabled. alignedAgents counts every
                // non-null agent, including those that already matched.
                foreach (var agent in Object.FindObjectsByType<NavMeshAgent>(FindObjectsInactive.Include)) {
                    if (agent == null) continue;
                    if (agent.agentTypeID != buildSettings.agentTypeID) {
                        bool previous = agent.enabled;
                        if (previous) agent.enabled = false;
                        agent.agentTypeID = buildSettings.agentTypeID;
                        if (previous) agent.enabled = true;
                    }
                    alignedAgents++;
                }
                Debug.Log($"[MultiMap NavMesh V46.0] built • agentType={buildSettings.agentTypeID} • settingsCount={settingsCount} • vertices={triangulation.vertices.Length} • indices={triangulation.indices.Length} • sourceCenter={builderCenter} • dataPos={buildPosition} • side={builderSide:0} • sources={sources.Count} • agentsAligned={alignedAgents} • region={RtsMultiMapPassageController.Instance?.ActiveRegionId} • walkable={arrivalProbe} • probe={arrivalCenter} • triCenter={triangulationBounds.center} • triSize={triangulationBounds.size}");
                // Both checks only log. The method neither rolls back the added data nor retries.
                if (triangulation.vertices.Length == 0) Debug.LogError("[MultiMap NavMesh V46.0] triangulation EMPTY: runtime build produced no polygons.");
                if (!arrivalProbe) Debug.LogError("[MultiMap NavMesh V46.0] Arrival probe failed after world-space mesh-source build.");
            }
            else
            {
                Debug.LogError("[MultiMap NavMesh V46.0] BuildNavMeshData returned null.");
            }
        }

        /// <summary>
        /// The static Instance is cleared only if it still points at this component, so destroying
        /// some other copy leaves a live instance in place. The NavMesh data is removed only if a
        /// build registered a valid handle.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (navMeshInstance.valid)
            {
                navMeshInstance.Remove();
            }
        }

        #region SceneSetup
        /// <summary>
        /// Fog scales with the map size, with fixed minimums. For a 200-unit side, fog starts at
        /// max(80, 90) = 90 and ends at max(150, 156) = 156. Below about 178 units, both minimums
        /// apply.
        /// </summary>
        private static Light CreateLighting()
        {
            var sunObject = new GameObject("Sun");
            var sun = sunObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.25f;
            sun.color = new Color(1f, 0.94f, 0.82f);
            sun.shadows = LightShadows.Soft;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            float side = ThreeKingdomsMapController.WorldSide;
            RenderSettings.fogStartDistance = Mathf.Max(80f, side * 0.45f);
            RenderSettings.fogEndDistance = Mathf.Max(150f, side * 0.78f);
            RenderSettings.fogColor = new Color(0.42f, 0.53f, 0.55f);
            // A pitch of 48 degrees and a yaw of -35 degrees angle the soft shadows across the
            // battlefield.
            sunObject.transform.rotation = Quaternion.Euler(48f, -35f, 0f);
            return sun;
        }
        #endregion

        #region EnvironmentScene
        /// <summary>
        /// This is the single-map environment. In multi-map mode it only logs and returns, so none
        /// of the ground, obstacles, resources or overlay controllers below are created there.
        /// </summary>
        private static void CreateGroundAndObstacles()
        {
            if (RtsMatchSetup.IsMultiMapMode) {
                Debug.Log("[FixedTemplate V144] legacy BuildWorld ground/obstacles/resources SUPPRESSED • canonical physical battlefield + V114 resource layer only");
                return;
            }
            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Grassland";

            float side = ThreeKingdomsMapController.WorldSide;
            // Unity's plane primitive is 10 units across, so scaling by side / 10 gives a ground
            // exactly side units wide. A 200 side becomes a scale of 20.
            ground.transform.localScale = new Vector3(side / 10f, 1f, side / 10f);
            RtsVisualFactory.ApplyGroundTexture(ground.GetComponent<Renderer>());
            ThreeKingdomsTerrainBuilder.Build(side);
            // The obstacles and resource nodes use fixed world coordinates near the origin. They
            // do not scale with WorldSide.
            CreateObstacle("Rock Ridge", new Vector3(0f, 1.5f, 2f), new Vector3(8f, 3f, 3f), new Color(0.36f, 0.33f, 0.30f));
	        CreateObstacle("Forest Block A", new Vector3(-32f, 1f, 18f), new Vector3(7f, 2f, 7f), new Color(0.13f, 0.29f, 0.12f));
	        CreateObstacle("Forest Block B", new Vector3(35f, 1f, -21f), new Vector3(8f, 2f, 6f), new Color(0.13f, 0.29f, 0.12f));
	        CreateObstacle("Rock Ridge North", new Vector3(-12f, 1.5f, 48f), new Vector3(10f, 3f, 3f), new Color(0.36f, 0.33f, 0.30f));
	        CreateObstacle("Forest Block South", new Vector3(15f, 1f, -52f), new Vector3(9f, 2f, 7f), new Color(0.13f, 0.29f, 0.12f));

            // Each node gets its capacity from the sixth argument. Berries start at 500 or 650,
            // wood at 800 or 1000, and gold at 650 or 800.
            CreateResourceNode(ResourceType.Food, "Berry Bush", new Vector3(-12f, 0.8f, 5f), PrimitiveType.Sphere, new Vector3(2.2f, 1.4f, 2.2f), 500, new Color(0.58f, 0.12f, 0.55f));
            CreateResourceNode(ResourceType.Wood, "Forest Resource", new Vector3(14f, 1.5f, -3f), PrimitiveType.Cylinder, new Vector3(2.2f, 1.5f, 2.2f), 800, new Color(0.15f, 0.38f, 0.12f));
            CreateResourceNode(ResourceType.Gold, "Gold Mine", new Vector3(6f, 1f, 14f), PrimitiveType.Cube, new Vector3(3f, 2f, 3f), 650, new Color(0.92f, 0.66f, 0.08f));
            CreateResourceNode(ResourceType.Food, "Berry Grove West", new Vector3(-48f, 0.8f, -28f), PrimitiveType.Sphere, new Vector3(2.4f, 1.5f, 2.4f), 650, new Color(0.58f, 0.12f, 0.55f));
            CreateResourceNode(ResourceType.Food, "Berry Grove North", new Vector3(-20f, 0.8f, 52f), PrimitiveType.Sphere, new Vector3(2.4f, 1.5f, 2.4f), 650, new Color(0.58f, 0.12f, 0.55f));
            CreateResourceNode(ResourceType.Food, "Berry Grove East", new Vector3(51f, 0.8f, 26f), PrimitiveType.Sphere, new Vector3(2.4f, 1.5f, 2.4f), 650, new Color(0.58f, 0.12f, 0.55f));
            CreateResourceNode(ResourceType.Wood, "Forest Resource West", new Vector3(-58f, 1.5f, 5f), PrimitiveType.Cylinder, new Vector3(2.4f, 1.6f, 2.4f), 1000, new Color(0.15f, 0.38f, 0.12f));
            CreateResourceNode(ResourceType.Wood, "Forest Resource North", new Vector3(18f, 1.5f, 58f), PrimitiveType.Cylinder, new Vector3(2.4f, 1.6f, 2.4f), 1000, new Color(0.15f, 0.38f, 0.12f));
            CreateResourceNode(ResourceType.Wood, "Forest Resource South", new Vector3(46f, 1.5f, -48f), PrimitiveType.Cylinder, new Vector3(2.4f, 1.6f, 2.4f), 1000, new Color(0.15f, 0.38f, 0.12f));
            CreateResourceNode(ResourceType.Gold, "Gold Mine West", new Vector3(-42f, 1f, 25f), PrimitiveType.Cube, new Vector3(3.2f, 2.2f, 3.2f), 800, new Color(0.92f, 0.66f, 0.08f));
            CreateResourceNode(ResourceType.Gold, "Gold Mine South", new Vector3(5f, 1f, -58f), PrimitiveType.Cube, new Vector3(3.2f, 2.2f, 3.2f), 800, new Color(0.92f, 0.66f, 0.08f));
            CreateResourceNode(ResourceType.Gold, "Gold Mine East", new Vector3(58f, 1f, -4f), PrimitiveType.Cube, new Vector3(3.2f, 2.2f, 3.2f), 800, new Color(0.92f, 0.66f, 0.08f));
            RtsVisualFactory.CreateAmbientEnvironment();
            // Each find-or-create guard keeps a repeated call from adding a second copy of the
            // same controller.
            if (Object.FindAnyObjectByType<GameplayVisualRuntimeTester>() == null)
                new GameObject("Gameplay Visual Runtime 349.3.382").AddComponent<GameplayVisualRuntimeTester>();
            if (!RtsMatchSetup.IsMultiMapMode) {
                if (Object.FindAnyObjectByType<ResourceLayoutPreviewOverlay>() == null)
                    new GameObject("Resource Layout Preview 349.3.382").AddComponent<ResourceLayoutPreviewOverlay>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV3Controller>() == null)
                    new GameObject("Gameplay Visual Polish III 349.3.382").AddComponent<GameplayVisualPolishV3Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV4Controller>() == null)
                    new GameObject("Gameplay Visual Polish IV 349.3.382").AddComponent<GameplayVisualPolishV4Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV5Controller>() == null)
                    new GameObject("Gameplay Visual Polish V 349.3.382").AddComponent<GameplayVisualPolishV5Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV6Controller>() == null)
                    new GameObject("Gameplay Visual Polish VI 349.3.382").AddComponent<GameplayVisualPolishV6Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV7Controller>() == null)
                    new GameObject("Gameplay Visual Authoring Runtime 349.3.382").AddComponent<GameplayVisualPolishV7Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV8Controller>() == null)
                    new GameObject("Visual Authoring Dashboard 349.3.382").AddComponent<GameplayVisualPolishV8Controller>();
                if (Object.FindAnyObjectByType<GameplayVisualPolishV9Controller>() == null)
                    new GameObject("Visual Asset Readiness Center 349.3.382").AddComponent<GameplayVisualPolishV9Controller>();
            }
        }

        /// <summary>
        /// Builds a primitive of the given shape and scale at position, initialises a ResourceNode
        /// with its type, capacity and colour, then attaches the sprite visual and decoration for
        /// that type.
        /// </summary>
        private static ResourceNode CreateResourceNode(ResourceType type, string nodeName, Vector3 position, PrimitiveType primitiveType, Vector3 scale, int capacity, Color color)
        {
            var nodeObject = GameObject.CreatePrimitive(primitiveType);
            nodeObject.name = nodeName;
            nodeObject.transform.position = position;
            nodeObject.transform.localScale = scale;
            var node = nodeObject.AddComponent<ResourceNode>();
            node.Initialize(type, capacity, color);
            ResourceWorldSpriteVisual.Attach(nodeObject, type, false);
            ThreeKingdomsWorldVisualV2.DecorateResource(nodeObject, type);
            return node;
        }

        /// <summary>
        /// Creates a coloured cube. Writing Renderer.material gives this cube its own material
        /// instance, so recolouring one obstacle leaves the others unchanged.
        /// </summary>
        private static void CreateObstacle(string obstacleName, Vector3 position, Vector3 scale, Color color)
        {
            var obstacle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obstacle.name = obstacleName;
            obstacle.transform.position = position;
            obstacle.transform.localScale = scale;
            // No ResourceNode or other component is added, so the obstacle is just the primitive
            // cube with its default collider.
            obstacle.GetComponent<Renderer>().material.color = color;
        }
        #endregion
        /// <summary>
        /// Creates the camera tagged MainCamera, with a 450-unit far plane, ensures exactly one
        /// enabled listener, and attaches a controller that starts at the player capital centre.
        /// </summary>
        private static Camera CreateCamera()
        {
            var cameraObject = new GameObject("RTS Camera");
            var camera = cameraObject.AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.fieldOfView = 55f;
            camera.nearClipPlane = 0.2f;
            camera.farClipPlane = 450f;
            camera.backgroundColor = new Color(0.4f, 0.62f, 0.82f);
            // Unity 6.5 reports Multiple Audio Listeners even though this is a
            // deliberate single-camera RTS rig. Keep one deterministic listener:
            // reuse an enabled pre-existing one, otherwise create exactly here.
            var existingListeners = FindObjectsByType<AudioListener>(FindObjectsInactive.Include);
            // The first listener that is enabled and active in the hierarchy is kept, and any
            // later enabled ones are switched off. Disabled or inactive listeners are skipped and
            // left untouched.
            bool hasEnabledListener = false;
            for (int i = 0; i < existingListeners.Length; i++) {
                if (existingListeners[i] == null || !existingListeners[i].enabled || !existingListeners[i].gameObject.activeInHierarchy) continue;
                if (!hasEnabledListener) hasEnabledListener = true;
                else existingListeners[i].enabled = false;
            }
            // A listener is added to the camera only when no usable one was found.
            if (!hasEnabledListener) cameraObject.AddComponent<AudioListener>();
            cameraObject.AddComponent<RtsCameraController>().Initialize(ThreeKingdomsMapController.PlayerCapitalCenter);
            return camera;
        }


        #region BuildRuntime
        /// <summary>
        /// Spreads the player's army out only when it is bunched around the capital centre and the
        /// resolved home point is far enough away. Units whose grid slot has no NavMesh within 18
        /// units stay where they are.
        /// </summary>
        private void NormalizePhysicalStartingArmyV37() {
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null) return;
            var player = passage.Regions.FirstOrDefault(r => r != null && r.Id == "capital_player");
            if (player == null) return;
            var playerUnits = Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player && u.gameObject.activeInHierarchy)
                .ToList();
            if (playerUnits.Count == 0) return;
            var home = ResolveHomeArmySpawnV66(RtsTeam.Player);
            // The value HorizontalSqr returns is compared with 4900, which is 70 squared, so this
            // counts units within 70 units of the capital centre.
            int insideCenter = playerUnits.Count(u => HorizontalSqr(u.transform.position - player.Center) < 4900f);
            float homeDistance = Mathf.Sqrt(HorizontalSqr(home - player.Center));
            // Nothing moves unless at least 70 % of the units are inside that radius and home is
            // at least 35 units from the centre. With 10 units, ceil(7) means 7 must be inside.
            if (insideCenter < Mathf.CeilToInt(playerUnits.Count * 0.7f) || homeDistance < 35f) return;
            // The grid is roughly square. With 10 units there are 4 columns and 3 rows. Unit 5
            // lands at c = 1, r = 1, which gives offsets x = (1 - 1.5) × 1.9 = -0.95 and z = 0.
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(playerUnits.Count)));
            int rows = Mathf.Max(1, Mathf.CeilToInt(playerUnits.Count / (float)columns));
            int moved = 0;
            for (int i = 0; i < playerUnits.Count; i++) {
                int c = i % columns, r = i / columns;
                Vector3 desired = home + new Vector3((c - (columns - 1) * 0.5f) * 1.9f, 0f, (r - (rows - 1) * 0.5f) * 1.9f);
                if (NavMesh.SamplePosition(desired, out var hit, 18f, NavMesh.AllAreas)) { playerUnits[i].TeleportForRegion(hit.position); moved++; }
            }
            Debug.Log($"[StartingArmy V37] center-cluster normalized • center={insideCenter}/{playerUnits.Count} • moved={moved} • target={home}");
        }

        /// <summary>
        /// In multi-map mode only, lays every live player unit in a grid around home. Unlike
        /// NormalizePhysicalStartingArmyV37, it runs unconditionally and includes inactive units,
        /// activating them first. Each unit that finds NavMesh is teleported and made
        /// field-controllable, and every miss is logged.
        /// </summary>
        private void FinalizeMultiMapStartingArmyV456()
        {
            if (!RtsMatchSetup.IsMultiMapMode)
                return;
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null)
                return;
            var player = passage.Regions.FirstOrDefault(r => r.Id == "capital_player");
            if (player == null)
                return;
            var home = ResolveHomeArmySpawnV66(RtsTeam.Player);
            var playerUnits = Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                .Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).ToList();
            // The inner Max keeps the square root at least 1, so an empty list still gives one
            // column. The loop then does nothing and the summary logs total=0.
            int columns = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(1, playerUnits.Count))));
            int placed = 0;
            int failed = 0;
            for (int i = 0; i < playerUnits.Count; i++) {
                var unit = playerUnits[i];
                if (!unit.gameObject.activeSelf)
                    unit.gameObject.SetActive(true);
                int c = i % columns;
                int row = i / columns;
                int totalRows = Mathf.Max(1, Mathf.CeilToInt(playerUnits.Count / (float)columns));
                // The spacing here is 1.65 units. For 5 units, columns = 3 and rows = 2, so unit 4
                // (c = 1, row = 1) lands at x = 0 and z = 0.825 from home.
                var desired = home + new Vector3((c - (columns - 1) * 0.5f) * 1.65f, 0f, (row - (totalRows - 1) * 0.5f) * 1.65f);
                if (NavMesh.SamplePosition(desired, out var hit, 18f, NavMesh.AllAreas)) {
                    unit.TeleportForRegion(hit.position);
                    unit.EnsureFieldControllable();
                    placed++;
                } else {
                    failed++;
                    Debug.LogError($"[MultiMap Spawn V45.9] No NavMesh near player unit {i} desired={desired}");
                }
            }
            Debug.Log($"[MultiMap Spawn V45.9] capital={player.Id} • total={playerUnits.Count} • placed={placed} • failed={failed} • origin={home}");
        }

        /// <summary>
        /// This public accessor runs the full search, including the log, on every call.
        /// </summary>
        public Vector3 HomeArmySpawnV66(RtsTeam team) => ResolveHomeArmySpawnV66(team);

        /// <summary>
        /// Picks a spawn point near the team's capital. The search starts at its TownCenter or
        /// Stronghold (the one closest to the region centre), or at the region centre if there is
        /// none. It then tries directions around the capital at growing radii, starting toward the
        /// region's Arrival, until it finds a clear NavMesh point.
        /// </summary>
        private Vector3 ResolveHomeArmySpawnV66(RtsTeam team)
        {
            // Choose a NavMesh point on the side of the capital facing the
            // region arrival, clear of buildings, in a deterministic
            // 360-degree ring.
            var multi = RtsMultiMapPassageController.Instance;
            string regionId = team == RtsTeam.Player ? "capital_player" : "capital_enemy";
            // Region ids are matched case-insensitively. With no passage controller or no match,
            // the map controller's capital centre is used instead.
            var region = multi != null ? multi.Regions.FirstOrDefault(r => string.Equals(r.Id, regionId, System.StringComparison.OrdinalIgnoreCase)) : null;
            var regionCenter = region != null ? region.Center :
                (team == RtsTeam.Player ? ThreeKingdomsMapController.PlayerCapitalCenter : ThreeKingdomsMapController.EnemyCapitalCenter);

            var home = Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)
                .Where(b => b != null && b.Team == team &&
                            (b.Type == RtsBuildingType.TownCenter || b.Type == RtsBuildingType.Stronghold))
                .OrderBy(b => HorizontalSqr(b.transform.position - regionCenter))
                .FirstOrDefault();

            Vector3 centroid = home != null ? home.transform.position : regionCenter;
            Vector3 outward = region != null ? region.Arrival - centroid : Vector3.zero;
            outward.y = 0f;
            // Without a region, or when Arrival is within 1 unit of the centroid, the outward
            // direction falls back to +x for the player and -x for the enemy.
            if (outward.sqrMagnitude < 1f)
                outward = team == RtsTeam.Player ? Vector3.right : Vector3.left;
            outward.Normalize();

            Vector3 desired = centroid + outward * 44f;
            desired.y = region != null ? region.Center.y : 0f;

            // Points are kept inside the region's square, using the half-size from the grand
            // battle instance when there is one and 512 otherwise.
            float half = region != null && RtsGrandBattleMultiMapV58.Instance != null
                ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(regionId)
                : 512f;

            Vector3 best = desired;
            bool found = false;
            // The radii tried are 44, 56, 68 and 80. Each ring checks 16 directions 22.5 degrees
            // apart, starting at outward, so at most 64 samples are tried. The first point that
            // snaps to NavMesh within 8 units and passes the clearance check at 1.15 wins.
            for (int radiusStep = 0; radiusStep < 4 && !found; radiusStep++) {
                float radius = 44f + radiusStep * 12f;
                for (int i = 0; i < 16; i++) {
                    Vector3 d = Quaternion.Euler(0f, i * 22.5f, 0f) * outward;
                    Vector3 p = centroid + d * radius;
                    p.y = desired.y;
                    if (region != null) {
                        var local = p - region.Center;
                        // Each candidate is clamped 30 units inside the region edge. For half =
                        // 208, local x and z stay within ±178.
                        local.x = Mathf.Clamp(local.x, -half + 30f, half - 30f);
                        local.z = Mathf.Clamp(local.z, -half + 30f, half - 30f);
                        p = region.Center + local;
                    }
                    if (NavMesh.SamplePosition(p, out var sample, 8f, NavMesh.AllAreas) &&
                        IsUnitSpawnClearV12(sample.position, 1.15f)) {
                        best = sample.position;
                        found = true;
                        break;
                    }
                }
            }

            // If every ring point fails, the code samples within 48 units of the original outward
            // point and accepts it with a looser clearance of 1. If that also fails, the unsnapped
            // desired point is returned.
            if (!found && NavMesh.SamplePosition(desired, out var fallback, 48f, NavMesh.AllAreas) &&
                IsUnitSpawnClearV12(fallback.position, 1f))
                best = fallback.position;

            // The log runs the clearance check again on the result, so it can report clear=False
            // when the unsnapped fallback was returned.
            Debug.Log($"[CitySpawn V12] team={team} • region={regionId} • home={(home != null ? home.name : "fallback")} • spawn={best} • clear={IsUnitSpawnClearV12(best, 1f)}");
            return best;
        }
        #endregion
    }
}
