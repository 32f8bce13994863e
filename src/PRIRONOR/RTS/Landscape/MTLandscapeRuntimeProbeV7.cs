/*
 * Samples the visual content under a child named MT_LANDSCAPE_V7_VISUAL, or under this object when
 * no such child exists, and writes a one-line summary with a pass flag. Start samples once and may
 * log the result. On a failed sample it can deactivate the particle objects under this object, not
 * only under the sampled root.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>Runtime diagnostic. PASS is a visual-asset budget sample, not an auto-placement or gameplay commit.</summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeRuntimeProbeV7 : MonoBehaviour
    {
        [Serializable] public struct Budget { public int MaxVisualRenderers; public int MaxLandscapeColliders; public int MaxActiveParticles; public int MaxFarRenderers; }
        public Budget RuntimeBudget = new Budget{ MaxVisualRenderers=550, MaxLandscapeColliders=0, MaxActiveParticles=24, MaxFarRenderers=120 };
        public bool LogOnStart = true;
        public bool DisableHeavyEffectsWhenOverBudget = true;
        public string LastSummary = "Not sampled";

        public string Sample()
        {
            // Transform.Find with a plain name searches direct children only.
            Transform root = transform.Find("MT_LANDSCAPE_V7_VISUAL"); if (root == null) root = transform;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
            Component[] particles = MTLandscapeOptionalParticles.GetComponents(root, true);
            int active=0, far=0;
            foreach (Component p in particles) if (p && p.gameObject.activeInHierarchy) active++;
            // A far renderer is recognized only by its own object name containing Far in any
            // letter case, so renaming the object changes the count.
            foreach (Renderer r in renderers) if (r && r.transform.name.IndexOf("Far", StringComparison.OrdinalIgnoreCase) >= 0) far++;
            bool pass = renderers.Length <= RuntimeBudget.MaxVisualRenderers && colliders.Length <= RuntimeBudget.MaxLandscapeColliders && active <= RuntimeBudget.MaxActiveParticles && far <= RuntimeBudget.MaxFarRenderers;
            LastSummary = $"Landscape V7 runtime probe: renderers={renderers.Length}/{RuntimeBudget.MaxVisualRenderers}, colliders={colliders.Length}/{RuntimeBudget.MaxLandscapeColliders}, activeParticles={active}/{RuntimeBudget.MaxActiveParticles}, far={far}/{RuntimeBudget.MaxFarRenderers}, PASS={pass}";
            return LastSummary;
        }
        void Start()
        {
            string s = Sample();
            if (LogOnStart) Debug.Log(s);
            // The pass result is read back from the summary text, so the summary must keep ending
            // with the PASS value for this check to work.
            if (DisableHeavyEffectsWhenOverBudget && s.EndsWith("PASS=False", StringComparison.OrdinalIgnoreCase)) MTLandscapeOptionalParticles.SetActive(this, false);
        }
    }
}
