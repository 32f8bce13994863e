/*
 * Counts renderers, colliders, particle systems, LOD groups and shoreline splines under this
 * object, inactive ones included, plus the protected zones in the loaded scenes. Capture stores
 * the result in Last. Start captures once and can log it.
 */
using System;
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    [DisallowMultipleComponent]
    public sealed class MTLandscapeRuntimeSnapshotV8 : MonoBehaviour
    {
        [Serializable] public struct Snapshot { public int Renderers; public int Colliders; public int Particles; public int LodGroups; public int ShorelineSplines; public int ProtectedZones; public bool Pass; }
        public int MaxRenderers = 600;
        public int MaxColliders = 0;
        public int MaxParticles = 20;
        public bool LogOnStart = true;
        public Snapshot Last;

        public Snapshot Capture()
        {
            var snap = new Snapshot
            {
                Renderers = GetComponentsInChildren<Renderer>(true).Length,
                Colliders = GetComponentsInChildren<Collider>(true).Length,
                Particles = MTLandscapeOptionalParticles.Count(this),
                LodGroups = GetComponentsInChildren<LODGroup>(true).Length,
                ShorelineSplines = GetComponentsInChildren<MTLandscapeShorelineSplineV8>(true).Length,
                ProtectedZones = FindObjectsByType<MTLandscapeProtectedZoneV6>(FindObjectsInactive.Include).Length
            };
            // LOD groups and splines are recorded but not checked. At least one protected zone is
            // required, and the limits are inclusive, so 20 particles pass and 21 fail.
            snap.Pass = snap.Renderers <= MaxRenderers && snap.Colliders <= MaxColliders && snap.Particles <= MaxParticles && snap.ProtectedZones > 0;
            Last = snap;
            return snap;
        }
        /// <summary>
        /// Start captures even with logging off, so Last is filled when the component starts.
        /// </summary>
        void Start()
        {
            var s = Capture();
            if (LogOnStart) Debug.Log($"Landscape V8 Snapshot: renderers={s.Renderers}, colliders={s.Colliders}, particles={s.Particles}, lodGroups={s.LodGroups}, shorelineSplines={s.ShorelineSplines}, protectedZones={s.ProtectedZones}, PASS={s.Pass}");
        }
    }
}
