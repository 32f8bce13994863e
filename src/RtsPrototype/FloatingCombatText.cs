/*
 * Draws a short-lived label that rises from a world point. Show spawns a GameObject carrying it,
 * Update moves and destroys it, and OnGUI projects it through the main camera.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FloatingCombatText : MonoBehaviour
    {
        private string message;
        private Color color;
        private float createdAt;
        private Vector3 worldPosition;
        private GUIStyle style;

        public static void Show(Vector3 position, string text, Color textColor)
        {
            var go = new GameObject("Floating Combat Text");
            var instance = go.AddComponent<FloatingCombatText>();
            instance.message = text;
            instance.color = textColor;
            instance.createdAt = Time.unscaledTime;
            instance.worldPosition = position;
        }

        private void Update()
        {
            // Unscaled time keeps it rising and expiring after 1.1 seconds even when
            // Time.timeScale is 0.
            worldPosition += Vector3.up * (0.75f * Time.unscaledDeltaTime);
            if (Time.unscaledTime - createdAt > 1.1f) Destroy(gameObject);
        }

        private void OnGUI()
        {            if (!RtsGameplayUiGate.Visible) return;
            var camera = Camera.main;
            if (camera == null) return;
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            // Non-positive z means the point is behind the camera.
            if (screen.z <= 0f) return;
            if (style == null)
            {
                // Built lazily because GUI.skin is only usable inside OnGUI.
                style = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            }
            style.normal.textColor = color;
            // GUI y runs top-down while screen y runs bottom-up, hence the flip; the offsets
            // centre the 90 by 24 box.
            GUI.Label(new Rect(screen.x - 45f, Screen.height - screen.y - 12f, 90f, 24f), message, style);
        }
    }
}
