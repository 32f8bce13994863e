/*
 * Keeps an occupation record for each city region in multi-map mode, and builds a small set of
 * primitive interior objects for each city at Start. Once per unscaled second, Update runs
 * TickOccupation and then RefreshVisuals. TickOccupation reads region ownership, fortress gate
 * state and stationed armies. From these it unlocks interiors, advances palace capture and, for
 * player-held cities, shifts resistance, public order and treasury by policy and garrison. A
 * Ctrl+F9 panel sets policy, moves troops and collects gold, and Capture and Restore copy city
 * state to and from save data by region id.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Chiếm Phủ Thành/Thành và nội đô khi đã mở cửa thành.
    /// Quân đội ngoài phố vẫn tách rời; chính sách trấn áp ảnh hưởng đồn trú và dân tâm.
    /// </summary>
    public sealed class RtsMultiMapCityOccupationV9 : MonoBehaviour
    {
        /// <summary>
        /// Serializable per-city record. The tick keeps PalaceCapture, Resistance and PublicOrder
        /// within 0..1 through Clamp01 or MoveTowards toward targets inside that range.
        /// </summary>
        [System.Serializable]
        public sealed class CityOccupationState
        {
            public string RegionId;
            public bool InteriorUnlocked;
            public bool PalaceSecured;
            public float PalaceCapture;
            public float Resistance; // dân tâm phản kháng
            public float PublicOrder = 1f;
            public float TaxRate = 1f;
            public float TreasuryGold;
            public int ReserveGarrison;
            public int Policy;      // 0 an dân, 1 cân bằng, 2 trưng thu
            public RtsTeam Occupier;
        }

        /// <summary>
        /// Scene objects made for one city, matched to its state by RegionId rather than by list
        /// index.
        /// </summary>
        private sealed class CityVisual { public string RegionId; public GameObject Root; public TextMesh Banner; public GameObject Palace; public Renderer PalaceRenderer; public readonly List<GameObject> Districts = new List<GameObject>(); }
        private readonly List<CityOccupationState> cities = new List<CityOccupationState>();
        private readonly List<CityVisual> visuals = new List<CityVisual>();
        /// <summary>
        /// nextTick is compared with unscaled time. panelRect is written back from GUI.Window, so
        /// the panel keeps its dragged position.
        /// </summary>
        private Rect panelRect = new Rect(1010, 110, 455, 565); private bool panelOpen; private float nextTick; private string message="";

        public static RtsMultiMapCityOccupationV9 Instance { get; private set; }
        public IReadOnlyList<CityOccupationState> Cities => cities;

        /// <summary>
        /// Singleton; a duplicate destroys only its own component, not its GameObject.
        /// </summary>
        private void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        private void Start() { if (!RtsMatchSetup.IsMultiMapMode) return; BuildCities(); }
        /// <summary>
        /// The city roots are created unparented, so they are destroyed here explicitly.
        /// </summary>
        private void OnDestroy() { foreach (var v in visuals) if (v.Root != null) Destroy(v.Root); visuals.Clear(); if(Instance==this) Instance=null; }
        private void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (RtsGameplayUiGate.InputAllowed && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F9)) panelOpen=!panelOpen;
            // Unscaled time keeps the one-second tick running while Time.timeScale is zero. At
            // most one tick fires per frame with a fixed dt of 1, so long gaps are not caught up.
            if (Time.unscaledTime < nextTick) return; nextTick=Time.unscaledTime+1f; TickOccupation(1f); RefreshVisuals();
        }

        /// <summary>
        /// Called once from Start. Without the passage controller no cities are built, and every
        /// later lookup finds nothing.
        /// </summary>
        private void BuildCities()
        {
            var mm = RtsMultiMapPassageController.Instance; if(mm==null) return;
            foreach (var r in mm.Regions.Where(x=>x.IsCity))
            {
                // Player-owned cities start secured at full capture with zero resistance. Every
                // other city, neutral included, starts with Enemy as occupier, 0.45 resistance and
                // 0.65 order. Only owned cities start with the interior unlocked. The reserve
                // copies the owning side's region garrison.
                cities.Add(new CityOccupationState{ RegionId=r.Id, InteriorUnlocked=r.PlayerOwned||r.EnemyOwned, PalaceSecured=r.PlayerOwned, PalaceCapture=r.PlayerOwned?1f:0f, Resistance=r.PlayerOwned?0f:0.45f, PublicOrder=r.PlayerOwned?1f:0.65f, Occupier=r.PlayerOwned?RtsTeam.Player:RtsTeam.Enemy, ReserveGarrison=r.PlayerOwned?r.PlayerGarrison:r.EnemyGarrison });
                var root = new GameObject("City Interior V9 • "+r.Id); root.transform.position=r.Center+new Vector3(0,0,-12); var vis=new CityVisual{RegionId=r.Id,Root=root};
                string[] names={"Dân Cư","Chợ","Kho Lương","Doanh Trại"}; Vector3[] pos={new Vector3(-5,1,0),new Vector3(5,1,0),new Vector3(-5,1,-5),new Vector3(5,1,-5)};
                // Colliders are removed so the decorative cubes take no part in physics or
                // raycasts.
                for(int i=0;i<names.Length;i++){var district=GameObject.CreatePrimitive(PrimitiveType.Cube);district.name=names[i];district.transform.SetParent(root.transform,false);district.transform.localPosition=pos[i];district.transform.localScale=new Vector3(5,2,3.6f);var col=district.GetComponent<Collider>();if(col!=null)Destroy(col);vis.Districts.Add(district);}
                var palace=GameObject.CreatePrimitive(PrimitiveType.Cube);palace.name="Phủ Thành";palace.transform.SetParent(root.transform,false);palace.transform.localPosition=new Vector3(0,1.5f,-9);palace.transform.localScale=new Vector3(7,3,4.5f);var pc=palace.GetComponent<Collider>();if(pc!=null)Destroy(pc);vis.Palace=palace;vis.PalaceRenderer=palace.GetComponent<Renderer>();
                // The banner text is left empty here and filled by RefreshVisuals.
                var flag=new GameObject("Cờ Thành");flag.transform.SetParent(root.transform,false);flag.transform.localPosition=new Vector3(0,4.2f,-9);var text=flag.AddComponent<TextMesh>();text.anchor=TextAnchor.MiddleCenter;text.alignment=TextAlignment.Center;text.fontSize=44;text.characterSize=0.09f;text.color=Color.white;vis.Banner=text;visuals.Add(vis);
            }
            RefreshVisuals();
        }

        private void TickOccupation(float dt)
        {
            var mm=RtsMultiMapPassageController.Instance; var fort=RtsMultiMapFortressV7.Instance; var army=RtsMultiMapStrategicOperations.Instance; if(mm==null)return;
            // The interior unlocks once the region is owned by either side or its fortress gate is
            // open. The tick never locks it again.
            foreach(var c in cities){var r=mm.Regions.FirstOrDefault(x=>x.Id==c.RegionId);if(r==null)continue;var f=fort!=null?fort.States.FirstOrDefault(x=>x.RegionId==r.Id):null;if(r.PlayerOwned||r.EnemyOwned||(f!=null&&f.GateOpen))c.InteriorUnlocked=true;
                // Only armies that are not travelling count toward a side's strength in the
                // region.
                int pa=army!=null? army.Armies.Where(a=>!a.Travelling&&a.RegionId==r.Id&&a.Team==RtsTeam.Player).Sum(a=>a.Strength):0; int ea=army!=null? army.Armies.Where(a=>!a.Travelling&&a.RegionId==r.Id&&a.Team==RtsTeam.Enemy).Sum(a=>a.Strength):0;
                // Capture advances only with player troops present, no enemy army and no enemy
                // garrison. At 0.04 per second, a capture goes from 0 to 1 in 25 ticks. On
                // completion ownership passes to the player, resistance is raised to at least
                // 0.55, order is capped at 0.55 and the reserve is set to at least 3.
                if(c.InteriorUnlocked&&!c.PalaceSecured&&pa>0&&ea<=0&&r.EnemyGarrison<=0){c.PalaceCapture=Mathf.Clamp01(c.PalaceCapture+dt*0.04f);if(c.PalaceCapture>=1f){c.PalaceSecured=true;c.Occupier=RtsTeam.Player;mm.SetRegionOwnership(r.Id,true,false);c.Resistance=Mathf.Max(c.Resistance,0.55f);c.PublicOrder=Mathf.Min(c.PublicOrder,0.55f);c.ReserveGarrison=Mathf.Max(3,r.PlayerGarrison);message="Đã chiếm Phủ Thành "+r.DisplayName+". Hãy ổn định dân chúng.";}}
                // Example: garrison 6 plus reserve 6 gives 12/24 = 0.5, so the balanced policy
                // changes resistance by 0.002 - 0.004 = -0.002 per second. Tax with Economy 2,
                // order 0.5 and the levy policy is 2 × 0.675 × 1.45 × 0.45 ≈ 0.88 gold per second.
                // TaxRate stores only the policy multiplier. Above 0.88 resistance with fewer than
                // 4 garrison, each second has a 2.5% chance to lose one garrison troop.
                if(r.PlayerOwned){c.Occupier=RtsTeam.Player;c.PalaceSecured=true;float garrison=Mathf.Clamp01((r.PlayerGarrison+c.ReserveGarrison)/24f);float policyStab=c.Policy==0?-0.012f:c.Policy==2?0.012f:0.002f;c.Resistance=Mathf.Clamp01(c.Resistance+policyStab*dt-garrison*0.008f*dt);float desired=Mathf.Clamp01(1f-c.Resistance);c.PublicOrder=Mathf.MoveTowards(c.PublicOrder,desired,0.01f*dt);float baseTax=Mathf.Max(0.1f,r.Economy)*Mathf.Lerp(0.35f,1f,c.PublicOrder);float mul=c.Policy==0?0.65f:c.Policy==2?1.45f:1f;c.TaxRate=mul;c.TreasuryGold+=baseTax*mul*0.45f*dt;if(c.Resistance>0.88f&&r.PlayerGarrison<4&&UnityEngine.Random.value<0.025f*dt){r.PlayerGarrison=Mathf.Max(0,r.PlayerGarrison-1);message="Bạo động tại "+r.DisplayName+"! Cần tăng đồn trú hoặc giảm sưu thuế.";}}
                else if(r.EnemyOwned){c.Occupier=RtsTeam.Enemy;c.PalaceSecured=false;c.Resistance=Mathf.MoveTowards(c.Resistance,0.25f,0.004f*dt);c.PublicOrder=Mathf.MoveTowards(c.PublicOrder,0.75f,0.005f*dt);}
            }
        }

        /// <summary>
        /// A positive amount moves troops from the region garrison into the city reserve and a
        /// negative amount moves them back, limited to what is available. For example, +5 with 3
        /// garrison moves 3. Returns false for an unknown or non-player region, a zero amount or
        /// nothing to move.
        /// </summary>
        public bool TransferGarrison(string regionId,int amount)
        {
            var mm=RtsMultiMapPassageController.Instance; var r=mm==null?null:mm.Regions.FirstOrDefault(x=>x.Id==regionId); var cityState=cities.FirstOrDefault(x=>x.RegionId==regionId); if(r==null||cityState==null||!r.PlayerOwned||amount==0)return false;
            if(amount>0){int move=Mathf.Min(amount,r.PlayerGarrison);if(move<=0)return false;r.PlayerGarrison-=move;cityState.ReserveGarrison+=move;}
            else{int move=Mathf.Min(-amount,cityState.ReserveGarrison);if(move<=0)return false;cityState.ReserveGarrison-=move;r.PlayerGarrison+=move;}
            return true;
        }
        public float CollectTreasury(string regionId)
        {
            // Hands over the whole treasury and zeroes it; an unknown region yields 0.
            var c=cities.FirstOrDefault(x=>x.RegionId==regionId); if(c==null)return 0; float g=c.TreasuryGold; c.TreasuryGold=0; return g;
        }

        private void RefreshVisuals()
        {
            var mm=RtsMultiMapPassageController.Instance; if(mm==null)return; string active=mm.ActiveRegionId;
            // Only the active region's interior is shown, and only once unlocked. The palace takes
            // the owner colour, and districts blend 55% of the way toward a sandy tone.
            foreach(var v in visuals){var r=mm.Regions.FirstOrDefault(x=>x.Id==v.RegionId);var s=cities.FirstOrDefault(x=>x.RegionId==v.RegionId);if(r==null||s==null||v.Root==null)continue;v.Root.SetActive(v.RegionId==active && s.InteriorUnlocked);Color c=r.PlayerOwned?new Color(.22f,.50f,.88f):r.EnemyOwned?new Color(.78f,.20f,.16f):new Color(.55f,.55f,.50f);if(v.PalaceRenderer!=null)v.PalaceRenderer.material.color=c;foreach(var d in v.Districts){var rr=d!=null?d.GetComponent<Renderer>():null;if(rr!=null)rr.material.color=Color.Lerp(c,new Color(.72f,.62f,.42f),.55f);}if(v.Banner!=null)v.Banner.text=(r.PlayerOwned?"漢 • TA":r.EnemyOwned?"ĐỊCH":"TRUNG LẬP")+$"\n{r.DisplayName} • Trật tự {s.PublicOrder*100f:0}%";}
        }

        private void OnGUI()
        {
            // The fixed window id and negative depth keep this panel stable and drawn above GUI
            // with higher depth values.
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode||!panelOpen)return; GUI.depth=-9860; panelRect=GUI.Window(938219,panelRect,DrawPanel,"NỘI CHÍNH THÀNH TRÌ • Ctrl+F9");
        }
        private void DrawPanel(int id)
        {
            // The panel always describes the active region, not a chosen city.
            var mm=RtsMultiMapPassageController.Instance;if(mm==null){GUILayout.Label("Chưa có Multi-Map.");return;}var r=mm.Regions.FirstOrDefault(x=>x.Id==mm.ActiveRegionId);var c=r!=null?cities.FirstOrDefault(x=>x.RegionId==r.Id):null;if(r==null||c==null){GUILayout.Label("Vùng hiện tại không phải thành.");GUI.DragWindow();return;}
            GUILayout.Label(r.DisplayName+" • "+(r.PlayerOwned?"THUỘC TA":r.EnemyOwned?"ĐỊCH":"TRUNG LẬP"));GUILayout.Label("Phủ Thành: "+(c.PalaceSecured?"ĐÃ KIỂM SOÁT":(c.PalaceCapture*100f).ToString()+"%"));GUILayout.Label($"Dân tâm/Trật tự: {c.PublicOrder*100:0}% • Kháng cự: {c.Resistance*100:0}%");GUILayout.Label($"Thuế x{c.TaxRate:0.00} • Ngân khố vùng: {c.TreasuryGold:0.0}");GUILayout.Label($"Đồn trú ngoài: {r.PlayerGarrison} • Dự bị nội thành: {c.ReserveGarrison}");
            // GUI.enabled greys out every action unless the player owns the region. Collected gold
            // is rounded to whole units, and the city treasury is already zero before the economy
            // lookup runs.
            GUI.enabled=r.PlayerOwned;GUILayout.Space(8);GUILayout.Label("Chính sách chiếm đóng:");GUILayout.BeginHorizontal();if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Friendly,"AN DÂN","Chính sách an dân"))){c.Policy=0;}if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Neutral,"CÂN BẰNG","Chính sách cân bằng"))){c.Policy=1;}if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Gold,"TRƯNG THU","Tăng mức trưng thu"))){c.Policy=2;}GUILayout.EndHorizontal();GUILayout.Space(8);GUILayout.BeginHorizontal();if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.LoadUnit,"NỘI THÀNH +5","Điều 5 quân vào nội thành"))){TransferGarrison(r.Id,5);}if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.UnloadUnit,"RA NGOÀI +5","Điều 5 quân ra ngoài"))){TransferGarrison(r.Id,-5);}GUILayout.EndHorizontal();if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Gold,"THU NGÂN KHỐ","Thu ngân khố của thành"),GUILayout.Height(38))){int gold=Mathf.RoundToInt(CollectTreasury(r.Id));FindAnyObjectByType<PlayerEconomy>()?.Add(ResourceType.Gold,gold);message=$"Đã thu {gold} vàng vùng vào kho.";} GUI.enabled=true;GUILayout.Space(10);GUILayout.Label(message);GUILayout.Space(8);GUILayout.Label("An dân: giảm kháng cự / thuế thấp • Cân bằng: ổn định • Trưng thu: thuế cao / tăng kháng cự.");
            // Only the top 28-pixel strip drags the window, so the buttons stay clickable.
            GUI.DragWindow(new Rect(0,0,10000,28));
        }

        /// <summary>
        /// The occupier enum is stored as an int.
        /// </summary>
        public SavedMultiMapOccupationV9 Capture()
        {
            var data = new SavedMultiMapOccupationV9();
            foreach (var city in cities)
            {
                data.cities.Add(new SavedMultiMapCityOccupationV9
                {
                    regionId = city.RegionId,
                    interiorUnlocked = city.InteriorUnlocked,
                    palaceSecured = city.PalaceSecured,
                    palaceCapture = city.PalaceCapture,
                    resistance = city.Resistance,
                    publicOrder = city.PublicOrder,
                    taxRate = city.TaxRate,
                    treasuryGold = city.TreasuryGold,
                    reserveGarrison = city.ReserveGarrison,
                    policy = city.Policy,
                    occupier = (int)city.Occupier
                });
            }
            return data;
        }

        /// <summary>
        /// Only cities already built by BuildCities are updated. Saved entries with unknown ids are
        /// skipped, and cities missing from the save keep their current values.
        /// </summary>
        public void Restore(SavedMultiMapOccupationV9 data)
        {
            if (data == null || data.cities == null) return;
            foreach (var saved in data.cities)
            {
                var city = cities.FirstOrDefault(x => x.RegionId == saved.regionId);
                if (city == null) continue;
                city.InteriorUnlocked = saved.interiorUnlocked;
                city.PalaceSecured = saved.palaceSecured;
                city.PalaceCapture = saved.palaceCapture;
                city.Resistance = saved.resistance;
                city.PublicOrder = saved.publicOrder;
                city.TaxRate = saved.taxRate;
                city.TreasuryGold = saved.treasuryGold;
                city.ReserveGarrison = saved.reserveGarrison;
                city.Policy = saved.policy;
                // The saved occupier is clamped to 0 or 1 before the cast.
                city.Occupier = (RtsTeam)Mathf.Clamp(saved.occupier, 0, 1);
            }
            RefreshVisuals();
        }
    }
}
