using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Unit Viewer: a window for one unit, opened by the "XEM" button of a selection card when
    /// the sprite viewer is enabled in the Q panel settings. It shows the unit's picture and
    /// stats and, for a unit with a 3D soldier model, the model's debug state with buttons that
    /// force one animation clip ("AUTO" hands the model back to the unit's own state). Hidden
    /// while the Q settings disable the viewer or Z has hidden it. The window is moved and sized
    /// through RtsUiWindowManager under WindowKey.
    /// </summary>
    public sealed class RtsSoldier3DTestPanelV209 : MonoBehaviour
    {
        const string WindowKey = "unit_viewer_v209";
        /// <summary>
        /// The clip names the 3D animation driver registers.
        /// </summary>
        static readonly string[] States = { "Idle", "Walk", "Run", "Attack_A", "Attack_B", "Hit", "Death", "Victory" };
        static RtsSoldier3DTestPanelV209 instance;

        RtsUnit unit;
        bool open;
        string status = "";
        GUIStyle text;

        /// <summary>
        /// True while the viewer is open on a unit and the Q settings allow it.
        /// </summary>
        public static bool IsPanelCurrentlyAvailable => instance != null && instance.open && instance.unit != null && ViewerEnabled();

        public static void OpenForUnit(RtsUnit target)
        {
            if (target == null) return;
            if (instance == null) new GameObject("RTS Unit Viewer V20.9").AddComponent<RtsSoldier3DTestPanelV209>();
            // A previous unit's forced clip is released before switching.
            if (instance.unit != null && instance.unit != target) instance.ReleaseForcedAnimation();
            instance.unit = target; instance.open = true; instance.status = "";
            RtsQPanelSettingsV1.Instance?.RevealSpriteActionTestForExplicitOpen();
        }

        public static void CloseViewer()
        {
            if (instance == null) return;
            instance.ReleaseForcedAnimation();
            instance.unit = null; instance.open = false; instance.status = "";
        }

        /// <summary>
        /// Closes the viewer and forgets its saved position and size, so it opens at the default
        /// place next time.
        /// </summary>
        public static void ResetPanelStateAndPosition()
        {
            CloseViewer();
            PlayerPrefs.DeleteKey("RTS.UI.X." + WindowKey); PlayerPrefs.DeleteKey("RTS.UI.Y." + WindowKey);
            PlayerPrefs.DeleteKey("RTS.UI.W." + WindowKey); PlayerPrefs.DeleteKey("RTS.UI.H." + WindowKey);
        }

        void Awake() { if (instance != null && instance != this) { Destroy(gameObject); return; } instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        static bool ViewerEnabled() { var settings = RtsQPanelSettingsV1.Instance; return settings == null || settings.EnableSpriteViewer; }

        void ReleaseForcedAnimation()
        {
            if (unit == null) return;
            unit.GetComponent<RtsSoldier3DVisualV20>()?.DebugClearForcedAnimation();
        }

        void OnGUI()
        {
            if (!open || !RtsGameplayUiGate.Visible || !ViewerEnabled()) return;
            if (RtsQPanelSettingsV1.Instance != null && RtsQPanelSettingsV1.Instance.SpriteActionTestHidden) return;
            if (unit == null) { CloseViewer(); return; }
            if (text == null) text = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            int backupDepth = GUI.depth; GUI.depth = -990000;
            Rect r = RtsUiWindowManager.GetRect(WindowKey, new Rect(Screen.width - 460f, 120f, 440f, 470f), 380f, 360f);
            GUI.Box(r, "UNIT VIEWER • " + unit.Role);
            if (GUI.Button(new Rect(r.xMax - 34f, r.y + 4f, 28f, 24f), new GUIContent("×", "Đóng Unit Viewer"))) { CloseViewer(); GUI.depth = backupDepth; return; }

            Texture2D atlas = SpriteCombatVfx.GetSynchronizedUnitAtlas(unit.Role, out Rect uv);
            Rect picture = new Rect(r.x + 10f, r.y + 34f, 96f, 96f);
            if (atlas != null) GUI.DrawTextureWithTexCoords(picture, atlas, uv, true);
            else GUI.Box(picture, unit.Role.ToString());
            GUI.Label(new Rect(picture.xMax + 10f, picture.y, r.width - 126f, 96f),
                unit.name + "\nPhe: " + unit.Team + "\nHP " + Mathf.CeilToInt(unit.Health) + "/" + Mathf.CeilToInt(unit.MaxHealth) +
                "\nLệnh: " + unit.CurrentCommandName, text);

            float y = picture.yMax + 8f;
            RtsSoldier3DVisualV20 model = unit.GetComponent<RtsSoldier3DVisualV20>();
            if (model == null)
                GUI.Label(new Rect(r.x + 10f, y, r.width - 20f, 60f), "Đơn vị này không có mô hình 3D; chỉ xem ảnh và chỉ số.", text);
            else
            {
                GUI.Label(new Rect(r.x + 10f, y, r.width - 20f, 112f),
                    "Model: " + model.DebugResourcePath + "\nTrạng thái: " + model.DebugAnimationState +
                    "\nClip (" + model.DebugAnimationClipCount + "): " + model.DebugAnimationClips +
                    "\nBake: " + model.DebugAnimatedBakeActive + " • Skin: " + model.DebugDirectSkinActive + " • Rig: " + model.DebugRigLockStatus +
                    "\nBounds: " + model.DebugDirectBounds, text);
                y += 116f;
                float w = (r.width - 20f - 12f) / 3f;
                for (int i = 0; i <= States.Length; i++)
                {
                    Rect b = new Rect(r.x + 10f + (i % 3) * (w + 6f), y + (i / 3) * 32f, w, 28f);
                    if (i == States.Length)
                    {
                        if (GUI.Button(b, new GUIContent("AUTO", "Trả lại trạng thái thật của đơn vị"))) { model.DebugClearForcedAnimation(); status = "AUTO"; }
                    }
                    else if (GUI.Button(b, new GUIContent(States[i], "Ép phát clip " + States[i])))
                        status = model.DebugForceAnimation(States[i]) ? "Đang ép " + States[i] : "Không có clip " + States[i];
                }
                y += ((States.Length + 3) / 3) * 32f;
            }
            if (!string.IsNullOrEmpty(status)) GUI.Label(new Rect(r.x + 10f, y + 4f, r.width - 20f, 22f), status, text);
            RtsUiWindowManager.HandleWindow(WindowKey, r, 30f, 380f, 360f);
            GUI.depth = backupDepth;
        }
    }
}
