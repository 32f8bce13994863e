/*
 * Builds the depot set for three factions around their capitals and simulates every depot's stock
 * on a shared 8-second tick. Each tick either fills stock from production, scaled by route
 * integrity, governance and depot integrity, or drains it while the depot burns. Hostile agents
 * within 14 units can raid a depot, taking stock, lowering integrity and sometimes starting a
 * fire. Other systems read stock ratios through the recruitment, siege and trade multipliers and
 * change stock with ReceiveShipment and Consume. An IMGUI panel lists depots and offers repairs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>Expands the Capital logistics block with Granary, Arsenal, Siege Workshop and Trade Depot per faction.</summary>
    public sealed class CapitalDepotIndustryController : MonoBehaviour
    {
        /// <summary>
        /// Holds the mutable state of one depot. code is its dictionary key "faction|suffix",
        /// integrity runs 0 to 100 and scales production, and fireUntil only matters while burning
        /// is true.
        /// </summary>
        sealed class Depot
        {
            public string faction = "", code = "", name = ""; public CapitalDepotType type; public Vector3 position;
            public float stock, capacity, production, integrity = 100f; public bool burning; public float fireUntil;
            public GameObject root;
        }
        public static CapitalDepotIndustryController Instance { get; private set; }
        /// <summary>
        /// Keys compare case-insensitively, so "wei|granary" and "WEI|granary" name the same entry.
        /// </summary>
        readonly Dictionary<string, Depot> depots = new Dictionary<string, Depot>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// nextTick holds the Time.time of the next simulation pass, and lastEvent is the single
        /// line shown at the top of the panel.
        /// </summary>
        float nextTick; string lastEvent = "Hậu phương Thành Chính vận hành bình thường.";
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        void Start() { BuildAll(); }
        void BuildAll()
        {
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                // Without a capital controller, every faction's depots are laid out around the
                // same world center.
                var center = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(f) : ThreeKingdomsMapController.WorldCenter;
                Add(f, "granary", "Kho Lương", CapitalDepotType.Granary, center + new Vector3(-12, 0, 9), 420, 16f);
                Add(f, "arsenal", "Quân Khố", CapitalDepotType.Arsenal, center + new Vector3(12, 0, 9), 300, 9f);
                Add(f, "workshop", "Công Xưởng", CapitalDepotType.SiegeWorkshop, center + new Vector3(-12, 0, -10), 220, 6f);
                Add(f, "trade", "Thương Khố", CapitalDepotType.TradeDepot, center + new Vector3(12, 0, -10), 360, 11f);
            }
        }
        void Add(string faction, string suffix, string name, CapitalDepotType type, Vector3 pos, float cap, float prod)
        {
            // An existing code is skipped, so a repeat call never replaces a depot or creates a
            // second GameObject.
            string code = faction + "|" + suffix; if (depots.ContainsKey(code)) return;
            var root = new GameObject(name + " • " + FactionVisualRegistry.ShortName(faction));
            root.transform.position = pos;
            // In multi-map mode the root gets no meshes, but the depot is still registered and
            // simulated like any other.
            if (!RtsMatchSetup.IsMultiMapMode) BuildVisual(root, type, faction);
            else root.name += " • LOGIC ONLY V82";
            // Stock starts at 58% of capacity; for a granary that is 420 × .58 = 243.6.
            depots[code] = new Depot { faction = faction, code = code, name = name, type = type, position = pos, capacity = cap, stock = cap * .58f, production = prod, root = root };
        }
        void BuildVisual(GameObject root, CapitalDepotType type, string faction)
        {
            Color color = FactionVisualRegistry.ColorFor(faction);
            var baseObj = GameObject.CreatePrimitive(PrimitiveType.Cube); baseObj.transform.SetParent(root.transform, false); baseObj.name = "Kho Chính";
            baseObj.transform.localPosition = new Vector3(0, 1.15f, 0); baseObj.transform.localScale = type == CapitalDepotType.SiegeWorkshop ? new Vector3(5.6f, 2.3f, 4.2f) : new Vector3(4.5f, 2.3f, 3.8f);
            // The base keeps its collider only as a trigger, and the roof, crates and wheel lose
            // theirs, so no part of a depot has a solid collider.
            var r = baseObj.GetComponent<Renderer>(); if (r != null) r.material.color = type == CapitalDepotType.Granary ? new Color(.55f, .44f, .23f) : new Color(.40f,.32f,.24f); var c = baseObj.GetComponent<Collider>(); if (c!=null)c.isTrigger=true;
            var roof = GameObject.CreatePrimitive(PrimitiveType.Cylinder); roof.transform.SetParent(root.transform, false); roof.name = "Mái Kho";
            roof.transform.localPosition = new Vector3(0, 2.75f, 0); roof.transform.localScale = new Vector3(2.8f, .24f, 2.35f); var rr = roof.GetComponent<Renderer>(); if (rr != null) rr.material.color = color;
            var rc = roof.GetComponent<Collider>(); if (rc != null) Object.Destroy(rc);
            if (type == CapitalDepotType.Granary) { for (int i = -1; i <= 1; i++) CreateCrate(root, new Vector3(i * 1.25f, .45f, -2.6f), new Color(.64f,.48f,.22f)); }
            else if (type == CapitalDepotType.Arsenal) { for (int i = -1; i <= 1; i++) CreateCrate(root, new Vector3(i * 1.25f, .45f, -2.6f), new Color(.32f,.34f,.36f)); }
            else if (type == CapitalDepotType.SiegeWorkshop)
            {
                var wheel = GameObject.CreatePrimitive(PrimitiveType.Cylinder); wheel.transform.SetParent(root.transform, false); wheel.name="Bánh Xe Công Xưởng";
                wheel.transform.localPosition = new Vector3(0,.75f,-2.7f); wheel.transform.localScale=new Vector3(.8f,.18f,.8f); wheel.transform.localRotation=Quaternion.Euler(90,0,0);
                var wr=wheel.GetComponent<Renderer>(); if(wr!=null)wr.material.color=new Color(.28f,.16f,.07f); var wc=wheel.GetComponent<Collider>(); if(wc!=null)Object.Destroy(wc);
            }
            else for (int i = -1; i <= 1; i++) CreateCrate(root, new Vector3(i * 1.25f, .45f, -2.6f), color);
        }
        static void CreateCrate(GameObject root, Vector3 p, Color color)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.transform.SetParent(root.transform, false); g.name = "Kiện Hàng";
            g.transform.localPosition = p; g.transform.localScale = new Vector3(.85f, .85f, .85f);
            var r = g.GetComponent<Renderer>(); if (r != null) r.material.color = color; var c = g.GetComponent<Collider>(); if (c != null) Object.Destroy(c);
        }
        void Update()
        {
            // Simulation runs at most once per 8 seconds of game time, and every depot ticks in
            // the same pass.
            if (Time.time < nextTick) return; nextTick = Time.time + 8f;
            foreach (var d in depots.Values)
            {
                TickDepot(d);
            }
        }

        void TickDepot(Depot d)
        {
            // Route integrity is on a 0 to 100 scale and is divided by 100 below; a missing
            // controller falls back to the full value.
            float routeBonus = FactionTerritorySupplyController.Instance != null ? FactionTerritorySupplyController.Instance.RouteIntegrity(d.faction) : 100f;
            float govMul = GovernmentOfficeCompoundController.Instance != null ? GovernmentOfficeCompoundController.Instance.GovernanceMultiplier(d.faction) : 1f;
            float repair = d.integrity / 100f;
            if (d.burning)
            {
                // A burning depot produces nothing and loses 10 stock and 3.5 integrity per tick.
                // With ticks at least 8 seconds apart, a 16-second fire usually burns for two
                // ticks before the check below puts it out.
                d.stock = Mathf.Max(0, d.stock - 10f); d.integrity = Mathf.Max(0, d.integrity - 3.5f);
                if (Time.time >= d.fireUntil)
                {
                    d.burning = false;
                    lastEvent = d.name + " của " + FactionVisualRegistry.ShortName(d.faction) + " đã dập lửa.";
                }
            }
            else
            {
                // With full route integrity, governance 1 and integrity 100, a granary producing
                // 16 gains 16 × .22 = 3.52 per tick, capped at capacity.
                float add = d.production * .22f * (routeBonus / 100f) * govMul * repair;
                d.stock = Mathf.Min(d.capacity, d.stock + add);

                // While any hostile agent is near, the raid chance is 16% per tick, and 22% of
                // raids also start a fire.
                if (IsHostileRaidNear(d) && Random.value < .16f)
                {
                    float loss = Mathf.Min(d.stock, Random.Range(18f, 42f));
                    d.stock -= loss;
                    // A raid never leaves integrity below 10, but fire damage can take it on down
                    // to 0.
                    d.integrity = Mathf.Max(10f, d.integrity - Random.Range(5f, 12f));
                    if (Random.value < .22f)
                    {
                        d.burning = true; d.fireUntil = Time.time + 16f;
                    }
                    lastEvent = d.name + " của " + FactionVisualRegistry.ShortName(d.faction) + " bị tập kích, mất " + Mathf.RoundToInt(loss) + " vật tư.";
                    GameEventLog.Instance?.Add("TẬP KÍCH KHO: " + lastEvent);
                }
            }
        }

        bool IsHostileRaidNear(Depot d)
        {
            // Scans every FactionBattleAgent in the scene, once for each depot on each tick.
            var all = Object.FindObjectsByType<FactionBattleAgent>();
            foreach (var enemy in all)
            {
                if (enemy == null) continue;
                if (Vector3.Distance(enemy.transform.position, d.position) > 14f) continue;
                string f = FactionCombatRules.GetFaction(enemy.gameObject);
                if (FactionCombatRules.AreHostile(d.faction, f)) return true;
            }
            return false;
        }
        Depot Get(string faction, CapitalDepotType type)
        {
            // Linear scan over all depots; returns null when the faction has no depot of that
            // type.
            foreach (var d in depots.Values) if (d.faction == faction && d.type == type) return d; return null;
        }
        public float StockRatio(string faction, CapitalDepotType type) { var d = Get(faction, type); return d == null || d.capacity <= 0 ? 0 : d.stock / d.capacity; }
        public float Stock(string faction, CapitalDepotType type) { var d = Get(faction, type); return d == null ? 0 : d.stock; }
        public bool ReceiveShipment(string faction, CapitalDepotType type, float amount)
        {
            var d = Get(faction, type);
            // A depot at integrity 10 or less refuses shipments. Negative amounts add nothing, and
            // the result is false when stock was already full.
            if (d == null || d.integrity <= 10f) return false;
            float before = d.stock;
            d.stock = Mathf.Min(d.capacity, d.stock + Mathf.Max(0, amount));
            return d.stock > before;
        }
        public bool Consume(string faction, CapitalDepotType type, float amount)
        {
            // Fails without any change when stock is short, so a partial amount is never taken.
            var d = Get(faction, type); if (d == null || d.stock < amount) return false; d.stock -= amount; return true;
        }
        public float RecruitmentMultiplier(string faction)
        {
            float food = StockRatio(faction, CapitalDepotType.Granary); float arms = StockRatio(faction, CapitalDepotType.Arsenal);
            // Food and arms at half stock give .45 + .16 + .14 = .75; empty depots give the floor
            // of .45 and full ones 1.05.
            return Mathf.Clamp(0.45f + food * .32f + arms * .28f, .45f, 1.05f);
        }
        /// <summary>
        /// Ranges from .5 with an empty workshop and arsenal to 1.06 when both are full.
        /// </summary>
        public float SiegeProductionMultiplier(string faction) => Mathf.Clamp(0.5f + StockRatio(faction, CapitalDepotType.SiegeWorkshop) * .38f + StockRatio(faction, CapitalDepotType.Arsenal) * .18f, .5f, 1.06f);
        /// <summary>
        /// Ranges from .65 for an empty trade depot to 1.10 for a full one.
        /// </summary>
        public float TradeIncomeMultiplier(string faction) => Mathf.Clamp(0.65f + StockRatio(faction, CapitalDepotType.TradeDepot) * .45f, .65f, 1.10f);
        /// <summary>
        /// Each repair adds 12 integrity, up to 100, and puts out any fire at once, but it restores
        /// no stock.
        /// </summary>
        public void Repair(string faction, CapitalDepotType type) { var d = Get(faction, type); if (d == null) return; d.integrity = Mathf.Min(100f, d.integrity + 12f); d.burning = false; lastEvent = FactionVisualRegistry.ShortName(faction) + " tu sửa " + d.name + "."; }
        static string TypeName(CapitalDepotType t) { switch (t) { case CapitalDepotType.Granary: return "Lương"; case CapitalDepotType.Arsenal: return "Quân Khố"; case CapitalDepotType.SiegeWorkshop: return "Công Xưởng"; default: return "Thương Khố"; } }
        void OnGUI()
        {
            // Drawn only while both the gameplay UI and the nation strategy window are visible.
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            var r = new Rect(20, 360, 540, 236);
            GUI.Box(r, "KHO PHỦ • QUÂN KHỐ • CÔNG XƯỞNG • THƯƠNG KHỐ");
            GUI.Label(new Rect(r.x + 12, r.y + 27, 510, 20), lastEvent);
            float y = r.y + 52; int n = 0;
            foreach (var d in depots.Values)
            {
                // Only the first five depots enumerated are listed, though twelve are built.
                if (n >= 5) break;
                GUI.Label(new Rect(r.x + 12, y, 355, 20), FactionVisualRegistry.ShortName(d.faction) + " • " + TypeName(d.type) + " • " + Mathf.RoundToInt(d.stock) + "/" + Mathf.RoundToInt(d.capacity) + " • Bền " + Mathf.RoundToInt(d.integrity) + (d.burning ? " • CHÁY" : ""));
                // Returning after a repair leaves the remaining rows undrawn for that GUI event.
                if (GUI.Button(new Rect(r.x + 390, y - 2, 125, 22), RtsUiIconRegistry.ContentWithText(UiIconId.Repair, "TU SỬA", "Tu sửa công trình kho/công nghiệp"))) { Repair(d.faction, d.type); return; }
                y += 31; n++;
            }
        }
    }
}
