/*
 * Builds a visual-only landscape around the central field and clears it again.
 * BuildCentralLandscape creates one named root at the origin and fills it with several kinds of
 * objects. Trees, resources and animals come from Resources prefabs through SpawnCluster or
 * SpawnAnimalGroup, then SpawnAuthored and the cached GetPrefab. Mountains are generated meshes,
 * and the large mines are assembled from primitives. Every placed object has its colliders and
 * rigidbodies destroyed and has shadows turned on. The root, the prefab cache and the built flag
 * are shared across these steps, and Update tears the root down and resets the flags each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RtsPrototype
{
    /// <summary>
    /// Central Landscape V30.
    ///
    /// Design:
    /// - VISUAL ONLY: colliders and rigidbodies are stripped from everything that is placed.
    /// - Broad bands of props around the central fighting field.
    /// - Mines are landmarks, not props.
    /// </summary>
    public sealed class MtCentralBattlefieldLandscapeV30 : MonoBehaviour
    {
        /// <summary>
        /// RemoveExistingRoot looks the root up by this exact name, so renaming it changes which
        /// scene object gets removed.
        /// </summary>
        const string RootName = "MT CENTRAL LANDSCAPE V30 • VISUAL ONLY";
        /// <summary>
        /// Keys are compared case-insensitively. Failed loads are cached as null, so a missing
        /// prefab is only requested from Resources once.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>(System.StringComparer.OrdinalIgnoreCase);
        GameObject root;
        /// <summary>
        /// Blocks a second build until something resets it to false.
        /// </summary>
        bool built;
        bool buildScheduled;

        /// <summary>
        /// Runs once after the first scene loads and only adds the controller if none exists.
        /// DontDestroyOnLoad keeps it alive across later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (FindAnyObjectByType<MtCentralBattlefieldLandscapeV30>() != null) return;
            var loaderObject = new GameObject("MT Central Battlefield Landscape V30 Controller");
            DontDestroyOnLoad(loaderObject);
            loaderObject.AddComponent<MtCentralBattlefieldLandscapeV30>();
        }

        /// <summary>
        /// Each frame this destroys the root held in the field. It then destroys the first scene
        /// object carrying RootName and clears both build flags.
        /// </summary>
        void Update()
        {
            if (root != null)
            {
                Destroy(root);
                root = null;
            }

            RemoveExistingRoot();
            built = false;
            buildScheduled = false;
        }

        IEnumerator BuildAfterCleanup()
        {
            yield break;
        }

        /// <summary>
        /// Marks itself built and removes any leftover root before creating a new one, so repeated
        /// builds do not stack roots. The count only includes prefab placements that succeeded, but
        /// it also adds every mountain piece and each mine.
        /// </summary>
        void BuildCentralLandscape()
        {
            if (built) return;
            built = true;
            RemoveExistingRoot();

            root = new GameObject(RootName);
            root.transform.position = Vector3.zero;
            int count = 0;

            // Broad but shallow coverage only around the central arena edges.
            Vector3[] bands = new[]
            {
                new Vector3(-880f, 0f, 690f), new Vector3(880f, 0f, 690f),
                new Vector3(-880f, 0f, -690f), new Vector3(880f, 0f, -690f),
                new Vector3(-360f, 0f, 980f), new Vector3(360f, 0f, -980f)
            };
            // Seeds 1000, 1097, 1194 and so on give each band its own layout, and that layout
            // repeats on every build. Each band places 11 trees at scale 2.1 within radius 95,
            // picking variants A to C.
            for (int i = 0; i < bands.Length; i++)
                count += SpawnCluster("Tree", bands[i], 11, 95f, 2.1f, 3, 1000 + i * 97);

            // Each resource type gets a fixed centre and seed. Gold, Silver, Iron and Tin use two
            // variants (A or B), while Stone uses three.
            count += SpawnCluster("Gold", new Vector3(-700f, 0f, 260f), 7, 70, 1.9f, 2, 2101);
            count += SpawnCluster("Silver", new Vector3(700f, 0f, -260f), 7, 70, 1.9f, 2, 2201);
            count += SpawnCluster("Iron", new Vector3(-690f, 0f, -260f), 7, 70, 1.9f, 2, 2301);
            count += SpawnCluster("Tin", new Vector3(690f, 0f, 260f), 7, 70, 1.9f, 2, 2401);
            count += SpawnCluster("Stone", new Vector3(0f, 0f, 760f), 8, 85, 1.55f, 3, 2501);

            Vector3[] foodBands = new[]
            {
                new Vector3(-470f, 0f, 520f), new Vector3(470f, 0f, 520f),
                new Vector3(-470f, 0f, -520f), new Vector3(470f, 0f, -520f)
            };
            // The food seeds are 3000, 3071, 3142 and 3213, with six items per band.
            for (int i = 0; i < foodBands.Length; i++)
                count += SpawnCluster("Food", foodBands[i], 6, 58, 1.7f, 3, 3000 + i * 71);

            // Herd families scattered as small point clusters.
            count += SpawnAnimalGroup("Horse_A", new Vector3(-1020f, 0f, 250f), 3, 26, 1.05f, 4101);
            count += SpawnAnimalGroup("Deer_Male", new Vector3(1030f, 0f, 250f), 2, 22, 1.0f, 4201);
            count += SpawnAnimalGroup("Deer_Female", new Vector3(1060f, 0f, 290f), 3, 24, 0.98f, 4301);
            count += SpawnAnimalGroup("Boar_A", new Vector3(-1030f, 0f, -250f), 3, 22, 1.0f, 4401);
            count += SpawnAnimalGroup("Cattle_A", new Vector3(1030f, 0f, -250f), 3, 25, 1.1f, 4501);
            count += SpawnAnimalGroup("Ox_A", new Vector3(980f, 0f, -315f), 2, 24, 1.12f, 4601);
            count += SpawnAnimalGroup("Goat_A", new Vector3(-980f, 0f, -315f), 3, 20, 0.9f, 4701);
            count += SpawnAnimalGroup("Sheep_A", new Vector3(-1030f, 0f, 315f), 3, 20, 0.92f, 4801);
            count += SpawnAnimalGroup("Elephant_Adult", new Vector3(180f, 0f, -1030f), 2, 28, 1.24f, 4901);
            count += SpawnAnimalGroup("Elephant_Young", new Vector3(230f, 0f, -1065f), 2, 24, 1.1f, 5001);

            // BuildLargeMine returns true, so each mine adds exactly one to the count. The label
            // only ends up in the object name, and the flag picks a gold or grey ore colour.
            if (BuildLargeMine(root.transform, new Vector3(-1080f, 0f, 820f), "MỎ VÀNG LỚN", true)) count++;
            if (BuildLargeMine(root.transform, new Vector3(1080f, 0f, -820f), "BÃI ĐÁ LỚN", false)) count++;

            // Each range adds two objects per peak, a peak and a shoulder, so seven peaks add 14.
            count += BuildMountainRangeV31(root.transform, new Vector3(-980f, 0f, 980f), 32f, 7, 140f, 190f, 3101);
            count += BuildMountainRangeV31(root.transform, new Vector3(980f, 0f, 980f), -28f, 6, 135f, 205f, 3201);
            count += BuildMountainRangeV31(root.transform, new Vector3(-980f, 0f, -980f), -36f, 7, 145f, 220f, 3301);
            count += BuildMountainRangeV31(root.transform, new Vector3(980f, 0f, -980f), 34f, 6, 140f, 200f, 3401);
            count += BuildMountainRangeV31(root.transform, new Vector3(0f, 0f, 1180f), 0f, 5, 120f, 175f, 3501);
            count += BuildMountainRangeV31(root.transform, new Vector3(0f, 0f, -1180f), 0f, 5, 120f, 180f, 3601);

            // Compact review gallery, placed inside the central field, not on mountains.
            count += BuildAllObjectTestGalleryV32(
                root.transform,
                new Vector3(260f, 0f, 360f));

            Debug.Log($"[MT CENTRAL LANDSCAPE V30] ready • visualObjects={count} • region=central • visualOnly=YES • collider=0 • navMeshMutation=0");
        }
        /// <summary>
        /// Places objects on a ring around the centre. The distance is 28% to 100% of the radius,
        /// so for radius 95 each object lands between 26.6 and 95 units out. The random draws
        /// happen in a fixed order per item: angle, distance, variant, then yaw. Reordering them,
        /// or changing the variant count, changes every later position.
        /// </summary>
        int SpawnCluster(string category, Vector3 center, int amount, float radius, float scale, int variants, int seed)
        {
            var rnd = new System.Random(seed);
            int made = 0;
            for (int i = 0; i < amount; i++)
            {
                float angle = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                float dist = radius * (0.28f + 0.72f * (float)rnd.NextDouble());
                Vector3 pos = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                // Next excludes its upper bound, so with 3 variants v is 0 to 2, which gives keys
                // like Tree_A to Tree_C. When variants is 1 or less, no draw is made and the key
                // is always _A.
                int v = variants <= 1 ? 0 : rnd.Next(0, variants);
                string key = category + "_" + (char)('A' + v);
                if (SpawnAuthored(key, pos, scale, (float)rnd.NextDouble() * 360f)) made++;
            }
            return made;
        }

        /// <summary>
        /// Works like SpawnCluster but uses one fixed key, a distance range of 25% to 100% of the
        /// radius, and a yaw between -90 and -55 degrees.
        /// </summary>
        int SpawnAnimalGroup(string key, Vector3 center, int amount, float radius, float scale, int seed)
        {
            var rnd = new System.Random(seed);
            int made = 0;
            for (int i = 0; i < amount; i++)
            {
                float angle = (float)(rnd.NextDouble() * Mathf.PI * 2.0);
                float dist = radius * (0.25f + 0.75f * (float)rnd.NextDouble());
                Vector3 pos = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                if (SpawnAuthored(key, pos, scale, -90f + (float)rnd.NextDouble() * 35f)) made++;
            }
            return made;
        }

        /// <summary>
        /// Requires root to exist, since every instance is parented under it. Returns false without
        /// placing anything when the prefab is missing. The given scale replaces the prefab's own
        /// local scale on all axes.
        /// </summary>
        bool SpawnAuthored(string key, Vector3 position, float scale, float yaw)
        {
            var prefab = GetPrefab(key);
            if (prefab == null) return false;
            var instance = Instantiate(prefab, position, Quaternion.Euler(0f, yaw, 0f), root.transform);
            instance.name = "CENTRAL ENV • " + key;
            instance.transform.localScale = Vector3.one * scale;
            StripPhysics(instance);
            ConfigureRenderers(instance);
            return true;
        }

        /// <summary>
        /// Loads from the folder named by the key under MT_RTS_3D/Environment/V22Port. A missing _C
        /// variant falls back to _B, and a missing _B falls back to _A. The chain does not
        /// continue, so a missing Tree_C tries Tree_B but never Tree_A. The result is cached under
        /// the requested key, including a null.
        /// </summary>
        GameObject GetPrefab(string key)
        {
            if (prefabCache.TryGetValue(key, out var cached)) return cached;
            var loaded = Resources.Load<GameObject>("MT_RTS_3D/Environment/V22Port/" + key + "/LOD0");
            if (loaded == null && key.EndsWith("_C", System.StringComparison.OrdinalIgnoreCase))
                loaded = Resources.Load<GameObject>("MT_RTS_3D/Environment/V22Port/" + key.Substring(0, key.Length - 1) + "B/LOD0");
            if (loaded == null && key.EndsWith("_B", System.StringComparison.OrdinalIgnoreCase))
                loaded = Resources.Load<GameObject>("MT_RTS_3D/Environment/V22Port/" + key.Substring(0, key.Length - 1) + "A/LOD0");
            prefabCache[key] = loaded;
            return loaded;
        }

        /// <summary>
        /// Includes inactive children. Destroy takes effect at the end of the frame, so the
        /// components still exist until then.
        /// </summary>
        static void StripPhysics(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) Destroy(r);
        }

        /// <summary>
        /// Turns on both shadow casting and receiving for every renderer, including inactive ones.
        /// </summary>
        static void ConfigureRenderers(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
        }

        /// <summary>
        /// Lays out 40 keys in rows of 8, which makes 5 rows spaced 22 units across and 24 units
        /// deep. For example, index 13 lands in row 1, column 5, at origin plus (110, 0, 24).
        /// Positions are world coordinates, and SpawnAuthored parents each item under root.
        /// </summary>
        int BuildAllObjectTestGalleryV32(Transform parent, Vector3 origin)
        {
            var keys = new string[]
            {
                "Boar_A", "Boar_B", "Boar_C",
                "Cattle_A", "Cattle_B", "Cattle_C",
                "Deer_Female", "Deer_Male", "Deer_Young",
                "Elephant_Adult", "Elephant_Young",
                "Food_A", "Food_B", "Food_C",
                "Goat_A", "Goat_B", "Goat_C",
                "Gold_A", "Gold_B",
                "Horse_A", "Horse_B", "Horse_C",
                "Iron_A", "Iron_B",
                "Ox_A", "Ox_B", "Ox_C",
                "Sheep_A", "Sheep_B", "Sheep_C",
                "Silver_A", "Silver_B",
                "Stone_A", "Stone_B", "Stone_C",
                "Tin_A", "Tin_B",
                "Tree_A", "Tree_B", "Tree_C"
            };

            var gallery = new GameObject("CENTRAL ALL OBJECTS TEST GALLERY V32 • VISUAL ONLY").transform;
            gallery.SetParent(parent, false);
            gallery.position = origin;

            int made = 0;
            for (int i = 0; i < keys.Length; i++)
            {
                int row = i / 8;
                int col = i % 8;
                Vector3 pos = origin + new Vector3(col * 22f, 0f, row * 24f);
                float scale = ScaleForGalleryV32(keys[i]);
                // Animals face -90 degrees, matching the base yaw used in SpawnAnimalGroup, and
                // all other items keep yaw 0.
                float yaw = IsAnimalV32(keys[i]) ? -90f : 0f;
                if (SpawnAuthored(keys[i], pos, scale, yaw)) made++;
            }

            return made;
        }

        /// <summary>
        /// Matches by prefix, so any key starting with one of these words counts as an animal.
        /// </summary>
        static bool IsAnimalV32(string key)
        {
            return key.StartsWith("Boar")
                || key.StartsWith("Cattle")
                || key.StartsWith("Deer")
                || key.StartsWith("Elephant")
                || key.StartsWith("Goat")
                || key.StartsWith("Horse")
                || key.StartsWith("Ox")
                || key.StartsWith("Sheep");
        }

        /// <summary>
        /// The first matching prefix wins, and any other key falls back to scale 1.0.
        /// </summary>
        static float ScaleForGalleryV32(string key)
        {
            if (key.StartsWith("Tree")) return 2.1f;
            if (key.StartsWith("Gold") || key.StartsWith("Silver") || key.StartsWith("Iron") || key.StartsWith("Tin") || key.StartsWith("Stone")) return 1.8f;
            if (key.StartsWith("Food")) return 1.5f;
            if (key.StartsWith("Elephant")) return 1.15f;
            return 1.0f;
        }
        /// <summary>
        /// Builds a row of peaks under a range root placed at the centre and turned by yawDeg, so
        /// each peak's local offset rotates with the range. Two new materials are created per call,
        /// and the peaks alternate between them. Returns twice the peak count.
        /// </summary>
        static int BuildMountainRangeV31(
            Transform parent,
            Vector3 center,
            float yawDeg,
            int peaks,
            float spacing,
            float baseHeight,
            int seed)
        {
            var rnd = new System.Random(seed);

            var rangeRoot = new GameObject("CENTRAL MOUNTAIN RANGE • VISUAL ONLY").transform;
            rangeRoot.SetParent(parent, false);
            rangeRoot.position = center;
            rangeRoot.rotation = Quaternion.Euler(0f, yawDeg, 0f);

            var darkStone = MakeMaterial(new Color(0.22f, 0.17f, 0.11f));
            var sandStone = MakeMaterial(new Color(0.31f, 0.27f, 0.18f));

            int made = 0;
            for (int i = 0; i < peaks; i++)
            {
                // Centres the row on the range origin. With 7 peaks and spacing 140, x runs from
                // -420 to 420.
                float x = (i - (peaks - 1) * 0.5f) * spacing;
                float z = ((float)rnd.NextDouble() - 0.5f) * 110f;
                // Heights vary from 0.82 to 1.24 times baseHeight, and z is jittered by up to 55
                // units either way.
                float h = baseHeight * (0.82f + (float)rnd.NextDouble() * 0.42f);
                float rx = 92f + (float)rnd.NextDouble() * 55f;
                float rz = 82f + (float)rnd.NextDouble() * 60f;

                var peak = CreateMountainPeakV31(
                    $"NÚI {i + 1}",
                    new Vector3(x, 0f, z),
                    rx,
                    rz,
                    h,
                    i % 2 == 0 ? darkStone : sandStone,
                    seed + i * 113);

                // Passing false keeps the peak's position as a local offset inside the rotated
                // range root.
                peak.transform.SetParent(rangeRoot, false);
                made++;

                // Small ridge support: visual mass only, no gameplay meaning.
                var shoulder = CreateMountainPeakV31(
                    $"SƯỜN NÚI {i + 1}",
                    new Vector3(x + spacing * 0.28f, 0f, z - 46f),
                    rx * 0.62f,
                    rz * 0.70f,
                    h * 0.56f,
                    darkStone,
                    seed + i * 113 + 57);

                shoulder.transform.SetParent(rangeRoot, false);
                made++;
            }

            return made;
        }

        /// <summary>
        /// Builds a cone-like mesh from 5 rings of 18 vertices plus one apex, 91 vertices in all,
        /// with seeded random wobble. Uses its own seed, so a peak's shape does not depend on the
        /// range's random stream.
        /// </summary>
        static GameObject CreateMountainPeakV31(
            string name,
            Vector3 localPos,
            float radiusX,
            float radiusZ,
            float height,
            Material mat,
            int seed)
        {
            var rnd = new System.Random(seed);
            var verts = new List<Vector3>();
            var tris = new List<int>();

            const int rings = 5;
            const int slices = 18;

            for (int ring = 0; ring < rings; ring++)
            {
                // t takes the values 0, 0.25, 0.5, 0.75 and 1. At t = 1 the taper is 0, so the top
                // ring sits on the axis at full height.
                float t = ring / (float)(rings - 1);
                float y = height * t;
                float taper = Mathf.Pow(1f - t, 0.78f);

                for (int s = 0; s < slices; s++)
                {
                    float a = s * Mathf.PI * 2f / slices;
                    // Wobble scales each vertex's radius by 0.82 to 1.12. The sine term adds up to
                    // 5.5% extra variation on x only.
                    float wobble = 0.82f + (float)rnd.NextDouble() * 0.30f;
                    float asym = 1f + Mathf.Sin(a * 3f + ring * 0.9f) * 0.055f;
                    float px = Mathf.Cos(a) * radiusX * taper * wobble * asym;
                    float pz = Mathf.Sin(a) * radiusZ * taper * wobble;

                    verts.Add(new Vector3(px, y, pz));
                }
            }

            // The apex is index 90 and sits within 5% of the radii from the axis.
            int apex = verts.Count;
            verts.Add(new Vector3(
                ((float)rnd.NextDouble() - 0.5f) * radiusX * 0.10f,
                height,
                ((float)rnd.NextDouble() - 0.5f) * radiusZ * 0.10f));

            // Each ring pair is stitched with two triangles per slice. The modulo wraps the last
            // slice back to 0, so slice 17 joins slice 0.
            for (int ring = 0; ring < rings - 1; ring++)
            {
                int r0 = ring * slices;
                int r1 = (ring + 1) * slices;

                for (int s = 0; s < slices; s++)
                {
                    int next = (s + 1) % slices;
                    tris.Add(r0 + s);
                    tris.Add(r1 + s);
                    tris.Add(r1 + next);

                    tris.Add(r0 + s);
                    tris.Add(r1 + next);
                    tris.Add(r0 + next);
                }
            }

            // The top ring starts at index 72 and is fanned to the apex.
            int topRing = (rings - 1) * slices;
            for (int s = 0; s < slices; s++)
            {
                int next = (s + 1) % slices;
                tris.Add(topRing + s);
                tris.Add(apex);
                tris.Add(topRing + next);
            }

            var mesh = new Mesh { name = "MT Mountain Peak V31" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject(name + " • VISUAL ONLY");
            // The object has no parent yet, so this is its world position until the caller
            // reparents it with local values kept.
            go.transform.localPosition = localPos;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;

            return go;
        }

        /// <summary>
        /// Assembles a mine from primitives around one point. It places a flat 8 by 6.8 base slab
        /// and a ring of 22 rocks at radius 5.7 that alternate between spheres and cubes. Inside
        /// that ring are 10 ore spheres at radius 2.45, and a wooden frame of three beams stands at
        /// z 5.2. Four new materials are created per call, and the method returns true.
        /// </summary>
        static bool BuildLargeMine(Transform parent, Vector3 pos, string label, bool gold)
        {
            var go = new GameObject("CENTRAL LANDMARK • " + label + " • VISUAL ONLY");
            go.transform.SetParent(parent, true);
            go.transform.position = pos;
            var baseMat = MakeMaterial(new Color(0.27f, 0.19f, 0.11f));
            var rockMat = MakeMaterial(new Color(0.4f, 0.4f, 0.37f));
            var oreMat = MakeMaterial(gold ? new Color(0.94f, 0.68f, 0.14f) : new Color(0.52f, 0.54f, 0.54f));
            var woodMat = MakeMaterial(new Color(0.28f, 0.17f, 0.08f));
            AddPrimitive(PrimitiveType.Cube, go.transform, new Vector3(0f, 0.04f, 0f), new Vector3(8f, 0.05f, 6.8f), baseMat);
            for (int i = 0; i < 22; i++)
            {
                float a = i * Mathf.PI * 2f / 22f;
                AddPrimitive(i % 2 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube, go.transform, new Vector3(Mathf.Cos(a) * 5.7f, 0.5f, Mathf.Sin(a) * 5.7f), new Vector3(0.92f, 0.62f, 0.92f), rockMat);
            }
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                AddPrimitive(PrimitiveType.Sphere, go.transform, new Vector3(Mathf.Cos(a) * 2.45f, 0.72f, Mathf.Sin(a) * 2.45f), new Vector3(0.78f, 0.95f, 0.78f), oreMat);
            }
            AddPrimitive(PrimitiveType.Cube, go.transform, new Vector3(0f, 2.2f, 5.2f), new Vector3(2.2f, 0.22f, 0.26f), woodMat);
            AddPrimitive(PrimitiveType.Cube, go.transform, new Vector3(-1.8f, 1.1f, 5.2f), new Vector3(0.22f, 1.1f, 0.26f), woodMat);
            AddPrimitive(PrimitiveType.Cube, go.transform, new Vector3(1.8f, 1.1f, 5.2f), new Vector3(0.22f, 1.1f, 0.26f), woodMat);
            return true;
        }

        /// <summary>
        /// CreatePrimitive attaches a collider, so it is destroyed here. Passing false to SetParent
        /// makes the given position and scale relative to the parent.
        /// </summary>
        static void AddPrimitive(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = "VisualOnly";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            var col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.On;
                r.receiveShadows = true;
            }
        }

        /// <summary>
        /// Picks the first shader found among URP Lit, Standard and Diffuse. Both colour properties
        /// are set, because URP reads _BaseColor while the built-in shaders read _Color. Smoothness
        /// is 0.08 and metallic is 0, giving a matte look, and each call returns a new material.
        /// </summary>
        static Material MakeMaterial(Color color)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            var m = new Material(shader);
            m.color = color;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.08f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// Scans every Transform, including inactive ones, and destroys only the first object named
        /// RootName before returning. Any further duplicates stay in the scene.
        /// </summary>
        static void RemoveExistingRoot()
        {
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if (t != null && t.name == RootName)
                {
                    Destroy(t.gameObject);
                    return;
                }
            }
        }
    }
}
