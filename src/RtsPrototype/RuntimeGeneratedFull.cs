/*
 * Two independent behaviours live here: an F8 window that lists what the multimap strategic AI
 * last did and its leading plans, and a music controller that synthesises a looping soundtrack
 * sample by sample. The music controller is a singleton that keeps its enabled flag, volume and
 * track choice in PlayerPrefs. Those values are read in Awake and Start and written whenever the
 * panel or the public setters change them. The audio callback reads trackIndex and sampleFrame,
 * and SelectTrack and OnAudioSetPosition reset them. Other code can ask IsScreenPointInside
 * whether a screen point falls on the panel.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMultiMapWarAiHudV34 : MonoBehaviour
    {
        private bool open;
        private Rect rect = new Rect(690, 85, 500, 390);
        private void Update()
        {
            // The key is read only while gameplay input is allowed, so F8 typed while input is
            // blocked does not toggle the window.
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F8))
                open = !open;
        }
        private void OnGUI()
        {
            // The window is drawn only when it is open, the gameplay UI is visible and the match
            // is in multimap mode.
            if (!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            GUI.depth = -19020;
            // GUI.Window needs an id unique among windows. Assigning the returned rect back keeps
            // the position the user dragged to.
            rect = GUI.Window(340034, rect, Draw, "QUÂN TÌNH MULTIMAP • F8");
        }
        private void Draw(int id)
        {
            RtsMultiMapWarAiV34 ai = RtsMultiMapWarAiV34.Instance;
            // DragWindow is still called on this path so the placeholder window stays movable.
            if (ai == null) { GUILayout.Label("AI chiến lược chưa sẵn sàng."); GUI.DragWindow(); return; }
            GUILayout.Label("Hành động gần nhất: " + (string.IsNullOrEmpty(ai.LastAction) ? "Chưa có" : ai.LastAction));
            GUILayout.Space(5);
            // Take(9) shows at most the first nine plans, in the order ai.Plans yields them.
            foreach (RtsMultiMapWarAiV34.AiPlan plan in ai.Plans.Take(9))
                GUILayout.Label(string.Format("{0} • {1} → {2} • {3} • {4:0.0}", plan.Kind, plan.From, plan.To, plan.Reason, plan.Score));
            // Only the top 25-pixel strip acts as the drag handle, so the labels below it do not
            // start a drag.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
    public sealed class RtsMusicController : MonoBehaviour
    {
        /// <summary>
        /// Melody entries index Pentatonic, and a negative entry is a rest. Tempo is in beats per
        /// minute, RootMidi is a MIDI note number, and Energy scales the drum and picks the lead's
        /// decay rate.
        /// </summary>
        private sealed class Track
        {
            public readonly string Name;
            public readonly float Tempo;
            public readonly int RootMidi;
            public readonly int[] Melody;
            public readonly float Energy;
            public Track(string name,float tempo,int rootMidi,float energy,params int[] melody)
            { Name=name;Tempo=tempo;RootMidi=rootMidi;Energy=energy;Melody=melody; }
        }
        /// <summary>
        /// Each track has sixteen melody steps. The third track, at 112 bpm with energy 1, is the
        /// only one above 0.8, so only its lead notes use the faster decay.
        /// </summary>
        private static readonly Track[] Tracks = new[]
        {
            new Track("Hào Khí Tam Quốc",88f,50,.78f,0,2,4,2,0,-1,3,4,5,4,2,0,2,-1,0,-1),
            new Track("Cổ Thành Tĩnh Lặng",64f,48,.38f,0,-1,2,-1,3,2,0,-1,4,-1,3,2,0,-1,-1,-1),
            new Track("Xích Bích Xuất Quân",112f,52,1f,0,0,3,4,5,4,3,2,0,2,4,5,4,3,2,0)
        };
        /// <summary>
        /// Semitone offsets above the root. An index of 6 or more wraps through the modulo in
        /// OnAudioRead.
        /// </summary>
        private static readonly int[] Pentatonic = { 0, 2, 5, 7, 9, 12 };
        /// <summary>
        /// The same rate sizes the clip and converts sampleFrame to seconds, so both must agree.
        /// </summary>
        private const int SampleRate = 22050;
        private const string EnabledKey = "RTS.Music.Enabled";
        private const string VolumeKey = "RTS.Music.Volume";
        private const string TrackKey = "RTS.Music.Track";
        private AudioSource source;
        private AudioClip streamClip;
        private int trackIndex;
        /// <summary>
        /// Counts stereo frames, not array elements. OnAudioRead advances it once per pair of
        /// samples.
        /// </summary>
        private long sampleFrame;
        private bool panelOpen;
        private Rect panelRect;
        private Rect toggleRect;
        private GUIStyle titleStyle;
        private GUIStyle trackStyle;

        public static RtsMusicController Instance { get; private set; }

        public string CurrentTrackName => Tracks[Mathf.Clamp(trackIndex, 0, Tracks.Length - 1)].Name;
        public bool IsPlaying => source != null && source.isPlaying;
        /// <summary>
        /// Before Awake has created the source, this falls back to the saved value with a 0.42
        /// default.
        /// </summary>
        public float MusicVolume => source != null ? source.volume : Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, .42f));
        public bool MusicEnabled => PlayerPrefs.GetInt(EnabledKey, 1) != 0;

        public void SetMusicVolume(float value)
        {
            value = Mathf.Clamp01(value);
            if (source != null) source.volume = value;
            PlayerPrefs.SetFloat(VolumeKey, value);
            PlayerPrefs.Save();
        }

        public void SetMusicEnabled(bool enabled) { SetEnabled(enabled); }
        public void TogglePanel() { panelOpen = !panelOpen; }
        public void ToggleMute() { SetEnabled(!MusicEnabled); }
        public bool IsPanelOpen => panelOpen;

        private void Awake()
        {
            // A duplicate removes only its own component, which leaves its GameObject and the
            // first instance untouched.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            trackIndex = Mathf.Clamp(PlayerPrefs.GetInt(TrackKey, 0), 0, Tracks.Length - 1);
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.priority = 32;
            source.volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, .42f));
            // The clip is 48 seconds long with two channels. Because it is created as a stream,
            // its samples come from OnAudioRead instead of being stored up front.
            streamClip = AudioClip.Create("Tam Quoc Procedural Soundtrack", SampleRate * 48, 2, SampleRate, true, OnAudioRead, OnAudioSetPosition);
            source.clip = streamClip;
        }
        private void Start()
        {
            // Music starts only if it was not saved as disabled; a missing key counts as enabled.
            if (PlayerPrefs.GetInt(EnabledKey, 1) != 0) source.Play();
        }
        private void Update()
        {
            // Hiding the gameplay UI also closes the panel, so it is closed when the UI returns.
            if (!RtsGameplayUiGate.Visible)
                panelOpen = false;
        }
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The clip was created at runtime, so it is destroyed together with the controller.
            if (streamClip != null) Destroy(streamClip);
        }
        /// <summary>
        /// Converts from screen space, where y grows upward, to GUI space, where y grows downward.
        /// toggleRect is reset to Rect.zero every OnGUI and contains no point, so in practice only
        /// the open panel counts.
        /// </summary>
        public static bool IsScreenPointInside(Vector2 screenPoint)
        {
            if (Instance == null) return false;
            Vector2 guiPoint = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            return Instance.toggleRect.Contains(guiPoint) || (Instance.panelOpen && Instance.panelRect.Contains(guiPoint));
        }
        private void SelectTrack(int index)
        {
            // Wraps both ways. With three tracks, -1 becomes (−1+3)%3 = 2 and 3 becomes 0. This
            // holds for any index not below -Length.
            trackIndex = (index + Tracks.Length) % Tracks.Length;
            // Resetting both counters starts the new melody from its first step.
            sampleFrame = 0;
            if (source != null) source.timeSamples = 0;
            PlayerPrefs.SetInt(TrackKey, trackIndex);
            PlayerPrefs.Save();
        }
        private void SetEnabled(bool enabled)
        {
            // Before Awake nothing is played and nothing is saved.
            if (source == null) return;
            if (enabled) { if (!source.isPlaying) source.Play(); }
            else source.Pause();
            PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            EnsureStyles();
            GUI.depth = -32000;
            toggleRect = Rect.zero;
            if (!panelOpen) return;
            // On a 1920-pixel-wide screen px is 1586, within the range 8 to 1602. On a 300-pixel
            // screen both bounds are 8, so the panel pins to the left edge.
            float px = Mathf.Clamp(Screen.width - 334f, 8f, Mathf.Max(8f, Screen.width - 318f));
            panelRect = new Rect(px, 124, 316, 274);
            GUI.color = new Color(.025f, .025f, .02f, .96f);
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            GUI.color = new Color(.95f, .68f, .18f);
            DrawBorder(panelRect, 2);
            GUI.color = Color.white;
            GUI.Label(new Rect(panelRect.x + 14, panelRect.y + 9, 240, 28), "NHẠC NỀN TAM QUỐC", titleStyle);
            // Closing returns at once, so the rest of the panel is not drawn this frame.
            if (GUI.Button(new Rect(panelRect.xMax - 42, panelRect.y + 7, 30, 26),
                RtsUiIconRegistry.Content(UiIconId.Close, "Đóng trình phát nhạc", "X")))
            { panelOpen = false; return; }
            float y = panelRect.y + 44;
            for (int i = 0; i < Tracks.Length; i++)
            {
                bool selected = i == trackIndex;
                GUI.color = selected ? new Color(.95f, .68f, .18f) : Color.white;
                GUIContent trackItem = RtsUiIconRegistry.ContentWithText(
                    selected ? UiIconId.Information : UiIconId.Resource,
                    (selected ? "ĐANG PHÁT • " : "") + Tracks[i].Name,
                    selected ? "Bài đang phát" : "Phát bài này");
                if (GUI.Button(new Rect(panelRect.x + 14, y, panelRect.width - 28, 34), trackItem, trackStyle))
                    SelectTrack(i);
                // With 39 pixels per row, the three tracks take 117 pixels below the 44-pixel
                // header.
                y += 39;
            }
            GUI.color = Color.white;
            bool playing = IsPlaying;
            // The label shows the current state, and a click flips it through SetEnabled, which
            // also saves it.
            if (GUI.Button(new Rect(panelRect.x + 14, y + 3, 90, 32),
                playing ? RtsUiIconRegistry.ContentWithText(UiIconId.Stop, "TẠM DỪNG", "Tạm dừng nhạc") :
                          RtsUiIconRegistry.ContentWithText(UiIconId.Resume, "PHÁT", "Phát nhạc")))
                SetEnabled(!playing);
            if (GUI.Button(new Rect(panelRect.x + 110, y + 3, 90, 32),
                RtsUiIconRegistry.ContentWithText(UiIconId.Previous, "BÀI TRƯỚC", "Chuyển bài trước")))
                SelectTrack(trackIndex - 1);
            if (GUI.Button(new Rect(panelRect.x + 206, y + 3, 96, 32),
                RtsUiIconRegistry.ContentWithText(UiIconId.Next, "BÀI SAU", "Chuyển bài sau")))
                SelectTrack(trackIndex + 1);
            y += 44;
            GUI.Label(new Rect(panelRect.x + 14, y, 76, 22), "ÂM LƯỢNG");
            float oldVolume = source != null ? source.volume : 0;
            float newVolume = GUI.HorizontalSlider(new Rect(panelRect.x + 92, y + 6, 166, 18), oldVolume, 0, 1);
            GUI.Label(new Rect(panelRect.x + 264, y, 38, 22), Mathf.RoundToInt(newVolume * 100) + "%");
            // Saving only on a real change keeps PlayerPrefs.Save from running every GUI event.
            if (source != null && !Mathf.Approximately(oldVolume, newVolume))
            {
                source.volume = newVolume;
                PlayerPrefs.SetFloat(VolumeKey, newVolume);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// data is interleaved left/right. t is time in seconds, step is the beat number and p is
        /// the fraction through the current beat. At 88 bpm a beat lasts about 0.682 s, so t = 1.5
        /// gives step 2 and p ≈ 0.2.
        /// </summary>
        private void OnAudioRead(float[] data)
        {
            Track track = Tracks[Mathf.Clamp(trackIndex, 0, Tracks.Length - 1)];
            double beat = 60.0 / track.Tempo;
            for (int i = 0; i < data.Length; i += 2)
            {
                double t = sampleFrame / (double)SampleRate;
                int step = (int)(t / beat);
                double p = t / beat - step;
                int noteIndex = track.Melody[step % track.Melody.Length];
                double bassFrequency = MidiToFrequency(track.RootMidi);
                // Root tone plus a quieter tone at 1.5 times the root frequency.
                double bass = (Math.Sin(t * bassFrequency * Math.PI * 2) * .055) + (Math.Sin(t * bassFrequency * 1.5 * Math.PI * 2) * .028);
                double lead = 0;
                if (noteIndex >= 0)
                {
                    // One octave above the root. For root 50 and melody entry 2, Pentatonic[2] = 5
                    // gives MIDI 67, about 392 Hz.
                    double frequency = MidiToFrequency(track.RootMidi + Pentatonic[noteIndex % Pentatonic.Length] + 12);
                    // The lead restarts loud at each beat and decays as p approaches 1.
                    double envelope = Math.Exp(-p * (track.Energy > .8f ? 5.8 : 4.2));
                    lead = (Math.Sin(t * frequency * Math.PI * 2) + (.34 * Math.Sin(t * frequency * 2 * Math.PI * 2))) * envelope * .115;
                }
                double drumEnvelope = Math.Exp(-p * 18);
                // Every fourth step uses a 72 Hz hit and the other steps use 110 Hz, each decaying
                // sharply within the beat.
                double drum = Math.Sin(t * ((step % 4 == 0) ? 72 : 110) * Math.PI * 2) * drumEnvelope * .055 * track.Energy;
                double pad = Math.Sin(t * (bassFrequency * 3) * Math.PI * 2 + Math.Sin(t * .21)) * .012;
                // Limits the summed voices to ±0.8 before they reach the output.
                float sample = (float)Mathf.Clamp((float)(bass + lead + drum + pad), -.8f, .8f);
                data[i] = sample;
                // The right channel is slightly quieter. The bounds check covers an odd-length
                // buffer.
                if (i + 1 < data.Length) data[i + 1] = sample * .96f;
                sampleFrame++;
            }
        }
        private void OnAudioSetPosition(int position)
        {
            // Seeks or loops hand in a frame position, which keeps the melody aligned with
            // playback.
            sampleFrame = position;
        }
        private static double MidiToFrequency(int midi)
        {
            // MIDI 69 maps to 440 Hz and each semitone multiplies by 2^(1/12), so MIDI 50 gives
            // about 146.8 Hz.
            return 440 * Math.Pow(2, (midi - 69) / 12.0);
        }
        private void EnsureStyles()
        {
            // The styles are built lazily inside OnGUI because they copy GUI.skin.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = new Color(.98f, .76f, .26f);
            trackStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 8, 4, 4) };
        }
        /// <summary>
        /// Draws four strips inside the rect's edges, coloured by the current GUI.color.
        /// </summary>
        private static void DrawBorder(Rect rect, float thickness)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);
        }
    }
}
