/*
 * Loads a JSON visual manifest from Resources at Awake and serves, as one shared instance, asset
 * and atlas-path lookups. Asset loads go through a case-insensitive cache, and each missing path
 * is warned about once. When the manifest is absent or unparseable, the atlas lookups return empty
 * strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RtsPrototype{
public sealed class RtsExistingAssetPipelineV26:MonoBehaviour{
    /// <summary>
    /// A failed load is stored here as null, so later calls for that path skip Resources.Load.
    /// </summary>
    readonly Dictionary<string,UnityEngine.Object> cache=new Dictionary<string,UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> warned=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public static RtsExistingAssetPipelineV26 Instance{get;private set;}
    public ExistingVisualManifestV26 Manifest{get;private set;}
    void Awake(){if(Instance!=null&&Instance!=this){Destroy(this);return;}Instance=this;LoadManifest();}
    void OnDestroy(){if(Instance==this)Instance=null;}
    void LoadManifest(){var asset=Resources.Load<TextAsset>("RTSData/existing_visual_manifest_v26");if(asset==null){Debug.LogWarning("[V26Visual] Existing visual manifest missing; original visuals preserved.");return;}try{Manifest=JsonUtility.FromJson<ExistingVisualManifestV26>(asset.text);}catch(Exception ex){Debug.LogWarning("[V26Visual] Manifest parse failed: "+ex.Message);}}
    /// <summary>
    /// A cached entry is returned through an 'as' cast, so a second request for the same path with
    /// a different T than the first load yields null.
    /// </summary>
    public T LoadExisting<T>(string resourcePath) where T:UnityEngine.Object{if(string.IsNullOrWhiteSpace(resourcePath))return null;if(cache.TryGetValue(resourcePath,out var value))return value as T;T asset=Resources.Load<T>(resourcePath);cache[resourcePath]=asset;if(asset==null&&warned.Add(resourcePath))Debug.LogWarning("[V26Visual] Existing asset not found: "+resourcePath+"; preserving current renderer.");return asset;}
    /// <summary>
    /// Frames are not cached: each call reloads all sprites under the path. An empty result comes
    /// back as an empty array, not null.
    /// </summary>
    public Sprite[] LoadExistingFrames(string resourcePath){if(string.IsNullOrWhiteSpace(resourcePath))return Array.Empty<Sprite>();Sprite[] sprites=Resources.LoadAll<Sprite>(resourcePath);if(sprites==null||sprites.Length==0){if(warned.Add(resourcePath))Debug.LogWarning("[V26Visual] Atlas has no imported sprite frames: "+resourcePath);}return sprites??Array.Empty<Sprite>();}
    /// <summary>
    /// Worker maps to the worker atlas, RoyalGuard and IronJuggernaut share the elite atlas, and
    /// every other role gets the base atlas.
    /// </summary>
    public string WorldAtlasFor(RtsUnitRole role){if(Manifest?.unitAtlases==null)return string.Empty;if(role==RtsUnitRole.Worker)return Manifest.unitAtlases.workerWorld;if(role==RtsUnitRole.RoyalGuard||role==RtsUnitRole.IronJuggernaut)return Manifest.unitAtlases.eliteWorld;return Manifest.unitAtlases.baseWorld;}
    public string OfficerWorldAtlas()=>Manifest?.unitAtlases?.officerWorld??"";
    public string OfficerPortraitAtlas()=>Manifest?.unitAtlases?.officerPortrait??"";
    public string GenericPortraitAtlas()=>Manifest?.unitAtlases?.genericPortrait??"";
    public bool CanDeriveVariant(string sourcePath)=>!string.IsNullOrWhiteSpace(sourcePath)&&(Resources.Load<UnityEngine.Object>(sourcePath)!=null||Resources.LoadAll<Sprite>(sourcePath).Length>0);
}
}
