/*
 * Turns each new strategic action of the war AI into a timed army crossing along a passage, then
 * spawns enemy units at the far gate when it arrives. A single instance checks the AI twice a
 * second and reads the AI's first plan. It queues a Transit for the enabled passage that matches
 * that plan's regions. Update resolves due transits through Arrive. Other code can shrink or
 * postpone a transit by passage id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype
{
 public sealed class RtsMultiMapAiArmyTransitV35:MonoBehaviour
 {
  public static RtsMultiMapAiArmyTransitV35 Instance{get;private set;}
  RtsMultiMapPassageController graph;RtsMultiMapWarAiV34 ai;float nextPoll;
  readonly List<Transit> transit=new List<Transit>();
  string lastAiAction="";
  public sealed class Transit
  {
   public string From,To,PassageId;public int Strength;public float ArrivalAt;public RtsMultiMapWarAiV34.PlanKind Kind;
  }
  public IReadOnlyList<Transit> ActiveTransits=>transit;
  void Awake(){ if(Instance!=null&&Instance!=this){Destroy(this);return;} Instance=this;}
  /// <summary>
  /// Stays disabled outside multi-map mode or when no passage controller exists, so nothing is ever
  /// queued.
  /// </summary>
  void Start(){graph=RtsMultiMapPassageController.Instance;ai=RtsMultiMapWarAiV34.Instance;if(!RtsMatchSetup.IsMultiMapMode||graph==null) enabled=false;}
  void OnDestroy(){if(Instance==this) Instance=null;}
  void Update()
  {
   if(!enabled)return;
   // Uses unscaled time, so polling and arrivals keep running while the game's time scale is
   // changed.
   if(Time.unscaledTime>=nextPoll){nextPoll=Time.unscaledTime+.5f;CaptureStrategicAction();}
   // Iterates backwards so RemoveAt does not skip the next entry.
   for(int i=transit.Count-1;i>=0;i--) if(Time.unscaledTime>=transit[i].ArrivalAt){Arrive(transit[i]);transit.RemoveAt(i);}
  }
  void CaptureStrategicAction()
  {
   if(ai==null)ai=RtsMultiMapWarAiV34.Instance;
   // A new action is detected only by its text changing, so a repeated identical action is not
   // queued again.
   if(ai==null||string.IsNullOrEmpty(ai.LastAction)||ai.LastAction==lastAiAction)return;
   lastAiAction=ai.LastAction;
   var plan=ai.Plans.FirstOrDefault();
   if(plan==null||plan.Kind==RtsMultiMapWarAiV34.PlanKind.Reinforce)return;
   var passage=graph.Passages.FirstOrDefault(p=>p.FromRegion==plan.From&&p.ToRegion==plan.To);
   if(passage==null||!passage.Enabled)return;
   int committed=ExtractCommitted(ai.LastAction);
   // Without a parsed count, a Blockade sends 1 unit and an Attack-type plan sends 3.
   if(committed<=0)committed=plan.Kind==RtsMultiMapWarAiV34.PlanKind.Blockade?1:3;
   transit.Add(new Transit{From=plan.From,To=plan.To,PassageId=passage.Id,Strength=committed,ArrivalAt=Time.unscaledTime+Mathf.Max(1f,passage.TravelSeconds),Kind=plan.Kind});
  }
  public int ApplyTransitLosses(string passageId,int losses)
  {
   // Only the first transit using this passage is affected; with losses 5 and Strength 3, applied
   // is 3 and the transit is dropped.
   var t=transit.FirstOrDefault(x=>x.PassageId==passageId);if(t==null||losses<=0)return 0;
   int applied=Mathf.Min(losses,t.Strength);t.Strength-=applied;
   if(t.Strength<=0)transit.Remove(t);return applied;
  }
  public bool DelayTransit(string passageId,float seconds)
  {
   var t=transit.FirstOrDefault(x=>x.PassageId==passageId);if(t==null)return false;
   t.ArrivalAt+=Mathf.Max(0f,seconds);return true;
  }
  int ExtractCommitted(string action)
  {
   int start=action.LastIndexOf('('),end=action.LastIndexOf(')');
   // Reads the number in the last parentheses and clamps it, so "(12)" gives 8 and "(0)" gives 1.
   if(start>=0&&end>start&&int.TryParse(action.Substring(start+1,end-start-1),out int n)) return Mathf.Clamp(n,1,8);
   return 0;
  }
  void Arrive(Transit t)
  {
   var passage=graph.Passages.FirstOrDefault(x=>x.Id==t.PassageId);if(passage==null)return;
   var to=graph.Regions.FirstOrDefault(r=>r.Id==t.To);
   // The garrison drops by the full Strength even if some spawns fail.
   if(to!=null)to.EnemyGarrison=Mathf.Max(0,to.EnemyGarrison-t.Strength);
   int spawned=0;
   for(int i=0;i<t.Strength;i++)
   {
    // Units spiral outward from the gate, with radius 1.4 at i=0 and 2.5 at i=4.
    float a=i*2.399963f,r=1.4f+.55f*Mathf.Sqrt(i);
    Vector3 p=passage.ToGate+new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r);
    RtsUnitRole role=ChooseRole(i,t.Kind);
    var unit=RtsBootstrap.Instance!=null?RtsBootstrap.Instance.SpawnEnemyUnit(p,role):null;
    if(unit==null)continue;spawned++;
    var dest=to!=null?to.Center:passage.ToGate+Vector3.forward*8;
    // Destinations form rows of three, 1.5 apart sideways and 1.2 apart in depth.
    unit.AttackMoveTo(dest+new Vector3((i%3-1)*1.5f,0,i/3*1.2f));
   }
   if(to!=null&&spawned>0)graph.SetRegionThreat(to.Id,Mathf.Clamp01(to.Threat+.08f));
  }
  RtsUnitRole ChooseRole(int index,RtsMultiMapWarAiV34.PlanKind kind)
  {
   if(kind==RtsMultiMapWarAiV34.PlanKind.Blockade)return index%2==0?RtsUnitRole.Archer:RtsUnitRole.Pikeman;
   // Pikemen fill two of every five slots.
   switch(index%5){case 0:return RtsUnitRole.Pikeman;case 1:return RtsUnitRole.Archer;case 2:return RtsUnitRole.Swordsman;case 3:return RtsUnitRole.Cavalry;default:return RtsUnitRole.Pikeman;}
  }
 }
}
