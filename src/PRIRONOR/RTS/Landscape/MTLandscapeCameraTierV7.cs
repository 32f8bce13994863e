/*
 * Once per frame, after updates, measures the camera's distance to this object and stores a Near,
 * Mid or Far tier. It can deactivate the particle objects under this object while the tier is Far
 * and reactivate them otherwise.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>Per-landscape camera tier utility. Visual/performance only; never changes AI or input rules.</summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeCameraTierV7 : MonoBehaviour
    {
        public Camera TargetCamera;
        [Min(1f)] public float NearEnd = 150f;
        [Min(1f)] public float MidEnd = 320f;
        public bool DisableParticlesInFar = true;
        public MTCameraDistanceTierV7 CurrentTier = MTCameraDistanceTierV7.Mid;

        void LateUpdate()
        {
            // Falls back to Camera.main; with neither camera, the tier keeps its last value.
            Camera cam = TargetCamera != null ? TargetCamera : Camera.main;
            if (cam == null) return;
            float d = Vector3.Distance(cam.transform.position, transform.position);
            // Both bounds are inclusive: with defaults, 150 is Near, 150.1 is Mid, 320 is Mid and
            // 320.1 is Far.
            CurrentTier = d <= NearEnd ? MTCameraDistanceTierV7.Near : d <= MidEnd ? MTCameraDistanceTierV7.Mid : MTCameraDistanceTierV7.Far;
            if (DisableParticlesInFar)
            {
                bool shouldBePresent = CurrentTier != MTCameraDistanceTierV7.Far;
                MTLandscapeOptionalParticles.SetActive(this, shouldBePresent);
            }
        }
    }
}
