/*
 * Recolors female soldier models per faction. It splits the body mesh's five submeshes into ten by
 * where each triangle sits, assigns a ten-material palette whose slot 7 carries the faction color,
 * and tints named accessory renderers through property blocks. RtsFemaleFactionTintV4, attached by
 * Bind, resolves the color in each LateUpdate from the owning unit's faction and calls Apply only
 * when that color changes. Remapped meshes, palettes and portraits are cached in static
 * dictionaries, so they persist and are shared by every model that uses the same source mesh,
 * color or role/faction pair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public static class RtsFemaleUnitPaletteV4
    {
        private const int PaletteSize = 10;
        /// <summary>
        /// Maps each source mesh to its remapped clone; entries are never removed.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> ColoredMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Keyed by Color32, so colors that round to the same 8-bit channels share one palette.
        /// </summary>
        private static readonly Dictionary<Color32, Material[]> Palettes = new Dictionary<Color32, Material[]>();
        private static readonly string[] BaseHex = { "C49A63", "75503F", "E8B58D", "B54E2E", "CBDED9", "D98F99", "E18A36", "FFFFFF", "D9C8AB", "CB9556" };
        private static readonly Dictionary<string, Texture2D> Portraits = new Dictionary<string, Texture2D>();
        public static bool IsFemale(RtsUnitRole role)
        {
            return role == RtsUnitRole.FemaleSwordsman || role == RtsUnitRole.FemalePikeman || role == RtsUnitRole.FemaleArcher;
        }
        public static RtsFaction GetFaction(RtsUnit owner)
        {
            // A non-player unit with a negative slot index uses slot 1. A null owner or a player
            // unit takes the controller's current faction, or slot 0 when no controller exists.
            return owner != null && owner.Team != RtsTeam.Player
                ? RtsMatchSetup.GetFactionSlot(owner.ForceSlotIndexV4 >= 0 ? owner.ForceSlotIndexV4 : 1)
                : (FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsMatchSetup.GetFactionSlot(0));
        }
        public static Texture2D GetPortrait(RtsUnitRole role, RtsFaction faction)
        {
            if (!IsFemale(role))
                return null;
            // For example, role value 3 with faction value 2 gives the key "3_2", which is also
            // the resource file name.
            string key = ((int)role) + "_" + ((int)faction);
            if (Portraits.TryGetValue(key, out Texture2D cached))
                return cached;
            Texture2D texture = Resources.Load<Texture2D>("Portraits/FemaleV4/" + key);
            // A null result is cached as well, so a missing asset is not looked up again.
            Portraits[key] = texture;
            return texture;
        }
        public static Color ResolveColor(GameObject model, Color fallback)
        {
            RtsUnit owner = model.GetComponentInParent<RtsUnit>();
            if (owner == null)
                return fallback;
            var profile = FactionDataCatalogV63.Get(GetFaction(owner));
            return profile != null ? profile.primary : fallback;
        }
        public static void Apply(GameObject model, Color factionColor)
        {
            if (model == null) return;
            Material[] palette = GetPalette(factionColor);
            foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh source = renderer.sharedMesh;
                if (source == null || renderer.name.IndexOf("Female_Soldier_Body", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                Mesh colored = GetColoredMesh(source);
                renderer.sharedMesh = colored;
                // A source mesh returned unchanged still has five submeshes, so its existing
                // materials are left in place.
                if (colored.subMeshCount == PaletteSize)
                    renderer.sharedMaterials = palette;
            }
            // Shield, bow grip and spear tassel take the faction color directly.
            var block = new MaterialPropertyBlock();
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                string childName = renderer.name;
                if (childName != "Shield" && childName != "Bow Grip" && childName != "Spear Tassel") continue;
                // Reading the current block first keeps any other per-renderer overrides. Both
                // _BaseColor and _Color are set so that either shader naming picks up the tint.
                renderer.GetPropertyBlock(block);
                block.SetColor("_BaseColor", factionColor);
                block.SetColor("_Color", factionColor);
                renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }
        public static void Bind(GameObject model, Color fallback)
        {
            RtsFemaleFactionTintV4 bridge = model.GetComponent<RtsFemaleFactionTintV4>();
            if (bridge == null)
                bridge = model.AddComponent<RtsFemaleFactionTintV4>();
            bridge.Initialize(fallback);
        }
        private static Material[] GetPalette(Color color)
        {
            Color32 key = color;
            if (Palettes.TryGetValue(key, out Material[] cached))
                return cached;
            var materials = new Material[PaletteSize];
            for (int i = 0; i < materials.Length; i++)
            {
                ColorUtility.TryParseHtmlString("#" + BaseHex[i], out Color baseColor);
                // Slot 7 is the one palette entry replaced by the faction color; the other nine
                // keep their fixed base colors.
                if (i == 7) baseColor = color;
                materials[i] = RtsVisualFactory.GetSharedPrimitiveMaterialV98(baseColor);
            }
            Palettes[key] = materials;
            return materials;
        }
        private static Mesh GetColoredMesh(Mesh source)
        {
            // A mesh already carrying the suffix is a remapped clone, so Apply can run again on
            // the same renderer without remapping twice.
            if (source.name.EndsWith("_FemalePaletteV4", StringComparison.Ordinal))
                return source;
            // The null check also catches a cached clone that Unity has destroyed, which then gets
            // rebuilt.
            if (ColoredMeshes.TryGetValue(source, out Mesh cached) && cached != null)
                return cached;
            // The remap reads vertex data, so the mesh must be readable and
            // carry the expected five submeshes.
            if (!source.isReadable || source.subMeshCount != 5)
            {
                Debug.LogWarning("[Female V4] Palette requires the supplied readable five-material female FBX. Reimport its .meta file.");
                return source;
            }
            Vector3[] vertices = source.vertices;
            Bounds bounds = source.bounds;
            // Height is measured along whichever of y or z is longer, and depth along the other
            // one. Side is always measured along x. All three are divided by the long extent, and
            // the 0.001 floor prevents division by zero.
            int longAxis = bounds.size.z > bounds.size.y ? 2 : 1;
            int sideAxis = longAxis == 2 ? 1 : 2;
            float scaleLength = Mathf.Max(0.001f, bounds.size[longAxis]);
            var destinations = new List<int>[PaletteSize];
            for (int i = 0; i < PaletteSize; i++) destinations[i] = new List<int>();
            for (int sub = 0; sub < source.subMeshCount; sub++)
            {
                int[] triangles = source.GetTriangles(sub);
                for (int cursor = 0; cursor < triangles.Length; cursor += 3)
                {
                    Vector3 center = (vertices[triangles[cursor]] + vertices[triangles[cursor + 1]] + vertices[triangles[cursor + 2]]) / 3f;
                    // Example: with bounds.min on z at 0 and a z size of 2, a centroid at z 0.1
                    // gives a height of 0.05. A submesh 1 triangle at that height goes to slot 9.
                    float height = (center[longAxis] - bounds.min[longAxis]) / scaleLength;
                    float side = Mathf.Abs(center.x - bounds.center.x) / scaleLength;
                    float depth = Mathf.Abs(center[sideAxis] - bounds.center[sideAxis]) / scaleLength;
                    // Triangles from submeshes 0, 3 and 4, and any unmatched triangles from 1 and
                    // 2, keep their original index.
                    int destination = sub;
                    if (sub == 1)
                    {
                        if (height < 0.09f) destination = 9;
                        else if (height < 0.15f) destination = 8;
                        else if (height > 0.36f && height < 0.59f && side > 0.055f) destination = 7;
                    }
                    else if (sub == 2)
                    {
                        if (height > 0.724f && height < 0.846f && side < 0.078f) destination = 5;
                        else if (height > 0.44f && height < 0.645f && depth > 0.06f) destination = 6;
                    }
                    destinations[destination].Add(triangles[cursor]);
                    destinations[destination].Add(triangles[cursor + 1]);
                    destinations[destination].Add(triangles[cursor + 2]);
                }
            }
            Mesh colored = UnityEngine.Object.Instantiate(source);
            colored.name = source.name + "_FemalePaletteV4";
            colored.subMeshCount = PaletteSize;
            // Bounds are not recalculated here; the source bounds are copied back afterwards.
            for (int i = 0; i < PaletteSize; i++) colored.SetTriangles(destinations[i], i, false);
            colored.bounds = source.bounds;
            ColoredMeshes[source] = colored;
            return colored;
        }
    }
    public sealed class RtsFemaleFactionTintV4 : MonoBehaviour
    {
        private Color fallback;
        private Color32 applied;
        private bool initialized;
        /// <summary>
        /// Clearing initialized makes the next LateUpdate apply the tint even when the color is
        /// unchanged.
        /// </summary>
        public void Initialize(Color color) { fallback = color; initialized = false; }
        private void LateUpdate()
        {
            Color32 current = RtsFemaleUnitPaletteV4.ResolveColor(gameObject, fallback);
            // Colors are compared as Color32, matching the palette cache's precision, so tiny
            // float differences do not trigger a reapply.
            if (initialized && current.Equals(applied)) return;
            RtsFemaleUnitPaletteV4.Apply(gameObject, current);
            applied = current;
            initialized = true;
        }
    }
}
