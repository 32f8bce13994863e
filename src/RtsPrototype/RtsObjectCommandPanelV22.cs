/*
 * Draws a bottom-centre command card for the current selection and routes clicks and the Q hotkey
 * to the selection, placement, technology, age and harbor controllers. OnGUI chooses building or
 * unit commands, and every command goes through Cmd, which numbers it as a slot, draws it only if
 * it falls on the current page, and records hover text. The page count is worked out only after
 * all commands have been counted in that pass. Controller references are looked up lazily and
 * looked up again while the selection controller is missing.
 */
using System; using System.Linq; using UnityEngine; using UnityEngine.SceneManagement;
namespace RtsPrototype
{
  public sealed class RtsObjectCommandPanelV22:MonoBehaviour
  {
    /// <summary>
    /// Set by the first instance to wake; cleared in OnDestroy only by that same instance.
    /// </summary>
    public static RtsObjectCommandPanelV22 Instance{get;private set;}
    /// <summary>
    /// commandIndexV142 is a running slot counter that OnGUI resets before drawing commands;
    /// commandPageV142 is the page shown, with seven slots per page.
    /// </summary>
    RtsSelectionController sel;BuildingPlacementController place;TechnologyController tech;PlayerEconomy eco;Vector2 scroll;bool collapsed;GUIStyle head,button,tip;int commandPageV142;int commandIndexV142;const int CommandsPerPageV142=7;
    /// <summary>
    /// A duplicate destroys only this component, not its GameObject, so the first panel stays the
    /// singleton.
    /// </summary>
    void Awake(){ if(Instance!=null && Instance!=this){Destroy(this);return;} Instance=this; }
    void Start(){Resolve();}
    void OnDestroy(){ if(Instance==this) Instance=null; }
    /// <summary>
    /// Any reference may stay null. Update and OnGUI retry only while sel is null, so the other
    /// controllers are not looked up again once sel is found.
    /// </summary>
    void Resolve(){sel=FindAnyObjectByType<RtsSelectionController>();place=BuildingPlacementController.Instance;tech=FindAnyObjectByType<TechnologyController>();eco=FindAnyObjectByType<PlayerEconomy>();}
    void Update()
    {
      if(sel==null)Resolve();
      if(sel==null||!RtsGameplayUiGate.InputAllowed)return;
      // The Q hotkey needs place to be non-null, even on the worker branch, which queues directly
      // on the building.
      var b=sel.SelectedBuilding;if(b!=null && Input.GetKeyDown(KeyCode.Q) && place!=null)
      {
        if(b.Type==RtsBuildingType.TownCenter || b.Type==RtsBuildingType.Cooperative)
        {
          // TownCenter and Cooperative queue workers on the building itself, while Barracks and
          // Stable go through the placement controller one unit at a time.
          bool ok=b.TryQueueUnit(RtsUnitRole.Worker);
          Debug.Log("[Worker Train V119] hotkey Q • producer="+b.Type+" • ok="+ok+" • queue="+b.TrainingQueue);
        }
        else if(b.Type==RtsBuildingType.Barracks)place.QueueUnitFromHud(RtsUnitRole.Swordsman,1);
        else if(b.Type==RtsBuildingType.Stable)place.QueueUnitFromHud(RtsUnitRole.Cavalry,1);
      }
    }

void OnGUI()
    {
      // The card is hidden while the gameplay UI gate is not visible or the map-move overlay is
      // open.
      if(!RtsGameplayUiGate.Visible || RtsMapMoveV65.IsOpen) return;
      if(sel==null)Resolve();if(sel==null)return;
      // Destroyed or dead units are filtered out, and with nothing left and no building there is
      // no card.
      var units=sel.SelectedUnits.Where(u=>u!=null&&u.IsAlive).ToList();var b=sel.SelectedBuilding;if(units.Count==0&&b==null)return;
      // Styles are built lazily here because GUI.skin can only be read inside OnGUI.
      if(head==null)head=new GUIStyle(GUI.skin.label){fontSize=14,fontStyle=FontStyle.Bold};if(button==null)button=new GUIStyle(GUI.skin.button){fontSize=10,wordWrap=true,alignment=TextAnchor.MiddleCenter};if(tip==null)tip=new GUIStyle(GUI.skin.label){fontSize=11,wordWrap=true};
      // Example: on a 1920x1080 screen, w = min(1640, 1120) = 1120, x = 400, and an expanded card
      // (h 190) starts at y = 1080 - 162 - 190 = 728.
      float w=Mathf.Min(Screen.width-280,1120),h=collapsed?38:190;var r=new Rect((Screen.width-w)*0.5f,Screen.height-162-h,w,h);
      // Blizzard-style command card: single clean panel; action color lives on buttons only.
      GUI.depth=-900000;Color oldC=GUI.color;GUI.color=new Color(0.045f,0.036f,0.026f,1f);GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=oldC;GUI.Box(r,"");
      GUI.Label(new Rect(r.x+12,r.y+6,r.width-190,25),b!=null?"LỆNH CÔNG TRÌNH • "+b.Type:"LỆNH ĐƠN VỊ • "+units.Count,head);
      if(eco!=null)GUI.Label(new Rect(r.x+r.width-330,r.y+6,240,25),"F "+eco.Food+"  W "+eco.Wood+"  G "+eco.Gold);
      if(GUI.Button(new Rect(r.x+r.width-78,r.y+5,66,27),collapsed?RtsUiIconRegistry.ContentWithText(UiIconId.Information,"HIỆN","Hiện bảng lệnh"):RtsUiIconRegistry.ContentWithText(UiIconId.Close,"ẨN","Ẩn bảng lệnh")))collapsed=!collapsed;
      // A collapsed card returns before any command is counted, so the page state is left as it
      // was.
      if(collapsed)return;
      // The content rect is smaller than the 72-high view, so nothing scrolls; commands beyond the
      // first seven are reached through pages.
      hover="";commandIndexV142=0;var command=new Rect(r.x+10,r.y+65,r.width-20,72);var content=new Rect(0,0,command.width-18,66);
      scroll=GUI.BeginScrollView(command,Vector2.zero,content,false,false);
      // A selected building takes precedence over units, and construction commands appear if any
      // selected unit is a worker.
      if(b!=null)BuildingCommands(b);else UnitCommands(units.Any(u=>u.Role==RtsUnitRole.Worker));
      GUI.EndScrollView();
      // Example: a worker selection counts 7 build and 4 stance commands, so ceil(11 / 7) = 2
      // pages; zero commands still gives 1 page.
      int commandPages=Mathf.Max(1,Mathf.CeilToInt(commandIndexV142/(float)CommandsPerPageV142));
      // Clamping keeps the page valid when a new selection has fewer commands than the old one.
      commandPageV142=Mathf.Clamp(commandPageV142,0,commandPages-1);
      float pageX=r.x+12;
      // At most six page buttons are drawn, and the button for the current page is disabled.
      for(int page=0;page<Mathf.Min(6,commandPages);page++)
      {
        bool oldPageEnabled=GUI.enabled;GUI.enabled=page!=commandPageV142;
        if(GUI.Button(new Rect(pageX+page*38,r.y+35,34,24),(page+1).ToString()))commandPageV142=page;
        GUI.enabled=oldPageEnabled;
      }
      GUI.Label(new Rect(pageX+Mathf.Min(6,commandPages)*38+6,r.y+38,160,20),"TRANG "+(commandPageV142+1)+"/"+commandPages,tip);
      string descriptionV142=string.IsNullOrEmpty(hover)?"Di chuột lên lệnh để xem giá, thời gian và điều kiện.":hover;
      // Active training replaces the hover text; 8 is the same queue cap that TrainWorker checks.
      if(b!=null && b.TrainingQueue>0)
        descriptionV142="ĐANG XÂY: "+b.CurrentTrainingRole+" • "+(b.TrainingProgress*100f).ToString("0")+"% • còn "+Mathf.CeilToInt(b.TrainingSecondsRemaining)+"s • hàng "+b.TrainingQueue+"/"+8;
      GUI.Label(new Rect(r.x+14,r.y+150,r.width-28,30),descriptionV142,tip);
    }
    void UnitCommands(bool worker)
    {
      float x=2;
      if(worker && place!=null)
      {
        Build(ref x,"NHÀ","B",RtsBuildingType.House);Build(ref x,"DOANH TRẠI","R",RtsBuildingType.Barracks);Build(ref x,"RUỘNG","F",RtsBuildingType.Farm);Build(ref x,"¤\nCHỢ","M",RtsBuildingType.Market);Build(ref x,"THÁP","T",RtsBuildingType.WatchTower);Build(ref x,"TƯỜNG","W",RtsBuildingType.Wall);Build(ref x,"BẾN CẢNG","Shift+P",RtsBuildingType.Harbor);
      }
      // Stance commands are always enabled and apply to the whole selection through the selection
      // controller.
      Cmd(ref x,"TIẾN CÔNG","G","Đội hình chủ động truy đuổi và giao chiến.",true,()=>sel.SetStanceFromUi(RtsCombatStance.Aggressive));
      Cmd(ref x,"PHÒNG THỦ","X","Ưu tiên giữ đội hình và phản kích.",true,()=>sel.SetStanceFromUi(RtsCombatStance.Defensive));
      Cmd(ref x,"GIỮ VỊ TRÍ","V","Không tự rời vị trí để truy đuổi.",true,()=>sel.SetStanceFromUi(RtsCombatStance.HoldGround));
      Cmd(ref x,"KHÔNG ĐÁNH","Z","Không chủ động tấn công.",true,()=>sel.SetStanceFromUi(RtsCombatStance.NoAttack));
    }
    void BuildingCommands(RtsBuilding b)
    {
      // Without the placement controller, no building commands are drawn, including the age and
      // Blacksmith ones.
      float x=2;if(place==null)return;
      // A Stronghold still gets a worker slot, but TrainWorker accepts only TownCenter and
      // Cooperative as the owner, so the button is drawn disabled.
      if(b.Type==RtsBuildingType.TownCenter || b.Type==RtsBuildingType.Stronghold || b.Type==RtsBuildingType.Cooperative)
      {
        TrainWorker(ref x,b);
        AgeProgressionController age=AgeProgressionController.Instance;
        if(age!=null)Cmd(ref x,"★\nLÊN ĐỜI","A",age.NextAgeName+" • "+age.NextAgeCostLabel+"\n"+age.RequirementProgressLabel,age.CanAdvance,()=>age.TryAdvanceAge());
      }
      // Commands with an empty hotkey show "[]" on the button.
      if(b.Type==RtsBuildingType.Barracks){Train(ref x,"KIẾM BINH","Q",RtsUnitRole.Swordsman);Train(ref x,"THƯƠNG","W",RtsUnitRole.Pikeman);
      // The female fantasy roster is reachable from the shared Barracks.
      Train(ref x,"NỮ KIẾM BINH","",RtsUnitRole.FemaleSwordsman);Train(ref x,"NỮ THƯƠNG BINH","",RtsUnitRole.FemalePikeman);Train(ref x,"NỮ CUNG BINH","",RtsUnitRole.FemaleArcher);}
      if(b.Type==RtsBuildingType.Stable){Train(ref x,"KỴ BINH","Q",RtsUnitRole.Cavalry);Train(ref x,"KỴ THƯƠNG","W",RtsUnitRole.SteppeLancer);}
      if(b.Type==RtsBuildingType.SiegeWorkshop)Train(ref x,"CÔNG THÀNH","Q",RtsUnitRole.Siege);
      if(b.Type==RtsBuildingType.Harbor)
      {
        // If the harbor component is absent, every boat and rally command is disabled and the
        // null-conditional actions do nothing.
        var harbor=b.GetComponent<RtsHarborV135>();
        // Harbor commands are boats only.
        Cmd(ref x,"THUYỀN CÁ","1","Thuyền nhỏ đánh cá • 80 Gỗ + 20 Vàng",harbor!=null&&harbor.CanQueue(RtsBoatTypeV135.Fishing),()=>harbor?.Queue(RtsBoatTypeV135.Fishing));
        // V152: shared small boat with visible 7/7 carrying capacity.
        Cmd(ref x,"⛵\nDU LỊCH","2","Chở tối đa 7/7 người, xe hoặc đơn vị trên cạn • 160 Gỗ + 50 Vàng",harbor!=null&&harbor.CanQueue(RtsBoatTypeV135.Tourist),()=>harbor?.Queue(RtsBoatTypeV135.Tourist));
        Cmd(ref x,"CHIẾN THUYỀN","3","Chiến thuyền cấp trung • 300 Gỗ + 180 Vàng",harbor!=null&&harbor.CanQueue(RtsBoatTypeV135.Warship),()=>harbor?.Queue(RtsBoatTypeV135.Warship));
        // The rally text depends on whether a rally point already exists; the command is enabled
        // whenever the component exists.
        Cmd(ref x,"◎\nTẬP KẾT","4",harbor!=null&&harbor.HasRallyPointV142?"Đổi điểm hạ thủy/tập kết trên nước":"Đặt điểm hạ thủy/tập kết trên nước",harbor!=null,()=>harbor?.BeginRallyPlacementV142());
      }
      if(b.Type==RtsBuildingType.Blacksmith&&tech!=null)
      {
        Cmd(ref x,"CÔNG","1","Nâng cấp sát thương quân đội.",tech.CanResearchAttack,()=>tech.ResearchAttack());
        Cmd(ref x,"GIÁP","2","Nâng cấp phòng ngự quân đội.",tech.CanResearchArmor,()=>tech.ResearchArmor());
        Cmd(ref x,"SINH LỰC","3","Nâng cấp sinh lực.",tech.CanResearchHealth,()=>tech.ResearchHealth());
      }
    }
    /// <summary>
    /// Enablement, cost and hint all come from the placement controller; clicking starts placement
    /// mode for the type.
    /// </summary>
    void Build(ref float x,string label,string key,RtsBuildingType type)
    {bool canBegin=place.CanBeginBuilding(type);string cost=place.GetConstructionCostLabel(type)+" • "+place.GetConstructionHint(type);Cmd(ref x,label,key,cost,canBegin,()=>place.BeginPlacementFromHud(type));} 

