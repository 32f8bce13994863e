/*
 * Builds 3D scenery from primitive shapes under resource node objects, replacing their flat
 * sprites with clusters of rocks, ore veins, trees, bushes or herbs. DecorateOreV153 handles five
 * mine kinds given as strings. DecorateResource picks a builder by ResourceType and does nothing
 * once themed resources exist. Both put every piece under one named group child, and that child's
 * presence turns later calls into no-ops. The group's scale cancels the root's scale, so pieces
 * keep the same size whatever the node's scale. Every piece goes through Create, which removes its
 * collider and tints its own material.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    public static class ThreeKingdomsWorldVisualV2
    {
        // 自然矿场：节点保留原有查询、交互和资源数值，仅替换世界呈现。
        public static void DecorateOreV153(GameObject root, string kind)
        {
            // The "V153 Natural Mine" child doubles as a marker, so decorating the same node twice
            // does not stack a second set of rocks.
            if (root == null || string.IsNullOrEmpty(kind) || root.transform.Find("V153 Natural Mine") != null)
            {
                return;
            }

            // Only these five kinds are decorated; any other kind returns before anything is
            // hidden or created.
            bool ore = kind == "gold_mine" || kind == "iron_mine" || kind == "stone_quarry" || kind == "tin_mine" || kind == "silver_mine";
            if (!ore)
            {
                return;
            }

            Transform oldVisual = root.transform.Find("Resource Visual Details");
            if (oldVisual != null)
            {
                // The old visual is deactivated rather than destroyed, so it stays in the
                // hierarchy and can be turned back on.
                oldVisual.gameObject.SetActive(false);
            }

            Transform group = new GameObject("V153 Natural Mine").transform;
            group.SetParent(root.transform, false);
            Vector3 inheritedScale = root.transform.localScale;
            // The reciprocal cancels the parent's scale, so a root scaled (2, 1, 4) gives the
            // group (0.5, 1, 0.25). The 0.01 floor stops division by zero; a zero axis yields 100
            // instead.
            group.localScale = new Vector3(1f / Mathf.Max(0.01f, inheritedScale.x), 1f / Mathf.Max(0.01f, inheritedScale.y), 1f / Mathf.Max(0.01f, inheritedScale.z));

            Color graniteDark = new Color(0.25f, 0.25f, 0.24f);
            Color graniteLight = new Color(0.38f, 0.37f, 0.34f);
            Color basaltLight = new Color(0.5f, 0.48f, 0.43f);
            // stone_quarry has no branch of its own and falls through to the final grey.
            Color ore0 = kind == "gold_mine" ? new Color(0.96f, 0.68f, 0.10f) : kind == "iron_mine" ? new Color(0.48f, 0.27f, 0.20f) : kind == "tin_mine" ? new Color(0.7f, 0.76f, 0.8f) : kind == "silver_mine" ? new Color(0.82f, 0.9f, 0.98f) : new Color(0.56f, 0.55f, 0.5f);

            // 天然岩体：围绕中心的非对称岩块，按序号轻微旋转，不做逐帧动画。
            Vector3[] rocks = new Vector3[]
            {
                new Vector3(0f, 0.50f, 0f),
                new Vector3(-1.0f, 0.34f, 0.28f), new Vector3(0.92f, 0.40f, 0.20f),
                new Vector3(-0.48f, 0.26f, -0.82f), new Vector3(0.50f, 0.24f, -0.72f),
                new Vector3(0.05f, 0.22f, 0.92f)
            };
            // Indexed in step with rocks; the loop runs to rocks.Length, so both arrays must keep
            // the same length.
            Vector3[] rockScales = new Vector3[]
            {
                new Vector3(1.9f, 1.15f, 1.65f), new Vector3(1.15f, 0.78f, 1.05f), new Vector3(1.30f, 0.90f, 1.10f),
                new Vector3(1.00f, 0.68f, 1.20f), new Vector3(0.95f, 0.65f, 1.00f), new Vector3(0.90f, 0.60f, 0.95f)
            };
            for (int i = 0; i < rocks.Length; i++)
            {
                // The colour cycle over indices 0 to 5 is dark, granite light, basalt light, dark,
                // basalt light, granite light, because i % 3 is checked before parity.
                Transform rock = Create(group, PrimitiveType.Sphere, "V153 Mine Rock " + i, rocks[i], rockScales[i], i % 3 == 0 ? graniteDark : i % 2 == 0 ? basaltLight : graniteLight).transform;
                // The rotation comes only from the index, so every mine of the same kind looks the
                // same.
                rock.localRotation = Quaternion.Euler(i * 11f, i * 31f, i * 7f);
            }

            // Quarries get three veins and metal mines six.
            int veinCount = kind == "stone_quarry" ? 3 : 6;
            for (int i = 0; i < veinCount; i++)
            {
                // Vein angles start at 17° and step 61° (17, 78, 139 and so on). The x radius
                // cycles 0.45, 0.65, 0.85 and the z radius alternates 0.42, 0.60, so the veins
                // form an uneven ring at heights of 0.46 or 0.63.
                float angle = (i * 61f + 17f) * Mathf.Deg2Rad;
                Transform vein = Create(group, PrimitiveType.Cube, "V153 Ore Vein " + i, new Vector3(Mathf.Cos(angle) * (0.45f + i % 3 * 0.2f), 0.46f + i % 2 * 0.17f, Mathf.Sin(angle) * (0.42f + i % 2 * 0.18f)), new Vector3(0.10f, 0.08f, 0.58f), ore0).transform;
                vein.localRotation = Quaternion.Euler(18f, i * 43f, 28f);
            }

            for (int i = 0; i < 5; i++)
            {
                // Five flat slabs at 72° steps lie on an ellipse 1.45 by 1.3 around the base, just
                // above the ground at y 0.03.
                float angle = i * 72f * Mathf.Deg2Rad;
                Transform scree = Create(group, PrimitiveType.Cube, "V153 Scree " + i, new Vector3(Mathf.Cos(angle) * 1.45f, 0.03f, Mathf.Sin(angle) * 1.3f), new Vector3(0.55f, 0.06f, 0.4f), i % 2 == 0 ? graniteDark : graniteLight).transform;
                scree.localRotation = Quaternion.Euler(5f, i * 37f, 4f);
            }

            // 隐藏同类型的地图装饰精灵，避免矿堆外色块抢视线。
            Transform mapDecoration = root.transform.Find(root.GetComponent<ResourceNode>()?.Type + " Resource Sprite");
            // If the root has no ResourceNode, the null-conditional gives null, and the name
            // searched for is just " Resource Sprite".
            if (mapDecoration != null)
            {
                SpriteRenderer mapSprite = mapDecoration.GetComponent<SpriteRenderer>();
                if (mapSprite != null)
                {
                    mapSprite.enabled = false;
                }
            }
        }

        /// <summary>
        /// The ResourceType branches are tried in order: Wood, Gold, Stone, Iron and Herbs. Any
        /// other type gets the food thicket.
        /// </summary>
        public static void DecorateResource(GameObject root, ResourceType type)
        {
            // 主题资源已生成时不再添加低分辨率程序岩体。
            if (ThreeKingdomsEnvironmentCatalog.HasThemedResources)
            {
                return;
            }
            // "Natural Resource V2" is the marker child that makes repeat calls return here.
            if (root == null || root.transform.Find("Natural Resource V2") != null)
            {
                return;
            }

            // The sprite is only disabled, so its object and transform remain under the root.
            Transform oldSprite = root.transform.Find(type + " Resource Sprite");
            if (oldSprite != null)
            {
                SpriteRenderer spriteRenderer = oldSprite.GetComponent<SpriteRenderer>();
                if (spriteRenderer != null)
                {
                    spriteRenderer.enabled = false;
                }
            }

            Transform group = new GameObject("Natural Resource V2").transform;
            group.SetParent(root.transform, false);
            Vector3 inheritedScale = root.transform.localScale;
            group.localScale = new Vector3(1f / Mathf.Max(0.01f, inheritedScale.x), 1f / Mathf.Max(0.01f, inheritedScale.y), 1f / Mathf.Max(0.01f, inheritedScale.z));

            if (type == ResourceType.Wood)
            {
                CreateTreeCluster(group);
                return;
            }

            if (type == ResourceType.Gold)
            {
                CreateGoldOutcrop(group);
                return;
            }

            if (type == ResourceType.Stone)
            {
                CreateStoneOutcrop(group, false);
                return;
            }

            if (type == ResourceType.Iron)
            {
                CreateStoneOutcrop(group, true);
                return;
            }

            if (type == ResourceType.Herbs)
            {
                CreateHerbCluster(group);
                return;
            }

            // Any type not matched above, such as a food source, ends here.
            CreateFoodThicket(group);
        }

        /// <summary>
        /// Builds a trunk, two tilted branches, four overlapping crown spheres and four ground
        /// roots.
        /// </summary>
        private static void CreateTreeCluster(Transform g)
        {
            Create(g, PrimitiveType.Cylinder, "Main trunk", new Vector3(0f, 1.45f, 0f), new Vector3(0.62f, 1.55f, 0.62f), Trunk);
            Create(g, PrimitiveType.Cylinder, "Branch L", new Vector3(-0.36f, 2.50f, 0.05f), new Vector3(0.22f, 0.8f, 0.22f), BarkLight).transform.localRotation = Quaternion.Euler(0, 0, 35f);
            Create(g, PrimitiveType.Cylinder, "Branch R", new Vector3(0.42f, 2.65f, 0.08f), new Vector3(0.20f, 0.75f, 0.20f), BarkLight).transform.localRotation = Quaternion.Euler(0, 0, -42f);
            Create(g, PrimitiveType.Sphere, "Crown A", new Vector3(0f, 3.65f, 0f), new Vector3(2.15f, 1.7f, 2.0f), Leaf);
            Create(g, PrimitiveType.Sphere, "Crown B", new Vector3(-1.05f, 3.25f, 0.15f), new Vector3(1.45f, 1.25f, 1.35f), LeafDark);
            Create(g, PrimitiveType.Sphere, "Crown C", new Vector3(1.08f, 3.30f, -0.05f), new Vector3(1.55f, 1.3f, 1.45f), LeafLight);
            Create(g, PrimitiveType.Sphere, "Crown D", new Vector3(0.2f, 4.50f, 0.08f), new Vector3(1.3f, 1f, 1.25f), LeafDark);
            for (int i = 0; i < 4; i++)
            {
                // The x offsets (i - 1.5) * 0.28 give -0.42, -0.14, 0.14 and 0.42, and z
                // alternates front and back, so the roots splay around the trunk.
                Create(g, PrimitiveType.Cube, "Root", new Vector3((i - 1.5f) * 0.28f, 0.08f, i % 2 == 0 ? 0.42f : -0.35f), new Vector3(0.18f, 0.12f, 0.95f), Trunk).transform.localRotation = Quaternion.Euler(0, i * 43f, 0f);
            }
        }

        private static void CreateGoldOutcrop(Transform g)
        {
            Vector3[] rocks = new Vector3[] { new Vector3(0f, 0.55f, 0f), new Vector3(-0.85f, 0.36f, 0.2f), new Vector3(0.8f, 0.42f, 0.25f), new Vector3(-0.35f, 0.30f, -0.8f), new Vector3(0.45f, 0.25f, -0.7f) };
            Vector3[] scales = new Vector3[] { new Vector3(1.65f, 1.25f, 1.5f), new Vector3(1.1f, 0.8f, 1.0f), new Vector3(1.2f, 0.95f, 1.05f), new Vector3(0.9f, 0.7f, 1.1f), new Vector3(0.8f, 0.65f, 0.9f) };
            for (int i = 0; i < rocks.Length; i++)
            {
                Create(g, PrimitiveType.Sphere, "Ore rock " + i, rocks[i], scales[i], i % 2 == 0 ? Rock : RockLight).transform.localRotation = Quaternion.Euler(i * 17f, i * 29f, i * 11f);
            }

            for (int i = 0; i < 7; i++)
            {
                // A 51.4° step is about 360/7, so the seven veins go close to once around the
                // centre.
                float angle = i * 51.4f * Mathf.Deg2Rad;
                Create(g, PrimitiveType.Cube, "Gold vein " + i, new Vector3(Mathf.Cos(angle) * (0.55f + (i % 3) * 0.17f), 0.55f + (i % 3) * 0.2f, Mathf.Sin(angle) * (0.5f + (i % 2) * 0.2f)), new Vector3(0.12f, 0.08f, 0.65f), Gold).transform.localRotation = Quaternion.Euler(i * 13f, i * 47f, i * 19f);
            }
        }

        private static void CreateFoodThicket(Transform g)
        {
            for (int i = 0; i < 7; i++)
            {
                // The 137.5° step keeps the seven bushes from lining up, while the radius cycles
                // 0.35, 0.63 and 0.91 to spread them outward.
                float angle = i * 137.5f * Mathf.Deg2Rad;
                float radius = 0.35f + (i % 3) * 0.28f;
                Vector3 pos = new Vector3(Mathf.Cos(angle) * radius, 0.42f + (i % 2) * 0.12f, Mathf.Sin(angle) * radius);
                Create(g, PrimitiveType.Sphere, "Bush " + i, pos, new Vector3(0.9f, 0.65f, 0.85f), i % 2 == 0 ? Leaf : LeafLight);
                for (int j = 0; j < 3; j++)
                {
                    // Using i * 3 + j gives each of the 21 fruits its own 73° step, so berries on
                    // neighbouring bushes do not sit at matching angles.
                    float fa = (i * 3 + j) * 73f * Mathf.Deg2Rad;
                    Create(g, PrimitiveType.Sphere, "Fruit", pos + new Vector3(Mathf.Cos(fa) * 0.36f, 0.15f + (j % 2) * 0.12f, Mathf.Sin(fa) * 0.34f), Vector3.one * 0.13f, new Color(0.72f, 0.12f, 0.08f));
                }
            }
        }

        private static void CreateStoneOutcrop(Transform g, bool iron)
        {
            // Iron is blue-grey and stone uses RockLight. Odd indices use Rock in both cases, so
            // the outcrop mixes two tones.
            Color color = iron ? new Color(0.32f, 0.35f, 0.40f) : RockLight;
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 60f * Mathf.Deg2Rad;
                float radius = 0.35f + (i % 3) * 0.26f;
                // The x size alternates with parity and the y size cycles with i % 3, so
                // neighbouring stones differ in shape.
                Create(g, PrimitiveType.Sphere, iron ? "Iron Ore" : "Stone", new Vector3(Mathf.Cos(angle) * radius, 0.28f + (i % 2) * 0.18f, Mathf.Sin(angle) * radius), new Vector3(0.9f + (i % 2) * 0.35f, 0.65f + (i % 3) * 0.16f, 0.85f), i % 2 == 0 ? color : Rock);
            }
        }

        private static void CreateHerbCluster(Transform g)
        {
            for (int i = 0; i < 9; i++)
            {
                float angle = i * 137.5f * Mathf.Deg2Rad;
                // The radius cycles 0.25, 0.45, 0.65 and 0.85 over every four stems.
                float radius = 0.25f + (i % 4) * 0.20f;
                Transform stem = Create(g, PrimitiveType.Cylinder, "Herb Stem", new Vector3(Mathf.Cos(angle) * radius, 0.32f, Mathf.Sin(angle) * radius), new Vector3(0.06f, 0.34f, 0.06f), new Color(0.18f, 0.42f, 0.16f)).transform;
                // A Unity cylinder is 2 units tall, so a y scale of 0.34 puts its top 0.34 above
                // its centre, which is where this leaf sits.
                Create(g, PrimitiveType.Sphere, "Herb Leaf", stem.localPosition + new Vector3(0f, 0.34f, 0f), new Vector3(0.22f, 0.12f, 0.35f), new Color(0.42f, 0.68f, 0.28f));
            }
        }

        /// <summary>
        /// Shared by every builder. It parents without keeping world position, so pos and scale are
        /// taken in the group's local space.
        /// </summary>
        private static GameObject Create(Transform parent, PrimitiveType primitive, string name, Vector3 pos, Vector3 scale, Color color)
        {
            GameObject obj = GameObject.CreatePrimitive(primitive);
            obj.name = name;
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = pos;
            obj.transform.localScale = scale;
            // Removing the collider means the decorations add no physics or raycast hits beyond
            // what the node already has. Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(obj.GetComponent<Collider>());
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend != null)
            {
                // Reading material gives this renderer its own instance, so the tint does not
                // change other objects that share the default material.
                rend.material.color = color;
            }

            return obj;
        }

        private static readonly Color Trunk = new Color(0.22f, 0.105f, 0.045f);
        private static readonly Color BarkLight = new Color(0.34f, 0.17f, 0.07f);
        private static readonly Color LeafDark = new Color(0.08f, 0.28f, 0.10f);
        private static readonly Color Leaf = new Color(0.12f, 0.42f, 0.15f);
        private static readonly Color LeafLight = new Color(0.22f, 0.52f, 0.18f);
        private static readonly Color Rock = new Color(0.34f, 0.35f, 0.34f);
        private static readonly Color RockLight = new Color(0.48f, 0.46f, 0.39f);
        private static readonly Color Gold = new Color(0.92f, 0.64f, 0.08f);
    }
}
