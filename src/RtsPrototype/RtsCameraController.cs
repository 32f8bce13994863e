/*
 * Drives a strategy camera that orbits a ground-level pivot. Initialize creates the pivot, parents
 * this camera under it and sets limits from the map controller, and it must run before Update or
 * FocusAt do anything. Each frame, Update turns keys and screen-edge scrolling into pivot
 * movement, then handles rotation, bookmark keys and scroll zoom. It clamps the pivot to the map
 * rectangle and rebuilds the camera offset. FocusAt, bookmark recall and SetMapBounds all clamp
 * with the same center and half-size, so every jump stays inside the map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsCameraController : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 30f;
        [SerializeField] private float zoomSpeed = 150f;
        [SerializeField] private float rotateSpeed = 75f;
        /// <summary>
        /// x is the lowest camera height and y the highest; Initialize raises the highest to 55 for
        /// the Large4x preset.
        /// </summary>
        [SerializeField] private Vector2 zoomLimits = new Vector2(9f, 35f);
        /// <summary>
        /// Half-extents in x and z around mapCenter; Initialize and SetMapBounds overwrite the
        /// inspector value.
        /// </summary>
        [SerializeField] private Vector2 mapLimits = new Vector2(74f, 74f);
        [SerializeField] private float edgeScrollBorder = 12f;

        private Transform pivot;
        private float yaw;
        private float height = 20f;
        private Vector3 mapCenter = Vector3.zero;
        private readonly Dictionary<int, Vector3> bookmarks = new Dictionary<int, Vector3>();
        public string BookmarkStatus { get; private set; } = "Camera bookmarks ready";

        public void Initialize(Vector3 focusPoint)
        {
            mapLimits = new Vector2(ThreeKingdomsMapController.CameraHalfLimit, ThreeKingdomsMapController.CameraHalfLimit);
            if (ThreeKingdomsMapController.SelectedPreset == RtsMapSizePreset.Large4x)
            {
                zoomLimits = new Vector2(9f, 55f);
            }

            pivot = new GameObject("Camera Pivot").transform;
            pivot.position = focusPoint;
            // Passing false keeps the camera's local values, so the offset set in ApplyTransform
            // is measured from the pivot.
            transform.SetParent(pivot, false);
            yaw = 0f;
            ApplyTransform();
        }

        private void Update()
        {
            if (!RtsGameplayUiGate.InputAllowed)
                return;
            if (pivot == null)
                return;

            var horizontal = Input.GetAxisRaw("Horizontal");
            var vertical = Input.GetAxisRaw("Vertical");

            // Edge scrolling is skipped while the cursor is over the minimap, so the view does not
            // pan when pointing there.
            if (!RtsMinimap.IsScreenPointInside(Input.mousePosition))
            {
                if (Input.mousePosition.x <= edgeScrollBorder) horizontal -= 1f;
                if (Input.mousePosition.x >= Screen.width - edgeScrollBorder) horizontal += 1f;
                if (Input.mousePosition.y <= edgeScrollBorder) vertical -= 1f;
                if (Input.mousePosition.y >= Screen.height - edgeScrollBorder) vertical += 1f;
            }

            var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            var right = Vector3.Cross(Vector3.up, forward).normalized;
            // Normalizing keeps diagonal or combined key-plus-edge input at the same speed as a
            // single direction; with no input the vector stays zero.
            var movement = (right * horizontal + forward * vertical).normalized;
            pivot.position += movement * (moveSpeed * Time.deltaTime);

            if (Input.GetKey(KeyCode.Q)) yaw -= rotateSpeed * Time.deltaTime;
            if (Input.GetKey(KeyCode.E)) yaw += rotateSpeed * Time.deltaTime;
            if (Input.GetKeyDown(KeyCode.Home)) FocusAt(ThreeKingdomsMapController.PlayerCapitalCenter);
            HandleBookmarks();

            // Scrolling up lowers the height, which zooms in; a delta of 1 at 150 speed over a
            // 0.02 s frame drops height by 3 before clamping.
            height = Mathf.Clamp(height - Input.mouseScrollDelta.y * zoomSpeed * Time.deltaTime, zoomLimits.x, zoomLimits.y);
            pivot.position = new Vector3(
                Mathf.Clamp(pivot.position.x, mapCenter.x - mapLimits.x, mapCenter.x + mapLimits.x),
                0f,
                Mathf.Clamp(pivot.position.z, mapCenter.z - mapLimits.y, mapCenter.z + mapLimits.y));

            ApplyTransform();
        }

        public void FocusWorldPoint(Vector3 worldPoint)
        {
            if (pivot == null)
                return;

            FocusAt(worldPoint);
            BookmarkStatus = "Focused alert target";
        }

        private void HandleBookmarks()
        {
            var save = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            var recall = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            for (int slot = 6; slot <= 8; slot++)
            {
                // Adding slot to Alpha0 selects the Alpha6 to Alpha8 keys.
                if (!Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha0 + slot)))
                    continue;

                // Control is checked first, so holding both modifiers saves instead of recalling.
                if (save)
                {
                    bookmarks[slot] = pivot.position;
                    BookmarkStatus = "Saved camera bookmark " + slot;
                }
                else if (recall && bookmarks.TryGetValue(slot, out var bookmark))
                {
                    FocusAt(bookmark);
                    BookmarkStatus = "Recalled camera bookmark " + slot;
                }
                else if (recall)
                {
                    BookmarkStatus = "Camera bookmark " + slot + " is empty";
                }
            }
        }

        public void FocusAt(Vector3 worldPosition)
        {
            if (pivot == null)
                return;

            pivot.position = new Vector3(
                Mathf.Clamp(worldPosition.x, mapCenter.x - mapLimits.x, mapCenter.x + mapLimits.x),
                0f,
                Mathf.Clamp(worldPosition.z, mapCenter.z - mapLimits.y, mapCenter.z + mapLimits.y));
        }

        public void SetMapBounds(Vector3 center, Vector2 halfSize, bool focusNow = false)
        {
            mapCenter = new Vector3(center.x, 0f, center.z);
            // The floor of 8 keeps a usable range even when a tiny or negative half-size is
            // passed.
            mapLimits = new Vector2(
                Mathf.Max(8f, halfSize.x),
                Mathf.Max(8f, halfSize.y));
            if (focusNow)
                FocusAt(mapCenter);
        }

        public Vector3 MapCenter => mapCenter;
        public Vector2 MapHalfSize => mapLimits;

        private void ApplyTransform()
        {
            pivot.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The camera sits height units above and 0.72 times that behind the pivot; at height
            // 20 that is (0, 20, -14.4), looking down at 55 degrees.
            transform.localPosition = new Vector3(0f, height, -height * 0.72f);
            transform.localRotation = Quaternion.Euler(55f, 0f, 0f);
        }
    }
}
