/*
 * F12 toggles an IMGUI window, but only when the input gate allows it. The window draws only in
 * multimap mode while the UI is visible. It shows the active region and loaded scene, then lists
 * each region tagged SCENE or COMPAT depending on whether the loader has an authored scene for it.
 */
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class RtsBattlefieldSceneStatusV41 : MonoBehaviour
    {
        bool open;
        /// <summary>
        /// The window position persists because GUI.Window returns the rectangle after any drag.
        /// </summary>
        Rect rect = new Rect(70f, 90f, 520f, 360f);
        void Update()
        {
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F12)) open = !open;
        }
        void OnGUI()
        {
            if (!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            GUI.depth = -19100;
            rect = GUI.Window(410041, rect, Draw, "TRUE MULTIMAP STATUS • F12");
        }
        void Draw(int id)
        {
            RtsMultiMapPassageController ctrl = RtsMultiMapPassageController.Instance;
            RtsAdditiveBattlefieldLoaderV41 loader = RtsAdditiveBattlefieldLoaderV41.Instance;
            // If either singleton is missing, a notice is drawn and the window still stays
            // draggable.
            if (ctrl == null || loader == null)
            {
                GUILayout.Label("Loader chưa sẵn sàng.");
                GUI.DragWindow();
                return;
            }
            GUILayout.Label("Battlefield hiện tại: " + ctrl.ActiveRegionId);
            // An empty ActiveScene is shown as the compatibility-isolation text instead.
            GUILayout.Label("Unity Scene vật lý: " +
                (string.IsNullOrEmpty(loader.ActiveScene) ? "V40 compatibility isolation" : loader.ActiveScene));
            GUILayout.Space(6f);
            foreach (RtsMultiMapPassageController.RegionState r in ctrl.Regions)
            {
                GUILayout.Label(
                    (loader.HasAuthoredScene(r.Id) ? "[SCENE] " : "[COMPAT] ") +
                    r.DisplayName + " • " + r.Id);
            }
            GUILayout.Space(8f);
            GUILayout.Label("[SCENE] = scene Unity riêng đã có trong Build Settings");
            GUILayout.Label("[COMPAT] = đang dùng hard-isolation V40");
            // Dragging is limited to the top 25 pixels, so the labels below do not start a drag.
            GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
    }
}
