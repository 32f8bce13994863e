/*
 * Shows a five-second banner for the first encounter report, and an F9-toggled window listing
 * every report held by the encounter controller. The banner is drawn before the window's open,
 * visibility and multi-map checks, so it appears even while the window is closed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public sealed class RtsRouteEncounterHudV37 : MonoBehaviour
    {
        bool open;
        Rect rect = new Rect(420,120,500,330);

        void Update()
        {
            if (RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F9))
                open=!open;
        }

        void OnGUI()
        {
            RtsMultiMapRouteEncounterV37 controller=RtsMultiMapRouteEncounterV37.Instance;
            // Only Reports[0] is bannered, and only while less than 5 seconds have passed since
            // its Time on the unscaled clock, so a zero time scale does not freeze the countdown.
            if(controller!=null && controller.Reports.Count>0 && Time.unscaledTime-controller.Reports[0].Time<5f)
            {
                RtsMultiMapRouteEncounterV37.Report r=controller.Reports[0];
                GUI.Box(new Rect(Screen.width*.5f-250f,158,500,48),
                    "GIAO CHIẾN TRÊN ĐƯỜNG • "+r.Route+"\nTa -"+r.PlayerLoss+" | "+
                    "Địch -"+r.EnemyLoss+" • "+r.Result);
            }

            if(!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            GUI.depth=-19030;
            // Assigning the returned rect back keeps the window wherever the player dragged it.
            rect=GUI.Window(370037,rect,Draw,"BÁO CÁO HÀNH QUÂN • F9");
        }

        void Draw(int id)
        {
            RtsMultiMapRouteEncounterV37 controller=RtsMultiMapRouteEncounterV37.Instance;
            if(controller==null){GUI.DragWindow();return;}

            foreach(RtsMultiMapRouteEncounterV37.Report r in controller.Reports)
                GUILayout.Label(r.Route+" • Ta "+r.PlayerBefore+"(-"+r.PlayerLoss+") • "+
                    "Địch "+r.EnemyBefore+"(-"+r.EnemyLoss+") • "+r.Result);

            GUI.DragWindow(new Rect(0,0,10000,25));
        }
    }
}
