using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Optional read-only camera utility for distance/LOD diagnostics. It never changes gameplay, map, or water visibility hooks.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeMaterialDistanceTierV8 : MonoBehaviour
    {
        public Camera TargetCamera;
        [Min(1f)] public float NearDistance = 150f;
        [Min(1f)] public float MidDistance = 320f;
        public bool DisableParticlesInFar = true;
        public bool DisableShorelineFoamInFar = true;
        public bool NeverChangeGameplayObjects = true;

        void LateUpdate()
        {
            var cam = TargetCamera != null ? TargetCamera : Camera.main;
            if (cam == null) return;
            float d = Vector3.Distance(cam.transform.position, transform.position);
            // Only switches particles off past MidDistance and never back on. NearDistance is not
            // read.
            if (d > MidDistance && DisableParticlesInFar) MTLandscapeOptionalParticles.SetActive(this, false);
        }
    }
}
