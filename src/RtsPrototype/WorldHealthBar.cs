/*
 * Builds a world-space health bar from two collider-free cubes under one root and keeps it turned
 * toward the main camera. Attach creates the objects and returns the component. SetNormalized
 * resizes and recolours the fill. Both setters apply the same rule: the bar is shown only while
 * selected or below full health.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class WorldHealthBar : MonoBehaviour
    {
        Transform fill;
        /// <summary>
        /// The bar starts at full health, and the visibility rule counts anything below 0.999 as
        /// damaged.
        /// </summary>
        float normalized = 1f;
        float fullWidth;
        bool selectedVisible;
        public static WorldHealthBar Attach(Transform owner, float height, float width)
        {
            GameObject root = new GameObject("Health Bar");
            root.transform.SetParent(owner, false);
            root.transform.localPosition = new Vector3(0f, height, 0f);
            GameObject background = GameObject.CreatePrimitive(PrimitiveType.Cube);
            background.name = "Background"; background.transform.SetParent(root.transform, false);
            background.transform.localScale = new Vector3(width, 0.09f, 0.06f);
            background.GetComponent<Renderer>().material.color = new Color(0.12f, 0.04f, 0.04f);
            // The collider is removed so the cube takes no part in physics or raycasts.
            Object.Destroy(background.GetComponent<Collider>());
            GameObject filling = GameObject.CreatePrimitive(PrimitiveType.Cube);
            filling.name = "Fill"; filling.transform.SetParent(root.transform, false);
            // A negative local z puts the fill slightly toward the camera, so it draws over the
            // background.
            filling.transform.localPosition = new Vector3(0f, 0f, -0.04f);
            filling.transform.localScale = new Vector3(width * 0.96f, 0.055f, 0.05f);
            filling.GetComponent<Renderer>().material.color = new Color(0.15f, 0.9f, 0.2f);
            Object.Destroy(filling.GetComponent<Collider>());
            WorldHealthBar bar = root.AddComponent<WorldHealthBar>();
            bar.fill = filling.transform; bar.fullWidth = width * 0.96f;
            return bar;
        }
        public void SetNormalized(float value)
        {
            normalized = Mathf.Clamp01(value);
            if (fill == null) return;
            Vector3 size = fill.localScale; size.x = normalized * fullWidth; fill.localScale = size;
            // Offsetting by half the missing width keeps the left edge fixed. For width 1,
            // fullWidth is 0.96, and normalized 0.5 gives scale 0.48 at x -0.24, so the left edge
            // stays at -0.48.
            fill.localPosition = new Vector3((normalized - 1f) * fullWidth * 0.5f, 0f, -0.04f);
            fill.GetComponent<Renderer>().material.color = Color.Lerp(Color.red, Color.green, normalized);
            gameObject.SetActive(selectedVisible || normalized < 0.999f);
        }
        public void SetSelectedVisible(bool visible)
        {
            selectedVisible = visible;
            gameObject.SetActive(selectedVisible || normalized < 0.999f);
        }
        void LateUpdate()
        {
            Camera sceneCamera = Camera.main;
            // This runs only while the bar is active, because a hidden object gets no LateUpdate.
            if (sceneCamera != null) transform.rotation = sceneCamera.transform.rotation;
        }
    }
}
