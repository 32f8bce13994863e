/*
 * Keeps a short feed of recent game messages, showing at most six, each dropped 12 seconds after
 * it was added. The feed is drawn bottom-left above a show/hide button, and the button's state is
 * saved to PlayerPrefs. Nothing is drawn while RtsGameplayUiGate hides gameplay UI.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class GameEventLog : MonoBehaviour
    {
        sealed class Entry { public string Message; public float CreatedAt; }
        readonly List<Entry> entries = new List<Entry>();
        GUIStyle style;
        public static GameEventLog Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            // If the key was never saved, the default of 1 makes the feed visible.
            feedVisible = PlayerPrefs.GetInt(FeedVisibleKeyV24, 1) != 0;
        }
        public void Add(string message)
        {
            // Unscaled time keeps messages expiring while the game is paused or slowed.
            entries.Add(new Entry { Message = message, CreatedAt = Time.unscaledTime });
            // The oldest message is evicted once a seventh arrives.
            if (entries.Count > 6) entries.RemoveAt(0);
        }

        void Update() { entries.RemoveAll(entry => Time.unscaledTime - entry.CreatedAt > 12f); }

        const string FeedVisibleKeyV24 = "RTS.UI.EventFeed.Visible.V24";
        bool feedVisible = true;

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // The button is 78 wide while the feed shows and 128 wide for the longer label when it
            // is hidden.
            if (GUI.Button(new Rect(18f, Screen.height - 54f, feedVisible ? 78f : 128f, 28f), feedVisible ? "ẨN TIN" : "HIỆN THÔNG BÁO"))
            {
                feedVisible = !feedVisible;
                PlayerPrefs.SetInt(FeedVisibleKeyV24, feedVisible ? 1 : 0);
                PlayerPrefs.Save();
            }
            if (!feedVisible || entries.Count == 0) return;
            // The style is built lazily here because GUI.skin is only usable inside OnGUI.
            if (style == null)
                style = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, wordWrap = true };
            style.normal.textColor = new Color(1f, .88f, .48f);
            float width = Mathf.Min(560f, Screen.width * .38f), h = 34f;
            // With 3 entries at a height of 1080, rows start at 916, 950 and 984, so the last one
            // ends at 1016, just above the button at 1026.
            float y = Screen.height - 62f - entries.Count * h;
            foreach (Entry entry in entries)
            {
                Rect r = new Rect(18, y, width, h - 2);
                GUI.Box(r, GUIContent.none);
                GUI.Label(new Rect(r.x + 8, r.y + 3, r.width - 16, r.height - 6), "› " + entry.Message, style);
                y += h;
            }
        }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
