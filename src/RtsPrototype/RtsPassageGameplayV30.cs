/*
 * In multi-map mode, draws a small siege panel and lets the Home key move the camera to the
 * player's home region. The passage controller is captured once in Start and the siege-routes
 * singleton is looked up each frame; until the controller is set, Update and OnGUI do nothing. The
 * reinforcement button asks the siege routes to send help to the active region. The retreat button
 * asks them for a destination and queues it as travel for the selected army. Every outcome goes
 * through Say, which sets a short message that OnGUI shows until it expires.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsPassageGameplayV30 : MonoBehaviour
    {
        public static RtsPassageGameplayV30 Instance{get;private set;}
        private RtsMultiMapPassageController graph;
        private string message="";
        private float messageUntil;

        private void Awake()
        {
            // A duplicate removes only this component, not its GameObject, and returns before
            // taking the singleton slot.
            if(Instance!=null && Instance!=this)
            {
                Destroy(this);
                return;
            }
            Instance=this;
        }

        private void Start()
        {
            // Read only once, so if the controller instance does not exist yet, graph stays null
            // and this component stays inactive.
            graph=RtsMultiMapPassageController.Instance;
        }

        private void OnDestroy()
        {
            // Cleared only by the owner, so a destroyed duplicate cannot empty the slot held by
            // the live instance.
            if(Instance==this)Instance=null;
        }

        private void Update()
        {
            if(!RtsMatchSetup.IsMultiMapMode||graph==null)return;
            if(Input.GetKeyDown(KeyCode.Home))FocusHome();
        }

        private void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible||!RtsMatchSetup.IsMultiMapMode||graph==null)
            {
                return;
            }

            // A lower GUI depth draws in front, so this panel sits above GUI drawn at higher
            // depths.
            GUI.depth=-17000;
            DrawSiegeControls();
            // Unscaled time lets the message expire even while the time scale is zero.
            if(Time.unscaledTime<messageUntil&&!string.IsNullOrEmpty(message))
            {
                GUI.Box(new Rect(Screen.width*.5f-240f,122f,480f,34f),message);
            }
        }

        private void DrawSiegeControls()
        {
            RtsMultiMapSiegeRoutesV31 siege=RtsMultiMapSiegeRoutesV31.Instance;
            if(siege==null)return;
            // Anchored to the bottom edge: on a 1080-pixel-high screen the panel's top is at
            // y=904.
            Rect rect=new Rect(18f,Screen.height-176f,205f,72f);
            GUI.Box(rect,"CÔNG THÀNH");
            if(GUI.Button(new Rect(rect.x+8f,rect.y+25f,91f,25f),RtsUiIconRegistry.ContentWithText(UiIconId.Army,"VIỆN BINH","Điều viện binh qua passage")))
            {
                if(siege.RequestReinforcement(graph.ActiveRegionId))Say("Đã điều 2 đơn vị đồn trú viện binh.");
                else Say("Không có thành đồng minh đủ quân viện trợ.");
            }
            if(GUI.Button(new Rect(rect.x+105f,rect.y+25f,91f,25f),RtsUiIconRegistry.ContentWithText(UiIconId.Retreat,"RÚT QUÂN","Rút quân khỏi passage")))
            {
                // A null or empty result means no retreat route. If queuing the travel fails, no
                // message is shown.
                string destination=siege.BestRetreatDestination(graph.ActiveRegionId);
                if(string.IsNullOrEmpty(destination))
                {
                    Say("Không có tuyến rút lui an toàn.");
                }
                else if(graph.QueueTravelSelectedArmy(destination))
                {
                    Say("Đang rút quân về "+DestinationName(destination)+".");
                }
            }
        }

        private string DestinationName(string id)
        {
            // Falls back to the raw id when no region matches.
            RtsMultiMapPassageController.RegionState r=graph.Regions.FirstOrDefault(x=>x.Id==id);
            return r==null?id:r.DisplayName;
        }

        private void FocusHome()
        {
            // Requires both flags, so a home region the player no longer owns does not count.
            RtsMultiMapPassageController.RegionState home=graph.Regions.FirstOrDefault(x=>x.IsHome&&x.PlayerOwned);
            if(home==null)
            {
                Say("Chưa có Thành Chính.");
                return;
            }

            graph.FocusRegion(home.Id);
            Say("Camera → "+home.DisplayName);
        }

        private void Say(string s)
        {
            message=s;
            // Each call replaces the current message and restarts its three-second window.
            messageUntil=Time.unscaledTime+3f;
        }
    }
}
