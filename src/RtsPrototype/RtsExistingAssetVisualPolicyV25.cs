/*
 * Adds existing building sprites from Resources to buildings that have no sprite visual yet,
 * without generating art or changing import settings. On Awake it claims a single instance and
 * disables the V17 regional resource visuals and the V18 identity component; on Start it hides V18
 * identity objects found by name. Every 0.8 seconds of unscaled time it scans all buildings and
 * units, handling each entity once by a hash of its entity id. The building-type-to-path table is
 * also exposed for other code to reuse.
 */
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype {
    /// <summary>
    /// V25 Existing Asset Visual Policy
    /// No new PNG is generated and existing import settings are not modified.
    /// </summary>
    public sealed class RtsExistingAssetVisualPolicyV25:MonoBehaviour {
        public static RtsExistingAssetVisualPolicyV25 Instance{get;private set;}
        readonly Dictionary<RtsBuildingType,string> buildingSprites=new Dictionary<RtsBuildingType,string>{
            {RtsBuildingType.TownCenter,"Sprites/Buildings/TownCenter"},{RtsBuildingType.Stronghold,"Sprites/Buildings/Stronghold"},
            {RtsBuildingType.Barracks,"Sprites/Buildings/Barracks"},{RtsBuildingType.Stable,"Sprites/Buildings/Stable"},
            {RtsBuildingType.Farm,"Sprites/Buildings/Farm"},{RtsBuildingType.Market,"Sprites/Buildings/Market"},
            {RtsBuildingType.WatchTower,"Sprites/Buildings/WatchTower"},{RtsBuildingType.Gate,"Sprites/Buildings/Gate"},
            {RtsBuildingType.Wall,"Sprites/Buildings/Wall"},{RtsBuildingType.Blacksmith,"Sprites/Buildings/Blacksmith"},
            {RtsBuildingType.Granary,"Sprites/Buildings/Granary"},{RtsBuildingType.LumberCamp,"Sprites/Buildings/LumberCamp"},
            {RtsBuildingType.MiningCamp,"Sprites/Buildings/MiningCamp"},{RtsBuildingType.Temple,"Sprites/Buildings/Temple"},
            {RtsBuildingType.SiegeWorkshop,"Sprites/Buildings/SiegeWorkshop"},{RtsBuildingType.House,"Sprites/Buildings/House"},
            {RtsBuildingType.Wonder,"Sprites/Buildings/Wonder"}
        };
        /// <summary>
        /// Hashes of entity ids already seen. A key is added before any other check, so a building
        /// skipped for lack of a sprite is not retried on later scans.
        /// </summary>
        readonly HashSet<int> handledBuildings=new HashSet<int>();
        readonly HashSet<int> handledUnits=new HashSet<int>();
        float nextScan;

        void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;var old=Object.FindAnyObjectByType<RtsRegionalResourceVisualsV17>();if(old!=null)old.enabled=false;var identity=Object.FindAnyObjectByType<RtsUnitBuildingIdentityV18>();if(identity!=null)identity.enabled=false;}
        void Start(){DisableGeneratedFallbacks();}
        void OnDestroy(){if(Instance==this)Instance=null;}
        /// <summary>
        /// Unscaled time keeps the scan running while the time scale is zero.
        /// </summary>
        void Update(){if(Time.unscaledTime<nextScan)return;nextScan=Time.unscaledTime+0.8f;BindBuildings();BindUnits();}

        void DisableGeneratedFallbacks(){foreach(var t in Object.FindObjectsByType<Transform>()){if(t!=null&&(t.name=="V18 Full Unit Identity"||t.name=="V18 Building Identity"))t.gameObject.SetActive(false);}}
        void BindBuildings(){
            foreach(var building in Object.FindObjectsByType<RtsBuilding>()){
                if(building==null)continue;int key=building.GetEntityId().GetHashCode();if(!handledBuildings.Add(key))continue;
                // Buildings that already have BuildingWorldSpriteVisual keep that renderer. Any
                // V25 child from an earlier pass is hidden, and the canonical renderer state is
                // applied again.
                if(building.GetComponent<BuildingWorldSpriteVisual>()!=null){
                    var existing=building.transform.Find("V25 Existing Building Asset");
                    if(existing!=null)existing.gameObject.SetActive(false);
                    BuildingWorldSpriteVisual.EnforceCanonicalRendererStateV96(building);
                    continue;
                }
                // A building that already has a 'Building Sprite' child keeps it. Types missing
                // from the table, or whose sprite fails to load, get nothing added.
                if(building.transform.Find("Building Sprite")!=null)continue;
                if(!buildingSprites.TryGetValue(building.Type,out string path))continue;
                var sprite=Resources.Load<Sprite>(path);if(sprite==null)continue;
                var child=new GameObject("V25 Existing Building Asset");child.transform.SetParent(building.transform,false);
                // With sorting order 3, this sprite draws over renderers with lower orders in the
                // same sorting layer.
                var renderer=child.AddComponent<SpriteRenderer>();renderer.sprite=sprite;renderer.sortingOrder=3;child.AddComponent<MtPracticeLandscapeBillboardV29>();
            }
        }
        void BindUnits(){
            foreach(var unit in Object.FindObjectsByType<RtsUnit>()){
                if(unit==null)continue;int key=unit.GetEntityId().GetHashCode();if(!handledUnits.Add(key))continue;
                if(unit.transform.Find("V24 Combat Sprite")!=null||unit.transform.Find("V23 Directional Sprite")!=null)continue;
            }
        }

        /// <summary>
        /// Returns an empty string for types not in the table, such as HouseholdOffice.
        /// </summary>
        public string GetExistingBuildingPath(RtsBuildingType type){return buildingSprites.TryGetValue(type,out string path)?path:"";}
    }
}
