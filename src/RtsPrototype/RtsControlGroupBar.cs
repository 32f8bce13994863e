/*
 * Draws an IMGUI panel near the top-left with five control-group chips that call into the
 * selection controller, and it can collapse to a title and a toggle button. Each OnGUI pass
 * rebuilds the panel rect and stores it, so the static IsGuiPointInside can tell other code
 * whether a GUI-space point lies on the bar. That rect has zero width until the first draw.
 * Initialize must supply the selection controller, and nothing is drawn before that or while the
 * gameplay UI gate hides it. Styles and textures are built lazily inside OnGUI, where GUI.skin is
 * available.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>Small collapsible control capsule for groups 1-5.</summary>
    public sealed class RtsControlGroupBar : MonoBehaviour
    {
        /// <summary>
        /// The most recent Awake replaces any earlier instance. Only the current instance clears it
        /// on destroy.
        /// </summary>
        static RtsControlGroupBar instance;
        public static RtsControlGroupBar Instance => instance;
        public static bool IsGuiPointInside(Vector2 guiPoint)
        { return instance != null && instance.lastRect.width > 0f && instance.lastRect.Contains(guiPoint); }

        RtsSelectionController selection;
        Rect lastRect;
        GUIStyle activeStyle;
        GUIStyle emptyStyle;
        GUIStyle hintStyle;
        GUIStyle toggleStyle;
        Texture2D activeTex;
        Texture2D emptyTex;
        Texture2D borderTex;
        bool collapsed;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public void Initialize(RtsSelectionController selectionController) { selection = selectionController; }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || selection == null) return;
            EnsureStyles();
            // A very low GUI.depth draws this panel above OnGUI content that uses higher depths.
            GUI.depth = -32500;
            float width = collapsed ? 168f : 350f;
            float height = collapsed ? 34f : 48f;
            // The position is fixed. The panel is 168×34 when collapsed and 350×48 when expanded.
            lastRect = new Rect(18f, 66f, width, height);
            GUI.color = new Color(0.015f, 0.02f, 0.025f, 0.94f);
            GUI.DrawTexture(lastRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(lastRect.x + 8f, lastRect.y + 4f, 105f, 20f), collapsed ? "TỔ ĐỘI 1–5" : "TỔ ĐỘI", hintStyle);
            // The toggle flips `collapsed`, and the new size applies from the next OnGUI pass.
            if (GUI.Button(new Rect(lastRect.xMax - 31f, lastRect.y + 4f, 25f, 25f), collapsed ? RtsUiIconRegistry.Content(UiIconId.Next, "Mở thanh nhóm", "MỞ") : RtsUiIconRegistry.Content(UiIconId.Previous, "Thu gọn thanh nhóm", "THU"), toggleStyle)) collapsed = !collapsed;
            // When collapsed, only the title and toggle are shown, so no group chips can be
            // clicked.
            if (collapsed) return;
            GUI.Label(new Rect(lastRect.x + 8f, lastRect.y + 24f, 78f, 16f), "1–5 gọi", hintStyle);
            float left = lastRect.x + 92f;
            float gap = 5f;
            // Five chips share the width left after a 100 px margin and four 5 px gaps. When
            // expanded, this gives (350 − 100 − 20) / 5 = 46 px each.
            float chipW = (lastRect.width - 100f - gap * 4f) / 5f;
            for (int n = 1; n <= 5; n++)
            {
                bool has = selection.IsControlGroupRegistered(n);
                // A group containing a building shows "N" instead of a unit count. An unregistered
                // group shows a dash.
                string count = has ? (selection.ControlGroupHasBuilding(n) ? "N" : selection.GetControlGroupUnitCount(n).ToString()) : "—";
                Rect r = new Rect(left + (n - 1) * (chipW + gap), lastRect.y + 7f, chipW, 34f);
                GUIContent chip = RtsUiIconRegistry.ContentWithText(has ? UiIconId.ControlGroupActive : UiIconId.ControlGroupEmpty, n + "\n" + count,
                    has ? "Gọi tổ đội " + n : "Gán lựa chọn vào tổ đội " + n);
                // Clicking a registered chip recalls that group. Clicking an empty chip assigns
                // the current selection to it.
                if (GUI.Button(r, chip, has ? activeStyle : emptyStyle))
                {
                    if (has) selection.RecallControlGroup(n);
                    else selection.AssignControlGroup(n);
                }
            }
        }

        void EnsureStyles()
        {
            // A non-null activeStyle marks that all styles and textures already exist, so they are
            // built only once.
            if (activeStyle != null) return;
            activeTex = MakeTexture(new Color(0.44f, 0.29f, 0.05f, 1f));
            emptyTex = MakeTexture(new Color(0.07f, 0.075f, 0.08f, 1f));
            borderTex = MakeTexture(new Color(0.75f, 0.54f, 0.15f, 1f));
            activeStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(2, 2, 1, 1) };
            activeStyle.normal.background = activeTex; activeStyle.hover.background = borderTex; activeStyle.active.background = borderTex;
            activeStyle.normal.textColor = Color.white; activeStyle.hover.textColor = Color.white; activeStyle.active.textColor = Color.white;
            // The empty style copies the active one and changes only its normal background and
            // text colors. Its hover and pressed states keep the gold border texture.
            emptyStyle = new GUIStyle(activeStyle); emptyStyle.normal.background = emptyTex;
            emptyStyle.normal.textColor = new Color(0.43f, 0.45f, 0.48f); emptyStyle.hover.textColor = new Color(0.86f, 0.86f, 0.86f);
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            hintStyle.normal.textColor = new Color(0.88f, 0.74f, 0.36f);
            toggleStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
        }

        /// <summary>
        /// Builds a 1×1 texture that IMGUI stretches as a flat-color background. Apply uploads the
        /// pixel so it can be drawn.
        /// </summary>
        static Texture2D MakeTexture(Color color)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color); tex.Apply();
            return tex;
        }
    }
}
