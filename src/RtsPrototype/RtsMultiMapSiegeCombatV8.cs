/*
 * Runs city siege combat in multi-map mode, plus a player command window toggled with
 * Ctrl+Shift+F5. Update drives two timers on unscaled time: every half second it applies siege
 * engine damage to the active city's gate, lets wall defenders shoot, and tops up reinforcements,
 * and every four seconds the enemy AI may assign a siege mode and send one engine to a player
 * city. The region graph, the fortress gate states and the live units are shared through their
 * singletons. The defender list is built once in Start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype{public sealed class RtsMultiMapSiegeCombatV8:MonoBehaviour{public static RtsMultiMapSiegeCombatV8 Instance{get;private set;}
/// <summary>
/// A second copy removes only this component and leaves its GameObject alive, so Instance always
/// points at the first copy.
/// </summary>
void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;}
void OnDestroy(){if(Instance==this)Instance=null;}
/// <summary>
/// commandRect is written back by OnGUI each frame, which lets a dragged window keep its position.
/// status holds the result text of the most recent button action.
/// </summary>
bool commandOpen;float nextTick,nextAiDecision;Rect commandRect=new Rect(510,110,480,540);string status="Sẵn sàng";readonly List<WallDefender>defenders=new List<WallDefender>();sealed class WallDefender{public string RegionId;public RtsTeam Team;public Vector3 Position;public float NextShot;}
/// <summary>
/// Defenders are built only here, so only city regions that exist at Start get defenders.
/// </summary>
void Start(){if(RtsMatchSetup.IsMultiMapMode)BuildWallDefenders();}
/// <summary>
/// Both timers stamp the next due time from the current time, so a long frame delays later ticks
/// instead of running the missed ones.
/// </summary>
void Update(){if(!RtsMatchSetup.IsMultiMapMode)return;if(RtsGameplayUiGate.InputAllowed&&Input.GetKey(KeyCode.LeftControl)&&Input.GetKey(KeyCode.LeftShift)&&Input.GetKeyDown(KeyCode.F5))commandOpen=!commandOpen;if(Time.unscaledTime>=nextTick){nextTick=Time.unscaledTime+.5f;TickPhysicalSiege(.5f);TickWallDefenders();TickReinforcementArrival();}if(Time.unscaledTime>=nextAiDecision){nextAiDecision=Time.unscaledTime+4f;EnemySiegeAi();}}
/// <summary>
/// Each city gets four defenders along the wall at x offsets -6, -2, 2 and 6 and height 3.2. Their
/// first shots are staggered 0.2 s apart so they do not all fire together.
/// </summary>
void BuildWallDefenders(){defenders.Clear();var graph=RtsMultiMapPassageController.Instance;if(graph==null)return;foreach(var city in graph.Regions.Where(x=>x.IsCity)){var team=city.PlayerOwned?RtsTeam.Player:RtsTeam.Enemy;for(int i=0;i<4;i++)defenders.Add(new WallDefender{RegionId=city.Id,Team=team,Position=city.Center+new Vector3(-6+i*4,3.2f,0),NextShot=Time.time+i*.2f});}}
/// <summary>
/// Only the active region is sieged, and only by Siege units within 16 of the city centre that
/// carry a SiegeEngineSpecialization. A player engine attacks enemy-owned cities, and any other
/// team attacks player-owned ones. dt is fixed at 0.5, so a ram deals 18 × 0.5 = 9 gate damage per
/// tick.
/// </summary>
void TickPhysicalSiege(float dt){var fortresses=RtsMultiMapFortressV7.Instance;var graph=RtsMultiMapPassageController.Instance;if(fortresses==null||graph==null)return;string region=graph.ActiveRegionId;var city=graph.Regions.FirstOrDefault(r=>r.Id==region);if(city==null||!city.IsCity)return;foreach(var unit in FindObjectsByType<RtsUnit>()){if(unit==null||!unit.Exists||unit.Role!=RtsUnitRole.Siege||Vector3.Distance(unit.transform.position,city.Center)>16)continue;var engine=unit.GetComponent<SiegeEngineSpecialization>();if(engine==null)continue;bool attacker=unit.Team==RtsTeam.Player?city.EnemyOwned:city.PlayerOwned;if(!attacker)continue;float perSecond=engine.Mode switch{SiegeEngineMode.BatteringRam=>18,SiegeEngineMode.Catapult=>10,SiegeEngineMode.AssaultLadder=>2,_=>6};fortresses.DamageGate(city.Id,perSecond*dt,unit.Team);}}
/// <summary>
/// A defender in a neutral city keeps its previous team. The cooldown restarts only after a shot,
/// so idle defenders search on every tick. Shot timing uses scaled Time.time while the tick uses
/// unscaled time, so with the time scale at zero no shots fire.
/// </summary>
void TickWallDefenders(){var graph=RtsMultiMapPassageController.Instance;if(graph==null)return;string region=graph.ActiveRegionId;foreach(var d in defenders){if(d.RegionId!=region||Time.time<d.NextShot)continue;var state=graph.Regions.FirstOrDefault(x=>x.Id==d.RegionId);if(state==null)continue;d.Team=state.PlayerOwned?RtsTeam.Player:state.EnemyOwned?RtsTeam.Enemy:d.Team;var target=FindObjectsByType<RtsUnit>().Where(u=>u!=null&&u.Exists&&u.Team!=d.Team&&Vector3.Distance(u.transform.position,d.Position)<=12).OrderBy(u=>Vector3.Distance(u.transform.position,d.Position)).FirstOrDefault();if(target==null)continue;d.NextShot=Time.time+1.7f;target.TakeDamage(8);SpriteCombatVfx.Create(target.CombatPosition+Vector3.up*.8f,CombatSpriteEffect.BattleCry,.7f,.18f);}}
/// <summary>
/// The target count is garrison / 5 capped at 3; a garrison of 12 gives 2. At most one unit per
/// side spawns per half-second tick, offset 0.8 along x for each unit already counted within 10 of
/// the centre.
/// </summary>
void TickReinforcementArrival(){var campaign=RtsMultiMapCampaignV4.Instance;var fortresses=RtsMultiMapFortressV7.Instance;var graph=RtsMultiMapPassageController.Instance;if(campaign==null||fortresses==null||graph==null)return;string active=graph.ActiveRegionId;var region=graph.Regions.FirstOrDefault(r=>r.Id==active);if(region==null)return;int desiredFriendly=Mathf.Clamp(region.PlayerGarrison/5,0,3);int desiredEnemy=Mathf.Clamp(region.EnemyGarrison/5,0,3);int friendly=FindObjectsByType<RtsUnit>().Count(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&Vector3.Distance(u.transform.position,region.Center)<10);int enemy=FindObjectsByType<RtsUnit>().Count(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Enemy&&Vector3.Distance(u.transform.position,region.Center)<10);if(RtsBootstrap.Instance!=null&&friendly<desiredFriendly&&region.PlayerOwned){Vector3 spawn=fortresses.GetReinforcementSpawn(active,RtsTeam.Player);RtsBootstrap.Instance.SpawnTrainedPlayerUnit(spawn+new Vector3(friendly*.8f,0,0),RtsUnitRole.Swordsman);}if(RtsBootstrap.Instance!=null&&enemy<desiredEnemy&&region.EnemyOwned){Vector3 spawn=fortresses.GetReinforcementSpawn(active,RtsTeam.Enemy);RtsBootstrap.Instance.SpawnEnemyUnit(spawn+new Vector3(enemy*.8f,0,0),RtsUnitRole.Swordsman);} }
/// <summary>
/// Only the first enemy Siege unit found within 30 is used. It gets a ram while the gate has more
/// than 45% of its maximum HP left, or while no fortress state exists. For example, with GateMax
/// 200 a gate at 80 HP (under 90) draws a catapult 70% of the time and a ladder otherwise. It is
/// sent to the +z side of the city.
/// </summary>
void EnemySiegeAi(){if(!RtsMatchSetup.EnemyAiEnabled||!RtsMatchSetup.AiMilitaryEnabled)return;var graph=RtsMultiMapPassageController.Instance;if(graph==null)return;string active=graph.ActiveRegionId;var target=graph.Regions.FirstOrDefault(r=>r.Id==active&&r.PlayerOwned&&r.IsCity);if(target==null)return;var siege=FindObjectsByType<RtsUnit>().FirstOrDefault(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Enemy&&u.Role==RtsUnitRole.Siege);if(siege==null||Vector3.Distance(siege.transform.position,target.Center)>30)return;var spec=siege.GetComponent<SiegeEngineSpecialization>(); if(spec==null)spec=siege.gameObject.AddComponent<SiegeEngineSpecialization>();var fort=RtsMultiMapFortressV7.Instance?.States.FirstOrDefault(s=>s.RegionId==target.Id);SiegeEngineMode mode=fort==null||fort.GateHp>fort.GateMax*.45f?SiegeEngineMode.BatteringRam:UnityEngine.Random.value<.7f?SiegeEngineMode.Catapult:SiegeEngineMode.AssaultLadder;spec.Initialize(mode);siege.RelocateForSiege(target.Center+new Vector3(0,0,7));}
/// <summary>
/// Without a selection controller the selection is empty, so the status text reports that no siege
/// unit was chosen.
/// </summary>
public void ConfigureSelectedSiege(SiegeEngineMode mode){int count=0;var selected=FindAnyObjectByType<RtsSelectionController>()?.SelectedUnits??System.Array.Empty<RtsUnit>();foreach(var u in selected){if(u==null||!u.Exists||u.Team!=RtsTeam.Player||u.Role!=RtsUnitRole.Siege)continue;var spec=u.GetComponent<SiegeEngineSpecialization>();if(spec==null)spec=u.gameObject.AddComponent<SiegeEngineSpecialization>();spec.Initialize(mode);count++;}status=count>0?$"Đã cấu hình {count} công cụ: {mode}":"Chưa chọn đơn vị công thành.";}
/// <summary>
/// sent advances only when RelocateForSiege succeeds, so accepted units line up at x = -1.5, 0, 1.5
/// … on the -z side, opposite the enemy AI's +z spot.
/// </summary>
public void AssaultActiveGate(){var graph=RtsMultiMapPassageController.Instance;if(graph==null)return;var city=graph.Regions.FirstOrDefault(x=>x.Id==graph.ActiveRegionId);if(city==null||!city.IsCity){status="Vùng hiện tại không phải thành.";return;}int sent=0;var selected=FindAnyObjectByType<RtsSelectionController>()?.SelectedUnits??System.Array.Empty<RtsUnit>();foreach(var u in selected){if(u==null||!u.Exists||u.Team!=RtsTeam.Player||u.Role!=RtsUnitRole.Siege)continue;if(u.RelocateForSiege(city.Center+new Vector3((sent-1)*1.5f,0,-7)))sent++;}status=sent>0?$"Đã điều {sent} khí giới tới cửa {city.DisplayName}.":"Không có khí giới công thành được chọn.";}
/// <summary>
/// The negative GUI.depth draws this window above other IMGUI with a higher depth. Keeping the
/// window id fixed keeps its identity from frame to frame.
/// </summary>
void OnGUI(){if(!RtsGameplayUiGate.Visible||!RtsMatchSetup.IsMultiMapMode||!commandOpen)return;GUI.depth=-9850;commandRect=GUI.Window(938218,commandRect,DrawCommand,"CÔNG THÀNH V8 • Ctrl+Shift+F5");}
/// <summary>
/// The gate readout appears only when a fortress state exists for the active region. The drag strip
/// is the top 28 pixels of the window.
/// </summary>
void DrawCommand(int id){GUILayout.Label("Chọn Siege unit rồi chỉ định vai trò:");GUILayout.Space(6);GUILayout.BeginHorizontal();if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.SiegeWorkshop,"XE PHÁ CỔNG","Chọn chế độ xe phá cổng"),GUILayout.Height(42)))ConfigureSelectedSiege(SiegeEngineMode.BatteringRam);if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.SiegeWorkshop,"MÁY BẮN ĐÁ","Chọn chế độ máy bắn đá"),GUILayout.Height(42)))ConfigureSelectedSiege(SiegeEngineMode.Catapult);if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.SiegeWorkshop,"THANG CÔNG","Chọn thang công thành"),GUILayout.Height(42)))ConfigureSelectedSiege(SiegeEngineMode.AssaultLadder);GUILayout.EndHorizontal();GUILayout.Space(8);if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Attack,"ĐÁNH CỬA THÀNH","Tiến đánh cửa thành đang hoạt động"),GUILayout.Height(42)))AssaultActiveGate();var graph=RtsMultiMapPassageController.Instance;var fort=graph==null?null:RtsMultiMapFortressV7.Instance?.States.FirstOrDefault(s=>s.RegionId==graph.ActiveRegionId);if(fort!=null){GUILayout.Space(10);GUILayout.Label($"Gate HP: {fort.GateHp:0}/{fort.GateMax:0}");GUILayout.Label("Gate: "+(fort.GateDestroyed?"ĐÃ PHÁ":fort.GateOpen?"MỞ":"ĐÓNG"));GUILayout.Label($"Capture: {fort.CaptureProgress*100:0}%");}GUILayout.Space(10);GUILayout.Label(status);GUILayout.Space(8);GUILayout.Label("Ram: sát thương cửa cao • Catapult: phá công trình/ép tường • Ladder: đưa bộ binh vượt tường.");GUI.DragWindow(new Rect(0,0,10000,28));}}
}
