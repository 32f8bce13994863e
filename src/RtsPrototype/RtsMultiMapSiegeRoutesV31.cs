/*
 * Evaluates once a second whether enemy pressure around each passage's gate blockades the route.
 * It stores a strength per passage, enables or disables passages in the region graph, and raises
 * RouteBlockadeChanged only when a passage's blocked state flips. When four or more player units
 * hold a gate with no enemies present, the region's threat is drained and the region can be taken.
 * Query methods then use the stored strengths to pick retreat routes. Reinforcement requests move
 * garrison between player regions, subject to supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMultiMapSiegeRoutesV31 : MonoBehaviour
    {
        public static RtsMultiMapSiegeRoutesV31 Instance { get; private set; }
        public event Action<string,bool> RouteBlockadeChanged;
        /// <summary>
        /// Passage ids are compared case-insensitively in all three collections.
        /// </summary>
        readonly Dictionary<string,float> blockade = new Dictionary<string,float>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> blockedRoutes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A passage recorded here stays open even when it is blockaded.
        /// </summary>
        readonly Dictionary<string,bool> capturedPassages = new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase);
        RtsMultiMapPassageController graph;
        float nextTick;
        void Awake(){ if(Instance!=null&&Instance!=this){Destroy(this);return;} Instance=this; }
        /// <summary>
        /// Disabling the component here stops Update for the rest of the session. graph is read
        /// only once.
        /// </summary>
        void Start(){ graph=RtsMultiMapPassageController.Instance; if(!RtsMatchSetup.IsMultiMapMode||graph==null) enabled=false; }
        void OnDestroy(){ if(Instance==this) Instance=null; }
        void Update(){ if(!enabled||graph==null||Time.unscaledTime<nextTick)return; nextTick=Time.unscaledTime+1f; EvaluateRoutes(); }
        void EvaluateRoutes(){
            foreach(var p in graph.Passages){
                // The region examined is the passage's ToRegion, even though the variable is named
                // from.
                var from=graph.Regions.FirstOrDefault(r=>r.Id==p.ToRegion); if(from==null)continue;
                int gateEnemy=CountLiving(RtsTeam.Enemy,p.ToGate,6.5f); int gatePlayer=CountLiving(RtsTeam.Player,p.ToGate,6.5f);
                bool enemyOwnsOutside=from.EnemyOwned&&from.EnemyGarrison>0;
                float enemyPressure=gateEnemy+Mathf.Min(8,from.EnemyGarrison)*.35f;
                float friendlyPressure=gatePlayer*.65f;
                // With 2 enemies at the gate and an outside garrison of 10, enemy pressure is 2 +
                // 8 × 0.35 = 4.8. With 3 player units, friendly pressure is 1.95, giving a
                // strength of 2.85, which is at or above the 2.5 blocking threshold.
                float next=Mathf.Clamp(enemyPressure-friendlyPressure,0,12);
                bool wasBlocked=blockedRoutes.Contains(p.Id);
                blockade[p.Id]=next;
                // A strength at or above the threshold blocks the route only while the outside
                // region is enemy-owned with a positive garrison.
                bool blocked=next>=2.5f&&enemyOwnsOutside;
                if(blocked)blockedRoutes.Add(p.Id); else blockedRoutes.Remove(p.Id);
                if(blocked!=wasBlocked)RouteBlockadeChanged?.Invoke(p.Id,blocked);
                // SetPassageEnabled is called only on a change, which avoids repeated graph
                // updates every second.
                bool open=!blocked||from.PlayerOwned||capturedPassages.ContainsKey(p.Id);
                if(p.Enabled!=open)graph.SetPassageEnabled(p.Id,open);
                // Breaking a blockade drains the defender and eventually converts the region.
                if(gatePlayer>=4&&gateEnemy==0){ graph.SetRegionThreat(from.Id,Mathf.Max(0,from.Threat-.035f)); if(from.EnemyOwned&&from.EnemyGarrison<=0){graph.SetRegionOwnership(from.Id,true,false);capturedPassages[p.Id]=true;} }
            }
        }
        int CountLiving(RtsTeam team,Vector3 center,float radius){float sq=radius*radius;int n=0;foreach(var u in FindObjectsByType<RtsUnit>()) if(u!=null&&u.IsAlive&&u.Team==team&&(u.transform.position-center).sqrMagnitude<=sq)n++;return n;}
        /// <summary>
        /// This checks the stored strength alone and ignores the ownership condition that
        /// EvaluateRoutes also applies. Unknown ids count as unblocked.
        /// </summary>
        public bool IsBlocked(string passageId)=>blockade.TryGetValue(passageId,out var v)&&v>=2.5f;
        public float BlockadeStrength(string passageId)=>blockade.TryGetValue(passageId,out var v)?v:0;
        public bool CanRetreat(string fromRegion)=>graph.Passages.Any(p=>p.FromRegion==fromRegion&&p.Enabled&&!IsBlocked(p.Id));
        /// <summary>
        /// Passages leading to player-owned regions sort first, then the weakest blockade wins. The
        /// result is null when no enabled, unblocked passage leaves the region.
        /// </summary>
        public string BestRetreatDestination(string fromRegion)=>graph.Passages.Where(x=>x.FromRegion==fromRegion&&x.Enabled&&!IsBlocked(x.Id)).OrderByDescending(x=>graph.Regions.FirstOrDefault(r=>r.Id==x.ToRegion)?.PlayerOwned==true).ThenBy(x=>BlockadeStrength(x.Id)).FirstOrDefault()?.ToRegion;
        public bool RequestReinforcement(string destinationId){
            var supply=RtsMultiMapSupplyV33.Instance; if(supply!=null&&!supply.CanReinforce(destinationId))return false;
            // The source is the largest player garrison above 4, excluding the destination. The
            // destination does not have to be player-owned.
            var source=graph.Regions.Where(r=>r.PlayerOwned&&r.Id!=destinationId&&r.PlayerGarrison>4).OrderByDescending(r=>r.PlayerGarrison).FirstOrDefault();
            var target=graph.Regions.FirstOrDefault(r=>r.Id==destinationId);
            if(source==null||target==null)return false;
            // Exactly two units move; a source with 5 drops to 3. Supply, if present, is charged
            // 10 only after the move.
            source.PlayerGarrison-=2;target.PlayerGarrison+=2;
            if(supply!=null)supply.ConsumeForReinforcement(destinationId,10);
            return true;
        }
    }
}
