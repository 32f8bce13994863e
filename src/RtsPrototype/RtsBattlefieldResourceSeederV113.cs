using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V113 battlefield resource seeder: the resource source of the runtime multi-map battlefields
    /// (RtsBootstrap suppresses the legacy clusters in its favour). Once, in Start, it gives every
    /// faction capital of the passage graph the fields of its faction layout
    /// (RtsFactionBattlefieldLayout: gold, stone, tin, iron and silver mines, trees, food patches and
    /// huntables) under one root per region tagged with RtsBattlefieldResourceRegionV113, each node
    /// carrying its RtsResourceFieldIdentityV131. The fields stand on two rings (140 and 190 units)
    /// around the city centre, leaving clear the 60° facing CENTRAL where the road leaves the city;
    /// trees stand in groves of up to six.
    /// </summary>
    public sealed class RtsBattlefieldResourceSeederV113 : MonoBehaviour
    {
        sealed class Field { public ResourceType Type; public string Kind, Name; public int Amount, Trees; }

        void Start()
        {
            var graph = RtsMultiMapPassageController.Instance;
            if (!RtsMatchSetup.IsMultiMapMode || graph == null) return;
            int regions = 0, nodes = 0;
            foreach (var r in graph.Regions)
            {
                if (r == null || !RtsFactionBattlefieldLayout.TryResolveRegionFaction(r.Id, out RtsFaction faction, out int _)) continue;
                string rootName = "V113 Battlefield Resources • " + r.Id;
                if (GameObject.Find(rootName) != null) continue;
                var root = new GameObject(rootName);
                root.AddComponent<RtsBattlefieldResourceRegionV113>().RegionId = r.Id;
                Vector3 city = RtsFactionBattlefieldLayout.ResolveCityCenter(r.Id, r.Center);
                if (RtsBattlefieldRuntimeBindingV43.Instance != null) city = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(r.Id, city);
                nodes += Seed(root.transform, city, Fields(RtsFactionBattlefieldLayout.Get(faction)));
                regions++;
            }
            Debug.Log($"[Resources V113] battlefield resources seeded • regions={regions} • nodes={nodes}");
        }

        static List<Field> Fields(RtsFactionBattlefieldLayout.Layout l)
        {
            var fields = new List<Field>();
            void Add(int count, ResourceType type, string kind, string name, int amount) { for (int i = 0; i < count; i++) fields.Add(new Field { Type = type, Kind = kind, Name = name, Amount = amount }); }
            Add(l.Gold, ResourceType.Gold, "gold_mine", "Mỏ Vàng", 2500);
            Add(l.Stone, ResourceType.Stone, "stone_quarry", "Mỏ Đá", 2500);
            Add(l.Tin, ResourceType.Stone, "tin_mine", "Mỏ Thiếc", 2000);
            Add(l.Iron, ResourceType.Iron, "iron_mine", "Mỏ Sắt", 2500);
            Add(l.Silver, ResourceType.Silver, "silver_mine", "Mỏ Bạc", 2000);
            Add(l.FoodPatches, ResourceType.Food, string.Empty, "Ruộng Lương", 1200);
            Add(l.Huntables, ResourceType.Food, string.Empty, "Bãi Săn", 600);
            for (int left = Mathf.Max(0, l.Trees); left > 0; left -= 6) fields.Add(new Field { Type = ResourceType.Wood, Kind = string.Empty, Name = "Rừng", Amount = 300, Trees = Mathf.Min(6, left) });
            return fields;
        }

        static int Seed(Transform root, Vector3 city, List<Field> fields)
        {
            if (fields.Count == 0) return 0;
            // Bearing of CENTRAL (the world origin) seen from the city; the 60° around it stay free.
            float toCentral = Mathf.Atan2(-city.x, -city.z);
            float arc = 300f * Mathf.Deg2Rad;
            int nodes = 0;
            for (int i = 0; i < fields.Count; i++)
            {
                var f = fields[i];
                float a = toCentral + 30f * Mathf.Deg2Rad + arc * (i + 0.5f) / fields.Count;
                float radius = i % 2 == 0 ? 140f : 190f;
                Vector3 spot = city + new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius);
                if (f.Type != ResourceType.Wood) { Create(root, f, f.Name + " " + (i + 1), spot); nodes++; continue; }
                for (int t = 0; t < f.Trees; t++)
                {
                    float ta = t * 2.3999631f;
                    Create(root, f, f.Name + " " + (i + 1) + "." + (t + 1), spot + new Vector3(Mathf.Cos(ta) * 4.5f, 0f, Mathf.Sin(ta) * 4.5f));
                    nodes++;
                }
            }
            return nodes;
        }

        static void Create(Transform root, Field f, string name, Vector3 ground)
        {
            bool wood = f.Type == ResourceType.Wood, food = f.Type == ResourceType.Food;
            var go = GameObject.CreatePrimitive(wood ? PrimitiveType.Cylinder : food ? PrimitiveType.Sphere : PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(root, true);
            go.transform.position = ground + Vector3.up * (wood ? 1.45f : food ? 0.8f : 1f);
            go.transform.localScale = wood ? new Vector3(2.4f, 1.6f, 2.4f) : food ? new Vector3(2.6f, 1.5f, 2.6f) : new Vector3(3.2f, 2.2f, 3.2f);
            go.AddComponent<ResourceNode>().Initialize(f.Type, f.Amount, Tint(f));
            go.AddComponent<RtsResourceFieldIdentityV131>().Configure(f.Kind, f.Name, string.Empty);
            ResourceWorldSpriteVisual.Attach(go, f.Type, false);
            ThreeKingdomsWorldVisualV2.DecorateResource(go, f.Type);
            ThreeKingdomsWorldVisualV2.DecorateOreV153(go, f.Kind);
        }

        static Color Tint(Field f)
        {
            switch (f.Kind ?? string.Empty)
            {
                case "gold_mine": return new Color(0.92f, 0.66f, 0.08f);
                case "silver_mine": return new Color(0.78f, 0.80f, 0.84f);
                case "iron_mine": return new Color(0.36f, 0.36f, 0.40f);
                case "tin_mine": return new Color(0.55f, 0.60f, 0.62f);
                case "stone_quarry": return new Color(0.50f, 0.48f, 0.44f);
                default: return f.Type == ResourceType.Wood ? new Color(0.13f, 0.39f, 0.12f) : new Color(0.64f, 0.25f, 0.38f);
            }
        }
    }
}
