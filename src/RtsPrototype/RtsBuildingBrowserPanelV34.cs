using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace RtsPrototype
{
 /// <summary>
 /// Building browser, Panel A/B for one building type: A lists the player's living buildings of
 /// that type, B shows the chosen one with "ĐẾN VỊ TRÍ" (camera to it) and "CHỌN" (select it).
 /// Opened by the command panel's "XEM" and the economy centre's "MỞ PANEL CÔNG TRÌNH"; the first
 /// Open creates it.
 /// </summary>
 public sealed class RtsBuildingBrowserPanelV34:MonoBehaviour
 {
  public static RtsBuildingBrowserPanelV34 Instance{get;private set;}
  RtsBuildingType type; bool visible; RtsBuilding chosen; Vector2 scroll; Rect win=new Rect(140,110,820,480);
  GUIStyle title,text,small;
  /// <summary>
  /// Each Open shows the given type and chooses its first building; the window keeps its place.
  /// </summary>
  public static void Open(RtsBuildingType buildingType)
  {
   var i=Instance; if(!i)i=new GameObject("RTS BUILDING BROWSER V34").AddComponent<RtsBuildingBrowserPanelV34>();
   i.type=buildingType;i.visible=true;i.scroll=Vector2.zero;i.chosen=i.Buildings().FirstOrDefault();
  }
  void Awake(){if(Instance&&Instance!=this){Destroy(gameObject);return;}Instance=this;}
  void OnDestroy(){if(Instance==this)Instance=null;}
  List<RtsBuilding> Buildings(){return Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include).Where(b=>b!=null&&b.IsAlive&&b.Team==RtsTeam.Player&&b.Type==type).OrderBy(b=>b.name).ToList();}
  void Styles()
  {
   if(title!=null)return;
   title=new GUIStyle(GUI.skin.label){fontSize=17,fontStyle=FontStyle.Bold,normal={textColor=new Color(1,.78f,.25f)}};
   text=new GUIStyle(GUI.skin.label){fontSize=13,wordWrap=true,normal={textColor=new Color(.95f,.92f,.84f)}};
   small=new GUIStyle(text){fontSize=11};
  }
  void OnGUI()
  {
   if(!visible||!RtsGameplayUiGate.Visible)return;Styles();
   var list=Buildings();
   // A chosen building that died, was captured or sold is replaced by the first one left.
   if(!chosen||!list.Contains(chosen))chosen=list.FirstOrDefault();
   // Drawn above the V35 command centres (-998000), which open this browser.
   int backupDepth=GUI.depth;GUI.depth=-999000;
   GUI.Box(win,GUIContent.none);
   GUI.Label(new Rect(win.x+12,win.y+8,win.width-60,28),"CÔNG TRÌNH • "+type+" • PANEL A/B",title);
   if(GUI.Button(new Rect(win.xMax-42,win.y+7,32,27),new GUIContent("×","Đóng"))){visible=false;GUI.depth=backupDepth;return;}
   Drag(new Rect(win.x,win.y,win.width,36));
   Rect rA=new Rect(win.x+9,win.y+42,330,win.height-51),rB=new Rect(rA.xMax+8,rA.y,win.width-rA.width-26,rA.height);
   GUI.Box(rA,GUIContent.none);GUI.Box(rB,GUIContent.none);
   GUI.Label(new Rect(rA.x+10,rA.y+8,rA.width-20,24),"A • "+list.Count+" công trình",title);
   Rect view=new Rect(rA.x+7,rA.y+40,rA.width-14,rA.height-47);
   scroll=GUI.BeginScrollView(view,scroll,new Rect(0,0,view.width-18,Mathf.Max(view.height,list.Count*44+4)));
   for(int i=0;i<list.Count;i++){var b=list[i];if(GUI.Button(new Rect(2,i*44+2,view.width-24,40),(b==chosen?"▶ ":"")+(i+1)+". "+b.name+"\nHP "+Mathf.CeilToInt(b.Health)+"/"+Mathf.CeilToInt(b.MaxHealth)))chosen=b;}
   GUI.EndScrollView();
   GUI.Label(new Rect(rB.x+10,rB.y+8,rB.width-20,24),"B • CHI TIẾT",title);
   if(!chosen)GUI.Label(new Rect(rB.x+10,rB.y+40,rB.width-20,60),"Bạn chưa sở hữu công trình loại này.",text);
   else
   {
    GUI.Label(new Rect(rB.x+10,rB.y+40,rB.width-20,120),$"{chosen.name}\nLoại: {chosen.Type} • Cấp {chosen.UpgradeLevel}\nHP {Mathf.CeilToInt(chosen.Health)}/{Mathf.CeilToInt(chosen.MaxHealth)}{(chosen.IsUnderConstruction?" • đang xây":"")}\nHàng đợi: {chosen.TrainingQueue} • Đồn trú: {chosen.GarrisonedCount}\nVị trí: ({chosen.transform.position.x:0}, {chosen.transform.position.z:0})",text);
    if(GUI.Button(new Rect(rB.x+10,rB.y+170,180,38),new GUIContent("ĐẾN VỊ TRÍ","Camera tới công trình")))Focus(chosen);
    if(GUI.Button(new Rect(rB.x+200,rB.y+170,180,38),new GUIContent("CHỌN","Chọn công trình này")))Object.FindAnyObjectByType<RtsSelectionController>()?.SelectOnlyBuildingFromUi(chosen);
   }
   GUI.depth=backupDepth;
  }
  /// <summary>
  /// In multi-map mode the passage controller gets first try, as in the V35 centres.
  /// </summary>
  static void Focus(RtsBuilding b)
  {
   var passages=RtsMultiMapPassageController.Instance;
   if(RtsMatchSetup.IsMultiMapMode&&passages!=null&&passages.FocusObjectV101(b.gameObject,b.transform.position))return;
   Object.FindAnyObjectByType<RtsCameraController>()?.FocusAt(b.transform.position);
  }
  void Drag(Rect r){var e=Event.current;if(e.type==EventType.MouseDrag&&e.button==0&&r.Contains(e.mousePosition)){win.position+=e.delta;win.x=Mathf.Clamp(win.x,4,Mathf.Max(4,Screen.width-win.width-4));win.y=Mathf.Clamp(win.y,4,Mathf.Max(4,Screen.height-win.height-4));e.Use();}}
 }
}
