/*
 * Counts the renderers, colliders, particle systems, LOD groups and shoreline splines under this
 * object, plus the protected zones in the loaded scenes, and checks them against a serializable
 * budget. Capture builds a Sample, stores it in Last and returns it. Start can run one capture,
 * logging it as info on a pass or as a warning on a failure. Inactive objects are included in
 * every count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Visual budget sampler for landscape dressing. PASS means no obvious budget violation; it does not place assets.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeRuntimeAuditV9 : MonoBehaviour
    {
        [Serializable] public struct Budget
        {
            public int MaxRenderers;
            public int MaxColliders;
            public int MaxParticles;
            public int MaxLodGroups;
            public int MaxUniqueMaterials;
            /// <summary>
            /// This is the only lower bound: the sample fails when fewer zones than this exist.
            /// </summary>
            public int MinProtectedZones;
        }

        [Serializable] public struct Sample
        {
            public int Renderers;
            public int Colliders;
            public int Particles;
            public int LodGroups;
            public int UniqueMaterials;
            public int ProtectedZones;
            /// <summary>
            /// Reported in the summary but never checked against a budget.
            /// </summary>
            public int ShorelineSplines;
            public bool Pass;
            public string Summary;
        }

        public Budget RuntimeBudget = new Budget
        {
            MaxRenderers = 600, MaxColliders = 0, MaxParticles = 20,
            MaxLodGroups = 180, MaxUniqueMaterials = 36, MinProtectedZones = 1
        };
        public bool LogOnStart;
        public Sample Last;

        public Sample Capture()
        {
            var renderers = GetComponentsInChildren<Renderer>(true);
            var colliders = GetComponentsInChildren<Collider>(true);
            var particles = MTLandscapeOptionalParticles.GetComponents(this, true);
            var lods = GetComponentsInChildren<LODGroup>(true);
            var shorelines = GetComponentsInChildren<MTLandscapeShorelineSplineV8>(true);
            // Searched across the loaded scenes rather than under this object, so zones elsewhere
            // also satisfy MinProtectedZones.
            var zones = FindObjectsByType<MTLandscapeProtectedZoneV6>(FindObjectsInactive.Include);
            // A material shared by several renderers or slots counts once; empty slots are
            // skipped.
            var unique = new HashSet<Material>();
            foreach (var r in renderers)
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials) if (m != null) unique.Add(m);
            }

            var s = new Sample
            {
                Renderers = renderers.Length,
                Colliders = colliders.Length,
                Particles = particles.Length,
                LodGroups = lods.Length,
                UniqueMaterials = unique.Count,
                ProtectedZones = zones.Length,
                ShorelineSplines = shorelines.Length
            };
            // Every limit is inclusive: with defaults, 600 renderers pass and 601 fail, and at
            // least one zone is required.
            s.Pass = s.Renderers <= RuntimeBudget.MaxRenderers
                  && s.Colliders <= RuntimeBudget.MaxColliders
                  && s.Particles <= RuntimeBudget.MaxParticles
                  && s.LodGroups <= RuntimeBudget.MaxLodGroups
                  && s.UniqueMaterials <= RuntimeBudget.MaxUniqueMaterials
                  && s.ProtectedZones >= RuntimeBudget.MinProtectedZones;
            s.Summary = $"Landscape V9 Audit: renderers={s.Renderers}/{RuntimeBudget.MaxRenderers}, colliders={s.Colliders}/{RuntimeBudget.MaxColliders}, particles={s.Particles}/{RuntimeBudget.MaxParticles}, lodGroups={s.LodGroups}/{RuntimeBudget.MaxLodGroups}, uniqueMaterials={s.UniqueMaterials}/{RuntimeBudget.MaxUniqueMaterials}, protectedZones={s.ProtectedZones}, shorelineSplines={s.ShorelineSplines}, PASS={s.Pass}";
            Last = s;
            return s;
        }

        void Start()
        {
            // Without LogOnStart nothing is captured at start, so Last keeps its default until
            // Capture is called.
            if (!LogOnStart) return;
            var sample = Capture();
            if (sample.Pass) Debug.Log(sample.Summary, this);
            else Debug.LogWarning(sample.Summary, this);
        }
    }
}
