/*
 * Places five production sites around each of the "wei", "shu" and "wu" capitals in Start, either
 * with primitive visuals or, in multi-map mode, as bare objects. Every 8 seconds each site adds
 * output scaled by the faction's route integrity, governance multiplier and its own integrity to a
 * stock capped at 160. Once the stock reaches 6, up to 12 units are shipped to a matching depot
 * type, first by river when a random roll allows, otherwise by land convoy. DamageNearestHostile
 * lowers a site's integrity and stock, ProductionIntegrity averages integrity per faction, and
 * OnGUI lists sites in the strategy window.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
public sealed class RegionalProductionController:MonoBehaviour{
 public static RegionalProductionController Instance{get;private set;}
 /// <summary>
 /// integrity starts at 100 and acts as a percentage on output; stored is the unshipped stock.
 /// </summary>
 private sealed class Site{public string faction="",code="",name="";public RegionalProductionType type;public Vector3 position;public float output,integrity=100,stored;public GameObject root;}
 /// <summary>
 /// nextTick starts at 0, so the first production tick happens on the first Update.
 /// </summary>
 private readonly List<Site> sites=new List<Site>();float nextTick=0;string lastEvent="Các cơ sở sản xuất địa phương đang hoạt động.";
 void Awake(){Instance=this;}void OnDestroy(){if(Instance==this)Instance=null;}
 void Start(){BuildAll();}
 /// <summary>
 /// Without a capital controller every faction's sites are placed around the world center.
 /// </summary>
 void BuildAll(){foreach(string f in new[]{"wei","shu","wu"}){Vector3 c=FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(f):ThreeKingdomsMapController.WorldCenter;
 Add(f,"tuntian",RegionalProductionType.TuntianFarm,"Đồn Điền",c+new Vector3(-19,0,13),14);Add(f,"farm",RegionalProductionType.Farmstead,"Nông Trang",c+new Vector3(19,0,13),10);Add(f,"smithy",RegionalProductionType.Smithy,"Lò Rèn",c+new Vector3(-19,0,-14),7);Add(f,"carpenter",RegionalProductionType.CarpenterWorkshop,"Xưởng Mộc",c+new Vector3(19,0,-14),6);Add(f,"market",RegionalProductionType.CityMarket,"Chợ Thành",c+new Vector3(0,0,18),9);} }
 /// <summary>
 /// Site code combines faction and suffix with a "|" separator.
 /// </summary>
 void Add(string faction,string suffix,RegionalProductionType type,string name,Vector3 pos,float output){GameObject g=new GameObject(name+" • "+FactionVisualRegistry.ShortName(faction));g.transform.position=pos;if(!RtsMatchSetup.IsMultiMapMode)BuildVisual(g,type,faction);else g.name+=" • LOGIC ONLY V78";sites.Add(new Site{faction=faction,code=faction+"|"+suffix,name=name,type=type,position=pos,output=output,root=g});}
 /// <summary>
 /// Farm types get a 5 by 3 grid of plots with their colliders removed; other types get a building
 /// whose collider is made a trigger and a roof tinted in the faction color.
 /// </summary>
 void BuildVisual(GameObject root,RegionalProductionType type,string faction){Color color=FactionVisualRegistry.ColorFor(faction);if(type==RegionalProductionType.TuntianFarm||type==RegionalProductionType.Farmstead){for(int x=-2;x<=2;x++)for(int z=-1;z<=1;z++){GameObject p=GameObject.CreatePrimitive(PrimitiveType.Cube);p.transform.SetParent(root.transform,false);p.name="Luống Ruộng";p.transform.localPosition=new Vector3(x*1.1f,.12f,z*1.25f);p.transform.localScale=new Vector3(.85f,.22f,.8f);var rr=p.GetComponent<Renderer>();if(rr!=null)rr.material.color=new Color(.56f,.49f,.20f);var cc=p.GetComponent<Collider>();if(cc!=null)Destroy(cc);} }
 else{GameObject b=GameObject.CreatePrimitive(PrimitiveType.Cube);b.transform.SetParent(root.transform,false);b.name="Nhà Sản Xuất";b.transform.localPosition=new Vector3(0,1.1f,0);b.transform.localScale=new Vector3(4.2f,2.2f,3.3f);var rr=b.GetComponent<Renderer>();if(rr!=null)rr.material.color=new Color(.44f,.33f,.22f);var cc=b.GetComponent<Collider>();if(cc!=null)cc.isTrigger=true;GameObject roof=GameObject.CreatePrimitive(PrimitiveType.Cylinder);roof.transform.SetParent(root.transform,false);roof.name="Mái";roof.transform.localPosition=new Vector3(0,2.55f,0);roof.transform.localScale=new Vector3(2.55f,.22f,2.05f);var rrr=roof.GetComponent<Renderer>();if(rrr!=null)rrr.material.color=color;var cc2=roof.GetComponent<Collider>();if(cc2!=null)Destroy(cc2);} }
 void Update(){if(Time.time<nextTick)return;nextTick=Time.time+8f;foreach(Site s in sites)TickSite(s);}
 /// <summary>
 /// Example: output 14, route integrity 80, governance 1 and site integrity 50 give 14 × 0.8 × 1 ×
 /// 0.5 = 5.6 per tick, below the 6 needed to ship.
 /// </summary>
 void TickSite(Site s){float integrity=FactionTerritorySupplyController.Instance!=null?FactionTerritorySupplyController.Instance.RouteIntegrity(s.faction):100f;float gov=GovernmentOfficeCompoundController.Instance!=null?GovernmentOfficeCompoundController.Instance.GovernanceMultiplier(s.faction):1f;float gain=s.output*(integrity/100f)*gov*(s.integrity/100f);s.stored=Mathf.Min(160f,s.stored+gain);if(CapitalDepotIndustryController.Instance!=null&&s.stored>=6f){
  // Farms feed the Granary, Smithy the Arsenal, the carpenter the SiegeWorkshop, and the market
  // defaults to TradeDepot.
  CapitalDepotType dt=CapitalDepotType.TradeDepot; if(s.type==RegionalProductionType.TuntianFarm||s.type==RegionalProductionType.Farmstead)dt=CapitalDepotType.Granary; else if(s.type==RegionalProductionType.Smithy)dt=CapitalDepotType.Arsenal; else if(s.type==RegionalProductionType.CarpenterWorkshop)dt=CapitalDepotType.SiegeWorkshop;
  float amount=Mathf.Min(s.stored,12f);bool shipped=false;
  // River transport is tried only when availability exceeds 0.35 and a random roll falls under the
  // faction's chance: 0.70 for wu, 0.32 for shu, 0.22 for others.
  if(RiverLogisticsController.Instance!=null){float rivAvail=RiverLogisticsController.Instance.RiverAvailability(s.faction);float riverChance=s.faction=="wu"?.70f:(s.faction=="shu"?.32f:.22f);if(rivAvail>.35f&&UnityEngine.Random.value<riverChance)shipped=RiverLogisticsController.Instance.DispatchRiverTransport(s.faction,s.position,dt,amount);}
  if(!shipped&&EconomicConvoyController.Instance!=null)shipped=EconomicConvoyController.Instance.Dispatch(s.faction,s.position,dt,amount);
  // Stock is deducted only after a dispatch succeeds; otherwise it keeps accumulating up to the
  // cap.
  if(shipped){s.stored-=amount;SupplyConvoyCommandController.Instance?.RegisterEconomicShipment(s.faction,s.position,amount);}
 }}
 /// <summary>
 /// A faction with no sites reports 100.
 /// </summary>
 public float ProductionIntegrity(string faction){float total=0;int count=0;foreach(Site s in sites)if(s.faction==faction){total+=s.integrity;count++;}return count==0?100:total/count;}
 /// <summary>
 /// Hits the closest site not owned by the attacker, and only within 15 units; integrity never
 /// drops below 10. Example: damage 20 removes 20 integrity and 16 stock.
 /// </summary>
 public void DamageNearestHostile(string attackerFaction,Vector3 p,float damage){Site best=null;float dist=99999;foreach(Site s in sites){if(s.faction==attackerFaction)continue;float d=Vector3.Distance(p,s.position);if(d<dist){dist=d;best=s;}}if(best==null||dist>15f)return;best.integrity=Mathf.Max(10f,best.integrity-damage);best.stored=Mathf.Max(0f,best.stored-damage*.8f);lastEvent=best.name+" của "+FactionVisualRegistry.ShortName(best.faction)+" bị phá hoại.";GameEventLog.Instance?.Add("PHÁ SẢN XUẤT: "+lastEvent);}
 /// <summary>
 /// Only the first five list entries are drawn, and BuildAll adds the five wei sites first.
 /// </summary>
 void OnGUI(){if(!RtsGameplayUiGate.Visible)return;if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;Rect r=new Rect(570,360,525,236);GUI.Box(r,"ĐỒN ĐIỀN • NÔNG TRANG • LÒ RÈN • XƯỞNG MỘC • CHỢ");GUI.Label(new Rect(r.x+12,r.y+27,500,20),lastEvent);float y=r.y+52;int shown=0;foreach(Site s in sites){if(shown>=5)break;GUI.Label(new Rect(r.x+12,y,480,20),FactionVisualRegistry.ShortName(s.faction)+" • "+s.name+" • Tồn "+Mathf.RoundToInt(s.stored)+" • Bền "+Mathf.RoundToInt(s.integrity));y+=31;shown++;}}
}
}
