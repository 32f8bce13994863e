/*
 * Draws an F11-toggled window, shown only in multi-map mode while the UI gate is visible. It lists
 * the player's transfers from the passage controller, each with the tactics controller's advice
 * for its passage and five stance buttons. A click passes that transfer's passage id and the
 * chosen stance to SetTransferStance. Both controllers are read through their Instance fields on
 * every GUI pass.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public sealed class RtsRouteTacticsHudV39 : MonoBehaviour
    {
        bool open;
        Rect rect=new Rect(300,115f,610,410f);

        void Update()
        {
            // Key presses are ignored whenever the gameplay UI gate blocks input, so the window
            // cannot be toggled then.
            if(RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F11))
                open=!open;
        }

        void OnGUI()
        {
            if(!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            GUI.depth=-19050;
            rect=GUI.Window(390039,rect,Draw,"CHIẾN THUẬT HÀNH QUÂN • F11");
        }

        void Draw(int id)
        {
            RtsMultiMapPassageController passage=RtsMultiMapPassageController.Instance;
            RtsMultiMapRouteTacticsV39 tactics=RtsMultiMapRouteTacticsV39.Instance;
            // If either controller is missing, the window stays empty but can still be dragged
            // anywhere, because DragWindow with no rect covers the whole window.
            if(passage==null || tactics==null){GUI.DragWindow();return;}

            // Snapshots are fetched again on every GUI pass, so the list follows transfers as they
            // start and finish.
            IReadOnlyList<RtsMultiMapPassageController.TransferSnapshot> transfers=passage.GetPlayerTransfers();
            if(transfers.Count==0)
                GUILayout.Label("Không có đạo quân nào đang hành quân.");

            foreach(RtsMultiMapPassageController.TransferSnapshot transfer in transfers)
            {
                // Each transfer gets its own box, which holds its label and its row of stance
                // buttons.
                GUILayout.BeginVertical("box");
                GUILayout.Label(transfer.PassageId+" • "+transfer.UnitCount+" quân • "+
                    tactics.Advice(transfer.PassageId));

                GUILayout.BeginHorizontal();
                Button(passage,transfer.PassageId,"Bình thường",RtsMultiMapPassageController.TransitStance.Normal);
                Button(passage,transfer.PassageId,"Tiên phong",RtsMultiMapPassageController.TransitStance.ScoutAhead);
                Button(passage,transfer.PassageId,"Ẩn quân",RtsMultiMapPassageController.TransitStance.Concealed);
                Button(passage,transfer.PassageId,"Cấp hành",RtsMultiMapPassageController.TransitStance.ForcedMarch);
                Button(passage,transfer.PassageId,"Phục kích",RtsMultiMapPassageController.TransitStance.AmbushReady);
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
            }

            // The drag strip is the top 25 pixels, and its large width covers the full title bar
            // at any window width.
            GUI.DragWindow(new Rect(0,0,10000,25));
        }

        void Button(RtsMultiMapPassageController g, string id, string label,
            RtsMultiMapPassageController.TransitStance stance)
        {
            // Normal keeps the Move icon; every other stance replaces it with its own icon.
            UiIconId icon = UiIconId.Move;
            if(stance==RtsMultiMapPassageController.TransitStance.ScoutAhead) icon=UiIconId.FollowUnit;
            else if(stance==RtsMultiMapPassageController.TransitStance.Concealed) icon=UiIconId.Neutral;
            else if(stance==RtsMultiMapPassageController.TransitStance.ForcedMarch) icon=UiIconId.Speed;
            else if(stance==RtsMultiMapPassageController.TransitStance.AmbushReady) icon=UiIconId.Attack;
            // The stance change is sent only on the frame the button is clicked.
            if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(icon,label,"Đổi thế hành quân"))) g.SetTransferStance(id,stance);
        }
    }
}
