/*
 * Draws a bottom-centred IMGUI panel for the current selection: one building card, or the live
 * selected units as cards in a 3-row by 8-column grid with 24 per page. OnGUI re-reads the
 * selection controller each frame, drops null or dead units, and lays out the cards. A click on a
 * card focuses the camera there, and a second click on the same entity within 0.34 seconds narrows
 * the selection to it. Unit portraits come from a chain of texture sources, while building
 * portraits come from a JSON profile resource and are cached.
 */
using UnityEngine; using System.Collections.Generic;using System.IO;using System.Linq;using UnityEngine.AI;
namespace RtsPrototype
{
    public sealed class RtsSelectionPortraitPanelV20 : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static RtsSelectionPortraitPanelV20 Instance { get; private set; }
        private RtsSelectionController selection;
        private RtsCameraController cameraController;
        /// <summary>
        /// pageV165 is the zero-based page index; OnGUI clamps it each frame, so a shrinking
        /// selection cannot leave it past the last page.
        /// </summary>
        private Vector2 scroll;int pageV165;
        /// <summary>
        /// Shared by unit and building cards for double-click detection; lastId holds the hash of
        /// the last clicked entity's id.
        /// </summary>
        private int lastId; private float lastClick;
        private bool collapsed;
        private GUIStyle title,card,small;
        /// <summary>
        /// Keyed as "kind|key|faction"; misses are stored as null so later lookups for them return
        /// at once.
        /// </summary>
        private readonly Dictionary<string,Texture2D> portraitCache=new Dictionary<string,Texture2D>();
        private void Awake()
        {
            // A duplicate removes only this component, not its GameObject.
            if(Instance!=null&&Instance!=this){Destroy(this);return;} Instance=this;
        }
        private void Start()
        {
            selection=Object.FindAnyObjectByType<RtsSelectionController>();
            cameraController=Object.FindAnyObjectByType<RtsCameraController>();
        }
        private void OnDestroy(){if(Instance==this)Instance=null;}


