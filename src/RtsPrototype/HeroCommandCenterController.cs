/*
 * Lets the player pick a commander hero, tag nearby player troops as that hero's army, and march
 * them out in formation, all through a draggable IMGUI window. The chosen hero code and wing are
 * kept in PlayerPrefs and restored in Awake. AppointedHero resolves the commander by preferring
 * the office appointment over the locally stored code, then finds the matching RtsHero in the
 * scene. AssignArmy writes the hero code onto units and Sortie later moves only units carrying
 * that code, so troops must be assigned before a sortie moves anything but the hero.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class HeroCommandCenterController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// newer instance is not wiped by an older one being destroyed.
        /// </summary>
        public static HeroCommandCenterController Instance { get; private set; }
        public string AppointedHeroCode { get; private set; } = string.Empty;
        public ArmyWing AppointedWing { get; private set; } = ArmyWing.Center;
        public int AssignedTroopCount { get; private set; }
        public string LastCommandStatus { get; private set; } = "Chưa bổ nhiệm Chủ Tướng";
        public bool PanelOpen { get; private set; }

        private Rect windowRect = new Rect(655, 72, 500, 570);
        private Vector2 scroll;

        private void Awake() { Instance=this;
 // The stored wing int is clamped to 0..3 before the cast, so a stored 7 becomes 3 and a negative
 // value becomes 0.
 AppointedHeroCode=UnityEngine.PlayerPrefs.GetString("RTS.HeroCommand.AppointedHero",string.Empty); AppointedWing=(ArmyWing)Mathf.Clamp(UnityEngine.PlayerPrefs.GetInt("RTS.HeroCommand.Wing",(int)ArmyWing.Center),0,3); }
        private void OnDestroy() { if(Instance==this)Instance=null; }
        public void TogglePanel(bool visible) { PanelOpen=visible; }
        public RtsHero AppointedHero {
            get {
                // A code held by the office controller for "commander_in_chief" overrides
                // AppointedHeroCode, so Appoint can succeed while another hero is still returned
                // here.
                var heroOfficeCode = HeroOfficeAppointmentController.Instance != null
                    ? HeroOfficeAppointmentController.Instance.GetHeroCode("commander_in_chief")
                    : string.Empty;
                var code = !string.IsNullOrWhiteSpace(heroOfficeCode) ? heroOfficeCode : AppointedHeroCode;
                if (string.IsNullOrWhiteSpace(code)) return null;
                // Scans every RtsHero in the scene on each access and matches codes
                // case-insensitively; returns null when the hero has no object in the scene, even
                // if appointed.
                return UnityEngine.Object.FindObjectsByType<RtsHero>().FirstOrDefault(h=>h != null&&string.Equals(h.HeroCode,code,StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// Fails with a status message unless the hero controller exists, the code resolves to data
        /// and the hero is recruited. On success it stores the data's own code, not the caller's
        /// casing, and saves PlayerPrefs at once.
        /// </summary>
        public bool Appoint(string heroCode) {
            var heroes=HeroController.Instance; var data=ThreeKingdomsGameData.GetHeroByCode(heroCode);
            if(heroes==null || data==null || !heroes.IsHeroRecruited(heroCode)) { LastCommandStatus="Võ tướng chưa được chiêu mộ"; return false; }
            AppointedHeroCode=data.code;
            UnityEngine.PlayerPrefs.SetString("RTS.HeroCommand.AppointedHero",AppointedHeroCode);
            UnityEngine.PlayerPrefs.Save();
            LastCommandStatus="Bổ nhiệm Chủ Tướng: "+data.name;
            GameEventLog.Instance?.Add("BỔ NHIỆM: "+data.name+" giữ chức Chủ Tướng.");
            return true;
        }
        /// <summary>
        /// Only records and persists the wing; troops already assigned keep their tags until
        /// AssignArmy is run again.
        /// </summary>
        public void SetWing(ArmyWing wing) { AppointedWing=wing; UnityEngine.PlayerPrefs.SetInt("RTS.HeroCommand.Wing",(int)wing); UnityEngine.PlayerPrefs.Save(); LastCommandStatus="Phân cánh: "+WingLabel(wing); }

        public int AssignArmy() {
            var hero=AppointedHero; if(hero==null){LastCommandStatus="Chủ Tướng chưa xuất trận"; return 0;}
            var data=ThreeKingdomsGameData.GetHeroByCode(hero.HeroCode); if(data==null) return 0;
            var specs=ThreeKingdomsGameData.GetHeroSpecialties(data.id);
            // Uses the single largest specialty bonus, not the sum.
            int specialBonus=specs.Length>0?specs.Max(s=>s.commandCapacityBonus):0;
            // Integer division on Command: Command 80 with bonus 3 gives 4+10+3 = 17; Command 400
            // gives 54 and is clamped to 40.
            int capacity=Mathf.Clamp(4+hero.Command/8+specialBonus,4,40);
            // Picks living, ungarrisoned player units that are not commanders, workers or siege.
            // Units matching the current wing sort first, then nearer units, and the first
            // capacity of them are taken.
            var troops=UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&u.IsAlive&&!u.IsGarrisoned&&!u.IsCommander&&u.Role!=RtsUnitRole.Worker&&u.Role!=RtsUnitRole.Siege)
                .OrderByDescending(u=>WingPriority(AppointedWing,u.Role)).ThenBy(u=>(u.transform.position-hero.transform.position).sqrMagnitude).Take(capacity).ToList();
            // Units still tagged with this hero but not picked this time are untagged first, so
            // the army afterwards equals exactly the new selection.
            foreach(var stale in UnityEngine.Object.FindObjectsByType<RtsUnit>().Where(u=>u!=null&&!troops.Contains(u)&&string.Equals(u.ArmyHeroCode,hero.HeroCode,StringComparison.OrdinalIgnoreCase))) stale.AssignToHeroArmy(string.Empty);
            foreach(var unit in troops) unit.AssignToHeroArmy(hero.HeroCode);
            AssignedTroopCount=troops.Count;
            LastCommandStatus=data.name+" quản "+AssignedTroopCount+" quân • "+WingLabel(AppointedWing);
            GameEventLog.Instance?.Add("GIAO QUÂN: "+LastCommandStatus);
            return AssignedTroopCount;
        }

        public int Sortie() {
            var hero=AppointedHero; if(hero==null){LastCommandStatus="Chủ Tướng chưa xuất trận"; return 0;}
            Vector3 target;
            // Target order: a recent attack position (queried with 20f), else the player gate with
            // the lowest health, else a point 10 units ahead of the hero.
            if(!StrategicMapController.TryGetRecentAttackPosition(out target,20f))
            {
                var gate=UnityEngine.Object.FindObjectsByType<RtsBuilding>().Where(b=>b!=null&&b.Team==RtsTeam.Player&&b.IsAlive&&b.Type==RtsBuildingType.Gate).OrderBy(b=>b.Health).FirstOrDefault();
                // The gate offset is along world +Z, not the gate's own facing.
                target=gate!=null?gate.transform.position+Vector3.forward*5f:hero.transform.position+hero.transform.forward*10f;
            }
            // Only units tagged by an earlier AssignArmy are gathered; with none, just the hero
            // unit moves.
            var armyUnits=UnityEngine.Object.FindObjectsByType<RtsUnit>()
                .Where(u=>u!=null&&u.Exists&&u.Team==RtsTeam.Player&&u.IsAlive&&!u.IsGarrisoned&&string.Equals(u.ArmyHeroCode,hero.HeroCode,StringComparison.OrdinalIgnoreCase))
                .ToList();
            var heroUnit=hero.GetComponent<RtsUnit>();
            if(heroUnit!=null&&heroUnit.IsAlive)heroUnit.TacticalMoveTo(target);

            // Direction is flattened onto the ground plane; if the hero is nearly on the target,
            // world forward is used so Normalize never sees a near-zero vector.
            var direction=target-hero.transform.position;direction.y=0f;if(direction.sqrMagnitude<0.1f)direction=Vector3.forward;else direction.Normalize();
            // Horizontal perpendicular to direction, used to spread columns sideways.
            var lateral=new Vector3(direction.z,0f,-direction.x);
            for(int i=0;i<armyUnits.Count;i++){
                int row=i/6,column=i%6;
                // Six columns spaced 1.2 apart, centred on the target: column 0 sits at -3.0,
                // column 5 at +3.0. Rows stand behind the target, starting 2 back and adding 1.25
                // per row. Unit 7 is row 1, column 1: 1.8 to the negative lateral side and 3.25
                // back.
                var desired=target+lateral*((column-2.5f)*1.2f)-direction*(row*1.25f+2f);
                armyUnits[i].TacticalMoveTo(desired);
            }
            // Overwrites the count from AssignArmy with the units actually moved, which is lower
            // if tagged units died or were garrisoned.
            AssignedTroopCount=armyUnits.Count;
            LastCommandStatus="XUẤT QUÂN: "+hero.HeroName+" dẫn "+armyUnits.Count+" quân";
            GameEventLog.Instance?.Add(LastCommandStatus);
            return armyUnits.Count;
        }

        private void OnGUI()
        {
            // Nothing is drawn while the gameplay UI gate is hidden, even if the panel is open.
            if (!RtsGameplayUiGate.Visible)
                return;
            if(!PanelOpen)return;
            // GUI.Window returns the dragged rect, so assigning it back is what keeps the window
            // where the user moved it.
            windowRect=GUI.Window(8259,windowRect,DrawWindow,"CHIÊU HIỀN QUÁN — QUÂN LỆNH");
        }
        private void DrawWindow(int id)
        {
            var heroes=HeroController.Instance;
            // Without a recruitment hall only a notice and a close button are shown.
            if(heroes==null || !heroes.HasRecruitmentHall)
            {
                GUI.Label(new Rect(18,36,450,42),"Cần Chiêu Hiền Quán hoàn thiện để quản lý Chủ Tướng.");
                if (GUI.Button(new Rect(355, 470, 120, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng trung tâm chỉ huy"))) PanelOpen = false;
                GUI.DragWindow(new Rect(0,0,500,28));
                return;
            }
            GUI.Label(new Rect(18,34,450,22),"Chủ Tướng: "+CommanderLabel());
            GUI.Label(new Rect(18,56,450,22),"Cánh chỉ huy: "+WingLabel(AppointedWing)+" • Quân đã giao: "+AssignedTroopCount);
            GUI.Label(new Rect(18,78,450,22),LastCommandStatus);
            // A null hero list is treated as empty so the loop and content height still work.
            var list=heroes.FactionHeroes ?? Array.Empty<HeroDataRecord>();
            var view=new Rect(16,108,468,225);
            // Each hero row takes 82 pixels; the content is at least 220 high so the scroll view
            // has a valid area when the list is short.
            var content=new Rect(0,0,445,Mathf.Max(220,list.Length*82));
            scroll=GUI.BeginScrollView(view,scroll,content);
            // The finally block restores GUI.enabled and closes the scroll view even if a row
            // throws, keeping IMGUI begin/end calls balanced.
            try
            {
                for(int i=0;i<list.Length;i++)
                {
                    var hero=list[i]; if(hero==null)continue;float y=i*82;
                    bool recruited=heroes.IsHeroRecruited(hero.code);
                    bool selected=string.Equals(hero.code,AppointedHeroCode,StringComparison.OrdinalIgnoreCase);
                    var specialties=ThreeKingdomsGameData.GetHeroSpecialties(hero.id);
                    GUI.Box(new Rect(0,y,430,76),GUIContent.none);
                    GUI.Label(new Rect(8,y+5,290,20),hero.name+" — "+hero.title);
                    GUI.Label(new Rect(8,y+25,290,19),"Võ "+hero.martial+" • Trí "+hero.intelligence+" • Thống "+hero.command);
                    GUI.Label(new Rect(8,y+45,290,19),"Sở trường: "+SpecialtyLabel(specialties));
                    // The appoint button is disabled for heroes not yet recruited.
                    GUI.enabled=recruited;
                    // Clicking the already-selected hero does nothing. Selection is compared with
                    // the locally stored code only, not the office appointment.
                    if(GUI.Button(new Rect(305,y+19,112,34), selected ? RtsUiIconRegistry.ContentWithText(UiIconId.Selected, "ĐÃ BỔ NHIỆM", "Võ tướng đã được bổ nhiệm") : RtsUiIconRegistry.ContentWithText(UiIconId.Confirm, "BỔ NHIỆM", "Bổ nhiệm võ tướng"))&&!selected)Appoint(hero.code);
                    GUI.enabled=true;
                }
            }
            finally { GUI.enabled=true; GUI.EndScrollView(); }
            GUI.Label(new Rect(18,340,150,20),"GIAO CÁNH QUÂN:");
            if(GUI.Button(new Rect(18,364,105,30), RtsUiIconRegistry.ContentWithText(UiIconId.AttackMove, "TIỀN QUÂN", "Chọn cánh tiền quân")))SetWing(ArmyWing.Vanguard);
            if(GUI.Button(new Rect(130,364,105,30), RtsUiIconRegistry.ContentWithText(UiIconId.HoldPosition, "TRUNG QUÂN", "Chọn cánh trung quân")))SetWing(ArmyWing.Center);
            if(GUI.Button(new Rect(242,364,105,30), RtsUiIconRegistry.ContentWithText(UiIconId.Defense, "HẬU QUÂN", "Chọn cánh hậu quân")))SetWing(ArmyWing.Rear);
            if(GUI.Button(new Rect(354,364,120,30), RtsUiIconRegistry.ContentWithText(UiIconId.Army, "KỴ CƠ ĐỘNG", "Chuyển cánh quân sang kỵ binh cơ động")))SetWing(ArmyWing.MobileCavalry);
            if(GUI.Button(new Rect(18,406,142,34), RtsUiIconRegistry.ContentWithText(UiIconId.Army, "GIAO QUÂN", "Giao quân cho võ tướng")))AssignArmy();
            if(GUI.Button(new Rect(170,406,142,34), RtsUiIconRegistry.ContentWithText(UiIconId.AttackMove, "XUẤT QUÂN", "Cho đạo quân xuất trận")))Sortie();
            // Wing orders are handed to the separate wing command controller if it exists.
            if(GUI.Button(new Rect(322,406,152,34), RtsUiIconRegistry.ContentWithText(UiIconId.Formation, "BỐ TRÍ 4 CÁNH", "Phát lệnh bố trí bốn cánh")))ArmyWingCommandController.Instance?.IssueWingOrders();
            if(GUI.Button(new Rect(18,450,142,34), RtsUiIconRegistry.ContentWithText(UiIconId.Commander, "QUÂN CHỨC", "Mở bảng chức vụ quân sự")))HeroOfficeAppointmentController.Instance?.TogglePanel(true);
            if(GUI.Button(new Rect(170,450,142,34), RtsUiIconRegistry.ContentWithText(UiIconId.HouseholdOffice, "NỘI CHÍNH", "Mở bảng nội chính")))CivilAdministrationController.Instance?.TogglePanel(true);
            if(GUI.Button(new Rect(354,520,120,32), RtsUiIconRegistry.ContentWithText(UiIconId.Close, "ĐÓNG", "Đóng trung tâm chỉ huy")))PanelOpen=false;
            // Only the top 28 pixels act as the drag handle.
            GUI.DragWindow(new Rect(0,0,500,28));
        }

        /// <summary>
        /// Applies the same office-first precedence as AppointedHero but reads game data, so it
        /// shows a name even when the hero is absent from the scene.
        /// </summary>
        private string CommanderLabel() { var heroOfficeCode=HeroOfficeAppointmentController.Instance!=null?HeroOfficeAppointmentController.Instance.GetHeroCode("commander_in_chief"):string.Empty; var hero=ThreeKingdomsGameData.GetHeroByCode(!string.IsNullOrWhiteSpace(heroOfficeCode)?heroOfficeCode:AppointedHeroCode);return hero==null?"Chưa bổ nhiệm":$"{hero.name} • Thống {hero.command}"; }
        /// <summary>
        /// Shows at most the two most effective specialties, with effectiveness to two decimals.
        /// </summary>
        private static string SpecialtyLabel(HeroUnitSpecialtyRecord[] specs){if(specs==null||specs.Length==0)return"Tổng hợp";return string.Join(", ",specs.OrderByDescending(s=>s.effectiveness).Take(2).Select(s=>SpecialtyVietnamese(s.specialty)+" x"+s.effectiveness.ToString("0.00")));}
        private static string SpecialtyVietnamese(string value)
        {
            if(string.Equals(value,"infantry",StringComparison.OrdinalIgnoreCase))return"Bộ binh";
            if(string.Equals(value,"cavalry",StringComparison.OrdinalIgnoreCase))return"Kỵ binh";
            if(string.Equals(value,"ranged",StringComparison.OrdinalIgnoreCase))return"Cung/Nỏ";
            if(string.Equals(value,"siege",StringComparison.OrdinalIgnoreCase))return"Công thành";
            if(string.Equals(value,"defense",StringComparison.OrdinalIgnoreCase))return"Phòng thủ";
            if(string.Equals(value,"command",StringComparison.OrdinalIgnoreCase))return"Tổng chỉ huy";
            // Unknown specialty strings are shown unchanged.
            return value;
        }
        /// <summary>
        /// Center and any other enum value fall to the default label.
        /// </summary>
        private static string WingLabel(ArmyWing wing)=>wing switch{ArmyWing.MobileCavalry=>"Kỵ Binh Cơ Động",ArmyWing.Rear=>"Hậu Quân",ArmyWing.Vanguard=>"Tiền Quân",_=>"Trung Quân"};
        /// <summary>
        /// Units matching the wing score 100 and all others a lower flat score, so the score only
        /// decides matching-first ordering. In the Center wing, RoyalGuard (95) is taken ahead of
        /// every other role (70).
        /// </summary>
        private static int WingPriority(ArmyWing wing,RtsUnitRole role){if(wing==ArmyWing.MobileCavalry)return role==RtsUnitRole.Cavalry||role==RtsUnitRole.SteppeLancer?100:20;if(wing==ArmyWing.Rear)return role==RtsUnitRole.Archer||role==RtsUnitRole.FemaleArcher||role==RtsUnitRole.Crossbowman||role==RtsUnitRole.LongbowRanger?100:25;if(wing==ArmyWing.Vanguard)return role==RtsUnitRole.Pikeman||role==RtsUnitRole.FemalePikeman||role==RtsUnitRole.RoyalGuard||role==RtsUnitRole.Swordsman||role==RtsUnitRole.FemaleSwordsman?100:30;return role==RtsUnitRole.RoyalGuard?95:70;}
    }
}
