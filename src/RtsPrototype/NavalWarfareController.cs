/*
 * Runs a small naval layer for the factions "wei", "shu" and "wu". Each gets a camp offset from
 * its capital center (or the world center) and a few starting ships, all kept in one list plus a
 * case-insensitive camp dictionary. Each frame, Update prunes dead ships and moves the rest,
 * either chasing and firing at the nearest hostile ship or patrolling around their spawn point.
 * Every 4 seconds camps react to nearby ships and adjust river blockades, and every 7 seconds
 * fleets below their cap are topped up.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype{ public sealed class NavalWarfareController:MonoBehaviour{ public static NavalWarfareController Instance{get;private set;} sealed class Ship{public string faction="";public string name="";public NavalShipRole role;public GameObject root;public float hp,damage,speed,range,nextAttack;public Vector3 patrolCenter;} sealed class NavalCamp{public string faction="";public Vector3 position;public GameObject root;public float integrity=100,readiness=75;} readonly List<Ship> ships=new List<Ship>(); readonly Dictionary<string,NavalCamp> camps=new Dictionary<string,NavalCamp>(System.StringComparer.OrdinalIgnoreCase); float nextSync,nextAi; string lastEvent="Thủy quân đang tuần giang."; void Awake(){Instance=this;} void OnDestroy(){if(Instance==this)Instance=null;} void Start(){BuildAll();} void BuildAll(){foreach(var f in new[]{"wei","shu","wu"}){if(!camps.ContainsKey(f)){Vector3 c=(FactionCapitalController.Instance!=null?FactionCapitalController.Instance.GetCapitalCenter(f):ThreeKingdomsMapController.WorldCenter)+new Vector3(f=="wu"?-34f:34f,0,-22f);GameObject camp=new GameObject("Thủy Trại • "+FactionVisualRegistry.ShortName(f));camp.transform.position=c;BuildCampVisual(camp,f);camps[f]=new NavalCamp{faction=f,position=c,root=camp};SpawnShip(f,NavalShipRole.PatrolBoat,c+new Vector3(-3,0,0));SpawnShip(f,NavalShipRole.EscortShip,c+new Vector3(3,0,0));SpawnShip(f,NavalShipRole.WarJunk,c+new Vector3(0,0,-4));if(f=="wu")SpawnShip(f,NavalShipRole.Flagship,c+new Vector3(0,0,4));}}}
 /// <summary>
 /// Two towers sit at local x -2 and 2, since the loop steps by 4. Deck and tower colliders become
 /// triggers and the flag's collider is destroyed, so no part of the camp physically blocks
 /// anything.
 /// </summary>
 static void BuildCampVisual(GameObject root,string faction){Color oath=FactionVisualRegistry.ColorFor(faction);var deck=GameObject.CreatePrimitive(PrimitiveType.Cube);deck.transform.SetParent(root.transform,false);deck.name="Thủy Trại Sàn";deck.transform.localPosition=new Vector3(0,.2f,0);deck.transform.localScale=new Vector3(8,.35f,5);Renderer dr=deck.GetComponent<Renderer>();if(dr!=null)dr.material.color=new Color(.34f,.22f,.1f);Collider dc=deck.GetComponent<Collider>();if(dc!=null)dc.isTrigger=true;for(int x=-2;x<=2;x+=4){GameObject tower=GameObject.CreatePrimitive(PrimitiveType.Cube);tower.transform.SetParent(root.transform,false);tower.name="Tháp Thủy Trại";tower.transform.localPosition=new Vector3(x,1.7f,0);tower.transform.localScale=new Vector3(1.6f,3,1.6f);Renderer tr=tower.GetComponent<Renderer>();if(tr!=null)tr.material.color=new Color(.4f,.3f,.19f);Collider tc=tower.GetComponent<Collider>();if(tc!=null)tc.isTrigger=true;}GameObject flag=GameObject.CreatePrimitive(PrimitiveType.Cube);flag.transform.SetParent(root.transform,false);flag.name="Thủy Quân Kỳ";flag.transform.localPosition=new Vector3(0,3,0);flag.transform.localScale=new Vector3(1.5f,.85f,.08f);Renderer fr=flag.GetComponent<Renderer>();if(fr!=null)fr.material.color=oath;Collider fc=flag.GetComponent<Collider>();if(fc!=null)Destroy(fc);}
 /// <summary>
 /// Base hp is 230/180/140/110 and damage 20/16/11/8 for Flagship, WarJunk, EscortShip and any
 /// other role, then scaled by 1.18 for wu and 1.06 for shu; a wu WarJunk gets 180*1.18 = 212.4 hp.
 /// Only wu gets a 1.15 speed bonus, and the spawn point becomes the patrol center.
 /// </summary>
 void SpawnShip(string faction,NavalShipRole role,Vector3 pos){GameObject ship=new GameObject(role+" • "+FactionVisualRegistry.ShortName(faction));ship.transform.position=pos;BuildShipVisual(ship,faction,role);float fm=faction=="wu"?1.18f:faction=="shu"?1.06f:1;float hp=role==NavalShipRole.Flagship?230:role==NavalShipRole.WarJunk?180:role==NavalShipRole.EscortShip?140:110;float dmg=role==NavalShipRole.Flagship?20:role==NavalShipRole.WarJunk?16:role==NavalShipRole.EscortShip?11:8;float speed=role==NavalShipRole.EscortShip?3.8f:role==NavalShipRole.PatrolBoat?4.3f:3.2f;ships.Add(new Ship{faction=faction,name=role.ToString(),role=role,root=ship,hp=hp*fm,damage=dmg*fm,speed=speed*(faction=="wu"?1.15f:1f),range=role==NavalShipRole.PatrolBoat?8f:11f,patrolCenter=pos});}
 /// <summary>
 /// Hull and sail scale by 1.35 for flagships and 1.18 for war junks; the sail takes the faction
 /// color and loses its collider.
 /// </summary>
 static void BuildShipVisual(GameObject root,string faction,NavalShipRole role){Color c=FactionVisualRegistry.ColorFor(faction);float scale=role==NavalShipRole.Flagship?1.35f:role==NavalShipRole.WarJunk?1.18f:1f;var hull=GameObject.CreatePrimitive(PrimitiveType.Cube);hull.transform.SetParent(root.transform,false);hull.name="Chiến Thuyền";hull.transform.localScale=new Vector3(2.2f*scale,.55f,4.3f*scale);Renderer hr=hull.GetComponent<Renderer>();if(hr!=null)hr.material.color=new Color(.29f,.17f,.08f);Collider hc=hull.GetComponent<Collider>();if(hc!=null)hc.isTrigger=true;var sail=GameObject.CreatePrimitive(PrimitiveType.Cube);sail.transform.SetParent(root.transform,false);sail.name="Chiến Phàm";sail.transform.localPosition=new Vector3(0,1.8f,0);sail.transform.localScale=new Vector3(1.8f*scale,2.5f*scale,.08f);Renderer sr=sail.GetComponent<Renderer>();if(sr!=null)sr.material.color=c;Collider sc=sail.GetComponent<Collider>();if(sc!=null)Destroy(sc);}
 /// <summary>
 /// BuildAll only creates camps missing from the dictionary, so after Start this call adds nothing.
 /// The reverse loop lets RemoveAt drop sunk or destroyed ships without skipping entries. Both
 /// timers start at 0, so camps and AI also run on the first frame.
 /// </summary>
 void Update(){BuildAll();for(int i=ships.Count-1;i>=0;i--){Ship s=ships[i];if(s.root==null||s.hp<=0){if(s.root!=null)Destroy(s.root);ships.RemoveAt(i);continue;}TickShip(s);}if(Time.time>=nextSync){nextSync=Time.time+4f;TickCamps();}if(Time.time>=nextAi){nextAi=Time.time+7f;NavalAi();}}
 /// <summary>
 /// Out of range, a ship moves straight toward its target at full speed; in range, it hits every
 /// 1.8 s, subtracting damage directly and logging a sinking once hp reaches 0. With no target it
 /// follows a 6-by-4 ellipse around its patrol center at 55% speed, phase-shifted 0, 2 or 4 radians
 /// by faction.
 /// </summary>
 void TickShip(Ship s){Ship target=NearestEnemyShip(s);if(target!=null&&target.root!=null){float d=Vector3.Distance(s.root.transform.position,target.root.transform.position);if(d>s.range){s.root.transform.position=Vector3.MoveTowards(s.root.transform.position,target.root.transform.position,s.speed*Time.deltaTime);return;}if(Time.time>=s.nextAttack){s.nextAttack=Time.time+1.8f;target.hp-=s.damage;SpawnVolley(s.root.transform.position,target.root.transform.position,s.faction);if(target.hp<=0){lastEvent=FactionVisualRegistry.ShortName(s.faction)+" đánh chìm chiến thuyền "+FactionVisualRegistry.ShortName(target.faction)+".";GameEventLog.Instance?.Add("THỦY CHIẾN: "+lastEvent);}}return;}float ang=Time.time*.25f+(s.faction=="wei"?0:s.faction=="shu"?2:4);Vector3 p=s.patrolCenter+new Vector3(Mathf.Sin(ang)*6f,0,Mathf.Cos(ang)*4f);s.root.transform.position=Vector3.MoveTowards(s.root.transform.position,p,s.speed*.55f*Time.deltaTime);}
 /// <summary>
 /// The search starts at distance 28, so farther ships are never targeted; own-faction, non-hostile
 /// and rootless ships are skipped.
 /// </summary>
 Ship NearestEnemyShip(Ship s){Ship best=null;float bd=28f;foreach(Ship o in ships){if(o==s||o.root==null||o.faction==s.faction||!FactionCombatRules.AreHostile(s.faction,o.faction))continue;float d=Vector3.Distance(s.root.transform.position,o.root.transform.position);if(d<bd){bd=d;best=o;}}return best;}
 /// <summary>
 /// Visual only: a sphere placed 55% of the way to the target, raised 0.6 and destroyed after 0.4
 /// s.
 /// </summary>
 static void SpawnVolley(Vector3 from,Vector3 to,string faction){GameObject proj=GameObject.CreatePrimitive(PrimitiveType.Sphere);proj.name="Thủy Chiến Đạn";proj.transform.position=Vector3.Lerp(from,to,.55f)+Vector3.up*.6f;proj.transform.localScale=Vector3.one*.25f;Renderer r=proj.GetComponent<Renderer>();if(r!=null)r.material.color=FactionVisualRegistry.ColorFor(faction);Collider c=proj.GetComponent<Collider>();if(c!=null)Destroy(c);Destroy(proj,.4f);}
 /// <summary>
 /// Readiness moves 0.4 per net friendly ship within 18 units, clamped to 10..100. With 1 friendly
 /// and 3 hostile ships, readiness drops 0.8, integrity drops 0.7 (never below 10) and a blockade
 /// of 3.2 is applied; otherwise the blockade eases by 0.6.
 /// </summary>
 void TickCamps(){foreach(NavalCamp camp in camps.Values){int friendly=0,hostile=0;foreach(Ship s in ships){if(s.root==null||Vector3.Distance(s.root.transform.position,camp.position)>18f)continue;if(s.faction==camp.faction)friendly++;else if(FactionCombatRules.AreHostile(camp.faction,s.faction))hostile++;}camp.readiness=Mathf.Clamp(camp.readiness+(friendly-hostile)*.4f,10,100);if(hostile>friendly){camp.integrity=Mathf.Max(10,camp.integrity-(hostile-friendly)*.35f);RiverLogisticsController.Instance?.ApplyNavalBlockade(camp.faction,(hostile-friendly)*1.6f);}else RiverLogisticsController.Instance?.ReduceNavalBlockade(camp.faction,.6f);}}
 /// <summary>
 /// At most one ship per faction per call, while the fleet is under 5 (wu) or 3 and camp integrity
 /// is above 35. An empty fleet gets a Flagship first.
 /// </summary>
 void NavalAi(){foreach(string f in new[]{"wei","shu","wu"}){int fleet=0;foreach(Ship s in ships)if(s.faction==f)fleet++;int max=f=="wu"?5:3;if(fleet<max&&camps.TryGetValue(f,out NavalCamp camp)&&camp.integrity>35){SpawnShip(f,fleet==0?NavalShipRole.Flagship:NavalShipRole.PatrolBoat,camp.position+new Vector3(UnityEngine.Random.Range(-4f,4f),0,UnityEngine.Random.Range(-4f,4f)));}}}
 /// <summary>
 /// Returns the strongest cover among own ships within 10 units: 10 for a Flagship, 8 for an
 /// EscortShip, 5 otherwise, or 0 if none.
 /// </summary>
 public float EscortProtection(string faction,Vector3 pos){float best=0;foreach(Ship s in ships){if(s.faction!=faction||s.root==null||Vector3.Distance(pos,s.root.transform.position)>10)continue;best=Mathf.Max(best,s.role==NavalShipRole.EscortShip?8:s.role==NavalShipRole.Flagship?10:5);}return best;}
 /// <summary>
 /// The camps[f] lookup relies on BuildAll having created all three camps.
 /// </summary>
 void OnGUI(){if(!RtsGameplayUiGate.Visible)return;if(!RtsUiWindowManager.IsVisible("nation_strategy",true))return;Rect r=new Rect(1110,850,445,125);GUI.Box(r,"THỦY TRẠI • CHIẾN THUYỀN • TUẦN GIANG");GUI.Label(new Rect(r.x+12,r.y+27,418,32),lastEvent);float y=r.y+62;foreach(string f in new[]{"wei","shu","wu"}){int n=0;foreach(Ship s in ships)if(s.faction==f)n++;var camp=camps[f];GUI.Label(new Rect(r.x+12,y,415,20),FactionVisualRegistry.ShortName(f)+" • Thuyền "+n+" • Thủy trại "+Mathf.RoundToInt(camp.integrity)+"% • Sẵn sàng "+Mathf.RoundToInt(camp.readiness));y+=20;}}}}
