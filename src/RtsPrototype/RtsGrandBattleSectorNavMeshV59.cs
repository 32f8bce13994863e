using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// V59 lazy NavMesh owner of the real multi-map. A battlefield is a square split into N×N
    /// sectors (CENTRAL 4×4, cities 2×2); a sector's NavMesh is built only when something needs it:
    /// the start area, a unit's corridor, a passage gate or an arrival. Configuring a battlefield
    /// builds the sectors holding its centre, its arrival point and the gates of the passages that
    /// lead into it, so an arriving army finds ground. Each sector is built like the bootstrap's
    /// runtime NavMesh: the colliders inside it plus a flat quad over the whole sector. Sectors of
    /// earlier battlefields are kept; reconfiguring a region with another square drops its sectors.
    /// </summary>
    public sealed class RtsGrandBattleSectorNavMeshV59 : MonoBehaviour
    {
        sealed class Battlefield
        {
            public string RegionId; public Vector3 Center; public float HalfX, HalfZ; public int Sectors;
            public readonly Dictionary<int, NavMeshDataInstance> Built = new Dictionary<int, NavMeshDataInstance>();
            public float SizeX => HalfX * 2f / Sectors;
            public float SizeZ => HalfZ * 2f / Sectors;
        }
        const float SectorHeight = 28f;
        const float SnapRadius = 24f;
        public static RtsGrandBattleSectorNavMeshV59 Instance { get; private set; }
        readonly Dictionary<string, Battlefield> battlefields = new Dictionary<string, Battlefield>(StringComparer.OrdinalIgnoreCase);
        Battlefield current;
        public bool Configured => current != null;
        /// <summary>Built sectors of the configured battlefield.</summary>
        public int LoadedSectorCount => current != null ? current.Built.Count : 0;

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy()
        {
            foreach (var b in battlefields.Values) foreach (var i in b.Built.Values) if (i.valid) i.Remove();
            battlefields.Clear(); current = null;
            if (Instance == this) Instance = null;
        }

        public void ConfigureForBattlefield(string regionId, Vector3 center, float halfX, float halfZ, int sectorsPerAxis)
        {
            if (string.IsNullOrEmpty(regionId)) return;
            halfX = Mathf.Max(1f, halfX); halfZ = Mathf.Max(1f, halfZ); sectorsPerAxis = Mathf.Max(1, sectorsPerAxis);
            if (battlefields.TryGetValue(regionId, out var b) &&
                ((b.Center - center).sqrMagnitude > 0.01f || !Mathf.Approximately(b.HalfX, halfX) || !Mathf.Approximately(b.HalfZ, halfZ) || b.Sectors != sectorsPerAxis))
            {
                foreach (var i in b.Built.Values) if (i.valid) i.Remove();
                battlefields.Remove(regionId); b = null;
            }
            if (b == null) { b = new Battlefield { RegionId = regionId, Center = center, HalfX = halfX, HalfZ = halfZ, Sectors = sectorsPerAxis }; battlefields[regionId] = b; }
            current = b;
            Ensure(b, center, 0);
            var graph = RtsMultiMapPassageController.Instance;
            if (graph != null)
            {
                var region = graph.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, regionId, StringComparison.OrdinalIgnoreCase));
                if (region != null && region.Arrival != Vector3.zero) Ensure(b, Presentation(regionId, region.Arrival), 0);
                foreach (var p in graph.Passages.Where(p => p != null && p.Enabled && string.Equals(p.ToRegion, regionId, StringComparison.OrdinalIgnoreCase)))
                    Ensure(b, Presentation(regionId, p.ToGate), 0);
            }
            Debug.Log($"[Nav V59] battlefield configured • region={regionId} • center={center} • half={halfX:0}x{halfZ:0} • sectors={sectorsPerAxis}x{sectorsPerAxis} • built={b.Built.Count}");
        }

        /// <summary>Builds the sector holding the point and its neighbours within ring sectors.</summary>
        public void EnsureAround(Vector3 position, int ring) { if (current != null) Ensure(current, position, Mathf.Max(0, ring)); }
        public void PrewarmInitialArea(Vector3 position) { EnsureAround(position, 1); }

        public bool IsInsideBattlefield(Vector3 position)
        {
            return current != null && Mathf.Abs(position.x - current.Center.x) <= current.HalfX && Mathf.Abs(position.z - current.Center.z) <= current.HalfZ;
        }

        /// <summary>Builds the sectors along the straight line from every active unit to the destination.</summary>
        public void PrepareCorridor(IReadOnlyList<RtsUnit> units, Vector3 destination)
        {
            if (current == null) return;
            if (units != null) foreach (var u in units) if (u != null && u.gameObject.activeInHierarchy) EnsureLine(u.transform.position, destination);
            Ensure(current, destination, 0);
        }

        /// <summary>
        /// Builds the corridor, then snaps the destination onto the NavMesh. False when no ground lies
        /// within 24 units of it; the destination is then returned unchanged.
        /// </summary>
        public bool TryPrepareCompletePathV117(Vector3 from, Vector3 to, out Vector3 safeDestination)
        {
            safeDestination = to;
            if (current == null) return false;
            EnsureLine(from, to);
            if (!NavMesh.SamplePosition(to, out NavMeshHit hit, SnapRadius, NavMesh.AllAreas)) return false;
            safeDestination = hit.position;
            return true;
        }

        /// <summary>Same as TryPrepareCompletePathV117 for a passage gate; the raw gate comes back when it cannot snap.</summary>
        public bool PreparePassageGateV145(Vector3 from, Vector3 gate, out Vector3 preparedGate) { return TryPrepareCompletePathV117(from, gate, out preparedGate); }

        void EnsureLine(Vector3 from, Vector3 to)
        {
            float step = Mathf.Max(1f, Mathf.Min(current.SizeX, current.SizeZ) * 0.5f);
            Vector3 d = new Vector3(to.x - from.x, 0f, to.z - from.z);
            int steps = Mathf.Max(1, Mathf.CeilToInt(d.magnitude / step));
            for (int i = 0; i <= steps; i++) Ensure(current, from + d * (i / (float)steps), 0);
        }

        void Ensure(Battlefield b, Vector3 position, int ring)
        {
            int cx = Mathf.FloorToInt((position.x - (b.Center.x - b.HalfX)) / b.SizeX);
            int cz = Mathf.FloorToInt((position.z - (b.Center.z - b.HalfZ)) / b.SizeZ);
            // A point on the far edge belongs to the last sector; points outside the square build nothing.
            if (cx == b.Sectors && position.x <= b.Center.x + b.HalfX) cx--;
            if (cz == b.Sectors && position.z <= b.Center.z + b.HalfZ) cz--;
            if (cx < 0 || cz < 0 || cx >= b.Sectors || cz >= b.Sectors) return;
            for (int x = Mathf.Max(0, cx - ring); x <= Mathf.Min(b.Sectors - 1, cx + ring); x++)
                for (int z = Mathf.Max(0, cz - ring); z <= Mathf.Min(b.Sectors - 1, cz + ring); z++)
                    BuildSector(b, x, z);
        }

        void BuildSector(Battlefield b, int x, int z)
        {
            int key = x * b.Sectors + z;
            if (b.Built.ContainsKey(key)) return;
            Vector3 center = new Vector3(b.Center.x - b.HalfX + (x + 0.5f) * b.SizeX, b.Center.y, b.Center.z - b.HalfZ + (z + 0.5f) * b.SizeZ);
            var bounds = new Bounds(center, new Vector3(b.SizeX, SectorHeight, b.SizeZ));
            var sources = new List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(bounds, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
            float hx = b.SizeX * 0.5f, hz = b.SizeZ * 0.5f;
            var quad = new Mesh();
            quad.vertices = new[] { new Vector3(-hx, 0f, -hz), new Vector3(-hx, 0f, hz), new Vector3(hx, 0f, hz), new Vector3(hx, 0f, -hz) };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            quad.RecalculateBounds();
            sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = quad, transform = Matrix4x4.TRS(center, Quaternion.identity, Vector3.one), area = 0 });
            NavMeshBuildSettings settings = NavMesh.GetSettingsCount() > 0 ? NavMesh.GetSettingsByIndex(0) : NavMesh.CreateSettings();
            settings.overrideVoxelSize = true; settings.voxelSize = 0.35f;
            settings.overrideTileSize = true; settings.tileSize = 128;
            settings.minRegionArea = 0f;
            NavMeshData data = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
            if (data == null) { Debug.LogError($"[Nav V59] sector build failed • region={b.RegionId} • sector={x},{z}"); return; }
            b.Built[key] = NavMesh.AddNavMeshData(data);
            Debug.Log($"[Nav V59] sector built • region={b.RegionId} • sector={x},{z} • center={center} • sources={sources.Count} • built={b.Built.Count}/{b.Sectors * b.Sectors}");
        }

        static Vector3 Presentation(string regionId, Vector3 canonical)
        {
            return RtsBattlefieldRuntimeBindingV43.Instance != null ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(regionId, canonical) : canonical;
        }
    }
}
