/*
 * Draws a full-screen strategic map overlay in multi-map mode that M toggles, Escape closes, and
 * that suppresses the selection controller's input while it is open. Each OnGUI pass blacks out
 * the screen and draws the map texture contain-fitted, or a drawn fallback. It then draws one
 * draggable card per active faction slot at its city template's normalized point plus a user drag
 * offset, in the order kept by markerZOrderV4, followed by a fixed central-region card. A card's
 * XEM button closes the overlay and asks the multi-map controller to view that region. A single
 * Instance is kept, and a duplicate component destroys itself in Awake.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RtsPrototype;

namespace RtsPrototype
{
    /// <summary>
    /// Strategic map layer:
    /// - ThreeKingdomsMMap.png is the background/base map, preserved by contain-fit.
    /// - Clicking XEM on a city card switches the observed battlefield to that region.
    /// </summary>
    public sealed class RtsMapMoveV65 : MonoBehaviour
    {
        /// <summary>
        /// Per-slot offset in GUI pixels added to the template anchor. It is written only while a
        /// card is dragged and is never cleared here, so a moved card keeps its place across later
        /// openings.
        /// </summary>
        readonly Dictionary<int, Vector2> markerOffsetsV4 = new Dictionary<int, Vector2>();
        /// <summary>
        /// Slots in draw order: later entries are drawn later, so they appear on top of earlier
        /// ones.
        /// </summary>
        readonly List<int> markerZOrderV4 = new List<int>();
        /// <summary>
        /// -1 means no drag is in progress. Otherwise it holds the slot whose card alone reacts to
        /// MouseDrag and MouseUp events.
        /// </summary>
        int draggingSlotV4 = -1;
        RtsSelectionController selection;
        bool open;
        /// <summary>
        /// Reassigned to the full screen on every OnGUI pass, so it stays a zero rect until the
        /// overlay has been drawn once.
        /// </summary>
        Rect windowRect;
        GUIStyle titleStyle, subTitleStyle, cityStyle, citySmallStyle, buttonStyle, closeStyle, centralStyle;
        Texture2D pixel;
        Texture2D atlasTextureV107;
        /// <summary>
        /// The drag start mouse position and start offset give an absolute result: with a start
        /// offset of (30,20), a press at (100,50) and the mouse now at (140,45), the offset becomes
        /// (70,15).
        /// </summary>
        Vector2 dragStartMouseV4;
        Vector2 dragStartOffsetV4;
        public static RtsMapMoveV65 Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance.open;

        /// <summary>
        /// Takes a GUI-space point. Because windowRect covers the whole screen, this is effectively
        /// true for any point while the map is open.
        /// </summary>
        public static bool IsGuiPointInside(Vector2 guiPoint)
        {
            return Instance != null && Instance.open && Instance.windowRect.Contains(guiPoint);
        }

        void Awake()
        {
            // Keeps the first instance; a later duplicate removes only its own component and skips
            // setup.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            // A 1x1 white texture tinted through GUI.color serves for every fill, border and line.
            // It is destroyed in OnDestroy.
            pixel = new Texture2D(1,1,TextureFormat.RGBA32,false);
            pixel.SetPixel(0,0,Color.white);
            pixel.Apply();
            atlasTextureV107 = Resources.Load<Texture2D>("RTSUI/ThreeKingdomsMMap");
            // A missing texture is not fatal: OnGUI then draws DrawThreeKingdomsBackdrop inside an
            // 18 px margin instead.
            if (atlasTextureV107 == null) Debug.LogWarning("[M-Map V107] Missing Resources/RTSUI/ThreeKingdomsMMap.png; using schematic fallback.");
        }
        void OnDestroy()
        {
            // Releases input suppression if the component dies while open; otherwise the selection
            // controller would stay locked.
            if (selection != null && open) selection.InputSuppressed = false;
            if (pixel != null) Destroy(pixel);
            // Clears the static only when it points at this object, so a destroyed duplicate
            // cannot unset the live instance.
            if (Instance == this) Instance = null;
        }

        public void Initialize(RtsSelectionController selectionController)
        {
            selection = selectionController;
        }
        void Update()
        {
            // Leaving multi-map mode or hiding the gameplay UI force-closes the map, which also
            // restores selection input.
            if (!RtsMatchSetup.IsMultiMapMode || !RtsGameplayUiGate.Visible)
            {
                if (open) SetOpen(false);
                return;
            }
            // M toggles unless the worker build menu is open; Escape can only close.
            if (!WorkerBuildMenuOverlay.IsOpen && Input.GetKeyDown(KeyCode.M)) SetOpen(!open);
            else if (open && Input.GetKeyDown(KeyCode.Escape)) SetOpen(false);
        }

        public void ToggleFromUi()
        {
            // Checks only the mode, not RtsGameplayUiGate.Visible. If the UI is hidden, the next
            // Update closes the map again.
            if (!RtsMatchSetup.IsMultiMapMode) return;
            SetOpen(!open);
        }
        void SetOpen(bool value)
        {
            // Returning early on no change avoids repeating the notification and the input toggle.
            if (open==value) return;
            open=value;
            if (selection!=null) selection.InputSuppressed=value;
            if (value) RtsTopNotification.Show("BẢN ĐỒ TAM QUỐC • M/ESC ĐỂ ĐÓNG", RtsNotificationType.Info, 1.5f);
        }

        void OnGUI()
        {
            if (!open || !RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            EnsureStyles();
            // A very low depth makes this OnGUI draw above other OnGUI scripts with higher depth
            // values.
            GUI.depth=-50000;
            windowRect = new Rect(0,0,Screen.width,Screen.height);
            GUI.color=Color.black;
            GUI.DrawTexture(windowRect,pixel);
            GUI.color=Color.white;
            // Contain-fits the texture so its aspect ratio is preserved; without a texture it uses
            // the screen inset by 18 px.
            Rect map = atlasTextureV107 != null ? FitTexture(windowRect, atlasTextureV107) : new Rect(18,18,Screen.width-36,Screen.height-36);

            if (atlasTextureV107 != null)
            {
                GUI.DrawTexture(map, atlasTextureV107, ScaleMode.StretchToFill, false);
                DrawBorder(map,new Color(.68f,.47f,.20f,1),2);
            }
            else
            {
                DrawThreeKingdomsBackdrop(map);
            }

            Rect header=new Rect(map.x+12,map.y+10,map.width-24,48);
            GUI.color=new Color(.02f,.015f,.010f,.72f);
            GUI.DrawTexture(header,pixel);
            GUI.color=Color.white;
            GUI.Label(new Rect(header.x+14,header.y+3,header.width-190,28),"M MAP • THIÊN HẠ TAM QUỐC",titleStyle);
            GUI.Label(new Rect(header.x+15,header.y+25,header.width-205,18),"M/ESC đóng • điểm màu lấy trực tiếp từ phe đã chọn trong Match Setup • XEM chỉ đổi battlefield đang quan sát",subTitleStyle);
            // Returns right after closing so nothing else is drawn or handled in this GUI pass.
            if (GUI.Button(new Rect(header.xMax-43,header.y+6,34,34),RtsUiIconRegistry.Content(UiIconId.Close,"Đóng bản đồ di chuyển","X"),closeStyle)) { SetOpen(false); return; }

            RtsMultiMapPassageController mm=RtsMultiMapPassageController.Instance;
            // Without the multi-map controller, only a message is shown and no markers are drawn.
            if (mm==null) { GUI.Label(new Rect(map.x+30,map.y+78,map.width-60,40),"MultiMap runtime chưa sẵn sàng.",subTitleStyle); return; }
            List<RtsMultiMapPassageController.RegionState> city = mm.Regions.Where(r => r != null && r.IsCity).ToList();
            // Clamps the slot count to 2..8: for example, 1 active slot still draws 2 cards and 10
            // draws 8.
            int count = Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots,2,8);
            EnsureMarkerOrderV4(count);
            // Iterates over a copy because a click inside DrawFactionMarker calls
            // BringMarkerToFrontV4, which reorders the live list.
            foreach (int slot in markerZOrderV4.ToArray())
            {
                if (slot < 0 || slot >= count) continue;
                // Slot 0 maps to capital_player and slot 1 to capital_enemy. Later slots use
                // one-based names, so slot 2 looks up capital_slot_3.
                string id=slot==0?"capital_player":(slot==1?"capital_enemy":"capital_slot_"+(slot+1));
                RtsMultiMapPassageController.RegionState r=city.FirstOrDefault(x=>string.Equals(x.Id,id,System.StringComparison.OrdinalIgnoreCase));
                // Slots whose capital region is absent are skipped, but they keep their place in
                // the order list.
                if (r==null) continue;
                RtsCityMapTemplateV4 template = RtsMapTemplateCatalogV4.Get(RtsMatchSetup.GetCityTemplateSlot(slot));
                Vector2 anchor = NormalizedPoint(map,template.strategicNormalized);
                Vector2 offset = markerOffsetsV4.TryGetValue(slot,out Vector2 userOffset) ? userOffset : Vector2.zero;
                DrawFactionMarker(mm,r,slot,anchor + offset,map);
            }
            // The central card is drawn after all faction cards at a fixed normalized point, so it
            // sits on top of them.
            RtsMultiMapPassageController.RegionState central=mm.Regions.FirstOrDefault(r=>r!=null&&string.Equals(r.Id,"central",System.StringComparison.OrdinalIgnoreCase));
            DrawCentralMarker(mm,central,NormalizedPoint(map,new Vector2(.555f,.565f)));

            Rect footer=new Rect(map.x+12,map.yMax-39,map.width-24,29);
            GUI.color=new Color(.02f,.015f,.010f,.72f);
            GUI.DrawTexture(footer,pixel);
            GUI.color=Color.white;
            GUI.Label(new Rect(footer.x+12,footer.y+4,footer.width-62,20),"CLICK TRÁI: đưa thẻ lên trên • KÉO: tách thẻ bị che • vị trí world không thay đổi",subTitleStyle);

            // A second close button in the map's bottom-right corner; unlike the header button, it
            // also plays a UI click.
            if (GUI.Button(new Rect(map.xMax-54,map.yMax-52,42,42),RtsUiIconRegistry.Content(UiIconId.Close,"Đóng M Map","X"),closeStyle)) { RtsGameAudioFeedbackV1.PlayUiClick(); SetOpen(false); return; }
        }

        /// <summary>
        /// Handles the press-drag-release cycle for one slot and then draws its card. The card
        /// shows the faction, the city template name with its ruler, the garrison and the direction
        /// label, plus an XEM button.
        /// </summary>
        void DrawFactionMarker(RtsMultiMapPassageController mm,RtsMultiMapPassageController.RegionState region,int slot,Vector2 p,Rect map)
        {
            RtsFaction faction = RtsMatchSetup.GetFactionSlot(slot);
            FactionDataProfileV63 data = FactionDataCatalogV63.Get(faction);
            Color banner = RtsMatchSetup.GetBannerColor(slot);
            bool current=string.Equals(region.Id,mm.ViewedRegionId,System.StringComparison.OrdinalIgnoreCase);
            // Card size scales with the map but is clamped: a 1200 px wide map gives 174 px, and a
            // 2000 px map caps at 225. A 900 px tall map gives 66.6 px, raised to 68.
            float w=Mathf.Clamp(map.width*.145f,150,225), h=Mathf.Clamp(map.height*.074f,68,84);
            // Small deterministic separation prevents labels from collapsing onto one another while remaining anchored to their source city.
            float sx=((slot%3)-1)*8f, sy=((slot%2==0)?-1f:1f)*6f;
            // After the small slot-based nudge, the card is centered on p and clamped inside the
            // map. The 62 px top margin clears the header, which ends at map.y+58, and the 44 px
            // bottom margin clears the 39 px footer strip.
            Rect card=new Rect(Mathf.Clamp(p.x-w*.5f+sx,map.x+6,map.xMax-w-6),Mathf.Clamp(p.y-h*.5f+sy,map.y+62,map.yMax-h-44),w,h);
            Event ev=Event.current;
            // The XEM button area is excluded from starting a drag so clicks on it still reach
            // GUI.Button.
            Rect action=new Rect(card.xMax-49,card.yMax-24,42,18);
            // ev.Use() marks the press as used, so cards processed later in this pass do not also
            // start a drag.
            if (ev.type==EventType.MouseDown && ev.button==0 && card.Contains(ev.mousePosition) && !action.Contains(ev.mousePosition))
            {
                BringMarkerToFrontV4(slot);
                draggingSlotV4=slot;
                dragStartMouseV4=ev.mousePosition;
                dragStartOffsetV4=markerOffsetsV4.TryGetValue(slot,out Vector2 off)?off:Vector2.zero;
                ev.Use();
            }
            else if (draggingSlotV4==slot && ev.type==EventType.MouseDrag && ev.button==0)
            {
                Vector2 delta=ev.mousePosition-dragStartMouseV4;
                // Recomputed from the start values on each event, so the card follows the mouse
                // exactly without accumulating drift.
                markerOffsetsV4[slot]=dragStartOffsetV4+delta;
                ev.Use();
            }
            else if (draggingSlotV4==slot && ev.type==EventType.MouseUp && ev.button==0)
            {
                draggingSlotV4=-1;
                ev.Use();
            }
            // The card for the region currently being viewed gets a lighter fill and a thicker
            // gold border; other cards use their banner color.
            GUI.color=current?new Color(.12f,.10f,.055f,.96f):new Color(.025f,.022f,.018f,.86f);
            GUI.DrawTexture(card,pixel);
            GUI.color=Color.white;
            DrawBorder(card,current?new Color(1,.82f,.22f,1):banner,current?3:2);
            Rect stripe=new Rect(card.x+7,card.y+7,8,card.height-14);
            GUI.color=banner;
            GUI.DrawTexture(stripe,pixel);
            GUI.color=Color.white;
            // Falls back to the enum name when the faction has no profile.
            string label=data!=null?data.shortName:faction.ToString();
            string city=RtsMapTemplateCatalogV4.Get(RtsMatchSetup.GetCityTemplateSlot(slot)).displayName;
            string ruler=data!=null?data.ruler:"";
            // Shows the garrison of whichever side owns the region.
            int guard=region.PlayerOwned?region.PlayerGarrison:region.EnemyGarrison;
            GUI.Label(new Rect(card.x+21,card.y+4,card.width-74,21),$"P{slot+1} • {label}",cityStyle);
            GUI.Label(new Rect(card.x+21,card.y+24,card.width-76,18),city+(string.IsNullOrEmpty(ruler)?"":" • "+ruler),citySmallStyle);
            GUI.Label(new Rect(card.x+21,card.y+41,card.width-76,18),"Đồn trú "+guard+" • "+RtsMatchSetup.GetStrategicDirectionLabel(slot),citySmallStyle);
            // The click is ignored for the region already being viewed; the button only changes
            // its icon and tooltip.
            if (GUI.Button(action,current?RtsUiIconRegistry.Content(UiIconId.CenterCamera,"Đang xem khu vực","XEM"):RtsUiIconRegistry.Content(UiIconId.Next,"Xem khu vực này","XEM"),buttonStyle) && !current)
                CloseAndView(mm,region.Id,city,label,guard);
        }
        /// <summary>
        /// Does nothing when no central region exists. Its 156x62 card is centered on p with no
        /// clamping and cannot be dragged.
        /// </summary>
        void DrawCentralMarker(RtsMultiMapPassageController mm,RtsMultiMapPassageController.RegionState central,Vector2 p)
        {
            if (central==null) return;
            bool current=string.Equals(central.Id,mm.ViewedRegionId,System.StringComparison.OrdinalIgnoreCase);
            Rect card=new Rect(p.x-78,p.y-31,156,62);
            GUI.color=new Color(.08f,.055f,.025f,.92f);GUI.DrawTexture(card,pixel);GUI.color=Color.white;
            DrawBorder(card,current?new Color(1,.82f,.24f,1):new Color(.78f,.58f,.22f,1),current?3:2);
            GUI.Label(new Rect(card.x+4,card.y+4,card.width-8,23),RtsUiIconRegistry.ContentWithText(UiIconId.CentralRegion,"KINH CHÂU","CENTRAL • Kinh Châu"),centralStyle);
            // Castle health is a 0..1 fraction shown as a whole percent, so 0.734 displays as "HP
            // 73%".
            string status=RtsCentralXiangyangCastleV1.Instance!=null?$"HP {RtsCentralXiangyangCastleV1.Instance.Health01*100:0}% • {RtsCentralXiangyangCastleV1.Instance.JingzhouObjectiveStatusV4}":"CENTRAL • 4096×4096";
            GUI.Label(new Rect(card.x+7,card.y+27,card.width-14,15),status,citySmallStyle);
            if (GUI.Button(new Rect(card.x+47,card.yMax-19,62,16),current?RtsUiIconRegistry.ContentWithText(UiIconId.CenterCamera,"ĐANG XEM","Đang xem Kinh Châu"):RtsUiIconRegistry.ContentWithText(UiIconId.Next,"XEM","Xem Kinh Châu"),buttonStyle) && !current) CloseAndView(mm,central.Id,"KINH CHÂU","Trung lập / tranh chấp",0);
        }

        /// <summary>
        /// Appends missing slots in ascending order and drops out-of-range ones, keeping the
        /// existing relative order. For example, [1,0] with count 4 becomes [1,0,2,3], and [2,0,1]
        /// with count 2 becomes [0,1].
        /// </summary>
        void EnsureMarkerOrderV4(int count)
        {
            for (int slot=0;slot<count;slot++) if (!markerZOrderV4.Contains(slot)) markerZOrderV4.Add(slot);
            markerZOrderV4.RemoveAll(i=>i<0||i>=count);
        }

        /// <summary>
        /// Moving the slot to the end makes it draw last, which puts it on top.
        /// </summary>
        void BringMarkerToFrontV4(int slot)
        {
            markerZOrderV4.Remove(slot); markerZOrderV4.Add(slot);
        }
        /// <summary>
        /// Maps a faction to a fixed normalized point on the map. Vector2.zero doubles as the
        /// no-match value, which sends unlisted factions to the slot's direction ellipse instead.
        /// </summary>
        static Vector2 FactionMapPoint(RtsFaction faction,int slot,int count,Rect map)
        {
            // Playable 1/9 city templates expressed in Three Kingdoms map coordinates.
            // Values are fractions of the fitted texture, so they remain stable when UI scale changes.
            Vector2 f=faction switch
            {
                RtsFaction.Wei=>new Vector2(.615f,.425f),
                RtsFaction.Shu=>new Vector2(.215f,.535f),
                RtsFaction.Wu=>new Vector2(.775f,.535f),
                RtsFaction.HanCourt=>new Vector2(.565f,.34f),
                RtsFaction.Jin=>new Vector2(.578f,.345f),
                RtsFaction.LuBu=>new Vector2(.735f,.365f),
                RtsFaction.DongZhuo=>new Vector2(.475f,.365f),
                RtsFaction.YuanShao=>new Vector2(.625f,.22f),
                RtsFaction.YuanShu=>new Vector2(.635f,.455f),
                RtsFaction.LiuBiao=>new Vector2(.57f,.505f),
                RtsFaction.LiuZhang=>new Vector2(.22f,.535f),
                RtsFaction.MengHuo=>new Vector2(.365f,.785f),
                _=>Vector2.zero
            };
            if (f==Vector2.zero) return MapPositionForSlot(slot,count,map);
            return NormalizedPoint(map,f);
        }
        /// <summary>
        /// Converts fractions into a point in the rect: rect (100,50,800,600) with n (.5,.5) gives
        /// (500,350).
        /// </summary>
        static Vector2 NormalizedPoint(Rect r,Vector2 n)=>new Vector2(r.x+r.width*n.x,r.y+r.height*n.y);
        /// <summary>
        /// Letterbox fit. On a 1920x1080 area with a 4:3 texture, the area is wider, so the map is
        /// 1080*1.333=1440 px wide, starting at x=(1920-1440)/2=240. Max(1, height) guards against
        /// division by zero.
        /// </summary>
        static Rect FitTexture(Rect area,Texture2D tex)
        {
            if (tex==null || tex.width<=0 || tex.height<=0) return area;
            float aspect=(float)tex.width/tex.height;
            if (area.width/Mathf.Max(1,area.height)>aspect)
            {
                float width=area.height*aspect;
                return new Rect(area.x+(area.width-width)*.5f,area.y,width,area.height);
            }
            float height=area.width/aspect;
            return new Rect(area.x,area.y+(area.height-height)*.5f,area.width,height);
        }
        void CloseAndView(RtsMultiMapPassageController mm,string regionId,string city,string army,int garrison)
        {
            // Closes first so input is restored before the view switch. The notification and log
            // only appear when ViewRegionV469 reports success.
            SetOpen(false);
            if (mm!=null && mm.ViewRegionV469(regionId,true))
            {
                RtsTopNotification.Show("MAP • "+city,RtsNotificationType.Info,1.5f);
                Debug.Log($"[M-Map V107] close+load view={regionId} city={city} faction={army} garrison={garrison}");
            }
        }
        static string StrategicCityName(int slot)
        {
            string[] names={"NGHIỆP THÀNH","HỨA XƯƠNG","KIẾN NGHIỆP","TRƯỜNG SA","TƯƠNG DƯƠNG","THÀNH ĐÔ","HÁN TRUNG","LẠC DƯƠNG"};
            // The direction index is clamped to 0..7 so it always falls within the eight-entry
            // name table.
            return names[Mathf.Clamp(RtsMatchSetup.GetStrategicDirectionIndex(slot),0,7)];
        }
        /// <summary>
        /// Places slots on an ellipse around the map center, clockwise from the top in 45° steps.
        /// Direction 0 sits 0.32 of the height above center, and direction 2 sits 0.34 of the width
        /// to the right. The sine is subtracted because GUI y grows downward.
        /// </summary>
        static Vector2 MapPositionForSlot(int slot,int count,Rect map)
        {
            int direction = RtsMatchSetup.GetStrategicDirectionIndex(slot);
            float angle=(90-direction*45)*Mathf.Deg2Rad;
            float xRadius=map.width*.34f;
            float yRadius=map.height*.32f;
            return new Vector2(map.center.x+Mathf.Cos(angle)*xRadius,map.center.y-Mathf.Sin(angle)*yRadius);
        }
        /// <summary>
        /// The fallback map is a brown fill with a border and two blue bands drawn across it.
        /// </summary>
        void DrawThreeKingdomsBackdrop(Rect r)
        {
            GUI.color=new Color(.18f,.14f,.085f,1); GUI.DrawTexture(r,pixel); GUI.color=Color.white;
            DrawBorder(r,new Color(.42f,.31f,.16f,1),2);
            DrawLine(new Vector2(r.x+r.width*.12f,r.y+r.height*.38f),new Vector2(r.x+r.width*.88f,r.y+r.height*.42f),new Color(.20f,.48f,.72f,.78f),7);
            DrawLine(new Vector2(r.x+r.width*.10f,r.y+r.height*.59f),new Vector2(r.x+r.width*.91f,r.y+r.height*.67f),new Color(.16f,.43f,.68f,.88f),9);
        }
        /// <summary>
        /// Creates the styles lazily inside OnGUI, because they copy GUI.skin, which is only usable
        /// during GUI calls.
        /// </summary>
        void EnsureStyles()
        {
            if (titleStyle==null) titleStyle=new GUIStyle(GUI.skin.label){fontSize=19,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(1,.80f,.30f)}};
            if (subTitleStyle==null) subTitleStyle=new GUIStyle(GUI.skin.label){fontSize=10,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.92f,.88f,.78f)}};
            if (cityStyle==null) cityStyle=new GUIStyle(GUI.skin.label){fontSize=11,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=Color.white}};
            if (citySmallStyle==null) citySmallStyle=new GUIStyle(GUI.skin.label){fontSize=9,alignment=TextAnchor.MiddleLeft,normal={textColor=new Color(.91f,.88f,.81f)}};
            if (centralStyle==null) centralStyle=new GUIStyle(GUI.skin.label){fontSize=11,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,normal={textColor=new Color(1,.85f,.31f)}};
            if (buttonStyle==null) buttonStyle=new GUIStyle(GUI.skin.button){fontSize=9,fontStyle=FontStyle.Bold};
            if (closeStyle==null) closeStyle=new GUIStyle(GUI.skin.button){fontSize=19,fontStyle=FontStyle.Bold};
        }
        /// <summary>
        /// Draws four strips of thickness t inside r, then resets the tint to white.
        /// </summary>
        void DrawBorder(Rect r,Color c,float t){GUI.color=c;GUI.DrawTexture(new Rect(r.x,r.y,r.width,t),pixel);GUI.DrawTexture(new Rect(r.x,r.yMax-t,r.width,t),pixel);GUI.DrawTexture(new Rect(r.x,r.y,t,r.height),pixel);GUI.DrawTexture(new Rect(r.xMax-t,r.y,t,r.height),pixel);GUI.color=Color.white;}
        /// <summary>
        /// Rotates the GUI matrix about a, then draws a horizontal strip as long as the segment and
        /// centered on a. It restores the matrix and color afterward so later draws are unaffected.
        /// </summary>
        void DrawLine(Vector2 a,Vector2 b,Color color,float width)
        {
            Matrix4x4 oldM=GUI.matrix; Color oldC=GUI.color;
            float angle=Mathf.Atan2(b.y-a.y,b.x-a.x)*Mathf.Rad2Deg;
            GUI.color=color; GUIUtility.RotateAroundPivot(angle,a);
            GUI.DrawTexture(new Rect(a.x,a.y-width*.5f,Vector2.Distance(a,b),width),pixel);
            GUI.matrix=oldM; GUI.color=oldC;
        }
    }
    /// <summary>
    /// Serializable city template data; strategicNormalized gives the card's anchor as fractions of
    /// the fitted map rect.
    /// </summary>
    [System.Serializable]
    public sealed class RtsCityMapTemplateV4
    {
        public string id; public string displayName,province; public Vector2 strategicNormalized; public int directionIndex; public string notes; public string historyIntro,terrainSummary,resourceSummary,previewKey;
        /// <summary>
        /// The direction index is clamped to 0..7 to match the eight compass steps.
        /// </summary>
        public RtsCityMapTemplateV4(string id,string name,string province,Vector2 strategic,int direction,string notes,string historyIntro="",string terrainSummary="",string resourceSummary="",string previewKey="") { this.id=id; displayName=name; this.province=province; strategicNormalized=strategic; directionIndex=Mathf.Clamp(direction,0,7); this.notes=notes; this.historyIntro=historyIntro; this.terrainSummary=terrainSummary; this.resourceSummary=resourceSummary; this.previewKey=previewKey; }
    }
}
