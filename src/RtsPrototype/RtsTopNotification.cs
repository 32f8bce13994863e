/*
 * Keeps up to three notices, newest at index 0, on one component that is found or created on the
 * first Show call. Show drops any notice with the same text, stamps the new one with unscaled time
 * and enforces a 1.5 s minimum duration. Each GUI pass prunes expired notices and stacks the rest
 * downward from a top margin, oldest first. Each notice fades in over 0.18 s, fades out over the
 * last 38% of its life and pulses its outline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Large top-center notification text with a colored, pulsing outline.
    /// Used for important gameplay messages.
    /// </summary>
    public sealed class RtsTopNotification : MonoBehaviour
    {
        /// <summary>
        /// Static so that callers can use Show without a reference. It is resolved lazily inside
        /// Show.
        /// </summary>
        static RtsTopNotification instance;
        readonly List<Notice> notices = new List<Notice>();

        GUIStyle textStyle;
        GUIStyle upgradeSuccessStyle;
        GUIStyle upgradeFailureStyle;

        sealed class Notice
        {
            public string Text;
            public RtsNotificationType Type;
            public float CreatedAt;
            public float Duration;
        }

        /// <summary>
        /// Blank or whitespace-only messages are ignored. If no component is registered, the scene
        /// is searched first, and a new GameObject is created only if none is found.
        /// </summary>
        public static void Show(string message, RtsNotificationType type = RtsNotificationType.Info, float duration = 3.4f)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            if (instance == null)
            {
                instance = FindAnyObjectByType<RtsTopNotification>();
                if (instance == null)
                {
                    GameObject go = new GameObject("RTS Top Notifications");
                    instance = go.AddComponent<RtsTopNotification>();
                }
            }

            // Showing the same text again moves it to the front with a fresh timer instead of
            // adding a copy.
            instance.notices.RemoveAll(item => item == null || item.Text == message);
            // The duration is floored at 1.5 s, so a request for 0.5 s lasts 1.5 s.
            instance.notices.Insert(0, new Notice
            {
                Text = message,
                Type = type,
                CreatedAt = Time.unscaledTime,
                Duration = Mathf.Max(1.5f, duration)
            });

            // Anything older than the three newest notices is dropped.
            if (instance.notices.Count > 3)
                instance.notices.RemoveRange(3, instance.notices.Count - 3);
        }

        void Awake()
        {
            // A second component removes itself and leaves the first one registered.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible)
            {
                return;
            }

            // This early return comes before pruning, so expired notices are only removed while
            // notices are being drawn.
            if (notices.Count == 0) return;

            // A very low depth keeps notices above other IMGUI content.
            GUI.depth = -32000;
            EnsureStyle();

            notices.RemoveAll(item => item == null || Time.unscaledTime - item.CreatedAt >= item.Duration);

            // The top margin is 10.5% of screen height, clamped to 82–125. At 1080 px it is 113.4.
            float y = Mathf.Clamp(Screen.height * 0.105f, 82f, 125f);
            // Iterating from the end draws the oldest notice at the top, so the newest ends up
            // lowest.
            for (int i = notices.Count - 1; i >= 0; i--)
            {
                Notice item = notices[i];
                float age = Time.unscaledTime - item.CreatedAt;
                // life stays at 1 until 62% of the duration has passed, then falls linearly to 0.
                // With 3.4 s the fade starts at 2.108 s, and at 2.754 s life = 1 − 0.646 / 1.292 =
                // 0.5.
                float life = 1f - Mathf.Clamp01((age - item.Duration * 0.62f) / (item.Duration * 0.38f));
                float appear = Mathf.Clamp01(age / 0.18f);
                // Glow swings between 0.4 and 0.8 on a shared clock, so all notices pulse in step.
                float glow = 0.6f + Mathf.Sin(Time.unscaledTime * 7f) * 0.2f;

                Color color = GetColor(item.Type);
                color.a = life * appear;
                // The width is capped at 900 px and otherwise leaves 40 px on each side, centred.
                float width = Mathf.Min(900f, Screen.width - 80f);
                Rect rect = new Rect((Screen.width - width) * 0.5f, y, width, 44f);
                DrawGlowLabel(rect, item.Text, color, glow * life, item.Type);
                // Upgrade-success notices use a larger font, so their rows are spaced 52 px
                // instead of 46.
                y += item.Type == RtsNotificationType.BuildingUpgradeSuccess ? 52f : 46f;
            }
            GUI.color = Color.white;
        }

        void DrawGlowLabel(Rect rect, string message, Color color, float glow, RtsNotificationType type)
        {
            // Upgrade notices first get a white halo of eight copies at ±2 px. Every notice then
            // gets eight outline copies at ±3 px, and the main text is drawn last on top.
            bool upgradeMessage = type == RtsNotificationType.BuildingUpgradeSuccess || type == RtsNotificationType.BuildingUpgradeFailure;
            GUIStyle style = type == RtsNotificationType.BuildingUpgradeFailure ? upgradeFailureStyle : type == RtsNotificationType.BuildingUpgradeSuccess ? upgradeSuccessStyle : textStyle;
            if (upgradeMessage)
            {
                Color white = Color.white;
                white.a = color.a * Mathf.Clamp01(0.72f + glow * 0.28f);
                GUI.color = white;
                for (int dx = -2; dx <= 2; dx += 2)
                    for (int dy = -2; dy <= 2; dy += 2)
                        if (dx != 0 || dy != 0) GUI.Label(new Rect(rect.x + dx, rect.y + dy, rect.width, rect.height), message, style);
            }
            // The outline is the text colour taken 35% of the way from black, with alpha scaled by
            // glow so it pulses.
            Color outline = Color.Lerp(Color.black, color, 0.35f);
            outline.a = color.a * Mathf.Clamp01(glow);
            GUI.color = outline;

            for (int dx = -3; dx <= 3; dx += 3)
                for (int dy = -3; dy <= 3; dy += 3)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(rect.x + dx, rect.y + dy, rect.width, rect.height), message, style);

            GUI.color = color;
            GUI.Label(rect, message, style);
        }

        void EnsureStyle()
        {
            // All three styles are built together, gated on textStyle. Their font sizes come from
            // Screen.height at that moment, so 1080 px gives round(34.8) = 35 for the normal
            // style.
            if (textStyle != null) return;
            textStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 31f), 24, 38),
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
            upgradeSuccessStyle = new GUIStyle(textStyle)
            {
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 27f), 28, 44),
                fontStyle = FontStyle.Bold
            };
            upgradeFailureStyle = new GUIStyle(textStyle)
            {
                fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 34f), 22, 34),
                fontStyle = FontStyle.BoldAndItalic
            };
        }

        /// <summary>
        /// Info and any other unlisted type get cyan.
        /// </summary>
        static Color GetColor(RtsNotificationType type)
        {
            switch (type)
            {
                case RtsNotificationType.Error: return new Color(1f, 0.18f, 0.12f);
                case RtsNotificationType.Warning: return new Color(1f, 0.66f, 0.12f);
                case RtsNotificationType.Success: return new Color(0.28f, 1f, 0.42f);
                case RtsNotificationType.AgeUp: return new Color(1f, 0.82f, 0.2f);
                case RtsNotificationType.BuildingUpgradeSuccess: return new Color(0.2f, 1f, 0.48f);
                case RtsNotificationType.BuildingUpgradeFailure: return new Color(1f, 0.22f, 0.12f);
                default: return new Color(0.25f, 0.85f, 1f);
            }
        }
    }
}