    void TrainWorker(ref float x,RtsBuilding producer)
    {
      // A producer counts only if it is a player-owned TownCenter or Cooperative that is alive and
      // finished.
      bool owned=producer!=null&&(producer.Type==RtsBuildingType.TownCenter||producer.Type==RtsBuildingType.Cooperative)&&producer.Team==RtsTeam.Player&&producer.IsAlive&&!producer.IsUnderConstruction;
      bool can=owned&&producer.TrainingQueue<8&&place!=null&&place.CanQueueUnit(RtsUnitRole.Worker);
      // Progress is shown only while the unit being trained now is a worker; otherwise it reads
      // 0%.
      int queued=owned?producer.CountQueued(RtsUnitRole.Worker):0;float p=owned&&producer.TrainingQueue>0&&producer.CurrentTrainingRole==RtsUnitRole.Worker?producer.TrainingProgress:0;
      string info=(place!=null?place.GetRecruitmentCostLabel(RtsUnitRole.Worker):"50F")+" • "+(place!=null?place.GetTrainingTimeLabel(RtsUnitRole.Worker):"4s")+" • "+producer.Type+" • Hàng đợi "+queued+" • "+(p*100).ToString("0")+"%";
      Cmd(ref x,"♟\nNÔNG DÂN","Q",info,can,()=>{bool ok=producer.TryQueueUnit(RtsUnitRole.Worker);Debug.Log("[Worker Train V119] click • producer="+producer.Type+" • ok="+ok+" • queue="+producer.TrainingQueue);});
    }
    /// <summary>
    /// Queue count and progress are read from the placement controller by role, not from a
    /// particular building.
    /// </summary>
    void Train(ref float x,string label,string key,RtsUnitRole role)
    {bool can=place.CanQueueUnit(role);int queued=place.GetRoleQueue(role);float p=place.GetRoleTrainingProgress(role);string cost=place.GetRecruitmentCostLabel(role)+" • "+place.GetTrainingTimeLabel(role)+" • Hàng đợi "+queued+" • "+(p*100).ToString("0")+"%";Cmd(ref x,label,key,cost,can,()=>place.QueueUnitFromHud(role,1));}
    // Display only the text after a leading glyph line; the icon lookup still receives the original label.
    static string CleanCommandLabelV2(string label){if(string.IsNullOrEmpty(label))return "";int i=label.LastIndexOf('\n');return i>=0&&i<label.Length-1?label.Substring(i+1):label;}
    /// <summary>
    /// Order matters: "CÔNG" is an exact match, so "CÔNG THÀNH" falls through to SiegeWorkshop, and
    /// female units hit the KIẾM BINH or THƯƠNG checks and get TrainUnit.
    /// </summary>
    static UiIconId CommandIconV2(string label)
    {
      string a=CleanCommandLabelV2(label).ToUpperInvariant();
      if(a.Contains("TIẾN CÔNG")||a=="CÔNG") return UiIconId.Attack;
      if(a.Contains("PHÒNG THỦ")||a.Contains("GIÁP")) return UiIconId.Defense;
      if(a.Contains("GIỮ VỊ TRÍ")) return UiIconId.HoldPosition;
      if(a.Contains("KHÔNG ĐÁNH")) return UiIconId.Stop;
      if(a.Contains("NHÀ")) return UiIconId.House;
      if(a.Contains("DOANH TRẠI")) return UiIconId.Barracks;
      if(a.Contains("RUỘNG")) return UiIconId.Farm;
      if(a.Contains("CHỢ")) return UiIconId.Market;
      if(a.Contains("THÁP")) return UiIconId.WatchTower;
      if(a.Contains("TƯỜNG")) return UiIconId.Wall;
      if(a.Contains("BẾN CẢNG")) return UiIconId.Harbor;
      if(a.Contains("LÊN ĐỜI")) return UiIconId.Upgrade;
      if(a.Contains("NÔNG DÂN")) return UiIconId.TrainUnit;
      if(a.Contains("KIẾM BINH")) return UiIconId.TrainUnit;
      if(a.Contains("THƯƠNG")) return UiIconId.TrainUnit;
      if(a.Contains("KỴ")) return UiIconId.TrainUnit;
      if(a.Contains("CÔNG THÀNH")) return UiIconId.SiegeWorkshop;
      if(a.Contains("THUYỀN CÁ")) return UiIconId.FishingBoat;
      if(a.Contains("DU LỊCH")) return UiIconId.TouristBoat;
      if(a.Contains("CHIẾN THUYỀN")) return UiIconId.Warship;
      if(a.Contains("TẬP KẾT")) return UiIconId.WaterRally;
      if(a.Contains("SINH LỰC")) return UiIconId.Health;
      return UiIconId.Information;
    }
    /// <summary>
    /// Slots off the current page return before x advances, so each page starts its buttons at x =
    /// 2, 114 pixels apart. Hover is tested before GUI.enabled changes, disabled commands get a
    /// prefixed hover text, and the colour and enabled state are restored afterwards.
    /// </summary>
    void Cmd(ref float x,string label,string hotkey,string info,bool enabled,Action act){int slot=commandIndexV142++;if(slot/CommandsPerPageV142!=commandPageV142)return;Rect rect=new Rect(x,2,108,60);bool oldE=GUI.enabled;Color oldC=GUI.color;bool hovering=rect.Contains(Event.current.mousePosition);GUI.enabled=enabled;GUI.color=RtsUiIconRegistry.StateTint(enabled?(hovering?RtsUiVisualState.Hover:RtsUiVisualState.Normal):RtsUiVisualState.Disabled);string clean=CleanCommandLabelV2(label);GUIContent content=RtsUiIconRegistry.ContentWithText(CommandIconV2(label),clean+"\n["+hotkey+"]",RtsUiIconRegistry.Tooltip(clean+" • "+info,hotkey));if(GUI.Button(rect,content,button))act?.Invoke();GUI.color=oldC;GUI.enabled=oldE;if(hovering)hover=(enabled?"":"KHÔNG KHẢ DỤNG • ")+info;x+=114;}
    /// <summary>
    /// Written by Cmd during drawing and read by OnGUI after the scroll view closes, so it holds
    /// the hover from the same frame.
    /// </summary>
    string hover="";
  }
}
