/*
 * Runs one team's supply wagon, which carries grain, drives toward a chosen point, takes damage
 * from nearby enemy units and passes grain to its team's army pool. Initialize must be called
 * first: it sets the team, the support radius and the expiry time, and registers the wagon with
 * the route controller. Update runs it all on timers: movement every frame, a raider check every
 * second and logistics every two seconds. The object is destroyed when its lifetime ends or its
 * health reaches zero.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class SupplyConvoy : MonoBehaviour
    {
        private float expireAt;
        private float nextThreatCheck;
        private float nextTransfer;
        private bool hasDestination;
        public RtsTeam Team { get; private set; }
        public float SupportRadius { get; private set; } = 13f;
        public float Health { get; private set; } = 260f;
        public float MaxHealth { get; private set; } = 260f;
        public bool IsAlive => Health > 0f;
        public float Grain { get; private set; } = 900f;
        public Vector3 Destination { get; private set; }
        public void Initialize(RtsTeam team, float lifetime = 240f, float radius = 13f)
        { Team=team; SupportRadius=radius; expireAt=Time.time+lifetime; SupplyRouteController.Instance?.Register(this); }
        public void SetDestination(Vector3 destination) { Destination=destination; hasDestination=true; }
        public void TakeDamage(float damage, RtsTeam? attacker=null)
        {
            // Negative damage counts as zero and health never goes below zero. The IsAlive check
            // stops loot from being paid out a second time after death.
            if(!IsAlive)return; Health=Mathf.Max(0f,Health-Mathf.Max(0f,damage));
            // The attacking team takes 45% of the grain left, so 900 grain gives 405. With no
            // attacker, no one gets any grain.
            if(Health<=0f){ if(attacker!=null&&Grain>0f)ArmyGrainController.Instance?.AddGrain(attacker.Value,Grain*.45f); GameEventLog.Instance?.Add((Team==RtsTeam.Player?"Quân ta":"Quân địch")+" mất Lương Xa; đối phương cướp được một phần quân lương."); Destroy(gameObject);}  
        }
        /// <summary>
        /// This also returns false when this call uses up the last of the grain.
        /// </summary>
        public bool Consume(float amount) { if(!IsAlive||Grain<=0f)return false; Grain=Mathf.Max(0f,Grain-Mathf.Max(0f,amount)); return Grain>0f; }
        /// <summary>
        /// Grain is capped at 1200, so 1150 plus 140 gives 1200.
        /// </summary>
        public void Refill(float amount) { Grain=Mathf.Min(1200f,Grain+Mathf.Max(0f,amount)); }
        private void Update()
        {
            if(Time.time>=expireAt) { Destroy(gameObject); return; }
            if(hasDestination) MoveTowardDestination();
            if(Time.time>=nextThreatCheck){ nextThreatCheck=Time.time+1f; ResolveNearbyRaiders(); }
            if(Time.time>=nextTransfer){ nextTransfer=Time.time+2f; HandleLogistics(); }
        }
        private void MoveTowardDestination()
        {
            Vector3 d=Destination-transform.position; d.y=0f;
            // 2.56 is 1.6 squared, so the wagon has arrived once it is within 1.6 units on the
            // horizontal plane.
            if(d.sqrMagnitude<2.5600002f){ hasDestination=false; return; }
            transform.position += d.normalized*3.2f*Time.deltaTime;
            transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(d.normalized),Time.deltaTime*5f);
        }
        private void HandleLogistics()
        {
            foreach(var b in FindObjectsByType<RtsBuilding>())
            {
                if(b==null||!b.IsAlive||b.Team!=Team) continue;
                if(Vector3.Distance(b.transform.position,transform.position)>5.5f) continue;
                // The wagon refills only below 1100 grain. It then returns early, so it gives out
                // no grain on that tick.
                if(b.Type==RtsBuildingType.Granary||b.Type==RtsBuildingType.Market||b.Type==RtsBuildingType.TownCenter)
                    if(Grain<1100f){ Refill(140f); return; }
            }
            if(Grain<=0f) return;
            int count=0;
            foreach(var u in FindObjectsByType<RtsUnit>()) if(u!=null&&u.IsAlive&&u.Team==Team&&u.Role!=RtsUnitRole.Worker&&Vector3.Distance(u.transform.position,transform.position)<=SupportRadius) count++;
            if(count>0)
            {
                // Each non-worker ally in range adds 5, capped at 90 and at the grain on hand. For
                // example, 20 units would ask for 100 but get 90.
                float give=Mathf.Min(Grain,Mathf.Min(90f,count*5f));
                Grain-=give; ArmyGrainController.Instance?.AddGrain(Team,give);
            }
        }
        private void ResolveNearbyRaiders()
        {
            foreach(var u in FindObjectsByType<RtsUnit>())
            {
                if(u==null||!u.IsAlive||u.Team==Team) continue;
                // 12.25 is 3.5 squared, so enemies within 3.5 units do damage.
                if((u.transform.position-transform.position).sqrMagnitude>12.25f) continue;
                float damage=u.Role==RtsUnitRole.Cavalry||u.Role==RtsUnitRole.Scout||u.Role==RtsUnitRole.SteppeLancer?24f:12f;
                TakeDamage(damage,u.Team);
                if(!IsAlive) break;
            }
        }
        private void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible) return;
            if(Team!=RtsTeam.Player||!IsAlive) return;
            Camera cam=Camera.main; if(cam==null) return;
            Vector3 screen=cam.WorldToScreenPoint(transform.position+Vector3.up*2f);
            // A point behind the camera has z at or below zero and gets no label.
            if(screen.z<=0f) return;
            // GUI y counts from the top of the screen, so the screen y is flipped.
            GUI.Label(new Rect(screen.x-48f,Screen.height-screen.y,120f,38f),"Lương Xa "+Mathf.CeilToInt(Health)+"/"+Mathf.CeilToInt(MaxHealth)+"\nLương "+Mathf.CeilToInt(Grain));
        }
    }
}
