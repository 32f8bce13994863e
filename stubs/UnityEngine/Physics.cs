// Stand-in for the part of the Unity engine API that the game's scripts call.
// Physics: colliders (world bounds from the transform and the shape), Rigidbody, and ray/overlap queries
// answered against the colliders' world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// Rigidbody is empty here, unlike Unity's, which has mass, velocity, forces and the body's
    /// motion.
    /// </summary>
    public class Rigidbody : Component { }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal bool Live => enabled && gameObject != null && gameObject.activeInHierarchy;

        // Unity's physics scene takes a new collider in where it is made and follows its transform only at the next
        // sync (the next physics step), so a collider made and then moved within a frame is not seen where it was
        // moved to until the next frame: queries leave it out.
        readonly int madeInFrame = Time.frameCount;
        internal bool Queryable => Live && madeInFrame != Time.frameCount;

        public Bounds bounds => Live ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero);

        // Shape in collider space (center, size) before the transform; overridden per shape.
        internal abstract Bounds LocalBox();

        internal virtual Bounds WorldBounds()
        {
            Bounds b = LocalBox();
            return Geometry.TransformBox(transform, b.center, b.size);
        }

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        // Nearest point of the shape (the position itself when inside); boxes are oriented.
        internal virtual Vector3 Closest(Vector3 position)
        {
            Bounds b = LocalBox();
            Transform t = transform;
            Vector3 c = t.TransformPoint(b.center);
            Quaternion r = t.rotation;
            Vector3 local = Quaternion.Inverse(r) * (position - c);
            Vector3 h = Vector3.Scale(b.extents, Geometry.Abs(t.lossyScale));
            Vector3 clamped = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return c + r * clamped;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (radius * 2f));
        float WorldRadius => radius * Geometry.MaxAbs(transform.lossyScale);
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (WorldRadius * 2f));
        internal override Vector3 Closest(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center), d = position - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBox()
        {
            float d = radius * 2f;
            Vector3 s = new Vector3(d, d, d);
            s[direction] = Mathf.Max(height, d);
            return new Bounds(center, s);
        }

        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 ls = Geometry.Abs(transform.lossyScale);
            float axisScale = ls[direction];
            r = radius * Mathf.Max(ls[(direction + 1) % 3], ls[(direction + 2) % 3]);
            float half = Mathf.Max(height * 0.5f * axisScale - r, 0f);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis * half;
            a = c - w; b = c + w;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            var bb = new Bounds((a + b) * 0.5f, Geometry.Abs(b - a));
            bb.extents += Vector3.one * r;
            return bb;
        }

        internal override Vector3 Closest(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / len2) : 0f;
            Vector3 c = a + ab * t, d = position - c;
            return d.sqrMagnitude <= r * r ? position : c + d.normalized * r;
        }
    }

    /// <summary>
    /// Only collider, point and distance are public here. Unity's RaycastHit also exposes normal,
    /// transform, rigidbody and more.
    /// </summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        const int AllLayers = ~0;
        /// <summary>
        /// This is a fixed constant here, while Unity's Physics.queriesHitTriggers is a settable
        /// property. As a result, UseGlobal queries always include triggers in this stub.
        /// </summary>
        const bool queriesHitTriggers = true;

        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool hitTriggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (var c in Object.FindObjectsByType<Collider>())
            {
                if (c == null || !c.Queryable) continue;
                if (c.isTrigger && !hitTriggers) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // Hits come back nearest first; a collider whose bounds hold the ray's origin is not hit, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return result.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                // Rays are tested against the collider's world axis-aligned bounds rather than its
                // shape, unlike Unity. A sphere, a capsule or a rotated box can therefore be hit
                // at a corner of its bounding box where Unity would miss it.
                Bounds b = c.WorldBounds();
                if (Geometry.RayBox(origin, dir, b.min, b.max, out float t, out Vector3 n) && t <= maxDistance)
                    result.Add(new RaycastHit { m_Collider = c, m_Point = origin + dir * t, m_Normal = n, m_Distance = t });
            }
            // Hits are sorted nearest first here, whereas Unity's RaycastAll returns them in no
            // guaranteed order.
            result.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return result.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.WorldBounds().SqrDistance(position) <= radius * radius) result.Add(c);
            return result.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.WorldBounds().SqrDistance(position) <= radius * radius) return true;
            return false;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (Geometry.BoxOverlapsAabb(center, halfExtents, orientation, c.WorldBounds())) result.Add(c);
            return result.ToArray();
        }
    }

    internal static class Geometry
    {
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));

        // World AABB of a box given in the transform's local space.
        internal static Bounds TransformBox(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 c = t.TransformPoint(localCenter);
            Vector3 h = Vector3.Scale(localSize * 0.5f, Abs(t.lossyScale));
            Quaternion r = t.rotation;
            Vector3 ext = Abs(r * new Vector3(h.x, 0f, 0f)) + Abs(r * new Vector3(0f, h.y, 0f)) + Abs(r * new Vector3(0f, 0f, h.z));
            return new Bounds(c, ext * 2f);
        }

        // Slab test. False when the ray starts inside the box or misses it.
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float tEnter, out Vector3 normal)
        {
            tEnter = 0f; normal = Vector3.zero;
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                double t1 = (lo[i] - o[i]) / (double)d[i], t2 = (hi[i] - o[i]) / (double)d[i];
                float s = -1f;
                if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0.0) return false;
            tEnter = (float)tMin;
            normal[axis] = sign;
            return true;
        }

        // Separating-axis test between an oriented box and an axis-aligned box.
        internal static bool BoxOverlapsAabb(Vector3 center, Vector3 half, Quaternion rot, Bounds b)
        {
            Vector3[] a = { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            Vector3[] w = { Vector3.right, Vector3.up, Vector3.forward };
            Vector3 d = b.center - center, be = b.extents;
            var axes = new List<Vector3>(15);
            axes.AddRange(a); axes.AddRange(w);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 x = Vector3.Cross(a[i], w[j]);
                    if (x.sqrMagnitude > 1e-8f) axes.Add(x);
                }
            foreach (var ax in axes)
            {
                float ra = Math.Abs(Vector3.Dot(a[0], ax)) * half.x + Math.Abs(Vector3.Dot(a[1], ax)) * half.y + Math.Abs(Vector3.Dot(a[2], ax)) * half.z;
                float rb = Math.Abs(ax.x) * be.x + Math.Abs(ax.y) * be.y + Math.Abs(ax.z) * be.z;
                if (Math.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
            }
            return true;
        }
    }
}
