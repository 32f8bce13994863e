/*
 * Creates six fixed settlements (two counties, two passes, two villages) in Awake, each on a flat
 * collider-less cube carrying a StrategicSettlement component. Because they are built in Awake,
 * Sites is already filled when other objects loaded with the scene run their Start. The controller
 * answers nearest-site queries for attackers and owners and checks whether enemy units lie near a
 * route segment. It also counts supplying sites into an efficiency value and draws a summary panel
 * with a close button.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class StrategicSettlementController : MonoBehaviour
    {
        public static StrategicSettlementController Instance { get; private set; }
        public IReadOnlyList<StrategicSettlement> Sites => sites;

        private readonly List<StrategicSettlement> sites = new List<StrategicSettlement>();

        private void Awake()
        {
            Instance = this;
            CreateSites();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void CreateSites()
        {
            float side = ThreeKingdomsMapController.WorldSide;
            // Positions are fractions of the world side, so the layout scales with the map: the
            // counties lie west-north and east-south of the centre, the passes lie on the
            // north–south axis at ±19%, and the villages lie far west and east.
            Add("Huyện Hà Nội", StrategicSiteKind.County, new Vector3(-side * 0.13f, 0, side * 0.05f), 9f, 12f, 30, 10, 10);
            Add("Huyện Trung Nguyên", StrategicSiteKind.County, new Vector3(side * 0.12f, 0, -side * 0.08f), 9f, 12f, 25, 10, 15);
            Add("Hổ Lao Quan", StrategicSiteKind.Pass, new Vector3(0, 0, side * 0.19f), 8f, 15f, 5, 15, 15);
            Add("Bạch Mã Tân Quan", StrategicSiteKind.Pass, new Vector3(0, 0, -side * 0.19f), 8f, 15f, 10, 10, 15);
            Add("Thanh Hà Ấp", StrategicSiteKind.Village, new Vector3(-side * 0.22f, 0, -side * 0.02f), 7f, 9f, 20, 10, 5);
            Add("Đông Lâm Ấp", StrategicSiteKind.Village, new Vector3(side * 0.22f, 0, side * 0.02f), 7f, 9f, 15, 15, 5);
        }

        private void Add(string n, StrategicSiteKind k, Vector3 p, float r, float sec, int food, int wood, int gold)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = k + " • " + n;
            go.transform.position = p + Vector3.up * 0.08f;
            // The marker footprint is 55% of the site radius, so r = 9 gives a 4.95-unit square.
            go.transform.localScale = new Vector3(r * 0.55f, 0.08f, r * 0.55f);
            Collider col = go.GetComponent<Collider>();
            if (col != null) Destroy(col);

            StrategicSettlement s = go.AddComponent<StrategicSettlement>();
            s.Initialize(n, k, r, sec, food, wood, gold);
            sites.Add(s);
        }

        public StrategicSettlement FindNearestTargetSite(RtsTeam attacker, Vector3 position)
        {
            StrategicSettlement best = null;
            float bestDist = float.MaxValue;
            foreach (StrategicSettlement s in sites)
            {
                // Sites with no owner and sites held by any other team count as targets; the
                // result is null when the attacker holds every site.
                if (s == null || (s.Owner.HasValue && s.Owner.Value == attacker)) continue;
                float d = (s.transform.position - position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = s;
                }
            }
            return best;
        }

        public StrategicSettlement FindNearestOwnedSite(RtsTeam team, Vector3 position)
        {
            StrategicSettlement best = null;
            float bestDist = float.MaxValue;
            foreach (StrategicSettlement s in sites)
            {
                // Unowned sites never match; the result is null when the team holds none.
                if (s == null || !s.Owner.HasValue || s.Owner.Value != team) continue;
                float d = (s.transform.position - position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = s;
                }
            }
            return best;
        }

        public bool IsRouteThreatened(RtsTeam team, Vector3 from, Vector3 to, float corridor)
        {
            Vector3 seg = to - from;
            float lenSq = seg.sqrMagnitude;
            // Searches every RtsUnit in the scene on each call, and any alive unit not on the
            // given team counts as a threat.
            RtsUnit[] units = Object.FindObjectsByType<RtsUnit>();
            foreach (RtsUnit u in units)
            {
                if (u == null || !u.IsAlive || u.Team == team) continue;
                // Projects the unit onto the segment and clamps it to the ends. For example, from
                // (0,0,0) to (10,0,0) with a unit at (15,0,3): t = 150/100 → 1, the nearest point
                // is (10,0,0), the squared distance is 34, and a corridor of 6 (36) reports a
                // threat. A near-zero-length segment measures from the start point.
                float t = lenSq > 0.001f ? Mathf.Clamp01(Vector3.Dot(u.transform.position - from, seg) / lenSq) : 0f;
                Vector3 nearest = from + seg * t;
                if ((u.transform.position - nearest).sqrMagnitude <= corridor * corridor) return true;
            }
            return false;
        }

        public int PlayerSupplySites
        {
            get
            {
                int n = 0;
                foreach (StrategicSettlement s in sites) if (s != null && s.SuppliesPlayer) n++;
                return n;
            }
        }

        public int EnemySupplySites
        {
            get
            {
                int n = 0;
                foreach (StrategicSettlement s in sites) if (s != null && s.SuppliesEnemy) n++;
                return n;
            }
        }

        /// <summary>
        /// Efficiency is 0.35 plus 0.11 per supplying site, capped at 1: three sites give 0.68, and
        /// all six give 1.01, shown as 1.
        /// </summary>
        public float PlayerSupplyEfficiency => Mathf.Clamp01(0.35f + PlayerSupplySites * 0.11f);
        public float EnemySupplyEfficiency => Mathf.Clamp01(0.35f + EnemySupplySites * 0.11f);

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;

            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;

            int ours = 0, theirs = 0, neutral = 0;
            // Sites with no owner count as neutral, Player-owned sites count as ours, and any
            // other owner counts as theirs.
            foreach (StrategicSettlement s in sites) if (s != null) { if (!s.Owner.HasValue) neutral++; else if (s.Owner.Value == RtsTeam.Player) ours++; else theirs++; }

            Rect r = new Rect(Screen.width - 250f, 210f, 230f, 92f);
            GUI.Box(r, "CHÂU QUẬN • QUAN ẢI");
            // Closing hides the shared "nation_strategy" window and returns before drawing the
            // rest of the panel.
            if (GUI.Button(new Rect(r.xMax - 28f, r.y + 3f, 24f, 20f), RtsUiIconRegistry.Content(UiIconId.Close, "Đóng chiến lược châu quận", "X"))) { RtsUiWindowManager.SetVisible("nation_strategy", false); return; }
            GUI.Label(new Rect(Screen.width - 238f, 236f, 210f, 20f), "Ta " + ours + " • Địch " + theirs + " • Trung lập " + neutral);
            // Shown as a rounded percentage, so 0.68 displays as 68%.
            GUI.Label(new Rect(Screen.width - 238f, 256f, 210f, 20f), "Tiếp tế ta: " + Mathf.RoundToInt(PlayerSupplyEfficiency * 100f) + "%");
            GUI.Label(new Rect(Screen.width - 238f, 276f, 210f, 20f), "Thuế lãnh địa: mỗi 30 giây");
        }
    }
}
