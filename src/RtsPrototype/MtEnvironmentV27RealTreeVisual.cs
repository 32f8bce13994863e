/*
 * Builds a decorative tree under a given parent by loading one of seven Resources prefabs, picked
 * from a hash of the world XZ position. It wraps the prefab in a yaw-rotated root and scales it to
 * a requested height. The instance loses its colliders, gets shadows on, and goes into a
 * single-level LODGroup. The caller gets the root, or null when the parent, the prefab or every
 * renderer is missing.
 */
using UnityEngine;

namespace RtsPrototype
{
    public static class MtEnvironmentV27RealTreeVisual
    {
        private const string VisualName = "MT ENV V22 VISUAL";
        private const string BasePath = "MT_RTS_3D/Environment/V27Trees/";

        private static readonly string[] Common =
        {
            "Walnut", "Sonneratia", "BarkSmall", "OakSmall"
        };

        private static readonly string[] Accent =
        {
            "MossyAncient", "BarkAncient", "BottomTall"
        };

        public static GameObject Build(Transform parent, Vector3 worldPos, float desiredHeight)
        {
            if (parent == null) return null;
            int hash = Hash(worldPos);

            // Most trees are common; a few are special landmarks.
            string kind;
            // About one position in eleven gets an accent tree: hash 22 gives Accent[2],
            // BottomTall, and hash 13 gives Common[1], Sonneratia. The masked hash is
            // non-negative, so these indexes stay in range.
            if (hash % 11 == 0) kind = Accent[(hash / 11) % Accent.Length];
            else kind = Common[hash % Common.Length];

            // Loads a path such as MT_RTS_3D/Environment/V27Trees/Walnut/Tree.
            GameObject prefab = Resources.Load<GameObject>(BasePath + kind + "/Tree");
            if (prefab == null)
            {
                Debug.LogWarning("[MT ENV V27] Missing tree asset " + kind);
                return null;
            }

            GameObject root = new GameObject(VisualName);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            // Yaw of 0 to 359 degrees from the same hash.
            root.transform.localRotation = Quaternion.Euler(0f, hash % 360, 0f);

            GameObject instance = Object.Instantiate(prefab, root.transform);
            instance.name = "V27 Real Tree " + kind;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;

            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                Object.Destroy(root);
                return null;
            }

            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            // World-space bounds include the parent's scale, so desiredHeight becomes world
            // height. Max avoids dividing by zero when the bounds are flat.
            float baseHeight = Mathf.Max(0.001f, b.size.y);
            float scale = desiredHeight / baseHeight;
            instance.transform.localScale = Vector3.one * scale;

            // Decorative only: no click / selection / occlusion role.
            Collider[] cols = instance.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++) Object.Destroy(cols[i]);

            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                renderers[i].receiveShadows = true;
            }

            LODGroup lod = root.AddComponent<LODGroup>();
            // Renderers are culled once the tree covers less than 5.5% of the screen height.
            LOD[] lods = new[] { new LOD(0.055f, renderers) };
            lod.SetLODs(lods);
            lod.fadeMode = LODFadeMode.CrossFade;
            lod.animateCrossFading = false;
            lod.RecalculateBounds();

            // Keep variation subtle so the environment stays orderly.
            float variation = 0.88f + ((hash >> 5) % 25) / 100f;
            root.transform.localScale = Vector3.one * variation;
            return root;
        }

        /// <summary>
        /// Hashes the position alone, rounded to 0.1 units, so one spot always picks the same tree;
        /// the mask keeps the result non-negative.
        /// </summary>
        private static int Hash(Vector3 p)
        {
            unchecked
            {
                return (((2701 * 31 + Mathf.RoundToInt(p.x * 10f)) * 31 +
                    Mathf.RoundToInt(p.z * 10f)) & 0x7fffffff);
            }
        }
    }
}
