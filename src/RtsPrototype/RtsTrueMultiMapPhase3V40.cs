/*
 * Keeps only the objects that belong to the viewed region of a multi-map battlefield active and
 * visible. On Start, and whenever the passage controller's viewed region changes, HardLoad does
 * the work. It stamps units with the outgoing region, then scans gameplay objects and scenery
 * renderers into two dictionaries with a region each. It then enables own-region objects, moves
 * active units of other regions into offscreen simulation, and hides the rest. Without a physical
 * scene it restores the recorded states and clears both dictionaries instead. Update rescans every
 * 1.25 unscaled seconds and, every frame, ticks persistent orders of units outside the loaded
 * region.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype {
/// Object-safe visual/logic isolation for the existing authored three-map battlefield.
public sealed class RtsTrueMultiMapPhase3V40 : MonoBehaviour {
    private RtsMultiMapPassageController graph;
    private RtsCameraController cam;
    /// <summary>
    /// Keyed by the hash of each GameObject's entity id; every entry keeps its region and the
    /// activeSelf seen at first registration, which Restore puts back.
    /// </summary>
    private readonly Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
    /// <summary>
    /// Keyed by the Renderer's hash code; entries keep the renderer and collider enabled flags
    /// captured the first time the renderer was seen.
    /// </summary>
    private readonly Dictionary<int, StaticVisual> statics = new Dictionary<int, StaticVisual>();
    /// <summary>
    /// Id of the loaded region; it stays empty until the first successful HardLoad, so that first
    /// load never shows the transition overlay.
    /// </summary>
    private string active = "";
    private float nextScan;
    /// <summary>
    /// Together with transitionUntil and transitionLabel, drives the full-screen overlay drawn in
    /// OnGUI.
    /// </summary>
    private bool transitioning;
    private float transitionUntil;
    private string transitionLabel = "";
    private bool enemyCapitalPresentationAlignedV480;
    public static RtsTrueMultiMapPhase3V40 Instance { get; private set; }
    public string LoadedBattlefieldId => active;
    public bool IsTransitioning => transitioning;

    private void Awake() {
        // Only the first instance registers; any later copy destroys just this component, not its
        // GameObject.
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
    }
    private void Start() {
        graph = RtsMultiMapPassageController.Instance;
        cam = FindAnyObjectByType<RtsCameraController>();
        // A disabled component receives no Update or OnGUI calls, so single-map matches skip all
        // isolation work.
        if (!RtsMatchSetup.IsMultiMapMode || graph == null) { enabled = false; return; }
        HardLoad(graph.ViewedRegionId, true);
    }
    /// <summary>
    /// Hands every object back its recorded state before the singleton is cleared.
    /// </summary>
    private void OnDestroy() { if (Instance == this) { Restore(); Instance = null; } }

    private void Update() {
        if (!enabled) return;
        if (graph == null) graph = RtsMultiMapPassageController.Instance;
        if (graph == null) return;
        // Polls the viewed region instead of subscribing, so a change is picked up on the next
        // frame.
        if (active != graph.ViewedRegionId) HardLoad(graph.ViewedRegionId, true);
        // Unscaled time keeps rescans going while the game is paused. Rescans only add objects and
        // refresh scenery regions; isolation is not reapplied until the next HardLoad.
        if (Time.unscaledTime >= nextScan) {
            nextScan = Time.unscaledTime + 1.25f;
            if (HasPhysicalBattlefieldScene(active)) { ScanEntities(); ScanStaticWorld(); }
        }
        TickPersistentOrdersV29();
        if (transitioning && Time.unscaledTime >= transitionUntil) transitioning = false;
    }

    private bool HasPhysicalBattlefieldScene(string regionId) {
        var loader = RtsAdditiveBattlefieldLoaderV41.Instance;
        // The runtime-ready flag counts for every region, not just the requested one.
        return loader != null && (loader.HasAuthoredScene(regionId) || loader.RuntimePhysicalReadyV61);
    }

    /// <summary>
    /// Fallback centres for the compatibility view: the two capital ids, compared
    /// case-insensitively, map to their capital centres, and every other id maps to the world
    /// centre.
    /// </summary>
    private static Vector3 CompatibilityCenter(string regionId) {
        if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase)) return ThreeKingdomsMapController.PlayerCapitalCenter;
        if (string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase)) return ThreeKingdomsMapController.EnemyCapitalCenter;
        return ThreeKingdomsMapController.WorldCenter;
    }
    private static Vector3 CompatibilityFocus(string regionId) {
        if (string.Equals(regionId, "capital_player", StringComparison.OrdinalIgnoreCase)) return ThreeKingdomsMapController.PlayerCapitalCenter;
        if (string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase)) return ThreeKingdomsMapController.EnemyCapitalCenter;
        return ThreeKingdomsMapController.WorldCenter;
    }

    /// <summary>
    /// An unknown id, matched with exact equality, or a missing passage controller leaves all state
    /// unchanged.
    /// </summary>
    public void HardLoad(string regionId, bool focus) {
        if (graph == null) graph = RtsMultiMapPassageController.Instance;
        var region = graph != null ? graph.Regions.FirstOrDefault(r => r.Id == regionId) : null;
        if (region == null) return;
        var outgoingRegion = active;
        // Runs before active changes, so units without a region are stamped with the region being
        // left.
        PreserveOutgoingUnitIdentityV29(outgoingRegion);
        active = region.Id;
        // For example, "" to "capital_player" shows no overlay, while "capital_player" to
        // "capital_enemy" shows it for 0.55 seconds.
        transitioning = !string.IsNullOrEmpty(outgoingRegion) && outgoingRegion != active;
        transitionUntil = Time.unscaledTime + 0.55f;
        transitionLabel = region.DisplayName;
        bool hasPhysicalScene = HasPhysicalBattlefieldScene(region.Id);
        if (hasPhysicalScene) {
            ScanEntities();
            ScanStaticWorld();
            // Both scans run first so objects found during this load are included in the isolation
            // pass.
            ApplyHardIsolation();
        } else {
            // V39 compatibility islands are deliberately non-authoritative. An
            // object-safe restore is the safest way to clear stale District-era
            // visibility suppression while the imported GFX scene is unavailable.
            Restore();
            entities.Clear();
            statics.Clear();
            Debug.Log("[TrueMultiMap V40 ObjectSafe] COMPAT view=" + region.Id + " • authored scene preserved • isolation=OFF");
        }
        FogOfWarController.Instance?.RefreshResourceVisibilityNowV486();
        if (cam == null) cam = FindAnyObjectByType<RtsCameraController>();
        if (cam != null) {
            // Half-extent defaults to 18 when the V28 controller is absent.
            float half = RtsTrueMultiMapV28.Instance != null ? RtsTrueMultiMapV28.Instance.HalfSize : 18f;
            Vector3 bc;
            Vector3 focusPoint;
            if (hasPhysicalScene) {
                bool authored = RtsAdditiveBattlefieldLoaderV41.Instance != null && RtsAdditiveBattlefieldLoaderV41.Instance.HasAuthoredScene(region.Id);
                // Authored scenes use the passage controller's active centre; runtime-only scenes
                // use the region's own centre.
                bc = authored && graph != null ? graph.ActiveCenter : region.Center;
                // A zero Arrival is treated as unset and falls back to the region centre.
                focusPoint = region.Arrival != Vector3.zero ? region.Arrival : region.Center;
                if (authored && RtsBattlefieldRuntimeBindingV43.Instance != null) {
                    focusPoint = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(region.Id, focusPoint);
                }
                if (!authored) {
                    half = RtsGrandBattleMultiMapV58.Instance != null
                        ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(region.Id)
                        : half;
                }
            } else {
                bc = CompatibilityCenter(region.Id);
                focusPoint = CompatibilityFocus(region.Id);
                // Keeps the half-extent no smaller than the capital map's camera limit.
                half = Mathf.Max(half, ThreeKingdomsMapController.CameraHalfLimit);
            }
            // The same half-extent is passed for both axes.
            cam.SetMapBounds(bc, new Vector2(half, half), focus);
            if (focus) cam.FocusWorldPoint(focusPoint);
        }
        // Keeps the V28 controller on the same region, passing false for its second argument.
        if (RtsTrueMultiMapV28.Instance != null && RtsTrueMultiMapV28.Instance.ActiveRegionId != region.Id) RtsTrueMultiMapV28.Instance.Activate(region.Id, false);
    }

    /// <summary>
    /// Inactive objects are included so hidden objects from earlier loads are still found. Units
    /// are scanned first, and because existing ids are skipped, the first scan that reaches a
    /// GameObject decides its region.
    /// </summary>
    private void ScanEntities() {
        RegisterAll(FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<ResourceNode>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<StrategicTreasure>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<StrategicCaptureSite>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<StrategicDiscovery>(FindObjectsInactive.Include).Select(x => x.gameObject));
        RegisterAll(FindObjectsByType<NeutralCamp>(FindObjectsInactive.Include).Select(x => x.gameObject));
    }
    private void RegisterAll(IEnumerable<GameObject> list) {
        foreach (var go in list) {
            if (go == null || go == gameObject) continue;
            // An object counts as live only if it is active in the hierarchy and carries a unit,
            // resource node or building.
            int id = go.GetEntityId().GetHashCode(); var unit = go.GetComponent<RtsUnit>(); var node = go.GetComponent<ResourceNode>(); var building = go.GetComponent<RtsBuilding>();
            bool live = go.activeInHierarchy && (unit != null || node != null || building != null);
            string region;
            // Region precedence: a resource-region component in a parent, then capital buildings,
            // then fortress-named resource nodes, then the nearest region centre when runtime
            // scenes are ready. Otherwise live objects take the loaded region and others the
            // nearest centre.
            var resourceRegion = go.GetComponentInParent<RtsBattlefieldResourceRegionV113>();
            if (resourceRegion != null && !string.IsNullOrWhiteSpace(resourceRegion.RegionId)) region = resourceRegion.RegionId;
            else if (building != null && IsEnemyCapitalStructureV480(go, building)) region = "capital_enemy";
            else if (building != null && IsPlayerCapitalStructureV480(go, building)) region = "capital_player";
            else if (node != null && go.name.StartsWith("Enemy Fortress", StringComparison.OrdinalIgnoreCase)) region = "capital_enemy";
            else if (node != null && go.name.StartsWith("Player Fortress", StringComparison.OrdinalIgnoreCase)) region = "capital_player";
            else if (RtsAdditiveBattlefieldLoaderV41.Instance != null && RtsAdditiveBattlefieldLoaderV41.Instance.RuntimePhysicalReadyV61) region = RegionFor(go.transform.position);
            else region = live ? active : RegionFor(go.transform.position);
            // Existing entries are never overwritten here; only CommitEntityRegionV477 and
            // PreserveOutgoingUnitIdentityV29 change a recorded region.
            if (!entities.TryGetValue(id, out _)) entities[id] = new Entity { Go = go, Region = region, WasActive = go.activeSelf };
        }
    }
    /// <summary>
    /// Enemy-team buildings count by name token or by lying within 46 units of the enemy capital
    /// centre on the XZ plane. For example, an offset of (30, 10, 34) gives 900 + 1156 = 2056 ≤
    /// 2116, so it counts, and y is ignored.
    /// </summary>
    private static bool IsEnemyCapitalStructureV480(GameObject go, RtsBuilding building) {
        if (go == null || building == null || building.Team != RtsTeam.Enemy) return false;
        string nm = go.name ?? string.Empty;
        if (nm.IndexOf("Enemy Capital", StringComparison.OrdinalIgnoreCase) >= 0 ||
            nm.IndexOf("Enemy Stronghold", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        Vector3 delta = go.transform.position - ThreeKingdomsMapController.EnemyCapitalCenter;
        return delta.x * delta.x + delta.z * delta.z <= 46.0f * 46.0f;
    }
    /// <summary>
    /// Mirrors the enemy test for player-team buildings, using player name tokens and the player
    /// capital centre.
    /// </summary>
    private static bool IsPlayerCapitalStructureV480(GameObject go, RtsBuilding building) {
        if (go == null || building == null || building.Team != RtsTeam.Player) return false;
        string nm = go.name ?? string.Empty;
        if (nm.IndexOf("Player Capital", StringComparison.OrdinalIgnoreCase) >= 0 ||
            nm.IndexOf("Player Town Center", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        Vector3 delta = go.transform.position - ThreeKingdomsMapController.PlayerCapitalCenter;
        return delta.x * delta.x + delta.z * delta.z <= 46.0f * 46.0f;
    }
    private static void EnsureEnemyCapitalLabelV480(Transform parent) {
        if (parent == null || parent.Find("Enemy Capital Label V48.0") != null) return;
        var go = new GameObject("Enemy Capital Label V48.0");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 1.35f, 0f);
        var tm = go.AddComponent<TextMesh>();
        tm.text = "THÀNH CHÍNH PHE ĐỊCH";
        tm.anchor = TextAnchor.LowerCenter;
        tm.alignment = TextAlignment.Center;
        tm.characterSize = 0.12f;
        tm.fontSize = 48;
        tm.color = new Color(1.0f, 0.22f, 0.16f, 1.0f);
        var mr = go.GetComponent<MeshRenderer>();
        if (mr != null) mr.sortingOrder = 30000;
    }
    private void AlignEnemyCapitalPresentationV480(string regionId) {
        if (enemyCapitalPresentationAlignedV480 || !string.Equals(regionId, "capital_enemy", StringComparison.OrdinalIgnoreCase)) return;
        if (graph == null) return;
        Vector3 authored = ThreeKingdomsMapController.EnemyCapitalCenter;
        Vector3 target = graph.ActiveCenter;
        Vector3 delta = target - authored;
        int moved = 0;
        foreach (var b in FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include)) {
            if (b == null || !IsEnemyCapitalStructureV480(b.gameObject, b)) continue;
            b.transform.position += delta; moved++;
            string nm = b.gameObject.name ?? string.Empty;
            if (nm.IndexOf("Enemy Stronghold", StringComparison.OrdinalIgnoreCase) >= 0) EnsureEnemyCapitalLabelV480(b.transform);
        }
        foreach (var node in FindObjectsByType<ResourceNode>(FindObjectsInactive.Include)) {
            if (node == null) continue;
            if (node.gameObject.name.StartsWith("Enemy Fortress", StringComparison.OrdinalIgnoreCase)) node.transform.position += delta;
        }
        enemyCapitalPresentationAlignedV480 = true;
        Debug.Log($"[Enemy Capital V48.0] presentation aligned • target={target} • buildings={moved}");
    }
    /// <summary>
    /// Sets WasActive to true, so a later Restore or isolation pass reactivates the object; an
    /// unknown object gets a new entry.
    /// </summary>
    public void CommitEntityRegionV477(GameObject go, string regionId) {
        if (go == null || string.IsNullOrWhiteSpace(regionId)) return;
        int id = go.GetEntityId().GetHashCode();
        if (entities.TryGetValue(id, out var entity) && entity != null) { entity.Region = regionId; entity.WasActive = true; }
        else entities[id] = new Entity { Go = go, Region = regionId, WasActive = true };
    }
    /// <summary>
    /// Returns false with an empty regionId for null or unregistered objects, and for entries whose
    /// region is null or empty.
    /// </summary>
    public bool TryGetEntityRegion(GameObject go, out string regionId) {
        regionId = string.Empty;
        if (go == null) return false;
        int id = go.GetEntityId().GetHashCode();
        if (!entities.TryGetValue(id, out var entity) || entity == null) return false;
        regionId = entity.Region ?? string.Empty;
        return !string.IsNullOrEmpty(regionId);
    }
    public bool IsObjectInLoadedBattlefield(GameObject go) {
        // Compares case-insensitively, unlike the exact comparison used in ApplyHardIsolation.
        return TryGetEntityRegion(go, out string regionId) &&
               string.Equals(regionId, active, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only fills blank regions or registers units not seen before; units that already have a
    /// region keep it.
    /// </summary>
    private void PreserveOutgoingUnitIdentityV29(string previousRegion) {
        if (string.IsNullOrWhiteSpace(previousRegion)) return;
        int preserved = 0;
        foreach (RtsUnit unit in FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)) {
            if (unit == null) continue;
            int id = unit.gameObject.GetEntityId().GetHashCode();
            if (entities.TryGetValue(id, out var entity) && entity != null) {
                if (string.IsNullOrWhiteSpace(entity.Region)) { entity.Region = previousRegion; preserved++; }
            } else { entities[id] = new Entity { Go = unit.gameObject, Region = previousRegion, WasActive = unit.gameObject.activeSelf }; preserved++; }
        }
        if (preserved > 0) Debug.Log($"[MultiMap Command V29] OUTGOING IDENTITY PRESERVED • region={previousRegion} • units={preserved}");
    }
    /// <summary>
    /// Runs every frame for units whose recorded region differs from the loaded one and that carry
    /// a persistent order. Each such unit has its command captured, offscreen mode ensured and its
    /// order advanced.
    /// </summary>
    private void TickPersistentOrdersV29() {
        if (string.IsNullOrWhiteSpace(active) || entities.Count == 0) return;
        foreach (Entity entity in entities.Values) {
            if (entity == null || entity.Go == null || string.Equals(entity.Region, active, StringComparison.OrdinalIgnoreCase)) continue;
            RtsUnit unit = entity.Go.GetComponent<RtsUnit>() ?? entity.Go.GetComponentInChildren<RtsUnit>(true);
            if (unit == null || !unit.HasPersistentIssuedOrderV29) continue;
            unit.CapturePersistentCommandV30(entity.Region);
            unit.EnsureExternalOffscreenModeV29(entity.Region);
            unit.TickPersistentIssuedOrderExternalV29();
        }
    }
    /// <summary>
    /// Skips renderers under units, buildings or resource nodes, since entities handle those. The
    /// region is recomputed from the bounds centre on every scan, while enabled defaults are
    /// captured only once.
    /// </summary>
    private void ScanStaticWorld() {
        foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include)) {
            if (renderer == null || renderer.GetComponentInParent<RtsUnit>() != null || renderer.GetComponentInParent<RtsBuilding>() != null || renderer.GetComponentInParent<ResourceNode>() != null) continue;
            int id = renderer.GetHashCode(); string region = RegionFor(renderer.bounds.center);
            if (statics.TryGetValue(id, out var data)) data.Region = region;
            else {
                var col = renderer.GetComponent<Collider>(); var s=renderer.bounds.size;
                // Shared walkable surfaces stay visible in every region: anything named Grassland,
                // or a collider-backed renderer at least 60 by 60 wide and no more than 3 high,
                // such as an 80 × 2 × 80 ground slab.
                bool shared = string.Equals(renderer.gameObject.name,"Grassland",StringComparison.OrdinalIgnoreCase) || (col!=null && s.x>=60f && s.z>=60f && s.y<=3f);
                statics[id] = new StaticVisual{ Renderer=renderer, Collider=col, Region=region, RendererDefault=renderer.enabled, ColliderDefault=col!=null&&col.enabled, SharedWalkable=shared };
            }
        }
    }
    /// <summary>
    /// Chooses the region whose centre is nearest on the XZ plane; ties go to the earliest region
    /// in list order because OrderBy is stable. Returns an empty string when there are no regions.
    /// </summary>
    private string RegionFor(Vector3 p) {
        if (graph == null || graph.Regions.Count == 0) return "";
        return graph.Regions.OrderBy(r=>new Vector2(p.x-r.Center.x,p.z-r.Center.z).sqrMagnitude).First().Id;
    }
    /// <summary>
    /// Own-region entities are reactivated only if they were active when recorded. An inactive unit
    /// is left hidden while any player transfer with a passage id is pending, so units in transit
    /// do not reappear early.
    /// </summary>
    private void ApplyHardIsolation() {
        foreach (var e in entities.Values) {
            if (e.Go == null) continue;
            bool own = e.Region == active;
            var unit = e.Go.GetComponent<RtsUnit>() ?? e.Go.GetComponentInChildren<RtsUnit>(true);
            if (own) {
                if (!(unit != null && !unit.gameObject.activeSelf && RtsMultiMapPassageController.Instance != null && RtsMultiMapPassageController.Instance.GetPlayerTransfers().Any(t => t.PassageId != null)) && e.WasActive) {
                    e.Go.SetActive(true); if (unit != null) StartCoroutine(ResumeUnitCommandAfterMaterializeV27(unit));
                }
            } else if (unit != null && e.WasActive && e.Go.activeSelf) {
                unit.CapturePersistentCommandV30(e.Region); unit.SetOffscreenSimulationV28(true, e.Region);
            } else e.Go.SetActive(false);
        }
        foreach (var s in statics.Values) {
            bool own = s.Region == active;
            // A renderer or collider originally disabled stays disabled even in its own region.
            if (s.Renderer != null) s.Renderer.enabled = (own || s.SharedWalkable) && s.RendererDefault;
            if (s.Collider != null) s.Collider.enabled = (own || s.SharedWalkable) && s.ColliderDefault;
        }
    }
    private IEnumerator ResumeUnitCommandAfterMaterializeV27(RtsUnit unit) {
        // Waits two frames after activation before resuming the command.
        if (unit == null) yield break; yield return null; yield return null;
        if (unit == null || !unit.gameObject.activeInHierarchy) yield break;
        // A V30 order snapshot takes precedence over the V27 resume path.
        bool resumed = unit.HasPersistentOrderSnapshotV30 ? unit.ResumePersistentCommandSnapshotV30(active) : unit.ResumePersistentCommandAfterRegionMaterializedV27();
        Debug.Log($"[MultiMap Command V28] MATERIALIZE RESUME • unit={unit.UnitId} • command={unit.CurrentCommandName} • resumed={resumed} • region={active}");
    }
    private void Restore() {
        // Offscreen simulation is switched off before each object's recorded activeSelf is
        // restored.
        foreach (var e in entities.Values) { if (e.Go != null) { var u=e.Go.GetComponent<RtsUnit>() ?? e.Go.GetComponentInChildren<RtsUnit>(true); if (u != null && u.IsOffscreenSimulationV28) u.SetOffscreenSimulationV28(false,e.Region); e.Go.SetActive(e.WasActive); } }
        foreach (var s in statics.Values) { if (s.Renderer!=null) s.Renderer.enabled=s.RendererDefault; if (s.Collider!=null) s.Collider.enabled=s.ColliderDefault; }
    }
    private void OnGUI() {
        if (!transitioning || !RtsGameplayUiGate.Visible) return;
        // A lower GUI depth draws above OnGUI content with higher depth values.
        GUI.depth = -30000;
        GUI.Box(new Rect(0,0,Screen.width,Screen.height),"");
        GUI.Label(new Rect(Screen.width*.5f-190,Screen.height*.5f-35,380,70),"ĐANG CHUYỂN BATTLEFIELD\n"+transitionLabel);
    }
    /// <summary>
    /// Region holds the owning region id; WasActive holds the activity to restore or reapply.
    /// </summary>
    private sealed class Entity { public GameObject Go; public string Region; public bool WasActive; }
    private sealed class StaticVisual { public Renderer Renderer; public Collider Collider; public string Region; public bool RendererDefault, ColliderDefault, SharedWalkable; }
}
}
