/*
 * Holds references to three audit cameras, a battlefield anchor and three radii, and reports
 * whether enough of them are assigned. When the lock flag is set, the editor validation hook
 * switches the assigned cameras off. Nothing here moves the cameras or reads the radii.
 */
using UnityEngine;

namespace PRIRONOR.RTS.Landscape
{
    /// <summary>
    /// Optional three-distance safety rig. Cameras are disabled by default and are visual-composition utilities only.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MTLandscapeCameraAuditRigV9 : MonoBehaviour
    {
        public bool RequireAllThreeCameras = true;
        public Camera NearCamera;
        public Camera MidCamera;
        public Camera FarCamera;
        public Transform BattlefieldAnchor;
        [Min(1f)] public float NearRadius = 150f;
        [Min(1f)] public float MidRadius = 320f;
        [Min(1f)] public float FarRadius = 540f;
        public bool LockAuditCamerasDisabled = true;

        /// <summary>
        /// False whenever the anchor is missing; the three cameras matter only while
        /// RequireAllThreeCameras is true.
        /// </summary>
        public bool IsConfigured =>
            BattlefieldAnchor != null &&
            (!RequireAllThreeCameras || (NearCamera != null && MidCamera != null && FarCamera != null));

        void OnValidate()
        {
            if (!LockAuditCamerasDisabled) return;
            if (NearCamera != null) NearCamera.enabled = false;
            if (MidCamera != null) MidCamera.enabled = false;
            if (FarCamera != null) FarCamera.enabled = false;
        }
    }
}
