/*
 * Places four route-infrastructure posts around each of three faction capitals and turns their
 * distance and integrity into convoy modifiers. Start builds the posts once into a shared list,
 * with cube visuals only outside multi-map mode. Every seven seconds each post is worn down by
 * nearby hostile agents or slowly repaired. The speed, protection and ambush queries all go
 * through BestEffect, so only posts of the asking faction count. An on-screen panel shows the last
 * event and has a repair button.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V63 — Hạ tầng thương đạo: dịch trạm, trạm ngựa, quan ải và đồn tuần.
    /// Chạy lớp kinh tế/AI mỗi bản đồ; chỉ ẩn việc tạo prop 3D ở chế độ nhiều bản đồ.
    /// </summary>
    public sealed class TradeRouteInfrastructureController : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points to this instance, so a
        /// newer instance is not wiped.
        /// </summary>
        public static TradeRouteInfrastructureController Instance { get; private set; }
        /// <summary>
        /// Integrity scales every effect the post gives. Ticking keeps it between 10 and 100.
        /// </summary>
        private sealed class Post { public string faction=""; public string code=""; public string name=""; public RouteInfrastructureType type; public float integrity=100f; public Vector3 position; public float patrolStrength; public GameObject root; }
        private readonly List<Post> posts=new List<Post>(); private float nextTick; private string lastEvent="Dịch trạm và tuần phòng đang bảo vệ thương đạo.";
        private void Awake(){Instance=this;} private void OnDestroy(){if(Instance==this)Instance=null;} private void Start(){BuildAll();}
        /// <summary>
        /// Posts sit 27 units from the capital centre: relay west, horse post east, pass south and
        /// patrol fort north. Without a capital controller, every faction uses the map's world
        /// centre. The last argument becomes patrolStrength.
        /// </summary>
        private void BuildAll(){foreach(string f in new[]{"wei","shu","wu"}){Vector3 c=FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(f):ThreeKingdomsMapController.WorldCenter;Add(f,"relay",RouteInfrastructureType.RelayStation,"Dịch Trạm",c+new Vector3(-27f,0,4f),4f);Add(f,"horse",RouteInfrastructureType.HorsePost,"Trạm Ngựa",c+new Vector3(27f,0,4f),3f);Add(f,"pass",RouteInfrastructureType.MountainPass,"Quan Ải",c+new Vector3(0,0,-27f),8f);Add(f,"patrol",RouteInfrastructureType.PatrolFort,"Đồn Tuần",c+new Vector3(0,0,27f),10f);}}
        private void Add(string faction,string suffix,RouteInfrastructureType type,string name,Vector3 pos,float patrol)
        {
            GameObject root=new GameObject(name+" • "+FactionVisualRegistry.ShortName(faction));root.transform.position=pos;
            // In multi-map mode the root object still sits at pos but gets no children. Only the
            // logic post is kept.
            if(!RtsMatchSetup.IsMultiMapMode) BuildVisual(root,type,faction); else root.name+=" • LOGIC ONLY V82";
            posts.Add(new Post{faction=faction,code=faction+"|"+suffix,name=name,type=type,position=pos,patrolStrength=patrol,root=root});
        }
        private void BuildVisual(GameObject root,RouteInfrastructureType type,string faction)
        {
            // Mountain passes are wider and patrol forts taller. Raising the cube by half its
            // height makes it sit on the ground.
            Color c=FactionVisualRegistry.ColorFor(faction);float w=type==RouteInfrastructureType.MountainPass?5.8f:3.8f,h=type==RouteInfrastructureType.PatrolFort?3.2f:2.2f;
            // The body collider becomes a trigger, and the flag and trough lose theirs, so posts
            // do not block units.
            var stall=GameObject.CreatePrimitive(PrimitiveType.Cube);stall.transform.SetParent(root.transform,false);stall.name="Công Trình";stall.transform.localPosition=new Vector3(0,h*.5f,0);stall.transform.localScale=new Vector3(w,h,3.2f);var sr=stall.GetComponent<Renderer>();if(sr)sr.material.color=new Color(.43f,.35f,.25f);var sc=stall.GetComponent<Collider>();if(sc)sc.isTrigger=true;
            var flag=GameObject.CreatePrimitive(PrimitiveType.Cube);flag.transform.SetParent(root.transform,false);flag.name="Cờ";flag.transform.localPosition=new Vector3(w*.45f,h+1f,0);flag.transform.localScale=new Vector3(.8f,.55f,.08f);var fr=flag.GetComponent<Renderer>();if(fr)fr.material.color=c;var fc=flag.GetComponent<Collider>();if(fc)Destroy(fc);
            if(type==RouteInfrastructureType.HorsePost){var barn=GameObject.CreatePrimitive(PrimitiveType.Cube);barn.transform.SetParent(root.transform,false);barn.name="Máng Ngựa";barn.transform.localPosition=new Vector3(0,.35f,-2.1f);barn.transform.localScale=new Vector3(2.3f,.45f,.65f);var br=barn.GetComponent<Renderer>();if(br)br.material.color=new Color(.27f,.16f,.08f);var bc=barn.GetComponent<Collider>();if(bc)Destroy(bc);} 
        }
        private void Update(){if(Time.time<nextTick)return;nextTick=Time.time+7f;foreach(Post p in posts)TickPost(p);}
        private void TickPost(Post p)
        {
            // Counts hostile agents within 9 units. Each post rescans all agents.
            float enemies=0;foreach(FactionBattleAgent a in Object.FindObjectsByType<FactionBattleAgent>()){if(a==null||Vector3.Distance(a.transform.position,p.position)>9f)continue;string f=FactionCombatRules.GetFaction(a.gameObject);if(FactionCombatRules.AreHostile(p.faction,f))enemies++;}
            // For example, 3 enemies take 1.95 integrity per tick, never going below 10. With no
            // enemies a post regains 0.18 per tick, up to 100. Contested forts and passes also
            // restore their faction's morale.
            if(enemies>0){p.integrity=Mathf.Max(10f,p.integrity-enemies*.65f);if(p.type==RouteInfrastructureType.PatrolFort||p.type==RouteInfrastructureType.MountainPass)StandingFactionArmyController.Instance?.RestoreMorale(p.faction,.12f);}else p.integrity=Mathf.Min(100f,p.integrity+.18f);
        }
        /// <summary>
        /// Only the strongest matching post counts, and its effect falls off linearly with
        /// distance. At 9 units within an 18 radius and 50 integrity, it gives 0.5 × 0.5 = 0.25.
        /// With no match the result is 0.
        /// </summary>
        private float BestEffect(string faction,Vector3 pos,RouteInfrastructureType type,float radius){float best=0;foreach(Post p in posts){if(p.faction!=faction||p.type!=type)continue;float d=Vector3.Distance(pos,p.position);if(d>radius)continue;best=Mathf.Max(best,(1f-d/radius)*(p.integrity/100f));}return best;}
        /// <summary>
        /// The result ranges from 1 to 1.46. For example, a relay effect of 0.25 alone gives 1.045.
        /// </summary>
        public float ConvoySpeedMultiplier(string faction,Vector3 pos){float relay=BestEffect(faction,pos,RouteInfrastructureType.RelayStation,18f),horse=BestEffect(faction,pos,RouteInfrastructureType.HorsePost,18f);return 1f+relay*.18f+horse*.28f;}
        public float ConvoyProtection(string faction,Vector3 pos){float pass=BestEffect(faction,pos,RouteInfrastructureType.MountainPass,15f),patrol=BestEffect(faction,pos,RouteInfrastructureType.PatrolFort,20f);return pass*5f+patrol*8f;}
        /// <summary>
        /// Full patrol and pass effect would give 0.33, so the clamp raises it to 0.38.
        /// </summary>
        public float AmbushRiskMultiplier(string faction,Vector3 pos){float patrol=BestEffect(faction,pos,RouteInfrastructureType.PatrolFort,22f),pass=BestEffect(faction,pos,RouteInfrastructureType.MountainPass,16f);return Mathf.Clamp(1f-patrol*.42f-pass*.25f,.38f,1f);}
        /// <summary>
        /// Picks the faction's closest post within 9999 units and adds 15 integrity, up to 100. If
        /// there is no such post, nothing changes and nothing is logged.
        /// </summary>
        public void RepairNearest(string faction,Vector3 pos){Post best=null;float bd=9999f;foreach(Post p in posts){if(p.faction!=faction)continue;float d=Vector3.Distance(pos,p.position);if(d<bd){bd=d;best=p;}}if(best==null)return;best.integrity=Mathf.Min(100f,best.integrity+15f);lastEvent=FactionVisualRegistry.ShortName(faction)+" tu sửa "+best.name+".";GameEventLog.Instance?.Add("THƯƠNG ĐẠO: "+lastEvent);}
        /// <summary>
        /// The button always repairs for "shu". It searches near that faction's capital, or near
        /// the origin when there is no capital controller.
        /// </summary>
        private void OnGUI(){ if(!RtsGameplayUiGate.Visible)return; if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;Rect r=new Rect(570,605,525,112);GUI.Box(r,"DỊCH TRẠM • TRẠM NGỰA • QUAN ẢI • ĐỒN TUẦN");GUI.Label(new Rect(r.x+12,r.y+27,495,20),lastEvent);GUI.Label(new Rect(r.x+12,r.y+52,495,20),"Dịch/Trạm Ngựa tăng tốc xe • Quan Ải/Đồn Tuần giảm nguy cơ phục kích.");if(GUI.Button(new Rect(r.x+12,r.y+77,160,22),RtsUiIconRegistry.ContentWithText(UiIconId.Repair,"TU SỬA","Tu sửa hạ tầng thương mại gần thủ đô"))){string f="shu";Vector3 c=FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(f):Vector3.zero;RepairNearest(f,c);} }
    }
}
