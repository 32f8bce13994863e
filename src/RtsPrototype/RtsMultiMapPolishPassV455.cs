/*
 * Keeps live player units controllable after region switches in multi-map mode, and shows AI army
 * transits. The guard notices a new active region in two ways: a once-a-second poll of the passage
 * controller and its TravelArrived event. On each change it scans live player units, asks each one
 * to make itself controllable and counts any that are off the NavMesh. If some are off the mesh,
 * it rebuilds navigation once per region and rescans shortly after. A separate HUD lists up to
 * four AI army transits.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// Keeps the selectable live player army correctly assigned to the NavMesh when switching regions.
    public sealed class RtsMultiMapActiveUnitControlGuardV455 : MonoBehaviour
    {
        private RtsMultiMapPassageController graph;
        private float next;
        private string lastRegion="";
        private int lastRepairCount=-1;
        private bool rebuiltForRegion;

        void Start()
        {
            // Later lookups in Update and RepairActiveArmy retry a missing controller, but only
            // this path subscribes to TravelArrived.
            graph=RtsMultiMapPassageController.Instance;
            if(graph!=null)graph.TravelArrived+=OnTravelArrived;
            Invoke(nameof(RepairActiveArmy),1.25f);
        }
        void OnDestroy(){ if(graph!=null)graph.TravelArrived-=OnTravelArrived; }
        void Update()
        {
            // Unscaled time keeps the poll running when Time.timeScale is zero.
            if(!RtsMatchSetup.IsMultiMapMode || Time.unscaledTime<next) return;
            next=Time.unscaledTime+1f;
            if(graph==null)graph=RtsMultiMapPassageController.Instance;
            if(graph==null)return;
            if(lastRegion!=graph.ActiveRegionId){ lastRegion=graph.ActiveRegionId; rebuiltForRegion=false; RepairActiveArmy();}
        }
        /// <summary>
        /// Storing the region here stops the next Update poll from repairing the same region a
        /// second time.
        /// </summary>
        private void OnTravelArrived(string id){ if(lastRegion!=id)rebuiltForRegion=false; lastRegion=id; Invoke(nameof(RepairActiveArmy),.25f); }
        private void RepairActiveArmy()
        {
            if(!RtsMatchSetup.IsMultiMapMode)return;
            if(graph==null)graph=RtsMultiMapPassageController.Instance;
            if(graph==null)return;
            int available=0,repaired=0,offMesh=0;
            foreach(RtsUnit u in FindObjectsByType<RtsUnit>(FindObjectsInactive.Exclude))
            {
                if(u==null||!u.IsAlive||u.Team!=RtsTeam.Player)continue;
                available++;
                if(u.EnsureFieldControllable())repaired++;
                var agent=u.GetComponent<UnityEngine.AI.NavMeshAgent>();
                // A unit counts as off-mesh when it has no agent, a disabled one, or one not
                // placed on the NavMesh.
                if(agent==null||!agent.enabled||!agent.isOnNavMesh)offMesh++;
            }
            lastRepairCount=repaired;
            Debug.Log($"[MultiMap Control V45.9] region={graph.ActiveRegionId} • activePlayer={available} • repaired={repaired} • offMesh={offMesh} • input={RtsGameplayUiGate.InputAllowed} • timeScale={Time.timeScale:0.00}");
            // Region changes must never require a second player input. If the active map
            // still has stale NavMesh links, rebuild it and repair once.
            if(offMesh>0 && !rebuiltForRegion && RtsBootstrap.Instance!=null)
            {
                // The flag is set before the rebuild, so the rescan 0.35 s later only repairs and
                // cannot start a second rebuild.
                rebuiltForRegion=true;
                Debug.LogWarning("[MultiMap Control V45.9] offMesh detected; rebuilding active-region NavMesh once.");
                RtsBootstrap.Instance.RebuildNavigationForRegion();
                Invoke(nameof(RepairActiveArmy),.35f);
            }
        }
    }

    /// HUD listing AI armies currently in transit between regions.
    public sealed class RtsAiTransitHudV35 : MonoBehaviour
    {
        void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            var tm=RtsMultiMapAiArmyTransitV35.Instance;
            if(tm==null||tm.ActiveTransits.Count==0)return;
            GUI.depth=-17600;
            // Boxes begin at y 78 and step down by 34 px, so four boxes end at y 210, 20 px from
            // the right edge.
            float y=78f;
            foreach(var t in tm.ActiveTransits.Take(4))
            {
                // Clamped at zero so an overdue transit shows 0s.
                float left=Mathf.Max(0,t.ArrivalAt-Time.unscaledTime);
                GUI.Box(new Rect(Screen.width-300,y,280,30),$"ĐỊCH HÀNH QUÂN • {t.From} → {t.To} • {left:0}s");
                y+=34;
            }
        }
    }
}
