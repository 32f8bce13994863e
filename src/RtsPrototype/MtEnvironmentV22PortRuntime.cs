/*
 * Gives scene resource nodes and wildlife 3D visuals without changing what the game reads from
 * them. A self-installed, persistent component rescans the scene every 1.5 seconds. Each node,
 * animal or named horse without a child called VisualName gets one: Resources-loaded LOD clones,
 * or a separate tree builder for wood. The clones use one shared material per category, and the
 * object's older renderers are switched off. The category and the position hash that picks the
 * variant must stay in step with the Resources folder layout, because BuildLodVisual gives up when
 * the LOD0 prefab is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// v22: ports the standalone 3D retail asset set into the real RTS.
    /// Scene nodes remain the gameplay authority; visuals are rebuilt as LOD0/1/2 clones.
    /// Quality ladder: imported high, imported medium, imported small.
    /// </summary>
    public sealed class MtEnvironmentV22PortRuntime : MonoBehaviour
    {
        /// <summary>
        /// Name of the visual child; it marks a host as done, so later rescans only toggle that
        /// child instead of building it again.
        /// </summary>
        public const string VisualName="MT ENV V22 PORT VISUAL";
        readonly HashSet<int> attached=new HashSet<int>();
        Material goldMat,silverMat,ironMat,tinMat,stoneMat,woodMat,foodMat,wildlifeMat;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Guards against a second instance when one already exists.
            if(FindAnyObjectByType<MtEnvironmentV22PortRuntime>()!=null) return;
            var go=new GameObject("MT Environment V22 Port Runtime");
            // Keeps the scanner alive across scene loads, so a single instance serves every later
            // scene.
            DontDestroyOnLoad(go);
            go.AddComponent<MtEnvironmentV22PortRuntime>();
        }

        System.Collections.IEnumerator Start()
        {
            // Materials must exist before the first RefreshAll, because each attach copies one of
            // these fields into the new renderers.
            BuildMaterials();
            yield return null;
            // Realtime waits keep rescanning even when Time.timeScale is zero.
            yield return new WaitForSecondsRealtime(1.2f);
            while(true){RefreshAll();yield return new WaitForSecondsRealtime(1.5f);}
        }

        void BuildMaterials()
        {
            // Falls back from URP Lit to Standard to Diffuse, so the same code runs under
            // different pipelines.
            var sh=Shader.Find("Universal Render Pipeline/Lit");
            if(sh==null) sh=Shader.Find("Standard");
            if(sh==null) sh=Shader.Find("Diffuse");
            goldMat=Make(sh,"MT V23 Gold",new Color(0.92f,0.66f,0.16f),0.32f);
            silverMat=Make(sh,"MT V23 Silver",new Color(0.78f,0.84f,0.88f),0.24f);
            ironMat=Make(sh,"MT V23 Iron",new Color(0.28f,0.31f,0.34f),0.18f);
            tinMat=Make(sh,"MT V23 Tin",new Color(0.64f,0.70f,0.73f),0.2f);
            stoneMat=Make(sh,"MT V23 Stone",new Color(0.43f,0.44f,0.42f),0.04f);
            woodMat=Make(sh,"MT V23 Tree",new Color(0.18f,0.40f,0.13f),0.01f);
            foodMat=Make(sh,"MT V23 Food",new Color(0.40f,0.56f,0.13f),0.01f);
            wildlifeMat=Make(sh,"MT V23 Wildlife",new Color(0.46f,0.31f,0.18f),0.01f);
        }
        static Material Make(Shader sh,string name,Color c,float metallic)
        {
            var m=new Material(sh){name=name,color=c};
            // Only shaders that expose _Metallic get the per-metal value; all materials get the
            // same smoothness of 0.28 where supported.
            if(m.HasProperty("_Metallic")) m.SetFloat("_Metallic",metallic);
            if(m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness",0.28f);
            return m;
        }

        public void RefreshAll()
        {
            // Inactive objects are included so a node or animal that is hidden now already has its
            // visual when it is enabled.
            foreach(var node in FindObjectsByType<ResourceNode>(FindObjectsInactive.Include)) if(node!=null) AttachResource(node);
            foreach(var a in FindObjectsByType<RtsAmbientWildlifeV129>(FindObjectsInactive.Include)) if(a!=null) AttachAmbientWildlife(a.gameObject);
            // Treated named runtime wildlife as well.
            foreach(var tr in FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                // Root transforms are skipped, so only parented objects with this name prefix
                // count as horses; "Horse" has three variants, Horse_A to Horse_C.
                if(tr==null || tr.parent==null) continue;
                var n=tr.name??"";
                if(n.StartsWith("Ambient Stable Horse",StringComparison.OrdinalIgnoreCase)) AttachNamedWildlife(tr.gameObject,"Horse",0.55f);
            }
        }

        void AttachResource(ResourceNode node)
        {
            int id=node.GetHashCode();
            var old=node.transform.Find(VisualName);
            // An existing visual is not rebuilt; it only follows depletion, hidden while the node
            // is depleted and shown again if it refills.
            if(old!=null){ old.gameObject.SetActive(!node.IsDepleted); return; }
            string cat; Material mat; float s; float y=0;
            switch(node.Type)
            {
                case ResourceType.Gold: cat="Gold"; mat=goldMat; s=1.8f; break;
                case ResourceType.Silver: cat="Silver"; mat=silverMat; s=1.8f; break;
                case ResourceType.Iron: cat="Iron"; mat=ironMat; s=1.8f; break;
                case ResourceType.Stone: {
                    // v131: Tin and stone are Stone-enum mines. Never derive the visual from a terminal node
                    // name index; stale Manager scenes can share one prefab for mục 1/2/3.
                    string nm=node.gameObject.name??"";
                    var identity=node.GetComponent<RtsResourceFieldIdentityV131>();
                    // A Stone node counts as tin when its identity component says "tin_mine" or
                    // its object name contains either substring; otherwise it stays stone at the
                    // smaller 1.25 scale.
                    bool tin=(identity!=null&&string.Equals(identity.Kind,"tin_mine",StringComparison.OrdinalIgnoreCase))
                        || nm.IndexOf("Thiếc",StringComparison.OrdinalIgnoreCase)>=0
                        || nm.IndexOf("Tin",StringComparison.OrdinalIgnoreCase)>=0;
                    cat=tin?"Tin":"Stone";
                    mat=tin?tinMat:stoneMat;
                    s=tin?1.8f:1.25f;
                    break;
                }
                case ResourceType.Wood: cat="Tree"; mat=woodMat; s=2.1f; break;
                case ResourceType.Food: cat="Food"; mat=foodMat; s=2.1f; break;
                default: return; // Herbs are meadow clutter; do not create a duplicate port shrub.
            }
            // Example: position x=1.23, z=-0.5 hashes to 16704; 16704 % 3 = 0, so Stone uses
            // variant A.
            int variant=(PositiveHash(node.transform.position)%VariantCount(cat));
            // Trees come from a separate builder, so the variant index only matters for the other
            // categories.
            var go=cat=="Tree"
                ? MtEnvironmentV27RealTreeVisual.Build(node.transform,node.transform.position,s)
                : BuildLodVisual(node.transform,cat,variant,mat,s,y);
            if(go==null) return;
            go.name=VisualName;
            go.SetActive(!node.IsDepleted);
            // The three decorators run after naming and activation, each given the node, the new
            // visual and its category.
            MtEnvironmentV23ResourceBeauty.Decorate(node,go,cat);
            MtEnvironmentV24ScaleAndTreeUpgrade.Decorate(node,go,cat);
            MtEnvironmentV25LargeMineVisual.Attach(node,go,cat);
            // Runs last so the renderers that the decorators put inside the visual stay on.
            DisableLegacyRenderers(node.gameObject,go.transform);
            attached.Add(id);
        }

        void AttachAmbientWildlife(GameObject go)
        {
            string n=go.name??"";
            // Names containing the first substring get no visual at all, even if they also contain
            // a deer or elephant substring.
            if(n.IndexOf("Cá Sấu",StringComparison.OrdinalIgnoreCase)>=0) return;
            if(n.IndexOf("Hươu",StringComparison.OrdinalIgnoreCase)>=0)
            {
                // The hash picks one of three deer categories; each has a single variant, so the
                // folder is the category name itself.
                int v=PositiveHash(go.transform.position)%3; string cat=v==0?"Deer_Female":(v==1?"Deer_Male":"Deer_Young"); AttachNamedWildlife(go,cat,1.05f);
            }
            else if(n.IndexOf("Voi",StringComparison.OrdinalIgnoreCase)>=0)
            {
                int v=PositiveHash(go.transform.position)%2; AttachNamedWildlife(go,v==0?"Elephant_Adult":"Elephant_Young",1.25f);
            }
        }
        void AttachNamedWildlife(GameObject go,string category,float worldScale)
        {
            if(go==null || go.transform.Find(VisualName)!=null) return;
            int variant=PositiveHash(go.transform.position)%VariantCount(category);
            // Wildlife is turned -90 degrees about Y and shares one brown material.
            var v=BuildLodVisual(go.transform,category,variant,wildlifeMat,worldScale,-90f);
            if(v==null) return; v.name=VisualName; DisableLegacyRenderers(go,v.transform);
        }

        GameObject BuildLodVisual(Transform parent,string category,int variant,Material mat,float desiredWorldScale,float yaw)
        {
            // Example: Gold with variant 1 loads "MT_RTS_3D/Environment/V22Port/Gold_B/LOD0", then
            // LOD1 and LOD2.
            string res="MT_RTS_3D/Environment/V22Port/"+ResolveVariantName(category,variant)+"/LOD";
            var lodPrefabs=new GameObject[3];
            for(int i=0;i<3;i++) lodPrefabs[i]=Resources.Load<GameObject>(res+i);
            // Only LOD0 is required; without it nothing is built and the host keeps its own
            // renderers.
            if(lodPrefabs[0]==null) return null;
            var root=new GameObject(VisualName); root.transform.SetParent(parent,false);
            root.transform.localPosition=Vector3.zero; root.transform.localRotation=Quaternion.Euler(0,yaw,0);
            // Called after SetParent so the parent's scale is known and the visual's size does not
            // depend on the host's scale.
            SetWorldScale(root.transform,desiredWorldScale);
            var lods=new LOD[3];
            for(int level=0;level<3;level++)
            {
                // A missing level reuses the level below it, which is already filled, so LOD2 can
                // fall back through LOD1 to LOD0.
                if(lodPrefabs[level]==null) lodPrefabs[level]=lodPrefabs[Mathf.Max(0,level-1)];
                var child=Instantiate(lodPrefabs[level],root.transform);
                child.name="LOD"+level;
                child.transform.localPosition=Vector3.zero; child.transform.localRotation=Quaternion.identity; child.transform.localScale=Vector3.one;
                // Colliders are removed from the clones so the visual adds no physics to the host.
                foreach(var c in child.GetComponentsInChildren<Collider>(true)) Destroy(c);
                var renderers=child.GetComponentsInChildren<Renderer>(true);
                foreach(var r in renderers)
                {
                    // Only LOD0 and LOD1 cast and receive shadows; the farthest level skips both.
                    r.sharedMaterial=mat; r.receiveShadows=level<2; r.shadowCastingMode=level<2?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Screen-height thresholds: LOD0 above 55%, LOD1 down to 24%, LOD2 down to 7%,
                // culled below that.
                float rel=level==0?0.55f:(level==1?0.24f:0.07f);
                lods[level]=new LOD(rel,renderers);
            }
            var group=root.AddComponent<LODGroup>(); group.SetLODs(lods); group.fadeMode=LODFadeMode.CrossFade; group.animateCrossFading=false; group.RecalculateBounds();
            return root;
        }
        static void SetWorldScale(Transform t,float scale)
        {
            var p=t.parent!=null?t.parent.lossyScale:Vector3.one;
            // Example: a parent lossy scale of 2 and a target of 1.8 give a local scale of 0.9;
            // the 0.0001 floor prevents dividing by zero.
            t.localScale=new Vector3(scale/Mathf.Max(0.0001f,Mathf.Abs(p.x)),scale/Mathf.Max(0.0001f,Mathf.Abs(p.y)),scale/Mathf.Max(0.0001f,Mathf.Abs(p.z)));
        }
        static void DisableLegacyRenderers(GameObject root,Transform keep)
        {
            // Every renderer under the host outside the kept subtree is disabled, so only the new
            // visual draws.
            foreach(var r in root.GetComponentsInChildren<Renderer>(true)) if(r!=null && r.transform!=keep && !r.transform.IsChildOf(keep)) r.enabled=false;
        }
        /// <summary>
        /// Positions are rounded to tenths on x and z only, so height does not change the result;
        /// the mask clears the sign bit so the modulo is never negative.
        /// </summary>
        static int PositiveHash(Vector3 p){return (17*31+Mathf.RoundToInt(p.x*10f))*31+Mathf.RoundToInt(p.z*10f)&0x7fffffff;}
        static int VariantCount(string c)
        {
            // Metals have two variants, deer and elephants one, all other categories three.
            if(c=="Gold"||c=="Silver"||c=="Iron"||c=="Tin") return 2;
            if(c.StartsWith("Deer_")||c.StartsWith("Elephant_")) return 1;
            return 3;
        }
        static string ResolveVariantName(string c,int variant)
        {
            if(c.StartsWith("Deer_")||c.StartsWith("Elephant_")) return c;
            // The variant is clamped to 0..2 and becomes the suffix _A, _B or _C.
            return c+"_"+((char)('A'+Mathf.Clamp(variant,0,2)));
        }
    }
}
