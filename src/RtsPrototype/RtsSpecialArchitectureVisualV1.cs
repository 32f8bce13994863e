/*
 * Static factory for the special palace castle and battlefield camp visuals. Each is built from
 * three prefab levels loaded from Resources, instanced under a new root and wired into a
 * cross-fading LODGroup, with colliders stripped and shadow and probe use reduced on the lower
 * levels. After building, both visuals are tinted by owner. The tint reaches only renderers whose
 * object names contain "Banner" or "Flag", and it uses a per-renderer MaterialPropertyBlock. The
 * castle also gets a child of plain box geometry, added once per root.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RtsPrototype
{
    public static class RtsSpecialArchitectureVisualV1
    {
        public const int PalaceCastleFootprintCells = 10;
        public const int BattlefieldCampFootprintCells = 6;

        /// <summary>
        /// Prefix only; CreateLodVisual appends "0", "1" and "2" to load the three levels.
        /// </summary>
        private const string PalacePath = "MT_RTS_3D/SpecialArchitecture/PalaceCastle10x10/MT_PalaceCastle_10x10_V1_LOD";
        private const string CampPath = "MT_RTS_3D/SpecialArchitecture/BattlefieldCamp6x6/MT_BattlefieldCamp_6x6_V1_LOD";

        public static GameObject CreatePalaceCastle10x10(Transform parent, string ownerCode = "neutral")
        {
            GameObject visual = CreateLodVisual(
                parent,
                "Special Palace Castle 10x10",
                PalacePath,
                lod0Threshold: 0.42f,
                lod1Threshold: 0.18f,
                lod2Threshold: 0.035f);

            // A null result means the parent was null or the level-0 prefab failed to load.
            if (visual != null)
            {
                // Tinting runs before the upgrade is added, so the upgrade's "Faction Banner" box
                // is not reached by the property block and gets its colour from its own material
                // instead.
                ApplyFactionTint(visual.transform, ownerCode);
                AddXiangyangPresentationUpgrade(visual.transform, ownerCode);
            }

            return visual;
        }

        // Adds decorative geometry only: corner towers, an imperial gate, hall
        // roofs, an emblem and a faction banner, all without colliders.
        private static void AddXiangyangPresentationUpgrade(Transform root, string ownerCode)
        {
            // The child-name check makes repeated calls on the same root add the geometry only
            // once.
            if (root == null || root.Find("Xiangyang Presentation Upgrade V2") != null) return;

            Transform upgrade = new GameObject("Xiangyang Presentation Upgrade V2").transform;
            upgrade.SetParent(root, false);
            // Unlike ApplyFactionTint, this calls ColorFor for "neutral" too, rather than using
            // the fixed neutral brown.
            Color faction = FactionVisualRegistry.ColorFor(ownerCode);

            // Four new materials are created per call and shared among the boxes through
            // sharedMaterial.
            Material stone = new Material(Shader.Find("Standard")) { color = new Color(0.24f, 0.20f, 0.16f, 1f) };
            Material red = new Material(Shader.Find("Standard")) { color = new Color(0.28f, 0.055f, 0.035f, 1f) };
            Material gold = new Material(Shader.Find("Standard")) { color = new Color(0.72f, 0.48f, 0.16f, 1f) };
            Material factionMaterial = new Material(Shader.Find("Standard")) { color = faction };

            // Four towers at (±18, ±18); each is 14 tall and centred at y 7, so they stand on the
            // root's ground plane.
            float[] sx = { -18f, 18f };
            float[] sz = { -18f, 18f };
            for (int x = 0; x < sx.Length; x++)
                for (int z = 0; z < sz.Length; z++)
                    AddBox(upgrade, "Corner Tower", new Vector3(sx[x], 7f, sz[z]), new Vector3(7f, 14f, 7f), stone);

            // The gate, roof, emblem and banner line up on the -z side, with the emblem at z -25
            // in front of the gate face and the banner above the gate roof.
            AddBox(upgrade, "Imperial Gate", new Vector3(0f, 5f, -22f), new Vector3(18f, 10f, 5f), stone);
            AddBox(upgrade, "Gate Roof", new Vector3(0f, 12f, -22f), new Vector3(21f, 2f, 8f), red);
            AddBox(upgrade, "Central Hall", new Vector3(0f, 5f, 5f), new Vector3(24f, 10f, 18f), stone);
            AddBox(upgrade, "Central Hall Roof", new Vector3(0f, 12f, 5f), new Vector3(29f, 2f, 22f), red);
            AddBox(upgrade, "Jingzhou Emblem", new Vector3(0f, 9f, -25f), new Vector3(5f, 5f, 0.5f), gold);
            AddBox(upgrade, "Faction Banner", new Vector3(0f, 17f, -22f), new Vector3(5f, 7f, 0.35f), factionMaterial);
        }

        private static void AddBox(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.transform.localScale = scale;
            Collider collider = box.GetComponent<Collider>();
            if (collider != null) Object.Destroy(collider);
            Renderer renderer = box.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
        }

        public static GameObject CreateBattlefieldCamp6x6(Transform parent, string ownerCode = "neutral")
        {
            GameObject visual = CreateLodVisual(
                parent,
                "Special Battlefield Camp 6x6",
                CampPath,
                lod0Threshold: 0.38f,
                lod1Threshold: 0.16f,
                lod2Threshold: 0.032f);

            if (visual != null)
                ApplyFactionTint(visual.transform, ownerCode);

            return visual;
        }

        public static void ApplyFactionTint(Transform visualRoot, string ownerCode)
        {
            if (visualRoot == null)
                return;

            // Fixed brown used when the owner code is null, blank or "neutral" (ignoring case).
            Color faction = new Color(0.42f, 0.36f, 0.28f, 1f);
            if (!string.IsNullOrWhiteSpace(ownerCode) &&
                !string.Equals(ownerCode, "neutral", System.StringComparison.OrdinalIgnoreCase))
            {
                faction = FactionVisualRegistry.ColorFor(ownerCode);
            }

            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Passing true includes inactive children, so hidden LOD levels are tinted as well.
            Renderer[] renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;

                string name = renderer.gameObject.name ?? string.Empty;
                bool factionMarker =
                    name.IndexOf("Banner", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Flag", System.StringComparison.OrdinalIgnoreCase) >= 0;

                if (!factionMarker) continue;

                // Reading the renderer's current block first keeps any other overrides it already
                // carries. Clearing it afterwards stops values carrying over to the next renderer.
                renderer.GetPropertyBlock(block);
                // Both names are set so the tint applies whether the shader exposes _Color or
                // _BaseColor.
                block.SetColor("_Color", faction);
                block.SetColor("_BaseColor", faction);
                renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }

        private static GameObject CreateLodVisual(
            Transform parent,
            string name,
            string resourcePrefix,
            float lod0Threshold,
            float lod1Threshold,
            float lod2Threshold)
        {
            if (parent == null)
                return null;

            GameObject[] sources =
            {
                Resources.Load<GameObject>(resourcePrefix + "0"),
                Resources.Load<GameObject>(resourcePrefix + "1"),
                Resources.Load<GameObject>(resourcePrefix + "2")
            };

            // Nothing is created if level 0 is missing; a missing level 1 or 2 falls back to a
            // copy of the level-0 prefab.
            if (sources[0] == null)
                return null;

            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;

            Renderer[][] renderers = new Renderer[3][];
            for (int lod = 0; lod < 3; lod++)
            {
                GameObject instance = Object.Instantiate(
                    sources[lod] != null ? sources[lod] : sources[0],
                    root.transform,
                    false);

                instance.name = "LOD" + lod;

                Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
                for (int c = 0; c < colliders.Length; c++)
                    Object.Destroy(colliders[c]);

                renderers[lod] = instance.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers[lod].Length; r++)
                {
                    // Only level 0 casts shadows, and levels 0 and 1 receive them.
                    renderers[lod][r].shadowCastingMode =
                        lod == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                    renderers[lod][r].receiveShadows = lod <= 1;

                    // Light and reflection probes are disabled from LOD1 onwards.
                    if (lod >= 1)
                    {
                        renderers[lod][r].lightProbeUsage = LightProbeUsage.Off;
                        renderers[lod][r].reflectionProbeUsage = ReflectionProbeUsage.Off;
                    }
                }
            }

            LODGroup group = root.AddComponent<LODGroup>();
            group.fadeMode = LODFadeMode.CrossFade;
            group.animateCrossFading = true;

            // Thresholds are fractions of screen height. For the castle: above 0.42 shows LOD0,
            // 0.18 to 0.42 shows LOD1, 0.035 to 0.18 shows LOD2, and below 0.035 it is culled.
            // Fade widths shrink with each level.
            LOD p0 = new LOD(lod0Threshold, renderers[0]) { fadeTransitionWidth = 0.075f };
            LOD p1 = new LOD(lod1Threshold, renderers[1]) { fadeTransitionWidth = 0.055f };
            LOD p2 = new LOD(lod2Threshold, renderers[2]) { fadeTransitionWidth = 0.035f };

            group.SetLODs(new[] { p0, p1, p2 });
            // Bounds are recalculated after the LODs are assigned so the screen-size tests match
            // the instanced geometry.
            group.RecalculateBounds();
            return root;
        }
    }
}
