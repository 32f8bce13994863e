/*
 * Runs the enemy side in multi-map mode by reading the shared region and passage graph. Every 4
 * seconds Think rebuilds the plan list: attacks or blockades on bordering player regions, attacks
 * on neutral regions, reinforcement of weak enemy regions, and counterattacks on threatened player
 * regions. Plans are then sorted by descending score. Every 7 seconds ExecuteBest acts on the top
 * plan only, moving enemy garrison between regions and raising the target's threat.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype{public sealed class RtsMultiMapWarAiV34:MonoBehaviour{public static RtsMultiMapWarAiV34 Instance{get;private set;}public enum PlanKind{Hold,Reinforce,Blockade,Assault,Retreat,CounterAttack}readonly List<AiPlan>plans=new();RtsMultiMapPassageController graph;string lastAction="";float nextThink,nextExecute;
public sealed class AiPlan{public PlanKind Kind;public string From;public string To;public string PassageId;public float Score;public string Reason;}
public IReadOnlyList<AiPlan>Plans=>plans;public string LastAction=>lastAction;
/// <summary>
/// Keeps a single instance; a later copy removes only its own component.
/// </summary>
void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;}
void Start(){graph=RtsMultiMapPassageController.Instance;if(!RtsMatchSetup.IsMultiMapMode||graph==null)enabled=false;}
void OnDestroy(){if(Instance==this)Instance=null;}
/// <summary>
/// Both timers start at zero, so the first frame runs Think before ExecuteBest and the list is
/// already filled. Unscaled time keeps the AI running even when the time scale is zero.
/// </summary>
void Update(){if(!enabled)return;if(Time.unscaledTime>=nextThink){nextThink=Time.unscaledTime+4f;Think();}if(Time.unscaledTime>=nextExecute){nextExecute=Time.unscaledTime+7f;ExecuteBest();}}
void Think(){
plans.Clear();
var enemyRegions=graph.Regions.Where(r=>r.EnemyOwned).ToList();
foreach(var enemy in enemyRegions){
 // Tấn công/giải vây người chơi giáp biên.
 foreach(var p in graph.Passages.Where(p=>p.FromRegion==enemy.Id)){
  var target=graph.Regions.FirstOrDefault(r=>r.Id==p.ToRegion);
  if(target==null)continue;
  if(target.PlayerOwned){
   // Example: player garrison 3 and supply disconnected gives pressure 13; enemy garrison 7 and
   // threat 0.5 give score 7+13-1=19, and the plan is an Assault because 7>=6.
   float pressure=12f-target.PlayerGarrison;
   var sup=RtsMultiMapSupplyV33.Instance?.Get(target.Id);
   if(sup!=null&&!sup.Connected)pressure+=4f;
   float power=enemy.EnemyGarrison;
   float score=power+pressure-target.Threat*2f;
   plans.Add(new AiPlan{Kind=power>=6?PlanKind.Assault:PlanKind.Blockade,From=enemy.Id,To=target.Id,PassageId=p.Id,Score=score,Reason="Thành người chơi giáp biên"});
  }else if(!target.EnemyOwned&&enemy.EnemyGarrison>=5){
   plans.Add(new AiPlan{Kind=PlanKind.Assault,From=enemy.Id,To=target.Id,PassageId=p.Id,Score=enemy.EnemyGarrison+3,Reason="Mở rộng vùng trung lập"});
  }
 }
 // Viện binh cho thành yếu.
 if(enemy.EnemyGarrison<=2){
  // Reinforcements come only from the strongest other enemy region holding at least 6.
  var src=graph.Regions.Where(r=>r.EnemyOwned&&r.Id!=enemy.Id&&r.EnemyGarrison>=6).OrderByDescending(r=>r.EnemyGarrison).FirstOrDefault();
  if(src!=null)plans.Add(new AiPlan{Kind=PlanKind.Reinforce,From=src.Id,To=enemy.Id,Score=10-enemy.EnemyGarrison,Reason="Cứu thành địch yếu"});
 }
}
// Phản công vùng người chơi đang bị đe dọa.
foreach(var lost in graph.Regions.Where(r=>r.PlayerOwned&&r.Threat>0.45f)){
 // The counterattack source is the strongest enemy region that has a passage into the threatened
 // region.
 var src=graph.Passages.Where(p=>p.ToRegion==lost.Id).Select(p=>graph.Regions.FirstOrDefault(r=>r.Id==p.FromRegion)).Where(r=>r!=null&&r.EnemyOwned).OrderByDescending(r=>r.EnemyGarrison).FirstOrDefault();
 if(src!=null)plans.Add(new AiPlan{Kind=PlanKind.CounterAttack,From=src.Id,To=lost.Id,Score=8+lost.Threat,Reason="Phản công vùng vừa mất"});
}
plans.Sort((a,b)=>b.Score.CompareTo(a.Score));
}
void ExecuteBest(){
// If the top plan fails its garrison check, nothing happens this cycle.
var p=plans.FirstOrDefault();if(p==null)return;
var from=graph.Regions.FirstOrDefault(r=>r.Id==p.From);var to=graph.Regions.FirstOrDefault(r=>r.Id==p.To);
if(from==null||to==null)return;
switch(p.Kind){
case PlanKind.Reinforce:{
 if(from.EnemyGarrison>=4){from.EnemyGarrison-=2;to.EnemyGarrison+=2;lastAction="AI viện binh "+from.DisplayName+" → "+to.DisplayName;}
 break;}
case PlanKind.Blockade:{
 if(from.EnemyGarrison>=3){from.EnemyGarrison--;to.EnemyGarrison++;graph.SetRegionThreat(to.Id,Mathf.Clamp01(to.Threat+0.08f));lastAction="AI phong tỏa "+to.DisplayName;}
 break;}
case PlanKind.Assault:
case PlanKind.CounterAttack:{
 // Sends half the garrison, clamped to 2..6: 5 sends 2, and 15 sends 6.
 if(from.EnemyGarrison>=5){int send=Mathf.Clamp(from.EnemyGarrison/2,2,6);from.EnemyGarrison-=send;to.EnemyGarrison+=send;graph.SetRegionThreat(to.Id,Mathf.Clamp01(to.Threat+0.12f));lastAction="AI tiến công "+from.DisplayName+" → "+to.DisplayName+" ("+send+")";}
 break;}
}
}
}}
