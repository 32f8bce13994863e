/*
 * Loads a city-and-route atlas from a JSON resource in Awake and, only in multi-map mode, builds
 * one mutable runtime record per city at Start. Every three unscaled seconds it updates each
 * record's supply, loyalty and intel. Ctrl+F11 toggles an IMGUI window that lists the cities;
 * clicking one selects it and then either focuses its tactical region through the passage
 * controller or reports its scene status. Capture and Restore copy the runtime records to and from
 * a save object, matched by city id. The static Instance holds the first live component, and later
 * duplicates remove themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsThreeKingdomsWorldCampaignV11 : MonoBehaviour
    {
        [Serializable] sealed class AtlasConfig { public string version; public AtlasCity[] cities; public AtlasRoute[] routes; }
        [Serializable] public sealed class AtlasCity { public string id,name,province,faction,commander,tacticalRegionId,sceneKey; public float x,y; public bool capital,pass,port; }
        [Serializable] public sealed class AtlasRoute { public string id,from,to,kind; public float distance; public bool enabled=true; }
        [Serializable] public sealed class CityRuntime { public string CityId,Faction,Commander; public int Garrison; public float Intel,Supply=100f,Loyalty=1f; }
        public static RtsThreeKingdomsWorldCampaignV11 Instance { get; private set; }
        /// <summary>
        /// config stays null if the resource is missing or fails to parse, and the readers check
        /// for that. nextTick starts at zero, so the first tick runs on the first multi-map Update.
        /// </summary>
        AtlasConfig config; readonly List<CityRuntime> runtime=new List<CityRuntime>(); bool open; Rect rect=new Rect(585,85,760,650); Vector2 scroll; string selectedCity, status=""; float nextTick;
        public IReadOnlyList<AtlasCity> Cities => config?.cities ?? Array.Empty<AtlasCity>();
        public IReadOnlyList<AtlasRoute> Routes => config?.routes ?? Array.Empty<AtlasRoute>();
        public IReadOnlyList<CityRuntime> Runtime => runtime;
        /// <summary>
        /// A duplicate destroys only this component, not its GameObject, and returns before
        /// loading, so only the surviving instance parses the atlas.
        /// </summary>
        void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;LoadAtlas();}
        void Start(){if(RtsMatchSetup.IsMultiMapMode)InitializeRuntime();}
        void OnDestroy(){if(Instance==this)Instance=null;}
        void LoadAtlas(){var text=Resources.Load<TextAsset>("RTSData/three_kingdoms_world_v11");if(text==null){Debug.LogWarning("[V11] Missing three_kingdoms_world_v11.json");return;}try{config=JsonUtility.FromJson<AtlasConfig>(text.text);}catch(Exception exception){Debug.LogWarning("[V11] Atlas parse failed: "+exception.Message);}}
        /// <summary>
        /// Cities whose id already has a record are skipped, so a duplicated id keeps its first
        /// entry. Garrison checks capital before pass, so a city flagged as both gets 24.
        /// </summary>
        void InitializeRuntime(){if(config?.cities==null)return;foreach(var city in config.cities)if(!runtime.Any(x=>x.CityId==city.id))runtime.Add(new CityRuntime{CityId=city.id,Faction=city.faction,Commander=city.commander,Garrison=city.capital?24:city.pass?18:12,Supply=city.capital?150f:100f,Loyalty=city.faction=="Neutral"?0.55f:0.9f,Intel=city.faction=="Shu"?1f:0.18f});}
        /// <summary>
        /// Unscaled time keeps ticks running while time is scaled or paused. dt is the fixed
        /// three-second interval, not the measured elapsed time.
        /// </summary>
        void Update(){if(!RtsMatchSetup.IsMultiMapMode)return;if(RtsGameplayUiGate.InputAllowed&&(Input.GetKey(KeyCode.LeftControl)&&Input.GetKeyDown(KeyCode.F11))) open=!open;if(Time.unscaledTime>=nextTick){nextTick=Time.unscaledTime+3f;TickAtlas(3f);} }
        /// <summary>
        /// Supply changes per second by the enabled route degree times 0.18 minus the garrison
        /// times 0.006, clamped to 0..200. With two routes and a garrison of 24, each tick adds
        /// (0.36-0.144)*3 = 0.648. Loyalty rises while supply is above 25 and otherwise falls
        /// faster. Non-Shu intel drifts toward 0.2.
        /// </summary>
        void TickAtlas(float dt){if(config==null)return;foreach(var item in runtime){var city=FindCity(item.CityId);if(city==null)continue;int degree=Routes.Count(r=>r.enabled&&(r.from==item.CityId||r.to==item.CityId));item.Supply=Mathf.Clamp(item.Supply+(degree*0.18f-item.Garrison*0.006f)*dt,0,200);item.Loyalty=Mathf.Clamp01(item.Loyalty+(item.Supply>25f?0.0015f:-0.004f)*dt);if(item.Faction=="Shu")item.Intel=1;else item.Intel=Mathf.MoveTowards(item.Intel,0.2f,0.001f*dt);} }
        /// <summary>
        /// Routes are undirected, so a route matches in either direction.
        /// </summary>
        public bool CanTravel(string from,string to)=>Routes.Any(r=>r.enabled&&((r.from==from&&r.to==to)||(r.from==to&&r.to==from)));
        /// <summary>
        /// Returns true for any known city, even when no region gets focused. Only the status text
        /// reflects whether the city has a sceneKey.
        /// </summary>
        public bool FocusOrEnterCity(string cityId){var city=FindCity(cityId);if(city==null)return false;var passage=RtsMultiMapPassageController.Instance;if(passage!=null&&!string.IsNullOrEmpty(city.tacticalRegionId)&&passage.Regions.Any(r=>r.Id==city.tacticalRegionId)){passage.FocusRegion(city.tacticalRegionId);status="Đã chuyển camera tới "+city.name+".";return true;}status=string.IsNullOrEmpty(city.sceneKey)?city.name+" hiện là Strategic City; tactical map chưa authored.":city.name+" đã có sceneKey "+city.sceneKey+" và sẵn sàng cho tactical scene.";return true;}
        /// <summary>
        /// Only Shu-held cities accept an appointment. A blank name falls back to a default title,
        /// and loyalty rises by 0.08, capped at 1.
        /// </summary>
        public bool AssignCommander(string cityId,string commander){var item=runtime.FirstOrDefault(x=>x.CityId==cityId);if(item==null||item.Faction!="Shu")return false;item.Commander=string.IsNullOrWhiteSpace(commander)?"Thái Thú":commander;item.Loyalty=Mathf.Min(1,item.Loyalty+0.08f);return true;}
        AtlasCity FindCity(string id)=>config?.cities?.FirstOrDefault(c=>c.id==id);
        public SavedThreeKingdomsWorldV11 Capture(){var d=new SavedThreeKingdomsWorldV11{selectedCity=selectedCity};foreach(var item in runtime)d.cities.Add(new SavedWorldCityV11{cityId=item.CityId,faction=item.Faction,commander=item.Commander,garrison=item.Garrison,supply=item.Supply,loyalty=item.Loyalty,intel=item.Intel});return d;}
        /// <summary>
        /// Saved entries without a matching runtime record are ignored, so Restore only takes
        /// effect after InitializeRuntime. Cities absent from the save keep their current values.
        /// </summary>
        public void Restore(SavedThreeKingdomsWorldV11 d){if(d==null)return;selectedCity=d.selectedCity;if(d.cities==null)return;foreach(var saved in d.cities){var item=runtime.FirstOrDefault(y=>y.CityId==saved.cityId);if(item==null)continue;item.Faction=saved.faction;item.Commander=saved.commander;item.Garrison=saved.garrison;item.Supply=saved.supply;item.Loyalty=saved.loyalty;item.Intel=saved.intel;}}
        void OnGUI(){if(!RtsGameplayUiGate.Visible||!RtsMatchSetup.IsMultiMapMode||!open)return;GUI.depth=-9880;rect=GUI.Window(938221,rect,DrawAtlas,"THIÊN HẠ TAM QUỐC • Ctrl+F11");}
        /// <summary>
        /// Cities without a runtime record are not listed. Details show for Shu cities or for intel
        /// of at least 0.35. GUI.enabled is reset after the appoint button so later controls stay
        /// clickable. The drag strip covers the top 28 pixels.
        /// </summary>
        void DrawAtlas(int id){GUILayout.BeginHorizontal();GUILayout.Label("Thành");GUILayout.FlexibleSpace();GUILayout.Label("Phe • Tướng • Quân • Quân nhu");GUILayout.EndHorizontal();scroll=GUILayout.BeginScrollView(scroll);foreach(var city in Cities){var item=runtime.FirstOrDefault(x=>x.CityId==city.id);if(item==null)continue;bool visible=item.Faction=="Shu"||item.Intel>=.35f;string badge=(city.capital?" • Thủ phủ":"")+(city.pass?" • Ải":"")+(city.port?" • Cảng":"");string info=visible?item.Faction+" • "+item.Commander+" • "+item.Garrison+" • "+item.Supply.ToString("0"):"??? • Intel thấp";int iconId=city.capital?81:city.pass?87:city.port?70:82;GUILayout.BeginHorizontal("box");if(GUILayout.Button(RtsUiIconRegistry.ContentWithText((UiIconId)iconId,city.name+badge,"Focus / vào thành"),GUILayout.Width(245),GUILayout.Height(34))){selectedCity=city.id;FocusOrEnterCity(city.id);}GUILayout.Label(info);GUILayout.EndHorizontal();}GUILayout.EndScrollView();if(!string.IsNullOrEmpty(selectedCity)){var city=FindCity(selectedCity);var item=runtime.FirstOrDefault(x=>x.CityId==selectedCity);if(city!=null&&item!=null){GUILayout.Label("Đã chọn: "+city.name+" / "+city.province+" • Trung thành "+(item.Loyalty*100).ToString("0")+"%");GUILayout.BeginHorizontal();if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.City,"ĐẾN/XEM THÀNH","Đi tới hoặc xem thành")))FocusOrEnterCity(city.id);GUI.enabled=item.Faction=="Shu";if(GUILayout.Button(RtsUiIconRegistry.ContentWithText(UiIconId.Commander,"BỔ NHIỆM THÁI THÚ","Bổ nhiệm Thái Thú cho thành")))AssignCommander(city.id,"Thái Thú");GUI.enabled=true;GUILayout.EndHorizontal();}}GUILayout.Label(status);GUI.DragWindow(new Rect(0,0,10000,28));}
    }
}
