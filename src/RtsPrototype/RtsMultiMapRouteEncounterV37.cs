using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Route encounters V37: a marching player army (a transfer of the passage controller) meets an
    /// AI army in transit (RtsMultiMapAiArmyTransitV35) on the same road, either direction (a road is
    /// the passage pair "id-a"/"id-b" that AddBi builds). Each pair fights once. Each side loses half
    /// the other side's power, rounded and capped at its own size; the player's power is its unit
    /// count times the stance factor (AmbushReady 1.5, ScoutAhead 1.15, ForcedMarch 0.85, otherwise
    /// 1), and a Concealed army slips past. Losses are taken from the marching groups, and a report
    /// is kept, newest first (at most 12).
    /// </summary>
    public sealed class RtsMultiMapRouteEncounterV37 : MonoBehaviour
    {
        public sealed class Report
        {
            public string Route; public int PlayerBefore, PlayerLoss, EnemyBefore, EnemyLoss; public string Result; public float Time;
        }
        const int MaxReports = 12;
        public static RtsMultiMapRouteEncounterV37 Instance { get; private set; }
        readonly List<Report> reports = new List<Report>();
        readonly Dictionary<RtsMultiMapAiArmyTransitV35.Transit, HashSet<string>> met = new Dictionary<RtsMultiMapAiArmyTransitV35.Transit, HashSet<string>>();
        RtsMultiMapPassageController graph;
        float nextTick;
        public IReadOnlyList<Report> Reports => reports;

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void Start() { graph = RtsMultiMapPassageController.Instance; if (!RtsMatchSetup.IsMultiMapMode || graph == null) enabled = false; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Transfers and transits run on unscaled time, so the check does too.</summary>
        void Update()
        {
            if (!enabled || graph == null || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.5f;
            var ai = RtsMultiMapAiArmyTransitV35.Instance; if (ai == null) return;
            var transits = ai.ActiveTransits.ToList();
            foreach (var gone in met.Keys.Where(k => !transits.Contains(k)).ToList()) met.Remove(gone);
            foreach (var transfer in graph.GetPlayerTransfers())
            {
                var route = graph.Passages.FirstOrDefault(p => p != null && p.Id == transfer.PassageId);
                if (route == null || transfer.UnitCount <= 0) continue;
                foreach (var transit in transits)
                {
                    if (transit == null || transit.Strength <= 0 || RoadOf(transit.PassageId) != RoadOf(route.Id)) continue;
                    if (!met.TryGetValue(transit, out var seen)) { seen = new HashSet<string>(); met[transit] = seen; }
                    if (!seen.Add(route.Id)) continue;
                    Fight(route, transfer, transit, ai);
                }
            }
        }

        void Fight(RtsMultiMapPassageController.PassageState route, RtsMultiMapPassageController.TransferSnapshot transfer, RtsMultiMapAiArmyTransitV35.Transit transit, RtsMultiMapAiArmyTransitV35 ai)
        {
            string routeName = NameOf(route.FromRegion) + " → " + NameOf(route.ToRegion);
            if (transfer.Stance == RtsMultiMapPassageController.TransitStance.Concealed)
            {
                Debug.Log($"[RouteEncounter V37] CONCEALED • {routeName} • enemy={transit.Strength} passed unseen");
                return;
            }
            int playerBefore = transfer.UnitCount, enemyBefore = transit.Strength;
            float playerPower = playerBefore * StanceFactor(transfer.Stance);
            int playerLoss = Mathf.Min(playerBefore, Mathf.RoundToInt(enemyBefore * 0.5f));
            int enemyLoss = Mathf.Min(enemyBefore, Mathf.RoundToInt(playerPower * 0.5f));
            playerLoss = graph.ApplyTransferLosses(route.Id, playerLoss);
            enemyLoss = ai.ApplyTransitLosses(transit.PassageId, enemyLoss);
            string result = enemyLoss >= enemyBefore ? "ĐỊCH BỊ TIÊU DIỆT" : playerLoss >= playerBefore ? "QUÂN TA BỊ TIÊU DIỆT" :
                playerPower > enemyBefore ? "TA THẮNG" : playerPower < enemyBefore ? "ĐỊCH THẮNG" : "GIẰNG CO";
            var report = new Report { Route = routeName, PlayerBefore = playerBefore, PlayerLoss = playerLoss, EnemyBefore = enemyBefore, EnemyLoss = enemyLoss, Result = result, Time = Time.unscaledTime };
            reports.Insert(0, report);
            if (reports.Count > MaxReports) reports.RemoveRange(MaxReports, reports.Count - MaxReports);
            GameEventLog.Instance?.Add($"GIAO CHIẾN TRÊN ĐƯỜNG • {routeName} • Ta -{playerLoss} • Địch -{enemyLoss} • {result}");
            Debug.Log($"[RouteEncounter V37] {routeName} • stance={transfer.Stance} • player {playerBefore}(-{playerLoss}) • enemy {enemyBefore}(-{enemyLoss}) • {result}");
        }

        internal static float StanceFactor(RtsMultiMapPassageController.TransitStance stance)
        {
            switch (stance)
            {
                case RtsMultiMapPassageController.TransitStance.AmbushReady: return 1.5f;
                case RtsMultiMapPassageController.TransitStance.ScoutAhead: return 1.15f;
                case RtsMultiMapPassageController.TransitStance.ForcedMarch: return 0.85f;
                default: return 1f;
            }
        }
        /// <summary>The road of a directed passage: its id without the "-a"/"-b" direction suffix.</summary>
        internal static string RoadOf(string passageId)
        {
            if (string.IsNullOrEmpty(passageId)) return string.Empty;
            return passageId.EndsWith("-a", StringComparison.Ordinal) || passageId.EndsWith("-b", StringComparison.Ordinal) ? passageId.Substring(0, passageId.Length - 2) : passageId;
        }
        string NameOf(string id) { var r = graph.Regions.FirstOrDefault(x => x != null && x.Id == id); return r != null ? r.DisplayName : id; }
    }
}
