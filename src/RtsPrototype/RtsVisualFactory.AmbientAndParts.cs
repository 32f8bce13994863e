/*
 * Builds the map's decorative, non-interactive scenery. CreateAmbientEnvironment makes one root
 * object and scatters sprite trees, bushes, rocks and ground cover through
 * EnvironmentSpriteVisual.Create, using fixed coordinate lists and angle-stepped rings. A third
 * ring grows with ThreeKingdomsMapController.WorldSide and skips the areas around both capitals.
 * It then assembles small 3D props such as fences, lanterns, wells, carts, paddies and a road from
 * Unity primitives through the builder helpers. Every primitive goes through CreatePart, which
 * removes its collider, turns off its shadows and takes a colour-matched material from
 * GetSharedPrimitiveMaterialV98. The later helpers (roof, door, banner, battlements, towers,
 * weapons) lay parts out in a caller-supplied transform's local space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    public static partial class RtsVisualFactory
    {
        /// <summary>
        /// Palette colours as 0–1 RGB floats for the part builders of this partial class; Wood is
        /// reused for posts, beams, wheels, doors and bows, so all those parts ask for the same
        /// colour-keyed material.
        /// </summary>
        private static readonly Color Wood = new Color(0.27f, 0.14f, 0.07f);
        private static readonly Color Roof = new Color(0.34f, 0.12f, 0.08f);
        private static readonly Color Stone = new Color(0.42f, 0.43f, 0.42f);
        private static readonly Color Metal = new Color(0.20f, 0.23f, 0.27f);
        private static readonly Color Skin = new Color(0.78f, 0.58f, 0.40f);
        /// <summary>
        /// Keyed by Color32, so two Color values that quantize to the same 8-bit channels fall on
        /// one entry.
        /// </summary>
        private static readonly Dictionary<Color32, Material> SharedPrimitiveMaterialsV98 = new Dictionary<Color32, Material>();

        /// <summary>
        /// Sprites are created first, then primitive props, then the road; every object hangs under
        /// the one root group, so destroying that group removes the whole ambient layer.
        /// </summary>
        public static void CreateAmbientEnvironment()
        {
            // The root is created unparented at the origin with unit scale, so the local positions
            // later passed to CreatePart equal world positions.
            Transform group = new GameObject("Ambient Environment Details").transform;
            Vector3[] trees = {
                new Vector3(-70,0,34), new Vector3(-63,0,58), new Vector3(69,0,-42), new Vector3(55,0,-68),
                new Vector3(-12,0,70), new Vector3(18,0,-71), new Vector3(-68,0,-18), new Vector3(70,0,20),
                new Vector3(-40,0,69), new Vector3(42,0,-70), new Vector3(-54,0,42), new Vector3(61,0,51),
                new Vector3(-72,0,-49), new Vector3(34,0,73)
            };
            // Art cycles Tree1..Tree6 by i % 6 + 1, and size steps by i % 4; for example, i = 5
            // gives Tree6 at 5.2 + 1 * 0.42 = 5.62.
            for (int i = 0; i < trees.Length; i++)
                EnvironmentSpriteVisual.Create("Tree" + (i % 6 + 1), trees[i], 5.2f + i % 4 * 0.42f, group);

            // Eighteen tree clumps. A 101.3° angle step spreads them around the map, and radius
            // cycles 48, 53, 58, 63, 68 by i % 5; for example, i = 3 sits at 303.9° and radius 63.
            for (int i = 0; i < 18; i++)
            {
                float angle = i * 101.3f * Mathf.Deg2Rad;
                float radius = 48f + i % 5 * 5f;
                Vector3 center = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Three puffs per clump start 120° apart at offsets 1.8, 2.7 and 3.6. The i * 31
                // term turns each clump's pattern so neighbouring clumps don't look stamped.
                for (int p = 0; p < 3; p++)
                {
                    float puffAngle = (i * 31 + p * 120) * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Cos(puffAngle) * (1.8f + p * 0.9f), 0f, Mathf.Sin(puffAngle) * (1.8f + p * 0.9f));
                    EnvironmentSpriteVisual.Create("Tree" + ((i + p) % 6 + 1), center + offset, 4.8f + (i + p) % 4 * 0.45f, group);
                }
            }

            Vector3[] bushes = {
                new Vector3(-62, 0, 31), new Vector3(-50, 0, 61), new Vector3(63, 0, -35), new Vector3(49, 0, -58),
                new Vector3(-5, 0, 65), new Vector3(9, 0, -64), new Vector3(-57, 0, -11), new Vector3(61, 0, 12),
                new Vector3(-31, 0, 62), new Vector3(35, 0, -62)
            };
            // i % 3 == 0 picks the unsuffixed "Bush", and the other indexes pick Bush2 or Bush3;
            // sizes run 1.8, 2.05, 2.3.
            for (int i = 0; i < bushes.Length; i++)
                EnvironmentSpriteVisual.Create("Bush" + (i % 3 == 0 ? "" : (i % 3 + 1).ToString()), bushes[i], 1.8f + i % 3 * 0.25f, group);

            Vector3[] rocks = { new Vector3(-74, 0, 6), new Vector3(73, 0, -8), new Vector3(-38, 0, -66), new Vector3(47, 0, 65), new Vector3(-7, 0, -73), new Vector3(12, 0, 73) };
            // Same suffix rule as the bushes: Rock, Rock2 or Rock3, sized 1.9, 2.2 or 2.5.
            for (int i = 0; i < rocks.Length; i++)
                EnvironmentSpriteVisual.Create(i % 3 == 0 ? "Rock" : "Rock" + (i % 3 + 1), rocks[i], 1.9f + i % 3 * 0.3f, group);

            // Ground cover on a 137.5° golden-angle spiral, so successive items never line up;
            // radius cycles 28 to 64 in steps of 6.
            for (int i = 0; i < 28; i++)
            {
                float angle = i * 137.5f * Mathf.Deg2Rad;
                float radius = 28f + i % 7 * 6f;
                Vector3 position = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // The i % 7 test wins first, so i = 0, 7, 14, 21 give Flower2; of the rest, i = 4,
                // 8, 12, 16, 20, 24 give Flower; every other index gets a grass variant. Flowers
                // keep a fixed 1.2 size, and grass sizes run 0.9 to 1.14.
                string art = i % 7 == 0 ? "Flower2" : i % 4 == 0 ? "Flower" : "Grass" + (i % 3 == 0 ? "" : (i % 3 + 1).ToString());
                EnvironmentSpriteVisual.Create(art, position, art.StartsWith("Flower") ? 1.2f : 0.9f + i % 3 * 0.12f, group);
            }
            EnvironmentSpriteVisual.Create("Stump", new Vector3(-22, 0, -38), 1.6f, group);
            EnvironmentSpriteVisual.Create("Stump", new Vector3(31, 0, 37), 1.6f, group);
            // The cluster count and ring size follow the map side. Sides of 200 or more get 46
            // clusters, smaller maps 16. For side 200 the radius starts at 34 and grows 5.4 per
            // step up to 34 + 9 * 5.4 = 82.6.
            float sceneWorldSide = ThreeKingdomsMapController.WorldSide;
            int sceneScale = sceneWorldSide >= 200f ? 46 : 16;
            float sceneGoldenRadius = sceneWorldSide * 0.17f;
            float sceneGoldenStep = sceneWorldSide * 0.027f;
            for (int k = 0; k < sceneScale; k++)
            {
                float sceneGold = k * 137.50777f * Mathf.Deg2Rad;
                float sceneRadius = sceneGoldenRadius + (k % 10) * sceneGoldenStep;
                Vector3 sceneCenter = new Vector3(Mathf.Cos(sceneGold) * sceneRadius, 0f, Mathf.Sin(sceneGold) * sceneRadius);
                // Clusters whose centre lies within 24 units of either capital are dropped whole,
                // with no tree, understory or rock. Comparing squared lengths against 576 avoids a
                // square root.
                if ((sceneCenter - ThreeKingdomsMapController.PlayerCapitalCenter).sqrMagnitude < 24f * 24f || (sceneCenter - ThreeKingdomsMapController.EnemyCapitalCenter).sqrMagnitude < 24f * 24f) continue;
                string sceneArt = "Tree" + (k % 6 + 1);
                EnvironmentSpriteVisual.Create(sceneArt, sceneCenter, 4.9f + (k % 4) * 0.48f, group);
                // The understory sits 3.1 units from the tree at the tree's angle plus 1.7
                // radians. Every third cluster gets a bush and the others grass.
                Vector3 sceneUnderstory = sceneCenter + new Vector3(Mathf.Cos(sceneGold + 1.7f) * 3.1f, 0f, Mathf.Sin(sceneGold + 1.7f) * 3.1f);
                EnvironmentSpriteVisual.Create(k % 3 == 0 ? "Bush2" : "Grass2", sceneUnderstory, k % 3 == 0 ? 2.0f : 1.25f, group);
                // Only k = 0, 7, 14, ... add a rock, with even k giving Rock2 and odd k Rock3; for
                // example, k = 7 gives Rock3.
                if (k % 7 == 0) EnvironmentSpriteVisual.Create("Rock" + (k % 2 == 0 ? "2" : "3"), sceneCenter + new Vector3(-2.8f, 0f, 2.2f), 2.15f, group);
            }
            // Landmark sprites are placed in roughly mirrored pairs on both halves of the map.
            EnvironmentSpriteVisual.Create("VillageWell", new Vector3(-18f, 0f, -24f), 3.2f, group);
            EnvironmentSpriteVisual.Create("VillageWell", new Vector3(21f, 0f, 27f), 3.2f, group);
            EnvironmentSpriteVisual.Create("RoadShrine", new Vector3(-36f, 0f, 18f), 3.4f, group);
            EnvironmentSpriteVisual.Create("RoadShrine", new Vector3(39f, 0f, -21f), 3.4f, group);
            EnvironmentSpriteVisual.Create("SupplyCart", new Vector3(-28f, 0f, -31f), 2.8f, group);
            EnvironmentSpriteVisual.Create("RiceSheaves", new Vector3(30f, 0f, 33f), 2.4f, group);

            // V9.1 Three Kingdoms town dressing. These are small free-standing
            // details, not walls or combat obstructions.
            Vector3[] fenceCenters = { new Vector3(-25f, 0f, -18f), new Vector3(-19f, 0f, -18f), new Vector3(22f, 0f, 19f), new Vector3(28f, 0f, 19f) };
            // Each fence is one 5.4-wide rail plus five posts at x offsets -2.6, -1.3, 0, 1.3 and
            // 2.6, so the end posts sit just inside the rail's 2.7 half-length.
            foreach (Vector3 center in fenceCenters)
            {
                CreatePart(group, PrimitiveType.Cube, "Village Fence Rail", center + new Vector3(0f, 0.42f, 0f), new Vector3(5.4f, 0.1f, 0.1f), new Color(0.29f, 0.16f, 0.075f));
                for (int p = -2; p <= 2; p++)
                    CreatePart(group, PrimitiveType.Cylinder, "Village Fence Post", center + new Vector3(p * 1.3f, 0.34f, 0f), new Vector3(0.09f, 0.45f, 0.09f), new Color(0.25f, 0.13f, 0.055f));
            }
            Vector3[] lanterns = { new Vector3(-12f, 0f, -12f), new Vector3(12f, 0f, 12f), new Vector3(-34f, 0f, 33f), new Vector3(34f, 0f, -33f) };
            foreach (Vector3 lantern in lanterns)
            {
                // Unity's cylinder primitive is 2 units tall, so a Y scale of 1 centred at y = 1
                // makes a post from the ground to y = 2. The lantern hangs just below the top,
                // shifted 0.28 sideways.
                CreatePart(group, PrimitiveType.Cylinder, "Lantern Post", lantern + new Vector3(0f, 1f, 0f), new Vector3(0.09f, 1f, 0.09f), new Color(0.24f, 0.12f, 0.045f));
                CreatePart(group, PrimitiveType.Cube, "Hanging Lantern", lantern + new Vector3(0.28f, 1.72f, 0f), new Vector3(0.28f, 0.38f, 0.28f), new Color(0.72f, 0.19f, 0.07f));
            }
            // From here on, props are built from primitives in the root's local space; unlike the
            // sprites, they carry no collider.
            CreateVillageWell(group, new Vector3(-8f, 0f, 18f));
            CreateVillageWell(group, new Vector3(31f, 0f, -24f));
            CreateHandCart(group, new Vector3(-18f, 0f, 9f), 22f);
            CreateHandCart(group, new Vector3(24f, 0f, -7f), -35f);
            CreateTrainingYard(group, new Vector3(36f, 0f, 28f));
            CreateRoadsideStall(group, new Vector3(-31f, 0f, -26f));

            // V9.9. Living village adornment. These elements are deliberately
            // free-standing and non-solid.
            CreateRicePaddyV9(group, new Vector3(-42f, 0f, 7f), 8f, 6f);
            CreateRicePaddyV9(group, new Vector3(44f, 0f, -10f), 7f, 5f);
            CreateVillageGardenV9(group, new Vector3(-20f, 0f, 32f));
            CreateVillageGardenV9(group, new Vector3(20f, 0f, -31f));
            CreateWaysideShrineV9(group, new Vector3(5f, 0f, 42f));
            CreateSupplyStackV9(group, new Vector3(-36f, 0f, -5f));
            // Thirty road tiles go from (-58, -56) to (60, 57). Because f = i / 29, the first and
            // last tiles land exactly on the endpoints, about 5.6 units apart along the roughly
            // 163-unit diagonal.
            for (int i = 0; i < 30; i++)
            {
                float f = i / 29f;
                Vector3 p = Vector3.Lerp(new Vector3(-58f, 0.025f, -56f), new Vector3(60f, 0.025f, 57f), f);
                // A yaw of -47° turns each tile's 5-unit X side to about the road's heading. At y
                // = 0.025 the 0.04-thick slab sits just above the ground.
                CreatePart(group, PrimitiveType.Cube, "Village Road", p, new Vector3(5.0f, 0.04f, 4.2f), new Color(0.39f, 0.27f, 0.14f)).transform.localRotation = Quaternion.Euler(0f, -47f, 0f);
            }
        }

        /// <summary>
        /// The paddy is a mud slab with 7 furrow rows spaced depth / 7, each holding 11 stalks
        /// spaced width / 11, so 77 stalks in all. For an 8 by 6 paddy, rows fall every 0.857 and
        /// stalks every 0.727.
        /// </summary>
        private static void CreateRicePaddyV9(Transform group, Vector3 center, float width, float depth)
        {
            CreatePart(group, PrimitiveType.Cube, "Rice Paddy Mud", center + new Vector3(0f, 0.018f, 0f), new Vector3(width, 0.025f, depth), new Color(0.31f, 0.29f, 0.15f));
            for (int r = -3; r <= 3; r++)
            {
                float z = center.z + r * (depth / 7f);
                CreatePart(group, PrimitiveType.Cube, "Paddy Furrow", new Vector3(center.x, 0.038f, z), new Vector3(width * 0.92f, 0.018f, 0.1f), new Color(0.18f, 0.24f, 0.13f));
                for (int c = -5; c <= 5; c++)
                {
                    float x = center.x + c * (width / 11f);
                    CreatePart(group, PrimitiveType.Cylinder, "Rice Stalk", new Vector3(x, 0.24f, z), new Vector3(0.025f, 0.24f, 0.025f), new Color(0.38f, 0.50f, 0.11f));
                }
            }
            // s takes only -1 and 1, so two dikes sit at ±0.52 depth, just outside the mud's
            // half-depth edges.
            for (int s = -1; s <= 1; s += 2)
                CreatePart(group, PrimitiveType.Cube, "Paddy Dike", center + new Vector3(0f, 0.08f, s * depth * 0.52f), new Vector3(width * 1.04f, 0.12f, 0.2f), new Color(0.41f, 0.29f, 0.16f));
        }

        /// <summary>
        /// The garden is a 5 by 7 grid of 35 crop spheres spaced 0.48.
        /// </summary>
        private static void CreateVillageGardenV9(Transform group, Vector3 center)
        {
            CreatePart(group, PrimitiveType.Cube, "Village Garden Plot", center + new Vector3(0f, 0.02f, 0f), new Vector3(4.2f, 0.025f, 3.2f), new Color(0.29f, 0.25f, 0.14f));
            for (int r = -2; r <= 2; r++)
                for (int c = -3; c <= 3; c++)
                {
                    // In C#, -1 % 2 is -1, so negative odd sums still miss the == 0 test and the
                    // checkerboard holds across the negative indexes.
                    Color crop = (r + c) % 2 == 0 ? new Color(0.24f, 0.42f, 0.12f) : new Color(0.42f, 0.38f, 0.10f);
                    CreatePart(group, PrimitiveType.Sphere, "Garden Crop", center + new Vector3(c * 0.48f, 0.20f, r * 0.48f), new Vector3(0.25f, 0.20f, 0.25f), crop);
                }
        }

        private static void CreateWaysideShrineV9(Transform group, Vector3 center)
        {
            CreatePart(group, PrimitiveType.Cube, "Wayside Shrine Base", center + new Vector3(0f, 0.18f, 0f), new Vector3(1.4f, 0.28f, 1.15f), new Color(0.45f, 0.42f, 0.36f));
            CreatePart(group, PrimitiveType.Cube, "Wayside Shrine Tablet", center + new Vector3(0f, 0.75f, 0.02f), new Vector3(0.52f, 1.05f, 0.18f), new Color(0.47f, 0.38f, 0.25f));
            CreatePart(group, PrimitiveType.Cylinder, "Shrine Incense Pot", center + new Vector3(0f, 0.42f, -0.65f), new Vector3(0.20f, 0.18f, 0.20f), new Color(0.25f, 0.20f, 0.15f));
        }

        private static void CreateSupplyStackV9(Transform group, Vector3 center)
        {
            // Crates alternate depth through i % 2: i = -2..2 give 0, -1, 0, 1, 0. That staggers
            // the row at z offsets 0, -0.48, 0, 0.48, 0.
            for (int i = -2; i <= 2; i++)
                CreatePart(group, PrimitiveType.Cube, "Supply Crate", center + new Vector3(i * 0.52f, 0.28f, (i % 2) * 0.48f), new Vector3(0.46f, 0.46f, 0.46f), new Color(0.39f, 0.22f, 0.09f));
            CreatePart(group, PrimitiveType.Cylinder, "Supply Barrel", center + new Vector3(1.55f, 0.34f, -0.22f), new Vector3(0.32f, 0.42f, 0.32f), new Color(0.34f, 0.18f, 0.07f));
        }

        private static void CreateVillageWell(Transform group, Vector3 center)
        {
            // Ten stones lie on a 0.72-radius ring, 36° apart. Yawing each by -angle points its
            // local X side outward from the centre.
            for (int i = 0; i < 10; i++)
            {
                float angle = i * Mathf.PI * 2f / 10f;
                CreatePart(group, PrimitiveType.Cube, "Well Stone", center + new Vector3(Mathf.Cos(angle) * 0.72f, 0.24f, Mathf.Sin(angle) * 0.72f), new Vector3(0.42f, 0.42f, 0.34f), new Color(0.43f, 0.42f, 0.38f)).transform.localRotation = Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 0f);
            }
            // The posts stand at ±0.72, on the stone ring. The 2-unit cylinder scaled by 1.05
            // reaches 2.1, so the crossbeam at 1.9 lies below the post tops.
            CreatePart(group, PrimitiveType.Cylinder, "Well Post L", center + new Vector3(-0.72f, 1.05f, 0f), new Vector3(0.09f, 1.05f, 0.09f), Wood);
            CreatePart(group, PrimitiveType.Cylinder, "Well Post R", center + new Vector3(0.72f, 1.05f, 0f), new Vector3(0.09f, 1.05f, 0.09f), Wood);
            CreatePart(group, PrimitiveType.Cube, "Well Crossbeam", center + new Vector3(0f, 1.9f, 0f), new Vector3(1.65f, 0.12f, 0.12f), Wood);
        }

        private static void CreateHandCart(Transform group, Vector3 center, float yaw)
        {
            // The cart gets its own child transform so the yaw turns every part together; the
            // other prop helpers place parts straight into the group and can't be rotated as a
            // unit.
            Transform cart = new GameObject("Village Handcart").transform;
            cart.SetParent(group, false);
            cart.localPosition = center;
            cart.localRotation = Quaternion.Euler(0f, yaw, 0f);
            CreatePart(cart, PrimitiveType.Cube, "Cart Bed", new Vector3(0f, 0.48f, 0f), new Vector3(1.45f, 0.18f, 0.85f), new Color(0.34f, 0.18f, 0.07f));
            // wheel takes only -1 and 1. Rolling each cylinder 90° about Z lays its axis along X,
            // so the wheels stand upright at either side of the bed.
            for (int wheel = -1; wheel <= 1; wheel += 2)
                CreatePart(cart, PrimitiveType.Cylinder, "Cart Wheel", new Vector3(wheel * 0.76f, 0.34f, 0f), new Vector3(0.43f, 0.10f, 0.43f), Wood).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            CreatePart(cart, PrimitiveType.Cube, "Cart Handle", new Vector3(0f, 0.40f, -1.05f), new Vector3(0.12f, 0.12f, 1.65f), Wood);
        }

        /// <summary>
        /// Three dummies stand at x -1.35, 0 and 1.35, each with a crossbar at 1.05. The banner
        /// goes near one corner of the 6 by 5 ground slab.
        /// </summary>
        private static void CreateTrainingYard(Transform group, Vector3 center)
        {
            CreatePart(group, PrimitiveType.Cube, "Training Ground", center + new Vector3(0f, 0.025f, 0f), new Vector3(6f, 0.05f, 5f), new Color(0.43f, 0.31f, 0.19f));
            for (int i = -1; i <= 1; i++)
            {
                CreatePart(group, PrimitiveType.Cylinder, "Training Dummy", center + new Vector3(i * 1.35f, 0.8f, 0f), new Vector3(0.12f, 0.82f, 0.12f), Wood);
                CreatePart(group, PrimitiveType.Cube, "Dummy Arms", center + new Vector3(i * 1.35f, 1.05f, 0f), new Vector3(0.9f, 0.1f, 0.1f), Wood);
            }
            CreateBanner(group, center + new Vector3(-2.4f, 0.7f, 1.8f), new Color(0.50f, 0.10f, 0.055f));
        }

        private static void CreateRoadsideStall(Transform group, Vector3 center)
        {
            CreatePart(group, PrimitiveType.Cube, "Stall Counter", center + new Vector3(0f, 0.48f, 0f), new Vector3(2.4f, 0.22f, 0.85f), Wood);
            CreatePart(group, PrimitiveType.Cylinder, "Stall Post L", center + new Vector3(-1f, 1.15f, 0f), new Vector3(0.08f, 1.15f, 0.08f), Wood);
            CreatePart(group, PrimitiveType.Cylinder, "Stall Post R", center + new Vector3(1f, 1.15f, 0f), new Vector3(0.08f, 1.15f, 0.08f), Wood);
            CreatePart(group, PrimitiveType.Cube, "Stall Canopy", center + new Vector3(0f, 2.05f, 0f), new Vector3(2.65f, 0.12f, 1.25f), new Color(0.48f, 0.12f, 0.065f));
            // i % 2 is -1 for i = -1, so i = -1 and 1 take the green colour and -2, 0 and 2 the
            // yellow.
            for (int i = -2; i <= 2; i++)
                CreatePart(group, PrimitiveType.Sphere, "Stall Goods", center + new Vector3(i * 0.36f, 0.70f, -0.18f), Vector3.one * 0.22f, i % 2 == 0 ? new Color(0.58f, 0.44f, 0.12f) : new Color(0.30f, 0.42f, 0.13f));
        }

        /// <summary>
        /// The texture is loaded from Resources on each call. If either the texture or the renderer
        /// is null, the method returns with no change. Renderer.material gives this renderer its
        /// own material instance, tiled 16 by 16 and tinted white so the texture shows its own
        /// colours.
        /// </summary>
        public static void ApplyGroundTexture(Renderer renderer)
        {
            Texture2D texture = Resources.Load<Texture2D>("RtsGround");
            if (texture == null || renderer == null) return;
            renderer.material.mainTexture = texture;
            renderer.material.mainTextureScale = new Vector2(16f, 16f);
            renderer.material.color = Color.white;
        }

        /// <summary>
        /// The group's scale is the inverse of the root's, so children get a net unit scale. For
        /// example, a root scale of 3 gives a group scale of 1/3. Every root scale component must
        /// be non-zero.
        /// </summary>
        private static Transform CreateGroup(GameObject root, string name)
        {
            GameObject group = new GameObject(name);
            group.transform.SetParent(root.transform, false);
            // The world root carries its scene-wide scale. A compensating scale on
            // each child keeps detailed visuals proportional on large new maps.
            Vector3 s = root.transform.localScale;
            group.transform.localScale = new Vector3(1f / s.x, 1f / s.y, 1f / s.z);
            return group.transform;
        }

        /// <summary>
        /// worldScale is written as localScale, so it only matches world size when the parent chain
        /// has unit scale, as the ambient root or a CreateGroup group provides. If
        /// GetSharedPrimitiveMaterialV98 returns null, the primitive's default material is kept.
        /// </summary>
        private static GameObject CreatePart(Transform parent, PrimitiveType primitive, string name, Vector3 localPosition, Vector3 worldScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(primitive);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = worldScale;
            // Object.Destroy takes effect at the end of the frame, so the collider still exists
            // for the rest of the current frame.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            Renderer rendererForPart = part.GetComponent<Renderer>();
            if (rendererForPart != null)
            {
                // V9.8: decorative markings share one material per colour.
                Material sharedMaterial = GetSharedPrimitiveMaterialV98(color);
                if (sharedMaterial != null) rendererForPart.sharedMaterial = sharedMaterial;
                rendererForPart.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rendererForPart.receiveShadows = false;
            }
            return part;
        }

        /// <summary>
        /// The two slabs sit at ±0.22 of the width, 0.58 of the height up, tilted ±24° about Z, and
        /// extend 0.6 past the depth for overhang. For a size of (4, 3, 3): y = 1.74, x = ±0.88,
        /// and each slab is 2.32 wide by 3.6 deep.
        /// </summary>
        private static void CreateRoof(Transform group, Vector3 size, Color color)
        {
            // A two-plane roof reads as a compact house from the isometric camera.
            float y = size.y * 0.58f;
            CreatePart(group, PrimitiveType.Cube, "Roof Left", new Vector3(-size.x * 0.22f, y, 0f), new Vector3(size.x * 0.58f, 0.28f, size.z + 0.6f), color).transform.localRotation = Quaternion.Euler(0f, 0f, 24f);
            CreatePart(group, PrimitiveType.Cube, "Roof Right", new Vector3(size.x * 0.22f, y, 0f), new Vector3(size.x * 0.58f, 0.28f, size.z + 0.6f), color).transform.localRotation = Quaternion.Euler(0f, 0f, -24f);
        }

        /// <summary>
        /// The ring sits 0.28 of the width to the right and 0.11 toward -Z, past the door's 0.08
        /// half-thickness, so it stands out from the front face.
        /// </summary>
        private static void CreateDoor(Transform group, Vector3 position, float width, float height)
        {
            CreatePart(group, PrimitiveType.Cube, "Door", position, new Vector3(width, height, 0.16f), Wood);
            CreatePart(group, PrimitiveType.Sphere, "Door Ring", position + new Vector3(width * 0.28f, 0f, -0.11f), Vector3.one * 0.12f, new Color(0.85f, 0.65f, 0.20f));
        }

        /// <summary>
        /// The pole spans -0.325 to 0.925 above position. The 0.65-tall flag centred at 0.60 spans
        /// 0.275 to 0.925, so both top edges line up.
        /// </summary>
        private static void CreateBanner(Transform group, Vector3 position, Color color)
        {
            CreatePart(group, PrimitiveType.Cube, "Banner Pole", position + Vector3.up * 0.30f, new Vector3(0.08f, 1.25f, 0.08f), Wood);
            CreatePart(group, PrimitiveType.Cube, "Banner", position + new Vector3(0.28f, 0.60f, 0f), new Vector3(0.55f, 0.65f, 0.08f), color);
        }

        /// <summary>
        /// Five crenels per side are centred at -0.4 to 0.4 of the width, each 0.12 of the width
        /// wide, leaving 0.08-width gaps. For a width of 10: centres at -4, -2, 0, 2, 4, each 1.2
        /// wide, at ±0.48 depth.
        /// </summary>
        private static void CreateBattlements(Transform group, float width, float y, float depth, Color color)
        {
            for (int i = -2; i <= 2; i++)
            {
                float x = i * width * 0.20f;
                CreatePart(group, PrimitiveType.Cube, "Front Crenel", new Vector3(x, y, -depth * 0.48f), new Vector3(width * 0.12f, 0.5f, 0.4f), color);
                CreatePart(group, PrimitiveType.Cube, "Back Crenel", new Vector3(x, y, depth * 0.48f), new Vector3(width * 0.12f, 0.5f, 0.4f), color);
            }
        }

        /// <summary>
        /// The four towers stand at the ±0.43 corners of size. Because the cylinder is 2 units
        /// tall, scaling by 0.62 of size.y makes each tower 1.24 times the building height, centred
        /// at y = 0.2.
        /// </summary>
        private static void CreateCornerTowers(Transform group, Vector3 size, Color color)
        {
            float x = size.x * 0.43f, z = size.z * 0.43f;
            CreatePart(group, PrimitiveType.Cylinder, "Tower A", new Vector3(x, 0.2f, z), new Vector3(1.15f, size.y * 0.62f, 1.15f), color);
            CreatePart(group, PrimitiveType.Cylinder, "Tower B", new Vector3(-x, 0.2f, z), new Vector3(1.15f, size.y * 0.62f, 1.15f), color);
            CreatePart(group, PrimitiveType.Cylinder, "Tower C", new Vector3(x, 0.2f, -z), new Vector3(1.15f, size.y * 0.62f, 1.15f), color);
            CreatePart(group, PrimitiveType.Cylinder, "Tower D", new Vector3(-x, 0.2f, -z), new Vector3(1.15f, size.y * 0.62f, 1.15f), color);
        }

        /// <summary>
        /// The blade leans -18° about Z. The guard sits 0.15 below and 0.1 left of the position,
        /// under the blade's centre at +0.32.
        /// </summary>
        private static void CreateSword(Transform group, Vector3 position)
        {
            CreatePart(group, PrimitiveType.Cube, "Sword Blade", position + Vector3.up * 0.32f, new Vector3(0.11f, 0.95f, 0.08f), new Color(0.72f, 0.78f, 0.84f)).transform.localRotation = Quaternion.Euler(0f, 0f, -18f);
            CreatePart(group, PrimitiveType.Cube, "Sword Guard", position - new Vector3(0.1f, 0.15f, 0f), new Vector3(0.42f, 0.1f, 0.12f), new Color(0.80f, 0.62f, 0.18f));
        }

        /// <summary>
        /// The upper limb leans -24° and the lower +24°, mirrored about the position, giving the
        /// bow its curved outline.
        /// </summary>
        private static void CreateBow(Transform group, Vector3 position)
        {
            CreatePart(group, PrimitiveType.Cylinder, "Bow Upper", position + Vector3.up * 0.28f, new Vector3(0.06f, 0.48f, 0.06f), Wood).transform.localRotation = Quaternion.Euler(0f, 0f, -24f);
            CreatePart(group, PrimitiveType.Cylinder, "Bow Lower", position - Vector3.up * 0.28f, new Vector3(0.06f, 0.48f, 0.06f), Wood).transform.localRotation = Quaternion.Euler(0f, 0f, 24f);
        }
    }
}
