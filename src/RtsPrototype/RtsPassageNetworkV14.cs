/*
 * Builds a primitive-cube gate for each passage the multi-map passage controller lists. Every 0.2
 * s of unscaled time it shows only the gates leaving the active region, recolours and pulses them
 * by lock and danger state, and labels them with destination and travel time. OnGUI draws a travel
 * button under each nearby gate, an F6-toggled passage compass, a timed confirmation box for
 * dangerous destinations, a travel fade overlay and a toast. Button clicks go through
 * RequestTravel, which needs selected player units and queues travel on the controller. The
 * controller's TravelStarted and TravelArrived events set the overlay text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RtsPrototype
{
    /// <summary>
    /// In-world gates/docks for region passages, a confirmation prompt before
    /// entering dangerous regions, and a toggleable passage compass.
    /// </summary>
    public sealed class RtsPassageNetworkV14 : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to the first instance, and later duplicates destroy their own component;
        /// OnDestroy clears it only while it still points here.
        /// </summary>
        public static RtsPassageNetworkV14 Instance { get; private set; }
        private readonly List<GateVisual> gates = new();
        /// <summary>
        /// Base, Left, Right and Top come from whichever frame builder matched the passage kind;
        /// Beacon, Header and Detail are added for every kind. Pulse is an animation phase that
        /// advances only while the gate is visible.
        /// </summary>
        private sealed class GateVisual {
            public string PassageId;
            public GameObject Root;
            public TextMesh Header;
            public TextMesh Detail;
            public Renderer Base;
            public Renderer Left;
            public Renderer Right;
            public Renderer Top;
            public Renderer Beacon;
            public float Pulse;
        }
        /// <summary>
        /// An empty or null id means no prompt. The prompt shows only while unscaled time is below
        /// pendingUntil, so an unanswered prompt lapses after eight seconds without the id being
        /// cleared.
        /// </summary>
        private string pendingPassage;
        private float pendingUntil;
        /// <summary>
        /// ShowToast keeps each message for three seconds, and a newer message replaces the current
        /// one.
        /// </summary>
        private string toast = "";
        private float toastUntil;
        private float nextRefresh;
        private bool compassVisible = true;
        /// <summary>
        /// Set by both travel event handlers; OnGUI fades the screen overlay until this time.
        /// </summary>
        private float transitionFxUntil;
        private string transitionFxText = "";
        private void Awake(){ if (Instance!=null && Instance!=this){Destroy(this);return;} Instance=this; }
        /// <summary>
        /// Nothing is built or subscribed outside multi-map mode. Subscription needs the controller
        /// instance to exist by Start; if it is null here, this component never receives travel
        /// events.
        /// </summary>
        private void Start(){
            if(!RtsMatchSetup.IsMultiMapMode)return;
            Build();
            var mm=RtsMultiMapPassageController.Instance;
            if(mm!=null){mm.TravelStarted+=OnTravelStarted;mm.TravelArrived+=OnTravelArrived;}
        }
        /// <summary>
        /// Removes the same handlers Start added and destroys the gate roots, which are scene
        /// objects outside this component's hierarchy.
        /// </summary>
        private void OnDestroy(){
            var mm=RtsMultiMapPassageController.Instance;
            if(mm!=null){mm.TravelStarted-=OnTravelStarted;mm.TravelArrived-=OnTravelArrived;}
            foreach(var g in gates)if(g.Root!=null)Destroy(g.Root);
            gates.Clear();
            if(Instance==this)Instance=null;
        }
        private void Update(){
            if(!RtsMatchSetup.IsMultiMapMode)return;
            if(RtsGameplayUiGate.InputAllowed && Input.GetKeyDown(KeyCode.F6))compassVisible=!compassVisible;
            // Refresh runs at most five times per second and uses unscaled time, so it keeps
            // running while timeScale is zero.
            if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.2f;Refresh();}
        }
        /// <summary>
        /// Destroys any existing gate roots first so that repeated calls do not duplicate
        /// structures. It then gives every passage a root at the controller's presentation
        /// position, a kind-specific frame, a beacon and two labels, and calls Refresh at once to
        /// apply visibility and styling.
        /// </summary>
        private void Build(){
            var mm=RtsMultiMapPassageController.Instance;if(mm==null)return;
            foreach(var g in gates)if(g.Root!=null)Destroy(g.Root);
            gates.Clear();
            foreach(var p in mm.Passages){
                var root=new GameObject("V14 Passage Structure • "+p.Id);
                root.transform.position=mm.GetPresentationGate(p);
                var g=new GateVisual{PassageId=p.Id,Root=root};
                // Water is tested before mountain, so a kind matching both gets a dock; a kind
                // matching neither gets a road gate.
                var isWater=IsWater(p.Kind);
                var isMountain=IsMountain(p.Kind);
                if(isWater)BuildDock(root,g);
                else if(isMountain)BuildMountainGate(root,g);
                else BuildRoadGate(root,g);
                g.Beacon=Cube(root,"Transition Beacon",new Vector3(0,3.8f,0),new Vector3(.28f,6.5f,.28f),new Color(1,.72f,.08f));
                var t=new GameObject("Destination");t.transform.SetParent(root.transform,false);
                t.transform.localPosition=new Vector3(0,3.7f,0);
                g.Header=t.AddComponent<TextMesh>();SetupText(g.Header,52,.07f,FontStyle.Bold);
                var d=new GameObject("Route Detail");d.transform.SetParent(root.transform,false);
                d.transform.localPosition=new Vector3(0,3.05f,0);
                g.Detail=d.AddComponent<TextMesh>();SetupText(g.Detail,36,.055f,FontStyle.Normal);
                gates.Add(g);
            }
            Refresh();
        }
        /// <summary>
        /// The three frame builders differ only in sizes, colours and object names. Each fills
        /// Base, Left, Right and Top, which Refresh later recolours and rescales.
        /// </summary>
        private void BuildRoadGate(GameObject root,GateVisual g){
            g.Base=Cube(root,"Đường lát",new Vector3(0,.08f,0),new Vector3(5.5f,.15f,3.1f),new Color(.48f,.36f,.20f));
            g.Left=Cube(root,"Trụ trái",new Vector3(-2.2f,1.45f,0),new Vector3(.55f,2.9f,.65f),new Color(.52f,.30f,.12f));
            g.Right=Cube(root,"Trụ phải",new Vector3(2.2f,1.45f,0),new Vector3(.55f,2.9f,.65f),new Color(.52f,.30f,.12f));
            g.Top=Cube(root,"Biển cổng",new Vector3(0,2.75f,0),new Vector3(4.8f,.55f,.55f),new Color(.68f,.46f,.18f));
        }
        private void BuildMountainGate(GameObject root,GateVisual g){
            g.Base=Cube(root,"Sơn đạo",new Vector3(0,.08f,0),new Vector3(4.2f,.15f,3.3f),new Color(.36f,.32f,.25f));
            g.Left=Cube(root,"Vách trái",new Vector3(-2.1f,1.35f,0),new Vector3(1.2f,2.7f,1.5f),new Color(.32f,.30f,.27f));
            g.Right=Cube(root,"Vách phải",new Vector3(2.1f,1.35f,0),new Vector3(1.2f,2.7f,1.5f),new Color(.32f,.30f,.27f));
            g.Top=Cube(root,"Quan ải",new Vector3(0,2.65f,0),new Vector3(3.6f,.5f,.65f),new Color(.6f,.42f,.16f));
        }
        private void BuildDock(GameObject root,GateVisual g){
            g.Base=Cube(root,"Cầu tàu",new Vector3(0,.12f,0),new Vector3(5.4f,.22f,3.8f),new Color(.42f,.28f,.16f));
            g.Left=Cube(root,"Cọc trái",new Vector3(-2.3f,.8f,0),new Vector3(.35f,1.6f,.35f),new Color(.3f,.2f,.12f));
            g.Right=Cube(root,"Cọc phải",new Vector3(2.3f,.8f,0),new Vector3(.35f,1.6f,.35f),new Color(.3f,.2f,.12f));
            g.Top=Cube(root,"Bến thuyền",new Vector3(0,2.25f,0),new Vector3(3.8f,.5f,.55f),new Color(.64f,.43f,.17f));
        }
        /// <summary>
        /// Parents the cube without keeping its world position, so pos and scale are local to the
        /// gate root. Removing the collider keeps the structures from blocking raycasts or physics.
        /// Reading r.material gives each cube its own material instance, so recolouring one gate
        /// leaves the others unchanged.
        /// </summary>
        private Renderer Cube(GameObject root,string name,Vector3 pos,Vector3 scale,Color color){
            var go=GameObject.CreatePrimitive(PrimitiveType.Cube);go.name=name;
            go.transform.SetParent(root.transform,false);go.transform.localPosition=pos;go.transform.localScale=scale;
            var c=go.GetComponent<Collider>();if(c!=null)Destroy(c);
            var r=go.GetComponent<Renderer>();if(r!=null)r.material.color=color;
            return r;
        }
        private void SetupText(TextMesh t,int size,float chars,FontStyle style){t.anchor=TextAnchor.MiddleCenter;t.alignment=TextAlignment.Center;t.fontSize=size;t.characterSize=chars;t.fontStyle=style;t.color=Color.white;}
        /// <summary>
        /// The kind is lowercased with the invariant culture and checked for each keyword in both
        /// its accented and plain spelling; a null kind becomes empty and matches nothing.
        /// </summary>
        private bool IsWater(string kind){var k=(kind??"").ToLowerInvariant();return k.Contains("thủy")||k.Contains("thuy")||k.Contains("bến")||k.Contains("ben");}
        private bool IsMountain(string kind){var k=(kind??"").ToLowerInvariant();return k.Contains("sơn")||k.Contains("son")||k.Contains("núi")||k.Contains("nui");}
        private void Refresh(){
            var mm=RtsMultiMapPassageController.Instance;if(mm==null)return;
            // Searches the scene on every refresh; when there is no selection controller, the army
            // count is zero.
            var selection=Object.FindAnyObjectByType<RtsSelectionController>();
            var armyCount=selection!=null?selection.SelectedUnits.Count(u=>u!=null&&u.Team==RtsTeam.Player):0;
            foreach(var g in gates){
                // Passages are looked up by Id on each refresh. Gates whose passage is gone or
                // whose root was destroyed are skipped and keep their last state.
                var p=mm.Passages.FirstOrDefault(x=>x.Id==g.PassageId);
                if(p==null||g.Root==null)continue;
                var dest=mm.Regions.FirstOrDefault(x=>x.Id==p.ToRegion);
                // Only enabled passages leaving the active region are shown. Deactivating the rest
                // also hides their buttons, because OnGUI checks activeSelf.
                var visible=p.Enabled&&p.FromRegion==mm.ActiveRegionId;
                g.Root.SetActive(visible);
                // A visible gate whose destination region is not found stays active but keeps its
                // previous text and colours.
                if(!visible||dest==null)continue;
                g.Root.transform.position=mm.GetPresentationGate(p);
                // Locked takes precedence over danger in the text and colours below. Danger means
                // the destination is enemy-owned or its threat is at least 0.55.
                var locked=p.RequiresFriendlyDestination&&!dest.PlayerOwned;
                var danger=dest.EnemyOwned||dest.Threat>=.55f;
                var icon=IsWater(p.Kind)?"⚓":IsMountain(p.Kind)?"▲":"➜";
                g.Header.text=$"{icon} {dest.DisplayName}";
                // The 0.# format drops a zero fraction: 7.5 seconds shows as "7.5s" and 8 seconds
                // as "8s".
                g.Detail.text=locked?"TUYẾN ĐANG KHÓA":danger?$"{p.Kind} • NGUY HIỂM • {p.TravelSeconds:0.#}s":$"{p.Kind} • {p.TravelSeconds:0.#}s • chọn {armyCount} quân";
                // Colour precedence is locked, then danger, then at least one selected player
                // unit, then idle.
                var color=locked?new Color(.45f,.10f,.08f):danger?new Color(.78f,.28f,.08f):armyCount>0?new Color(.82f,.62f,.16f):new Color(.48f,.42f,.28f);
                if(g.Base!=null)g.Base.material.color=color;
                // Each refresh advances the phase by one frame's unscaled delta times 3.5, not by
                // the 0.2 s that has passed since the previous refresh.
                g.Pulse += Time.unscaledDeltaTime*3.5f;
                // wave runs from 0 to 1, so drive runs from 1 to 1.16 and the top's height from
                // 0.65 to about 0.754.
                var wave=.5f+.5f*Mathf.Sin(g.Pulse);
                var drive=1f+(wave*.16f);
                if(g.Top!=null)g.Top.transform.localScale=new Vector3(g.Top.transform.localScale.x,drive*.65f,g.Top.transform.localScale.z);
                // The target width swings between 3.1 and 3.85, but Mathf.Max means the base can
                // only grow from its current scale and never shrinks back with the wave.
                if(g.Base!=null){var s=g.Base.transform.localScale;var width=3.1f+(wave*.75f);g.Base.transform.localScale=new Vector3(Mathf.Max(s.x,width),s.y,Mathf.Max(s.z,width*.62f));}
                // The beacon grows from 5.5 to 9 units tall and from 0.22 to 0.40 thick. Its
                // colour blends from orange to pale yellow with the wave, or stays a fixed dark
                // red while the passage is locked.
                if(g.Beacon!=null){var tall=5.5f+wave*3.5f;g.Beacon.transform.localScale=new Vector3(.22f+wave*.18f,tall,.22f+wave*.18f);g.Beacon.material.color=locked?new Color(.55f,.12f,.08f):Color.Lerp(new Color(1,.48f,.04f),new Color(1,.92f,.35f),wave);}
            }
        }
        private void OnGUI(){
            if(!RtsGameplayUiGate.Visible||!RtsMatchSetup.IsMultiMapMode)return;
            var mm=RtsMultiMapPassageController.Instance;var cam=Camera.main;if(mm==null||cam==null)return;
            DrawCompass(mm);
            foreach(var g in gates){
                if(g.Root==null||!g.Root.activeSelf)continue;
                var p=mm.Passages.FirstOrDefault(x=>x.Id==g.PassageId);
                var dest=p!=null?mm.Regions.FirstOrDefault(x=>x.Id==p.ToRegion):null;
                if(p==null||dest==null)continue;
                // A z of zero or less means the gate is behind the camera. Screen points have a
                // bottom-left origin while GUI uses top-left, so y is flipped.
                var sp=cam.WorldToScreenPoint(g.Root.transform.position);
                if(sp.z<=0)continue;
                var y=Screen.height-sp.y;
                // Gates more than 48 units from the main camera get no button.
                if(CameraDistance(g.Root.transform.position)>48f)continue;
                // A 184-pixel-wide button, centred horizontally on the gate's screen point and 18
                // pixels below it.
                var r=new Rect(sp.x-92,y+18,184,42);
                var locked=p.RequiresFriendlyDestination&&!dest.PlayerOwned;
                // A locked gate's button is drawn but inert, so RequestTravel is never reached for
                // locked passages. Restoring GUI.enabled after each button keeps later controls
                // clickable.
                GUI.enabled=!locked;
                var danger=dest.EnemyOwned||dest.Threat>=.55f;
                var label=danger?"TIẾN VÀO VÙNG ĐỊCH":"ĐI TỚI "+dest.DisplayName;
                var icon=locked?UiIconId.Lock:danger?UiIconId.Warning:UiIconId.AttackMove;
                var content=RtsUiIconRegistry.ContentWithText(icon,label,locked?"Đích đến yêu cầu kiểm soát thân thiện":danger?"Cảnh báo: tiến vào vùng địch":"Di chuyển qua lối thông");
                if(GUI.Button(r,content))RequestTravel(p,dest);
                GUI.enabled=true;
            }
            // The confirmation box is redrawn every GUI pass until it is answered or pendingUntil
            // passes.
            if(!string.IsNullOrEmpty(pendingPassage)&&Time.unscaledTime<pendingUntil){
                var p=mm.Passages.FirstOrDefault(x=>x.Id==pendingPassage);
                var d=p!=null?mm.Regions.FirstOrDefault(x=>x.Id==p.ToRegion):null;
                var r=new Rect(Screen.width*.5f-220,Screen.height*.5f-80,440,160);
                GUI.Box(r,"XÁC NHẬN HÀNH QUÂN");
                GUI.Label(new Rect(r.x+18,r.y+40,r.width-36,42),d!=null?"Khu vực "+d.DisplayName+" đang có quân địch/nguy cơ cao. Tiếp tục?":"Xác nhận chuyển vùng?");
                // Continue queues the current selection toward the destination and closes the
                // prompt. Unlike the direct path in RequestTravel, it shows no toast.
                if(GUI.Button(new Rect(r.x+25,r.y+105,180,35),RtsUiIconRegistry.ContentWithText(UiIconId.Next,"TIẾP TỤC","Tiếp tục qua passage")))
                {if(p!=null)mm.QueueTravelSelectedArmy(p.ToRegion);pendingPassage=null;}
                if(GUI.Button(new Rect(r.x+235,r.y+105,180,35),RtsUiIconRegistry.ContentWithText(UiIconId.Cancel,"HỦY","Hủy lựa chọn passage hiện tại")))pendingPassage=null;
            }
            if(Time.unscaledTime<transitionFxUntil){
                // Alpha stays full until about 0.71 s remain and then fades out; with 0.35 s left,
                // a is 0.49 and the overlay alpha is about 0.19.
                var a=Mathf.Clamp01((transitionFxUntil-Time.unscaledTime)*1.4f);
                GUI.color=new Color(.03f,.02f,.01f,.38f*a);
                GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
                GUI.color=Color.white;
                GUI.Box(new Rect(Screen.width*.5f-250,42,500,48),transitionFxText);
            }
            if(Time.unscaledTime<toastUntil)GUI.Box(new Rect(Screen.width*.5f-190,98,380,38),toast);
        }
        /// <summary>
        /// With no selected player units, it shows a hint toast. A dangerous destination opens the
        /// confirmation prompt instead of queueing. Otherwise it queues travel directly and shows a
        /// toast only when the controller accepts the request.
        /// </summary>
        private void RequestTravel(RtsMultiMapPassageController.PassageState p,RtsMultiMapPassageController.RegionState dest){
            var selection=Object.FindAnyObjectByType<RtsSelectionController>();
            var selected=selection!=null?selection.SelectedUnits.Count(u=>u!=null&&u.Team==RtsTeam.Player):0;
            if(selected<=0){ShowToast("Hãy chọn quân của mình trước.");return;}
            if(dest.EnemyOwned||dest.Threat>=.55f){pendingPassage=p.Id;pendingUntil=Time.unscaledTime+8f;return;}
            if(RtsMultiMapPassageController.Instance.QueueTravelSelectedArmy(dest.Id))ShowToast("Đang hành quân tới "+dest.DisplayName+".");
        }
        /// <summary>
        /// The box is 40 pixels plus 28 per listed passage, so three passages give 124. Rows
        /// advance 27 pixels. A passage whose region is not found still adds height but draws no
        /// row.
        /// </summary>
        private void DrawCompass(RtsMultiMapPassageController mm){
            if(!compassVisible)return;
            var list=mm.Passages.Where(p=>p.Enabled&&p.FromRegion==mm.ActiveRegionId).ToList();
            if(list.Count==0)return;
            var r=new Rect(Screen.width-260,145,240,40+list.Count*28);
            GUI.Box(r,"LỐI THÔNG GẦN ĐÂY • F6");
            float y=r.y+28;
            foreach(var p in list){
                var d=mm.Regions.FirstOrDefault(x=>x.Id==p.ToRegion);if(d==null)continue;
                // Distance is measured from the main camera, or from the world origin when there
                // is none.
                float dist=Vector3.Distance(Camera.main!=null?Camera.main.transform.position:Vector3.zero,mm.GetPresentationGate(p));
                GUI.Label(new Rect(r.x+12,y,r.width-24,25),$"➜ {d.DisplayName} • {p.Kind} • {dist:0}m");
                y+=27;
            }
        }
        /// <summary>
        /// Returns 0 without a main camera, so the distance cutoff then lets every gate through.
        /// </summary>
        private float CameraDistance(Vector3 p){var c=Camera.main;return c!=null?Vector3.Distance(c.transform.position,p):0;}
        /// <summary>
        /// The fade lasts 45% of the travel time, clamped to the range 1.2 to 2.5 s: 4 s of travel
        /// gives 1.8, 1 s gives 1.2 and 10 s gives 2.5. An unknown region shows its raw id.
        /// </summary>
        private void OnTravelStarted(string from,string to,float seconds)
        {
            var mm=RtsMultiMapPassageController.Instance;
            var dest=mm!=null?mm.Regions.FirstOrDefault(x=>x.Id==to):null;
            transitionFxText="ĐANG CHUYỂN MAP  ➜  "+(dest!=null?dest.DisplayName:to);
            transitionFxUntil=Time.unscaledTime+Mathf.Max(1.2f,Mathf.Min(2.5f,seconds*.45f));
            ShowToast(transitionFxText);
        }
        /// <summary>
        /// Arrival always uses a fixed 1.8 s fade and falls back to the raw region id when the
        /// region is not found.
        /// </summary>
        private void OnTravelArrived(string region)
        {
            var mm=RtsMultiMapPassageController.Instance;
            var dest=mm!=null?mm.Regions.FirstOrDefault(x=>x.Id==region):null;
            transitionFxText="ĐÃ TỚI  •  "+(dest!=null?dest.DisplayName:region);
            transitionFxUntil=Time.unscaledTime+1.8f;
            ShowToast(transitionFxText);
        }
        private void ShowToast(string s){toast=s;toastUntil=Time.unscaledTime+3f;}
    }
}