        private void OnGUI()
        {
            if(!RtsGameplayUiGate.Visible)
                return;
            // Looked up again here in case the controllers did not exist yet when Start ran.
            if(selection==null)selection=Object.FindAnyObjectByType<RtsSelectionController>();
            if(cameraController==null)cameraController=Object.FindAnyObjectByType<RtsCameraController>();
            if(selection==null)return;
            // Copied to a list so the paging loop below can index it.
            List<RtsUnit> units=selection.SelectedUnits.Where(u=>u!=null&&u.IsAlive).ToList();
            RtsBuilding building=selection.SelectedBuilding;
            if(units.Count==0&&building==null)return;
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI.
            if(title==null)title=new GUIStyle(GUI.skin.label){fontSize=14,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft};
            if(card==null)card=new GUIStyle(GUI.skin.button){fontSize=8,alignment=TextAnchor.LowerCenter,wordWrap=true};
            if(small==null)small=new GUIStyle(GUI.skin.label){fontSize=9,alignment=TextAnchor.MiddleCenter};
            // Width is the screen width minus 340, capped at 900; a 1280-pixel screen gives 940,
            // capped to 900. Height is 38 collapsed or 184 expanded.
            float w=Mathf.Min(Screen.width-340,900),h=collapsed?38:184;
            // Centred horizontally, with its bottom edge 8 pixels above the screen bottom.
            Rect box=new Rect((Screen.width-w)*.5f,Screen.height-h-8,w,h);
            // A lower depth draws over other OnGUI panels.
            GUI.depth=-9800;
            GUI.Box(box,"");
            GUI.Label(new Rect(box.x+12,box.y+5,box.width-210,28),building!=null?string.Format("{0} • HP {1:0}/{2:0}",BuildingName(building.Type),building.Health,building.MaxHealth):string.Format("ĐANG CHỌN {0} ĐƠN VỊ • 3 HÀNG x 8",units.Count),title);
            if(GUI.Button(new Rect(box.xMax-78,box.y+5,66,27),collapsed?RtsUiIconRegistry.ContentWithText(UiIconId.Information,"HIỆN","Hiện bảng chân dung lựa chọn"):RtsUiIconRegistry.ContentWithText(UiIconId.Close,"ẨN","Ẩn bảng chân dung lựa chọn")))collapsed=!collapsed;
            if(collapsed)return;
            // A selected building takes precedence and hides any unit grid.
            if(building!=null){DrawBuildingCard(building,new Rect(box.x+12,box.y+42,88,82));return;}
            // For example, 50 units give ceil(50/24) = 3 pages; Max keeps at least one page.
            int pageSize=24,pages=Mathf.Max(1,Mathf.CeilToInt(units.Count/(float)pageSize));
            pageV165=Mathf.Clamp(pageV165,0,pages-1);
            if(pages>1){float bx=box.xMax-208;
                if(GUI.Button(new Rect(bx,box.y+7,30,24),RtsUiIconRegistry.Content(UiIconId.Previous,"Trang trước","TRƯỚC")))pageV165=Mathf.Max(0,pageV165-1);
                GUI.Label(new Rect(bx+34,box.y+7,106,24),string.Format("TRANG {0}/{1}",pageV165+1,pages),small);
                if(GUI.Button(new Rect(bx+144,box.y+7,30,24),RtsUiIconRegistry.Content(UiIconId.Next,"Trang sau","SAU")))pageV165=Mathf.Min(pages-1,pageV165+1);
            }
            Rect content=new Rect(box.x+10,box.y+39,box.width-20,box.height-47);
            // With a 900-wide, 184-high box, content is 880 by 137, so each cell is (880-21)/8 ≈
            // 107.4 by (137-6)/3 ≈ 43.7.
            float gap=3,cw=(content.width-gap*7)/8f,ch=(content.height-gap*2)/3f;
            int start=pageV165*24;
            // On a partial last page the loop stops at the list end; for 50 units, page 3 draws
            // indices 48 and 49.
            for(int i=start;i<Mathf.Min(units.Count,start+24);i++)
            {
                // Cards fill row by row, so local index 9 lands in row 1, column 1.
                int local=i-start,row=local/8,col=local%8;
                DrawUnitCard(units[i],new Rect(content.x+col*(cw+gap),content.y+row*(ch+gap),cw,ch));
            }
        }
        private void DrawUnitCard(RtsUnit u,Rect r)
        {
            // With the sprite viewer enabled, the top 18 pixels hold the XEM button and the card
            // shrinks below it, down to a 20-pixel minimum.
            bool hasHero3dLab=RtsQPanelSettingsV1.Instance!=null&&RtsQPanelSettingsV1.Instance.EnableSpriteViewer;
            Rect buttonRect=hasHero3dLab?new Rect(r.x,r.y+18,r.width,Mathf.Max(20,r.height-18)):r;
            Rect lab=new Rect(r.x+r.width-38,r.y+1,37,16);
            Rect uv;
            Texture2D t=RtsFemaleUnitPaletteV4.GetPortrait(u.Role,RtsFemaleUnitPaletteV4.GetFaction(u));
            // A palette portrait is a whole texture, so it uses the full UV rectangle; otherwise
            // the fallback chain supplies the UV.
            if(t!=null)uv=new Rect(0,0,1,1);
            else t=GetUnitPortraitV27(u.Role,out uv);
            // The name is left out when a portrait is drawn, leaving only HP.
            string caption=t!=null?Mathf.CeilToInt(u.Health)+" HP":UnitName(u.Role)+"\n"+Mathf.CeilToInt(u.Health)+" HP";
            if(t!=null){
                // The portrait leaves an 11 to 16 pixel strip at the bottom for the caption, which
                // the card style aligns to the lower centre.
                float ph=Mathf.Clamp(buttonRect.height*0.28f,11,16);
                Rect pr=new Rect(buttonRect.x+2,buttonRect.y+2,buttonRect.width-4,Mathf.Max(14,buttonRect.height-ph-3));
                GUI.DrawTextureWithTexCoords(pr,t,uv,true);
                RtsUiIconRegistry.DrawPortraitFrame(pr,false,true);
            }
            if(GUI.Button(buttonRect,caption,card)){
                int id=u.GetEntityId().GetHashCode();float now=Time.unscaledTime;bool dbl=id==lastId&&now-lastClick<=.34f;
                lastId=id;lastClick=now;
                // Every click focuses the camera; only a double click also narrows the selection.
                if(dbl)selection.SelectOnlyUnitFromUi(u);
                Focus(u.transform.position);
            }
            if(hasHero3dLab){
                // A new style is built for each card on each GUI pass.
                GUIStyle xemStyle=new GUIStyle(GUI.skin.button){fontSize=8,fontStyle=FontStyle.Bold,padding=new RectOffset(1,1,0,0)};
                if(GUI.Button(lab,new GUIContent("XEM","Mở Sprite Viewer cho đúng đơn vị này"),xemStyle))
                {
                    selection.SelectOnlyUnitFromUi(u);
                    RtsSoldier3DTestPanelV209.OpenForUnit(u);
                }
            }
        }

