/*
 * Periodically destroys root scene objects identified by name patterns and, near the world origin,
 * by position. In multi-map mode, Update runs Sweep every 1.5 s of unscaled time. Sweep checks
 * each root transform against four tests and destroys any match it has not handled before. The
 * origin test spares objects holding resource, building, unit or passage-click components anywhere
 * in their hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    /// <summary>
    /// Periodically destroys legacy visual roots near the CENTRAL origin,
    /// leaving resource nodes, buildings, units and passage targets untouched.
    /// </summary>
    public sealed class RtsCentralLegacyVisualCleanupV80 : MonoBehaviour
    {
        /// <summary>
        /// Objects already passed to Destroy are kept here so that each one is destroyed and
        /// counted once only.
        /// </summary>
        private readonly HashSet<GameObject> handled = new HashSet<GameObject>();
        private float nextSweep;

        private void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode || Time.unscaledTime < nextSweep) return;
            nextSweep = Time.unscaledTime + 1.5f;
            Sweep();
        }

        private void Sweep()
        {
            int removed = 0;
            foreach (Transform t in Object.FindObjectsByType<Transform>())
            {
                // Only root objects are considered, and destroying a root removes all its children
                // with it.
                if (t == null || t.parent != null) continue;
                GameObject go = t.gameObject;
                string n = t.name ?? string.Empty;
                // Exact name match for the first name, and ordinal prefix match for the second.
                bool pureUiTest = n == "Tam Quốc • Sơn Hà" || n.StartsWith("V16 Landmark • Quan Đạo", System.StringComparison.Ordinal);
                // These prefixes are spared only when the root itself carries one of the three
                // components. Unlike the origin test, children are not inspected.
                bool damageToys = (n.StartsWith("Rock Ridge", System.StringComparison.Ordinal) || n.StartsWith("Forest Block", System.StringComparison.Ordinal))
                    && t.GetComponent<ResourceNode>() == null && t.GetComponent<RtsBuilding>() == null && t.GetComponent<RtsUnit>() == null;
                bool legacyOriginRoot = IsOldOriginStrategicVisualRoot(go, n);
                bool oldShimmerStyle = n.StartsWith("Passage Gate V6 •", System.StringComparison.Ordinal);
                if (!((pureUiTest || damageToys || legacyOriginRoot || oldShimmerStyle) && !handled.Contains(go))) continue;
                handled.Add(go);
                // Unity defers the destroy until the end of the frame.
                Object.Destroy(go);
                removed++;
            }
            if (removed > 0) UnityEngine.Debug.Log($"[CENTRAL V147 HARD CLEAN] destroyed legacy roots={removed} • canonical ResourceNode/RtsBuilding/RtsUnit/V47.4 Passage protected");
        }

        /// <summary>
        /// Measures from the world origin, not from a region centre. A root at (400, 0, -850) named
        /// with a listed prefix returns true. At (950, 0, 0) it returns false because |x| &gt; 900.
        /// </summary>
        private static bool IsOldOriginStrategicVisualRoot(GameObject go, string n)
        {
            if (go == null || go.transform == null) return false;
            Vector3 p = go.transform.position;
            bool nearCentralOrigin = Mathf.Abs(p.x) <= 900f && Mathf.Abs(p.z) <= 900f;
            if (!nearCentralOrigin) return false;
            // Field camps and passage shimmer and label roots are kept even when their names could
            // match a legacy prefix.
            if (n.StartsWith("CENTRAL • Field Camp", System.StringComparison.Ordinal) || n.StartsWith("PASSAGE SHIMMER", System.StringComparison.Ordinal) || n.StartsWith("PASSAGE LABEL", System.StringComparison.Ordinal)) return false;
            // Passing true also searches inactive children, so a hidden building or unit still
            // protects its root.
            if (go.GetComponentInChildren<ResourceNode>(true) != null || go.GetComponentInChildren<RtsBuilding>(true) != null || go.GetComponentInChildren<RtsUnit>(true) != null || go.GetComponentInChildren<RtsPassageClickTargetV474>(true) != null) return false;
            string[] legacyNames = new string[] { "Kho Lương", "Quân Khố", "Công Xưởng", "Thương Khố", "Phủ Thừa Tướng", "Đại Tướng Quân Phủ", "Đô Đốc Phủ", "Thái Thú Phủ", "Dịch Trạm", "Trạm Ngựa", "Quan Ải", "Đồn Tuần", "Quan Đạo", "Đường Đất", "Đường Rừng", "Sơn Đạo", "Cầu Gỗ", "Bến Đò", "Bến Thủy Vận", "V16 Regional Ground", "V16 Landmark" };
            // Prefix matching ignores case, so any name beginning with a listed entry qualifies.
            foreach (string legacy in legacyNames) if (n.StartsWith(legacy, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
