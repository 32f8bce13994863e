/*
 * Treats each water object as an axis-aligned rectangle on the XZ plane with a water height. The
 * rectangle comes from an explicit box set through ConfigureNavigationBox or, failing that, from
 * the Renderer bounds on the same GameObject. Every static query rescans the scene with
 * FindObjectsByType and reads geometry only through TryGetWorldRect, so there is no cached or
 * shared state between calls. The queries cover point containment, snapping to the nearest water,
 * ray and screen picking, and breadth-first searches over rectangles whose gaps are small enough
 * to count as connected. Navigation-only boxes are skipped by ContainsBuildableWaterPoint and
 * TryScreenPickWaterV155 but are used by every other query.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;

namespace RtsPrototype
{
    /// <summary>
    /// Water area component whose rectangle is either configured explicitly or taken from its
    /// Renderer.
    /// </summary>
    public sealed class RtsWaterSurfaceV135 : MonoBehaviour
    {
        /// <summary>
        /// Once set by ConfigureNavigationBox, nothing in this class clears it, so the Renderer is
        /// never consulted again for this instance.
        /// </summary>
        bool explicitBounds;
        Vector2 explicitCenterXZ;
        Vector2 explicitHalfXZ;
        float explicitY;
        /// <summary>
        /// Marks a box that takes part in navigation queries but is excluded from buildable-point
        /// tests and screen picking.
        /// </summary>
        bool navigationOnly;

        public bool NavigationOnly => navigationOnly;

        /// <summary>
        /// worldSize.x is the full X width and worldSize.y is the full Z depth. Each half extent is
        /// floored at 0.5, so a size of (10, 0.4) gives halves (5, 0.5) and a zero size gives a 1
        /// by 1 box. The water height is taken from worldCenter.y.
        /// </summary>
        public void ConfigureNavigationBox(Vector3 worldCenter, Vector2 worldSize, bool navigationOnlyBox = false)
        {
            explicitBounds = true;
            explicitCenterXZ = new Vector2(worldCenter.x, worldCenter.z);
            explicitHalfXZ = new Vector2(Mathf.Max(.5f, worldSize.x * .5f), Mathf.Max(.5f, worldSize.y * .5f));
            explicitY = worldCenter.y;
            navigationOnly = navigationOnlyBox;
        }

        /// <summary>
        /// An explicit box takes priority over the Renderer. With no box and no Renderer it returns
        /// false and zeroes all outputs; callers skip such objects.
        /// </summary>
        public bool TryGetWorldRect(out Vector2 center, out Vector2 half, out float y)
        {
            if (explicitBounds)
            {
                center = explicitCenterXZ;
                half = explicitHalfXZ;
                y = explicitY;
                return true;
            }

            var r = GetComponent<Renderer>();
            if (r == null)
            {
                center = default;
                half = default;
                y = 0f;
                return false;
            }

            var b = r.bounds;
            center = new Vector2(b.center.x, b.center.z);
            half = new Vector2(b.extents.x, b.extents.z);
            // Uses the top of the bounds as the water level, so thick meshes report their upper
            // surface.
            y = b.max.y;
            return true;
        }

        /// <summary>
        /// Shrinks the rectangle inward by margin on each axis, with each half extent floored at
        /// 0.05. For example, half 3 and margin 5 still accept points within 0.05 of the center,
        /// and a negative margin enlarges the area. Points exactly on the shrunk edge count as
        /// inside.
        /// </summary>
        public bool ContainsXZ(Vector3 p, float margin = 0f)
        {
            if (!TryGetWorldRect(out var c, out var h, out _)) return false;
            float shrinkX = Mathf.Max(.05f, h.x - margin);
            float shrinkZ = Mathf.Max(.05f, h.y - margin);
            return Mathf.Abs(p.x - c.x) <= shrinkX && Mathf.Abs(p.z - c.y) <= shrinkZ;
        }


        /// <summary>
        /// True if any water contains the point, navigation-only boxes included.
        /// </summary>
        public static bool ContainsPoint(Vector3 p, float margin = 0f)
        {
            foreach (var w in UnityEngine.Object.FindObjectsByType<RtsWaterSurfaceV135>())
                if (w != null && w.ContainsXZ(p, margin)) return true;
            return false;
        }

        /// <summary>
        /// Like ContainsPoint, but navigation-only boxes do not count.
        /// </summary>
        public static bool ContainsBuildableWaterPoint(Vector3 p, float margin = 0f)
        {
            foreach (var w in UnityEngine.Object.FindObjectsByType<RtsWaterSurfaceV135>())
                if (w != null && !w.NavigationOnly && w.ContainsXZ(p, margin)) return true;
            return false;
        }


        /// <summary>
        /// Clamps the query into each rectangle inset by 0.35 and compares squared XZ distance
        /// against maxDistance squared. For example, a rectangle with center (0, 0) and half (10,
        /// 5) and a query at x=20, z=0 give the candidate x=9.65 at distance 10.35. That is well
        /// under 120, so the query snaps there. A query inside a rectangle snaps to itself at the
        /// water height. On ties the first water found is kept.
        /// </summary>
        public static bool TryNearestWaterPoint(Vector3 query, out Vector3 point, out string waterName, float maxDistance = 120f)
        {
            point = Vector3.zero; waterName = string.Empty;
            float best = maxDistance * maxDistance;
            foreach (var water in UnityEngine.Object.FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null || !water.TryGetWorldRect(out var c, out var h, out float y)) continue;
                float x = Mathf.Clamp(query.x, c.x - h.x + .35f, c.x + h.x - .35f);
                float z = Mathf.Clamp(query.z, c.y - h.y + .35f, c.y + h.y - .35f);
                var candidate = new Vector3(x, y, z);
                float d = new Vector2(candidate.x - query.x, candidate.z - query.z).sqrMagnitude;
                if (d < best) { best = d; point = candidate; waterName = water.gameObject.name; }
            }
            // Success is read from waterName having been set, not from a separate flag.
            return !string.IsNullOrEmpty(waterName);
        }

        /// <summary>
        /// Intersects the ray with each water's horizontal plane and keeps the nearest hit in front
        /// of the origin. A hit only counts if it lies inside the rectangle shrunk by 0.2 per side.
        /// </summary>
        public static bool TryRaycastWater(Ray ray, out Vector3 point, out string waterName)
        {
            point = Vector3.zero; waterName = string.Empty;
            float best = float.MaxValue;
            foreach (var water in UnityEngine.Object.FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null || !water.TryGetWorldRect(out var c, out var h, out float y)) continue;
                var plane = new Plane(Vector3.up, new Vector3(c.x, y, c.y));
                if (!plane.Raycast(ray, out float dist) || dist < 0f || dist >= best) continue;
                Vector3 p = ray.GetPoint(dist);
                if (Mathf.Abs(p.x - c.x) > h.x - .2f || Mathf.Abs(p.z - c.y) > h.y - .2f) continue;
                best = dist; point = new Vector3(p.x, y, p.z); waterName = water.gameObject.name;
            }
            return best < float.MaxValue;
        }


        /// <summary>
        /// Unlike TryRaycastWater, a plane hit outside a rectangle still counts. The hit is clamped
        /// into that rectangle, inset by 0.75, and the water with the smallest XZ snap distance
        /// wins, limited to maxSnap (56, compared as 3136 squared). A hit inside a rectangle gives
        /// a snap distance of zero. Ray distance plays no part in the ranking.
        /// </summary>
        public static bool TryRaycastNearestWaterV154(Ray ray, out Vector3 point, out string waterName, float maxSnap = 56f)
        {
            point = Vector3.zero; waterName = string.Empty;
            float best = maxSnap * maxSnap;
            foreach (var water in FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null || !water.TryGetWorldRect(out var c, out var h, out float y)) continue;
                var plane = new Plane(Vector3.up, new Vector3(c.x, y, c.y));
                if (!plane.Raycast(ray, out float dist) || dist < 0f) continue;
                Vector3 raw = ray.GetPoint(dist);
                float cx = Mathf.Clamp(raw.x, c.x - h.x + .75f, c.x + h.x - .75f);
                float cz = Mathf.Clamp(raw.z, c.y - h.y + .75f, c.y + h.y - .75f);
                Vector3 candidate = new Vector3(cx, y, cz);
                float miss = new Vector2(raw.x - candidate.x, raw.z - candidate.z).sqrMagnitude;
                if (miss < best)
                {
                    best = miss;
                    point = candidate;
                    waterName = water.gameObject.name;
                }
            }
            return !string.IsNullOrEmpty(waterName);
        }


        /// <summary>
        /// Picks in screen space so that the visible footprint of each water decides the hit. The
        /// four corners are projected, and the screen point is tested against the quad split into
        /// two triangles along the s0–s2 diagonal. Among waters that pass, the nearest plane hit
        /// along the ray wins, and the point is clamped 0.25 inside the rectangle.
        /// </summary>
        public static bool TryScreenPickWaterV155(Camera cam, Vector2 screenPoint, out Vector3 point, out string waterName)
        {
            point = Vector3.zero; waterName = string.Empty;
            if (cam == null) return false;
            Ray ray = cam.ScreenPointToRay(screenPoint);
            float best = float.MaxValue;
            foreach (var water in FindObjectsByType<RtsWaterSurfaceV135>())
            {
                if (water == null || water.NavigationOnly || !water.TryGetWorldRect(out var c, out var h, out float y)) continue;
                Vector3 p0 = new Vector3(c.x - h.x, y, c.y - h.y);
                Vector3 p1 = new Vector3(c.x + h.x, y, c.y - h.y);
                Vector3 p2 = new Vector3(c.x + h.x, y, c.y + h.y);
                Vector3 p3 = new Vector3(c.x - h.x, y, c.y + h.y);
                Vector3 s0 = cam.WorldToScreenPoint(p0), s1 = cam.WorldToScreenPoint(p1), s2 = cam.WorldToScreenPoint(p2), s3 = cam.WorldToScreenPoint(p3);
                // A corner with non-positive depth is behind the camera, so its screen position is
                // unusable and the whole water is skipped.
                if (s0.z <= 0f || s1.z <= 0f || s2.z <= 0f || s3.z <= 0f) continue;
                // Passing Vector3 screen points as Vector2 drops the depth component.
                bool inside = PointInTriangleV155(screenPoint, s0, s1, s2) || PointInTriangleV155(screenPoint, s0, s2, s3);
                if (!inside) continue;

                var plane = new Plane(Vector3.up, new Vector3(c.x, y, c.y));
                if (!plane.Raycast(ray, out float dist) || dist < 0f || dist >= best) continue;
                Vector3 world = ray.GetPoint(dist);
                float cx = Mathf.Clamp(world.x, c.x - h.x + .25f, c.x + h.x - .25f);
                float cz = Mathf.Clamp(world.z, c.y - h.y + .25f, c.y + h.y - .25f);
                best = dist;
                point = new Vector3(cx, y, cz);
                waterName = water.gameObject.name;
            }
            return !string.IsNullOrEmpty(waterName);
        }

        /// <summary>
        /// Computes the side of each edge the point lies on. The point is inside when the signs are
        /// not mixed, which works for either winding order and includes points on an edge. If all
        /// three values are zero, it returns true.
        /// </summary>
        static bool PointInTriangleV155(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = SignV155(p, a, b);
            float d2 = SignV155(p, b, c);
            float d3 = SignV155(p, c, a);
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// 2D cross product of (p1 − p3) and (p2 − p3). Its sign tells which side of the line
        /// through p3 and p2 the point p1 is on.
        /// </summary>
        static float SignV155(Vector2 p1, Vector2 p2, Vector2 p3) => (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);

        /// <summary>
        /// Starts from the water nearest the boat and flood-fills to every rectangle reachable
        /// through gaps of at most 10 units. It then snaps the query into the closest reached
        /// rectangle. There is no distance limit, so it succeeds whenever any water exists.
        /// </summary>
        public static bool TryNearestConnectedWaterPointV156(Vector3 boatPosition, Vector3 query, out Vector3 point, out string waterName)
        {
            point = Vector3.zero;
            waterName = string.Empty;
            var waters = FindObjectsByType<RtsWaterSurfaceV135>().Where(w => w != null && w.TryGetWorldRect(out _, out _, out _)).ToList();
            if (waters.Count == 0) return false;

            int start = -1;
            float bestBoat = float.MaxValue;
            for (int i = 0; i < waters.Count; i++)
            {
                waters[i].TryGetWorldRect(out var c, out var h, out _);
                // Distance from a point to a rectangle: the excess beyond the half extent on each
                // axis, zero when inside. A boat at x=15 beside a rectangle centered at 0 with
                // half 10 gets dx=5.
                float dx = Mathf.Max(0f, Mathf.Abs(boatPosition.x - c.x) - h.x);
                float dz = Mathf.Max(0f, Mathf.Abs(boatPosition.z - c.y) - h.y);
                float d = dx * dx + dz * dz;
                if (d < bestBoat) { bestBoat = d; start = i; }
            }
            if (start < 0) return false;

            const float connectRange = 10f;
            const float connectRangeSq = connectRange * connectRange;
            var visited = new bool[waters.Count];
            var queue = new Queue<int>();
            queue.Enqueue(start);
            visited[start] = true;
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                waters[cur].TryGetWorldRect(out var c, out var h, out _);
                for (int j = 0; j < waters.Count; j++)
                {
                    if (visited[j] || j == cur) continue;
                    waters[j].TryGetWorldRect(out var oc, out var oh, out _);
                    // Edge-to-edge gap between two rectangles per axis, zero where they overlap.
                    // Centers at x=0 and x=25 with halves 10 and 8 give gx=7, and 49 ≤ 100 means
                    // they are connected.
                    float gx = Mathf.Max(0f, Mathf.Abs(c.x - oc.x) - (h.x + oh.x));
                    float gz = Mathf.Max(0f, Mathf.Abs(c.y - oc.y) - (h.y + oh.y));
                    if (gx * gx + gz * gz > connectRangeSq) continue;
                    visited[j] = true;
                    queue.Enqueue(j);
                }
            }

            float best = float.MaxValue;
            for (int i = 0; i < waters.Count; i++)
            {
                if (!visited[i]) continue;
                waters[i].TryGetWorldRect(out var c, out var h, out float y);
                // The inset is 12% of the half extent, kept within 0.05 and 0.75. A half of 4
                // gives 0.48, and a half of 10 is capped at 0.75.
                float inx = Mathf.Min(.75f, Mathf.Max(.05f, h.x * .12f));
                float inz = Mathf.Min(.75f, Mathf.Max(.05f, h.y * .12f));
                float cx = Mathf.Clamp(query.x, c.x - h.x + inx, c.x + h.x - inx);
                float cz = Mathf.Clamp(query.z, c.y - h.y + inz, c.y + h.y - inz);
                var candidate = new Vector3(cx, y, cz);
                float d = new Vector2(query.x - cx, query.z - cz).sqrMagnitude;
                if (d < best) { best = d; point = candidate; waterName = waters[i].gameObject.name; }
            }

            return !string.IsNullOrEmpty(waterName);
        }

        /// <summary>
        /// Fills the caller's list, cleared first, with one transfer point per
        /// rectangle-to-rectangle hop followed by the destination. The start position itself is not
        /// added. When start and destination fall in the same water, the route is just the
        /// destination.
        /// </summary>
        public static bool TryBuildWaterRouteV154(Vector3 start, Vector3 destination, List<Vector3> route)
        {
            route.Clear();
            var waters = FindObjectsByType<RtsWaterSurfaceV135>().Where(w => w != null && w.TryGetWorldRect(out _, out _, out _)).ToList();
            if (waters.Count == 0) return false;

            int startWater = -1, endWater = -1;
            // These bounds are squared distances, so both endpoints must lie within 8 units of
            // some rectangle or the method returns false.
            float bestStart = 64f, bestEnd = 64f;
            for (int i = 0; i < waters.Count; i++)
            {
                waters[i].TryGetWorldRect(out var c, out var h, out _);
                float sx = Mathf.Max(0f, Mathf.Abs(start.x - c.x) - h.x);
                float sz = Mathf.Max(0f, Mathf.Abs(start.z - c.y) - h.y);
                float ex = Mathf.Max(0f, Mathf.Abs(destination.x - c.x) - h.x);
                float ez = Mathf.Max(0f, Mathf.Abs(destination.z - c.y) - h.y);
                float ds = sx * sx + sz * sz;
                float de = ex * ex + ez * ez;
                if (ds < bestStart) { bestStart = ds; startWater = i; }
                if (de < bestEnd) { bestEnd = de; endWater = i; }
            }
            if (startWater < 0 || endWater < 0) return false;

            int n = waters.Count;
            // −1 marks an unvisited water. The start points to itself so it counts as visited and
            // ends the back-walk below.
            var prev = Enumerable.Repeat(-1, n).ToArray();
            var q = new Queue<int>();
            q.Enqueue(startWater); prev[startWater] = startWater;
            const float maxGap = 6f;
            const float maxGapSq = maxGap * maxGap;
            // Breadth-first order with an early stop once the end water is reached gives the chain
            // with the fewest hops, using a tighter 6-unit gap than
            // TryNearestConnectedWaterPointV156.
            while (q.Count > 0 && prev[endWater] < 0)
            {
                int cur = q.Dequeue();
                waters[cur].TryGetWorldRect(out var c, out var h, out _);
                for (int j = 0; j < n; j++)
                {
                    if (prev[j] >= 0 || j == cur) continue;
                    waters[j].TryGetWorldRect(out var oc, out var oh, out _);
                    float gx = Mathf.Max(0f, Mathf.Abs(c.x - oc.x) - (h.x + oh.x));
                    float gz = Mathf.Max(0f, Mathf.Abs(c.y - oc.y) - (h.y + oh.y));
                    if (gx * gx + gz * gz > maxGapSq) continue;
                    prev[j] = cur; q.Enqueue(j);
                }
            }
            if (prev[endWater] < 0) return false;

            var chain = new List<int>();
            // Follows parent links from the end water back to the start, then reverses them into
            // travel order.
            for (int cur = endWater; ; cur = prev[cur])
            {
                chain.Add(cur);
                if (cur == startWater) break;
            }
            chain.Reverse();

            for (int i = 0; i < chain.Count - 1; i++)
            {
                var a = waters[chain[i]];
                var b = waters[chain[i + 1]];
                a.TryGetWorldRect(out var ac, out var ah, out float ay);
                b.TryGetWorldRect(out var bc, out var bh, out float by);
                float aMinX = ac.x - ah.x, aMaxX = ac.x + ah.x, aMinZ = ac.y - ah.y, aMaxZ = ac.y + ah.y;
                float bMinX = bc.x - bh.x, bMaxX = bc.x + bh.x, bMinZ = bc.y - bh.y, bMaxZ = bc.y + bh.y;
                float overlapMinX = Mathf.Max(aMinX, bMinX), overlapMaxX = Mathf.Min(aMaxX, bMaxX);
                float overlapMinZ = Mathf.Max(aMinZ, bMinZ), overlapMaxZ = Mathf.Min(aMaxZ, bMaxZ);
                // On an overlapping axis the transfer point is the middle of the overlap. On a
                // separated axis it is the midpoint of the facing edges. For example, with a
                // spanning x 0..10 and b spanning x 13..20, the values 10 and 13 give 11.5.
                float transferX = overlapMinX <= overlapMaxX
                    ? (overlapMinX + overlapMaxX) * .5f
                    : (Mathf.Clamp(bc.x, aMinX, aMaxX) + Mathf.Clamp(ac.x, bMinX, bMaxX)) * .5f;
                float transferZ = overlapMinZ <= overlapMaxZ
                    ? (overlapMinZ + overlapMaxZ) * .5f
                    : (Mathf.Clamp(bc.y, aMinZ, aMaxZ) + Mathf.Clamp(ac.y, bMinZ, bMaxZ)) * .5f;
                // Height is the average of the two water levels.
                route.Add(new Vector3(transferX, (ay + by) * .5f, transferZ));
            }
            // The destination is appended as given, without snapping it onto water.
            route.Add(destination);
            return true;
        }

    }
}
