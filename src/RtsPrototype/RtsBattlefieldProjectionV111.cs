/*
 * Converts between world positions and 0..1 coordinates inside a named region's rectangle on the
 * XZ plane. TryResolve finds the region's center and half-extents, and both conversion methods
 * call it. It keeps one cached result, keyed by region id and frame count, so repeated lookups of
 * one region within a frame skip the scene search. ResolveUncached tries, in order, a named ground
 * object's collider or renderer bounds, the runtime binding's presentation bounds, and finally a
 * controller center paired with a fallback size.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Maps world positions to normalised battlefield coordinates of a region and back.
    /// The region frame is resolved at most once per frame.
    /// </summary>
    public static class RtsBattlefieldProjectionV111
    {
        /// <summary>
        /// This is a single-entry cache. A lookup for another region overwrites it, so alternating
        /// between two regions in one frame resolves again on every call.
        /// </summary>
        static string cachedRegionId = string.Empty;
        static int cachedFrame = -1;
        static Vector3 cachedCenter = Vector3.zero;
        static Vector2 cachedHalf = new Vector2(80f, 80f);
        static bool cachedOk;

        public static bool TryResolve(string regionId, out Vector3 center, out Vector2 halfExtents)
        {
            center = Vector3.zero;
            halfExtents = new Vector2(80f, 80f);
            // A null or empty id returns false with a zero center and 80 by 80 half-extents, and
            // leaves the cache untouched.
            if (string.IsNullOrEmpty(regionId)) return false;
            // A cache hit needs both the same frame and an ordinal match on the id.
            if (cachedFrame == Time.frameCount &&
                string.Equals(cachedRegionId, regionId, StringComparison.Ordinal))
            {
                center = cachedCenter; halfExtents = cachedHalf; return cachedOk;
            }

            bool ok = ResolveUncached(regionId, out center, out halfExtents);
            cachedRegionId = regionId;
            cachedFrame = Time.frameCount;
            cachedCenter = center;
            cachedHalf = halfExtents;
            cachedOk = ok;
            return ok;
        }

        static bool ResolveUncached(string regionId, out Vector3 center, out Vector2 halfExtents)
        {
            center = Vector3.zero;
            halfExtents = new Vector2(80f, 80f);
            // Searches for the ground object by the fixed name prefix followed by the region id.
            GameObject body = GameObject.Find("REAL MULTIMAP GROUND • " + regionId);
            if (body != null)
            {
                Collider col = body.GetComponent<Collider>();
                if (col != null)
                {
                    Bounds b = col.bounds;
                    // Y is zeroed so the center lies on the ground plane. Each extent is floored
                    // at 1 so the conversion ranges never collapse to zero width.
                    center = new Vector3(b.center.x, 0f, b.center.z);
                    halfExtents = new Vector2(Mathf.Max(1f, b.extents.x), Mathf.Max(1f, b.extents.z));
                    return true;
                }
                Renderer rend = body.GetComponent<Renderer>();
                if (rend != null)
                {
                    Bounds b = rend.bounds;
                    center = new Vector3(b.center.x, 0f, b.center.z);
                    halfExtents = new Vector2(Mathf.Max(1f, b.extents.x), Mathf.Max(1f, b.extents.z));
                    return true;
                }
            }

            Vector3 boundCenter; Vector2 boundHalf;
            // The binding's bounds are used as returned, without the floor of 1.
            if (RtsBattlefieldRuntimeBindingV43.Instance != null &&
                RtsBattlefieldRuntimeBindingV43.Instance.TryGetPresentationBounds(regionId, out boundCenter, out boundHalf))
            {
                center = boundCenter;
                halfExtents = boundHalf;
                return true;
            }

            // When the region is the one being viewed, the center comes from ActiveCenter,
            // otherwise from its stored Center. If no region matches, the center stays zero.
            RtsMultiMapPassageController ctrl = RtsMultiMapPassageController.Instance;
            if (ctrl != null)
            {
                RtsMultiMapPassageController.RegionState r = ctrl.Regions.FirstOrDefault(x =>
                    string.Equals(x.Id, regionId, StringComparison.Ordinal));
                if (r != null)
                    center = ctrl.ViewedRegionId != null && string.Equals(ctrl.ViewedRegionId, regionId, StringComparison.Ordinal)
                        ? ctrl.ActiveCenter : r.Center;
            }

            // Without the multimap instance, "central" gets a 2048 half-size and any other id gets
            // 512. This path returns true even when nothing was found.
            float fallbackHalf = RtsGrandBattleMultiMapV58.Instance != null
                ? RtsGrandBattleMultiMapV58.Instance.HalfSizeFor(regionId)
                : (string.Equals(regionId, "central", StringComparison.Ordinal) ? 2048f : 512f);
            halfExtents = new Vector2(Mathf.Max(1f, fallbackHalf), Mathf.Max(1f, fallbackHalf));
            return true;
        }

        /// <summary>
        /// InverseLerp clamps its result, so points outside the region map to the edges. For
        /// example, with center x 100 and half 50, world x 125 gives (125-50)/100 = 0.75.
        /// </summary>
        public static Vector2 WorldToNormalized(string regionId, Vector3 world)
        {
            Vector3 c; Vector2 h;
            TryResolve(regionId, out c, out h);
            return new Vector2(
                Mathf.InverseLerp(c.x - h.x, c.x + h.x, world.x),
                Mathf.InverseLerp(c.z - h.y, c.z + h.y, world.z));
        }

        /// <summary>
        /// Inputs are clamped to 0..1, and y is taken from the center, which the bounds paths set
        /// to 0. For example, with center 100 and half 50, nx 0.25 gives 50 + 25 = 75.
        /// </summary>
        public static Vector3 NormalizedToWorld(string regionId, float nx, float nz)
        {
            Vector3 c; Vector2 h;
            TryResolve(regionId, out c, out h);
            return new Vector3(
                Mathf.Lerp(c.x - h.x, c.x + h.x, Mathf.Clamp01(nx)),
                c.y,
                Mathf.Lerp(c.z - h.y, c.z + h.y, Mathf.Clamp01(nz)));
        }
    }
}
