using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// The eight field camps of CENTRAL (Jingzhou victory). In a multi-map match the camps stand in
    /// a ring around the CENTRAL centre, camp 1 to the north and then clockwise every 45°. Each camp
    /// root carries RtsCentralFieldCampMarkerV84 (owner code, capture state) and a trigger collider as
    /// its click target.
    /// - A neutral camp is occupied by presence: while the units inside its capture ring (radius 10)
    ///   all belong to one force, that force's progress rises to full in 20 s of game time; when
    ///   several forces are inside it is frozen and shown as contested; when the ring is empty it
    ///   falls back at 0.02 per second. A force is a faction slot: a unit's force slot, else slot 0
    ///   for the player and slot 1 for the enemy; the owner code is that slot's faction.
    /// - An owned camp holds a Barracks objective (team of the owner, marked with
    ///   RtsCentralFieldCampObjectiveV75 so it trains nothing). Destroying it returns the camp to
    ///   neutral, so the raiders then take it by presence ("phá mục tiêu phòng thủ rồi tự chiếm").
    /// - Each player camp pays +100 gold and +100 silver every 5 minutes of game time.
    /// OwnedCampCountV4 counts camps with any owner; at 8/8 the Jingzhou victory gate opens.
    /// </summary>
    public sealed class RtsCentralFieldCampControllerV75 : MonoBehaviour
    {
        public const int CampCount = 8;
        public const string CentralRegion = "central";
        public const float RingRadius = 240f;
        public const float CaptureRadius = 10f;
        public const float CaptureSeconds = 20f;
        public const float PayoutSeconds = 300f;
        public const int PayoutGold = 100, PayoutSilver = 100;
        const string Neutral = "neutral";

        sealed class Camp
        {
            public int Index; public GameObject Root; public RtsCentralFieldCampMarkerV84 Marker; public Transform Visual;
            public RtsBuilding Objective; public RtsTeam OwnerTeam; public string ProgressSide = string.Empty; public RtsTeam ProgressTeam;
            public float NextPayoutAt = -1f;
        }

        public static RtsCentralFieldCampControllerV75 Instance { get; private set; }
        readonly List<Camp> camps = new List<Camp>();
        PlayerEconomy economy;
        float tickTimer;

        public int OwnedCampCountV4 => camps.Count(c => !c.Marker.IsNeutral);
        public bool AllCampsOwnedByAnyForceV4 => camps.Count == CampCount && OwnedCampCountV4 >= CampCount;
        public int PlayerOwnedCampCount => camps.Count(c => c.Marker.IsPlayerOwned);
        /// <summary>Seconds to the next payout of the player's camps; -1 when the player holds none.</summary>
        public float PlayerNextPayoutSeconds { get { var next = camps.Where(c => c.Marker.IsPlayerOwned && c.NextPayoutAt >= 0f).Select(c => c.NextPayoutAt).DefaultIfEmpty(-1f).Min(); return next < 0f ? -1f : Mathf.Max(0f, next - Time.time); } }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy()
        {
            foreach (var c in camps) if (c.Root != null) Destroy(c.Root);
            camps.Clear();
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (camps.Count == 0) BuildCamps();
            // Game time: capture and payouts stop while the match is paused.
            tickTimer += Time.deltaTime;
            if (tickTimer < 0.25f) return;
            float dt = tickTimer; tickTimer = 0f;
            var units = FindObjectsByType<RtsUnit>().Where(u => u != null && u.IsAlive && u.gameObject.activeInHierarchy).ToList();
            foreach (var c in camps) { if (c.Marker == null) continue; if (c.Marker.IsNeutral) TickCapture(c, units, dt); else TickOwned(c); }
        }

        void BuildCamps()
        {
            var graph = RtsMultiMapPassageController.Instance;
            var central = graph != null ? graph.Regions.FirstOrDefault(r => r != null && string.Equals(r.Id, CentralRegion, StringComparison.OrdinalIgnoreCase)) : null;
            Vector3 center = central != null ? central.Center : Vector3.zero;
            if (central != null && RtsBattlefieldRuntimeBindingV43.Instance != null) center = RtsBattlefieldRuntimeBindingV43.Instance.ToPresentationPosition(central.Id, center);
            for (int i = 1; i <= CampCount; i++)
            {
                float a = (i - 1) * 45f * Mathf.Deg2Rad;
                var root = new GameObject("CENTRAL • DOANH TRẠI " + i);
                root.transform.position = center + new Vector3(Mathf.Sin(a) * RingRadius, 0f, Mathf.Cos(a) * RingRadius);
                var click = root.AddComponent<BoxCollider>();
                click.isTrigger = true; click.center = new Vector3(0f, 1f, 0f); click.size = new Vector3(CaptureRadius * 2f, 2f, CaptureRadius * 2f);
                var marker = root.AddComponent<RtsCentralFieldCampMarkerV84>();
                marker.CampIndex = i; marker.OwnerCode = Neutral;
                var visual = RtsSpecialArchitectureVisualV1.CreateBattlefieldCamp6x6(root.transform, Neutral);
                RtsSpecialArchitecturePresentationV11.EnsureCamp(root.transform);
                camps.Add(new Camp { Index = i, Root = root, Marker = marker, Visual = visual != null ? visual.transform : null });
            }
            Debug.Log($"[FieldCamp V75] {CampCount} CENTRAL camps built around {center} • ring={RingRadius:0}");
        }

        void TickCapture(Camp c, List<RtsUnit> units, float dt)
        {
            Vector3 p = c.Root.transform.position;
            var inside = units.Where(u => { float dx = u.transform.position.x - p.x, dz = u.transform.position.z - p.z; return dx * dx + dz * dz <= CaptureRadius * CaptureRadius; }).ToList();
            var sides = inside.Select(SideCode).Distinct().ToList();
            var m = c.Marker;
            if (sides.Count == 0) { m.CaptureProgress01 = Mathf.Max(0f, m.CaptureProgress01 - dt * 0.02f); if (m.CaptureProgress01 <= 0f) c.ProgressSide = string.Empty; m.CapturingSide = c.ProgressSide; return; }
            if (sides.Count > 1) { m.CapturingSide = string.Empty; return; }
            string side = sides[0];
            float step = dt / CaptureSeconds;
            // Another force's progress has to be worn down before this force's own starts.
            if (m.CaptureProgress01 > 0f && !string.IsNullOrEmpty(c.ProgressSide) && !string.Equals(c.ProgressSide, side, StringComparison.OrdinalIgnoreCase))
            { m.CaptureProgress01 = Mathf.Max(0f, m.CaptureProgress01 - step); m.CapturingSide = c.ProgressSide; return; }
            c.ProgressSide = side; c.ProgressTeam = inside[0].Team; m.CapturingSide = side;
            m.CaptureProgress01 = Mathf.Min(1f, m.CaptureProgress01 + step);
            if (m.CaptureProgress01 >= 1f) TakeCamp(c, side, c.ProgressTeam);
        }

        void TickOwned(Camp c)
        {
            if (c.Objective == null || !c.Objective.IsAlive) { LoseCamp(c); return; }
            if (!c.Marker.IsPlayerOwned || c.NextPayoutAt < 0f || Time.time < c.NextPayoutAt) return;
            c.NextPayoutAt = Time.time + PayoutSeconds;
            if (economy == null) economy = FindAnyObjectByType<PlayerEconomy>();
            if (economy == null) return;
            economy.Refund(ResourceType.Gold, PayoutGold);
            economy.AddSilver(PayoutSilver);
            GameEventLog.Instance?.Add($"DOANH TRẠI {c.Index} • tiếp tế +{PayoutGold} Vàng +{PayoutSilver} Bạc");
        }

        void TakeCamp(Camp c, string side, RtsTeam team)
        {
            var m = c.Marker;
            m.OwnerCode = side; m.CaptureProgress01 = 0f; m.CapturingSide = string.Empty; c.ProgressSide = string.Empty;
            c.OwnerTeam = team;
            c.Objective = CreateObjective(c, team);
            c.NextPayoutAt = m.IsPlayerOwned ? Time.time + PayoutSeconds : -1f;
            if (c.Visual != null) RtsSpecialArchitectureVisualV1.ApplyFactionTint(c.Visual, side);
            int owned = OwnedCampCountV4;
            string who = m.IsPlayerOwned ? "PHE TA" : FactionVisualRegistry.ShortName(side);
            RtsTopNotification.Show($"DOANH TRẠI {c.Index} thuộc về {who} • có chủ {owned}/{CampCount}", m.IsPlayerOwned ? RtsNotificationType.Success : RtsNotificationType.Warning, 3f);
            GameEventLog.Instance?.Add($"DOANH TRẠI {c.Index} • {who} chiếm đóng • có chủ {owned}/{CampCount}");
            Debug.Log($"[FieldCamp V75] CAPTURED • camp={c.Index} • owner={side} • team={team} • owned={owned}/{CampCount}");
            if (owned >= CampCount) RtsTopNotification.Show("8/8 DOANH TRẠI CÓ CHỦ • KINH CHÂU HẾT BẢO HỘ", RtsNotificationType.Warning, 4f);
        }

        void LoseCamp(Camp c)
        {
            string previous = c.Marker.OwnerCode;
            bool wasPlayer = c.Marker.IsPlayerOwned;
            c.Marker.OwnerCode = Neutral; c.Marker.CaptureProgress01 = 0f; c.Marker.CapturingSide = string.Empty; c.ProgressSide = string.Empty;
            c.Objective = null; c.NextPayoutAt = -1f;
            if (c.Visual != null) RtsSpecialArchitectureVisualV1.ApplyFactionTint(c.Visual, Neutral);
            RtsTopNotification.Show($"DOANH TRẠI {c.Index} bị phá • trở lại trung lập", wasPlayer ? RtsNotificationType.Warning : RtsNotificationType.Info, 3f);
            GameEventLog.Instance?.Add($"DOANH TRẠI {c.Index} • mục tiêu phòng thủ bị phá • {previous} mất trại");
            Debug.Log($"[FieldCamp V75] LOST • camp={c.Index} • previous={previous} • owned={OwnedCampCountV4}/{CampCount}");
        }

        RtsBuilding CreateObjective(Camp c, RtsTeam team)
        {
            var host = GameObject.CreatePrimitive(PrimitiveType.Cube);
            host.name = "Doanh Trại " + c.Index + " • Mục Tiêu Phòng Thủ";
            host.transform.SetParent(c.Root.transform, false);
            host.transform.localPosition = new Vector3(0f, 2f, 0f);
            host.transform.localScale = new Vector3(6f, 4f, 6f);
            host.AddComponent<RtsCentralFieldCampObjectiveV75>();
            var building = host.AddComponent<RtsBuilding>();
            building.Initialize(RtsBuildingType.Barracks, team, null, RtsBootstrap.Instance, false);
            // The camp's own visual stands for the building, so the host's renderers stay hidden.
            foreach (var r in host.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            return building;
        }

        /// <summary>The faction code of the force a unit fights for.</summary>
        static string SideCode(RtsUnit u)
        {
            int slot = u.ForceSlotIndexV4 >= 0 ? u.ForceSlotIndexV4 : (u.Team == RtsTeam.Player ? 0 : 1);
            return RtsMatchSetup.GetFactionSlot(slot).ToString();
        }

        Camp Get(int campIndex) { return camps.FirstOrDefault(c => c.Index == campIndex && c.Marker != null); }
        public bool IsPlayerCamp(int campIndex) { var c = Get(campIndex); return c != null && c.Marker.IsPlayerOwned; }
        public string GetCampOwnerCodeV7(int campIndex) { var c = Get(campIndex); return c != null && !string.IsNullOrWhiteSpace(c.Marker.OwnerCode) ? c.Marker.OwnerCode : Neutral; }
        public float GetCampCaptureProgressV10(int campIndex) { var c = Get(campIndex); return c != null ? Mathf.Clamp01(c.Marker.CaptureProgress01) : 0f; }
        public string GetCampContextActionV10(int campIndex) { var c = Get(campIndex); return c != null ? c.Marker.ContextAction : string.Empty; }
        /// <summary>Health of the camp's objective; a neutral camp is whole (1).</summary>
        public float GetCampHealth01(int campIndex)
        {
            var c = Get(campIndex); if (c == null) return 0f;
            if (c.Marker.IsNeutral) return 1f;
            return c.Objective != null && c.Objective.MaxHealth > 0f ? Mathf.Clamp01(c.Objective.Health / c.Objective.MaxHealth) : 0f;
        }
        /// <summary>Seconds to the camp's next payout; -1 unless the player holds it.</summary>
        public float GetCampNextPayoutSeconds(int campIndex) { var c = Get(campIndex); return c != null && c.Marker.IsPlayerOwned && c.NextPayoutAt >= 0f ? Mathf.Max(0f, c.NextPayoutAt - Time.time) : -1f; }

        /// <summary>Switches the view to CENTRAL and puts the camera on the camp; no order is given.</summary>
        public void FocusCampV7(int campIndex) { var c = Get(campIndex); if (c != null) StartCoroutine(FocusRoutine(c.Root.transform.position)); }
        /// <summary>Same as FocusCampV7, for the player's own camps only.</summary>
        public void FocusPlayerCamp(int campIndex) { if (IsPlayerCamp(campIndex)) FocusCampV7(campIndex); }

        IEnumerator FocusRoutine(Vector3 position)
        {
            var graph = RtsMultiMapPassageController.Instance;
            if (graph != null && !string.Equals(graph.ViewedRegionId, CentralRegion, StringComparison.OrdinalIgnoreCase) && graph.ViewRegionV469(CentralRegion, false))
            {
                // The battlefield view sets the camera bounds on its next update; focusing earlier
                // would be clamped to the old map.
                yield return null; yield return null;
            }
            var cam = FindAnyObjectByType<RtsCameraController>();
            if (cam != null) cam.FocusAt(position);
        }
    }
}
