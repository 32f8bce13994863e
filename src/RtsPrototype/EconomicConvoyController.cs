/*
 * Runs supply carts that drive from a source point to their faction's capital and either deliver
 * cargo to the depot system or are destroyed by an ambush. Dispatch spawns a cart and adds it to a
 * list. Update moves each cart at a speed scaled by supply, infrastructure and terrain modifiers
 * taken from other controllers. Once every 1.5 seconds it also applies damage to carts that have
 * hostile agents nearby. The escort value that reduces this damage is recounted for each cart
 * every frame, and OnGUI shows the last event and per-faction cart counts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class EconomicConvoyController:MonoBehaviour
    {
        sealed class Convoy { public string faction=""; public CapitalDepotType destination; public float cargo,escort,hp=100f,created; public Vector3 target; public GameObject root; }
        /// <summary>
        /// lastEvent holds the latest delivery or ambush message for OnGUI. nextThreatTick is the
        /// time at which the next ambush check runs.
        /// </summary>
        readonly List<Convoy> convoys=new(); float nextThreatTick; string lastEvent="Thương đạo đang thông suốt.";
        public static EconomicConvoyController Instance{get;private set;}
        /// <summary>
        /// OnDestroy clears the static Instance only when it still points to this object, so a
        /// newer instance is not unset.
        /// </summary>
        void Awake(){Instance=this;} void OnDestroy(){if(Instance==this)Instance=null;}
        public bool Dispatch(string faction,Vector3 source,CapitalDepotType destination,float amount)
        {
            if(amount<=0f)return false;
            // Carts head for the faction's capital center, or for the map's world center when no
            // capital controller exists.
            Vector3 cap=FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(faction):ThreeKingdomsMapController.WorldCenter;
            GameObject root=new("Xe Lương • "+FactionVisualRegistry.ShortName(faction));root.transform.position=source+new Vector3(0f,.45f,0f);BuildCart(root,faction);
            convoys.Add(new(){faction=faction,destination=destination,cargo=amount,target=cap,root=root,created=Time.time});
            GameEventLog.Instance?.Add("THƯƠNG ĐẠO: "+FactionVisualRegistry.ShortName(faction)+" xuất phát đoàn xe chở "+Mathf.RoundToInt(amount)+" vật tư.");
            return true;
        }
        static void BuildCart(GameObject root,string faction)
        {
            Color c=FactionVisualRegistry.ColorFor(faction);
            GameObject box=GameObject.CreatePrimitive(PrimitiveType.Cube);box.transform.SetParent(root.transform,false);box.name="Thùng Xe";box.transform.localPosition=new Vector3(0f,.55f,0f);box.transform.localScale=new Vector3(1.8f,.85f,2.5f);
            // The body keeps its collider but as a trigger. The wheel and flag colliders are
            // destroyed outright.
            Renderer br=box.GetComponent<Renderer>();if(br!=null)br.material.color=new Color(.43f,.26f,.11f);Collider bc=box.GetComponent<Collider>();if(bc!=null)bc.isTrigger=true;
            // Runs twice, with side -1 and then 1, placing one wheel on each side at x = ±1.
            for(int side=-1;side<=1;side+=2){GameObject wheel=GameObject.CreatePrimitive(PrimitiveType.Cylinder);wheel.transform.SetParent(root.transform,false);wheel.name="Bánh Xe";wheel.transform.localPosition=new Vector3(side*1f,.35f,.45f);wheel.transform.localRotation=Quaternion.Euler(0f,0f,90f);wheel.transform.localScale=new Vector3(.55f,.16f,.55f);Renderer wr=wheel.GetComponent<Renderer>();if(wr!=null)wr.material.color=new Color(.18f,.12f,.07f);Collider wc=wheel.GetComponent<Collider>();if(wc!=null)Object.Destroy(wc);}
            GameObject flag=GameObject.CreatePrimitive(PrimitiveType.Cube);flag.transform.SetParent(root.transform,false);flag.name="Cờ Hộ Vận";flag.transform.localPosition=new Vector3(0f,1.65f,-.4f);flag.transform.localScale=new Vector3(.7f,.5f,.08f);Renderer fr=flag.GetComponent<Renderer>();if(fr!=null)fr.material.color=c;Collider fc=flag.GetComponent<Collider>();if(fc!=null)Object.Destroy(fc);
        }
        void Update()
        {
            // Iterates backwards so RemoveAt on arrival or ambush does not skip the next convoy.
            for(int i=convoys.Count-1;i>=0;i--)
            {
                // A cart destroyed elsewhere leaves a null root, and its entry is dropped here.
                Convoy c=convoys[i]; if(c.root==null){convoys.RemoveAt(i);continue;}
                c.escort=EscortStrength(c);
                float supply=FactionTerritorySupplyController.Instance!=null?FactionTerritorySupplyController.Instance.SupplyEfficiency(c.faction,c.root.transform.position):1f;
                float infra=TradeRouteInfrastructureController.Instance!=null?TradeRouteInfrastructureController.Instance.ConvoySpeedMultiplier(c.faction,c.root.transform.position):1f;
                float terr=TerrainLogisticsRouteController.Instance!=null?TerrainLogisticsRouteController.Instance.MovementMultiplier(c.faction,c.root.transform.position):1f;
                // A missing controller counts as 1. For example, supply 0.5, infra 1.2 and terrain
                // 1 give 2.6 × 0.6 = 1.56 units per second, and the clamp keeps the speed within
                // 0.35 to 5.2.
                float speed=Mathf.Clamp(2.6f*supply*infra*terr,.35f,5.2f);
                c.root.transform.position=Vector3.MoveTowards(c.root.transform.position,c.target,speed*Time.deltaTime);
                // Delivery triggers within 2.4 units because MoveTowards would only reach the
                // exact point on a later frame.
                if(Vector3.Distance(c.root.transform.position,c.target)<2.4f)
                {
                    CapitalDepotIndustryController.Instance?.ReceiveShipment(c.faction,c.destination,c.cargo);
                    lastEvent=FactionVisualRegistry.ShortName(c.faction)+" đưa "+Mathf.RoundToInt(c.cargo)+" vật tư về kho an toàn.";
                    GameEventLog.Instance?.Add("XE LƯƠNG ĐẾN NƠI: "+lastEvent);Object.Destroy(c.root);convoys.RemoveAt(i);continue;
                }
                // Every remaining convoy gets a threat check in the same frame, because the timer
                // moves forward only after the loop.
                if(Time.time>=nextThreatTick)ResolveThreat(c,i);
            }
            // Pushing the timer forward inside the loop would limit each tick's check to the last
            // convoy.
            if(Time.time>=nextThreatTick)nextThreatTick=Time.time+1.5f;
        }
        float EscortStrength(Convoy c)
        {
            // Counts same-faction agents within 7 units, matching faction names
            // case-insensitively. The count is capped at 12.
            float s=0f; FactionBattleAgent[] agents=Object.FindObjectsByType<FactionBattleAgent>();
            foreach(FactionBattleAgent a in agents)
            {
                if(a==null)continue;
                if(Vector3.Distance(a.transform.position,c.root.transform.position)>7f)continue;
                if(!string.Equals(FactionCombatRules.GetFaction(a.gameObject),c.faction,System.StringComparison.OrdinalIgnoreCase))continue;
                s+=1f;
            }
            return Mathf.Min(12f,s);
        }
        void ResolveThreat(Convoy c,int index)
        {
            float enemies=0f; FactionBattleAgent[] agents=Object.FindObjectsByType<FactionBattleAgent>();
            foreach(FactionBattleAgent a in agents)
            {
                if(a==null)continue; if(Vector3.Distance(a.transform.position,c.root.transform.position)>6.5f)continue;
                string f=FactionCombatRules.GetFaction(a.gameObject);
                if(FactionCombatRules.AreHostile(c.faction,f))enemies+=1f;
            }
            // With no hostile agent within 6.5 units, the convoy takes no damage.
            if(enemies<=0f)return;
            float protection=TradeRouteInfrastructureController.Instance!=null?TradeRouteInfrastructureController.Instance.ConvoyProtection(c.faction,c.root.transform.position):0f;
            float riskInfra=TradeRouteInfrastructureController.Instance!=null?TradeRouteInfrastructureController.Instance.AmbushRiskMultiplier(c.faction,c.root.transform.position):1f;
            float riskTerr=TerrainLogisticsRouteController.Instance!=null?TerrainLogisticsRouteController.Instance.AmbushMultiplier(c.faction,c.root.transform.position):1f;
            // Example: 3 enemies, escort 2 and protection 2 with both risk multipliers at 1 give
            // 21 − 8 − 2 = 11 damage. Any enemy presence deals at least 0.5, however strong the
            // escort.
            float damage=Mathf.Max(.5f,(enemies*7f-c.escort*4f-protection)*riskInfra*riskTerr);
            c.hp-=damage;
            if(c.hp>0f)return;
            // Lost share is 0.55 plus 0.04 per enemy, capped at 1. For example, 5 enemies on 100
            // cargo report 75 lost. The value is used only in the message.
            float lost=c.cargo*Mathf.Clamp01(.55f+enemies*.04f);
            lastEvent="Đoàn xe "+FactionVisualRegistry.ShortName(c.faction)+" bị phục kích, mất "+Mathf.RoundToInt(lost)+" vật tư.";
            GameEventLog.Instance?.Add("PHỤC KÍCH XE LƯƠNG: "+lastEvent);
            // Passes 0.12 and 18 to the territory supply controller for the ambushed faction.
            FactionTerritorySupplyController.Instance?.ApplyTemporaryRoutePenalty(c.faction,.12f,18f);
            Object.Destroy(c.root);convoys.RemoveAt(index);
        }
        /// <summary>
        /// Matches faction with ==, so unlike the escort count the comparison is case-sensitive.
        /// </summary>
        public int ActiveConvoys(string faction){int n=0;foreach(Convoy c in convoys)if(c.faction==faction)n++;return n;}
        void OnGUI()
        {
            // Draws nothing unless both the gameplay UI gate and the "nation_strategy" window are
            // visible.
            if(!RtsGameplayUiGate.Visible)return; if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;
            Rect r=new(20,605,540,112);GUI.Box(r,"THƯƠNG ĐẠO • XE LƯƠNG • HỘ TỐNG");GUI.Label(new(r.x+12,r.y+27,510,20),lastEvent);
            // Counts only the three hard-coded faction keys "wei", "shu" and "wu".
            GUI.Label(new(r.x+12,r.y+52,510,20),"Đang chạy: Ngụy "+ActiveConvoys("wei")+" • Thục "+ActiveConvoys("shu")+" • Ngô "+ActiveConvoys("wu"));
            GUI.Label(new(r.x+12,r.y+76,510,20),"Quân cùng phe đứng gần xe sẽ tự tạo lực lượng hộ tống.");
        }
    }
}
