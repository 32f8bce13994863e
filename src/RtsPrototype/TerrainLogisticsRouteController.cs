/*
 * Builds a fixed set of route features around each faction's capital (roads, forest and mountain
 * tracks, a bridge and a ferry) and tracks an integrity value and a blocked flag for each. Every
 * five seconds Update runs Tick on every feature: hostile battle agents nearby wear integrity
 * down, and a crossing that falls to 24 or less is blocked and its owner's supply takes a
 * temporary penalty. Other systems call MovementMultiplier, AmbushMultiplier and IsCrossingBlocked
 * with a faction and position, which all resolve through Best to the nearest of that faction's
 * features that covers the position. DamageNearestEnemyCrossing and RepairNearestCrossing change
 * the same integrity and blocked state from outside, and OnGUI shows the latest event with a
 * repair button.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class TerrainLogisticsRouteController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component, so a
        /// second instance being destroyed does not wipe the active one.
        /// </summary>
        public static TerrainLogisticsRouteController Instance { get; private set; }

        /// <summary>
        /// Mutable per-feature state: integrity runs from 0 to 100, and blocked only ever becomes
        /// true for Bridge or Ferry features.
        /// </summary>
        private sealed class RouteFeature
        {
            public string faction = "";
            public string code = "";
            public string name = "";
            public LogisticsTerrainType type;
            public Vector3 position;
            public float radius;
            public float integrity = 100f;
            public bool blocked;
            public GameObject root;
        }

        private readonly List<RouteFeature> features = new List<RouteFeature>();
        /// <summary>
        /// Starts at 0, so the first Update already runs a tick.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Text shown in the OnGUI panel; Tick replaces it when a crossing is blocked and
        /// RepairNearestCrossing replaces it after a repair.
        /// </summary>
        private string lastEvent = "Đường bộ, cầu và bến đò đang thông suốt.";
        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() => BuildAll();

        private void BuildAll()
        {
            // Three factions times the six Add calls gives 18 features, each placed at a fixed
            // offset from that faction's capital.
            string[] factions = { "wei", "shu", "wu" };
            foreach (string faction in factions)
            {
                // Without a capital controller every faction's features are placed around the same
                // map centre.
                Vector3 c = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(faction) : ThreeKingdomsMapController.WorldCenter;
                Add(faction, "imperial_road", "Quan Đạo", LogisticsTerrainType.ImperialRoad, c + new Vector3(0f, 0f, 12f), 18f);
                Add(faction, "dirt_road", "Đường Đất", LogisticsTerrainType.DirtRoad, c + new Vector3(12f, 0f, 0f), 14f);
                Add(faction, "forest_track", "Đường Rừng", LogisticsTerrainType.ForestTrack, c + new Vector3(-20f, 0f, 0f), 13f);
                Add(faction, "mountain_track", "Sơn Đạo", LogisticsTerrainType.MountainTrack, c + new Vector3(0f, 0f, -20f), 13f);
                Add(faction, "bridge", "Cầu Gỗ", LogisticsTerrainType.Bridge, c + new Vector3(24f, 0f, -10f), 9f);
                Add(faction, "ferry", "Bến Đò", LogisticsTerrainType.Ferry, c + new Vector3(-24f, 0f, -10f), 10f);
            }
        }

        private void Add(string faction, string suffix, string name, LogisticsTerrainType type, Vector3 pos, float radius)
        {
            // The root object is always created and stored, even when no visible geometry is built
            // under it.
            GameObject root = new GameObject(name + " • " + FactionVisualRegistry.ShortName(faction));
            root.transform.position = pos;
            if (!RtsMatchSetup.IsMultiMapMode) BuildVisual(root, type, faction); else root.name += " • LOGIC ONLY V82";
            // code joins faction and suffix with "|", e.g. "wei|bridge", so it is unique per
            // faction and type.
            features.Add(new RouteFeature { faction = faction, code = faction + "|" + suffix, name = name, type = type, position = pos, radius = radius, root = root });
        }

        private static void BuildVisual(GameObject root, LogisticsTerrainType type, string faction)
        {
            Color fc = FactionVisualRegistry.ColorFor(faction);
            if (type == LogisticsTerrainType.Bridge)
            {
                // Seven planks for i = -3..3, spaced 1.05 apart. Their colliders are kept but made
                // triggers, so they do not physically block units.
                for (int i = -3; i <= 3; i++)
                {
                    GameObject plank = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    plank.transform.SetParent(root.transform, false);
                    plank.name = "Ván Cầu";
                    plank.transform.localPosition = new Vector3(i * 1.05f, 0.25f, 0f);
                    plank.transform.localScale = new Vector3(0.95f, 0.22f, 3.2f);
                    Renderer r = plank.GetComponent<Renderer>();
                    if (r != null) r.material.color = new Color(0.40f, 0.25f, 0.11f);
                    Collider c = plank.GetComponent<Collider>();
                    if (c != null) c.isTrigger = true;
                }
            }
            else if (type == LogisticsTerrainType.Ferry)
            {
                GameObject boat = GameObject.CreatePrimitive(PrimitiveType.Cube);
                boat.transform.SetParent(root.transform, false);
                boat.name = "Đò";
                boat.transform.localPosition = new Vector3(0f, 0.3f, 0f);
                boat.transform.localScale = new Vector3(3.5f, 0.5f, 1.5f);
                Renderer r = boat.GetComponent<Renderer>();
                if (r != null) r.material.color = new Color(0.35f, 0.21f, 0.09f);
                Collider c = boat.GetComponent<Collider>();
                if (c != null) c.isTrigger = true;
            }
            else
            {
                // The loop runs from -count/2 to count/2 inclusive, so an imperial road gets 9
                // segments (-4..4) and other roads get 7 (-3..3), each 2 wide at a 2.1 spacing.
                int count = type == LogisticsTerrainType.ImperialRoad ? 8 : 6;
                for (int i = -count / 2; i <= count / 2; i++)
                {
                    GameObject seg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    seg.transform.SetParent(root.transform, false);
                    seg.name = "Đoạn Đường";
                    seg.transform.localPosition = new Vector3(i * 2.1f, 0.05f, 0f);
                    seg.transform.localScale = new Vector3(2f, 0.1f, type == LogisticsTerrainType.ImperialRoad ? 3.1f : 2.4f);
                    Renderer r = seg.GetComponent<Renderer>();
                    // Mountain and forest tracks get their own colours; imperial and dirt roads
                    // share the last one.
                    if (r != null) r.material.color = type == LogisticsTerrainType.MountainTrack ? new Color(0.38f, 0.35f, 0.3f) : type == LogisticsTerrainType.ForestTrack ? new Color(0.30f, 0.31f, 0.18f) : new Color(0.52f, 0.44f, 0.32f);
                    Collider c = seg.GetComponent<Collider>();
                    // Road segments and the marker lose their colliders entirely, while crossings
                    // keep trigger colliders.
                    if (c != null) Object.Destroy(c);
                }
            }

            // A post tinted with the owning faction's colour, placed behind the feature's centre.
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.transform.SetParent(root.transform, false);
            marker.name = "Mốc Tuyến";
            marker.transform.localPosition = new Vector3(0f, 1.2f, -2.1f);
            marker.transform.localScale = new Vector3(0.4f, 1.6f, 0.4f);
            Renderer mr = marker.GetComponent<Renderer>();
            if (mr != null) mr.material.color = fc;
            Collider mc = marker.GetComponent<Collider>();
            if (mc != null) Object.Destroy(mc);
        }

        private void Update()
        {
            if (Time.time < nextTick) return;
            nextTick = Time.time + 5f;
            // Each tick visits every feature, and each Tick call runs its own scan of battle
            // agents.
            foreach (RouteFeature f in features) Tick(f);
        }

        private void Tick(RouteFeature f)
        {
            float enemiesNearby = 0f;
            // Only agents within 8 units of the feature's centre count, a tighter range than the
            // feature's radius. Each hostile agent adds 1 to the count.
            FactionBattleAgent[] agents = Object.FindObjectsByType<FactionBattleAgent>();
            foreach (FactionBattleAgent a in agents)
            {
                if (a == null) continue;
                if (Vector3.Distance(a.transform.position, f.position) > 8f) continue;
                string af = FactionCombatRules.GetFaction(a.gameObject);
                if (FactionCombatRules.AreHostile(f.faction, af)) enemiesNearby += 1f;
            }

            if (enemiesNearby > 0f)
            {
                // Crossings lose 1.8 per hostile agent per tick and roads lose 0.55. For example,
                // three agents at a bridge take 5.4 each tick, so dropping from 100 to 24 or less
                // takes 15 ticks, about 75 seconds.
                float drain = f.type == LogisticsTerrainType.Bridge || f.type == LogisticsTerrainType.Ferry ? 1.8f : 0.55f;
                f.integrity = Mathf.Max(0f, f.integrity - enemiesNearby * drain);
                // Only crossings can become blocked, and the !f.blocked check means the penalty
                // and log entry fire once, when the threshold is first crossed.
                if ((f.type == LogisticsTerrainType.Bridge || f.type == LogisticsTerrainType.Ferry) && f.integrity <= 24f && !f.blocked)
                {
                    f.blocked = true;
                    lastEvent = f.name + " của " + FactionVisualRegistry.ShortName(f.faction) + " bị phá, tuyến hậu cần tắc nghẽn!";
                    FactionTerritorySupplyController.Instance?.ApplyTemporaryRoutePenalty(f.faction, 0.24f, 28f);
                    GameEventLog.Instance?.Add("CẮT TUYẾN: " + lastEvent);
                }
            }
            else if (!f.blocked)
            {
                // With no enemies near, an unblocked feature recovers 0.12 per five-second tick. A
                // blocked one does not recover here and stays blocked until RepairNearestCrossing
                // raises it to 40 or more.
                f.integrity = Mathf.Min(100f, f.integrity + 0.12f);
            }
        }

        /// <summary>
        /// Returns the feature of the given faction whose radius contains pos and whose centre is
        /// closest. If features overlap, the nearest centre wins. Returns null when none covers
        /// pos.
        /// </summary>
        private RouteFeature Best(string faction, Vector3 pos)
        {
            RouteFeature best = null;
            float bestDist = float.MaxValue;
            foreach (RouteFeature f in features)
            {
                if (f.faction != faction) continue;
                float d = Vector3.Distance(pos, f.position);
                if (d <= f.radius && d < bestDist) { bestDist = d; best = f; }
            }
            return best;
        }

        public float MovementMultiplier(string faction, Vector3 pos)
        {
            RouteFeature f = Best(faction, pos);
            if (f == null) return 1f;
            // Integrity scales each type's speed between a damaged minimum and an intact maximum.
            // An imperial road at 50 integrity gives Lerp(1.00, 1.28, 0.5) = 1.14.
            float integrityFactor = Mathf.Clamp01(f.integrity / 100f);
            // A blocked crossing returns a flat 0.35 whatever its integrity, so this check has to
            // come before the switch.
            if (f.blocked && (f.type == LogisticsTerrainType.Bridge || f.type == LogisticsTerrainType.Ferry)) return 0.35f;
            switch (f.type)
            {
                case LogisticsTerrainType.ImperialRoad: return Mathf.Lerp(1.00f, 1.28f, integrityFactor);
                case LogisticsTerrainType.DirtRoad: return Mathf.Lerp(0.88f, 1.08f, integrityFactor);
                case LogisticsTerrainType.ForestTrack: return Mathf.Lerp(0.58f, 0.78f, integrityFactor);
                case LogisticsTerrainType.MountainTrack: return Mathf.Lerp(0.48f, 0.68f, integrityFactor);
                case LogisticsTerrainType.Bridge: return Mathf.Lerp(0.70f, 1.02f, integrityFactor);
                case LogisticsTerrainType.Ferry: return Mathf.Lerp(0.62f, 0.86f, integrityFactor);
            }
            return 1f;
        }

        /// <summary>
        /// Depends only on the feature type, not on integrity. Bridges, dirt roads and positions
        /// outside any feature return 1.
        /// </summary>
        public float AmbushMultiplier(string faction, Vector3 pos)
        {
            RouteFeature f = Best(faction, pos);
            if (f == null) return 1f;
            if (f.type == LogisticsTerrainType.ForestTrack) return 1.35f;
            if (f.type == LogisticsTerrainType.MountainTrack) return 1.25f;
            if (f.type == LogisticsTerrainType.Ferry) return 1.18f;
            if (f.type == LogisticsTerrainType.ImperialRoad) return 0.86f;
            return 1f;
        }

        public bool IsCrossingBlocked(string faction, Vector3 pos)
        {
            RouteFeature f = Best(faction, pos);
            return f != null && f.blocked && (f.type == LogisticsTerrainType.Bridge || f.type == LogisticsTerrainType.Ferry);
        }

        /// <summary>
        /// Checks all of the faction's features regardless of position.
        /// </summary>
        public bool HasBlockedCrossing(string faction)
        {
            foreach (RouteFeature f in features)
                if (f.faction == faction && f.blocked && (f.type == LogisticsTerrainType.Bridge || f.type == LogisticsTerrainType.Ferry)) return true;
            return false;
        }

        /// <summary>
        /// Picks the nearest Bridge or Ferry owned by a hostile faction, then does nothing if even
        /// that one is more than 18 units away. Damage below 1 is raised to 1.
        /// </summary>
        public void DamageNearestEnemyCrossing(string attackerFaction, Vector3 pos, float damage)
        {
            RouteFeature target = null;
            float best = float.MaxValue;
            foreach (RouteFeature f in features)
            {
                if (f.faction == attackerFaction) continue;
                if (f.type != LogisticsTerrainType.Bridge && f.type != LogisticsTerrainType.Ferry) continue;
                if (!FactionCombatRules.AreHostile(attackerFaction, f.faction)) continue;
                float d = Vector3.Distance(pos, f.position);
                if (d < best) { best = d; target = f; }
            }
            if (target == null || best > 18f) return;
            target.integrity = Mathf.Max(0f, target.integrity - Mathf.Max(1f, damage));
            // Any hit that leaves integrity at 24 or below blocks the crossing, applies the
            // owner's supply penalty and logs the attacker. This path does not update lastEvent.
            if (target.integrity <= 24f)
            {
                target.blocked = true;
                FactionTerritorySupplyController.Instance?.ApplyTemporaryRoutePenalty(target.faction, 0.24f, 28f);
                GameEventLog.Instance?.Add("PHÁ CẦU: " + FactionVisualRegistry.ShortName(attackerFaction) + " phá " + target.name + " của " + FactionVisualRegistry.ShortName(target.faction) + ".");
            }
        }

        /// <summary>
        /// Picks the faction's own nearest crossing with no distance limit, so it always finds one
        /// whenever the faction has any.
        /// </summary>
        public void RepairNearestCrossing(string faction, Vector3 pos)
        {
            RouteFeature target = null;
            float best = float.MaxValue;
            foreach (RouteFeature f in features)
            {
                if (f.faction != faction) continue;
                if (f.type != LogisticsTerrainType.Bridge && f.type != LogisticsTerrainType.Ferry) continue;
                float d = Vector3.Distance(pos, f.position);
                if (d < best) { best = d; target = f; }
            }
            if (target == null) return;
            // Adds 30 and unblocks at 40 or more. A crossing blocked at 24 reaches 54 and reopens
            // after one repair, while one at 0 reaches 30 and needs a second repair (60) to
            // reopen.
            target.integrity = Mathf.Min(100f, target.integrity + 30f);
            if (target.integrity >= 40f) target.blocked = false;
            lastEvent = FactionVisualRegistry.ShortName(faction) + " sửa " + target.name + " lên " + Mathf.RoundToInt(target.integrity) + "%.";
            GameEventLog.Instance?.Add("SỬA TUYẾN: " + lastEvent);
        }

        private void OnGUI()
        {
            // The panel draws only when the gameplay UI gate is visible and the "nation_strategy"
            // window is visible, with true passed as that window's default.
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect r = new Rect(1110f, 360f, 445f, 150f);
            GUI.Box(r, "ĐƯỜNG BỘ • CẦU • BẾN ĐÒ");
            GUI.Label(new Rect(r.x + 12f, r.y + 28f, 420f, 36f), lastEvent);
            GUI.Label(new Rect(r.x + 12f, r.y + 66f, 420f, 20f), "Quan Đạo nhanh • Rừng/Núi chậm và dễ phục kích.");
            GUI.Label(new Rect(r.x + 12f, r.y + 89f, 420f, 20f), "Cầu/Bến bị phá có thể làm xe lương gần như tê liệt.");
            if (GUI.Button(new Rect(r.x + 12f, r.y + 115f, 175f, 24f), RtsUiIconRegistry.ContentWithText(UiIconId.Repair, "SỬA CẦU/BẾN", "Sửa chữa cầu hoặc bến vận tải")))
            {
                // The button always repairs for "shu", starting from its capital. Without a
                // capital controller it measures from the world origin instead of the map centre
                // used by BuildAll.
                Vector3 c = FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter("shu") : Vector3.zero;
                RepairNearestCrossing("shu", c);
            }
        }
    }
}
