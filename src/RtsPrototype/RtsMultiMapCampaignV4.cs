/*
 * Runs a campaign layer over the multimap passage controller and the strategic operations
 * singletons. It loads authored region and portal data from a JSON resource, draws gate markers
 * for portals and lines for passages, and once per unscaled second moves queued troops and
 * resources, wears down fortifications and runs a small enemy reinforcement rule. Reinforcement
 * and logistics requests take garrison or stockpile amounts at once and credit the destination
 * only when the arrival time passes, so amounts in transit exist only in this component's lists.
 * Capture and Restore turn arrival times into remaining seconds, so queued orders survive a save
 * even though Time.unscaledTime differs between sessions. Awake loads the config before Start uses
 * it for portals and fortification maxima.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V4 layers authored campaign data over the V3 multimap controller.
    /// </summary>
    public sealed class RtsMultiMapCampaignV4 : MonoBehaviour
    {
        /// <summary>
        /// Per-region siege record keyed by RegionId; TickSieges rewrites Active and Attacker on
        /// every tick.
        /// </summary>
        [Serializable]
        public sealed class SiegeState
        {
            public string RegionId;
            public RtsTeam Attacker;
            /// <summary>
            /// Starts equal to FortificationMax and only drops during an active siege; nothing here
            /// raises it again.
            /// </summary>
            public float FortificationHp;
            public float FortificationMax;
            /// <summary>
            /// Grows by one per active second and decays at a quarter of that rate while inactive,
            /// floored at zero.
            /// </summary>
            public float SecondsUnderSiege;
            public bool Active;
        }

        /// <summary>
        /// Troops in transit; Strength was already taken from the source garrison when the order
        /// was queued.
        /// </summary>
        [Serializable]
        public sealed class ReinforcementOrder
        {
            public string FromRegion;
            public string ToRegion;
            public RtsTeam Team;
            public int Strength;
            /// <summary>
            /// Absolute Time.unscaledTime at which TickReinforcements adds Strength to the
            /// destination garrison.
            /// </summary>
            public float ArriveAt;
        }

        /// <summary>
        /// Resources in transit, already clamped to and removed from the source stockpile.
        /// </summary>
        [Serializable]
        public sealed class LogisticsOrder
        {
            public string FromRegion;
            public string ToRegion;
            public float Food;
            public float Wood;
            public float Gold;
            public float Supply;
            public float ArriveAt;
        }

        /// <summary>
        /// Shape of the JSON resource for JsonUtility; field names must match the JSON keys
        /// exactly.
        /// </summary>
        [Serializable]
        private sealed class Config
        {
            public string version;
            /// <summary>
            /// Any value other than "scene" in any case, including null, counts as logical mode.
            /// </summary>
            public string streamingMode;
            public RegionConfig[] regions;
            public PortalConfig[] portals;
        }

        [Serializable]
        private sealed class RegionConfig
        {
            public string id;
            public string name;
            public string sceneKey;
            public float[] center;
            public float[] arrival;
            /// <summary>
            /// Authored fortification maximum; zero or missing falls back to 900 for cities and 500
            /// otherwise.
            /// </summary>
            public float fortification;
        }

        [Serializable]
        private sealed class PortalConfig
        {
            public string id;
            public string region;
            public string target;
            /// <summary>
            /// Matched by substring to choose the gate colour in BuildPortalVisuals.
            /// </summary>
            public string kind;
            public float[] position;
            public float[] targetPosition;
        }

        /// <summary>
        /// Set by the first instance to wake; later duplicates remove their own component.
        /// </summary>
        public static RtsMultiMapCampaignV4 Instance { get; private set; }

        private Config config;
        private readonly List<SiegeState> sieges = new List<SiegeState>();
        private readonly List<ReinforcementOrder> reinforcements = new List<ReinforcementOrder>();
        private readonly List<LogisticsOrder> logistics = new List<LogisticsOrder>();
        private readonly List<GameObject> portalVisuals = new List<GameObject>();
        private readonly List<GameObject> routeVisuals = new List<GameObject>();
        private bool routeVisualsVisible = true;
        /// <summary>
        /// Unscaled time of the next one-second simulation step.
        /// </summary>
        private float nextTick;

        public IReadOnlyList<SiegeState> Sieges => sieges;
        public IReadOnlyList<ReinforcementOrder> Reinforcements => reinforcements;
        public IReadOnlyList<LogisticsOrder> Logistics => logistics;
        /// <summary>
        /// True when no config loaded or streamingMode is not "scene"; Capture saves it as
        /// "logical" or "scene".
        /// </summary>
        public bool LogicalStreamingMode => config == null ||
            !string.Equals(config.streamingMode, "scene", StringComparison.OrdinalIgnoreCase);

        private void Awake()
        {
            // Destroys only this component, not its GameObject, so other components on a duplicate
            // object remain.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
            LoadConfig();
        }

        private void Start()
        {
            // In single-map mode no visuals or siege records are built, and Update also returns
            // early, so the campaign stays idle.
            if (!RtsMatchSetup.IsMultiMapMode) return;
            BuildPortalVisuals();
            BuildRouteVisuals();
            EnsureSiegeStates();
        }

        private void OnDestroy()
        {
            ClearVisuals();
            // Clears the static only while it still points here, so a destroyed duplicate cannot
            // null the live instance.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // While the UI gate blocks input, the whole simulation pauses too, not only the
            // hotkey.
            if (!RtsGameplayUiGate.InputAllowed || !RtsMatchSetup.IsMultiMapMode) return;
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl) && UnityEngine.Input.GetKeyDown(KeyCode.F6))
            {
                routeVisualsVisible = !routeVisualsVisible;
                foreach (GameObject route in routeVisuals)
                    if (route != null) route.SetActive(routeVisualsVisible);
            }
            // Steps at most once per real second on unscaled time, so a zero timeScale does not
            // stop arrivals or sieges; missed seconds are not caught up, and a long frame still
            // counts as one step with dt of 1.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            // Arrivals are applied before siege damage and the AI check read garrison values in
            // the same step.
            TickReinforcements();
            TickLogistics();
            TickSieges(1f);
            DefensiveAiTick();
        }

        private void LoadConfig()
        {
            // Path has no extension; a missing asset leaves config null, which makes
            // LogicalStreamingMode true and fortifications use their defaults.
            var asset = Resources.Load<TextAsset>("RTSData/multimap_v4");
            if (asset == null)
            {
                Debug.LogWarning("[MultiMap V4] multimap_v4.json missing; V2/V3 remain available.");
                return;
            }
            try
            {
                // A parse failure is caught and leaves config null with the same fallbacks.
                config = JsonUtility.FromJson<Config>(asset.text);
                Debug.Log("[MultiMap V4] authored route/portal metadata loaded.");
            }
            catch (Exception ex) { Debug.LogWarning("[MultiMap V4] config parse failed: " + ex.Message); }
        }

        private void BuildPortalVisuals()
        {
            if (config == null || config.portals == null) return;
            foreach (var p in config.portals)
            {
                // Portals with fewer than three position values get no gate.
                if (p == null || p.position == null || p.position.Length < 3) continue;
                var root = new GameObject("MultiMap Portal • " + p.id);
                root.transform.position = V3(p.position);

                // Restrained wooden/stone gate: enough to read in world-space,
                // not another giant floating marker over the playable scene.
                var left = GameObject.CreatePrimitive(PrimitiveType.Cylinder); left.name = "Gate Pillar L";
                left.transform.SetParent(root.transform, false); left.transform.localPosition = new Vector3(-1.2f,1.1f,0); left.transform.localScale = new Vector3(0.28f,1.1f,0.28f);
                var right = GameObject.CreatePrimitive(PrimitiveType.Cylinder); right.name = "Gate Pillar R";
                right.transform.SetParent(root.transform, false); right.transform.localPosition = new Vector3(1.2f,1.1f,0); right.transform.localScale = new Vector3(0.28f,1.1f,0.28f);
                var beam = GameObject.CreatePrimitive(PrimitiveType.Cube); beam.name = "Gate Beam";
                beam.transform.SetParent(root.transform, false); beam.transform.localPosition = new Vector3(0,2.15f,0); beam.transform.localScale = new Vector3(2.8f,0.26f,0.36f);
                // A kind containing "thuy" in any case gives blue; otherwise a kind containing
                // "Sơn" with exact case gives brown; anything else, null included, gives orange.
                var color = p.kind != null && p.kind.Contains("thuy", StringComparison.OrdinalIgnoreCase) ? new Color(.25f,.65f,.9f)
                    : p.kind != null && p.kind.Contains("Sơn") ? new Color(.58f,.46f,.28f) : new Color(.78f,.52f,.18f);
                // Reading Renderer.material makes a per-renderer material instance, so each gate
                // colours its own copy.
                foreach (var r in root.GetComponentsInChildren<Renderer>()) r.material.color = color;
                // Colliders are removed so the gate takes no part in physics or raycasts.
                foreach (var c in root.GetComponentsInChildren<Collider>()) Destroy(c);
                portalVisuals.Add(root);
            }
        }

        private void BuildRouteVisuals()
        {
            // Clears earlier lines first, so calling this again does not stack duplicates.
            ClearRouteVisuals();
            var mm = RtsMultiMapPassageController.Instance;
            if (mm == null) return;
            foreach (var p in mm.Passages)
            {
                // Keeps only the passage whose FromRegion sorts ordinally first, so a pair listed
                // both ways draws one line: A to B is drawn, B to A is skipped. A lone passage
                // from B to A draws nothing.
                if (string.CompareOrdinal(p.FromRegion, p.ToRegion) > 0) continue;
                var a = mm.Regions.FirstOrDefault(r => r.Id == p.FromRegion);
                var b = mm.Regions.FirstOrDefault(r => r.Id == p.ToRegion);
                if (a == null || b == null) continue;
                var route = new GameObject("Route • " + p.FromRegion + "-" + p.ToRegion);
                var line = route.AddComponent<LineRenderer>();
                line.positionCount = 2;
                // Each end is lifted 0.25 units above its region centre.
                line.SetPosition(0, a.Center + Vector3.up * .25f);
                line.SetPosition(1, b.Center + Vector3.up * .25f);
                line.startWidth = .18f; line.endWidth = .18f;
                // Each route gets its own material, gold fading from 0.85 to 0.45 alpha along the
                // line.
                line.material = new Material(Shader.Find("Sprites/Default"));
                line.startColor = new Color(.92f,.72f,.24f,.85f); line.endColor = new Color(.92f,.72f,.24f,.45f);
                routeVisuals.Add(route);
            }
        }

        private void ClearRouteVisuals() { foreach (var r in routeVisuals) if (r != null) Destroy(r); routeVisuals.Clear(); }
        /// <summary>
        /// Portal gates are only torn down here, which OnDestroy calls.
        /// </summary>
        private void ClearVisuals() { foreach (var p in portalVisuals) if (p != null) Destroy(p); portalVisuals.Clear(); ClearRouteVisuals(); }

        private void EnsureSiegeStates()
        {
            var mm = RtsMultiMapPassageController.Instance; if (mm == null) return;
            foreach (var region in mm.Regions)
            {
                // Regions that already have a record, restored ones included, keep their current
                // HP; only new regions get a fresh, full record.
                if (sieges.Any(s => s.RegionId == region.Id)) continue;
                var cfg = config != null && config.regions != null ? config.regions.FirstOrDefault(x => x.id == region.Id) : null;
                // For example, an authored 1200 gives 1200, and an authored 0 on a city gives 900.
                float max = cfg != null && cfg.fortification > 0 ? cfg.fortification : region.IsCity ? 900f : 500f;
                sieges.Add(new SiegeState{RegionId = region.Id, FortificationHp = max, FortificationMax = max});
            }
        }

        /// <summary>
        /// Moves garrison troops over an enabled direct passage. It returns false and changes
        /// nothing in single-map mode, for non-positive strength, with no matching passage, with an
        /// unknown source or with too small a garrison.
        /// </summary>
        public bool RequestReinforcement(string from, string to, RtsTeam team, int strength)
        {
            if (!RtsMatchSetup.IsMultiMapMode || strength <= 0) return false;
            var mm = RtsMultiMapPassageController.Instance; if (mm == null) return false;
            // Passages are directional: FromRegion must equal from, and a passage in the other
            // direction does not count.
            var passage = mm.Passages.FirstOrDefault(p => p.Enabled && p.FromRegion == from && p.ToRegion == to);
            var fromRegion = mm.Regions.FirstOrDefault(r => r.Id == from);
            if (passage == null || fromRegion == null) return false;
            if (team == RtsTeam.Player)
            {
                // Taken at once; if the destination is gone on arrival, TickReinforcements drops
                // the order and the troops are lost.
                if (fromRegion.PlayerGarrison < strength) return false; fromRegion.PlayerGarrison -= strength;
            }
            else
            {
                if (fromRegion.EnemyGarrison < strength) return false; fromRegion.EnemyGarrison -= strength;
            }
            // Travel takes at least one second; since ticks are one second apart, a TravelSeconds
            // of 0.3 is credited one to two seconds later.
            reinforcements.Add(new ReinforcementOrder{FromRegion = from, ToRegion = to, Team = team, Strength = strength, ArriveAt = Time.unscaledTime + Mathf.Max(1f, passage.TravelSeconds)});
            return true;
        }

        /// <summary>
        /// Each amount is clamped to between zero and the stock, so over-requests send what is
        /// there and negative requests send nothing. A blockaded source refuses outright.
        /// </summary>
        public bool SendLogistics(string from, string to, float food, float wood, float gold, float supply)
        {
            var sops = RtsMultiMapStrategicOperations.Instance; var mm = RtsMultiMapPassageController.Instance;
            if (sops == null || mm == null) return false;
            var passage = mm.Passages.FirstOrDefault(p => p.Enabled && p.FromRegion == from && p.ToRegion == to);
            var source = sops.Stockpiles.FirstOrDefault(s => s.RegionId == from);
            if (passage == null || source == null || source.Blockaded) return false;
            food = Mathf.Clamp(food, 0, source.Food); wood = Mathf.Clamp(wood, 0, source.Wood);
            gold = Mathf.Clamp(gold, 0, source.Gold); supply = Mathf.Clamp(supply, 0, source.Supply);
            // For example, asking for 50 food with 20 in stock sends 20; if all four amounts clamp
            // to zero, nothing is queued.
            if (food+wood+gold+supply <= 0) return false;
            source.Food -= food; source.Wood -= wood; source.Gold -= gold; source.Supply -= supply;
            logistics.Add(new LogisticsOrder{FromRegion=from,ToRegion=to,Food=food,Wood=wood,Gold=gold,Supply=supply,ArriveAt=Time.unscaledTime+Mathf.Max(1f,passage.TravelSeconds)});
            return true;
        }

        private void TickReinforcements()
        {
            var mm = RtsMultiMapPassageController.Instance; if (mm == null) return;
            // Iterates backwards so RemoveAt does not skip the next order.
            for (int i = reinforcements.Count - 1; i >= 0; i--)
            {
                var o = reinforcements[i]; if (Time.unscaledTime < o.ArriveAt) continue;
                var r = mm.Regions.FirstOrDefault(x => x.Id == o.ToRegion);
                // The garrison is credited only if the region still exists, but the order is
                // removed either way.
                if (r != null) { if (o.Team == RtsTeam.Player) r.PlayerGarrison += o.Strength; else r.EnemyGarrison += o.Strength; }
                reinforcements.RemoveAt(i);
            }
        }

        private void TickLogistics()
        {
            var sops = RtsMultiMapStrategicOperations.Instance; if (sops == null) return;
            for (int i = logistics.Count - 1; i >= 0; i--)
            {
                var o = logistics[i]; if (Time.unscaledTime < o.ArriveAt) continue;
                var dest = sops.Stockpiles.FirstOrDefault(s => s.RegionId == o.ToRegion);
                // Resources for a missing destination stockpile are dropped with the order.
                if (dest != null) { dest.Food += o.Food; dest.Wood += o.Wood; dest.Gold += o.Gold; dest.Supply += o.Supply; }
                logistics.RemoveAt(i);
            }
        }

        private void TickSieges(float dt)
        {
            var mm = RtsMultiMapPassageController.Instance; var sops = RtsMultiMapStrategicOperations.Instance;
            // Runs EnsureSiegeStates on every tick, so regions added later get records.
            if (mm == null || sops == null) return; EnsureSiegeStates();
            foreach (var siege in sieges)
            {
                var region = mm.Regions.FirstOrDefault(r => r.Id == siege.RegionId); if (region == null) continue;
                // A siege needs a stationary army with positive strength in a region owned by the
                // other side; if both sides qualify, the player is taken as attacker.
                bool playerThere = sops.Armies.Any(a => !a.Travelling && a.Team == RtsTeam.Player && a.RegionId == region.Id && a.Strength > 0) && region.EnemyOwned;
                bool enemyThere = sops.Armies.Any(a => !a.Travelling && a.Team == RtsTeam.Enemy && a.RegionId == region.Id && a.Strength > 0) && region.PlayerOwned;
                siege.Active = playerThere || enemyThere;
                // For example, 40 accumulated seconds decay to zero after 160 idle seconds.
                if (!siege.Active) { siege.SecondsUnderSiege = Mathf.Max(0, siege.SecondsUnderSiege - dt * .25f); continue; }
                siege.Attacker = playerThere ? RtsTeam.Player : RtsTeam.Enemy;
                siege.SecondsUnderSiege += dt;
                // Sums every stationary attacker army in the region; zero-strength armies add
                // nothing.
                int power = sops.Armies.Where(a => !a.Travelling && a.Team == siege.Attacker && a.RegionId == region.Id).Sum(a => a.Strength);
                // Damage is 15% of power per second with a floor of 1: power 30 deals 4.5, so a
                // 500 fort falls in about 112 ticks, while power 4 gives 0.6, raised to 1.
                float damage = Mathf.Max(1f, power * .15f) * dt;
                siege.FortificationHp = Mathf.Max(0, siege.FortificationHp - damage);
                // Once breached, HP stays at zero, and every tick takes two from the defending
                // garrison, floored at zero.
                if (siege.FortificationHp <= 0)
                {
                    if (siege.Attacker == RtsTeam.Player) region.EnemyGarrison = Mathf.Max(0, region.EnemyGarrison - 2);
                    else region.PlayerGarrison = Mathf.Max(0, region.PlayerGarrison - 2);
                }
            }
        }

        /// <summary>
        /// For each enemy-owned region with threat above 0.55 and fewer than 8 troops, sends 4 from
        /// the first other enemy region holding at least 12 with an enabled direct passage. Troops
        /// in transit are not counted, so a region can be sent another 4 every tick until arrivals
        /// lift it to 8.
        /// </summary>
        private void DefensiveAiTick()
        {
            if (!RtsMatchSetup.EnemyAiEnabled) return;
            var mm = RtsMultiMapPassageController.Instance; if (mm == null) return;
            foreach (var target in mm.Regions.Where(r => r.EnemyOwned && r.Threat > .55f))
            {
                if (target.EnemyGarrison >= 8) continue;
                var source = mm.Regions.Where(r => r.EnemyOwned && r.Id != target.Id && r.EnemyGarrison >= 12)
                    .FirstOrDefault(r => mm.Passages.Any(p => p.Enabled && p.FromRegion == r.Id && p.ToRegion == target.Id));
                if (source != null) RequestReinforcement(source.Id, target.Id, RtsTeam.Enemy, 4);
            }
        }

        /// <summary>
        /// Stores arrival times as remaining seconds clamped at zero, and enums as ints.
        /// </summary>
        public SavedMultiMapCampaignV4 Capture()
        {
            var data = new SavedMultiMapCampaignV4 { routeVisualsVisible = routeVisualsVisible, streamingMode = LogicalStreamingMode ? "logical" : "scene" };
            foreach (var s in sieges)
                data.sieges.Add(new SavedMultiMapSiege { regionId = s.RegionId, attacker = (int)s.Attacker, fortificationHp = s.FortificationHp, fortificationMax = s.FortificationMax, seconds = s.SecondsUnderSiege, active = s.Active });
            foreach (var o in reinforcements)
                data.reinforcements.Add(new SavedMultiMapReinforcement { fromRegion = o.FromRegion, toRegion = o.ToRegion, team = (int)o.Team, strength = o.Strength, remainingSeconds = Mathf.Max(0, o.ArriveAt - Time.unscaledTime) });
            foreach (var o in logistics)
                data.logistics.Add(new SavedMultiMapLogistics { fromRegion = o.FromRegion, toRegion = o.ToRegion, food=o.Food,wood=o.Wood,gold=o.Gold,supply=o.Supply,remainingSeconds=Mathf.Max(0,o.ArriveAt-Time.unscaledTime) });
            return data;
        }

        /// <summary>
        /// Replaces all three lists, leaving any list empty when its saved counterpart is null.
        /// Team ints are clamped to 0 through 1, and arrival times are rebased on the current
        /// unscaled time.
        /// </summary>
        public void Restore(SavedMultiMapCampaignV4 data)
        {
            if (data == null) return;
            routeVisualsVisible = data.routeVisualsVisible;
            sieges.Clear(); reinforcements.Clear(); logistics.Clear();
            if (data.sieges != null) foreach (var s in data.sieges) sieges.Add(new SiegeState { RegionId=s.regionId, Attacker=(RtsTeam)Mathf.Clamp(s.attacker,0,1), FortificationHp=s.fortificationHp, FortificationMax=s.fortificationMax, SecondsUnderSiege=s.seconds, Active=s.active });
            if (data.reinforcements != null) foreach (var o in data.reinforcements) reinforcements.Add(new ReinforcementOrder { FromRegion=o.fromRegion,ToRegion=o.toRegion,Team=(RtsTeam)Mathf.Clamp(o.team,0,1),Strength=o.strength,ArriveAt=Time.unscaledTime+Mathf.Max(0,o.remainingSeconds) });
            if (data.logistics != null) foreach (var o in data.logistics) logistics.Add(new LogisticsOrder { FromRegion=o.fromRegion,ToRegion=o.toRegion,Food=o.food,Wood=o.wood,Gold=o.gold,Supply=o.supply,ArriveAt=Time.unscaledTime+Mathf.Max(0,o.remainingSeconds) });
            // Applies the saved visibility to route lines that already exist.
            foreach(var r in routeVisuals) if(r!=null) r.SetActive(routeVisualsVisible);
        }

        /// <summary>
        /// Null or short arrays give the origin.
        /// </summary>
        private static Vector3 V3(float[] v) { return v == null || v.Length < 3 ? Vector3.zero : new Vector3(v[0],v[1],v[2]); }
    }
}
