/*
 * Runs a strategic layer over the multi-map regions, refreshed on a two-second real-time tick.
 * Each tick, regional stockpiles grow with ownership, travelling armies arrive, stationary armies
 * and garrisons fight, occupation meters move toward capture, blockade flags update, and the enemy
 * raises or moves one army. Region ownership, garrisons and passages are read from
 * RtsMultiMapPassageController and written back on capture. Stockpiles and armies can be saved and
 * restored, and a Ctrl+F8 window shows regions, armies and the latest alerts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsMultiMapStrategicOperations : MonoBehaviour
    {
        /// <summary>
        /// Occupation is the shared capture meter from 0 to 1, and Blockaded scales income in
        /// TickEconomy.
        /// </summary>
        [Serializable] public sealed class RegionalStockpile { public string RegionId; public float Food = 500f, Wood = 350f, Gold = 180f, Supply = 100f, Occupation; public bool Blockaded; }
        /// <summary>
        /// ArriveAt is in unscaled seconds, and Sieging is set on arrival in a region owned by the
        /// other team.
        /// </summary>
        [Serializable] public sealed class StrategicArmy { public string Id; public RtsTeam Team; public string RegionId, DestinationId; public int Strength; public float ArriveAt; public bool Travelling, Sieging; public float Morale = 1f; }
        [Serializable] private sealed class GraphData { public RegionConfig[] regions; public PassageConfig[] passages; }
        [Serializable] private sealed class RegionConfig { public string id, name; public bool city, home; }
        [Serializable] private sealed class PassageConfig { public string id, a, b, kind; public float seconds, cost; }
        /// <summary>
        /// Stays null when the asset is missing or fails to parse.
        /// </summary>
        private GraphData graph;
        private bool open;
        private Vector2 scroll;
        private float nextTick;
        /// <summary>
        /// Holds the last number used in army ids, so the next id is one higher.
        /// </summary>
        private int armySerial;
        private readonly List<RegionalStockpile> stockpiles = new List<RegionalStockpile>();
        private readonly List<StrategicArmy> armies = new List<StrategicArmy>();
        private readonly List<string> alerts = new List<string>();
        private Rect rect = new Rect(650f, 92f, 560f, 610f);
        public static RtsMultiMapStrategicOperations Instance { get; private set; }
        public IReadOnlyList<RegionalStockpile> Stockpiles => stockpiles;
        public IReadOnlyList<StrategicArmy> Armies => armies;
        public IReadOnlyList<string> Alerts => alerts;
        /// <summary>
        /// Only the first instance is kept, and a later duplicate removes this component.
        /// Stockpiles are created here only if the passage controller already exists.
        /// </summary>
        private void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; LoadGraph(); EnsureStockpiles(); }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Update()
        {
            // The window closes whenever gameplay input is blocked or the match is not multi-map,
            // and the strategic simulation pauses too.
            if (!RtsGameplayUiGate.InputAllowed || !RtsMatchSetup.IsMultiMapMode) { open = false; return; }
            if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.F8)) open = !open;
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 2f;
            // Economy runs first, so it uses the blockade flags from the previous tick. Armies
            // with no strength left are removed in the army tick before occupation and blockades
            // check who is present.
            TickEconomy(2f); TickStrategicArmies(); TickOccupation(2f); RefreshBlockades(); EnemyStrategicDecision();
        }
        private void LoadGraph()
        {
            var asset = Resources.Load<TextAsset>("RTSData/multimap_v3");
            if (asset == null) { Debug.LogWarning("[MultiMap V3] Authored graph missing; V2 runtime graph remains active."); return; }
            try { graph = JsonUtility.FromJson<GraphData>(asset.text); Debug.Log("[MultiMap V3] Graph loaded."); }
            catch (Exception ex) { Debug.LogWarning("[MultiMap V3] Graph parse failed: " + ex.Message); }
        }
        private void EnsureStockpiles()
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            // Home regions start with larger stocks (900/700/350/160 against 500/350/180/100).
            // Regions that already have a stockpile are skipped, so repeat calls add only regions
            // that have appeared since.
            foreach (var r in passages.Regions) if (!stockpiles.Any(s => s.RegionId == r.Id)) stockpiles.Add(new RegionalStockpile { RegionId = r.Id, Food = r.IsHome ? 900 : 500, Wood = r.IsHome ? 700 : 350, Gold = r.IsHome ? 350 : 180, Supply = r.IsHome ? 160 : 100 });
        }
        private RegionalStockpile Stock(string id) => stockpiles.FirstOrDefault(s => s.RegionId == id);
        private RtsMultiMapPassageController.RegionState Region(string id) { var passages = RtsMultiMapPassageController.Instance; return passages == null ? null : passages.Regions.FirstOrDefault(r => r.Id == id); }
        private void TickEconomy(float dt)
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            // Repeated each tick so regions added after Awake also get a stockpile.
            EnsureStockpiles();
            foreach (var r in passages.Regions)
            {
                var s = Stock(r.Id); if (s == null) continue;
                // A player-owned, blockaded region gains Food at 2 × 3.2 × 1 × 0.45 = 2.88 per
                // tick. A neutral region with no blockade gains 2 × 3.2 × 0.35 = 2.24 per tick.
                float ownership = r.PlayerOwned ? 1f : r.EnemyOwned ? .85f : .35f; float blockade = s.Blockaded ? .45f : 1f;
                s.Food = Mathf.Min(5000f, s.Food + dt * 3.2f * ownership * blockade);
                s.Wood = Mathf.Min(5000f, s.Wood + dt * 2.2f * ownership * blockade);
                s.Gold = Mathf.Min(5000f, s.Gold + dt * 1.1f * ownership * blockade);
                // Supply is the only resource also held above zero, and its cap of 500 is lower
                // than the 5000 cap on the other resources.
                s.Supply = Mathf.Clamp(s.Supply + dt * 1.5f * ownership * blockade, 0f, 500f);
            }
        }
        /// <summary>
        /// Does not take troops from any garrison, so callers that want that must deduct them
        /// first.
        /// </summary>
        public bool CreateStrategicArmy(RtsTeam team, string regionId, int strength)
        {
            if (!RtsMatchSetup.IsMultiMapMode || Region(regionId) == null || strength <= 0) return false;
            // Strength above 500 is cut to 500. Ids count up from ARMY-1.
            armies.Add(new StrategicArmy { Id = "ARMY-" + (++armySerial), Team = team, RegionId = regionId, Strength = Mathf.Clamp(strength, 1, 500), Morale = 1f }); AddAlert((team == RtsTeam.Player ? "Ta" : "Địch") + " lập đạo quân chiến lược tại " + Region(regionId).DisplayName + '.'); return true;
        }
        public bool OrderStrategicArmy(string armyId, string destinationId)
        {
            // An army already on the move cannot be redirected.
            var army = armies.FirstOrDefault(a => a.Id == armyId); var passages = RtsMultiMapPassageController.Instance; if (army == null || passages == null || army.Travelling) return false;
            // Only a direct, enabled passage from the army's current region to the destination is
            // accepted.
            var passage = passages.Passages.FirstOrDefault(p => p.Enabled && p.FromRegion == army.RegionId && p.ToRegion == destinationId); if (passage == null) return false;
            // Arrival is checked only on the two-second tick, so an army can land up to two
            // seconds after ArriveAt.
            army.DestinationId = destinationId; army.ArriveAt = Time.unscaledTime + Mathf.Max(.5f, passage.TravelSeconds); army.Travelling = true; army.Sieging = false;
            AddAlert(army.Id + " hành quân: " + Region(army.RegionId).DisplayName + " → " + Region(destinationId).DisplayName + '.'); return true;
        }
        private void TickStrategicArmies()
        {
            // Runs backwards over the list by index.
            for (int i = armies.Count - 1; i >= 0; i--)
            {
                var army = armies[i];
                // A siege ends once the held region is no longer owned by the other team.
                if (army.Sieging && !army.Travelling) { var held = Region(army.RegionId); if (held == null || !(army.Team == RtsTeam.Player ? held.EnemyOwned : held.PlayerOwned)) army.Sieging = false; }
                if (!army.Travelling || Time.unscaledTime < army.ArriveAt) continue;
                army.RegionId = army.DestinationId; army.DestinationId = ""; army.Travelling = false;
                var r = Region(army.RegionId); if (r != null && (army.Team == RtsTeam.Player ? r.EnemyOwned : r.PlayerOwned)) { army.Sieging = true; AddAlert((army.Team == RtsTeam.Player ? "Ta" : "Địch") + " bắt đầu công thành tại " + r.DisplayName + "!"); }
            }
            ResolveSieges();
        }
        private void ResolveSieges()
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            foreach (var region in passages.Regions)
            {
                var attackers = armies.Where(a => !a.Travelling && a.RegionId == region.Id && a.Team == RtsTeam.Player).ToList();
                var defenders = armies.Where(a => !a.Travelling && a.RegionId == region.Id && a.Team == RtsTeam.Enemy).ToList();
                // Stationary armies and the region's garrisons fight only when both sides have a
                // positive total. The Sieging flag plays no part in this.
                int atk = attackers.Sum(a => a.Strength) + region.PlayerGarrison, def = defenders.Sum(a => a.Strength) + region.EnemyGarrison; if (atk <= 0 || def <= 0) continue;
                // Each side deals 4% of its total, rounded, and at least 1. With 60 against 10,
                // the attackers deal 2 and the defenders deal 1. Both values are computed before
                // either side is damaged, so the exchange is simultaneous.
                int atkDamage = Mathf.Max(1, Mathf.RoundToInt(atk * .04f)), defDamage = Mathf.Max(1, Mathf.RoundToInt(def * .04f));
                DamageSide(defenders, ref region.EnemyGarrison, atkDamage); DamageSide(attackers, ref region.PlayerGarrison, defDamage);
            }
            // Armies worn down to zero by any region's fight are dropped here.
            armies.RemoveAll(a => a.Strength <= 0);
        }
        private static void DamageSide(List<StrategicArmy> side, ref int garrison, int damage)
        {
            // The garrison absorbs damage first, and whatever remains goes to the armies in list
            // order. Damage beyond all of them is discarded.
            int taken = Mathf.Min(garrison, damage); garrison -= taken; damage -= taken;
            for (int i = 0; i < side.Count && damage > 0; i++) { int t = Mathf.Min(side[i].Strength, damage); side[i].Strength -= t; damage -= t; }
        }
        private void TickOccupation(float dt)
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            foreach (var r in passages.Regions)
            {
                var s = Stock(r.Id); if (s == null) continue;
                // Travelling or empty armies do not count as presence. Progress made by one side
                // stays on the meter if the other side then takes sole presence.
                bool playerPresent = armies.Any(a => !a.Travelling && a.Team == RtsTeam.Player && a.RegionId == r.Id && a.Strength > 0), enemyPresent = armies.Any(a => !a.Travelling && a.Team == RtsTeam.Enemy && a.RegionId == r.Id && a.Strength > 0);
                // One meter serves both sides. It fills at 0.035 per second (0.07 per tick, about
                // 15 ticks from empty to full) for a side holding sole presence in a region it does
                // not own, resets on capture, and drains at 0.02 per second otherwise.
                if (playerPresent && r.EnemyGarrison <= 0 && !enemyPresent) { s.Occupation = r.PlayerOwned ? Mathf.Max(0f, s.Occupation - dt * .02f) : Mathf.Clamp01(s.Occupation + dt * .035f); if (s.Occupation >= 1f && !r.PlayerOwned) { passages.SetRegionOwnership(r.Id, true, false); s.Occupation = 0f; AddAlert("CHIẾM THÀNH: " + r.DisplayName + " đã thuộc quyền kiểm soát của ta."); } }
                else if (enemyPresent && r.PlayerGarrison <= 0 && !playerPresent) { s.Occupation = r.EnemyOwned ? Mathf.Max(0f, s.Occupation - dt * .02f) : Mathf.Clamp01(s.Occupation + dt * .035f); if (s.Occupation >= 1f && !r.EnemyOwned) { passages.SetRegionOwnership(r.Id, false, true); s.Occupation = 0f; AddAlert("MẤT THÀNH: " + r.DisplayName + " đã rơi vào tay địch!"); } }
                else s.Occupation = Mathf.Max(0f, s.Occupation - dt * .02f);
            }
        }
        private void RefreshBlockades()
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            foreach (var r in passages.Regions)
            {
                var s = Stock(r.Id); if (s == null) continue;
                // Any stationary army of the opposing team blockades an owned region. Neutral
                // regions are never blockaded.
                bool blockaded = armies.Any(a => !a.Travelling && a.RegionId == r.Id && ((r.PlayerOwned && a.Team == RtsTeam.Enemy) || (r.EnemyOwned && a.Team == RtsTeam.Player)));
                // An alert is raised only when a blockade begins, not when it lifts.
                if (s.Blockaded != blockaded) { s.Blockaded = blockaded; if (blockaded) AddAlert("PHONG TỎA: tuyến tiếp tế của " + r.DisplayName + " bị gián đoạn."); }
            }
        }
        private void EnemyStrategicDecision()
        {
            if (!RtsMatchSetup.EnemyAiEnabled) return;
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) return;
            // Each tick handles one enemy army at most. With none idle, the enemy-owned region
            // with the largest garrison gives up half its garrison, to a maximum of 12, to form a
            // new army, provided it holds at least 8. A garrison of 15 gives 7, and one of 30
            // gives 12.
            var idle = armies.FirstOrDefault(a => a.Team == RtsTeam.Enemy && !a.Travelling && !a.Sieging); if (idle == null) { var source = passages.Regions.Where(r => r.EnemyOwned).OrderByDescending(r => r.EnemyGarrison).FirstOrDefault(); if (source != null && source.EnemyGarrison >= 8) { int n = Mathf.Min(12, source.EnemyGarrison / 2); source.EnemyGarrison -= n; CreateStrategicArmy(RtsTeam.Enemy, source.Id, n); } return; }
            // Player-owned neighbours score 100 plus their threat, so they rank ahead of other
            // regions unless threat values differ by more than 100.
            var target = passages.Passages.Where(p => p.Enabled && p.FromRegion == idle.RegionId).Select(p => new { p, r = Region(p.ToRegion) }).Where(x => x.r != null).OrderByDescending(x => x.r.PlayerOwned ? 100f + x.r.Threat : x.r.Threat).FirstOrDefault();
            // Other targets are taken only on a 35% roll. An idle army with no enabled outgoing
            // passage stays put.
            if (target != null && (target.r.PlayerOwned || UnityEngine.Random.value < .35f)) OrderStrategicArmy(idle.Id, target.r.Id);
        }
        /// <summary>
        /// Alerts are kept newest first, and the list is trimmed to 16 entries.
        /// </summary>
        private void AddAlert(string text) { alerts.Insert(0, text); if (alerts.Count > 16) alerts.RemoveAt(alerts.Count - 1); Debug.Log("[Strategic Operations] " + text); }
        public SavedMultiMapStrategicV3 CaptureStrategicState()
        {
            var data = new SavedMultiMapStrategicV3();
            foreach (var s in stockpiles) data.stockpiles.Add(new SavedMultiMapStockpile { regionId = s.RegionId, food = s.Food, wood = s.Wood, gold = s.Gold, supply = s.Supply, occupation = s.Occupation, blockaded = s.Blockaded });
            // Arrival is stored as remaining seconds, because the unscaled clock does not carry
            // over into a later session.
            foreach (var a in armies) data.armies.Add(new SavedMultiMapStrategicArmy { id = a.Id, team = (int)a.Team, regionId = a.RegionId, destinationId = a.DestinationId, strength = a.Strength, morale = a.Morale, travelling = a.Travelling, sieging = a.Sieging, remainingSeconds = a.Travelling ? Mathf.Max(0f, a.ArriveAt - Time.unscaledTime) : 0f });
            return data;
        }
        public void RestoreStrategicState(SavedMultiMapStrategicV3 data)
        {
            // A null save leaves the current state untouched. Otherwise the stockpiles and armies
            // are replaced completely.
            if (data == null) return; stockpiles.Clear(); armies.Clear();
            if (data.stockpiles != null) foreach (var s in data.stockpiles) stockpiles.Add(new RegionalStockpile { RegionId = s.regionId, Food = s.food, Wood = s.wood, Gold = s.gold, Supply = s.supply, Occupation = s.occupation, Blockaded = s.blockaded });
            // Team values are clamped to 0 or 1, and ArriveAt is rebuilt from the current clock.
            if (data.armies != null) foreach (var a in data.armies) armies.Add(new StrategicArmy { Id = a.id, Team = (RtsTeam)Mathf.Clamp(a.team, 0, 1), RegionId = a.regionId, DestinationId = a.destinationId, Strength = a.strength, Morale = a.morale, Travelling = a.travelling, Sieging = a.sieging, ArriveAt = Time.unscaledTime + Mathf.Max(0f, a.remainingSeconds) });
            // New army ids continue numbering above the highest restored id.
            armySerial = armies.Count;
            // Checks the text after the five-character ARMY- prefix. With ids ARMY-3 and ARMY-9
            // the counter starts at 2 and rises to 9, so the next army is ARMY-10. Starting from
            // the count keeps numbering above the list size even when no id parses.
            foreach (var a in armies) if (a.Id != null && a.Id.StartsWith("ARMY-") && int.TryParse(a.Id.Substring(5), out int n) && n > armySerial) armySerial = n;
        }
        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode || !open) return;
            // The window id is fixed, and the negative depth draws it above GUI elements with a
            // higher depth.
            GUI.depth = -9100; rect = GUI.Window(938215, rect, DrawWindow, "MULTI-MAP V3 • CÔNG THÀNH CHIẾN [Ctrl+F8]");
        }
        private void DrawWindow(int id)
        {
            var passages = RtsMultiMapPassageController.Instance; if (passages == null) { GUILayout.Label("MultiMap runtime chưa sẵn sàng."); return; }
            GUILayout.Label("KHO VÙNG • ĐẠO QUÂN • CÔNG THÀNH • PHONG TỎA • CHIẾM ĐÓNG");
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(455));
            foreach (var r in passages.Regions)
            {
                var s = Stock(r.Id);
                GUILayout.BeginVertical("box");
                string owner = r.PlayerOwned ? "TA" : r.EnemyOwned ? "ĐỊCH" : "TRUNG LẬP";
                // Garrison is shown as player/enemy.
                GUILayout.Label(r.DisplayName + " • " + owner + " • Garrison " + r.PlayerGarrison + '/' + r.EnemyGarrison);
                if (s != null) GUILayout.Label("Kho: L" + s.Food.ToString("0") + " Gỗ" + s.Wood.ToString("0") + " V" + s.Gold.ToString("0") + " • Supply " + s.Supply.ToString("0") + " • Occupation " + (s.Occupation * 100f).ToString("0") + "%" + (s.Blockaded ? " • PHONG TỎA" : ""));
                var here = armies.Where(a => a.RegionId == r.Id && !a.Travelling).ToList();
                // Only stationary armies are listed, so marching armies appear in no region.
                if (here.Count > 0) GUILayout.Label("Đạo quân: " + string.Join(" | ", here.Select(a => a.Id + ":" + a.Team + ":" + a.Strength)));
                GUILayout.EndVertical();
            }
            GUILayout.EndScrollView();
            // Only the five newest alerts are shown. Dragging works from the top 28 pixels of the
            // window.
            GUILayout.Label("Cảnh báo mới:"); foreach (var a in alerts.Take(5)) GUILayout.Label("• " + a); GUI.DragWindow(new Rect(0, 0, 10000, 28));
        }
    }
}
