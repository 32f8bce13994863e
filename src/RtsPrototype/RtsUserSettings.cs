/*
 * Holds player preferences as static fields, persists them in PlayerPrefs under keys that start
 * with "RTS.User.", and pushes them into Unity's screen and quality settings. Load reads every
 * key, and Save writes every key back. Sanitize clamps the fields into fixed ranges: Load and
 * ApplyGraphicsPreset run it last, while Save and each Apply method run it first.
 * ApplyGraphicsPreset overwrites the graphics and effect fields as a group, while
 * MarkGraphicsCustom only changes the preset label. Until Load runs, the fields hold their
 * initializer values.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Static state shared by every caller; changes stay in memory until Save runs.
    /// </summary>
    public static class RtsUserSettings
    {
        /// <summary>
        /// Index into Resolutions; the default 2 selects 1920x1080. Load clamps it to the array
        /// bounds but Sanitize does not, so code that sets it directly must keep it between 0 and
        /// Resolutions.Length - 1 before an Apply call indexes the array.
        /// </summary>
        public static int ResolutionIndex = 2;
        public static bool Fullscreen = true;
        public static float CameraMoveSpeed = 30f;
        public static float CameraRotateSpeed = 75f;
        public static float CameraZoomSpeed = 150f;
        /// <summary>
        /// Sanitize clamps this to 4..120, then forces CameraMaxHeight to be at least this value
        /// plus 5.
        /// </summary>
        public static float CameraMinHeight = 9f;
        public static float CameraMaxHeight = 220f;
        /// <summary>
        /// Sanitize clamps this to 15..70, then forces CameraMaxPitch to be at least this value
        /// plus 5, up to 88.
        /// </summary>
        public static float CameraMinPitch = 28f;
        public static float CameraMaxPitch = 78f;
        public static float CursorScale = 1f;
        public static float CursorAnimSpeed = 1f;
        public static bool AnimatedCursor = true;
        public static bool ShowTooltips = true;
        public static bool ModVisualEffects = true;
        public static bool AmbientAnimations = true;
        public static bool NightWatchEffects = true;
        public static bool WeatherEffects = true;
        public static bool CombatVfxEffects = true;
        public static bool EnvironmentDecorEffects = true;
        public static bool BattlefieldShortcutVisible = false;
        public static RtsDayNightMode DayNightMode = RtsDayNightMode.DayOnly;
        public static RtsContextPanelShape UnitCommandPanelShape = RtsContextPanelShape.Rectangle;
        public static RtsGraphicsPreset GraphicsPreset = RtsGraphicsPreset.High;
        public static bool Shadows = true;
        public static float ShadowDistance = 80f;
        public static float EnvironmentDensity = 0.85f;
        public static bool GpuInstancing = true;
        public static float ViewDistance = 3200f;
        /// <summary>
        /// Kept in 0..2; the Apply methods map 0, 1 and 2 to a lodBias of .65, 1 and 1.4.
        /// </summary>
        public static int UnitSpriteQuality = 2;
        /// <summary>
        /// Kept in 0..3 and passed straight to QualitySettings.globalTextureMipmapLimit, where each
        /// step drops one more top mip level.
        /// </summary>
        public static int TextureMipmapLimit = 0;
        /// <summary>
        /// After NormalizeFps this is always 30, 60, 90 or 120.
        /// </summary>
        public static int TargetFps = 60;
        /// <summary>
        /// Stored ResolutionIndex values refer to positions in this array, so reordering it changes
        /// what saved indices mean.
        /// </summary>
        public static readonly Vector2Int[] Resolutions =
        {
            new Vector2Int(1280,720), new Vector2Int(1600,900), new Vector2Int(1920,1080), new Vector2Int(2560,1440), new Vector2Int(3440,1440), new Vector2Int(3840,2160)
        };
        /// <summary>
        /// Prefix shared by every PlayerPrefs key read or written here.
        /// </summary>
        private const string P = "RTS.User.";

        /// <summary>
        /// Reads every key and falls back to a hard-coded default when the key is absent. Integers
        /// that become enums or indices are clamped as they are read, and the float fields are
        /// clamped by the final Sanitize call.
        /// </summary>
        public static void Load()
        {
            // Clamped so the Apply methods can index Resolutions directly; a stored 9 becomes 5
            // and a stored -1 becomes 0.
            ResolutionIndex = Mathf.Clamp(PlayerPrefs.GetInt(P + "ResolutionIndex", 2), 0, Resolutions.Length - 1);
            // Booleans are stored as ints, so any nonzero value reads as true.
            Fullscreen = PlayerPrefs.GetInt(P + "Fullscreen", 1) != 0;
            CameraMoveSpeed = PlayerPrefs.GetFloat(P + "CameraMoveSpeed", 30f);
            CameraRotateSpeed = PlayerPrefs.GetFloat(P + "CameraRotateSpeed", 75f);
            CameraZoomSpeed = PlayerPrefs.GetFloat(P + "CameraZoomSpeed", 150f);
            CameraMinHeight = PlayerPrefs.GetFloat(P + "CameraMinHeight", 9f);
            CameraMaxHeight = PlayerPrefs.GetFloat(P + "CameraMaxHeight", 220f);
            CameraMinPitch = PlayerPrefs.GetFloat(P + "CameraMinPitch", 28f);
            CameraMaxPitch = PlayerPrefs.GetFloat(P + "CameraMaxPitch", 78f);
            CursorScale = PlayerPrefs.GetFloat(P + "CursorScale", 1f);
            CursorAnimSpeed = PlayerPrefs.GetFloat(P + "CursorAnimSpeed", 1f);
            AnimatedCursor = PlayerPrefs.GetInt(P + "AnimatedCursor", 1) != 0;
            ShowTooltips = PlayerPrefs.GetInt(P + "ShowTooltips", 1) != 0;
            ModVisualEffects = PlayerPrefs.GetInt(P + "ModVisualEffects", 1) != 0;
            AmbientAnimations = PlayerPrefs.GetInt(P + "AmbientAnimations", 1) != 0;
            NightWatchEffects = PlayerPrefs.GetInt(P + "NightWatchEffects", 1) != 0;
            WeatherEffects = PlayerPrefs.GetInt(P + "WeatherEffects", 1) != 0;
            CombatVfxEffects = PlayerPrefs.GetInt(P + "CombatVfxEffects", 1) != 0;
            EnvironmentDecorEffects = PlayerPrefs.GetInt(P + "EnvironmentDecorEffects", 1) != 0;
            BattlefieldShortcutVisible = PlayerPrefs.GetInt(P + "BattlefieldShortcutVisible", 0) != 0;
            // Clamped to 0 or 1 before the cast, so a corrupt stored integer cannot produce an
            // out-of-range enum value.
            DayNightMode = (RtsDayNightMode)Mathf.Clamp(PlayerPrefs.GetInt(P + "DayNightMode", 1), 0, 1);
            // One-time step: the first Load that finds no migration flag forces DayOnly, writes
            // both keys and saves at once. Later loads skip this step and keep whatever mode was
            // stored afterwards.
            if (PlayerPrefs.GetInt(P + "V12DayNightParityMigrated", 0) == 0)
            {
                DayNightMode = RtsDayNightMode.DayOnly;
                PlayerPrefs.SetInt(P + "DayNightMode", (int)DayNightMode);
                PlayerPrefs.SetInt(P + "V12DayNightParityMigrated", 1);
                PlayerPrefs.Save();
            }
            UnitCommandPanelShape = (RtsContextPanelShape)Mathf.Clamp(PlayerPrefs.GetInt(P + "UnitCommandPanelShape", 0), 0, 1);
            // Clamped to 0..4 before the cast.
            GraphicsPreset = (RtsGraphicsPreset)Mathf.Clamp(PlayerPrefs.GetInt(P + "GraphicsPreset", 2), 0, 4);
            Shadows = PlayerPrefs.GetInt(P + "Shadows", 1) != 0;
            ShadowDistance = PlayerPrefs.GetFloat(P + "ShadowDistance", 80f);
            EnvironmentDensity = PlayerPrefs.GetFloat(P + "EnvironmentDensity", .85f);
            GpuInstancing = PlayerPrefs.GetInt(P + "GpuInstancing", 1) != 0;
            ViewDistance = PlayerPrefs.GetFloat(P + "ViewDistance", 3200f);
            UnitSpriteQuality = Mathf.Clamp(PlayerPrefs.GetInt(P + "UnitSpriteQuality", 2), 0, 2);
            TextureMipmapLimit = Mathf.Clamp(PlayerPrefs.GetInt(P + "TextureMipmapLimit", 0), 0, 3);
            // Rounded up to a supported cap, so a stored 75 becomes 90.
            TargetFps = NormalizeFps(PlayerPrefs.GetInt(P + "TargetFps", 60));
            // Clamps the float fields that the reads above left unchecked; for example, a stored
            // CameraMoveSpeed of 500 becomes 120.
            Sanitize();
        }

        /// <summary>
        /// Sanitizes first, so the clamped values are what gets persisted. PlayerPrefs.Save at the
        /// end writes the keys to storage.
        /// </summary>
        public static void Save()
        {
            Sanitize();
            PlayerPrefs.SetInt(P + "ResolutionIndex", ResolutionIndex); PlayerPrefs.SetInt(P + "Fullscreen", Fullscreen ? 1 : 0);
            PlayerPrefs.SetFloat(P + "CameraMoveSpeed", CameraMoveSpeed);
            PlayerPrefs.SetFloat(P + "CameraRotateSpeed", CameraRotateSpeed); PlayerPrefs.SetFloat(P + "CameraZoomSpeed", CameraZoomSpeed);
            PlayerPrefs.SetFloat(P + "CameraMinHeight", CameraMinHeight); PlayerPrefs.SetFloat(P + "CameraMaxHeight", CameraMaxHeight);
            PlayerPrefs.SetFloat(P + "CameraMinPitch", CameraMinPitch); PlayerPrefs.SetFloat(P + "CameraMaxPitch", CameraMaxPitch);
            PlayerPrefs.SetFloat(P + "CursorScale", CursorScale); PlayerPrefs.SetFloat(P + "CursorAnimSpeed", CursorAnimSpeed);
            PlayerPrefs.SetInt(P + "AnimatedCursor", AnimatedCursor ? 1 : 0); PlayerPrefs.SetInt(P + "ShowTooltips", ShowTooltips ? 1 : 0);
            PlayerPrefs.SetInt(P + "ModVisualEffects", ModVisualEffects ? 1 : 0);
            PlayerPrefs.SetInt(P + "AmbientAnimations", AmbientAnimations ? 1 : 0);
            PlayerPrefs.SetInt(P + "NightWatchEffects", NightWatchEffects ? 1 : 0);
            PlayerPrefs.SetInt(P + "WeatherEffects", WeatherEffects ? 1 : 0);
            PlayerPrefs.SetInt(P + "CombatVfxEffects", CombatVfxEffects ? 1 : 0);
            PlayerPrefs.SetInt(P + "EnvironmentDecorEffects", EnvironmentDecorEffects ? 1 : 0);
            PlayerPrefs.SetInt(P + "BattlefieldShortcutVisible", BattlefieldShortcutVisible ? 1 : 0);
            PlayerPrefs.SetInt(P + "DayNightMode", (int)DayNightMode);
            PlayerPrefs.SetInt(P + "UnitCommandPanelShape", (int)UnitCommandPanelShape);
            PlayerPrefs.SetInt(P + "GraphicsPreset", (int)GraphicsPreset); PlayerPrefs.SetInt(P + "Shadows", Shadows ? 1 : 0);
            PlayerPrefs.SetFloat(P + "ShadowDistance", ShadowDistance); PlayerPrefs.SetFloat(P + "EnvironmentDensity", EnvironmentDensity);
            PlayerPrefs.SetInt(P + "GpuInstancing", GpuInstancing ? 1 : 0); PlayerPrefs.SetFloat(P + "ViewDistance", ViewDistance);
            PlayerPrefs.SetInt(P + "UnitSpriteQuality", UnitSpriteQuality); PlayerPrefs.SetInt(P + "TextureMipmapLimit", TextureMipmapLimit); PlayerPrefs.SetInt(P + "TargetFps", TargetFps);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Runs the same screen and quality steps as Apply, but without ApplyGraphicsRuntime's
        /// camera far-clip update and log line.
        /// </summary>
        public static void ApplyFrontEndRuntime(bool applyResolution = true)
        {
            Sanitize();
            // Inside the editor the resolution is never changed, even when applyResolution is
            // true.
            if (applyResolution && !Application.isEditor)
            {
                Vector2Int res = Resolutions[ResolutionIndex];
                Screen.SetResolution(res.x, res.y, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
            Application.targetFrameRate = TargetFps;
            // vSync is set to 0 because Unity ignores targetFrameRate while vSyncCount is nonzero.
            QualitySettings.vSyncCount = 0;
            QualitySettings.shadows = Shadows ? ShadowQuality.All : ShadowQuality.Disable;
            // With shadows off, the distance is also zeroed rather than keeping ShadowDistance.
            QualitySettings.shadowDistance = Shadows ? ShadowDistance : 0f;
            QualitySettings.globalTextureMipmapLimit = TextureMipmapLimit;
            // UnitSpriteQuality 0 gives .65, 1 gives 1, and 2 gives 1.4; values below 0 fall into
            // the first case.
            QualitySettings.lodBias = UnitSpriteQuality <= 0 ? .65f : UnitSpriteQuality == 1 ? 1f : 1.4f;
            QualitySettings.streamingMipmapsActive = true;
            // When no DayNightController instance exists, the day/night mode is not pushed.
            DayNightController.Instance?.ApplyUserMode();
        }

        /// <summary>
        /// Optionally sets the resolution outside the editor, then hands the rest to
        /// ApplyGraphicsRuntime.
        /// </summary>
        public static void Apply(bool applyResolution = true)
        {
            Sanitize();
            if (applyResolution && !Application.isEditor)
            {
                Vector2Int res = Resolutions[ResolutionIndex];
                Screen.SetResolution(res.x, res.y, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
            ApplyGraphicsRuntime();
        }


        /// <summary>
        /// Restores defaults in memory only; nothing is saved or applied until Save or an Apply
        /// method runs. The effect flags set above are set again by the High preset call.
        /// </summary>
        public static void ResetDefaults()
        {
            ResolutionIndex = 2; Fullscreen = true;
            CameraMoveSpeed = 30f; CameraRotateSpeed = 75f; CameraZoomSpeed = 150f;
            CameraMinHeight = 9f; CameraMaxHeight = 220f; CameraMinPitch = 28f; CameraMaxPitch = 78f;
            CursorScale = 1f; CursorAnimSpeed = 1f; AnimatedCursor = true; ShowTooltips = true;
            ModVisualEffects = true; AmbientAnimations = true; NightWatchEffects = true; WeatherEffects = true;
            CombatVfxEffects = true; EnvironmentDecorEffects = true; BattlefieldShortcutVisible = false;
            DayNightMode = RtsDayNightMode.DayOnly;
            UnitCommandPanelShape = RtsContextPanelShape.Rectangle;
            ApplyGraphicsPreset(RtsGraphicsPreset.High);
        }

        /// <summary>
        /// Any value other than the four named presets, including Custom, reads as "CUSTOM".
        /// </summary>
        public static string GraphicsPresetLabel => GraphicsPreset switch
        {
            RtsGraphicsPreset.Low => "LOW",
            RtsGraphicsPreset.Medium => "MEDIUM",
            RtsGraphicsPreset.High => "HIGH",
            RtsGraphicsPreset.Ultra => "ULTRA",
            _ => "CUSTOM"
        };

        /// <summary>
        /// Sets GraphicsPreset first. A value with no case, such as Custom, leaves every other
        /// field unchanged. Each named preset sets all six effect toggles and the frame cap, and
        /// only Ultra raises TargetFps to 120.
        /// </summary>
        public static void ApplyGraphicsPreset(RtsGraphicsPreset preset)
        {
            GraphicsPreset = preset;
            switch (preset)
            {
                case RtsGraphicsPreset.Low:
                    Shadows=false; ShadowDistance=0f; EnvironmentDensity=.35f; GpuInstancing=true; ViewDistance=1500f; UnitSpriteQuality=0; TextureMipmapLimit=2; TargetFps=60;
                    ModVisualEffects=false; AmbientAnimations=false; NightWatchEffects=false; WeatherEffects=false; CombatVfxEffects=false; EnvironmentDecorEffects=false; break;
                case RtsGraphicsPreset.Medium:
                    Shadows=true; ShadowDistance=45f; EnvironmentDensity=.6f; GpuInstancing=true; ViewDistance=2400f; UnitSpriteQuality=1; TextureMipmapLimit=1; TargetFps=60;
                    ModVisualEffects=true; AmbientAnimations=false; NightWatchEffects=false; WeatherEffects=false; CombatVfxEffects=true; EnvironmentDecorEffects=true; break;
                case RtsGraphicsPreset.High:
                    Shadows=true; ShadowDistance=80f; EnvironmentDensity=.85f; GpuInstancing=true; ViewDistance=3200f; UnitSpriteQuality=2; TextureMipmapLimit=0; TargetFps=60;
                    ModVisualEffects=true; AmbientAnimations=true; NightWatchEffects=true; WeatherEffects=true; CombatVfxEffects=true; EnvironmentDecorEffects=true; break;
                case RtsGraphicsPreset.Ultra:
                    Shadows=true; ShadowDistance=150f; EnvironmentDensity=1f; GpuInstancing=true; ViewDistance=5200f; UnitSpriteQuality=2; TextureMipmapLimit=0; TargetFps=120;
                    ModVisualEffects=true; AmbientAnimations=true; NightWatchEffects=true; WeatherEffects=true; CombatVfxEffects=true; EnvironmentDecorEffects=true; break;
            }
            Sanitize();
        }

        /// <summary>
        /// Relabels the preset only; the current graphics field values stay as they are.
        /// </summary>
        public static void MarkGraphicsCustom()
        {
            if (GraphicsPreset != RtsGraphicsPreset.Custom) GraphicsPreset = RtsGraphicsPreset.Custom;
        }

        /// <summary>
        /// Pushes the sanitized graphics fields into QualitySettings, the day/night controller and
        /// the main camera, then logs a summary.
        /// </summary>
        public static void ApplyGraphicsRuntime()
        {
            Sanitize();
            Application.targetFrameRate = TargetFps;
            QualitySettings.vSyncCount = 0;
            QualitySettings.shadows = Shadows ? ShadowQuality.All : ShadowQuality.Disable;
            QualitySettings.shadowDistance = Shadows ? ShadowDistance : 0f;
            QualitySettings.globalTextureMipmapLimit = TextureMipmapLimit;
            QualitySettings.lodBias = UnitSpriteQuality <= 0 ? .65f : UnitSpriteQuality == 1 ? 1f : 1.4f;
            QualitySettings.streamingMipmapsActive = true;
            DayNightController.Instance?.ApplyUserMode();
            Camera cam = Camera.main;
            // Camera.main can be null between scenes, so the far-clip update is skipped then. The
            // 600 floor matches Sanitize's lower bound for ViewDistance.
            if (cam != null) cam.farClipPlane = Mathf.Max(600f, ViewDistance);
            Debug.Log(string.Format("[Graphics ObjectSafe] preset={0} • no scene object mutation • shadows={1} • view={2:0} • textureMip={3} • fps={4}",
                GraphicsPresetLabel, Shadows, ViewDistance, TextureMipmapLimit, TargetFps));
        }

        /// <summary>
        /// Rounds up to the next supported cap: 45 gives 60, 91 gives 120, and 0 or any negative
        /// value gives 30.
        /// </summary>
        private static int NormalizeFps(int fps)
        {
            if (fps <= 30) return 30;
            if (fps <= 60) return 60;
            if (fps <= 90) return 90;
            return 120;
        }

        /// <summary>
        /// Holds every float and quality field inside a fixed range. ResolutionIndex and the enum
        /// fields are not touched here.
        /// </summary>
        private static void Sanitize()
        {
            CameraMoveSpeed = Mathf.Clamp(CameraMoveSpeed, 5f, 120f);
            CameraRotateSpeed = Mathf.Clamp(CameraRotateSpeed, 15f, 240f);
            CameraZoomSpeed = Mathf.Clamp(CameraZoomSpeed, 20f, 500f);
            CameraMinHeight = Mathf.Clamp(CameraMinHeight, 4f, 120f);
            // The lower bound uses the min height clamped just above, so a min of 100 with a max
            // of 50 gives a max of 105.
            CameraMaxHeight = Mathf.Clamp(CameraMaxHeight, CameraMinHeight + 5f, 2000f);
            CameraMinPitch = Mathf.Clamp(CameraMinPitch, 15f, 70f);
            // The lower bound uses the clamped min pitch, so a min of 70 with a max of 60 gives a
            // max of 75.
            CameraMaxPitch = Mathf.Clamp(CameraMaxPitch, CameraMinPitch + 5f, 88f);
            CursorScale = Mathf.Clamp(CursorScale, .5f, 2.5f);
            CursorAnimSpeed = Mathf.Clamp(CursorAnimSpeed, .25f, 3f);
            ShadowDistance = Mathf.Clamp(ShadowDistance, 0f, 500f);
            EnvironmentDensity = Mathf.Clamp(EnvironmentDensity, .1f, 1f);
            ViewDistance = Mathf.Clamp(ViewDistance, 600f, 7000f);
            UnitSpriteQuality = Mathf.Clamp(UnitSpriteQuality, 0, 2);
            TextureMipmapLimit = Mathf.Clamp(TextureMipmapLimit, 0, 3);
            TargetFps = NormalizeFps(TargetFps);
        }
    }
}
