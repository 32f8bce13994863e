/*
 * Runs one engineer corps for each of the faction keys "wei", "shu" and "wu", each shown as a
 * simple primitive model placed near its capital. Update creates any missing corps and moves each
 * active corps toward its target. Once a corps arrives, it performs its mission every 2.5 seconds
 * by calling other controllers' singletons, and each step costs tools and strength. Orders come
 * through Assign, either from outside or from an AI pass that runs every 9 seconds for idle corps.
 * The corps dictionary and lastEvent are shared by the tick, the AI and the OnGUI panel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public enum EngineerMissionType { None, RepairCrossing, FortifyRoad, ClearTerrain, DemolishCrossing }
    /// <summary>
    /// Đội công binh cấp tập đoàn quân. Công binh có thể sửa vượt sông/trạm, gia cố thương đạo,
    /// khai thông địch hình hoặc phá điểm vượt của đối phương khi ra lệnh phù hợp.
    /// </summary>
    public sealed class LogisticsEngineerCorpsController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this instance.
        /// </summary>
        public static LogisticsEngineerCorpsController Instance { get; private set; }
        /// <summary>
        /// Per-faction state, where tools and strength run from 0 to 100 and together set work
        /// efficiency.
        /// </summary>
        private sealed class EngineerCorps
        {
            public string faction = "";
            public GameObject root;
            public EngineerMissionType mission = EngineerMissionType.None;
            public Vector3 target;
            public float strength = 100f;
            public float tools = 100f;
            public bool active;
            /// <summary>
            /// Time.time before which the next work step cannot run.
            /// </summary>
            public float nextWork;
        }
        /// <summary>
        /// Faction lookup ignores case, so "Wei" and "wei" find the same corps.
        /// </summary>
        private readonly Dictionary<string, EngineerCorps> corps = new Dictionary<string, EngineerCorps>(System.StringComparer.OrdinalIgnoreCase);
        private float nextAi;
        /// <summary>
        /// Latest status line, shown in the panel and appended to the event log on each work step.
        /// </summary>
        private string lastEvent = "Công binh đang chờ lệnh.";

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { BuildAll(); }

        /// <summary>
        /// Skips factions already present, so it can run every frame and before each Assign or
        /// Resupply. Without a capital controller, the map's world center is used.
        /// </summary>
        private void BuildAll()
        {
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                if (corps.ContainsKey(f)) continue;
                Vector3 basePos = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(f) : ThreeKingdomsMapController.WorldCenter;
                GameObject root = new GameObject("Đội Công Binh • " + FactionVisualRegistry.ShortName(f));
                // Spawns 4 units along x and -4 along z from the base, and the initial target is
                // that same spot.
                root.transform.position = basePos + new Vector3(4f, 0f, -4f);
                BuildVisual(root, f);
                corps[f] = new EngineerCorps { faction = f, root = root, target = root.transform.position };
            }
        }

        /// <summary>
        /// Destroys each child collider, so the model has no physics contact.
        /// </summary>
        private static void BuildVisual(GameObject root, string faction)
        {
            Color color = FactionVisualRegistry.ColorFor(faction);
            for (int i = 0; i < 4; i++)
            {
                GameObject worker = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                worker.name = "Công Binh";
                worker.transform.SetParent(root.transform, false);
                // For i = 0..3, x is -1.05, -0.35, 0.35 and 1.05, a row centered on the root.
                worker.transform.localPosition = new Vector3((i - 1.5f) * 0.7f, 0.7f, 0f);
                worker.transform.localScale = new Vector3(0.32f, 0.52f, 0.32f);
                Renderer wr = worker.GetComponent<Renderer>(); if (wr != null) wr.material.color = color;
                Collider col = worker.GetComponent<Collider>(); if (col != null) Destroy(col);
            }
            GameObject cart = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cart.name = "Xe Dụng Cụ";
            cart.transform.SetParent(root.transform, false);
            cart.transform.localPosition = new Vector3(0f, 0.45f, -1.2f);
            cart.transform.localScale = new Vector3(1.6f, 0.7f, 1.2f);
            Renderer cr = cart.GetComponent<Renderer>(); if (cr != null) cr.material.color = new Color(0.38f, 0.22f, 0.09f);
            Collider cc = cart.GetComponent<Collider>(); if (cc != null) Destroy(cc);
        }

        private void Update()
        {
            BuildAll();
            foreach (var c in corps.Values) TickCorps(c);
            // nextAi starts at 0, so the first frame runs the AI; after that it runs at most every
            // 9 seconds.
            if (Time.time >= nextAi) { nextAi = Time.time + 9f; ThinkAi(); }
        }

        private void TickCorps(EngineerCorps c)
        {
            if (c.root == null || !c.active) return;
            // Moves at 2.5 units per second, and work starts only within 2.4 units of the target.
            c.root.transform.position = Vector3.MoveTowards(c.root.transform.position, c.target, 2.5f * Time.deltaTime);
            if (Vector3.Distance(c.root.transform.position, c.target) > 2.4f) return;
            if (Time.time < c.nextWork) return;
            c.nextWork = Time.time + 2.5f;
            // Efficiency is the product of the clamped ratios, so strength 80 and tools 50 give
            // 0.4. At 0.05 or below, the step is skipped but the cooldown is already spent.
            float eff = Mathf.Clamp01(c.strength / 100f) * Mathf.Clamp01(c.tools / 100f);
            if (eff <= 0.05f) return;
            switch (c.mission)
            {
                case EngineerMissionType.RepairCrossing:
                    TerrainLogisticsRouteController.Instance?.RepairNearestCrossing(c.faction, c.root.transform.position);
                    // Repair costs 4 tools and 0.8 strength, and strength never drops below 25.
                    c.tools = Mathf.Max(0f, c.tools - 4f); c.strength = Mathf.Max(25f, c.strength - 0.8f);
                    lastEvent = FactionVisualRegistry.ShortName(c.faction) + " công binh đang sửa cầu/bến."; break;
                case EngineerMissionType.FortifyRoad:
                    TradeRouteInfrastructureController.Instance?.RepairNearest(c.faction, c.root.transform.position);
                    c.tools = Mathf.Max(0f, c.tools - 3f);
                    lastEvent = FactionVisualRegistry.ShortName(c.faction) + " công binh gia cố thương đạo."; break;
                case EngineerMissionType.ClearTerrain:
                    // Does not depend on position or efficiency; it passes -0.08 and 24 to the
                    // supply controller for this faction.
                    FactionTerritorySupplyController.Instance?.ApplyTemporaryRoutePenalty(c.faction, -0.08f, 24f);
                    c.tools = Mathf.Max(0f, c.tools - 3.5f);
                    lastEvent = FactionVisualRegistry.ShortName(c.faction) + " công binh khai thông đường núi/rừng."; break;
                case EngineerMissionType.DemolishCrossing:
                    // Damage scales with efficiency: 16 at full, 6.4 at 0.4. Strength has a floor
                    // of 20.
                    TerrainLogisticsRouteController.Instance?.DamageNearestEnemyCrossing(c.faction, c.root.transform.position, 16f * eff);
                    c.tools = Mathf.Max(0f, c.tools - 7f); c.strength = Mathf.Max(20f, c.strength - 1.5f);
                    lastEvent = FactionVisualRegistry.ShortName(c.faction) + " công binh phá điểm vượt sông đối phương."; break;
            }
            // With mission None, lastEvent is unchanged and the previous message is logged again.
            GameEventLog.Instance?.Add("CÔNG BINH: " + lastEvent);
            // At 10 tools or fewer the corps goes idle until the next Assign.
            if (c.tools <= 10f) c.active = false;
        }

        /// <summary>
        /// Reactivates whatever tools remain and replaces the target, so movement resumes. Unknown
        /// factions are ignored.
        /// </summary>
        public void Assign(string faction, EngineerMissionType mission, Vector3 target)
        {
            BuildAll();
            if (!corps.TryGetValue(faction, out EngineerCorps c)) return;
            c.mission = mission; c.target = target; c.active = true;
            GameEventLog.Instance?.Add("LỆNH CÔNG BINH: " + FactionVisualRegistry.ShortName(faction) + " -> " + mission + ".");
        }

        public void Resupply(string faction)
        {
            BuildAll();
            if (!corps.TryGetValue(faction, out EngineerCorps c)) return;
            // Adds 30 tools and 8 strength, each capped at 100, so tools of 85 become 100. It does
            // not reactivate the corps.
            c.tools = Mathf.Min(100f, c.tools + 30f); c.strength = Mathf.Min(100f, c.strength + 8f);
            lastEvent = FactionVisualRegistry.ShortName(faction) + " bổ sung vật tư cho công binh.";
        }

        /// <summary>
        /// Only idle corps get orders, and a blocked crossing takes priority. The two Random.value
        /// draws are independent: FortifyRoad 22%, DemolishCrossing 0.78 × 0.12 ≈ 9.4%, otherwise
        /// no order.
        /// </summary>
        private void ThinkAi()
        {
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                if (!corps.TryGetValue(f, out EngineerCorps c) || c.active) continue;
                // Without an army controller, the corps targets its own current position.
                Vector3 pos = StandingFactionArmyController.Instance != null ? StandingFactionArmyController.Instance.GetArmyPosition(f) : c.root.transform.position;
                if (TerrainLogisticsRouteController.Instance != null && TerrainLogisticsRouteController.Instance.HasBlockedCrossing(f)) Assign(f, EngineerMissionType.RepairCrossing, pos);
                else if (Random.value < 0.22f) Assign(f, EngineerMissionType.FortifyRoad, pos);
                else if (Random.value < 0.12f) Assign(f, EngineerMissionType.DemolishCrossing, pos);
            }
        }

        private void OnGUI()
        {
            // Drawn at a fixed screen rect, and only when the gameplay gate and the
            // "nation_strategy" window are both visible.
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect r = new Rect(1110f, 520f, 445f, 165f);
            GUI.Box(r, "CÔNG BINH • SỬA CẦU • PHÁ CẦU");
            GUI.Label(new Rect(r.x + 12f, r.y + 27f, 418f, 34f), lastEvent);
            float y = r.y + 64f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                // The indexer relies on BuildAll having created every faction entry.
                EngineerCorps c = corps[f];
                GUI.Label(new Rect(r.x + 12f, y, 270f, 20f), FactionVisualRegistry.ShortName(f) + " • Dụng cụ " + Mathf.RoundToInt(c.tools) + " • " + (c.active ? c.mission.ToString() : "Chờ lệnh"));
                if (GUI.Button(new Rect(r.x + 305f, y - 2f, 125f, 22f), RtsUiIconRegistry.ContentWithText(UiIconId.Repair, "TIẾP VẬT TƯ", "Tiếp vật tư cho công binh"))) Resupply(f);
                y += 28f;
            }
        }
    }
}
