// Stand-in for the part of the Unity engine API that the game's scripts call.
// Navigation: a build from sources records the walkable area as triangles (the top faces of box sources, the
// walkable triangles of mesh sources); SamplePosition finds its nearest point; NavMeshAgent walks straight to its
// destination at its speed.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>
    /// Imitates Unity's navigation API with static state: each added NavMeshData rebuilds one
    /// world-space triangle array and a grid of 16-unit cells. Nearest-point queries search that
    /// grid, and agents snap to the nearest walkable point within reach and slide toward their
    /// destination.
    /// </summary>
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, ModifierBox = 5 }
    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }
    public enum NavMeshPathStatus { PathComplete = 0, PathInvalid = 2 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }
    public enum ObstacleAvoidanceType
    {
        HighQualityObstacleAvoidance = 4
    }

    public struct NavMeshBuildMarkup { }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float minRegionArea;
        public bool overrideVoxelSize, overrideTileSize;
        public float voxelSize;
        public int tileSize;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Matrix4x4 transform;
        public Vector3 size;
        public Object sourceObject;
        public int area;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    // Walkable triangles in the data's own frame, placed at position/rotation when added.
    public sealed class NavMeshData : Object
    {
        internal readonly List<Vector3> verts = new List<Vector3>();
        internal readonly List<int> areas = new List<int>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.HasInstance(id);
        public void Remove() => NavMesh.RemoveInstance(id);
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        const float Cell = 16f;

        struct Tri { public Vector3 a, b, c; public int area; public float x0, x1, z0, z1; }

        static readonly List<(int id, NavMeshData data)> instances = new List<(int, NavMeshData)>();
        static readonly List<NavMeshBuildSettings> settings = new List<NavMeshBuildSettings>();
        static Tri[] tris = new Tri[0];
        static int[] stamp = new int[0];
        static int stampNow;
        static readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        static int nextId = 1, nextAgentType = 1;
        internal static int version;

        static NavMesh() { ResetForHost(); }

        internal static void ResetForHost()
        {
            instances.Clear();
            settings.Clear();
            settings.Add(DefaultSettings(0));
            nextAgentType = 1;
            Rebuild();
        }

        static NavMeshBuildSettings DefaultSettings(int id)
            => new NavMeshBuildSettings { agentTypeID = id, minRegionArea = 2f, voxelSize = 1f / 6f, tileSize = 256 };

        public static int GetSettingsCount() => settings.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index)
            => index >= 0 && index < settings.Count ? settings[index] : new NavMeshBuildSettings { agentTypeID = -1 };
        public static NavMeshBuildSettings CreateSettings()
        {
            var s = DefaultSettings(nextAgentType++);
            settings.Add(s);
            return s;
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null) return default;
            int id = nextId++;
            instances.Add((id, navMeshData));
            Rebuild();
            return new NavMeshDataInstance { id = id };
        }

        internal static bool HasInstance(int id) => instances.Exists(e => e.id == id);

        internal static void RemoveInstance(int id)
        {
            if (instances.RemoveAll(e => e.id == id) > 0) Rebuild();
        }

        static void Rebuild()
        {
            version++;
            var list = new List<Tri>();
            foreach (var (_, d) in instances)
            {
                for (int i = 0; i + 2 < d.verts.Count; i += 3)
                {
                    Vector3 a = d.position + d.rotation * d.verts[i], b = d.position + d.rotation * d.verts[i + 1], c = d.position + d.rotation * d.verts[i + 2];
                    list.Add(new Tri
                    {
                        a = a, b = b, c = c, area = d.areas[i / 3],
                        x0 = Math.Min(a.x, Math.Min(b.x, c.x)), x1 = Math.Max(a.x, Math.Max(b.x, c.x)),
                        z0 = Math.Min(a.z, Math.Min(b.z, c.z)), z1 = Math.Max(a.z, Math.Max(b.z, c.z)),
                    });
                }
            }
            tris = list.ToArray();
            stamp = new int[tris.Length];
            grid.Clear();
            for (int i = 0; i < tris.Length; i++)
            {
                var t = tris[i];
                for (int cx = CellOf(t.x0); cx <= CellOf(t.x1); cx++)
                    for (int cz = CellOf(t.z0); cz <= CellOf(t.z1); cz++)
                    {
                        long k = Key(cx, cz);
                        if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                        l.Add(i);
                    }
            }
        }

        static int CellOf(float v) => (int)Math.Floor(v / Cell);
        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var v = new Vector3[tris.Length * 3];
            var idx = new int[tris.Length * 3];
            for (int i = 0; i < tris.Length; i++)
            {
                v[i * 3] = tris[i].a; v[i * 3 + 1] = tris[i].b; v[i * 3 + 2] = tris[i].c;
                idx[i * 3] = i * 3; idx[i * 3 + 1] = i * 3 + 1; idx[i * 3 + 2] = i * 3 + 2;
            }
            return new NavMeshTriangulation { vertices = v, indices = idx };
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = Nearest(sourcePosition, maxDistance, areaMask, out Vector3 p, out float d);
            var inf = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            hit = new NavMeshHit { position = found ? p : inf, distance = found ? d : float.PositiveInfinity, hit = found };
            return found;
        }

        // The nearest point of the walkable area to p, no farther than maxDistance.
        internal static bool Nearest(Vector3 p, float maxDistance, int areaMask, out Vector3 best, out float bestDist)
        {
            best = Vector3.zero;
            bestDist = float.PositiveInfinity;
            if (tris.Length == 0 || !(maxDistance >= 0f)) return false;
            float best2 = maxDistance * maxDistance;
            bool found = false;
            stampNow++;
            double span = (double)maxDistance * 2 / Cell;
            if (span < 64)
            {
                int cx0 = CellOf(p.x - maxDistance), cx1 = CellOf(p.x + maxDistance);
                int cz0 = CellOf(p.z - maxDistance), cz1 = CellOf(p.z + maxDistance);
                for (int cx = cx0; cx <= cx1; cx++)
                    for (int cz = cz0; cz <= cz1; cz++)
                        if (grid.TryGetValue(Key(cx, cz), out var l))
                            foreach (int i in l) Consider(i, p, areaMask, ref best, ref best2, ref found);
            }
            else
                for (int i = 0; i < tris.Length; i++) Consider(i, p, areaMask, ref best, ref best2, ref found);
            if (found) bestDist = (float)Math.Sqrt(best2);
            return found;
        }

        static void Consider(int i, Vector3 p, int areaMask, ref Vector3 best, ref float best2, ref bool found)
        {
            if (stamp[i] == stampNow) return;
            stamp[i] = stampNow;
            ref Tri t = ref tris[i];
            if ((areaMask & (1 << t.area)) == 0) return;
            float dx = p.x < t.x0 ? t.x0 - p.x : p.x > t.x1 ? p.x - t.x1 : 0f;
            float dz = p.z < t.z0 ? t.z0 - p.z : p.z > t.z1 ? p.z - t.z1 : 0f;
            if (dx * dx + dz * dz > best2) return;
            Vector3 q = ClosestOnTriangle(p, t.a, t.b, t.c);
            float d2 = (q - p).sqrMagnitude;
            if (d2 <= best2) { best2 = d2; best = q; found = true; }
        }

        static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public static class NavMeshBuilder
    {
        const float MaxSlopeCos = 0.7071f; // 45 degrees

        // Colliders (not triggers) of active objects whose world bounds touch the given bounds, as box sources.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            // Unlike Unity, which turns each collider by its shape (box, sphere, capsule, mesh,
            // terrain), this stub makes a box source from every collider's local bounds and
            // ignores the geometry and markups arguments.
            if (results == null) return;
            results.Clear();
            foreach (var c in Object.FindObjectsByType<Collider>())
            {
                if (c == null || !c.Live || c.isTrigger) continue;
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (!c.WorldBounds().Intersects(includedWorldBounds)) continue;
                Bounds local = c.LocalBox();
                results.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    transform = c.transform.localToWorldMatrix * Matrix4x4.TRS(local.center, Quaternion.identity, Vector3.one),
                    size = local.size,
                    sourceObject = c,
                    area = defaultArea,
                });
            }
        }

        /// <summary>
        /// buildSettings is ignored: there is no voxelization, agent-radius erosion or step height
        /// as in Unity. Box-like sources give only their flat top face, and mesh triangles are kept
        /// whole when their slope is at most 45 degrees.
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData { position = position, rotation = rotation };
            if (sources == null) return data;
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 lo = localBounds.min, hi = localBounds.max;
            var world = new List<Vector3>();
            foreach (var s in sources)
            {
                world.Clear();
                if (s.shape == NavMeshBuildSourceShape.Mesh)
                {
                    if (!(s.sourceObject is Mesh mesh) || mesh == null) continue;
                    Vector3[] v = mesh.vertices;
                    int[] t = mesh.triangles;
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        Vector3 a = s.transform.MultiplyPoint3x4(v[t[i]]), b = s.transform.MultiplyPoint3x4(v[t[i + 1]]), c = s.transform.MultiplyPoint3x4(v[t[i + 2]]);
                        Vector3 n = Vector3.Cross(b - a, c - a);
                        float m = n.magnitude;
                        if (m < 1e-8f || Math.Abs(n.y) / m < MaxSlopeCos) continue;
                        world.Add(a); world.Add(b); world.Add(c);
                    }
                }
                else if (s.shape != NavMeshBuildSourceShape.Terrain && s.shape != NavMeshBuildSourceShape.ModifierBox)
                {
                    // Box, sphere and capsule sources: the top face of their world bounds.
                    Vector3 h = s.size * 0.5f;
                    var b = new Bounds(s.transform.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                    for (int k = 0; k < 8; k++)
                        b.Encapsulate(s.transform.MultiplyPoint3x4(new Vector3((k & 1) != 0 ? h.x : -h.x, (k & 2) != 0 ? h.y : -h.y, (k & 4) != 0 ? h.z : -h.z)));
                    Vector3 mn = b.min, mx = b.max;
                    if (mx.x - mn.x < 1e-6f || mx.z - mn.z < 1e-6f) continue;
                    Vector3 p0 = new Vector3(mn.x, mx.y, mn.z), p1 = new Vector3(mn.x, mx.y, mx.z), p2 = new Vector3(mx.x, mx.y, mx.z), p3 = new Vector3(mx.x, mx.y, mn.z);
                    world.AddRange(new[] { p0, p1, p2, p0, p2, p3 });
                }
                for (int i = 0; i + 2 < world.Count; i += 3)
                {
                    var poly = new List<Vector3> { inv * (world[i] - position), inv * (world[i + 1] - position), inv * (world[i + 2] - position) };
                    if (poly.TrueForAll(q => q.y > hi.y) || poly.TrueForAll(q => q.y < lo.y)) continue;
                    poly = Clip(poly, 0, lo.x, true); poly = Clip(poly, 0, hi.x, false);
                    poly = Clip(poly, 2, lo.z, true); poly = Clip(poly, 2, hi.z, false);
                    for (int k = 1; k + 1 < poly.Count; k++)
                    {
                        data.verts.Add(poly[0]); data.verts.Add(poly[k]); data.verts.Add(poly[k + 1]);
                        data.areas.Add(s.area);
                    }
                }
            }
            return data;
        }

        // One step of Sutherland-Hodgman: keeps the part of the polygon on one side of an axis-aligned plane.
        static List<Vector3> Clip(List<Vector3> poly, int axis, float limit, bool keepAbove)
        {
            var r = new List<Vector3>();
            for (int i = 0; i < poly.Count; i++)
            {
                Vector3 a = poly[i], b = poly[(i + 1) % poly.Count];
                bool ina = keepAbove ? a[axis] >= limit : a[axis] <= limit, inb = keepAbove ? b[axis] >= limit : b[axis] <= limit;
                if (ina) r.Add(a);
                if (ina != inb) r.Add(Vector3.LerpUnclamped(a, b, (limit - a[axis]) / (b[axis] - a[axis])));
            }
            return r;
        }
    }

    /// <summary>
    /// Only stores its settings. Unlike in Unity, an obstacle here neither carves the walkable area
    /// nor is avoided by agents.
    /// </summary>
    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        /// <summary>
        /// Fixed at false. Unity computes paths asynchronously, so there it can be true for a while
        /// after SetDestination.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; private set; }

        // The agent's own point on the walkable area; the transform sits baseOffset above it.
        Vector3 navPos, dest, syncedAt;
        bool bound, stopped;
        int boundVersion = -1;
        float lastRemaining;

        float Reach => Mathf.Max(2f, height + Mathf.Abs(baseOffset));

        // On the walkable area: enabled, active, and near enough to it (re-checked when the transform moves or the navmesh changes).
        bool Bind()
        {
            if (!isActiveAndEnabled) { if (bound) Unbind(); return false; }
            Vector3 tp = transform.position;
            if (boundVersion == NavMesh.version && tp == syncedAt) return bound;
            bound = NavMesh.Nearest(tp - Vector3.up * baseOffset, Reach, areaMask, out navPos, out _);
            boundVersion = NavMesh.version;
            syncedAt = tp;
            if (!bound) { hasPath = false; velocity = Vector3.zero; }
            return bound;
        }

        void Unbind()
        {
            bound = false; hasPath = false; velocity = Vector3.zero; boundVersion = -1; lastRemaining = 0f;
        }

        void Place(Vector3 p)
        {
            navPos = p;
            if (updatePosition) transform.position = p + Vector3.up * baseOffset;
            syncedAt = transform.position;
            boundVersion = NavMesh.version;
            bound = true;
        }

        bool Require(string what)
        {
            if (Bind()) return true;
            Debug.LogError("\"" + what + "\" can only be called on an active agent that has been placed on a NavMesh.");
            return false;
        }

        public bool isOnNavMesh => Bind();

        public bool isStopped
        {
            get => stopped;
            set { stopped = value; if (value) velocity = Vector3.zero; }
        }

        public float remainingDistance
        {
            get
            {
                if (!Require("GetRemainingDistance")) return float.PositiveInfinity;
                return hasPath ? Vector3.Distance(navPos, dest) : lastRemaining;
            }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!Require("SetDestination")) return false;
            if (!NavMesh.Nearest(target, Reach, areaMask, out Vector3 p, out _) &&
                !NavMesh.Nearest(target, float.PositiveInfinity, areaMask, out p, out _)) return false;
            // The agent then walks a straight line to this point instead of following a path over
            // the walkable area as in Unity.
            dest = p;
            hasPath = true;
            lastRemaining = Vector3.Distance(navPos, dest);
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (path != null) { path.corners = new Vector3[0]; path.status = NavMeshPathStatus.PathInvalid; }
            if (!Require("CalculatePath")) return false;
            if (!NavMesh.Nearest(targetPosition, Reach, areaMask, out Vector3 p, out _)) return false;
            // Unity returns the corners of a path over the walkable area and PathPartial when the
            // target can't be reached. This stub gives a two-corner straight segment marked
            // complete whenever the target has a walkable point within reach.
            if (path != null) { path.corners = new[] { navPos, p }; path.status = NavMeshPathStatus.PathComplete; }
            return true;
        }

        public void ResetPath()
        {
            if (!Require("ResetPath")) return;
            hasPath = false; velocity = Vector3.zero; lastRemaining = 0f;
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled || !NavMesh.Nearest(newPosition, Reach, areaMask, out Vector3 p, out _)) return false;
            Place(p);
            hasPath = false; velocity = Vector3.zero; lastRemaining = 0f;
            return true;
        }

        void OnEnable()
        {
            boundVersion = -1;
            if (Bind()) Place(navPos);
        }

        void OnDisable() => Unbind();

        void Update()
        {
            if (!Bind() || !hasPath) { velocity = Vector3.zero; return; }
            float dt = Time.deltaTime;
            if (stopped || dt <= 0f) { velocity = Vector3.zero; return; }
            Vector3 to = dest - navPos;
            float dist = to.magnitude;
            // Full speed applies at once. Acceleration, autoBraking, radius and obstacle
            // avoidance, which shape an agent's motion in Unity, are not used here.
            float move = Math.Min(speed * dt, Math.Max(0f, dist - stoppingDistance));
            Vector3 dir = dist > 1e-6f ? to / dist : Vector3.zero;
            if (move > 0f)
            {
                Place(navPos + dir * move);
                velocity = dir * (move / dt);
                Vector3 flat = new Vector3(dir.x, 0f, dir.z);
                if (updateRotation && flat.sqrMagnitude > 1e-8f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
            float rest = dist - move;
            if (rest <= stoppingDistance + 1e-4f)
            {
                hasPath = false;
                velocity = Vector3.zero;
                lastRemaining = rest;
            }
        }
    }
}
