/*
 * Draws a draggable IMGUI window with a list pane (A) and an optional detail pane (B) in three
 * modes: the player's living units, the player's buildings, or a fixed set of technology groups.
 * Open creates the single component on demand and keeps it across scene loads, and Awake removes
 * any duplicate. Each OnGUI pass builds the styles once, re-checks the selected unit or building,
 * clamps the window, then hands drawing to the A and B methods for the current mode. Clicking a
 * row in A sets what B shows, and a double click or B's button moves the camera through Focus.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace RtsPrototype
{
 public sealed class RtsBottomCommandCentersV35:MonoBehaviour
 {
  public enum CenterMode{Army,Economy,Technology}
  /// <summary>
  /// Set in Awake and cleared in OnDestroy, so it is null or the one live instance.
  /// </summary>
  public static RtsBottomCommandCentersV35 Instance{get;private set;}
  /// <summary>
  /// The starting window rect; Clamp reshapes it on every draw and every drag.
  /// </summary>
  CenterMode mode; bool visible; Rect win=new Rect(90,80,1120,610);
  bool showPanelB=true;
  /// <summary>
  /// scrollA is shared by the Army and Economy lists. detailTab 0 is the function tab and 1 the
  /// info tab; armyFilter 0 shows all, 1 combat units, 2 workers; techGroup indexes the group names
  /// array.
  /// </summary>
  Vector2 scrollA,scrollB; RtsUnit armyUnit; RtsBuilding economyBuilding; int detailTab,armyFilter,techGroup;
  /// <summary>
  /// Built lazily by Styles on the first visible OnGUI call.
  /// </summary>
  GUIStyle panel,title,text,small,button; Texture2D bg,btn;
  /// <summary>
  /// Each call resets the detail tab to 0 and shows pane B, but keeps the army filter, tech group
  /// and scroll position from earlier opens.
  /// </summary>
  public static void Open(CenterMode m)
  {
   // AddComponent runs Awake at once, which assigns Instance.
   var i=Instance; if(!i){var g=new GameObject("RTS BOTTOM COMMAND CENTERS V35");DontDestroyOnLoad(g);i=g.AddComponent<RtsBottomCommandCentersV35>();}
   i.mode=m;i.visible=true;i.detailTab=0;i.showPanelB=true;i.RefreshDefaults();
  }
  void Awake(){if(Instance&&Instance!=this){Destroy(gameObject);return;}Instance=this;}
  void OnDestroy(){if(Instance==this)Instance=null;}
  /// <summary>
  /// Replaces the selection only when it is destroyed, dead or no longer on the player team, so a
  /// valid user choice survives. With no candidates, FirstOrDefault yields null and pane B shows
  /// its prompt.
  /// </summary>
  void RefreshDefaults()
  {
   if(mode==CenterMode.Army)
   {
    if(!armyUnit||!armyUnit.IsAlive||armyUnit.Team!=RtsTeam.Player)armyUnit=PlayerUnits().FirstOrDefault();
   }
   if(mode==CenterMode.Economy)
   {
    if(!economyBuilding||!economyBuilding.IsAlive||economyBuilding.Team!=RtsTeam.Player)economyBuilding=PlayerBuildings().FirstOrDefault();
   }
  }
  /// <summary>
  /// Scans every RtsUnit, inactive ones included, on each call. Combat units sort first (CanGather
  /// false gives key 0), then by name: a worker "A" and a soldier "Z" list as Z, then A.
  /// </summary>
  static List<RtsUnit> PlayerUnits(){return Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include).Where(u=>u!=null&&u.IsAlive&&u.Team==RtsTeam.Player).OrderBy(u=>u.CanGather?1:0).ThenBy(u=>u.name).ToList();}
  /// <summary>
  /// Sorts by the type's string name, not its enum value.
  /// </summary>
  static List<RtsBuilding> PlayerBuildings(){return Object.FindObjectsByType<RtsBuilding>(FindObjectsInactive.Include).Where(b=>b!=null&&b.IsAlive&&b.Team==RtsTeam.Player).OrderBy(b=>b.Type.ToString()).ToList();}
  void Styles()
  {
   // The panel check makes this run once; it reads GUI.skin, so it must be called from inside
   // OnGUI.
   if(panel!=null)return;
   bg=Tex(new Color(.045f,.042f,.035f,.975f));btn=Tex(new Color(.15f,.12f,.075f,.98f));
   panel=new GUIStyle(GUI.skin.box){normal={background=bg}};
   title=new GUIStyle(GUI.skin.label){fontSize=17,fontStyle=FontStyle.Bold,normal={textColor=new Color(1,.78f,.25f)}};
   text=new GUIStyle(GUI.skin.label){fontSize=13,wordWrap=true,normal={textColor=new Color(.95f,.92f,.84f)}};
   small=new GUIStyle(text){fontSize=11};
   button=new GUIStyle(GUI.skin.button){fontSize=12,fontStyle=FontStyle.Bold,normal={background=btn,textColor=new Color(1,.86f,.46f)}};
  }
  /// <summary>
  /// A 1x1 texture of one colour used as a stretched background; HideAndDontSave keeps it hidden
  /// and out of saved scenes.
  /// </summary>
  static Texture2D Tex(Color c){var t=new Texture2D(1,1);t.SetPixel(0,0,c);t.Apply();t.hideFlags=HideFlags.HideAndDontSave;return t;}
  void OnGUI()
  {
   // Refreshing defaults every frame means a selected unit that dies is swapped for the next one
   // while the window is open.
   if(!visible||!RtsGameplayUiGate.Visible||RtsMapMoveV65.IsOpen)return;Styles();RefreshDefaults();
   // A lower GUI.depth draws above other OnGUI layers; the old value is restored at the end so it
   // does not leak to later callers.
   int backupDepth=GUI.depth;GUI.depth=-998000;
   win=Clamp(win);GUI.Box(win,GUIContent.none,panel);
   GUI.Label(new Rect(win.x+12,win.y+8,win.width-60,28),Title(),title);
   // Hides the window only; the object and its state stay for the next Open.
   if(GUI.Button(new Rect(win.xMax-42,win.y+7,32,27),new GUIContent("×","Đóng"),button))visible=false;
   // Dragging works only on the 36-pixel title strip, so clicks in the panes stay with their
   // controls.
   Drag(new Rect(win.x,win.y,win.width,36));
   Rect content=new Rect(win.x+9,win.y+42,win.width-18,win.height-51);float gap=8;
   // With B shown, A gets 38% of the content width clamped to 350..430. The default 1120 window
   // gives content 1102 and A about 419; at the 820 minimum, content 802 gives 305, raised to 350.
   float aw=showPanelB?Mathf.Clamp(content.width*.38f,350,430):content.width;Rect rA=new Rect(content.x,content.y,aw,content.height);
   // B takes the rest after the 8-pixel gap; when hidden it is an empty rect and is never drawn.
   Rect rB=showPanelB?new Rect(rA.xMax+gap,content.y,content.width-aw-gap,content.height):default;
   GUI.Box(rA,GUIContent.none,panel);if(showPanelB)GUI.Box(rB,GUIContent.none,panel);
   if(mode==CenterMode.Army){ArmyA(rA);if(showPanelB)ArmyB(rB);}
   else if(mode==CenterMode.Economy){EconomyA(rA);if(showPanelB)EconomyB(rB);}
   else {TechnologyA(rA);if(showPanelB)TechnologyB(rB);}
   // Drawn after both panes so the tooltip sits on top of them.
   RtsUiIconRegistry.DrawHoverTooltip();
   GUI.depth=backupDepth;
  }
  string Title(){return mode==CenterMode.Army?"TRUNG TÂM QUÂN ĐỘI • PANEL A/B":mode==CenterMode.Economy?"TRUNG TÂM KINH TẾ • PANEL A/B":"TRUNG TÂM CÔNG NGHỆ • PANEL A/B";}
  void ArmyA(Rect r)
  {
   // Counts come from the full list, so the heading stays the same whatever filter is active.
   var all=PlayerUnits();int combat=all.Count(u=>!u.CanGather),workers=all.Count(u=>u.CanGather);
   var list=armyFilter==1?all.Where(u=>!u.CanGather).ToList():armyFilter==2?all.Where(u=>u.CanGather).ToList():all;
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-150,24),$"A • LỰC LƯỢNG ({combat} quân • {workers} worker)",title);
   if(!showPanelB&&GUI.Button(new Rect(r.xMax-132,r.y+6,120,24),new GUIContent("HIỆN PANEL B","Mở lại chi tiết/điều khiển"),button))showPanelB=true;
   // Three equal buttons sharing the width minus 28 pixels, with 4-pixel gaps.
   float b=(r.width-28)/3;if(GUI.Button(new Rect(r.x+8,r.y+35,b,25),new GUIContent("TẤT CẢ","Hiện toàn bộ đơn vị"),button))armyFilter=0;if(GUI.Button(new Rect(r.x+12+b,r.y+35,b,25),new GUIContent("QUÂN","Chỉ lực lượng chiến đấu"),button))armyFilter=1;if(GUI.Button(new Rect(r.x+16+b*2,r.y+35,b,25),new GUIContent("WORKER","Chỉ dân/worker"),button))armyFilter=2;
   GUI.Label(new Rect(r.x+10,r.y+63,r.width-20,30),"Click: xem B • Double click: đến đúng đơn vị. Không thay selection/card chiến trường.",small);
   // Rows are 54 pixels apart; the scroll content is never shorter than the view. Ten units give
   // 10*54+4 = 544.
   Rect view=new Rect(r.x+7,r.y+94,r.width-14,r.height-101);float content=Mathf.Max(view.height,list.Count*54+4);
   scrollA=GUI.BeginScrollView(view,scrollA,new Rect(0,0,view.width-18,content));
   for(int i=0;i<list.Count;i++){var u=list[i];var row=new Rect(2,i*54+2,view.width-24,49);GUI.Box(row,GUIContent.none,panel);string kind=u.CanGather?"WORKER":u.Role.ToString().ToUpperInvariant();
    GUI.Label(new Rect(row.x+7,row.y+4,row.width-14,20),$"{i+1}. {kind} • {u.name}",small);
    GUI.Label(new Rect(row.x+7,row.y+25,row.width-14,18),$"HP {Mathf.CeilToInt(u.Health)}/{Mathf.CeilToInt(u.MaxHealth)}",small);
    // Row clicks are read from the raw event because a Box is not a control; Use stops later
    // controls from taking the same click, and clickCount of 2 or more also moves the camera.
    var e=Event.current;if(e.type==EventType.MouseDown&&e.button==0&&row.Contains(e.mousePosition)){armyUnit=u;if(e.clickCount>=2)Focus(u.gameObject,u.transform.position);e.Use();}
   }
   GUI.EndScrollView();
  }
  void ArmyB(Rect r)
  {
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-52,24),"B • CHI TIẾT QUÂN ĐỘI",title);
   // Returning ends drawing for B this frame once it is closed.
   if(GUI.Button(new Rect(r.xMax-36,r.y+6,26,24),new GUIContent("×","Tắt riêng Panel B"),button)){showPanelB=false;return;}
   // Unity's null test is also true for a destroyed unit.
   if(!armyUnit){GUI.Label(new Rect(r.x+12,r.y+45,r.width-24,40),"Chọn một đơn vị ở A.",text);return;}
   Tabs(r);Rect body=new Rect(r.x+10,r.y+78,r.width-20,r.height-88);
   if(detailTab==0)
   {
    GUI.Label(new Rect(body.x,body.y,body.width,60),$"Đơn vị: {armyUnit.name}\nVai trò: {armyUnit.Role} • HP {Mathf.CeilToInt(armyUnit.Health)}/{Mathf.CeilToInt(armyUnit.MaxHealth)}",text);
    if(GUI.Button(new Rect(body.x,body.y+72,180,38),new GUIContent("ĐẾN VỊ TRÍ","Camera tới đúng đơn vị, hỗ trợ MultiMap"),button))Focus(armyUnit.gameObject,armyUnit.transform.position);
    GUI.Label(new Rect(body.x,body.y+122,body.width,110),"HOTFIX17 giữ gameplay authority hiện hành: Attack/Move/Stance vẫn chạy qua card/selection chiến trường. Panel B có thể đóng riêng bằng ×; Panel A vẫn giữ danh sách và có nút mở B lại.",small);
   }
   else GUI.Label(body,$"Tên: {armyUnit.name}\nRole: {armyUnit.Role}\nHP: {Mathf.CeilToInt(armyUnit.Health)}/{Mathf.CeilToInt(armyUnit.MaxHealth)}\nWorker: {(armyUnit.CanGather?"Có":"Không")}\nVị trí: {Pos(armyUnit.transform.position)}",text);
  }
  void EconomyA(Rect r)
  {
   var list=PlayerBuildings();int workers=PlayerUnits().Count(u=>u.CanGather);
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-150,24),$"A • KINH TẾ / SẢN XUẤT • Worker {workers}",title);
   if(!showPanelB&&GUI.Button(new Rect(r.xMax-132,r.y+6,120,24),new GUIContent("HIỆN PANEL B","Mở lại chi tiết kinh tế"),button))showPanelB=true;
   GUI.Label(new Rect(r.x+10,r.y+34,r.width-20,32),"Danh sách công trình sở hữu. Click xem B • Double click đi tới. Mở Panel Công Trình để điều khiển đầy đủ.",small);
   Rect view=new Rect(r.x+7,r.y+70,r.width-14,r.height-77);float content=Mathf.Max(view.height,list.Count*54+4);
   scrollA=GUI.BeginScrollView(view,scrollA,new Rect(0,0,view.width-18,content));
   for(int i=0;i<list.Count;i++){var b=list[i];var row=new Rect(2,i*54+2,view.width-24,49);GUI.Box(row,GUIContent.none,panel);
    GUI.Label(new Rect(row.x+7,row.y+4,row.width-14,20),$"{b.Type} • Lv{b.UpgradeLevel}",small);GUI.Label(new Rect(row.x+7,row.y+25,row.width-14,18),$"HP {Mathf.CeilToInt(b.Health)}/{Mathf.CeilToInt(b.MaxHealth)} • Queue {b.TrainingQueue}",small);
    // Same click handling as the army rows: select on click, focus the camera on a double click.
    var e=Event.current;if(e.type==EventType.MouseDown&&e.button==0&&row.Contains(e.mousePosition)){economyBuilding=b;if(e.clickCount>=2)Focus(b.gameObject,b.transform.position);e.Use();}
   }
   GUI.EndScrollView();
  }
  void EconomyB(Rect r)
  {
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-52,24),"B • KINH TẾ / CÔNG TRÌNH",title);
   if(GUI.Button(new Rect(r.xMax-36,r.y+6,26,24),new GUIContent("×","Tắt riêng Panel B"),button)){showPanelB=false;return;}
   Tabs(r);Rect body=new Rect(r.x+10,r.y+78,r.width-20,r.height-88);
   // Tabs are drawn before this check, so they stay visible with nothing selected.
   if(!economyBuilding){GUI.Label(body,"Chọn công trình ở A.",text);return;}
   if(detailTab==0)
   {
    GUI.Label(new Rect(body.x,body.y,body.width,70),$"{economyBuilding.Type} • Lv{economyBuilding.UpgradeLevel}\nHP {Mathf.CeilToInt(economyBuilding.Health)}/{Mathf.CeilToInt(economyBuilding.MaxHealth)} • Queue {economyBuilding.TrainingQueue}",text);
    if(GUI.Button(new Rect(body.x,body.y+80,180,38),new GUIContent("ĐẾN VỊ TRÍ","Camera tới công trình"),button))Focus(economyBuilding.gameObject,economyBuilding.transform.position);
    // Opens the building panel for this type; this window stays open and the return skips the rest
    // of the pane this frame.
    if(GUI.Button(new Rect(body.x+190,body.y+80,220,38),new GUIContent("MỞ PANEL CÔNG TRÌNH","Mở Browser A/B cùng loại"),button)){RtsBuildingBrowserPanelV34.Open(economyBuilding.Type);return;}
   }
   else GUI.Label(body,$"Loại: {economyBuilding.Type}\nCấp: {economyBuilding.UpgradeLevel}\nHP: {Mathf.CeilToInt(economyBuilding.Health)}/{Mathf.CeilToInt(economyBuilding.MaxHealth)}\nQueue: {economyBuilding.TrainingQueue}\nVị trí: {Pos(economyBuilding.transform.position)}",text);
  }
  void TechnologyA(Rect r)
  {
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-150,24),"A • NHÓM CÔNG NGHỆ",title);
   if(!showPanelB&&GUI.Button(new Rect(r.xMax-132,r.y+6,120,24),new GUIContent("HIỆN PANEL B","Mở lại chi tiết công nghệ"),button))showPanelB=true;
   // TechnologyB holds the same names; both arrays must keep one order because techGroup indexes
   // each of them.
   string[] names={"QUÂN SỰ","KINH TẾ","CÔNG TRÌNH","NÔNG NGHIỆP","HẬU CẦN","THỦY QUÂN","QUỐC GIA"};
   GUI.Label(new Rect(r.x+10,r.y+36,r.width-20,48),"Backend công nghệ vẫn tạm thời. Chọn nhóm để chuẩn bị cấu trúc UI; không khóa cứng modifier trước khi Warrior/giá xây/kỹ năng được thống nhất.",small);
   // Choosing a group also reopens B; the arrow marks the current group.
   for(int i=0;i<names.Length;i++)if(GUI.Button(new Rect(r.x+10,r.y+94+i*48,r.width-20,40),new GUIContent((techGroup==i?"▶ ":"")+names[i],"Chọn nhóm công nghệ"),button)){techGroup=i;showPanelB=true;}
  }
  void TechnologyB(Rect r)
  {
   string[] names={"QUÂN SỰ","KINH TẾ","CÔNG TRÌNH","NÔNG NGHIỆP","HẬU CẦN","THỦY QUÂN","QUỐC GIA"};
   // The clamp keeps an index outside the array from throwing.
   GUI.Label(new Rect(r.x+10,r.y+8,r.width-52,24),"B • "+names[Mathf.Clamp(techGroup,0,names.Length-1)],title);
   if(GUI.Button(new Rect(r.xMax-36,r.y+6,26,24),new GUIContent("×","Tắt riêng Panel B"),button)){showPanelB=false;return;}
   Tabs(r);Rect body=new Rect(r.x+10,r.y+78,r.width-20,r.height-88);
   if(detailTab==0)GUI.Label(body,"Công nghệ hiện tại vẫn tiếp tục chạy bằng Technology Controller/Technology tab cũ.\n\nV35 chỉ dựng Trung tâm A/B và lớp UI độc lập. Khi hệ quân đội, giá mua/xây, kỹ năng và upgrade được chuẩn hóa, Panel B này sẽ nối vào một Technology Authority duy nhất thay vì tạo thêm modifier rải rác.",text);
   else GUI.Label(body,"Kế hoạch dữ liệu: prerequisite • cost • research time • source building • faction branch • unit/building/economy modifiers • skill unlock • queue state.\n\nMục tiêu: thay backend sau này nhưng giữ nguyên Panel A/B.",text);
  }
  /// <summary>
  /// One detailTab is shared by every mode's B pane; Open resets it to 0.
  /// </summary>
  void Tabs(Rect r){float w=(r.width-28)/2;if(GUI.Button(new Rect(r.x+10,r.y+40,w,28),new GUIContent("CHỨC NĂNG","Điều khiển độc lập"),button))detailTab=0;if(GUI.Button(new Rect(r.x+18+w,r.y+40,w,28),new GUIContent("THÔNG TIN","Thông tin chi tiết"),button))detailTab=1;}
  /// <summary>
  /// In multi-map mode the passage controller gets the first try; if it is missing or returns
  /// false, the first camera controller found is moved, and with none nothing happens.
  /// </summary>
  void Focus(GameObject go,Vector3 p)
  {
   var passages=RtsMultiMapPassageController.Instance;
   if(RtsMatchSetup.IsMultiMapMode && passages!=null && passages.FocusObjectV101(go,p))return;
   Object.FindAnyObjectByType<RtsCameraController>()?.FocusAt(p);
  }
  /// <summary>
  /// Rounds each axis to a whole number for display.
  /// </summary>
  static string Pos(Vector3 p){return $"({p.x:0}, {p.y:0}, {p.z:0})";}
  /// <summary>
  /// Moves the window by the mouse delta and clamps at once so it cannot be dragged off-screen.
  /// </summary>
  void Drag(Rect r){var e=Event.current;if(e.type==EventType.MouseDrag&&e.button==0&&r.Contains(e.mousePosition)){win.position+=e.delta;win=Clamp(win);e.Use();}}
  /// <summary>
  /// Size is held to at least 820x460 and at most the screen minus 16, with a 4-pixel edge margin.
  /// The Max guards cover screens smaller than the minimum: at 800 wide, width stays 820 and x is
  /// pinned to 4.
  /// </summary>
  static Rect Clamp(Rect r){r.width=Mathf.Clamp(r.width,820,Mathf.Max(820,Screen.width-16));r.height=Mathf.Clamp(r.height,460,Mathf.Max(460,Screen.height-16));r.x=Mathf.Clamp(r.x,4,Mathf.Max(4,Screen.width-r.width-4));r.y=Mathf.Clamp(r.y,4,Mathf.Max(4,Screen.height-r.height-4));return r;}
 }
}
