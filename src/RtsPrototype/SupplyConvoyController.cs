/*
 * Runs one grain supply convoy at a time, from dispatch to delivery or destruction. DispatchTo
 * spawns a cube at the player granary nearest the destination and charges food. It drives the cube
 * with a NavMeshAgent and picks nearby player combat units as escorts. Update then moves the route
 * line and spaces the escorts in a ring around the convoy. Once a second it applies damage from
 * enemy cavalry raids, reduced by the escorts. The convoy, agent, rule and health fields are
 * shared across these methods and reset on each dispatch, and a non-null convoy blocks any further
 * dispatch.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
namespace RtsPrototype
{
    public sealed class SupplyConvoyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if this component still holds it.
        /// </summary>
        public static SupplyConvoyController Instance { get; private set; }
        GameObject convoy; NavMeshAgent agent; LineRenderer routeLine; Vector3 target;
        /// <summary>
        /// Health starts at 100 on every dispatch and is shown as a percentage in Status while
        /// raids wear it down.
        /// </summary>
        float health; SupplyConvoyRuleDataRecord rule; readonly List<RtsUnit> escorts = new List<RtsUnit>();
        /// <summary>
        /// Time before which raid damage is not checked again.
        /// </summary>
        float nextRaidCheck;
        float nextEscortUpdate;
        public string Status { get; private set; } = "Chưa có đoàn vận lương";
        public bool ConvoyActive => convoy != null;
        public int EscortCount => escorts.Count;
        void Awake()=>Instance=this; void OnDestroy(){if(Instance==this)Instance=null;}
        public bool DispatchTo(Vector3 destination)
        {
            // A second dispatch is refused while a convoy exists, and the rule is looked up again
            // each time.
            if(ConvoyActive)return false; rule=ThreeKingdomsGameData.GetSupplyConvoyRule("grain_convoy");
            var econ=Object.FindAnyObjectByType<PlayerEconomy>(); if(rule==null||econ==null)return false;
            // The granary is chosen by distance to the destination, not to the city, and must be
            // an alive, finished player granary.
            var granary=Object.FindObjectsByType<RtsBuilding>().Where(b=>b!=null&&b.Team==RtsTeam.Player&&b.IsAlive&&!b.IsUnderConstruction&&b.Type==RtsBuildingType.Granary)
                .OrderBy(b=>(b.transform.position-destination).sqrMagnitude).FirstOrDefault();
            if(granary==null){Status="Cần Kho Lương để xuất đoàn vận lương";return false;}
            // Food is charged only after the granary check passes, so a missing granary costs
            // nothing.
            if(!econ.TrySpend(rule.dispatchFoodCost,0,0)){Status="Không đủ lương để xuất đoàn";return false;}
            target=destination; convoy=GameObject.CreatePrimitive(PrimitiveType.Cube); convoy.name="Đoàn Vận Lương";
            convoy.transform.position=granary.transform.position+Vector3.up*.55f; convoy.transform.localScale=new Vector3(1.45f,.75f,2.15f);
            var r=convoy.GetComponent<Renderer>(); if(r!=null)r.material.color=new Color(.48f,.28f,.1f);
            routeLine=convoy.AddComponent<LineRenderer>(); routeLine.positionCount=2; routeLine.startWidth=.1f; routeLine.endWidth=.04f; routeLine.material=new Material(Shader.Find("Sprites/Default")); routeLine.startColor=new Color(.95f,.72f,.2f,.75f); routeLine.endColor=new Color(.95f,.35f,.12f,.35f); routeLine.SetPosition(0,convoy.transform.position+Vector3.up*.7f); routeLine.SetPosition(1,target+Vector3.up*.15f);
            // Speed has a floor of 1.5, and stopping distance is half the delivery radius with the
            // same floor. With deliveryRadius 4 the agent stops about 2 units out, well inside the
            // 4-unit arrival check in Update.
            agent=convoy.AddComponent<NavMeshAgent>(); agent.speed=Mathf.Max(1.5f,rule.moveSpeed); agent.acceleration=10f; agent.angularSpeed=360f; agent.radius=.7f; agent.height=1.2f; agent.stoppingDistance=Mathf.Max(1.5f,rule.deliveryRadius*.5f); health=100f;
            WorldRegionController.Instance?.RegisterMapObject(convoy);
            // Escorts are assigned after the convoy exists, because AssignEscorts sorts by
            // distance to it and returns early when it is null.
            if(agent.isOnNavMesh)agent.SetDestination(target); AssignEscorts();
            Status="Đoàn vận lương đang ra tiền tuyến • hộ tống "+escorts.Count; GameEventLog.Instance?.Add("VẬN LƯƠNG: Xuất đoàn từ Kho Lương • tải "+rule.payload+" • hộ tống "+escorts.Count+"."); return true;
        }
        public bool DispatchToFront()
        {
            // The front is the alive, non-worker player unit farthest from the town center by
            // squared distance.
            var front=Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&u.IsAlive&&u.Role!=RtsUnitRole.Worker).OrderByDescending(u=>DistanceFromCity(u.transform.position)).FirstOrDefault();
            if(front==null){Status="Chưa có quân ngoài thành để tiếp tế";return false;}
            return DispatchTo(front.transform.position);
        }
        void Update()
        {
            if(convoy==null||rule==null)return;
            // Arrival compares squared distances, so a deliveryRadius of 4 means within 16.
            if(agent!=null&&agent.isOnNavMesh&&(convoy.transform.position-target).sqrMagnitude<=rule.deliveryRadius*rule.deliveryRadius)
            {
                // Delivery leaves a temporary supply point where the convoy stands. Returning here
                // skips the escort and raid logic for this frame.
                ArmyLogisticsController.Instance?.RegisterTemporarySupplyPoint(convoy.transform.position,rule.deliverySupplyRadius,rule.deliveryDuration); Status="Đã giao quân lương • điểm tiếp tế tiền tuyến hoạt động"; GameEventLog.Instance?.Add("VẬN LƯƠNG: Đã giao "+rule.payload+" quân lương."); Destroy(convoy); convoy=null;agent=null;return;
            }
            if(routeLine!=null){routeLine.SetPosition(0,convoy.transform.position+Vector3.up*.7f);routeLine.SetPosition(1,target+Vector3.up*.15f);}
            UpdateEscorts();
            var escortRule=ThreeKingdomsGameData.GetConvoyEscortRule("convoy_escort");
            // Enemies inside the ambush radius only change Status; they deal no damage here.
            var nearbyEnemy=escortRule==null?null:Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Enemy&&u.IsAlive&&(u.transform.position-convoy.transform.position).sqrMagnitude<=escortRule.ambushWarningRadius*escortRule.ambushWarningRadius).OrderBy(u=>(u.transform.position-convoy.transform.position).sqrMagnitude).FirstOrDefault();
            if(nearbyEnemy!=null&&escorts.Count>0)Status="CẢNH BÁO PHỤC KÍCH • hộ tống "+escorts.Count+" đang nghênh chiến";
            if(Time.time<nextRaidCheck)return;nextRaidCheck=Time.time+1f;
            // Only enemy cavalry and steppe lancers within 6 units (36 squared) can raid.
            var enemy=Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Enemy&&u.IsAlive&&(u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.SteppeLancer)&&(u.transform.position-convoy.transform.position).sqrMagnitude<=36f).OrderBy(u=>(u.transform.position-convoy.transform.position).sqrMagnitude).FirstOrDefault();
            // Worked example: cavalryRaidMultiplier 1.5, 4 escorts, maxEscorts 6, no cavalry
            // commandant. Defense is 1 + 4 × 0.035 = 1.14, so health drops about 10 × 1.5 / 1.14 ≈
            // 13.2 each second. Both divisor and multiplier have a floor of 1.
            if(enemy!=null){float defense=1f;var escortEntry=ThreeKingdomsGameData.GetConvoyEscortRule("convoy_escort");if(escortEntry!=null){defense+=Mathf.Min(escorts.Count,escortEntry.maxEscorts)*.035f;if(HeroOfficeAppointmentController.Instance?.GetHero("cavalry_commandant")!=null)defense+=escortEntry.cavalryCommandBonus;}health-=10f*Mathf.Max(1f,rule.cavalryRaidMultiplier)/Mathf.Max(1f,defense);Status="Đoàn vận lương bị kỵ binh tập kích • "+Mathf.CeilToInt(health)+"%";if(health<=0){GameEventLog.Instance?.Add("CẮT LƯƠNG: Đoàn vận lương đã bị tiêu diệt!");Destroy(convoy);convoy=null;agent=null;Status="Đường tiếp tế đã bị cắt";}}
        }
        void AssignEscorts()
        {
            // Clearing first means a missing rule or convoy leaves no escorts.
            escorts.Clear(); var escortRule=ThreeKingdomsGameData.GetConvoyEscortRule("convoy_escort"); if(escortRule==null||convoy==null)return;
            // Takes the closest alive player units, leaving out workers, siege and commanders, up
            // to maxEscorts. A negative maxEscorts counts as zero.
            escorts.AddRange(Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&u.IsAlive&&u.Role!=RtsUnitRole.Worker&&u.Role!=RtsUnitRole.Siege&&!u.IsCommander).OrderBy(u=>(u.transform.position-convoy.transform.position).sqrMagnitude).Take(Mathf.Max(0,escortRule.maxEscorts)));
            foreach(var escort in escorts)escort.SetStance(RtsCombatStance.Defensive);
        }
        void UpdateEscorts()
        {
            // Escort orders are reissued at most every 1.2 seconds.
            if(convoy==null||Time.time<nextEscortUpdate)return;nextEscortUpdate=Time.time+1.2f;
            var escortRule=ThreeKingdomsGameData.GetConvoyEscortRule("convoy_escort");if(escortRule==null)return;
            // Dead or destroyed escorts are pruned before the angles are computed, so the ring
            // closes up evenly.
            escorts.RemoveAll(u=>u==null||!u.IsAlive);
            for(int i=0;i<escorts.Count;i++)
            {
                var escort=escorts[i];
                // Spreads escorts evenly round the circle; with 4 escorts the slots sit at 0, 90,
                // 180 and 270 degrees.
                float a=Mathf.PI*2f*i/Mathf.Max(1,escorts.Count);
                var offset=new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a))*escortRule.escortFollowRadius;
                // An order is sent only when an escort is more than 3 units (9 squared) from its
                // slot, so settled escorts are not re-pathed. Attack-move lets them fight on the
                // way.
                if((escort.transform.position-(convoy.transform.position+offset)).sqrMagnitude>9f)escort.AttackMoveTo(convoy.transform.position+offset);
            }
        }
        static float DistanceFromCity(Vector3 p)
        {
            var city=Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(b=>b!=null&&b.Team==RtsTeam.Player&&b.IsAlive&&b.Type==RtsBuildingType.TownCenter);
            // With no town center, distance is measured from the world origin.
            return city==null?p.sqrMagnitude:(p-city.transform.position).sqrMagnitude;
        }
    }
}