        private void DrawBuildingCard(RtsBuilding b,Rect r)
        {
            // The building type's enum name is the profile key.
            Texture2D t=GetPortrait("building",b.Type.ToString(),b.Team);
            if(t!=null)
            {
                Rect icon=new Rect(r.x+15,r.y+3,58,50);
                GUI.DrawTexture(icon,t,ScaleMode.ScaleToFit,true);
                RtsUiIconRegistry.DrawPortraitFrame(icon,true,true);
            }
            if(GUI.Button(r,t!=null?BuildingName(b.Type):BuildingName(b.Type)+"\n"+Mathf.CeilToInt(b.Health)+" HP",card)){
                int id=b.GetEntityId().GetHashCode();float now=Time.unscaledTime;bool dbl=id==lastId&&now-lastClick<=.34f;lastId=id;lastClick=now;
                if(dbl)selection.SelectOnlyBuildingFromUi(b);
                Focus(b.transform.position);
            }
        }
        private Texture2D GetUnitPortraitV27(RtsUnitRole role,out Rect uv)
        {
            // A frame binding wins, then the atlas mapping if one exists, then the shared combat
            // atlas.
            if(RtsExistingFrameBindingV27.Instance!=null && RtsExistingFrameBindingV27.Instance.TryPortrait(role,out Texture2D boundPortrait,out uv))
                return boundPortrait;
            if(RtsExistingAtlasMappingV27.Instance!=null)
                return RtsExistingAtlasMappingV27.Instance.GetUnitPortraitAtlas(role,out uv);
            return SpriteCombatVfx.GetSynchronizedUnitAtlas(role,out uv);
        }
        private Texture2D GetPortrait(string kind,string key,RtsTeam team)
        {
            // Any team other than Player looks up "Enemy" profiles.
            string faction=team==RtsTeam.Player?"Player":"Enemy";
            string ck=kind+"|"+key+"|"+faction;
            if(portraitCache.TryGetValue(ck,out Texture2D cached))return cached;
            // The profile file is loaded and parsed again on each cache miss.
            TextAsset text=Resources.Load<TextAsset>("RTSData/visual_profiles_v19");
            if(text==null){portraitCache[ck]=null;return null;}
            try{
                RtsVisualProfileCollectionV19 data=JsonUtility.FromJson<RtsVisualProfileCollectionV19>(text.text);
                // A faction-specific profile is preferred, and a profile marked "Any" is the
                // fallback.
                var p=data?.profiles?.FirstOrDefault(x=>x.kind==kind&&x.key==key&&x.faction==faction)
                    ??data?.profiles?.FirstOrDefault(x=>x.kind==kind&&x.key==key&&x.faction=="Any");
                if(p!=null&&!string.IsNullOrWhiteSpace(p.portraitPath))
                {
                    Texture2D tex=Resources.Load<Texture2D>(p.portraitPath);
                    // If no Texture2D is found at the path, the texture of a Sprite at that path
                    // is used instead.
                    if(tex==null){Sprite s=Resources.Load<Sprite>(p.portraitPath);if(s!=null)tex=s.texture;}
                    portraitCache[ck]=tex;
                    return tex;
                }
            }catch{}
            portraitCache[ck]=null;
            return null;
        }
        /// <summary>
        /// Without a camera controller, a click only updates the selection state.
        /// </summary>
        private void Focus(Vector3 p){if(cameraController!=null)cameraController.FocusWorldPoint(p);}        
        /// <summary>
        /// Roles not listed below show their enum name.
        /// </summary>
        private string UnitName(RtsUnitRole r)
        {
            switch(r)
            {
                case RtsUnitRole.Worker: return "Nông Dân";
                case RtsUnitRole.Swordsman: return "Kiếm Binh";
                case RtsUnitRole.FemaleSwordsman: return "Nữ Kiếm Binh";
                case RtsUnitRole.FemaleArcher: return "Nữ Cung Binh";
                case RtsUnitRole.Archer: return "Cung Thủ";
                case RtsUnitRole.Cavalry: return "Kỵ Binh";
                case RtsUnitRole.FemalePikeman: return "Nữ Thương Binh";
                case RtsUnitRole.Pikeman: return "Thương Binh";
                case RtsUnitRole.Crossbowman: return "Nỏ Thủ";
                case RtsUnitRole.RoyalGuard: return "Cấm Vệ";
                case RtsUnitRole.Healer: return "Quân Y";
                default: return r.ToString();
            }
        }
        /// <summary>
        /// Building types not listed below show their enum name.
        /// </summary>
        private string BuildingName(RtsBuildingType t)
        {
            switch(t)
            {
                case RtsBuildingType.TownCenter: return "Phủ Thành";
                case RtsBuildingType.Stronghold: return "Thành Trì";
                case RtsBuildingType.Barracks: return "Doanh Trại";
                case RtsBuildingType.RecruitmentHall: return "Chiêu Hiền Quán";
                case RtsBuildingType.Stable: return "Mã Trường";
                case RtsBuildingType.Market: return "Chợ";
                case RtsBuildingType.Granary: return "Kho Lương";
                default: return t.ToString();
            }
        }
    }
}
