/*
 * Once a scene has loaded and a PlayerPrefs flag is set, this spawns one persistent component.
 * After a four second real-time delay, the component builds a shared set of flat-coloured
 * materials. It then places herds of primitive-shape animals around up to twelve city-like
 * containers, and rings each active ResourceNode with small rocks, earth clumps, grass and
 * flowers. Each layout comes from a System.Random seeded by a hash of the host's rounded XZ
 * position and name. Every animal gets a wander component that drifts it around its spawn point,
 * and named marker children stop a host from being decorated twice.
 */
using System.Collections;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class MtEnvironmentV26CityAnimalsAndBeauty : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene loads. The object survives later scene loads, and the find
        /// check stops a second copy when an instance already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Stays off unless the key holds a non-zero value, because a missing key reads as 0.
            if (PlayerPrefs.GetInt("RTS.Env.EnableV26CityAnimals", 0) == 0) return;
            if (FindAnyObjectByType<MtEnvironmentV26CityAnimalsAndBeauty>() != null) return;
            GameObject go = new GameObject("MT Environment V26 City Animals + Beauty");
            DontDestroyOnLoad(go);
            go.AddComponent<MtEnvironmentV26CityAnimalsAndBeauty>();
        }

        private IEnumerator Start()
        {
            // Real-time wait, so it still elapses when Time.timeScale is 0; only cities and nodes
            // that exist after these four seconds get decorated.
            yield return new WaitForSecondsRealtime(4f);
            // Must run first, because both spawning passes read the static materials, which stay
            // null until this fills them.
            BuildMaterials();
            AddAnimalsToMainCities();
            BeautifyExistingResources();
        }

        /// <summary>
        /// Marker child placed under each decorated city; finding it again makes a later pass skip
        /// that city.
        /// </summary>
        private const string CityRoot = "MT ENV V26 CITY ANIMALS";
        /// <summary>
        /// Shared by every spawned piece through sharedMaterial; each BuildMaterials call replaces
        /// them with new Material instances.
        /// </summary>
        private static Material bark, leafDark, leafLight, grass, flower, rock, earth, water, furBrown, furLight, furDark;

        private static void BuildMaterials()
        {
            bark = Mat("V26 Bark", new Color(.24f, .14f, .07f));
            leafDark = Mat("V26 Leaf Dark", new Color(.10f, .29f, .08f));
            leafLight = Mat("V26 Leaf Light", new Color(.24f, .47f, .12f));
            grass = Mat("V26 Grass", new Color(.27f, .43f, .12f));
            flower = Mat("V26 Flower", new Color(.72f, .58f, .24f));
            rock = Mat("V26 Rock", new Color(.36f, .36f, .34f));
            earth = Mat("V26 Earth", new Color(.29f, .20f, .11f));
            water = Mat("V26 Water", new Color(.20f, .43f, .48f));
            furBrown = Mat("V26 Fur Brown", new Color(.34f, .22f, .12f));
            furLight = Mat("V26 Fur Light", new Color(.66f, .56f, .40f));
            furDark = Mat("V26 Fur Dark", new Color(.18f, .15f, .12f));
        }

        private static void AddAnimalsToMainCities()
        {
            // Inactive objects are returned too, but the activeInHierarchy test below drops them.
            Transform[] all = FindObjectsByType<Transform>(FindObjectsInactive.Include);
            int cities = 0;
            foreach (Transform t in all)
            {
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                string n = t.name.ToLowerInvariant();
                // Case-insensitive substring match on the name, including accented and unaccented
                // spellings.
                bool city = n.Contains("capital") || n.Contains("main city") || n.Contains("maincity") || n.Contains("thanh chinh") || n.Contains("thành chính") || n.Contains("towncenter") || n.Contains("town center") || n.Contains("stronghold");
                if (!city) continue;
                // The marker child makes repeat passes skip a city that is already decorated.
                if (t.Find(CityRoot) != null) continue;
                Renderer r = t.GetComponent<Renderer>();
                // Scene city roots are usually containers. If the object itself is a visible mesh, do not parent large mammals to the mesh.
                if (r != null) continue;
                GameObject root = new GameObject(CityRoot);
                root.transform.SetParent(t, false);
                // Seeded from the city's XZ position rounded to 0.1 units and its name, so the
                // herd layout depends on those values.
                System.Random rng = new System.Random(StableHash(t.position, t.name));
                // Next(0, 5) yields 0 to 4, so each city gets 6 to 10 animals.
                int count = 6 + rng.Next(0, 5);
                for (int i = 0; i < count; i++)
                {
                    float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // Local offset of 8 to 23 units from the city origin, at the container's local
                    // ground height.
                    float dist = 8f + (float)rng.NextDouble() * 15f;
                    Vector3 pos = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                    // The first matching modulus wins: i = 0 Horse, 1 Deer, 2 Sheep, 3 Goat, 4
                    // Cattle, 5 Horse, 6 Goat, 7 Deer, 8 Cattle, 9 Goat.
                    string kind = i % 5 == 0 ? "Horse" : i % 4 == 0 ? "Cattle" : i % 3 == 0 ? "Goat" : i % 2 == 0 ? "Sheep" : "Deer";
                    CreateAnimal(root.transform, pos, kind, rng);
                }
                cities++;
                // Stops after twelve decorated cities; skipped objects don't count toward the
                // limit.
                if (cities >= 12) break;
            }
            Debug.Log("[MT ENV V26] city animal groups=" + cities);
        }

        /// <summary>
        /// Builds one animal as an empty parent holding a capsule body, a sphere head and four
        /// cylinder legs, then adds a wander component. Every draw advances the shared rng, so each
        /// call changes the values the next animal gets.
        /// </summary>
        private static void CreateAnimal(Transform parent, Vector3 pos, string kind, System.Random rng)
        {
            GameObject go = new GameObject("V26 City " + kind);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
            // Goat and Deer fall through to the brown fur.
            Material mat = kind == "Sheep" ? furLight : kind == "Horse" ? furBrown : kind == "Cattle" ? furDark : furBrown;
            // Sheep, Goat and Deer share the small 0.75 length and 0.48 height.
            float length = kind == "Horse" ? 1.25f : kind == "Cattle" ? 1.15f : 0.75f;
            float height = kind == "Horse" ? .72f : kind == "Cattle" ? .65f : .48f;
            // This 0.85 to 1.10 factor scales the sizes of body, head and legs but not their
            // positions.
            float scale = 0.85f + (float)rng.NextDouble() * 0.25f;
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Add(body, go.transform, new Vector3(0, height, 0), new Vector3(length * .48f, length * .65f, height * .48f) * scale, mat);
            // Lays the capsule's long Y axis along local Z, toward the head, so the body's Y scale
            // sets its length; a Horse at factor 1 is about 1.6 long.
            body.transform.localRotation = Quaternion.Euler(90f, 0, 0);
            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The head sits 0.15 above the body centre and ahead on +Z at 72% of the length, so
            // the animal faces its local forward.
            Add(head, go.transform, new Vector3(0f, height + .15f, length * .72f), Vector3.one * (height * .42f) * scale, mat);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    GameObject leg = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // Unit cylinders are 2 tall, so a Y scale of height*.35 makes legs height*.7
                    // long centred at height*.35, with feet at 0 before the size factor. For a
                    // Horse (.72) the centre is .252. The four sign pairs put one leg at each
                    // corner.
                    Add(leg, go.transform, new Vector3(sx * length * .25f, height * .35f, sz * length * .32f), new Vector3(.07f, height * .35f, .07f) * scale, furDark);
                }
            // Radius of 2.5 to 5.5 and speed of 0.22 to 0.40 units per second, both around the
            // animal's local spawn point.
            MtEnvironmentV26DecorativeWander w = go.AddComponent<MtEnvironmentV26DecorativeWander>();
            w.radius = 2.5f + (float)rng.NextDouble() * 3f;
            w.speed = 0.22f + (float)rng.NextDouble() * 0.18f;
        }

        /// <summary>
        /// Gives each active ResourceNode one marker child holding eight ground pieces and ten
        /// stems.
        /// </summary>
        private static void BeautifyExistingResources()
        {
            // Exclude leaves inactive nodes undecorated.
            ResourceNode[] nodes = FindObjectsByType<ResourceNode>(FindObjectsInactive.Exclude);
            int count = 0;
            foreach (ResourceNode n in nodes)
            {
                if (n == null) continue;
                Transform visual = n.transform.Find("Visual");
                // Details go under a child named Visual when one exists, otherwise under the node
                // itself.
                Transform root = visual != null ? visual : n.transform;
                // An existing marker means this node is already decorated.
                if (root.Find("MT ENV V26 DETAIL") != null) continue;
                GameObject d = new GameObject("MT ENV V26 DETAIL");
                d.transform.SetParent(root, false);
                System.Random rng = new System.Random(StableHash(n.transform.position, n.name));
                for (int i = 0; i < 8; i++) // small rocks and earth clumps
                {
                    // Ground pieces land 0.9 to 4.7 units from the centre.
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = .9f + (float)rng.NextDouble() * 3.8f;
                    // i = 0, 3 and 6 give spheres and the other five give cubes; i = 0 and 4 use
                    // earth and the rest use rock.
                    GameObject p = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube);
                    Add(p, d.transform, new Vector3(Mathf.Cos(a) * r, .08f, Mathf.Sin(a) * r), new Vector3(.12f + (float)rng.NextDouble() * .28f, .08f + (float)rng.NextDouble() * .15f, .12f + (float)rng.NextDouble() * .28f), i % 4 == 0 ? earth : rock);
                    p.transform.localRotation = Quaternion.Euler(0, (float)rng.NextDouble() * 180f, 0);
                }
                for (int i = 0; i < 10; i++) // grass and small wildflowers only
                {
                    float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = 1.2f + (float)rng.NextDouble() * 4.2f;
                    GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // A cylinder 0.32 tall centred at 0.16 rests on local ground. i = 0 and 5 are
                    // flowers and the other eight grass, placed 1.2 to 5.4 units out.
                    Add(p, d.transform, new Vector3(Mathf.Cos(a) * r, .16f, Mathf.Sin(a) * r), new Vector3(.035f, .16f, .035f), i % 5 == 0 ? flower : grass);
                }
                count++;
            }
            Debug.Log("[MT ENV V26] resource beauty detail nodes=" + count);
        }

        /// <summary>
        /// Parents a primitive in local space, sets its position and scale, and removes its
        /// collider so it doesn't block clicks or physics. It then applies the shared material with
        /// shadows on.
        /// </summary>
        private static void Add(GameObject go, Transform p, Vector3 pos, Vector3 scale, Material mat)
        {
            go.transform.SetParent(p, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            Collider c = go.GetComponent<Collider>(); if (c != null) Destroy(c);
            Renderer r = go.GetComponent<Renderer>(); if (r != null) { r.sharedMaterial = mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; r.receiveShadows = true; }
        }
        private static Material Mat(string name, Color c)
        {
            // Falls back from the URP Lit shader to Standard, then to Diffuse, taking the first
            // one found.
            Shader s = Shader.Find("Universal Render Pipeline/Lit"); if (s == null) s = Shader.Find("Standard"); if (s == null) s = Shader.Find("Diffuse");
            // Smoothness is set only when the chosen shader has that property.
            Material m = new Material(s) { name = name, color = c }; if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", .12f); return m;
        }
        /// <summary>
        /// Mixes the position rounded to 0.1 units with the name's hash. Unchecked lets overflow
        /// wrap, and the mask clears the sign bit so the seed is never negative.
        /// </summary>
        private static int StableHash(Vector3 p, string s) { unchecked { return ((((2601 * 31 + Mathf.RoundToInt(p.x * 10f)) * 31 + Mathf.RoundToInt(p.z * 10f)) * 31 + (s == null ? 0 : s.GetHashCode())) & 0x7fffffff); } }
    }

    /// <summary>
    /// Walks its object toward random points inside radius of its start and pauses at each one. It
    /// works in local coordinates, so it moves with its parent.
    /// </summary>
    public sealed class MtEnvironmentV26DecorativeWander : MonoBehaviour
    {
        public float radius = 4f;
        public float speed = 0.3f;
        private Vector3 origin, target;
        private float wait;
        /// <summary>
        /// The origin is the local position at Start, and every target stays within radius of it.
        /// </summary>
        private void Start() { origin = transform.localPosition; Pick(); }
        private void Update()
        {
            if (wait > 0) { wait -= Time.deltaTime; return; }
            // Flattened to XZ so movement and facing stay level.
            Vector3 d = target - transform.localPosition; d.y = 0;
            // Within about 0.28 units (the square root of .08) it counts as arrived, waits 1.5 to
            // 4.5 seconds, then picks the next point.
            if (d.sqrMagnitude < .08f) { wait = 1.5f + UnityEngine.Random.value * 3f; Pick(); return; }
            transform.localPosition += d.normalized * speed * Time.deltaTime;
            // LookRotation turns local +Z, the head side, toward travel, easing by 3 times
            // deltaTime each frame.
            if (d.sqrMagnitude > .01f) transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.LookRotation(d.normalized), Time.deltaTime * 3f);
        }
        private void Pick() { Vector2 p = UnityEngine.Random.insideUnitCircle * radius; target = origin + new Vector3(p.x, 0, p.y); }
    }
}
