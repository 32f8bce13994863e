/*
 * Keeps a 112 by 112 cell fog grid for each map region, recording which cells player units and
 * buildings see now and which have ever been seen, and draws the active region's grid as a flat
 * textured quad over the battlefield. Each frame Update re-reads the active region's center and
 * size. When these change, and otherwise every 0.24 seconds of unscaled time, RefreshVision clears
 * current sight, stamps circles around living player units and buildings, then hides or shows
 * enemies, resource nodes and other world objects and rewrites the fog texture. Renderers,
 * colliders and resource render flags that the fog changes keep their original values in
 * dictionaries, so OnDestroy can put them back. The active region's explored cells can be saved as
 * a list of cell indices and restored later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Runtime CPU fog-of-war.  Exploration is stored for every map region and
    /// can be captured and restored by checkpoints.
    /// </summary>
    public sealed class FogOfWarController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently awakened controller wins; OnDestroy clears it
        /// only while it still points at this object.
        /// </summary>
        public static FogOfWarController Instance { get; private set; }

        public int GridResolution => GridSize;
        public string ActiveRegionId => activeRegion;

        /// <summary>
        /// Cells per side of every region grid and of the fog texture; a region holds 112 * 112 =
        /// 12544 cells indexed z * GridSize + x.
        /// </summary>
        private const int GridSize = 112;
        /// <summary>
        /// Seconds of unscaled time between regular vision refreshes, so the throttle keeps running
        /// while the time scale is zero.
        /// </summary>
        private const float RefreshInterval = 0.24f;
        private const float DefaultHalfSize = 80f;

        /// <summary>
        /// Per-region flags: Explored persists across refreshes and region switches, while Visible
        /// is rebuilt from scratch on each refresh.
        /// </summary>
        private sealed class RegionFogState
        {
            public readonly bool[] Explored = new bool[GridSize * GridSize];
            public readonly bool[] Visible = new bool[GridSize * GridSize];
        }

        /// <summary>
        /// Keyed case-insensitively, so region ids that differ only in letter case share one fog
        /// state; GetState creates entries lazily.
        /// </summary>
        private readonly Dictionary<string, RegionFogState> regions =
            new Dictionary<string, RegionFogState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Renderers the fog turned off, mapped to their enabled value before the first hide; an
        /// entry lasts until the renderer is shown again or the controller is destroyed.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hiddenRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// The forceRenderingOff value each resource renderer had when first touched, recorded
        /// whether it was then shown or hidden, and kept until OnDestroy restores it.
        /// </summary>
        private readonly Dictionary<Renderer, bool> resourceForceOffDefaultsV473 = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Same bookkeeping as hiddenRenderers, applied to resource-node colliders so undiscovered
        /// resources are left out of physics queries until revealed.
        /// </summary>
        private readonly Dictionary<Collider, bool> hiddenResourceColliders = new Dictionary<Collider, bool>();
        /// <summary>
        /// Renderer arrays per entity root, filled on the first visibility change; see
        /// ForgetRenderers.
        /// </summary>
        private readonly Dictionary<EntityId, Renderer[]> rendererCache = new Dictionary<EntityId, Renderer[]>();
        /// <summary>
        /// Resources already revealed once; these stay shown even after their cell drops out of
        /// sight.
        /// </summary>
        private readonly HashSet<EntityId> discoveredResourceIds = new HashSet<EntityId>();

        private Texture2D fogTexture;
        private Color32[] fogPixels;
        private Renderer fogRenderer;
        private Transform fogTransform;
        /// <summary>
        /// Unscaled time at which the next throttled refresh in Update is due.
        /// </summary>
        private float nextRefresh;
        private string activeRegion = "default";
        /// <summary>
        /// Together with activeHalfSize this defines the world square covered by the active grid,
        /// from center - halfSize to center + halfSize on X and Z.
        /// </summary>
        private Vector3 activeCenter;
        private float activeHalfSize = 80f;

        private void Awake()
        {
            Instance = this;
            // The overlay must exist before the forced bounds refresh, because that refresh
            // positions fogTransform and RefreshVision writes into fogTexture. With force set to
            // true the refresh runs even when the starting region, center and size already match
            // the defaults.
            CreateWorldFogOverlay();
            RefreshActiveRegionBounds(true);
            if (RtsMatchSetup.RevealMap)
            {
                RevealWholeActiveRegion();
            }
        }

        private void Update()
        {
            // Bounds are checked every frame; a change triggers an immediate RefreshVision inside
            // RefreshActiveRegionBounds, outside the throttle.
            RefreshActiveRegionBounds(false);
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            // The next refresh falls 0.24 s after this one, measured from the current frame's
            // time.
            nextRefresh = Time.unscaledTime + RefreshInterval;
            RefreshVision();
        }

        private RegionFogState GetState(string regionId, bool create = true)
        {
            // Null or blank ids map to "default". With create false an unknown region returns null
            // instead of being allocated, which keeps read-only queries from adding entries.
            string key = string.IsNullOrWhiteSpace(regionId) ? "default" : regionId;
            if (regions.TryGetValue(key, out RegionFogState state))
            {
                return state;
            }

            if (!create)
            {
                return null;
            }

            state = new RegionFogState();
            regions[key] = state;
            // A region first created while the map is revealed starts fully explored.
            if (RtsMatchSetup.RevealMap)
            {
                for (int i = 0; i < state.Explored.Length; i++)
                {
                    state.Explored[i] = true;
                }
            }

            return state;
        }

        private void RefreshActiveRegionBounds(bool force)
        {
            string regionId = "default";
            Vector3 center = Vector3.zero;
            // Defaults to region "default" centered on the origin, with half the world side as
            // half-size but at least 48; a world side of 160 gives half-size 80.
            float halfSize = Mathf.Max(48f, ThreeKingdomsMapController.WorldSide * 0.5f);

            if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null)
            {
                regionId = RtsMultiMapPassageController.Instance.ViewedRegionId;
            }

            if (RtsMatchSetup.IsMultiMapMode && RtsMultiMapPassageController.Instance != null)
            {
                RtsMultiMapPassageController passage = RtsMultiMapPassageController.Instance;
                string viewedRegionId = passage.ViewedRegionId;
                // A projected battlefield takes priority; the larger of its two size components
                // becomes the half-size, floored at 1.
                if (RtsBattlefieldProjectionV111.TryResolve(viewedRegionId, out Vector3 projectedCenter, out Vector2 projectedSize))
                {
                    center = projectedCenter;
                    halfSize = Mathf.Max(1f, Mathf.Max(projectedSize.x, projectedSize.y));
                }
                else
                {
                    // Without a projection, the passage controller's center is used together with
                    // the grand-battle controller's half-size, or 208 when that controller is
                    // absent, floored at 48.
                    center = passage.ActiveCenter;
                    halfSize = Mathf.Max(48f,
                        RtsGrandBattleMultiMapV58.Instance != null
                            ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(viewedRegionId)
                            : 208f);
                }
            }
            else if (RtsTrueMultiMapV28.Instance != null)
            {
                // Outside multi-map mode, a present single active-region controller supplies the
                // bounds, floored at 18, while the region id stays "default".
                center = RtsTrueMultiMapV28.Instance.ActiveCenter;
                halfSize = Mathf.Max(18f, RtsTrueMultiMapV28.Instance.HalfSize);
            }

            // The tolerances of 0.01 squared distance (0.1 units) and 0.01 of half-size ignore
            // float noise, so a steady view does not trigger a rebuild every frame.
            if (!force &&
                string.Equals(activeRegion, regionId, StringComparison.OrdinalIgnoreCase) &&
                (activeCenter - center).sqrMagnitude <= 0.01f &&
                Mathf.Abs(activeHalfSize - halfSize) <= 0.01f)
            {
                return;
            }

            activeRegion = string.IsNullOrWhiteSpace(regionId) ? "default" : regionId;
            activeCenter = center;
            activeHalfSize = halfSize;
            // Creates the region's state on its first visit, so its explored cells persist when
            // the view later returns.
            GetState(activeRegion);
            UpdateOverlayTransform();
            // Vision is recomputed at once because each cell index now maps to a different world
            // area.
            RefreshVision();
            Debug.Log($"[KhaiHoang V47.9] region={activeRegion} • center={activeCenter} • side={activeHalfSize * 2f:0.#} • persistentExploration=ON");
        }

        private void RefreshVision()
        {
            RegionFogState state = GetState(activeRegion);
            if (state == null)
            {
                return;
            }

            // Reveal mode marks every cell visible and explored and skips the unit scan, so enemy
            // renderers keep whatever state they already have.
            if (RtsMatchSetup.RevealMap)
            {
                for (int i = 0; i < state.Visible.Length; i++)
                {
                    state.Visible[i] = true;
                    state.Explored[i] = true;
                }

                UpdateWorldObjectVisibility();
                UpdateFogTexture();
                return;
            }

            // Current sight starts empty on each refresh; Explored is left alone, so here it only
            // ever grows.
            Array.Clear(state.Visible, 0, state.Visible.Length);
            // Each unit and building is found once per refresh, and the same arrays feed the enemy
            // visibility pass.
            RtsUnit[] units = UnityEngine.Object.FindObjectsByType<RtsUnit>();
            RtsBuilding[] buildings = UnityEngine.Object.FindObjectsByType<RtsBuilding>();

            foreach (RtsUnit unit in units)
            {
                // Only living player-team units inside the viewed battlefield give sight.
                if (unit == null || !unit.IsAlive || unit.Team != RtsTeam.Player)
                {
                    continue;
                }

                if (!BelongsToViewedBattlefield(unit.gameObject))
                {
                    continue;
                }

                RevealCircle(state, unit.transform.position, GetUnitSight(unit.Role));
            }

            foreach (RtsBuilding building in buildings)
            {
                if (building == null || !building.IsAlive || building.Team != RtsTeam.Player)
                {
                    continue;
                }

                if (!BelongsToViewedBattlefield(building.gameObject))
                {
                    continue;
                }

                float sight = GetBuildingSight(building.Type);
                if (building.IsUnderConstruction)
                {
                    // Buildings under construction see 60% of their normal radius; a town center's
                    // 24 becomes 14.4.
                    sight *= 0.6f;
                }

                RevealCircle(state, building.transform.position, sight);
            }

            // Enemy visibility runs after all circles are stamped because it reads the Visible
            // flags just built.
            UpdateEnemyVisibility(units, buildings);
            UpdateWorldObjectVisibility();
            UpdateFogTexture();
        }

        private bool BelongsToViewedBattlefield(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            // Outside multi-map mode every object counts as in view. Otherwise the phase-3
            // controller decides when it is present, then the single-region controller, and with
            // neither present the object counts as in view.
            if (!RtsMatchSetup.IsMultiMapMode)
            {
                return true;
            }

            if (RtsTrueMultiMapPhase3V40.Instance != null)
            {
                return RtsTrueMultiMapPhase3V40.Instance.IsObjectInLoadedBattlefield(go);
            }

            return RtsTrueMultiMapV28.Instance == null ||
                   RtsTrueMultiMapV28.Instance.IsObjectInActiveRegion(go);
        }

        public bool IsVisible(Vector3 worldPosition)
        {
            // Reads only the active region and never creates it; a position outside the active
            // square maps to -1 and reads as not visible.
            RegionFogState state = GetState(activeRegion, false);
            int index = WorldToIndex(worldPosition);
            return state != null && index >= 0 && state.Visible[index];
        }

        public bool IsExplored(Vector3 worldPosition)
        {
            RegionFogState state = GetState(activeRegion, false);
            int index = WorldToIndex(worldPosition);
            return state != null && index >= 0 && state.Explored[index];
        }

        public float ExploredPercent(string regionId = null)
        {
            // A blank id means the active region, and an unknown region returns 0 without being
            // created. For example, 3136 explored cells out of 12544 give 25.
            RegionFogState state = GetState(string.IsNullOrWhiteSpace(regionId) ? activeRegion : regionId, false);
            if (state == null)
            {
                return 0f;
            }

            int count = 0;
            for (int i = 0; i < state.Explored.Length; i++)
            {
                if (state.Explored[i])
                {
                    count++;
                }
            }

            return count * 100f / state.Explored.Length;
        }

        public List<int> CaptureExploredCells()
        {
            // Indices are z * 112 + x relative to the active region's current bounds, so a restore
            // only lines up with the same world areas while the same region and bounds are active.
            RegionFogState state = GetState(activeRegion);
            List<int> cells = new List<int>();
            for (int i = 0; i < state.Explored.Length; i++)
            {
                if (state.Explored[i])
                {
                    cells.Add(i);
                }
            }

            return cells;
        }

        public void RestoreExploredCells(List<int> cells)
        {
            RegionFogState state = GetState(activeRegion);
            // The restore replaces rather than merges: explored flags are cleared first, a null
            // list leaves the region fully unexplored, and out-of-range indices are skipped.
            Array.Clear(state.Explored, 0, state.Explored.Length);
            if (cells != null)
            {
                foreach (int cell in cells)
                {
                    if (cell >= 0 && cell < state.Explored.Length)
                    {
                        state.Explored[cell] = true;
                    }
                }
            }

            // The refresh stamps current sight on top, so cells the player sees now become
            // explored even when they are absent from the list; in reveal mode every cell is
            // explored again.
            RefreshVision();
        }

        public void RevealWholeActiveRegion()
        {
            RegionFogState state = GetState(activeRegion);
            for (int i = 0; i < state.Explored.Length; i++)
            {
                state.Explored[i] = true;
            }

            // Only the texture is redrawn; Visible flags and object visibility keep their values
            // until the next RefreshVision.
            UpdateFogTexture();
        }

        private void RevealCircle(RegionFogState state, Vector3 worldPosition, float radius)
        {
            // Cell size is the region side divided by 112; half-size 80 gives 160 / 112 ≈ 1.43
            // units. Reach adds 0.72 of a cell (≈ 1.03 units), which is slightly more than half a
            // cell's diagonal (0.707), so every cell that overlaps the sight circle has its center
            // inside reach.
            float cell = activeHalfSize * 2f / GridSize;
            float reach = radius + cell * 0.72f;
            // The reach box becomes column and row ranges clamped to the grid, so a viewer near or
            // past the edge only touches valid cells. Example: with center 0, half-size 80, x = 0
            // and a scout's reach of 28 + 1.03 ≈ 29.03, the columns run from floor(50.97 / 1.43) =
            // 35 to floor(109.03 / 1.43) = 76.
            int minX = Mathf.Clamp(Mathf.FloorToInt((worldPosition.x - reach - (activeCenter.x - activeHalfSize)) / cell), 0, GridSize - 1);
            int maxX = Mathf.Clamp(Mathf.FloorToInt((worldPosition.x + reach - (activeCenter.x - activeHalfSize)) / cell), 0, GridSize - 1);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((worldPosition.z - reach - (activeCenter.z - activeHalfSize)) / cell), 0, GridSize - 1);
            int maxZ = Mathf.Clamp(Mathf.FloorToInt((worldPosition.z + reach - (activeCenter.z - activeHalfSize)) / cell), 0, GridSize - 1);
            float squareRadius = reach * reach;

            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    Vector3 center = new Vector3(
                        activeCenter.x - activeHalfSize + (x + 0.5f) * cell,
                        worldPosition.y,
                        activeCenter.z - activeHalfSize + (z + 0.5f) * cell);
                    Vector2 horizontal = new Vector2(center.x - worldPosition.x, center.z - worldPosition.z);
                    // Distance is measured in the XZ plane only, so differences in height never
                    // limit sight.
                    if (horizontal.sqrMagnitude > squareRadius)
                    {
                        continue;
                    }

                    int index = z * GridSize + x;
                    state.Visible[index] = true;
                    state.Explored[index] = true;
                }
            }
        }

        private void UpdateEnemyVisibility(RtsUnit[] units, RtsBuilding[] buildings)
        {
            foreach (RtsUnit unit in units)
            {
                // Only enemy-team objects are toggled; objects on other non-player teams are left
                // untouched.
                if (unit == null || unit.Team != RtsTeam.Enemy)
                {
                    continue;
                }

                if (!BelongsToViewedBattlefield(unit.gameObject))
                {
                    continue;
                }

                // A dead enemy is hidden even when it stands inside sight; the sprite visual, if
                // one is attached, receives the same flag.
                bool visible = unit.IsAlive && IsVisible(unit.transform.position);
                SetObjectRenderersVisible(unit.gameObject, visible);
                UnitWorldSpriteVisual visual = unit.GetComponent<UnitWorldSpriteVisual>();
                visual?.SetFogVisibility(visible);
            }

            foreach (RtsBuilding building in buildings)
            {
                if (building == null || building.Team != RtsTeam.Enemy)
                {
                    continue;
                }

                if (!BelongsToViewedBattlefield(building.gameObject))
                {
                    continue;
                }

                SetObjectRenderersVisible(building.gameObject, building.IsAlive && IsVisible(building.transform.position));
            }
        }

        private void UpdateWorldObjectVisibility()
        {
            // The search includes inactive nodes but skips them, so only nodes active in the
            // hierarchy are processed.
            foreach (ResourceNode node in UnityEngine.Object.FindObjectsByType<ResourceNode>(FindObjectsInactive.Include))
            {
                if (node == null || !node.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (RtsMatchSetup.IsMultiMapMode && RtsTrueMultiMapPhase3V40.Instance != null)
                {
                    // Any node without a registered region, or registered to another region, is
                    // committed to the active region before its fog state is set.
                    if (!RtsTrueMultiMapPhase3V40.Instance.TryGetEntityRegion(node.gameObject, out string ownerRegion) ||
                        !string.Equals(ownerRegion, activeRegion, StringComparison.OrdinalIgnoreCase))
                    {
                        RtsTrueMultiMapPhase3V40.Instance.CommitEntityRegionV477(node.gameObject, activeRegion);
                    }
                }

                EntityId resourceId = node.gameObject.GetEntityId();
                // Resources depend on explored cells rather than current sight, so once a cell has
                // been seen its resources stay shown.
                bool discovered = RtsMatchSetup.RevealMap || IsExplored(node.transform.position);
                bool presentlyVisible = discovered || IsVisible(node.transform.position);
                if (presentlyVisible)
                {
                    SetResourceRenderersDiscoveredV473(node, true);
                    SetResourceColliderVisible(node, true);
                    discoveredResourceIds.Add(resourceId);
                }
                else if (!discoveredResourceIds.Contains(resourceId))
                {
                    // Only nodes that were never shown are hidden here; a node already in
                    // discoveredResourceIds stays revealed even if its cell later reads as
                    // unexplored, for example after a restore with fewer cells.
                    SetResourceRenderersDiscoveredV473(node, false);
                    SetResourceColliderVisible(node, false);
                }
            }

            foreach (StrategicTreasure treasure in UnityEngine.Object.FindObjectsByType<StrategicTreasure>())
            {
                if (treasure == null || !BelongsToViewedBattlefield(treasure.gameObject))
                {
                    continue;
                }

                // Treasures, discoveries and neutral camps appear as soon as their cell is
                // explored and then stay shown without current sight.
                SetObjectRenderersVisible(treasure.gameObject, IsExplored(treasure.transform.position));
            }

            foreach (StrategicDiscovery wonder in UnityEngine.Object.FindObjectsByType<StrategicDiscovery>())
            {
                if (wonder == null || !BelongsToViewedBattlefield(wonder.gameObject))
                {
                    continue;
                }

                SetObjectRenderersVisible(wonder.gameObject, IsExplored(wonder.transform.position));
            }

            foreach (NeutralCamp camp in UnityEngine.Object.FindObjectsByType<NeutralCamp>())
            {
                if (camp == null || !BelongsToViewedBattlefield(camp.gameObject))
                {
                    continue;
                }

                SetObjectRenderersVisible(camp.gameObject, IsExplored(camp.transform.position));
            }
        }

        /// <summary>
        /// Refreshes region bounds and vision immediately, without waiting for
        /// the regular fog refresh interval.
        /// </summary>
        public void RefreshResourceVisibilityNowV486()
        {
            // Passing false rebuilds the bounds only when region, center or size have moved; the
            // call after it refreshes regardless, so vision is recomputed even when nothing moved.
            RefreshActiveRegionBounds(false);
            RefreshVision();
        }

        private void SetResourceRenderersDiscoveredV473(ResourceNode node, bool discovered)
        {
            if (node == null)
            {
                return;
            }

            foreach (Renderer renderer in node.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer == fogRenderer)
                {
                    continue;
                }

                // Only the first value seen is kept, never overwritten, so OnDestroy restores the
                // flag as it was before the fog touched this renderer.
                if (!resourceForceOffDefaultsV473.ContainsKey(renderer))
                {
                    resourceForceOffDefaultsV473[renderer] = renderer.forceRenderingOff;
                }

                // Resources are toggled through forceRenderingOff, which leaves renderer.enabled
                // unchanged.
                if (discovered)
                {
                    renderer.forceRenderingOff = false;
                }
                else
                {
                    renderer.forceRenderingOff = true;
                }
            }
        }

        private void SetResourceColliderVisible(ResourceNode node, bool shouldBeVisible)
        {
            if (node == null)
            {
                return;
            }

            foreach (Collider collider in node.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null)
                {
                    continue;
                }

                // Hiding records a collider's enabled state once. Showing restores it only for
                // colliders this method hid, so colliders that other code disabled stay off.
                if (!shouldBeVisible)
                {
                    if (!hiddenResourceColliders.ContainsKey(collider))
                    {
                        hiddenResourceColliders[collider] = collider.enabled;
                    }

                    collider.enabled = false;
                }
                else if (hiddenResourceColliders.TryGetValue(collider, out bool enabled))
                {
                    collider.enabled = enabled;
                    hiddenResourceColliders.Remove(collider);
                }
            }
        }

        // Drops a root's cached renderer list, so renderers added to it later are toggled too.
        public void ForgetRenderers(GameObject root) { if (root != null) rendererCache.Remove(root.GetEntityId()); }

        private void SetObjectRenderersVisible(GameObject root, bool shouldBeVisible)
        {
            if (root == null)
            {
                return;
            }

            EntityId rootId = root.GetEntityId();
            // Renderer lists are cached per entity; renderers added to an object after its first
            // lookup are toggled only once ForgetRenderers drops the list.
            if (!rendererCache.TryGetValue(rootId, out Renderer[] renderers))
            {
                renderers = root.GetComponentsInChildren<Renderer>(true);
                rendererCache[rootId] = renderers;
            }

            foreach (Renderer renderer in renderers)
            {
                // The overlay's own renderer is skipped, so this pass never hides the fog itself.
                if (renderer == null || renderer == fogRenderer)
                {
                    continue;
                }

                // The enabled state is stored only on the first hide, so hiding twice never
                // records false as the original value. Showing restores that value and forgets the
                // entry, and renderers that were never hidden are left alone.
                if (!shouldBeVisible)
                {
                    if (!hiddenRenderers.ContainsKey(renderer))
                    {
                        hiddenRenderers[renderer] = renderer.enabled;
                    }

                    renderer.enabled = false;
                }
                else if (hiddenRenderers.TryGetValue(renderer, out bool enabled))
                {
                    renderer.enabled = enabled;
                    hiddenRenderers.Remove(renderer);
                }
            }
        }

        private void RestoreFogHiddenObjects()
        {
            foreach (KeyValuePair<Renderer, bool> pair in hiddenRenderers)
            {
                // Null checks skip renderers and colliders destroyed since they were recorded.
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }

            hiddenRenderers.Clear();
            foreach (var pair in resourceForceOffDefaultsV473)
            {
                if (pair.Key != null)
                {
                    pair.Key.forceRenderingOff = pair.Value;
                }
            }

            resourceForceOffDefaultsV473.Clear();

            foreach (var pair in hiddenResourceColliders)
            {
                if (pair.Key != null)
                {
                    pair.Key.enabled = pair.Value;
                }
            }

            hiddenResourceColliders.Clear();
        }

        private void CreateWorldFogOverlay()
        {
            GameObject overlay = GameObject.CreatePrimitive(PrimitiveType.Quad);
            overlay.name = "Fog Of War Overlay V47.2";
            // Passing false for worldPositionStays makes the quad a child of the controller's
            // transform.
            overlay.transform.SetParent(transform, false);
            fogTransform = overlay.transform;

            // The quad primitive's collider is removed so the overlay takes no part in physics
            // queries such as raycasts.
            Collider collider = overlay.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            // One texel per cell; bilinear filtering smooths fog edges between cells, and clamp
            // wrapping stops opposite edges from bleeding into each other.
            fogTexture = new Texture2D(GridSize, GridSize, TextureFormat.RGBA32, false)
            {
                name = "Runtime MultiMap Fog Of War V47.2",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            fogPixels = new Color32[GridSize * GridSize];

            // Sprites/Default is used when Unlit/Transparent is not found.
            Shader shader = Shader.Find("Unlit/Transparent");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }

            Material material = new Material(shader)
            {
                mainTexture = fogTexture,
                color = Color.white
            };

            fogRenderer = overlay.GetComponent<Renderer>();
            fogRenderer.sharedMaterial = material;
            // Places the quad and fills the texture using the initial center and half-size;
            // Awake's forced bounds refresh then moves and redraws it.
            UpdateOverlayTransform();
            UpdateFogTexture();
        }

        private void UpdateOverlayTransform()
        {
            if (fogTransform == null)
            {
                return;
            }

            fogTransform.position = new Vector3(activeCenter.x, 0.16f, activeCenter.z);
            // A Unity quad primitive is 1 unit wide and stands upright, so it is laid flat facing up
            // and scaled to halfSize*2; for halfSize 80 the quad is 160 units across.
            // The texture maps cell 0 to one edge and cell 111 to the other.
            fogTransform.rotation = Quaternion.Euler(90f, 0f, 0f);
            fogTransform.localScale = new Vector3(activeHalfSize * 2f, activeHalfSize * 2f, 1f);
        }

        private void UpdateFogTexture()
        {
            if (fogTexture == null)
            {
                return;
            }

            RegionFogState state = GetState(activeRegion);
            if (fogPixels == null || fogPixels.Length != GridSize * GridSize)
            {
                fogPixels = new Color32[GridSize * GridSize];
            }

            for (int i = 0; i < fogPixels.Length; i++)
            {
                byte alpha;
                // Visible cells are fully clear, explored cells are drawn at alpha 112 and
                // unexplored cells at alpha 232, all in the same dark color.
                if (state.Visible[i])
                {
                    alpha = 0;
                }
                else
                {
                    alpha = state.Explored[i] ? (byte)(GridSize) : (byte)232;
                }

                fogPixels[i] = new Color32(5, 9, 14, alpha);
            }

            // Pixel i is cell i, because SetPixels32 fills rows from the bottom-left, matching the
            // z * GridSize + x layout. Applying without mipmaps and keeping the texture readable
            // allows the next refresh to write into it again.
            fogTexture.SetPixels32(fogPixels);
            fogTexture.Apply(false, false);
        }

        private int WorldToIndex(Vector3 position)
        {
            float normalizedX = Mathf.InverseLerp(activeCenter.x - activeHalfSize, activeCenter.x + activeHalfSize, position.x);
            float normalizedZ = Mathf.InverseLerp(activeCenter.z - activeHalfSize, activeCenter.z + activeHalfSize, position.z);
            // Points outside the square give -1, and a point exactly on the far edge maps to
            // column 112, which is clamped to 111. Example: with center 0 and half-size 80, x = 40
            // normalizes to 0.75 and lands in column 84.
            if (position.x < activeCenter.x - activeHalfSize || position.x > activeCenter.x + activeHalfSize ||
                position.z < activeCenter.z - activeHalfSize || position.z > activeCenter.z + activeHalfSize)
            {
                return -1;
            }

            int x = Mathf.Clamp(Mathf.FloorToInt(normalizedX * GridSize), 0, GridSize - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt(normalizedZ * GridSize), 0, GridSize - 1);
            return z * GridSize + x;
        }

        private static float GetUnitSight(RtsUnitRole role)
        {
            // Sight radii are in world units; scouts see farthest at 28, and any role not listed
            // falls back to 14.
            return role switch
            {
                RtsUnitRole.Scout => 28f,
                RtsUnitRole.Cavalry => 17f,
                RtsUnitRole.FemaleArcher => 15f,
                RtsUnitRole.Archer => 15f,
                RtsUnitRole.Crossbowman => 15f,
                RtsUnitRole.Worker => 13f,
                RtsUnitRole.Healer => 13f,
                RtsUnitRole.Siege => 11f,
                RtsUnitRole.LongbowRanger => 18f,
                RtsUnitRole.SteppeLancer => 18f,
                RtsUnitRole.RoyalGuard => 15f,
                RtsUnitRole.IronJuggernaut => 12f,
                _ => 14f
            };
        }

        private static float GetBuildingSight(RtsBuildingType type)
        {
            // Watch towers see farthest at 34, and any type not listed uses 14.
            return type switch
            {
                RtsBuildingType.WatchTower => 34f,
                RtsBuildingType.TownCenter => 24f,
                RtsBuildingType.Wonder => 20f,
                RtsBuildingType.Temple => 18f,
                RtsBuildingType.Stronghold => 22f,
                _ => 14f
            };
        }

        private void OnDestroy()
        {
            // Renderers, colliders and resource flags changed by the fog are restored, so nothing
            // stays invisible after the controller is gone.
            RestoreFogHiddenObjects();
            rendererCache.Clear();
            regions.Clear();
            // Cleared only while it still refers to this object, so a newer controller's
            // registration is kept.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
