/*
 * Draws a dark dock holding three fixed-size buttons anchored to the top-right corner on each GUI
 * pass: help, music and settings. Help toggles the guide overlay and settings opens the settings
 * window. A single press on the music button toggles the music panel and a quick second press
 * toggles mute. Hover tooltips are drawn after the buttons.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Top-right utility bar.
    /// Order: Help, Music, Settings.
    /// </summary>
    public sealed class RtsTopRightUtilityBar : MonoBehaviour
    {
        GUIStyle icon;
        /// <summary>
        /// The -10 start means the first press can never count as a double click.
        /// </summary>
        float lastSpeakerClick = -10f;
        const float DoubleClickSeconds = 0.32f;

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible)
            {
                return;
            }

            // A very low depth keeps the dock above other IMGUI content.
            GUI.depth = -930000;

            if (icon == null)
            {
                icon = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 20,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            const float buttonSize = 42f;
            const float gap = 6f;
            const float right = 18f;
            const float top = 14f;

            // x is the left edge of the first button. At 1920 px wide it is 1920 − 18 − 126 − 12 =
            // 1764.
            float x = Screen.width - right - buttonSize * 3f - gap * 2f;

            // The dock pads 7 px on both sides and 6 px above and below the buttons.
            Rect dock = new Rect(
                x - 7f,
                top - 6f,
                buttonSize * 3f + gap * 2f + 14f,
                buttonSize + 12f
            );

            Color oldColor = GUI.color;
            GUI.color = new Color(0.025f, 0.022f, 0.018f, 0.97f);
            GUI.DrawTexture(dock, Texture2D.whiteTexture);
            GUI.color = oldColor;

            if (GUI.Button(
                    new Rect(x, top, buttonSize, buttonSize),
                    RtsUiIconRegistry.Content(UiIconId.Help, RtsUiIconRegistry.Tooltip("Trợ giúp", "F1"), "?"),
                    icon))
            {
                RtsGameGuideOverlay.Instance?.Toggle();
            }

            Rect musicRect =
                new Rect(x + buttonSize + gap, top, buttonSize, buttonSize);

            // The glyph follows MusicEnabled, while the icon and tooltip follow IsPlaying, so they
            // can differ.
            string speakerLabel =
                RtsMusicController.Instance != null &&
                RtsMusicController.Instance.MusicEnabled
                    ? "♪"
                    : "×";

            if (GUI.Button(
                    musicRect,
                    RtsUiIconRegistry.Content(
                        RtsMusicController.Instance != null && RtsMusicController.Instance.IsPlaying ? UiIconId.Speaker : UiIconId.Mute,
                        RtsMusicController.Instance != null && RtsMusicController.Instance.IsPlaying ? "Tạm dừng nhạc" : "Phát nhạc",
                        speakerLabel),
                    icon))
            {
                float now = Time.unscaledTime;
                // Any two presses within 0.32 s count, with no per-target check. The first press
                // has already toggled the panel, so a double click toggles the panel and then
                // mute.
                bool doubleClick =
                    now - lastSpeakerClick <= DoubleClickSeconds;

                lastSpeakerClick = now;

                if (doubleClick)
                    RtsMusicController.Instance?.ToggleMute();
                else
                    RtsMusicController.Instance?.TogglePanel();
            }

            if (GUI.Button(
                    new Rect(x + (buttonSize + gap) * 2f, top, buttonSize, buttonSize),
                    RtsUiIconRegistry.Content(UiIconId.Settings, RtsUiIconRegistry.Tooltip("Cài đặt", "ESC"), "SET"),
                    icon))
            {
                RtsUiWindowManager.Instance?.OpenSettingsFromDock();
            }
            // Called after all buttons so the tooltip draws above them.
            RtsUiIconRegistry.DrawHoverTooltip();
        }
    }
}
