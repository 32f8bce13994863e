/*
 * Provides two single-instance components that map unit roles, officers and building types to
 * existing atlas textures and UV rectangles taken from ThreeKingdomsWorldSpriteCatalog and
 * SpriteCombatVfx. The mapping component loads textures through a case-insensitive cache that also
 * remembers missing paths. Every 3 seconds of unscaled time it audits the world mapping of each
 * role. Ctrl+Shift+F11 toggles an IMGUI window that shows that mapping, the live unit bindings
 * described by the frame-binding component, and the audit issues. The frame-binding component
 * builds world and portrait bindings for each role at Awake, and rebuilds every 5 seconds while no
 * world binding exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype{
public sealed partial class RtsExistingAtlasMappingV27:MonoBehaviour{
    /// <summary>
    /// auditOpen shows or hides the window, scroll keeps the list offset between GUI passes, and
    /// nextAudit holds the unscaled time of the next audit.
    /// </summary>
    bool auditOpen;Vector2 scroll;float nextAudit;
    /// <summary>
    /// Starting screen rectangle in pixels; GUI.Window returns the dragged position, which is
    /// stored back here each pass.
    /// </summary>
    Rect auditRect=new Rect(80,90,720,590);
    readonly List<string> issues=new List<string>();
    readonly Dictionary<string,Texture2D> textureCache=new Dictionary<string,Texture2D>(StringComparer.OrdinalIgnoreCase);
    public static RtsExistingAtlasMappingV27 Instance{get;private set;}
    void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;}
    void OnDestroy(){if(Instance==this)Instance=null;}
    /// <summary>
    /// The toggle needs the gate to allow input and both left modifiers held when F11 goes down.
    /// The audit runs on its timer whether or not the window is open.
    /// </summary>
    void Update(){if(RtsGameplayUiGate.InputAllowed&&Input.GetKey(KeyCode.LeftControl)&&Input.GetKey(KeyCode.LeftShift)&&Input.GetKeyDown(KeyCode.F11))auditOpen=!auditOpen;if(Time.unscaledTime>=nextAudit){nextAudit=Time.unscaledTime+3f;Audit();}}
    /// <summary>
    /// Checks every unit role's world atlas mapping (path set, texture loads, UV inside 0..1) into
    /// the issue list the window shows, and logs the result only when it changes.
    /// </summary>
    string lastAuditLog;void Audit(){issues.Clear();foreach(RtsUnitRole role in Enum.GetValues(typeof(RtsUnitRole))){var spec=ThreeKingdomsWorldSpriteCatalog.GetUnit(role);Rect uv=spec.Uv;if(string.IsNullOrWhiteSpace(spec.ResourcePath))issues.Add(role+" • thiếu đường dẫn atlas");else if(LoadTexture(spec.ResourcePath)==null)issues.Add(role+" • không tải được "+spec.ResourcePath);if(uv.width<=0f||uv.height<=0f||uv.xMin<-0.001f||uv.yMin<-0.001f||uv.xMax>1.001f||uv.yMax>1.001f)issues.Add(role+" • UV ngoài 0..1: "+uv);}string log=issues.Count==0?"OK • "+Enum.GetValues(typeof(RtsUnitRole)).Length+" unit roles mapped":issues.Count+" issue(s) • "+string.Join(" | ",issues);if(log==lastAuditLog)return;lastAuditLog=log;if(issues.Count==0)Debug.Log("[V27 Atlas Audit] "+log);else Debug.LogWarning("[V27 Atlas Audit] "+log);}
    public Texture2D GetUnitWorldAtlas(RtsUnitRole role,out Rect uv,out Vector2 size,out float centerHeight){
        // Size and centre height are copied from the catalog even when the texture fails to load
        // and null is returned.
        var spec=ThreeKingdomsWorldSpriteCatalog.GetUnit(role);uv=spec.Uv;size=spec.Size;centerHeight=spec.CenterHeight;return LoadTexture(spec.ResourcePath);
    }
    public Texture2D GetUnitPortraitAtlas(RtsUnitRole role,out Rect uv){
        return SpriteCombatVfx.GetSynchronizedUnitAtlas(role,out uv);
    }
    public Texture2D GetOfficerWorldAtlas(string faction,CommandStaffRole role,out Rect uv,out Vector2 size,out float centerHeight){
        var spec=ThreeKingdomsWorldSpriteCatalog.GetOfficer(faction,role);uv=spec.Uv;size=spec.Size;centerHeight=spec.CenterHeight;return LoadTexture(spec.ResourcePath);
    }
    public Texture2D GetExistingBuildingSprite(RtsBuildingType type){
        // Returns null when the V25 policy instance is absent or has no path for the type, so the
        // building sprite table lives only in that component.
        var policy=RtsExistingAssetVisualPolicyV25.Instance;string path=policy!=null?policy.GetExistingBuildingPath(type):"";return string.IsNullOrEmpty(path)?null:LoadTexture(path);
    }
    /// <summary>
    /// Multi-word types map to snake_case keys, and any other type is just lowercased, so Barracks
    /// becomes 'BuildingFacades/barracks'.
    /// </summary>
    public string GetExistingFacadePath(RtsBuildingType type){string key=type==RtsBuildingType.TownCenter?"town_center":type==RtsBuildingType.HouseholdOffice?"household_office":type==RtsBuildingType.RecruitmentHall?"recruitment_hall":type==RtsBuildingType.SiegeWorkshop?"siege_workshop":type==RtsBuildingType.WatchTower?"watch_tower":type==RtsBuildingType.LumberCamp?"lumber_camp":type==RtsBuildingType.MiningCamp?"mining_camp":type.ToString().ToLowerInvariant();return "BuildingFacades/"+key;}
    /// <summary>
    /// Faction names compare ignoring case. Any other value, null included, falls back to the Han
    /// roof tiles.
    /// </summary>
    public Texture2D GetFactionRoofTexture(string faction){string token=string.Equals(faction,"Shu",StringComparison.OrdinalIgnoreCase)?"BuildingTextures/RoofTiles_Shu":string.Equals(faction,"Wu",StringComparison.OrdinalIgnoreCase)?"BuildingTextures/RoofTiles_Wu":string.Equals(faction,"Wei",StringComparison.OrdinalIgnoreCase)?"BuildingTextures/RoofTiles_Wei":"BuildingTextures/RoofTiles_Han";return LoadTexture(token);}
    /// <summary>
    /// Null results are cached too, so a missing texture is requested from Resources only once per
    /// path for this instance.
    /// </summary>
    Texture2D LoadTexture(string path){if(string.IsNullOrWhiteSpace(path))return null;if(textureCache.TryGetValue(path,out var cached))return cached;var texture=Resources.Load<Texture2D>(path);textureCache[path]=texture;return texture;}
    /// <summary>
    /// Draws only while open and while the UI gate is visible. The low depth value puts the window
    /// in front of IMGUI content drawn at higher depth.
    /// </summary>
    void OnGUI(){if(!auditOpen||!RtsGameplayUiGate.Visible)return;GUI.depth=-9990;auditRect=GUI.Window(938227,auditRect,DrawAudit,"V27 • EXISTING ASSET MAPPING AUDIT");}
    void DrawAudit(int id){
        GUILayout.Label("Chỉ kiểm tra asset có sẵn. Không sinh sprite mới.");
        GUILayout.Label("Unit atlas mapping:");
        // The 430-pixel scroll area holds the mapping rows, the live unit list and the issue list.
        scroll=GUILayout.BeginScrollView(scroll,GUILayout.Height(430));
        foreach(RtsUnitRole role in Enum.GetValues(typeof(RtsUnitRole))){var spec=ThreeKingdomsWorldSpriteCatalog.GetUnit(role);bool ok=LoadTexture(spec.ResourcePath)!=null;GUILayout.Label((ok?"OK":"LỖI")+" • "+role+" • "+spec.ResourcePath+" • UV "+spec.Uv);}
        GUILayout.Space(8);
        GUILayout.Label("LIVE UNIT BINDINGS");
        var bindings=RtsExistingFrameBindingV27.Instance;
        // Shows only the role name when no frame-binding instance exists. Units are searched for
        // in the scene on every GUI pass.
        foreach(var unit in UnityEngine.Object.FindObjectsByType<RtsUnit>()){ if(unit==null)continue; GUILayout.Label((bindings!=null?bindings.Describe(unit.Role):unit.Role.ToString())+" • "+unit.Team); }
        GUILayout.Space(8);GUILayout.Label("Issues:");
        if(issues.Count==0)GUILayout.Label("OK • Không phát hiện mapping lỗi.");else foreach(var issue in issues)GUILayout.Label("• "+issue);
        // The drag handle is the top 28 pixels of the window, across its full width.
        GUILayout.EndScrollView();GUILayout.Label("Ctrl+Shift+F11: đóng/mở audit");GUI.DragWindow(new Rect(0,0,10000,28));
    }
}
public sealed class RtsExistingFrameBindingV27:MonoBehaviour{
    /// <summary>
    /// portraitAtlas is one texture shared by all roles; after Rebuild it holds the last non-null
    /// atlas returned.
    /// </summary>
    Texture2D portraitAtlas;float nextRefresh;
    readonly Dictionary<RtsUnitRole,ExistingFrameBindingV27> world=new Dictionary<RtsUnitRole,ExistingFrameBindingV27>();
    readonly Dictionary<RtsUnitRole,Rect> portraits=new Dictionary<RtsUnitRole,Rect>();
    public static RtsExistingFrameBindingV27 Instance{get;private set;}
    void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;Rebuild();}
    void OnDestroy(){if(Instance==this)Instance=null;}
    /// <summary>
    /// Rebuilds every 5 seconds only while no world binding exists. Once any role has bound, this
    /// timer never rebuilds again.
    /// </summary>
    void Update(){if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+5f;if(world.Count==0)Rebuild();}}
    public void Rebuild(){
        world.Clear();portraits.Clear();
        foreach(RtsUnitRole role in Enum.GetValues(typeof(RtsUnitRole))){
            var worldSpec=ThreeKingdomsWorldSpriteCatalog.GetUnit(role);
            // A role gets a world binding only if its texture loads at this moment.
            if(Resources.Load<Texture2D>(worldSpec.ResourcePath)!=null)world[role]=new ExistingFrameBindingV27{key=role.ToString(),sourcePath=worldSpec.ResourcePath,uv=worldSpec.Uv,worldSize=worldSpec.Size,centerHeight=worldSpec.CenterHeight};
            Rect uv;
            var atlas=SpriteCombatVfx.GetSynchronizedUnitAtlas(role,out uv);
            if(atlas!=null){portraitAtlas=atlas;portraits[role]=uv;}
        }
    }
    public bool TryWorld(RtsUnitRole role,out ExistingFrameBindingV27 binding)=>world.TryGetValue(role,out binding);
    /// <summary>
    /// On failure the atlas is null and the rectangle is the full 0..1 area. This happens when the
    /// role has no portrait entry or no atlas was found.
    /// </summary>
    public bool TryPortrait(RtsUnitRole role,out Texture2D atlas,out Rect uv){atlas=portraitAtlas;if(portraits.TryGetValue(role,out uv)&&atlas!=null)return true;atlas=null;uv=new Rect(0,0,1,1);return false;}
    /// <summary>
    /// Loads from Resources on every call, with no cache. Returns true only when the texture
    /// exists.
    /// </summary>
    public bool TryOfficer(string faction,CommandStaffRole role,out Texture2D atlas,out Rect uv,out Vector2 size,out float centerHeight){var spec=ThreeKingdomsWorldSpriteCatalog.GetOfficer(faction,role);atlas=Resources.Load<Texture2D>(spec.ResourcePath);uv=spec.Uv;size=spec.Size;centerHeight=spec.CenterHeight;return atlas!=null;}
    /// <summary>
    /// UV values print with up to three decimals, so an x of 0.125 and a width of 0.5 show as
    /// '0.125' and '0.5'.
    /// </summary>
    public string Describe(RtsUnitRole role){if(!world.TryGetValue(role,out var b))return role+" • original renderer preserved";return role+" • "+b.sourcePath+" • UV "+b.uv.x.ToString("0.###")+","+b.uv.y.ToString("0.###")+","+b.uv.width.ToString("0.###")+","+b.uv.height.ToString("0.###");}
}
}
