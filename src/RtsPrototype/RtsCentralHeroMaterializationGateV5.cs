/*
 * Hides heroes that stand in the CENTRAL region while CENTRAL is being viewed, until a static flag
 * allows them to appear. A persistent gate object is created after the first scene loads. About
 * every 0.75 s it deactivates matching heroes and remembers them. Once the flag is true and
 * CENTRAL is viewed, it reactivates those heroes and forgets them. CanMaterializeAt lets other
 * code ask whether a position falls outside the CENTRAL square.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Keeps CENTRAL heroes inactive while CENTRAL is viewed, until central hero materialization is allowed.
    /// </summary>
    public sealed class RtsCentralHeroMaterializationGateV5 : MonoBehaviour
    {
        /// <summary>
        /// Static, so any code can set it. While it is true, no hero is hidden, and the next sweep
        /// that finds CENTRAL viewed releases the ones already hidden.
        /// </summary>
        public static bool AllowCentralHeroMaterialization;
        /// <summary>
        /// Guards EnsureRuntimeGate so that a second call does not create another gate.
        /// </summary>
        private static RtsCentralHeroMaterializationGateV5 instance;
        /// <summary>
        /// Only heroes this gate deactivated are recorded, and they are the only ones it
        /// reactivates. As a HashSet, it never stores a hero twice.
        /// </summary>
        private readonly HashSet<RtsHero> suppressed = new HashSet<RtsHero>();
        private float nextSweep;

        /// <summary>
        /// Runs after the first scene loads. DontDestroyOnLoad then keeps the gate alive through
        /// later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureRuntimeGate()
        {
            if (instance != null) return;
            GameObject go = new GameObject("RTS Central Hero Materialization Gate V5");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RtsCentralHeroMaterializationGateV5>();
        }

        /// <summary>
        /// Returns false only when the flag is off, multi-map mode is on, a central region exists,
        /// and the point lies within 2048 of its centre on both X and Z. With the centre at the
        /// origin, (1000, 0, 3000) is allowed because |z| &gt; 2048, while (1000, 0, 500) is not.
        /// </summary>
        public static bool CanMaterializeAt(Vector3 worldPosition)
        {
            if (AllowCentralHeroMaterialization || !RtsMatchSetup.IsMultiMapMode) return true;
            RtsMultiMapPassageController controller = RtsMultiMapPassageController.Instance;
            if (controller == null) return true;
            RtsMultiMapPassageController.RegionState central = controller.Regions?.FirstOrDefault(r => r != null && string.Equals(r.Id, "central", System.StringComparison.OrdinalIgnoreCase));
            if (central == null) return true;
            Vector3 delta = worldPosition - central.Center;
            // Half the side of a square on the XZ plane. Height is ignored.
            float halfRoom = 2048f;
            return Mathf.Abs(delta.x) > halfRoom || Mathf.Abs(delta.z) > halfRoom;
        }

        private void Update()
        {
            // Throttles the hero scan, which looks at every hero in the scene.
            if (Time.unscaledTime < nextSweep) return;
            nextSweep = Time.unscaledTime + 0.75f;
            if (!RtsMatchSetup.IsMultiMapMode) return;
            RtsMultiMapPassageController controller = RtsMultiMapPassageController.Instance;
            bool viewingCentral = controller != null && string.Equals(controller.ViewedRegionId, "central", System.StringComparison.OrdinalIgnoreCase);
            // Once allowed, hidden heroes are reactivated when central is being viewed; until
            // then the set keeps them.
            if (AllowCentralHeroMaterialization)
            {
                if (viewingCentral)
                {
                    foreach (RtsHero returning in new List<RtsHero>(suppressed))
                    {
                        // Heroes destroyed since they were hidden compare equal to null and are
                        // skipped.
                        if (returning != null && !returning.gameObject.activeSelf) returning.gameObject.SetActive(true);
                    }
                    suppressed.Clear();
                }
                return;
            }
            if (!viewingCentral) return;

            // Inactive heroes are included in the search but skipped just below, so heroes that
            // are already hidden are never counted again.
            foreach (RtsHero hero in Object.FindObjectsByType<RtsHero>(FindObjectsInactive.Include))
            {
                if (hero == null || !hero.gameObject.activeSelf) continue;
                bool isCentral = false;
                // An explicit region lookup is tried first. If it fails or names another region,
                // the position test decides.
                if (RtsTrueMultiMapPhase3V40.Instance != null && RtsTrueMultiMapPhase3V40.Instance.TryGetEntityRegion(hero.gameObject, out string region))
                    isCentral = string.Equals(region, "central", System.StringComparison.OrdinalIgnoreCase);
                if (!isCentral) isCentral = !CanMaterializeAt(hero.transform.position);
                if (!isCentral) continue;
                suppressed.Add(hero);
                // The hero is deactivated rather than destroyed, so its components and data
                // survive until it is reactivated.
                hero.gameObject.SetActive(false);
                UnityEngine.Debug.Log("[HeroGate V5] CENTRAL hero materialization suppressed • " + hero.HeroName + " • data preserved");
            }
        }
    }
}
