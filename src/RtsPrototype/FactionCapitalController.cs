/*
 * Keeps one capital for each of wei, shu and wu, created on demand by EnsureCapitals, which runs
 * every frame and before every public read. In multi-map mode a capital is only a strategic
 * record. Otherwise it is also built from primitive walls, keep, roof and banner under a root
 * tagged with the faction. Every 20 seconds TickEconomy grows food and gold, scaled down by threat
 * and weak supply routes, and turns food into garrison. Every frame RefreshThreat marks a capital
 * threatened while a hostile battle agent is near its center.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionCapitalController : MonoBehaviour
    {
        /// <summary>
        /// Mutable state for one capital. TickEconomy caps food at 500 and gold at 400 and grows
        /// garrison to at most 20, and the GameObject fields stay null in multi-map mode.
        /// </summary>
        public sealed class Capital
        {
            public GameObject root, gate, keep, banner;
            public Vector3 center, exit;
            public string faction = "";
            public string name = "";
            public float food = 180f, gold = 120f;
            public int garrison = 10;
            public float recruitProgress;
            public bool underThreat;
        }

        public static FactionCapitalController Instance { get; private set; }
        private readonly Dictionary<string, Capital> capitals = new Dictionary<string, Capital>(System.StringComparer.OrdinalIgnoreCase);
        private float nextEconomy;

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { EnsureCapitals(); }

        private void Update()
        {
            EnsureCapitals();
            if (Time.time >= nextEconomy) { nextEconomy = Time.time + 20f; TickEconomy(); }
            foreach (Capital c in capitals.Values) RefreshThreat(c);
        }

        private void EnsureCapitals()
        {
            foreach (string f in new[] { "wei", "shu", "wu" })
                if (!capitals.ContainsKey(f)) CreateCapital(f);
        }

        private void CreateCapital(string faction)
        {
            Vector3 p = CapitalPosition(faction);
            // ExitOffset returns zero, so exit starts equal to center, and only the visual branch
            // below moves it.
            Capital c = new Capital { faction = faction, name = CapitalName(faction), center = p, exit = p + ExitOffset(faction) };

            // Multi-map mode registers ownership and the record but spawns no GameObjects, so
            // root, keep and banner remain null.
            if (RtsMatchSetup.IsMultiMapMode)
            {
                capitals[faction] = c;
                StrategicFactionOwnershipController.Instance?.SetOwner("capital_" + faction, faction);
                Debug.Log($"[CapitalAuthority V62] strategic-only capital • faction={faction} • visualSpawn=OFF • center={p}");
                return;
            }

            GameObject root = new GameObject("Faction Capital " + FactionVisualRegistry.ShortName(faction) + " • " + c.name);
            root.transform.position = p;
            root.AddComponent<FactionIdentity>().SetFaction(faction);
            c.root = root;
            Color color = FactionVisualRegistry.ColorFor(faction);

            // Thành cổ có cung gate ở phía bản đồ để nối phòng thủ và supply.
            for (int i = 0; i < 12; i++)
            {
                // Twelve wall segments are placed 30 degrees apart at radius 7 around the center.
                float ang = Mathf.PI * 2f * i / 12f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // A segment is skipped when its direction lies within about 44 degrees of the
                // direction to the world center. That leaves a gap of two or three segments facing
                // the map center.
                if (Vector3.Dot(dir, (ThreeKingdomsMapController.WorldCenter - p).normalized) > 0.72f) continue; // mở cổng
                GameObject w = GameObject.CreatePrimitive(PrimitiveType.Cube);
                w.name = c.name + " Thành Tường";
                w.transform.SetParent(root.transform);
                w.transform.localPosition = dir * 7f + Vector3.up * 0.85f;
                w.transform.localScale = new Vector3(4.4f, 1.7f, 1.1f);
                w.transform.rotation = Quaternion.LookRotation(dir);
                Renderer wr = w.GetComponent<Renderer>(); if (wr) wr.material.color = new Color(0.42f, 0.35f, 0.24f);
            }

            GameObject keep = GameObject.CreatePrimitive(PrimitiveType.Cube);
            keep.name = c.name + " Phủ Chính";
            keep.transform.SetParent(root.transform);
            keep.transform.localPosition = new Vector3(0f, 1.25f, 0f);
            keep.transform.localScale = new Vector3(7f, 2.5f, 5f);
            Renderer keepr = keep.GetComponent<Renderer>(); if (keepr) keepr.material.color = Color.Lerp(color, new Color(0.55f, 0.43f, 0.25f), 0.55f);
            c.keep = keep;

            GameObject roof = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            roof.name = c.name + " Mái Chính";
            roof.transform.SetParent(root.transform);
            roof.transform.localPosition = new Vector3(0f, 3f, 0f);
            roof.transform.localScale = new Vector3(4.2f, 0.35f, 3.2f);
            Renderer roofr = roof.GetComponent<Renderer>(); if (roofr) roofr.material.color = color;

            // This vector points from the capital toward the world center, so the exit sits 11
            // units out through the wall gap.
            Vector3 outward = (ThreeKingdomsMapController.WorldCenter - p).normalized;
            c.gate = null; // Thành không còn cửa entity cố định.
            c.exit = p + outward * 11f;

            GameObject banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            banner.name = c.name + " Đại Kỳ";
            banner.transform.SetParent(root.transform);
            banner.transform.localPosition = new Vector3(0f, 5.2f, 0f);
            banner.transform.localScale = new Vector3(2.4f, 1f, 0.12f);
            Renderer br = banner.GetComponent<Renderer>(); if (br) br.material.color = color;
            c.banner = banner;

            capitals[faction] = c;
            StrategicFactionOwnershipController.Instance?.SetOwner("capital_" + faction, faction);
            GameEventLog.Instance?.Add("THÀNH CHÍNH " + FactionVisualRegistry.ShortName(faction) + ": " + c.name + " đã thiết lập.");
        }

        private void TickEconomy()
        {
            foreach (Capital c in capitals.Values)
            {
                float threatMul = c.underThreat ? 0.55f : 1f;
                // Route integrity 0–100 maps linearly to 0.45–1. For example, integrity 50 gives
                // 0.725, so an unthreatened capital gains 18 × 0.725 = 13.05 food this tick, and a
                // threatened one 0.55 of that.
                float supply = FactionTerritorySupplyController.Instance != null ? Mathf.Lerp(0.45f, 1f, FactionTerritorySupplyController.Instance.RouteIntegrity(c.faction) / 100f) : 1f;
                float depot = CapitalDepotIndustryController.Instance != null ? CapitalDepotIndustryController.Instance.TradeIncomeMultiplier(c.faction) : 1f;
                c.food = Mathf.Min(500, c.food + 18f * threatMul * supply);
                c.gold = Mathf.Min(400, c.gold + 9f * threatMul * supply * depot);
                // Progress rises by one per tick while food is at least 25. A recruit therefore
                // costs 25 food and appears at most once every two ticks (40 seconds), and at
                // garrison 20 progress keeps accumulating without reset.
                c.recruitProgress += c.food >= 25f ? 1f : 0f;
                if (c.recruitProgress >= 2f && c.food >= 25f && c.garrison < 20)
                { c.recruitProgress = 0f; c.food -= 25f; c.garrison++; }
            }
        }

        private void RefreshThreat(Capital c)
        {
            c.underThreat = false;
            // Scans every battle agent in the scene. Update calls this once per capital, so each
            // frame performs one scan per capital.
            FactionBattleAgent[] agents = Object.FindObjectsByType<FactionBattleAgent>();
            for (int i = 0; i < agents.Length; i++)
            {
                FactionBattleAgent a = agents[i];
                if (a == null) continue;
                string faction = FactionCombatRules.GetFaction(a.gameObject);
                // The first hostile agent within 22 units of the center sets the flag and ends the
                // scan. Otherwise the flag stays false from the reset above.
                if (FactionCombatRules.AreHostile(c.faction, faction) && Vector3.Distance(a.transform.position, c.center) < 22f)
                { c.underThreat = true; return; }
            }
        }

        /// <summary>
        /// For a faction with no capital, the center falls back to the world center, the exit to
        /// that same center, and food to zero.
        /// </summary>
        public Vector3 GetCapitalCenter(string faction) { EnsureCapitals(); return capitals.TryGetValue(faction, out Capital c) ? c.center : ThreeKingdomsMapController.WorldCenter; }
        public Vector3 GetCapitalExit(string faction) { EnsureCapitals(); return capitals.TryGetValue(faction, out Capital c) ? c.exit : GetCapitalCenter(faction); }
        public float GetFood(string faction) { EnsureCapitals(); return capitals.TryGetValue(faction, out Capital c) ? c.food : 0f; }

        public bool SpendRecruitFood(string faction, float amount)
        {
            EnsureCapitals();
            // Fails without changing food when the faction has no capital or too little food.
            // Otherwise the whole amount is subtracted, never a partial spend.
            if (!capitals.TryGetValue(faction, out Capital c) || c.food < amount) return false;
            c.food -= amount; return true;
        }

        /// <summary>
        /// Offsets are fractions of the map side: wei at negative x and positive z, shu at negative
        /// x and negative z, and wu at positive x and a smaller negative z. Any other faction sits
        /// at the world center.
        /// </summary>
        private static Vector3 CapitalPosition(string faction)
        {
            float s = ThreeKingdomsMapController.WorldSide;
            Vector3 origin = ThreeKingdomsMapController.WorldCenter;
            switch (faction)
            {
                case "wei": return origin + new Vector3(-s * 0.34f, 0f, s * 0.30f);
                case "shu": return origin + new Vector3(-s * 0.34f, 0f, -s * 0.30f);
                case "wu": return origin + new Vector3(s * 0.34f, 0f, -s * 0.24f);
                default: return origin;
            }
        }

        private static Vector3 ExitOffset(string faction) { return Vector3.zero; }

        private static string CapitalName(string f)
        {
            if (f == "wei") return "Hứa Đô";
            if (f == "shu") return "Thành Đô";
            if (f == "wu") return "Kiến Nghiệp";
            return "Thành Chính";
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return; // V54.31: ẩn HUD tự chờ để tránh chồng lớp
            if (capitals.Count == 0) return;
            // Rows start 28 pixels below the box top and are 34 apart, so the three faction lines
            // fit inside the 145-pixel box.
            Rect r = new Rect(18f, 250f, 355f, 145f);
            GUI.Box(r, "THÀNH CHÍNH • TAM QUỐC");
            float y = r.y + 28f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                if (!capitals.TryGetValue(f, out Capital c)) continue;
                GUI.Label(new Rect(r.x + 12f, y, 330f, 20f), FactionVisualRegistry.ShortName(f) + " • " + c.name + " • Đồn " + c.garrison + " • Lương " + Mathf.RoundToInt(c.food) + " • Vàng " + Mathf.RoundToInt(c.gold) + (c.underThreat ? " • BÁO ĐỘNG" : ""));
                y += 34f;
            }
        }
    }
}
