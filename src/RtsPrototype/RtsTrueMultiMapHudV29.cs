/*
 * Shows a show/hide button and a list of multi-map regions at fixed offsets from the right edge,
 * only in multi-map mode and only while RtsMultiMapPassageController.Instance exists. Each region
 * row is a button labelled with the region's name and ownership tag, plus an object count from
 * RtsTrueMultiMapRuntimeV29. Pressing the active region or a non-player region calls FocusRegion.
 * Pressing another player-owned region calls QuickTravelCamera.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// True MultiMap V29 region selector.
    /// Clicking a region focuses it or moves the camera to it.
    /// </summary>
    public sealed class RtsTrueMultiMapHudV29 : MonoBehaviour
    {
        /// <summary>
        /// Starts shown and is flipped only by the button.
        /// </summary>
        bool open = true;

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode)
            {
                return;
            }

            RtsMultiMapPassageController v28 =
                RtsMultiMapPassageController.Instance;

            if (v28 == null)
            {
                return;
            }

            GUI.depth = -18000;

            Rect openButton = new Rect(Screen.width - 330, 304, 86, 26);
            if (GUI.Button(openButton, open ? RtsUiIconRegistry.ContentWithText(UiIconId.Map, "ẨN MAP", "Ẩn bảng TRUE MULTIMAP") : RtsUiIconRegistry.ContentWithText(UiIconId.Map, "HIỆN MAP", "Hiện bảng TRUE MULTIMAP")))
            {
                open = !open;
            }

            if (!open)
            {
                return;
            }

            // The box height is 48 + 27 per region, capped at 190. Three regions give 129, and
            // from six regions on the cap applies.
            Rect panel = new Rect(
                Screen.width - 330,
                334,
                312,
                Mathf.Min(
                    190,
                    48 + v28.Regions.Count * 27));

            GUI.Box(
                panel,
                "TRUE MULTIMAP");

            float y = panel.y + 28;

            foreach (RtsMultiMapPassageController.RegionState r in v28.Regions)
            {
                bool active = r.Id == v28.ActiveRegionId;
                // Player ownership is checked before enemy ownership, so a region flagged both is
                // tagged as the player's.
                string suffix = r.PlayerOwned ? " [Ta]" :
                    r.EnemyOwned ? " [Địch]" : "";

                // The icon follows a precedence: active, then player-owned, then enemy-owned, then
                // other.
                GUIContent regionContent = RtsUiIconRegistry.ContentWithText(active ? UiIconId.Refresh : r.PlayerOwned ? UiIconId.City : r.EnemyOwned ? UiIconId.Missing : UiIconId.Harbor, r.DisplayName + suffix, active ? "Khu vực hiện tại" : "Focus/di chuyển camera tới khu vực");
                Color oldColor = GUI.color;
                // The active row is tinted with the Selected state colour, and the tint is
                // restored after its button.
                if (active) GUI.color = RtsUiIconRegistry.StateTint(RtsUiVisualState.Selected);
                if (GUI.Button(new Rect(panel.x + 8, y, 205, 23), regionContent))
                {
                    if (r.Id == v28.ActiveRegionId) v28.FocusRegion(r.Id);
                    else if (r.PlayerOwned) v28.QuickTravelCamera(r.Id);
                    else v28.FocusRegion(r.Id);
                }
                GUI.color = oldColor;

                // The count shows 0 when the runtime instance does not exist.
                int count =
                    RtsTrueMultiMapRuntimeV29.Instance != null
                        ? RtsTrueMultiMapRuntimeV29.Instance.MemberCount(r.Id)
                        : 0;

                GUI.Label(
                    new Rect(panel.x + 220, y, 80, 23),
                    count + " obj");

                y += 27;
            }
        }
    }
}
