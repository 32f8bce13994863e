using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// City capture V32 for the cities of the passage graph. A side takes a city by holding its
    /// core (32 units around the city centre) with living units for RequiredSeconds while the other
    /// side has no living unit and no standing building there; a city whose Town Center still
    /// stands is therefore taken through the Town Center (RtsBuilding V164 reports that capture
    /// here). Progress falls back at 0.4 s per second when nobody holds the core, and is frozen
    /// while both sides are inside. A completed capture hands the region over in the graph.
    /// </summary>
    public sealed class RtsMultiMapCityCaptureV32 : MonoBehaviour
    {
        public const float CoreRadius = 32f;
        public sealed class CityState
        {
            public string RegionId;
            public string Status = string.Empty;
            public float CaptureProgress;
            public float RequiredSeconds = 20f;
            public RtsTeam CapturingTeam;
        }
        public static RtsMultiMapCityCaptureV32 Instance { get; private set; }
        readonly Dictionary<string, CityState> cities = new Dictionary<string, CityState>(StringComparer.Ordinal);
        RtsMultiMapPassageController graph;
        float tickTimer;

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void Start() { graph = RtsMultiMapPassageController.Instance; if (!RtsMatchSetup.IsMultiMapMode) enabled = false; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>The capture state of a city region; null for unknown regions and for regions that are not cities.</summary>
        public CityState Get(string regionId)
        {
            if (graph == null) graph = RtsMultiMapPassageController.Instance;
            var r = graph != null ? graph.Regions.FirstOrDefault(x => x != null && x.IsCity && string.Equals(x.Id, regionId, StringComparison.Ordinal)) : null;
            if (r == null) return null;
            if (!cities.TryGetValue(r.Id, out var city)) { city = new CityState { RegionId = r.Id }; cities[r.Id] = city; city.Status = OwnerText(r); }
            return city;
        }

        public void NotifyTownCenterCapturedV164(string regionId, RtsTeam newTeam)
        {
            var city = Get(regionId); if (city == null) return;
            city.CaptureProgress = 0f; city.CapturingTeam = newTeam;
            city.Status = (newTeam == RtsTeam.Player ? "PHE TA" : "PHE ĐỊCH") + " ĐÃ CHIẾM THÀNH CHÍNH";
            Debug.Log($"[CityCapture V32] TOWN CENTER CAPTURED • region={regionId} • team={newTeam}");
        }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (graph == null) graph = RtsMultiMapPassageController.Instance;
            if (graph == null) return;
            // Gameplay time: the capture stops while the game is paused.
            tickTimer += Time.deltaTime;
            if (tickTimer < 0.5f) return;
            float dt = tickTimer; tickTimer = 0f;
            var units = FindObjectsByType<RtsUnit>().Where(u => u != null && u.IsAlive).ToList();
            var buildings = FindObjectsByType<RtsBuilding>().Where(b => b != null && b.IsAlive).ToList();
            foreach (var r in graph.Regions.Where(x => x != null && x.IsCity).ToList()) Tick(r, Get(r.Id), units, buildings, dt);
        }

        void Tick(RtsMultiMapPassageController.RegionState r, CityState city, List<RtsUnit> units, List<RtsBuilding> buildings, float dt)
        {
            if (city == null) return;
            Vector3 cityCenter = RtsFactionBattlefieldLayout.ResolveCityCenter(r.Id, r.Center);
            Vector3 core = RtsBattlefieldRuntimeBindingV43.Instance != null ? RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(r.Id, cityCenter) : cityCenter;
            int player = units.Count(u => u.Team == RtsTeam.Player && Inside(u.transform.position, core));
            int enemy = units.Count(u => u.Team == RtsTeam.Enemy && Inside(u.transform.position, core));
            bool playerHold = buildings.Any(b => b.Team == RtsTeam.Player && Inside(b.transform.position, core));
            bool enemyHold = buildings.Any(b => b.Team == RtsTeam.Enemy && Inside(b.transform.position, core));
            RtsTeam? attacker = null;
            if (!r.PlayerOwned && player > 0 && enemy == 0 && !enemyHold) attacker = RtsTeam.Player;
            else if (!r.EnemyOwned && enemy > 0 && player == 0 && !playerHold) attacker = RtsTeam.Enemy;
            if (attacker.HasValue)
            {
                // A new attacker first wears down the other side's progress.
                if (city.CaptureProgress > 0f && city.CapturingTeam != attacker.Value) { city.CaptureProgress = Mathf.Max(0f, city.CaptureProgress - dt); city.Status = "TRANH CHẤP"; return; }
                city.CapturingTeam = attacker.Value;
                city.CaptureProgress = Mathf.Min(city.RequiredSeconds, city.CaptureProgress + dt);
                if (city.CaptureProgress >= city.RequiredSeconds) { Complete(r, city); return; }
                city.Status = (attacker.Value == RtsTeam.Player ? "PHE TA" : "PHE ĐỊCH") + " ĐANG CHIẾM " + Mathf.RoundToInt(city.CaptureProgress / city.RequiredSeconds * 100f) + "%";
                return;
            }
            if (player > 0 && enemy > 0) { city.Status = "TRANH CHẤP"; return; }
            city.CaptureProgress = Mathf.Max(0f, city.CaptureProgress - dt * 0.4f);
            bool heldByBuildings = (player > 0 && enemyHold) || (enemy > 0 && playerHold);
            city.Status = OwnerText(r) + (heldByBuildings ? " • THÀNH CÒN ĐỨNG" : city.CaptureProgress > 0f ? " • ĐANG GIÀNH LẠI" : string.Empty);
        }

        void Complete(RtsMultiMapPassageController.RegionState r, CityState city)
        {
            bool player = city.CapturingTeam == RtsTeam.Player;
            graph.SetRegionOwnership(r.Id, player, !player);
            city.CaptureProgress = 0f;
            city.Status = (player ? "PHE TA" : "PHE ĐỊCH") + " ĐÃ CHIẾM THÀNH";
            string message = (player ? "ĐÃ CHIẾM THÀNH: " : "THÀNH THẤT THỦ: ") + r.DisplayName;
            RtsTopNotification.Show(message, player ? RtsNotificationType.Success : RtsNotificationType.Warning, 4f);
            GameEventLog.Instance?.Add(message);
            Debug.Log($"[CityCapture V32] CAPTURED • region={r.Id} • team={city.CapturingTeam}");
        }

        static bool Inside(Vector3 p, Vector3 core) { float dx = p.x - core.x, dz = p.z - core.z; return dx * dx + dz * dz <= CoreRadius * CoreRadius; }
        static string OwnerText(RtsMultiMapPassageController.RegionState r) { return r.PlayerOwned ? "PHE TA KIỂM SOÁT" : r.EnemyOwned ? "PHE ĐỊCH KIỂM SOÁT" : "TRUNG LẬP"; }
    }
}
