/*
 * Builds a one-off prop showcase in practice mode. A static hook creates one persistent
 * controller, and its Start coroutine waits five real-time seconds before calling Build. Build
 * clears any earlier showcase root found by name and picks a ground point under the main camera.
 * It lays the environment prefabs from Resources out on a camera-aligned grid and adds two mine
 * clusters built from primitives. Every spawned piece has its colliders and rigidbodies stripped
 * and gets a floating TextMesh label, which the billboard component turns toward the camera each
 * frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace RtsPrototype
{
    // V29 practice prop showcase. Visual-only. No colliders, no Rigidbody, no state mutation.
    // It creates large readable props for the V22 environment assets.
    public sealed class MtPracticeLandscapeShowcaseV29 : MonoBehaviour
    {
        /// <summary>
        /// Build finds the previous root by this exact name, so changing it here stops an earlier
        /// showcase from being removed.
        /// </summary>
        const string RootName = "MT PRACTICE LANDSCAPE SHOWCASE V29 • VISUAL ONLY";

        /// <summary>
        /// The order sets grid placement: index i goes to row i / 5 and column i % 5, so the 19
        /// keys fill four rows and the last row holds four. Each key is also a folder name in the
        /// Resources path that Build assembles.
        /// </summary>
        static readonly string[] AssetKeys = new[]
        {
            "Gold_A", "Silver_A", "Iron_A", "Tin_A", "Stone_A",
            "Tree_A", "Tree_B", "Tree_C", "Food_A",
            "Horse_A", "Deer_Male", "Deer_Female", "Boar_A",
            "Cattle_A", "Ox_A", "Goat_A", "Sheep_A",
            "Elephant_Adult", "Elephant_Young"
        };

        /// <summary>
        /// Unity calls this once after the first scene loads. The controller then survives scene
        /// loads, and the type lookup stops a second controller from being added.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!RtsMatchSetup.IsPracticeMode) return;
            if (FindAnyObjectByType<MtPracticeLandscapeShowcaseV29>() != null) return;
            var go = new GameObject("MT Practice Landscape Showcase V29 Controller");
            DontDestroyOnLoad(go);
            go.AddComponent<MtPracticeLandscapeShowcaseV29>();
        }

        IEnumerator Start()
        {
            // The wait is unscaled, so a paused or slowed timeScale does not delay the build.
            // Practice mode is checked again afterwards in case it changed during the wait.
            yield return new WaitForSecondsRealtime(5f);
            if (!RtsMatchSetup.IsPracticeMode) yield break;
            Build();
        }

        void Build()
        {
            Transform old = null;
            var all = FindObjectsByType<Transform>(FindObjectsInactive.Include);
            // Inactive objects are included, so a disabled earlier root is still found. Only the
            // first match is destroyed, and Destroy takes effect at the end of the frame.
            for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].name == RootName) { old = all[i]; break; }
            if (old != null) Destroy(old.gameObject);

            Camera cam = Camera.main;
            // With no main camera, the showcase is centred on the world origin and uses the world
            // axes. The y value is flattened so everything sits on the ground plane.
            Vector3 center = cam != null ? GroundCenter(cam) : Vector3.zero;
            center.y = 0f;
            var root = new GameObject(RootName);
            root.transform.position = center;
            Vector3 right = cam != null ? Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized : Vector3.right;
            Vector3 forward = cam != null ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
            // A camera looking straight down projects its forward axis to almost nothing, which
            // normalizes to zero, so the world axis is used instead.
            if (right.sqrMagnitude < .1f) right = Vector3.right;
            if (forward.sqrMagnitude < .1f) forward = Vector3.forward;

            int count = 0;
            for (int i = 0; i < AssetKeys.Length; i++)
            {
                string key = AssetKeys[i];
                var prefab = Resources.Load<GameObject>("MT_RTS_3D/Environment/V22Port/" + key + "/LOD0");
                if (prefab == null) continue;
                // Worked example: i = 7 gives row 1 and col 2, so the offset is 0 along right and
                // (1 - 1.5) * 13 = -6.5 along forward. Columns span -24 to 24 and rows span -19.5
                // to 19.5.
                int row = i / 5, col = i % 5;
                Vector3 pos = center + right * ((col - 2) * 12f) + forward * ((row - 1.5f) * 13f);
                // Animal prefabs are turned -90 degrees around the vertical axis; all other props
                // keep the default orientation.
                var inst = Instantiate(prefab, pos, Quaternion.Euler(0f, IsAnimal(key) ? -90f : 0f, 0f), root.transform);
                inst.name = "SHOWCASE • " + key + " • VISUAL ONLY";
                inst.transform.localScale = Vector3.one * ScaleFor(key);
                RemoveGameplayPhysics(inst);
                AddLabel(inst.transform, FriendlyName(key));
                // count includes only prefabs that loaded. A missing prefab leaves its grid cell
                // empty, because position comes from i and not from count.
                count++;
            }

            // Mine cluster is only a visual anchor.
            BuildLargeMine(root.transform, center + right * -36f + forward * 30f, "MỎ VÀNG LỚN");
            // At ±36 along right and 30 along forward, both mines sit outside the grid, whose
            // widest offsets are 24 and 19.5.
            BuildLargeMine(root.transform, center + right * 36f + forward * 30f, "BÃI ĐÁ LỚN");
            // The +2 counts the two mines.
            Debug.Log($"[MT PRACTICE LANDSCAPE V29] showcase ready • objects={count + 2} • visualOnly=YES • colliders=0 • navMesh=0 • center={center}");
        }

        /// <summary>
        /// Each call makes four new materials and builds a flat base, a ring of 18 rocks, a ring of
        /// 8 ore lumps and a three-piece wooden frame. All pieces are children placed in the mine
        /// object's local space.
        /// </summary>
        static void BuildLargeMine(Transform parent, Vector3 pos, string label)
        {
            var go = new GameObject("SHOWCASE • " + label + " • VISUAL ONLY");
            go.transform.SetParent(parent, true); go.transform.position = pos;
            var dark = Mat(new Color(.26f,.19f,.11f)); var rock = Mat(new Color(.40f,.40f,.37f));
            // A label containing that word gets the yellow ore colour; any other label gets grey.
            var ore = Mat(label.Contains("VÀNG") ? new Color(.95f,.68f,.13f) : new Color(.52f,.54f,.54f));
            var wood = Mat(new Color(.28f,.17f,.08f));
            // Unity's cylinder is two units tall, so a y scale of .04 gives a disc .08 thick and 7
            // by 6 across.
            AddPrimitive(GameObject.CreatePrimitive(PrimitiveType.Cylinder), go.transform, new Vector3(0,.03f,0), new Vector3(7,.04f,6), dark);
            for (int i=0;i<18;i++)
            {
                // Rocks sit 20 degrees apart on a 5.1 radius, alternating sphere and cube by even
                // and odd index.
                float a=i*Mathf.PI*2f/18f;
                AddPrimitive(GameObject.CreatePrimitive(i%2==0?PrimitiveType.Sphere:PrimitiveType.Cube), go.transform, new Vector3(Mathf.Cos(a)*5.1f,.45f,Mathf.Sin(a)*5.1f), new Vector3(.8f,.55f,.8f), rock);
            }
            for(int i=0;i<8;i++)
            {
                float a=i*Mathf.PI*2f/8f;
                AddPrimitive(GameObject.CreatePrimitive(PrimitiveType.Sphere), go.transform, new Vector3(Mathf.Cos(a)*2.1f,.65f,Mathf.Sin(a)*2.1f), new Vector3(.7f,.9f,.7f), ore);
            }
            AddPrimitive(GameObject.CreatePrimitive(PrimitiveType.Cube), go.transform, new Vector3(0,2f,4.6f), new Vector3(2,.20f,.23f), wood);
            // s takes the values -1 and 1, which puts one post on each side of the crossbar at x =
            // ±1.65.
            for(int s=-1;s<=1;s+=2) AddPrimitive(GameObject.CreatePrimitive(PrimitiveType.Cube), go.transform, new Vector3(s*1.65f,1f,4.6f), new Vector3(.20f,1f,.23f), wood);
            AddLabel(go.transform, label);
        }

        static void AddPrimitive(GameObject go, Transform parent, Vector3 localPos, Vector3 localScale, Material mat)
        {
            // Passing false to SetParent keeps the local values, so localPos and localScale are
            // relative to the mine root.
            go.transform.SetParent(parent, false); go.transform.localPosition = localPos; go.transform.localScale = localScale;
            // Primitives come with a collider, which is removed here so the props stay
            // non-physical.
            var c = go.GetComponent<Collider>(); if (c != null) Destroy(c);
            var r = go.GetComponent<Renderer>(); if (r != null) { r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true; }
        }

        static void RemoveGameplayPhysics(GameObject go)
        {
            // The true argument also reaches inactive children, so disabled colliders and
            // rigidbodies inside the prefab are removed too.
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
        }

        static bool IsAnimal(string key) => key.StartsWith("Horse") || key.StartsWith("Deer") || key.StartsWith("Boar") || key.StartsWith("Cattle") || key.StartsWith("Ox") || key.StartsWith("Goat") || key.StartsWith("Sheep") || key.StartsWith("Elephant");
        /// <summary>
        /// Checks run in order and the first prefix match wins. Deer, Boar, Goat, Sheep and unknown
        /// keys keep scale 1.
        /// </summary>
        static float ScaleFor(string key)
        {
            if (key.StartsWith("Tree")) return 3.2f;
            if (key.StartsWith("Gold") || key.StartsWith("Silver") || key.StartsWith("Iron") || key.StartsWith("Tin") || key.StartsWith("Stone")) return 2.8f;
            if (key.StartsWith("Food")) return 2.2f;
            if (key.StartsWith("Elephant")) return 1.35f;
            if (key.StartsWith("Horse") || key.StartsWith("Cattle") || key.StartsWith("Ox")) return 1.15f;
            return 1f;
        }
        static string FriendlyName(string key)
        {
            if (key.StartsWith("Gold")) return "MỎ VÀNG 3D"; if (key.StartsWith("Silver")) return "MỎ BẠC 3D"; if (key.StartsWith("Iron")) return "MỎ SẮT 3D"; if (key.StartsWith("Tin")) return "MỎ THIẾC 3D"; if (key.StartsWith("Stone")) return "BÃI ĐÁ 3D";
            if (key.StartsWith("Tree")) return "CÂY / RỪNG 3D"; if (key.StartsWith("Food")) return "THỰC PHẨM 3D";
            if (key.StartsWith("Horse")) return "NGỰA 3D"; if (key.StartsWith("Deer")) return "HƯƠU 3D"; if (key.StartsWith("Boar")) return "LỢN RỪNG 3D";
            if (key.StartsWith("Cattle")) return "BÒ 3D"; if (key.StartsWith("Ox")) return "TRÂU/BÒ KÉO 3D"; if (key.StartsWith("Goat")) return "DÊ 3D";
            // Any key that matches no prefix is used as the label text as it stands.
            if (key.StartsWith("Sheep")) return "CỪU 3D"; if (key.StartsWith("Elephant")) return "VOI 3D"; return key;
        }
        static Vector3 GroundCenter(Camera cam)
        {
            // The viewport point sits slightly above the centre of the screen, and the ray is
            // intersected with the y = 0 plane.
            var ray=cam.ViewportPointToRay(new Vector3(.5f,.56f,0f));
            if (new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float dist)) return ray.GetPoint(dist);
            // Raycast fails when the ray is parallel to the plane or points away from it, as when
            // the camera looks at the sky. In that case a point 70 units ahead, dropped to y = 0,
            // is used.
            Vector3 p=cam.transform.position + cam.transform.forward*70f; p.y=0f; return p;
        }
        static void AddLabel(Transform parent,string text)
        {
            // The local offset is in parent space, so the parent's scale multiplies it. Under a
            // tree scaled 3.2, the label sits 5.5 * 3.2 = 17.6 units up and its text is 3.2 times
            // larger.
            var go=new GameObject("Showcase Label"); go.transform.SetParent(parent,false); go.transform.localPosition=new Vector3(0,5.5f,0);
            var tm=go.AddComponent<TextMesh>(); tm.text=text; tm.fontSize=30; tm.characterSize=.10f; tm.anchor=TextAnchor.MiddleCenter; tm.alignment=TextAlignment.Center; tm.color=Color.white;
            go.AddComponent<MtPracticeLandscapeBillboardV29>();
        }
        static Material Mat(Color c)
        {
            // URP Lit is tried first, then the built-in Standard and legacy Diffuse shaders, so
            // the materials can render under either pipeline.
            Shader sh=Shader.Find("Universal Render Pipeline/Lit");
            if(sh==null) sh=Shader.Find("Standard");
            if(sh==null) sh=Shader.Find("Diffuse");
            // Smoothness is set only when the chosen shader exposes a _Smoothness property.
            var m=new Material(sh){color=c}; if(m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness",.12f); return m;
        }
    }
    /// <summary>
    /// This runs in LateUpdate so it follows camera moves made in Update. It points the label's
    /// forward axis along the line from the camera to the label, and skips the turn when the label
    /// is almost at the camera, where that direction is near zero.
    /// </summary>
    public sealed class MtPracticeLandscapeBillboardV29 : MonoBehaviour { void LateUpdate(){ var cam=Camera.main; if(cam==null)return; Vector3 dir=transform.position-cam.transform.position; if(dir.sqrMagnitude>.001f) transform.rotation=Quaternion.LookRotation(dir,Vector3.up); } }
}
