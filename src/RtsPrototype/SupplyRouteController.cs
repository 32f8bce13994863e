/*
 * Keeps a list of registered SupplyConvoy components and computes a supply factor for a unit's
 * position. The factor is 0.62 when the route to the unit is threatened and 1 otherwise. The route
 * runs from the nearest owned settlement, or from the team capital when there is none. A same-team
 * convoy in range raises the factor to at least 0.92. Every 3 seconds the player units on
 * threatened routes are counted, and an OnGUI panel shows that count with the player convoy count.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype
{
    public sealed class SupplyRouteController : MonoBehaviour
    {
        public static SupplyRouteController Instance { get; private set; }
        readonly List<SupplyConvoy> convoys = new(); float nextScan;
        public int PlayerThreatenedRoutes { get; private set; }
        void Awake()=>Instance=this;
        void OnDestroy(){if(Instance==this)Instance=null;}
        void Update()
        {
            // Destroyed convoys compare equal to null in Unity, so they are pruned every frame,
            // ahead of the scan throttle.
            convoys.RemoveAll(c=>c==null);
            if(Time.time<nextScan)return; nextScan=Time.time+3f;
            PlayerThreatenedRoutes=CountThreatenedRoutes(RtsTeam.Player);
        }
        public float GetRouteFactor(RtsTeam team, Vector3 unitPosition)
        {
            Vector3 capital=team==RtsTeam.Player?ThreeKingdomsMapController.PlayerCapitalCenter:ThreeKingdomsMapController.EnemyCapitalCenter;
            var sites=StrategicSettlementController.Instance;
            var nearest=sites==null?null:sites.FindNearestOwnedSite(team,unitPosition);
            Vector3 source=nearest==null?capital:nearest.transform.position;
            // Without a StrategicSettlementController the threat test is skipped and the factor
            // stays at 1. The 4.5 passed here matches the one used in CountThreatenedRoutes.
            float factor=sites!=null&&sites.IsRouteThreatened(team,source,unitPosition,4.5f)?0.62f:1f;
            foreach(var convoy in convoys)
            {
                // Convoy cover can only raise the factor, from 0.62 to 0.92; an unthreatened 1 is
                // kept.
                if(convoy!=null&&convoy.Team==team&&Vector3.Distance(convoy.transform.position,unitPosition)<=convoy.SupportRadius)
                    factor=Mathf.Max(factor,0.92f);
            }
            return factor;
        }
        int CountThreatenedRoutes(RtsTeam team)
        {
            int threatened=0; var sites=StrategicSettlementController.Instance;
            if(sites==null)return 0;
            foreach(var unit in Object.FindObjectsByType<RtsUnit>())
                if(unit!=null&&unit.IsAlive&&unit.Team==team&&unit.Role!=RtsUnitRole.Worker)
            {
                var nearest=sites.FindNearestOwnedSite(team,unit.transform.position);
                Vector3 source=nearest==null?(team==RtsTeam.Player?ThreeKingdomsMapController.PlayerCapitalCenter:ThreeKingdomsMapController.EnemyCapitalCenter):nearest.transform.position;
                if(sites.IsRouteThreatened(team,source,unit.transform.position,4.5f))
                {
                    threatened++;
                    // The count stops at 99, so the panel never shows more.
                    if(threatened>=99)break;
                }
            }
            return threatened;
        }
        /// <summary>
        /// Null and already-registered convoys are ignored, so each convoy appears at most once.
        /// </summary>
        public void Register(SupplyConvoy convoy){if(convoy!=null&&!convoys.Contains(convoy))convoys.Add(convoy);}
        void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible){return;}
            if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;
            GUI.Box(new Rect(Screen.width-250,308,230,66),"VẬN LƯƠNG");
            // The player convoy count is recomputed on every OnGUI call.
            GUI.Label(new Rect(Screen.width-238,334,210,20),"Tuyến bị uy hiếp: "+PlayerThreatenedRoutes); int foodConvoys=convoys.FindAll(c=>c!=null&&c.Team==RtsTeam.Player).Count;
            GUI.Label(new Rect(Screen.width-238,352,210,20),"Đoàn vận lương: "+foodConvoys);
        }
    }
}
