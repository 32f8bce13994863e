/*
 * Spawns decorative animals around the point on the y=0 plane under the main camera's view center
 * and keeps them wandering there. An auto-installed component, enabled only by a player
 * preference, waits a few seconds, builds one shared material and spawns the herd under a
 * persistent root. After that it checks every eight seconds and respawns the herd if the view
 * center has drifted far. Each animal keeps its own random state and is stepped from Update. A
 * second auto-installed component later counts these animals and resource detail roots by object
 * name and logs how many still carry colliders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V23 visual-only ambient wildlife. Imported beauty animals wander near the
    /// camera view without colliders, membership, combat, hunting or economy hooks.
    /// </summary>
    public sealed class MtEnvironmentV23AmbientHerds : MonoBehaviour
    {
        /// <summary>
        /// root parents every spawned animal so a rebuild can discard the whole herd with one
        /// Destroy; lastCenter is the ground point the current herd was placed around.
        /// </summary>
        private GameObject root; private Material wildlifeMat; private Vector3 lastCenter;
        private readonly List<AmbientAnimal> animals = new List<AmbientAnimal>(); private const int TargetAnimals = 22;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // The preference defaults to 0, so the herds stay off unless it has been set to a
            // nonzero value.
            if (PlayerPrefs.GetInt("RTS.Env.EnableV23AmbientHerds",0)==0) return;
            // Skips installing a second copy if one already exists.
            if (FindAnyObjectByType<MtEnvironmentV23AmbientHerds>()!=null) return;
            var go=new GameObject("MT Environment V23 Ambient Herds");DontDestroyOnLoad(go);go.AddComponent<MtEnvironmentV23AmbientHerds>();
        }

        private System.Collections.IEnumerator Start()
        {
            // The first spawn waits 3.5 real seconds, and the material must exist before
            // RebuildNearCamera assigns it to renderers.
            yield return new WaitForSecondsRealtime(3.5f); BuildMaterial(); RebuildNearCamera();
            // Real-time waits keep this check running while the game is paused; comparing squared
            // distance against 180 squared respawns the herd only once the view center has moved
            // more than 180 units from where it was last built.
            while(true){yield return new WaitForSecondsRealtime(8f); var cam=Camera.main; if(cam==null)continue; if((GroundCenter(cam)-lastCenter).sqrMagnitude>180f*180f)RebuildNearCamera();}
        }

        private void Update()
        {
            // A zero delta, as when the time scale is 0, freezes every animal.
            float dt=Time.deltaTime; if(dt<=0)return;
            // Walking backwards lets destroyed entries be removed without skipping the next
            // element.
            for(int i=animals.Count-1;i>=0;i--){var a=animals[i]; if(a==null||a.go==null){animals.RemoveAt(i);continue;} a.Tick(dt);}
        }

        private void BuildMaterial()
        {
            // Tries each shader in turn and takes the first one found.
            var sh=Shader.Find("Universal Render Pipeline/Lit")??Shader.Find("Standard")??Shader.Find("Diffuse");
            wildlifeMat=new Material(sh){name="MT V23 Ambient Wildlife",color=new Color(.46f,.31f,.18f)};
            if(wildlifeMat.HasProperty("_Smoothness"))wildlifeMat.SetFloat("_Smoothness",.18f);
        }

        private void RebuildNearCamera()
        {
            var cam=Camera.main; if(cam==null)return;
            // Drops the previous herd and its list before building the new one, so herds never
            // accumulate.
            if(root!=null)Destroy(root); animals.Clear();
            root=new GameObject("MT V23 AMBIENT WILDLIFE • VISUAL ONLY");DontDestroyOnLoad(root);
            var center=GroundCenter(cam); lastCenter=center;
            string[] keys={"Deer_Male","Deer_Female","Deer_Young","Boar_A","Horse_A","Cattle_A","Ox_A","Goat_A","Sheep_A","Elephant_Adult","Elephant_Young"};
            // The seed depends only on the center rounded to tens of units, so returning to about
            // the same spot rebuilds the same herd; centers (104,0,96) and (98,0,101) both round
            // to 10 and 10 and give the same seed.
            var rng=new System.Random(Mathf.RoundToInt(center.x*.1f)^Mathf.RoundToInt(center.z*.1f)^230923);
            for(int i=0;i<TargetAnimals;i++)
            {
                // With 22 animals and 11 keys, each key is used exactly twice.
                string key=keys[i%keys.Length];
                // Spawn distance from the center is 38 to 153 units at a random bearing.
                float r=38f+(float)rng.NextDouble()*115f; float ang=(float)rng.NextDouble()*Mathf.PI*2f;
                Vector3 p=center+new Vector3(Mathf.Cos(ang)*r,0,Mathf.Sin(ang)*r);
                // Speed is the species base times a factor from 0.85 to 1.2.
                float scale=SpeciesScale(key); float speed=SpeciesSpeed(key)*(.85f+(float)rng.NextDouble()*.35f);
                float wanderRadius=18f+(float)rng.NextDouble()*42f;
                // A key whose prefab is not found is skipped, so the herd can hold fewer than 22
                // animals.
                var prefab=Resources.Load<GameObject>("MT_RTS_3D/Environment/V22Port/"+key+"/LOD0"); if(prefab==null)continue;
                var a=Object.Instantiate(prefab,p,Quaternion.Euler(0,(float)rng.NextDouble()*360,0),root.transform); a.name="Ambient V23 "+key+" • VISUAL ONLY";
                a.transform.localScale=Vector3.one*scale;
                // Colliders on inactive children are removed too, so no part of an animal takes
                // part in physics or raycasts.
                foreach(var col in a.GetComponentsInChildren<Collider>(true))Destroy(col);
                foreach(var rend in a.GetComponentsInChildren<Renderer>(true)){rend.sharedMaterial=wildlifeMat;rend.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;rend.receiveShadows=true;}
                animals.Add(new AmbientAnimal(a,p,wanderRadius,speed,rng.Next(),key));
            }
            Debug.Log("[MT ENV V23 AMBIENT HERDS] spawned="+animals.Count+" • visualOnly=YES • center="+center);
        }

        private static Vector3 GroundCenter(Camera cam)
        {
            Ray ray=cam.ViewportPointToRay(new Vector3(.5f,.5f,0)); Plane ground=new Plane(Vector3.up,Vector3.zero);
            if(ground.Raycast(ray,out float d))return ray.GetPoint(d);
            // When the view ray misses the y=0 plane, as when looking level or upward, a point 70
            // units ahead of the camera, flattened to y=0, is used instead.
            Vector3 p=cam.transform.position+cam.transform.forward*70f;p.y=0;return p;
        }

        private static float SpeciesScale(string key)
        {
            if(key.StartsWith("Elephant_"))return 1.15f;
            if(key.StartsWith("Horse_")||key.StartsWith("Cattle_")||key.StartsWith("Ox_"))return .95f;
            // Keys not matched above, such as Goat_A or Sheep_A, get the smallest scale of 0.72.
            if(key.StartsWith("Deer_"))return .9f;if(key.StartsWith("Boar_"))return .82f;return .72f;
        }

        private static float SpeciesSpeed(string key)
        {
            if(key.StartsWith("Elephant_"))return 1.6f;if(key.StartsWith("Horse_"))return 3.2f;
            // Cattle, oxen, goats and sheep fall through to 1.7.
            if(key.StartsWith("Deer_"))return 2.8f;if(key.StartsWith("Boar_"))return 2.2f;return 1.7f;
        }

        /// <summary>
        /// Moves one animal between random points around its spawn spot; its own seeded generator
        /// keeps its choices apart from the herd generator.
        /// </summary>
        private sealed class AmbientAnimal
        {
            public GameObject go; private readonly Vector3 home; private readonly float radius,speed; private readonly System.Random rng; private Vector3 target; private float idle; private readonly string species;
            public AmbientAnimal(GameObject go,Vector3 home,float radius,float speed,int seed,string species){this.go=go;this.home=home;this.radius=radius;this.speed=speed;this.species=species;rng=new System.Random(seed);PickTarget();}
            public void Tick(float dt)
            {
                // While idle the animal stands still and only counts down.
                if(idle>0f){idle-=dt;return;}
                Vector3 pos=go.transform.position; Vector3 d=target-pos; d.y=0;float dist=d.magnitude;
                // Within 1.2 units of the target it pauses 0.8 to 3 seconds, then picks the next
                // target.
                if(dist<1.2f){idle=.8f+(float)rng.NextDouble()*2.2f;PickTarget();return;}
                // The floor on the divisor avoids dividing by zero.
                Vector3 dir=d/Mathf.Max(.001f,dist);
                // Ambient only: deer, horses and boars periodically burst in speed. No hunt logic/economy.
                float burst=1f;if(species.StartsWith("Deer_")||species.StartsWith("Horse_")||species.StartsWith("Boar_"))burst=((Time.time*.35f+(go.GetHashCode()&7))%9f<2.2f)?1.75f:1f;
                // Height is forced to 0, so animals stay on the flat plane whatever the terrain.
                Vector3 next=pos+dir*speed*burst*dt; next.y=0;go.transform.position=next;
                // The facing turns toward the travel direction with a fixed 90-degree yaw offset,
                // and the slerp fraction of dt times 4.5 makes the turn gradual.
                if(dir.sqrMagnitude>.01f){Quaternion q=Quaternion.LookRotation(dir,Vector3.up)*Quaternion.Euler(0,-90,0);go.transform.rotation=Quaternion.Slerp(go.transform.rotation,q,dt*4.5f);}            
            }
            /// <summary>
            /// Targets lie 25% to 100% of the wander radius from home, not from the current
            /// position, so an animal stays within its radius of home.
            /// </summary>
            private void PickTarget(){float a=(float)rng.NextDouble()*Mathf.PI*2f;float r=radius*(.25f+(float)rng.NextDouble()*.75f);target=home+new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r);}
        }
    }

    /// <summary>
    /// Installs unconditionally, unlike the herds, and reports once.
    /// </summary>
    public sealed class MtEnvironmentV23Audit : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install(){if(FindAnyObjectByType<MtEnvironmentV23Audit>()!=null)return;var go=new GameObject("MT Environment V23 Audit");DontDestroyOnLoad(go);go.AddComponent<MtEnvironmentV23Audit>();}
        private System.Collections.IEnumerator Start()
        {
            // Waits 6 real seconds, later than the herds' first spawn at 3.5.
            yield return new WaitForSecondsRealtime(6f);int decorated=0,collidersOnBeauty=0,ambientAnimals=0;
            foreach(var t in FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if(t==null)continue;
                if(t.name=="MT ENV V23 RESOURCE DETAIL") decorated++;
                if(t.name.StartsWith("Ambient V23 "))ambientAnimals++;
                // Counts each detail or animal root that has a collider anywhere beneath it,
                // inactive children included.
                if((t.name=="MT ENV V23 RESOURCE DETAIL"||t.name.StartsWith("Ambient V23 "))&&t.GetComponentsInChildren<Collider>(true).Length>0)collidersOnBeauty++;
            }
            Debug.Log("[MT ENV V23 AUDIT] beautyRoots="+decorated+" • ambientAnimals="+ambientAnimals+" • visualColliderViolations="+collidersOnBeauty);
        }
    }
}
