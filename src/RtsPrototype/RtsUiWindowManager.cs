/*
 * Keeps the layout of the HUD windows in PlayerPrefs and draws the Escape settings modal, which
 * pauses the game while it is open. Each window is stored under "RTS.UI.<field>.<key>", where the
 * field is its position, size, visibility, lock or dock side. Panels call the static helpers from
 * their own OnGUI: GetRect reads and clamps the stored rectangle and adds any running slide
 * animation, then HandleWindow or HandleDrag turns mouse events into moves, resizes and edge
 * docking and writes the result back. Drag state and slide timers are static and shared by every
 * window, so only one move or resize runs at a time, and these values live on after the instance
 * is gone. Update opens and closes the modal on Escape. OnGUI draws the modal's tabs or its exit
 * confirmation. Presets copy the same keys to and from a "RTS.UI.Preset.<name>" namespace.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Singleton MonoBehaviour. Instance methods drive the settings modal, while most layout
    /// helpers are static and also work when no instance exists.
    /// </summary>
    public sealed class RtsUiWindowManager : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so the last instance to wake wins. OnDestroy clears it only if it still
        /// points at the instance being destroyed.
        /// </summary>
        public static RtsUiWindowManager Instance { get; private set; }

        public bool SettingsOpen { get; private set; }
        /// <summary>
        /// Returns false when no manager exists, so callers can query it without a null check.
        /// </summary>
        public static bool IsSettingsOpen => Instance != null && Instance.SettingsOpen;
        /// <summary>
        /// Defaults to enabled (1) when the key has never been written. The locked flag below
        /// defaults to unlocked (0). Both setters flush to disk at once.
        /// </summary>
        public static bool FloatDockEnabled => PlayerPrefs.GetInt("RTS.UI.FloatDock.Enabled", 1) != 0;
        public static void SetFloatDockEnabled(bool value) { PlayerPrefs.SetInt("RTS.UI.FloatDock.Enabled", value ? 1 : 0); PlayerPrefs.Save(); }
        public static bool FloatDockLocked => PlayerPrefs.GetInt("RTS.UI.FloatDock.Locked", 0) != 0;
        public static void SetFloatDockLocked(bool value) { PlayerPrefs.SetInt("RTS.UI.FloatDock.Locked", value ? 1 : 0); PlayerPrefs.Save(); }
        /// <summary>
        /// Window keys, used as suffixes of PlayerPrefs names. For example, Help's visibility lives
        /// at "RTS.UI.Visible.help".
        /// </summary>
        public const string Help = "help";
        public const string Recruitment = "recruitment";
        public const string PeacefulTest = "peaceful_test";
        public const string Hero = "hero";
        public const string HeroRoster = "hero_roster";
        public const string HeroArmy = "hero_army";
        public const string Strategem = "strategem";
        public const string CityDefense = "city_defense";
        public const string Convoy = "convoy";
        public const string NationStrategy = "nation_strategy";

        /// <summary>
        /// Keys, Labels and Defaults are parallel ten-entry arrays indexed together by
        /// DrawOptionTab and ResetLayout. A new window must be added at the same index in all
        /// three.
        /// </summary>
        static readonly string[] Keys = { Help, Recruitment, PeacefulTest, Hero, HeroRoster, HeroArmy, Strategem, CityDefense, Convoy, NationStrategy };
        static readonly string[] Labels = {
            "Bảng chỉ huy / Hướng dẫn [F1]",
            "Trung tâm lệnh / Mua lính / Xây dựng",
            "Peaceful Test",
            "Thông tin Võ tướng",
            "Danh sách / Chiêu mộ Võ tướng",
            "Quân đoàn Võ tướng [F4]",
            "Quân sư • Kế sách",
            "Phòng thủ thành [F9]",
            "Thái Thương • Vận lương",
            "Quốc gia • Lãnh thổ • Mưu lược"
        };
        /// <summary>
        /// Default visibility per key, in the same order as Keys. Help, hero_roster, strategem,
        /// city_defense and convoy start hidden, and the other five start shown.
        /// </summary>
        static readonly bool[] Defaults = { false, true, true, true, false, true, false, false, false, true };

        /// <summary>
        /// Holds the window key during a move, key + ":resize" during a resize, or
        /// "esc_settings_modal" for the modal. It is null when nothing is dragged. Because the
        /// field is static, a press on one window ends tracking of any other.
        /// </summary>
        static string draggingKey;
        /// <summary>
        /// For a move, this is the mouse position minus the window's top-left corner. For a resize,
        /// it is the distance from the mouse to the bottom-right corner.
        /// </summary>
        static Vector2 dragOffset;
        /// <summary>
        /// Measured against Time.unscaledTime, so slides still animate while the game is paused
        /// with timeScale 0.
        /// </summary>
        const float SlideDuration = 0.20f;
        const float DockPanelGap = 8f;
        /// <summary>
        /// A window released within this many pixels of the left or right screen edge is docked by
        /// HandleWindow.
        /// </summary>
        const float AutoDockDistance = 88f;
        /// <summary>
        /// An entry exists only while a window is sliding in or out, or while a closed window is
        /// waiting to be removed. IsVisible and ApplySlide remove entries lazily.
        /// </summary>
        static readonly Dictionary<string, SlideState> slideStates = new Dictionary<string, SlideState>();
        /// <summary>
        /// Starts at (0,0). OnGUI treats a rectangle with x and y both at or below zero as unplaced
        /// and centres it.
        /// </summary>
        Rect settingsRect = new Rect(0f, 0f, 760f, 680f);
        int settingsTab;
        /// <summary>
        /// Records whether the game was already paused when the modal opened, so closing the modal
        /// does not unpause a game the player paused on purpose.
        /// </summary>
        bool settingsWasPaused;
        Vector2 settingsScroll;
        string settingsStatus = "Sẵn sàng";
        /// <summary>
        /// While true, the modal shows the yes/no confirmation instead of the tabs. The surrender
        /// flag below chooses between the surrender text and outcome and the main-menu ones.
        /// </summary>
        bool showExitConfirmV164;

        bool surrenderConfirmV164;

        /// <summary>
        /// Built once by EnsureStyles. The internal styles and textures can be reached from
        /// elsewhere in the assembly.
        /// </summary>
        internal GUIStyle titleStyle;
        internal GUIStyle smallStyle;
        GUIStyle sectionStyle;
        GUIStyle goldWindowStyle;
        internal GUIStyle goldButtonStyle;
        GUIStyle tabStyle;
        internal GUIStyle selectedTabStyle;
        GUIStyle blackLabelStyle;
        GUIStyle parchmentLabelStyle;
        internal GUIStyle parchmentToggleStyle;
        GUIStyle valueLabelStyle;
        Texture2D goldWindowTexture;
        Texture2D goldButtonTexture;
        Texture2D goldButtonHoverTexture;
        Texture2D tabTexture;
        Texture2D tabSelectedTexture;
        internal Texture2D parchmentWindowTexture;
        Texture2D parchmentBodyTexture;
        internal Texture2D parchmentHeaderTexture;
        /// <summary>
        /// Also used as the side length of the resize grip in the bottom-right corner of each
        /// window.
        /// </summary>
        const float SnapDistance = 18f;

        /// <summary>
        /// Start time in unscaled seconds, and whether the window is sliding in (true) or out
        /// (false).
        /// </summary>
        private sealed class SlideState { public float startTime; public bool opening; }

        /// <summary>
        /// With no RtsBootstrap on the same GameObject, the manager marks itself DontDestroyOnLoad
        /// so it survives scene loads. Otherwise its lifetime follows the object it shares.
        /// </summary>
        void Awake()
        {
            Instance = this;
            var ownerBootstrap = GetComponent<RtsBootstrap>();
            if (ownerBootstrap == null)
            {
                // UI manager tự tồn tại trên object chỉ chứa script này.
                DontDestroyOnLoad(gameObject);
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// When the gameplay UI gate is hidden, an open modal is closed through SetSettingsOpen so
        /// any pause it caused is undone. Escape first dismisses a pending confirmation and only
        /// toggles the modal when none is showing.
        /// </summary>
        void Update()
        {
            if (!RtsGameplayUiGate.Visible)
            {
                if (SettingsOpen) SetSettingsOpen(false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (showExitConfirmV164)
                {
                    showExitConfirmV164 = false;
                    surrenderConfirmV164 = false;
                    return;
                }
                SetSettingsOpen(!SettingsOpen);
            }
        }

        public void OpenSettingsFromDock() => SetSettingsOpen(true);

        /// <summary>
        /// Does nothing if the state is already the requested one, so repeated calls never pause or
        /// unpause twice. Opening pauses only a started, running game. Closing unpauses only if the
        /// game was running before the modal opened. For example, if the player paused and then
        /// pressed Escape, settingsWasPaused is true and closing leaves the game paused.
        /// </summary>
        void SetSettingsOpen(bool open)
        {
            if (SettingsOpen == open) return;
            var flow = GameFlowController.Instance;
            if (open)
            {
                settingsWasPaused = flow != null && flow.IsPaused;
                SettingsOpen = true;
                if (flow != null && flow.IsStarted && !flow.IsPaused)
                    flow.SetPaused(true);
            }
            else
            {
                SettingsOpen = false;
                if (flow != null && flow.IsStarted && !settingsWasPaused)
                    flow.SetPaused(false);
            }
        }

        /// <summary>
        /// Writes SettingsOpen directly instead of calling SetSettingsOpen, so it never calls
        /// SetPaused. The static drag and slide state is cleared even when no instance exists,
        /// because those fields outlive the instance.
        /// </summary>
        public static void PrepareForMainMenuTransition()
        {
            if (Instance != null)
            {
                Instance.SettingsOpen = false;
                Instance.settingsWasPaused = false;
                Instance.settingsStatus = "Sẵn sàng";
                Instance.showExitConfirmV164 = false;
                Instance.surrenderConfirmV164 = false;
            }

            draggingKey = null;
            dragOffset = Vector2.zero;
            slideStates.Clear();
        }

        /// <summary>
        /// The stored wish only, with no slide or gate applied. The caller's default decides what
        /// an unset key means.
        /// </summary>
        static bool TargetVisible(string key, bool defaultValue = true) => PlayerPrefs.GetInt("RTS.UI.Visible." + key, defaultValue ? 1 : 0) != 0;
        /// <summary>
        /// Returns false whenever the gameplay UI gate is hidden. A window that is being closed
        /// still reports true for 0.2 s so its owner keeps drawing it while ApplySlide moves it off
        /// screen. After that, the expired entry is removed here.
        /// </summary>
        public static bool IsVisible(string key, bool defaultValue = true)
        {
            if (!RtsGameplayUiGate.Visible) return false;
            if (TargetVisible(key, defaultValue)) return true;
            if (slideStates.TryGetValue(key, out SlideState state) && !state.opening)
            {
                if (Time.unscaledTime - state.startTime < SlideDuration) return true;
                slideStates.Remove(key);
            }
            return false;
        }

        public static void SetVisible(string key, bool value)
        {
            // The opposite of the requested value is passed as the default, so an unset key is
            // always written: the readers' defaults differ (help is hidden unless set). While a
            // slide is running the call always proceeds and restarts the slide from the current time.
            if (TargetVisible(key, !value) == value && !slideStates.ContainsKey(key)) return;
            // The new slide starts from the current unscaled time. ApplySlide interpolates from
            // this start time for the next 0.2 s.
            PlayerPrefs.SetInt("RTS.UI.Visible." + key, value ? 1 : 0);
            slideStates[key] = new SlideState { startTime = Time.unscaledTime, opening = value };
            PlayerPrefs.Save();
        }
        /// <summary>
        /// A window that is still sliding out counts as visible, so toggling it during that time
        /// hides it again and restarts the slide-out.
        /// </summary>
        public static void Toggle(string key, bool defaultValue = true) => SetVisible(key, !IsVisible(key, defaultValue));

        /// <summary>
        /// A stored "left" or "right" wins. Otherwise the side comes from the fallback's centre.
        /// For example, on a 1920 px screen a fallback centred at x=700 gives "left" (700 &lt;
        /// 960).
        /// </summary>
        public static string GetDockSide(string key, Rect fallback)
        {
            string side = PlayerPrefs.GetString("RTS.UI.DockSide." + key, string.Empty);
            if (side == "left" || side == "right") return side;
            return fallback.center.x < Screen.width * 0.5f ? "left" : "right";
        }

        /// <summary>
        /// Any value other than "left" or "right" is ignored and nothing is written.
        /// </summary>
        public static void SetDockSide(string key, string side)
        {
            if (side != "left" && side != "right") return;
            PlayerPrefs.SetString("RTS.UI.DockSide." + key, side);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns the rectangle unchanged when no slide is running. Otherwise it moves only x,
        /// between a point 12 px beyond the dock-side screen edge and the stored x.
        /// </summary>
        static Rect ApplySlide(string key, Rect rect, Rect fallback)
        {
            if (!slideStates.TryGetValue(key, out SlideState state)) return rect;

            // t runs from 0 to 1 over SlideDuration. The cubic ease-out 1-(1-t)^3 moves fast at
            // first. For example, t=0.5 gives eased 0.875.
            float t = Mathf.Clamp01((Time.unscaledTime - state.startTime) / SlideDuration);
            float eased = 1f - Mathf.Pow(1f - t, 3f);
            float reveal = state.opening ? eased : 1f - eased;

            string side = GetDockSide(key, fallback);
            // Worked example: right side, 1920 px screen, stored x=1500, opening at t=0.5. hiddenX
            // is 1932, and x = 1932 + (1500-1932)*0.875 = 1554.
            float hiddenX = side == "left" ? -rect.width - 12f : Screen.width + 12f;
            rect.x = Mathf.Lerp(hiddenX, rect.x, reveal);

            // At the end of the slide an opening entry is dropped. A closing entry is dropped once
            // the stored flag is off; here that flag is read with a default of true.
            if (t >= 1f)
            {
                if (state.opening) slideStates.Remove(key);
                else if (!TargetVisible(key)) slideStates.Remove(key);
            }
            return rect;
        }

        /// <summary>
        /// Falls back field by field to the fallback rectangle for any value never stored. The
        /// clamped and slid result is not written back; only drags, resizes and docking store
        /// positions.
        /// </summary>
        public static Rect GetRect(string key, Rect fallback)
        {
            float x = PlayerPrefs.GetFloat("RTS.UI.X." + key, fallback.x);
            float y = PlayerPrefs.GetFloat("RTS.UI.Y." + key, fallback.y);
            float w = PlayerPrefs.GetFloat("RTS.UI.W." + key, fallback.width);
            float h = PlayerPrefs.GetFloat("RTS.UI.H." + key, fallback.height);
            Rect rect = new Rect(x, y, w, h);
            rect = ClampToScreen(rect);
            return ApplySlide(key, rect, fallback);
        }

        /// <summary>
        /// Must run inside OnGUI, because it reads Event.current. A left press inside the top
        /// strip, titleHeight tall, starts the move. Later MouseDrag events move the window. None
        /// of the events are consumed.
        /// </summary>
        public static Rect HandleDrag(string key, Rect rect, float titleHeight = 30f)
        {
            Event e = Event.current;
            if (e == null) return rect;

            Rect titleBar = new Rect(rect.x, rect.y, rect.width, titleHeight);
            if (e.type == EventType.MouseDown && e.button == 0 && titleBar.Contains(e.mousePosition))
            {
                draggingKey = key;
                dragOffset = e.mousePosition - new Vector2(rect.x, rect.y);
            }

            if (draggingKey == key)
            {
                if (e.type == EventType.MouseDrag || e.type == EventType.Repaint || e.type == EventType.Layout)
                {
                    Vector2 p = e.mousePosition;
                    if (e.type == EventType.MouseDrag)
                    {
                        // The stored offset keeps the window's corner at the same place relative
                        // to the cursor as at the press. The result is then clamped to the screen.
                        rect.x = p.x - dragOffset.x;
                        rect.y = p.y - dragOffset.y;
                        rect = ClampToScreen(rect);

                        // Snap/cánh cửa: thả gần mép trái/phải là dính sát, không sôi.
                        if (Mathf.Abs(rect.x) <= SnapDistance) rect.x = 0f;
                        // Snapping runs after clamping. For example, a 400 px wide window dragged
                        // to x=1510 on a 1920 px screen has xMax 1910, which is within 18 px of
                        // the edge, so x becomes 1520 and the window sits flush right.
                        if (Mathf.Abs(rect.y) <= SnapDistance) rect.y = 0f;
                        if (Mathf.Abs(rect.xMax - Screen.width) <= SnapDistance) rect.x = Screen.width - rect.width;
                        if (Mathf.Abs(rect.yMax - Screen.height) <= SnapDistance) rect.y = Screen.height - rect.height;

                        // Written on every drag event but flushed to disk only on release, below.
                        PlayerPrefs.SetFloat("RTS.UI.X." + key, rect.x);
                        PlayerPrefs.SetFloat("RTS.UI.Y." + key, rect.y);
                    }
                    // Không consume chuột trong lúc kéo: nếu LMB được dùng làm nút tắt mở UI thì nút vẫn ăn click.
                }
            }

            // The release is matched only against this key, so a release that ends another
            // window's drag is left to that window's own call.
            if (draggingKey == key && e.type == EventType.MouseUp)
            {
                draggingKey = null;
                PlayerPrefs.Save();
                // Không e.Use(): chạy lại script sau đó vẫn nhìn thấy MouseUp để xử lý pending action.
            }

            return rect;
        }

        /// <summary>
        /// Unlocked by default. HandleWindow skips moving, resizing and docking for a locked key.
        /// </summary>
        public static bool IsLocked(string key) => PlayerPrefs.GetInt("RTS.UI.Locked." + key, 0) != 0;
        public static void SetLocked(string key, bool value) { PlayerPrefs.SetInt("RTS.UI.Locked." + key, value ? 1 : 0); PlayerPrefs.Save(); }

        /// <summary>
        /// Same as GetRect, but width and height are re-read from storage, raised to the minimums,
        /// and the result is clamped again.
        /// </summary>
        public static Rect GetRect(string key, Rect fallback, float minWidth, float minHeight)
        {
            Rect r = GetRect(key, fallback);
            r.width = Mathf.Max(minWidth, PlayerPrefs.GetFloat("RTS.UI.W." + key, fallback.width));
            r.height = Mathf.Max(minHeight, PlayerPrefs.GetFloat("RTS.UI.H." + key, fallback.height));
            return ClampToScreen(r);
        }

        /// <summary>
        /// A full window handler: a move through HandleDrag, a resize from the 18 px grip, and
        /// auto-docking on release. Unlike moving, every resize event is consumed with Use so the
        /// window's contents do not react to it.
        /// </summary>
        public static Rect HandleWindow(string key, Rect rect, float titleHeight = 30f, float minWidth = 220f, float minHeight = 120f)
        {
            Event e = Event.current;
            if (e == null) return rect;

            bool locked = IsLocked(key);
            if (!locked) rect = HandleDrag(key, rect, titleHeight);

            Rect resizeGrip = new Rect(rect.xMax - SnapDistance, rect.yMax - SnapDistance, SnapDistance, SnapDistance);
            // A separate drag key lets HandleDrag's "draggingKey == key" test ignore resizes, so a
            // resize never also moves the window.
            string resizeKey = key + ":resize";
            if (!locked && e.type == EventType.MouseDown && e.button == 0 && resizeGrip.Contains(e.mousePosition))
            {
                draggingKey = resizeKey;
                // For example, with xMax 800 and the press at x=795, the offset is 5. The right
                // edge then stays 5 px to the right of the cursor throughout the resize.
                dragOffset = new Vector2(rect.xMax - e.mousePosition.x, rect.yMax - e.mousePosition.y);
                e.Use();
            }
            if (!locked && draggingKey == resizeKey && e.type == EventType.MouseDrag)
            {
                // Worked example: x=100, cursor at 600, offset 5 gives width 505. The width is
                // raised to minWidth (220 by default), then capped so the window ends at the
                // screen edge.
                rect.width = Mathf.Max(minWidth, e.mousePosition.x - rect.x + dragOffset.x);
                rect.height = Mathf.Max(minHeight, e.mousePosition.y - rect.y + dragOffset.y);
                rect.width = Mathf.Min(rect.width, Screen.width - rect.x);
                rect.height = Mathf.Min(rect.height, Screen.height - rect.y);
                PlayerPrefs.SetFloat("RTS.UI.W." + key, rect.width);
                PlayerPrefs.SetFloat("RTS.UI.H." + key, rect.height);
                e.Use();
            }
            // Not gated on the lock, so locking a window mid-resize still ends the resize on
            // release.
            if (draggingKey == resizeKey && e.type == EventType.MouseUp)
            {
                draggingKey = null;
                PlayerPrefs.Save();
                e.Use();
            }

            // This runs on any MouseUp while nothing is dragging, including the release that just
            // ended this panel's own move, which HandleDrag has already cleared. A panel that
            // already sits at its docked place is left alone.
            if (!locked && e.type == EventType.MouseUp && draggingKey == null)
            {
                // Left docking places x at 82 and records "left". Right docking places x at screen
                // width - 74 - 8 - width and records "right". For example, a 400 px window on a
                // 1920 px screen docks at x=1438. A window snapped to x=0 by a drag is moved to 82
                // on release.
                bool docked = false;
                if (rect.x <= AutoDockDistance && rect.x != 82f)
                {
                    SetDockSide(key, "left");
                    rect.x = 82f;
                    docked = true;
                }
                else if (rect.xMax >= Screen.width - AutoDockDistance && rect.x != Mathf.Max(0f, Screen.width - 74f - DockPanelGap - rect.width))
                {
                    SetDockSide(key, "right");
                    rect.x = Mathf.Max(0f, Screen.width - 74f - DockPanelGap - rect.width);
                    docked = true;
                }
                if (docked)
                {
                    // Docking can move the window, so it is clamped again and its new position is
                    // stored and flushed immediately.
                    rect = ClampToScreen(rect);
                    PlayerPrefs.SetFloat("RTS.UI.X." + key, rect.x);
                    PlayerPrefs.SetFloat("RTS.UI.Y." + key, rect.y);
                    PlayerPrefs.Save();
                }
            }
            return rect;
        }

        /// <summary>
        /// Copies the live layout into the named preset: only position and size fields that exist,
        /// visibility with unset keys saved as visible, dock sides that were set, float-dock orders
        /// and the dock lock.
        /// </summary>
        public static void SavePreset(string preset)
        {
            foreach (string k in Keys)
            {
                foreach (string prefix in new[] { "X", "Y", "W", "H" })
                {
                    string from = "RTS.UI." + prefix + "." + k;
                    if (PlayerPrefs.HasKey(from)) PlayerPrefs.SetFloat("RTS.UI.Preset." + preset + "." + prefix + "." + k, PlayerPrefs.GetFloat(from));
                }
                PlayerPrefs.SetInt("RTS.UI.Preset." + preset + ".Visible." + k, TargetVisible(k, true) ? 1 : 0);
                string side = PlayerPrefs.GetString("RTS.UI.DockSide." + k, string.Empty);
                if (!string.IsNullOrEmpty(side))
                    PlayerPrefs.SetString("RTS.UI.Preset." + preset + ".DockSide." + k, side);
            }
            foreach (string k in new[] { "LeftOrder", "RightOrder" })
            {
                string key = "RTS.UI.FloatDock." + k;
                if (PlayerPrefs.HasKey(key)) PlayerPrefs.SetString("RTS.UI.Preset." + preset + ".FloatDock." + k, PlayerPrefs.GetString(key));
            }
            PlayerPrefs.SetInt("RTS.UI.Preset." + preset + ".FloatDock.Locked", FloatDockLocked ? 1 : 0);

            // These nine entries are eight window keys plus "settings"; peaceful_test and
            // hero_roster are not in this list. The live per-item side keys are deleted here, not
            // copied into the preset.
            foreach (string k in new[] { Help, Strategem, CityDefense, Recruitment, NationStrategy, Convoy, Hero, HeroArmy, "settings" })
                PlayerPrefs.DeleteKey("RTS.UI.FloatDock.ItemSide." + k);

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Copies back only the keys the preset contains. An unknown preset name leaves the current
        /// layout as it is. slideStates is not touched, so visibility changes appear without a
        /// slide.
        /// </summary>
        public static void LoadPreset(string preset)
        {
            foreach (string k in Keys)
            {
                foreach (string prefix in new[] { "X", "Y", "W", "H" })
                {
                    string from = "RTS.UI.Preset." + preset + "." + prefix + "." + k;
                    if (PlayerPrefs.HasKey(from)) PlayerPrefs.SetFloat("RTS.UI." + prefix + "." + k, PlayerPrefs.GetFloat(from));
                }
                string visibleKey = "RTS.UI.Preset." + preset + ".Visible." + k;
                if (PlayerPrefs.HasKey(visibleKey)) PlayerPrefs.SetInt("RTS.UI.Visible." + k, PlayerPrefs.GetInt(visibleKey));
                string sideKey = "RTS.UI.Preset." + preset + ".DockSide." + k;
                if (PlayerPrefs.HasKey(sideKey)) PlayerPrefs.SetString("RTS.UI.DockSide." + k, PlayerPrefs.GetString(sideKey));
            }
            foreach (string k in new[] { "LeftOrder", "RightOrder" })
            {
                string key = "RTS.UI.Preset." + preset + ".FloatDock." + k;
                if (PlayerPrefs.HasKey(key)) PlayerPrefs.SetString("RTS.UI.FloatDock." + k, PlayerPrefs.GetString(key));
            }
            string lockedKey = "RTS.UI.Preset." + preset + ".FloatDock.Locked";
            if (PlayerPrefs.HasKey(lockedKey)) PlayerPrefs.SetInt("RTS.UI.FloatDock.Locked", PlayerPrefs.GetInt(lockedKey));

            PlayerPrefs.Save();
        }

        /// <summary>
        /// Deletes the float-dock settings and every per-window position, size, lock, dock side and
        /// "Docked" flag. It then resets other panels that keep their own state outside this window
        /// dictionary.
        /// </summary>
        public static void ResetLayout()
        {
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.LeftTop");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.RightTop");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.LeftCollapsed");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.RightCollapsed");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.Locked");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.LeftOrder");
            PlayerPrefs.DeleteKey("RTS.UI.FloatDock.RightOrder");
            foreach (string k in new[] { Help, Strategem, CityDefense, Recruitment, NationStrategy, Convoy, Hero, HeroArmy, "settings" })
                PlayerPrefs.DeleteKey("RTS.UI.FloatDock.ItemSide." + k);

            for (int i = 0; i < Keys.Length; i++)
            {
                string k = Keys[i];
                PlayerPrefs.DeleteKey("RTS.UI.Docked." + k);
                PlayerPrefs.DeleteKey("RTS.UI.X." + k);
                PlayerPrefs.DeleteKey("RTS.UI.Y." + k);
                PlayerPrefs.DeleteKey("RTS.UI.W." + k);
                PlayerPrefs.DeleteKey("RTS.UI.H." + k);
                PlayerPrefs.DeleteKey("RTS.UI.Locked." + k);
                PlayerPrefs.DeleteKey("RTS.UI.DockSide." + k);
                // Visibility is written explicitly from Defaults rather than deleted, so windows
                // such as Help stay hidden even for callers that read with the default of true.
                PlayerPrefs.SetInt("RTS.UI.Visible." + k, Defaults[i] ? 1 : 0);
            }
            slideStates.Clear();
            draggingKey = null;
            dragOffset = Vector2.zero;

            // Restore hidden Q-panels and legacy panels that are not part of the window dictionary.
            var qPanels = RtsQPanelSettingsV1.Instance;
            if (qPanels != null) qPanels.ResetHiddenState();

            RtsSoldier3DTestPanelV209.ResetPanelStateAndPosition();
            WorkerBuildMenuOverlay.ResetPanelState();
            if (RtsMainCommandPanel.Instance != null) RtsMainCommandPanel.Instance.SetExpanded(true);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Keeps at least 60 px of width and a 30 px strip at the top on screen. For example, a 400
        /// px window on a 1920×1080 screen is limited to x from -340 to 1860 and y from 0 to 1050.
        /// Narrower windows are limited to x from -width+60 to screen width minus their width.
        /// </summary>
        static Rect ClampToScreen(Rect rect)
        {
            float minVisible = Mathf.Min(60f, rect.width);
            float maxX = Mathf.Max(0f, Screen.width - minVisible);
            float maxY = Mathf.Max(0f, Screen.height - 30f);
            rect.x = Mathf.Clamp(rect.x, -rect.width + 60f, maxX);
            rect.y = Mathf.Clamp(rect.y, 0f, maxY);
            return rect;
        }

        /// <summary>
        /// Draws nothing unless the gameplay gate is visible and the modal is open. Styles are
        /// built before first use because EnsureStyles needs GUI.skin, which Unity only allows
        /// inside OnGUI.
        /// </summary>
        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !SettingsOpen) return;
            EnsureStyles();

            // On a 1920×1080 screen this gives x=580, y=max(18, 200)=200 and height min(680,
            // 1044)=680. A modal moved to the top-left corner, which sets both x and y to 0, is
            // re-centred on the next frame.
            if (settingsRect.x <= 0f && settingsRect.y <= 0f)
                settingsRect = new Rect((Screen.width - 760f) * 0.5f, Mathf.Max(18f, (Screen.height - 680f) * 0.5f), 760f, Mathf.Min(680f, Screen.height - 36f));

            // In Unity's immediate GUI, lower depth draws on top, so the modal and its 72% black
            // screen dimmer cover other OnGUI panels.
            GUI.depth = -1000000;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // The 72 px title height covers the header band, which ends at y=76, so the modal can
            // be dragged by its title area.
            settingsRect = HandleDrag("esc_settings_modal", settingsRect, 72f);

            DrawBuddhistFrame(settingsRect);
            // Inside the group, coordinates are relative to the modal's top-left corner. Every
            // inner draw method relies on this.
            GUI.BeginGroup(settingsRect);
            if (showExitConfirmV164)
            {
                GUI.DrawTexture(new Rect(0f, 0f, settingsRect.width, settingsRect.height), parchmentWindowTexture, ScaleMode.StretchToFill);
                DrawExitConfirmV164();
            }
            else
            {
                DrawSettingsWindowContents();
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Saves and restores GUI.color and contentColor so the white overrides here do not leak
        /// into other panels drawn later in the frame.
        /// </summary>
        void DrawSettingsWindowContents()
        {
            Color oldContent = GUI.contentColor;
            Color oldColor = GUI.color;
            GUI.contentColor = Color.white;
            GUI.color = Color.white;

            Rect r = new Rect(0f, 0f, settingsRect.width, settingsRect.height);
            GUI.DrawTexture(r, parchmentWindowTexture, ScaleMode.StretchToFill);
            DrawBorder(r, 3f, new Color(0.34f, 0.17f, 0.055f, 1f));
            DrawBorder(new Rect(10f, 10f, settingsRect.width - 20f, settingsRect.height - 20f), 1.5f, new Color(0.74f, 0.48f, 0.18f, 1f));
            GUI.DrawTexture(new Rect(18f, 12f, settingsRect.width - 36f, 64f), parchmentHeaderTexture, ScaleMode.StretchToFill);

            DrawOutlinedLabel(new Rect(30f, 18f, settingsRect.width - 60f, 36f), "CÀI ĐẶT TRÒ CHƠI", titleStyle, new Color(0.2f, 0.10f, 0.025f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            DrawOutlinedLabel(new Rect(32f, 50f, settingsRect.width - 64f, 20f), "JalreBex Game Three KingDoms  •  ESC để đóng", smallStyle, new Color(0.24f, 0.13f, 0.04f, 1f), new Color(1f, 0.96f, 0.84f, 1f));

            string[] tabs = { "OPTION", "ÂM THANH", "HÌNH ẢNH", "NÂNG CAO" };
            var tabIcons = new[] { UiIconId.Information, UiIconId.Resume, UiIconId.Map, UiIconId.Settings };
            var tabTips = new[] { "Tùy chọn chung", "Thiết lập âm thanh", "Thiết lập hình ảnh", "Thiết lập nâng cao" };
            float tabY = 82f, gap = 8f;
            // Four tabs share the width left after 32 px side margins and three 8 px gaps. For
            // example, a 760 px modal gives tabs (760-64-24)/4 = 168 px wide.
            float tabW = (settingsRect.width - 64f - gap * 3f) / 4f;
            for (int i = 0; i < tabs.Length; i++)
            {
                GUIStyle st = i == settingsTab ? selectedTabStyle : tabStyle;
                if (GUI.Button(new Rect(32f + i * (tabW + gap), tabY, tabW, 38f), RtsUiIconRegistry.ContentWithText(tabIcons[i], tabs[i], tabTips[i]), st))
                {
                    // Switching tabs resets the scroll position, because each tab has a different
                    // content height.
                    settingsTab = i;
                    settingsScroll = Vector2.zero;
                    RtsGameAudioFeedbackV1.PlaySettingsClick();
                }
            }


            // The body fills the space between the tab row and the status line. For example, a 680
            // px modal gives a view 436 px tall.
            Rect viewRect = new Rect(32f, 132f, settingsRect.width - 64f, settingsRect.height - 244f);
            GUI.color = Color.white;
            GUI.DrawTexture(viewRect, parchmentBodyTexture, ScaleMode.StretchToFill);
            DrawBorder(viewRect, 2f, new Color(0.43f, 0.24f, 0.085f, 1f));

            // The content is at least as tall as the view, so short tabs do not scroll. Taller
            // tabs use the fixed heights from GetTabContentHeight.
            settingsScroll = GUI.BeginScrollView(
                viewRect,
                settingsScroll,
                new Rect(0f, 0f, viewRect.width - 20f, Mathf.Max(viewRect.height - 8f, GetTabContentHeight()))
            );

            float innerW = viewRect.width - 28f;
            // Any tab index above 2 draws the advanced tab.
            switch (settingsTab)
            {
                case 0: DrawOptionTab(innerW); break;
                case 1: DrawAudioTab(innerW); break;
                case 2: DrawGraphicsTab(innerW); break;
                default: DrawAdvancedTab(innerW); break;
            }
            GUI.EndScrollView();

            DrawOutlinedLabel(new Rect(36f, settingsRect.height - 103f, settingsRect.width - 72f, 22f), settingsStatus, smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));

            float bottomY = settingsRect.height - 74f;
            // Five buttons with 6 px gaps, starting 16 px from the left edge. For example, a 760
            // px modal gives buttons (760-104)/5 = 131.2 px wide.
            float bw = (settingsRect.width - 104f) / 5f;
            if (GUI.Button(new Rect(16f, bottomY, bw, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.Save, "LƯU GAME", "Lưu trạng thái trận đấu"), goldButtonStyle))
            {
                RtsGameAudioFeedbackV1.PlaySettingsClick();
                SaveGameFromMenu();
            }

            Color oldBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.78f, 0.24f, 0.08f, 1f);
            // Surrender and main menu both open the same confirmation. The surrender flag alone
            // decides its text and what YES does.
            if (GUI.Button(new Rect(16f + bw + 6f, bottomY, bw, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.Surrender, "ĐẦU HÀNG", "Đầu hàng trận đấu hiện tại"), goldButtonStyle)) { RtsGameAudioFeedbackV1.PlaySettingsClick(); surrenderConfirmV164 = true; showExitConfirmV164 = true; }
            GUI.backgroundColor = Color.white;
            if (GUI.Button(new Rect(16f + (bw + 6f) * 2f, bottomY, bw, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.MainMenu, "MÀN HÌNH CHÍNH", "Trở về màn hình chính"), goldButtonStyle)) { RtsGameAudioFeedbackV1.PlaySettingsClick(); surrenderConfirmV164 = false; showExitConfirmV164 = true; }

            GUI.backgroundColor = new Color(0.78f, 0.24f, 0.08f, 1f);
            if (GUI.Button(new Rect(16f + (bw + 6f) * 3f, bottomY, bw, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.ExitGame, "THOÁT", "Thoát hoàn toàn khỏi Game"), goldButtonStyle)) { RtsGameAudioFeedbackV1.PlaySettingsClick(); QuitGame(); }
            GUI.backgroundColor = oldBg;

            // Closing goes through SetSettingsOpen so the pause taken on opening is released.
            if (GUI.Button(new Rect(16f + (bw + 6f) * 4f, bottomY, bw, 44f), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG [ESC]", "Đóng cửa sổ cài đặt"), goldButtonStyle)) { RtsGameAudioFeedbackV1.PlaySettingsClick(); SetSettingsOpen(false); }


            GUI.contentColor = oldContent;
            GUI.color = oldColor;
        }


        /// <summary>
        /// A 520×210 box centred in the modal. YES declares defeat through the match controller
        /// unless the match is already finished, then either returns to the main menu or freezes
        /// time for the statistics overlay.
        /// </summary>
        void DrawExitConfirmV164()
        {
            Rect box = new Rect(settingsRect.width * 0.5f - 260f, settingsRect.height * 0.5f - 105f, 520f, 210f);
            GUI.DrawTexture(box, parchmentWindowTexture, ScaleMode.StretchToFill);
            DrawBorder(box, 3f, new Color(0.40f, 0.16f, 0.05f, 1f));
            string title = surrenderConfirmV164 ? "XÁC NHẬN ĐẦU HÀNG" : "VỀ MÀN HÌNH CHÍNH?";
            string message = surrenderConfirmV164
                ? "Chọn YES sẽ xử THUA ngay và mở màn thống kê trận đấu."
                : "Chọn YES được tính là tự thoát trận: xử THUA, kết thúc trận và mở màn thống kê trước khi về menu.";
            DrawOutlinedLabel(new Rect(box.x + 20f, box.y + 18f, box.width - 40f, 32f), title, titleStyle, new Color(0.2f,0.08f,0.02f,1f), Color.white);
            DrawOutlinedLabel(new Rect(box.x + 28f, box.y + 62f, box.width - 56f, 54f), message, smallStyle, new Color(0.2f, 0.08f, 0.02f, 1f), new Color(1f, 0.96f, 0.86f, 1f));
            if (GUI.Button(new Rect(box.x + 70f, box.yMax - 62f, 160f, 40f), RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "CÓ", "Xác nhận"), goldButtonStyle))
            {
                // The flag is copied before being cleared, because the branches below still need
                // it.
                bool wasSurrender = surrenderConfirmV164;
                RtsGameAudioFeedbackV1.PlaySettingsClick();
                showExitConfirmV164 = false;
                surrenderConfirmV164 = false;

                RtsGameAudioFeedbackV1.PlaySettingsClick();

                RtsMatchController match = RtsMatchController.Instance;
                if (match != null && !match.IsFinished)
                    match.DeclareDefeatFromUserExitV165(wasSurrender ? "Đầu hàng" : "Tự thoát / Về màn hình chính");

                // The fields are set directly rather than through SetSettingsOpen, so the game is
                // not unpaused. Time scale is set explicitly in each branch.
                SettingsOpen = false;
                settingsWasPaused = false;

                if (!wasSurrender)
                {
                    // The time scale is restored to 1 before leaving, so the main menu does not
                    // inherit a pause.
                    Time.timeScale = 1f;
                    Debug.Log("[V3 EXIT] MAIN MENU confirmed • reload landing immediately");
                    GameFlowController.Instance?.ReturnToMainMenu();
                }
                else
                {
                    // The summary is captured before time freezes. Time is then frozen with
                    // timeScale 0, and the modal closes without leaving the match.
                    var summary = MatchSummaryController.Instance;
                    summary?.ForceCaptureNowV165();

                    // Statistics Observer v3 is a terminal overlay: it must consume this same frame and freeze time.
                    Time.timeScale = 0f;
                    Debug.Log("[V3 EXIT] SURRENDER confirmed • defeat + statistics overlay");
                }
            }
            // NO clears both flags, and the modal shows its tabs again on the next GUI pass.
            if (GUI.Button(new Rect(box.xMax - 230f, box.yMax - 62f, 160f, 40f), RtsUiIconRegistry.ContentWithText(UiIconId.Cancel, "KHÔNG", "Hủy xác nhận"), goldButtonStyle))
            { showExitConfirmV164 = false; surrenderConfirmV164 = false; }
        }

        /// <summary>
        /// Fixed scroll heights per tab. If a tab draws more rows than its height allows, the rows
        /// below are cut off and cannot be scrolled to.
        /// </summary>
        float GetTabContentHeight()
        {
            switch (settingsTab)
            {
                case 0: return 660f;
                case 1: return 330f;
                case 2: return 430f;
                default: return 1580f;
            }
        }

        /// <summary>
        /// Each control compares its new value with the current one, so settings are written, and a
        /// click sound played, only on a real change.
        /// </summary>
        void DrawOptionTab(float width)
        {
            float y = 16f;
            Section("GIAO DIỆN & CỬA SỔ", ref y, width);
            bool dockEnabled = FloatDockEnabled;
            bool newDockEnabled = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), dockEnabled, "FLOAT DOCK cạnh trái/phải", parchmentToggleStyle);
            if (newDockEnabled != dockEnabled) { RtsGameAudioFeedbackV1.PlaySettingsClick(); SetFloatDockEnabled(newDockEnabled); }
            y += 32f;
            bool dockLocked = FloatDockLocked;
            bool newDockLocked = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), dockLocked, "Khóa vị trí / thứ tự Dock", parchmentToggleStyle);
            if (newDockLocked != dockLocked) { RtsGameAudioFeedbackV1.PlaySettingsClick(); SetFloatDockLocked(newDockLocked); }
            y += 32f;
            bool tooltips = RtsUserSettings.ShowTooltips;
            bool newTooltips = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), tooltips, "Hiển thị Tooltip khi rê chuột lên nút/icon", parchmentToggleStyle);
            if (newTooltips != tooltips) { RtsGameAudioFeedbackV1.PlaySettingsClick(); RtsUserSettings.ShowTooltips = newTooltips; RtsUserSettings.Save(); }

            y += 38f;
            Section("BẢNG ĐIỀU KHIỂN LÍNH / ĐỘI", ref y, width);
            GUI.Label(new Rect(18f, y, 190f, 26f), "Kiểu panel", parchmentToggleStyle);
            // Highlights the active shape with an orange background tint. Background colour is
            // reset to white after the pair so later buttons keep their normal tint.
            bool rect = RtsUserSettings.UnitCommandPanelShape == RtsContextPanelShape.Rectangle;
            GUI.backgroundColor = rect ? new Color(1f, 0.68f, 0.12f) : Color.white;
            if (GUI.Button(new Rect(205f, y - 3f, 155f, 30f), "CHỮ NHẬT", goldButtonStyle)) { RtsUserSettings.UnitCommandPanelShape = RtsContextPanelShape.Rectangle; RtsUserSettings.Save(); }
            GUI.backgroundColor = !rect ? new Color(1f, 0.68f, 0.12f) : Color.white;
            if (GUI.Button(new Rect(370f, y - 3f, 155f, 30f), "HÌNH TRÒN", goldButtonStyle)) { RtsUserSettings.UnitCommandPanelShape = RtsContextPanelShape.Circle; RtsUserSettings.Save(); }
            GUI.backgroundColor = Color.white;

            y += 38f;
            bool cycle = RtsUserSettings.DayNightMode == RtsDayNightMode.Cycle;
            bool newCycle = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), cycle, "Cho phép chuyển đổi Ngày / Đêm trong trận", parchmentToggleStyle);
            // Cycle and DayOnly map to the toggle's on and off states. The day/night controller is
            // told to apply the mode at once if it exists.
            if (newCycle != cycle) { RtsUserSettings.DayNightMode = newCycle ? RtsDayNightMode.Cycle : RtsDayNightMode.DayOnly; RtsUserSettings.Save(); DayNightController.Instance?.ApplyUserMode(); }
            y += 40f;

            Section("CỬA SỔ HUD", ref y, width);
            // Reads IsVisible, so a window that is still sliding out shows as ticked until its 0.2
            // s slide ends. Each row also has its own lock toggle.
            for (int i = 0; i < Keys.Length; i++)
            {
                bool v = IsVisible(Keys[i], Defaults[i]);
                bool newV = GUI.Toggle(new Rect(18f, y, width * 0.66f, 26f), v, Labels[i], parchmentToggleStyle);
                if (newV != v) { RtsGameAudioFeedbackV1.PlaySettingsClick(); SetVisible(Keys[i], newV); }
                bool lck = IsLocked(Keys[i]);
                bool newLck = GUI.Toggle(new Rect(width * 0.70f, y, width * 0.25f, 26f), lck, "Khóa", parchmentToggleStyle);
                if (newLck != lck) { RtsGameAudioFeedbackV1.PlaySettingsClick(); SetLocked(Keys[i], newLck); }
                y += 30f;
            }

            Section("NÔNG DÂN", ref y, width);
            bool auto = RtsUnit.DefaultAutoResourceGatherEnabled;
            bool newAuto = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), auto, "Tự tìm node tài nguyên tiếp theo", parchmentToggleStyle);
            // Changes the default auto-gather setting for villagers; the second argument is passed
            // as true.
            if (newAuto != auto) { RtsGameAudioFeedbackV1.PlaySettingsClick(); RtsUnit.SetDefaultAutoResourceGather(newAuto, true); }
        }

        void DrawAudioTab(float width)
        {
            float y = 18f;
            Section("ÂM THANH TỔNG", ref y, width);
            // The stored master volume defaults to the listener's current volume and is clamped to
            // 0..1. It is written back only when the slider actually moves.
            float current = Mathf.Clamp01(PlayerPrefs.GetFloat("RTS.Audio.Master", AudioListener.volume));
            DrawOutlinedLabel(new Rect(18f, y, 160f, 24f), "Âm lượng tổng", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            float slider = GUI.HorizontalSlider(new Rect(180f, y + 6f, width - 270f, 20f), current, 0f, 1f);
            DrawOutlinedLabel(new Rect(width - 78f, y, 70f, 24f), Mathf.RoundToInt(slider * 100f) + "%", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            if (!Mathf.Approximately(current, slider))
            {
                AudioListener.volume = slider;
                PlayerPrefs.SetFloat("RTS.Audio.Master", slider);
                PlayerPrefs.Save();
            }

            y += 42f;
            Section("NHẠC NỀN TAM QUỐC", ref y, width);
            // The music section depends on the music controller. Without it, a notice is shown and
            // the volume and track controls are skipped.
            RtsMusicController music = RtsMusicController.Instance;
            if (music != null)
            {
                bool enabled = music.MusicEnabled;
                bool newEnabled = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), enabled, "Bật nhạc nền", parchmentToggleStyle);
                if (newEnabled != enabled) { RtsGameAudioFeedbackV1.PlaySettingsClick(); music.SetMusicEnabled(newEnabled); }

                y += 34f;
                float musicVolume = music.MusicVolume;
                DrawOutlinedLabel(new Rect(18f, y, 160f, 24f), "Âm lượng nhạc", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                float newMusicVolume = GUI.HorizontalSlider(new Rect(180f, y + 6f, width - 270f, 20f), musicVolume, 0f, 1f);
                DrawOutlinedLabel(new Rect(width - 78f, y, 70f, 24f), Mathf.RoundToInt(newMusicVolume * 100f) + "%", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                if (!Mathf.Approximately(musicVolume, newMusicVolume)) music.SetMusicVolume(newMusicVolume);

                y += 38f;
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 30f), "Đang phát: " + music.CurrentTrackName, smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            }
            else
            {
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 30f), "Music Controller chưa khởi tạo.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            }
        }

        void DrawGraphicsTab(float width)
        {
            float y = 18f;
            Section("HIỂN THỊ", ref y, width);
            // Fullscreen and VSync apply at once through Unity's Screen and QualitySettings. VSync
            // is stored as 1 or 0.
            bool fs = Screen.fullScreen;
            bool newFs = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), fs, "Toàn màn hình", parchmentToggleStyle);
            if (newFs != fs) { RtsGameAudioFeedbackV1.PlaySettingsClick(); Screen.fullScreen = newFs; }
            y += 34f;
            bool vsync = QualitySettings.vSyncCount > 0;
            bool newVsync = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), vsync, "VSync", parchmentToggleStyle);
            if (newVsync != vsync) { RtsGameAudioFeedbackV1.PlaySettingsClick(); QualitySettings.vSyncCount = newVsync ? 1 : 0; }

            y += 38f;
            Section("CHẤT LƯỢNG HÌNH ẢNH", ref y, width);
            string[] names = QualitySettings.names;
            int current = QualitySettings.GetQualityLevel();
            // Quality levels are laid out three per row: column i%3 and row i/3. Buttons are
            // (width-66)/3 wide on a (width-54)/3 pitch, which leaves 4 px between them. The
            // current level is tinted orange.
            for (int i = 0; i < names.Length; i++)
            {
                GUI.backgroundColor = i == current ? new Color(1f, 0.68f, 0.12f) : Color.white;
                if (GUI.Button(new Rect(18f + (i % 3) * ((width - 54f) / 3f), y + (i / 3) * 36f, (width - 66f) / 3f, 30f), names[i], goldButtonStyle))
                    QualitySettings.SetQualityLevel(i, true);
            }
            GUI.backgroundColor = Color.white;

            // Rows are rounded up. For example, six quality levels give ceil(2)*36+10 = 82 px.
            y += Mathf.Ceil(names.Length / 3f) * 36f + 10f;
            Section("BÓNG & FPS", ref y, width);
            DrawOutlinedLabel(new Rect(18f, y, 170f, 24f), "Khoảng cách bóng", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            float sd = QualitySettings.shadowDistance;
            // Shadow distance is limited to 10–160 units by the slider. It is applied immediately
            // but not saved to PlayerPrefs here.
            float nsd = GUI.HorizontalSlider(new Rect(190f, y + 6f, width - 285f, 20f), sd, 10f, 160f);
            DrawOutlinedLabel(new Rect(width - 85f, y, 75f, 24f), Mathf.RoundToInt(nsd) + "m", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            if (!Mathf.Approximately(sd, nsd)) QualitySettings.shadowDistance = nsd;

            y += 38f;
            // The stored target is read but does not change how the buttons look. A click sets
            // Application.targetFrameRate and stores the choice.
            int fpsTarget = PlayerPrefs.GetInt("RTS.Video.TargetFPS", 60);
            DrawOutlinedLabel(new Rect(18f, y, 170f, 24f), "Giới hạn FPS", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            int[] fpsOptions = { 30, 60, 90, 120 };
            for (int i = 0; i < fpsOptions.Length; i++)
            {
                if (GUI.Button(new Rect(190f + i * 82f, y - 3f, 74f, 30f), fpsOptions[i].ToString(), goldButtonStyle))
                {
                    fpsTarget = fpsOptions[i];
                    Application.targetFrameRate = fpsTarget;
                    PlayerPrefs.SetInt("RTS.Video.TargetFPS", fpsTarget);
                    PlayerPrefs.Save();
                }
            }
        }

        /// <summary>
        /// Notification options go to RtsDockNotificationController under the option names
        /// "AutoOpenCritical" and "FocusOnClick". The Z-key and click-card sections need
        /// RtsQPanelSettingsV1; without it, the Z section shows a notice and the click section is
        /// skipped.
        /// </summary>
        void DrawAdvancedTab(float width)
        {
            float y = 18f;
            Section("CẢNH BÁO THÔNG MINH", ref y, width);
            bool autoOpenCritical = RtsDockNotificationController.AutoOpenCritical;
            bool newAuto = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), autoOpenCritical, "Tự mở cảnh báo Critical lần đầu", parchmentToggleStyle);
            if (newAuto != autoOpenCritical) { RtsGameAudioFeedbackV1.PlaySettingsClick(); RtsDockNotificationController.SetOption("AutoOpenCritical", newAuto); }
            y += 32f;
            bool focusClick = RtsDockNotificationController.FocusOnBadgeClick;
            bool newFocus = GUI.Toggle(new Rect(18f, y, width - 36f, 28f), focusClick, "Click badge: đưa camera tới sự kiện", parchmentToggleStyle);
            if (newFocus != focusClick) { RtsGameAudioFeedbackV1.PlaySettingsClick(); RtsDockNotificationController.SetOption("FocusOnClick", newFocus); }

            y += 42f;
            Section("Z ĐÓNG NHANH PANEL", ref y, width);
            DrawOutlinedLabel(new Rect(18f, y, width - 36f, 58f), "Z ĐÓNG NHANH PANEL: mỗi lần nhấn chỉ đóng/ẩn tối đa 1 panel đang có trên màn hình. Z KHÔNG gọi lại panel và KHÔNG lưu trạng thái đóng/mở do Z tạo ra. Chỉ danh sách loại panel được phép đóng mới được lưu trong cài đặt.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            y += 62f;
            var q = RtsQPanelSettingsV1.Instance;
            if (q == null)
            {
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 28f), "Bộ điều khiển phím Z chưa sẵn sàng.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                y += 34f;
            }
            else
            {
                // Each toggle applies through its setter at once. The list is written to disk only
                // by the save button below.
                bool hiddenTop = q.HideMtRtsTop;
                bool newTop = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenTop, "Z được phép ẩn MT RTS top  (mặc định: KHÔNG chọn)", parchmentToggleStyle);
                if (newTop != hiddenTop) q.SetHideMtRtsTop(newTop);
                y += 28f;
                bool hiddenBottom = q.HideMtRtsBottom;
                bool newBottom = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenBottom, "Z được phép ẩn MT RTS bottom  (mặc định: KHÔNG chọn)", parchmentToggleStyle);
                if (newBottom != hiddenBottom) q.SetHideMtRtsBottom(newBottom);
                y += 28f;
                bool hiddenMinimap = q.HideMinimap;
                bool newMinimap = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenMinimap, "Z được phép ẩn Mini-map", parchmentToggleStyle);
                if (newMinimap != hiddenMinimap) q.SetHideMinimap(newMinimap);
                y += 28f;
                bool hiddenCards = q.HideUnitCards;
                bool newCards = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenCards, "Z được phép ẩn Card lính / panel chọn quân", parchmentToggleStyle);
                if (newCards != hiddenCards) q.SetHideUnitCards(newCards);
                y += 28f;
                bool hiddenBuilding = q.HideBuildingPanel;
                bool newBuilding = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenBuilding, "Z được phép đóng Bảng xây dựng đang mở", parchmentToggleStyle);
                if (newBuilding != hiddenBuilding) q.SetHideBuildingPanel(newBuilding);
                y += 28f;
                bool hiddenViewer = q.HideSpriteActionTest;
                bool newViewer = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), hiddenViewer, "Z được phép đóng nhanh Unit Viewer", parchmentToggleStyle);
                if (newViewer != hiddenViewer) q.SetHideSpriteActionTest(newViewer);
                y += 34f;

                Section("CHẾ ĐỘ SPRITE VIEWER", ref y, width);
                bool spriteEnabled = q.EnableSpriteViewer;
                bool newSpriteEnabled = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), spriteEnabled, "Bật chế độ Sprite Viewer (hiện nút XEM trên Card lính)", parchmentToggleStyle);
                if (newSpriteEnabled != spriteEnabled) q.SetEnableSpriteViewer(newSpriteEnabled);
                y += 30f;
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 38f),
                    "TẮT: Card lính không có nút XEM và Viewer không thể mở.  BẬT: chọn lính → Card lính → XEM → mở đúng unit đó. Viewer không tự mở khi chọn lính.",
                    smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                y += 42f;
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 38f), "Nếu bỏ chọn mục trên, nút XEM sẽ biến mất khỏi Card lính. Viewer KHÔNG tự mở khi chọn lính; chỉ mở khi người chơi bấm XEM trên đúng Card đó. Z chỉ đóng nhanh Viewer đang mở.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                y += 42f;
                if (GUI.Button(new Rect(18f, y, 220f, 34f), "LƯU DANH SÁCH Z", goldButtonStyle))
                {
                    q.SavePreferences();
                    settingsStatus = "Đã lưu danh sách panel Z được phép đóng; trạng thái ẩn hiện tại không được lưu";
                    RtsGameAudioFeedbackV1.PlaySettingsClick();
                }
                if (GUI.Button(new Rect(250f, y, 300f, 34f), "KHÔI PHỤC PANEL MẶC ĐỊNH", goldButtonStyle))
                {
                    // ResetLayout already calls ResetHiddenState on the same object.
                    // RestorePanelDefaults then runs as well.
                    ResetLayout();
                    q.RestorePanelDefaults();
                    settingsStatus = "Đã khôi phục trạng thái đóng/mở và vị trí panel mặc định";
                    RtsGameAudioFeedbackV1.PlaySettingsClick();
                }
                y += 48f;
            }

            Section("CLICK CHUỘT TRÁI • CARD THÔNG TIN", ref y, width);
            DrawOutlinedLabel(new Rect(18f, y, width - 36f, 44f), "Tùy chọn này chỉ điều khiển việc hiện CARD khi click chuột trái. Nó không làm mất selection, không đổi lệnh di chuyển/chiến đấu và không ảnh hưởng click chuột phải.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            y += 48f;
            if (q != null)
            {
                bool unitCard = q.ClickShowUnitCard;
                bool newUnitCard = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), unitCard, "Click lính phe ta → hiện Card lính / tổ đội", parchmentToggleStyle);
                if (newUnitCard != unitCard) q.SetClickShowUnitCard(newUnitCard);
                y += 28f;
                bool mainBuildingCard = q.ClickShowMainBuildingCard;
                bool newMainBuildingCard = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), mainBuildingCard, "Click công trình chính / thông thường → hiện Card công trình", parchmentToggleStyle);
                if (newMainBuildingCard != mainBuildingCard) q.SetClickShowMainBuildingCard(newMainBuildingCard);
                y += 28f;
                bool smallBuildingCard = q.ClickShowSmallBuildingCard;
                bool newSmallBuildingCard = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), smallBuildingCard, "Click công trình nhỏ → hiện Card  (Tường / Cổng / Nông trại / Tháp canh)", parchmentToggleStyle);
                if (newSmallBuildingCard != smallBuildingCard) q.SetClickShowSmallBuildingCard(newSmallBuildingCard);
                y += 28f;
                bool resourceCard = q.ClickShowResourceCard;
                bool newResourceCard = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), resourceCard, "Click tài nguyên → hiện Card tài nguyên", parchmentToggleStyle);
                if (newResourceCard != resourceCard) q.SetClickShowResourceCard(newResourceCard);
                y += 28f;
                bool enemyCard = q.ClickShowEnemyCard;
                bool newEnemyCard = GUI.Toggle(new Rect(18f, y, width - 36f, 26f), enemyCard, "Click phe địch → hiện Card quân / công trình địch", parchmentToggleStyle);
                if (newEnemyCard != enemyCard) q.SetClickShowEnemyCard(newEnemyCard);
                y += 32f;
                if (GUI.Button(new Rect(18f, y, 235f, 34f), "LƯU TÙY CHỌN CLICK", goldButtonStyle))
                {
                    q.SavePreferences();
                    settingsStatus = "Đã lưu tùy chọn card khi click chuột trái";
                    RtsGameAudioFeedbackV1.PlaySettingsClick();
                }
                y += 40f;
                DrawOutlinedLabel(new Rect(18f, y, width - 36f, 38f), "Công trình nhỏ hiện gồm Wall, Gate, Farm và WatchTower; các loại còn lại thuộc nhóm công trình chính/thông thường.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
                y += 44f;
            }

            Section("CHỨC NĂNG F10 CŨ", ref y, width);
            DrawOutlinedLabel(new Rect(18f, y, width - 36f, 44f), "F10 không còn kích hoạt chức năng trong gameplay. Các chức năng cũ được chuyển vào đây để tránh xung đột.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
            y += 48f;
            if (GUI.Button(new Rect(18f, y, 205f, 34f), "MỞ / ĐÓNG NHẠC", goldButtonStyle))
                RtsMusicController.Instance?.TogglePanel();
            if (GUI.Button(new Rect(233f, y, 205f, 34f), "TẢI AUTOSAVE MỚI NHẤT", goldButtonStyle))
            {
                // The save controller is looked up on each click, not cached, so a controller
                // created later is still found.
                GameSaveController saveController = Object.FindAnyObjectByType<GameSaveController>();
                if (saveController != null)
                {
                    saveController.LoadLatestAutosave();
                    settingsStatus = saveController.Status;
                }
                else settingsStatus = "Không tìm thấy GameSaveController";
            }
            if (GUI.Button(new Rect(448f, y, 205f, 34f), "TRINH SÁT TUYẾN", goldButtonStyle))
                RtsRouteIntelligenceHudV38.Instance?.TogglePanel();
            y += 42f;
            if (GUI.Button(new Rect(18f, y, 205f, 34f), "CHIẾN DỊCH TỈNH", goldButtonStyle))
                RtsMultiMapProvinceCampaignV10.Instance?.TogglePanel();
            var animationDebug = GameplayVisualRuntimeTester.Instance;
            // Labels reflect the live state. The null-conditional calls make these buttons do
            // nothing when the target object is missing.
            string animLabel = animationDebug != null && animationDebug.AnimationDebugEnabled ? "ANIM DEBUG: BẬT" : "ANIM DEBUG: TẮT";
            if (GUI.Button(new Rect(233f, y, 205f, 34f), animLabel, goldButtonStyle)) animationDebug?.ToggleAnimationDebug();

            var envDemo = MtEnvironmentV22PortDemo.Instance;
            string envLabel = envDemo != null && envDemo.IsDemoVisible ? "ENV DEMO: BẬT" : "ENV DEMO: TẮT";
            if (GUI.Button(new Rect(448f, y, 205f, 34f), envLabel, goldButtonStyle))
                MtEnvironmentV22PortDemo.ToggleFromAdvancedSettings();
            y += 50f;

            Section("BỐ CỤC & KHÔI PHỤC", ref y, width);
            // All three buttons work on the "combat" preset namespace, "RTS.UI.Preset.combat.*".
            if (GUI.Button(new Rect(18f, y, 180f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Save, "LƯU COMBAT", "Lưu preset thiết lập chiến đấu"), goldButtonStyle)) SavePreset("combat");
            if (GUI.Button(new Rect(208f, y, 180f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Load,  "TẢI COMBAT", "Tải preset thiết lập chiến đấu"), goldButtonStyle)) LoadPreset("combat");
            if (GUI.Button(new Rect(398f, y, 220f, 34f), RtsUiIconRegistry.ContentWithText(UiIconId.Return,"RESET BỐ CỤC", "Khôi phục bố cục UI mặc định"), goldButtonStyle)) ResetLayout();
            y += 48f;
            Section("THÔNG TIN", ref y, width);
            DrawOutlinedLabel(new Rect(18f, y, width - 36f, 70f), "ESC là cửa sổ modal cao nhất. Khi mở, game tự Pause và selection/camera bị khóa. F10 không còn là hotkey; chức năng cũ nằm trong Nâng cao. Các panel gameplay chỉ xuất hiện sau khi người chơi xác nhận Phe.", smallStyle, new Color(0.2f, 0.11f, 0.035f, 1f), new Color(1f, 0.95f, 0.82f, 1f));
        }

        /// <summary>
        /// Draws a 26 px header and advances the caller's y by 30 through ref, so each section
        /// flows below the previous one.
        /// </summary>
        internal void Section(string text, ref float y, float width)
        {
            DrawOutlinedLabel(new Rect(14f, y, width - 28f, 26f), text, sectionStyle, new Color(0.23f, 0.105f, 0.02f, 1f), new Color(1f, 0.93f, 0.72f, 1f));
            y += 30f;
        }

        /// <summary>
        /// Shows the save controller's own status text, or a not-found message when no controller
        /// exists.
        /// </summary>
        void SaveGameFromMenu()
        {
            GameSaveController save = Object.FindAnyObjectByType<GameSaveController>();
            if (save == null) { settingsStatus = "Không tìm thấy GameSaveController"; return; }
            save.Save();
            settingsStatus = save.Status;
        }

        /// <summary>
        /// Sets SettingsOpen directly instead of calling SetSettingsOpen, so no unpause is
        /// requested before the flow controller changes scene.
        /// </summary>
        void ReturnToMainMenu()
        {
            settingsStatus = "Đang kết thúc trận và trở về màn hình chính...";
            SettingsOpen = false;
            GameFlowController.Instance?.ReturnToMainMenu();
        }

        /// <summary>
        /// Preferences are flushed before quitting. In the editor, Application.Quit does nothing,
        /// so only the status text changes.
        /// </summary>
        void QuitGame()
        {
            settingsStatus = "Đang thoát trò chơi...";
            PlayerPrefs.Save();
            Application.Quit();
        }


        /// <summary>
        /// Draws four nested rectangles, from the 12 px shadow inward, each covering the one
        /// before. This leaves 3–4 px bands in alternating shades, with a glyph at each corner.
        /// GUI.color is left white.
        /// </summary>
        internal void DrawBuddhistFrame(Rect r)
        {
            Rect shadow = new Rect(r.x - 12, r.y - 12, r.width + 24, r.height + 24);
            GUI.color = new Color(0f, 0f, 0f, 0.68f);
            GUI.DrawTexture(shadow, Texture2D.whiteTexture);

            Rect outer = new Rect(r.x - 8, r.y - 8, r.width + 16, r.height + 16);
            GUI.color = new Color(0.30f, 0.145f, 0.040f, 1f);
            GUI.DrawTexture(outer, Texture2D.whiteTexture);

            Rect mid = new Rect(r.x - 5, r.y - 5, r.width + 10, r.height + 10);
            GUI.color = new Color(0.67f, 0.43f, 0.16f, 1f);
            GUI.DrawTexture(mid, Texture2D.whiteTexture);

            Rect inner = new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4);
            GUI.color = new Color(0.91f, 0.71f, 0.36f, 1f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture);

            GUI.color = Color.white;
            DrawCorner(r.x - 4, r.y - 4, "◆");
            DrawCorner(r.xMax - 24, r.y - 4, "◆");
            DrawCorner(r.x - 4, r.yMax - 24, "◆");
            DrawCorner(r.xMax - 24, r.yMax - 24, "◆");
        }

        void DrawCorner(float x, float y, string glyph)
        {
            DrawOutlinedLabel(new Rect(x, y, 28f, 28f), glyph, sectionStyle, new Color(0.2f, 0.07f, 0.01f), Color.white);
        }

        /// <summary>
        /// The four strips lie inside rect, so the border does not grow the area drawn. The
        /// previous GUI.color is restored.
        /// </summary>
        internal static void DrawBorder(Rect rect, float thickness, Color color)
        {
            Color oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// The text is drawn eight times, shifted one pixel in each direction in the outline
        /// colour, then once on top in the text colour. That is nine labels and a new GUIStyle on
        /// every call.
        /// </summary>
        internal static void DrawOutlinedLabel(Rect rect, string text, GUIStyle baseStyle, Color textColor, Color outlineColor)
        {
            GUIStyle outlineStyle = new GUIStyle(baseStyle);
            outlineStyle.normal.textColor = outlineColor;
            Vector2[] offsets = {
                new Vector2(-1,-1), new Vector2(0,-1), new Vector2(1,-1),
                new Vector2(-1, 0),                    new Vector2(1, 0),
                new Vector2(-1, 1), new Vector2(0, 1),  new Vector2(1, 1)
            };
            foreach (var o in offsets)
                GUI.Label(new Rect(rect.x + o.x, rect.y + o.y, rect.width, rect.height), text, outlineStyle);
            outlineStyle.normal.textColor = textColor;
            GUI.Label(rect, text, outlineStyle);
        }


        /// <summary>
        /// A 1×1 texture that GUI.DrawTexture and style backgrounds stretch to fill any rectangle.
        /// Apply uploads the pixel.
        /// </summary>
        static Texture2D MakeTex(Color color)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Runs once per instance; titleStyle is the guard. All styles derive from the current
        /// GUI.skin, so this must be called during OnGUI.
        /// </summary>
        internal void EnsureStyles()
        {
            if (titleStyle != null) return;
            Color dark = new Color(0.18f, 0.09f, 0.025f, 1f);
            Color gold = new Color(0.31f, 0.16f, 0.045f, 1f);

            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = dark;

            smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            smallStyle.normal.textColor = dark;

            sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            sectionStyle.normal.textColor = gold;

            blackLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
            blackLabelStyle.normal.textColor = dark;

            parchmentLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            parchmentLabelStyle.normal.textColor = dark;

            // Copies parchmentLabelStyle, so it has the same size, colour and word wrap, but is
            // bold and right-aligned.
            valueLabelStyle = new GUIStyle(parchmentLabelStyle) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };

            parchmentToggleStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 13, fontStyle = FontStyle.Bold };
            parchmentToggleStyle.normal.textColor = dark;
            parchmentToggleStyle.hover.textColor = gold;
            parchmentToggleStyle.active.textColor = dark;
            parchmentToggleStyle.onNormal.textColor = dark;
            parchmentToggleStyle.onHover.textColor = gold;
            parchmentToggleStyle.onActive.textColor = dark;

            parchmentWindowTexture = MakeTex(new Color(0.78f, 0.63f, 0.38f, 0.995f));
            parchmentBodyTexture = MakeTex(new Color(0.87f, 0.76f, 0.55f, 0.985f));
            parchmentHeaderTexture = MakeTex(new Color(0.71f, 0.51f, 0.25f, 0.94f));
            goldWindowTexture = parchmentWindowTexture;
            goldButtonTexture = MakeTex(new Color(0.70f, 0.50f, 0.25f, 1f));
            goldButtonHoverTexture = MakeTex(new Color(0.84f, 0.66f, 0.37f, 1f));
            tabTexture = MakeTex(new Color(0.58f, 0.39f, 0.18f, 1f));
            tabSelectedTexture = MakeTex(new Color(0.91f, 0.72f, 0.39f, 1f));

            goldWindowStyle = new GUIStyle(GUI.skin.window);
            goldWindowStyle.normal.background = parchmentWindowTexture;
            goldWindowStyle.onNormal.background = parchmentWindowTexture;

            goldButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            goldButtonStyle.normal.background = goldButtonTexture;
            goldButtonStyle.hover.background = goldButtonHoverTexture;
            goldButtonStyle.active.background = tabTexture;
            goldButtonStyle.normal.textColor = dark;
            goldButtonStyle.hover.textColor = dark;
            goldButtonStyle.active.textColor = Color.white;
            goldButtonStyle.focused.textColor = dark;

            // Both tab styles copy the gold button's fonts and hover and active settings, and
            // change only the size, background and text colour.
            tabStyle = new GUIStyle(goldButtonStyle) { fontSize = 14 };
            tabStyle.normal.background = tabTexture;
            tabStyle.normal.textColor = Color.white;
            tabStyle.hover.textColor = Color.white;

            selectedTabStyle = new GUIStyle(goldButtonStyle) { fontSize = 14 };
            selectedTabStyle.normal.background = tabSelectedTexture;
            selectedTabStyle.normal.textColor = dark;
            selectedTabStyle.hover.textColor = dark;
        }
    }
}
