/*
 * Map objects on the strategic layer scan every RtsUnit and compare squared distances to their own
 * position; most do this every frame, the settlement every half second. Treasure and discovery
 * spots pay StrategicMapController once and then destroy themselves. The capture site and the
 * settlement build up a capture value from nearby unit counts and pay out on a timer while the
 * player holds them. One-off rewards pick their resource type from the controller's running count.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Treasure on the strategic map, collected by the first living player unit that comes close.
    /// </summary>
    public sealed class StrategicTreasure : MonoBehaviour
    {
        private void Update()
        {
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (unit.Team != RtsTeam.Player || !unit.IsAlive) continue;
                // The threshold is a squared distance, so no square root is needed; it works out
                // to a pickup radius of about 2.6 units.
                if ((unit.transform.position - transform.position).sqrMagnitude > 6.7599993f) continue;
                // The count modulo 3 rotates through the first three ResourceType values, so
                // successive treasures give different resources; the count is read before
                // CollectTreasure changes it.
                var rt = (ResourceType)(StrategicMapController.Instance.TreasuresCollected % 3);
                StrategicMapController.Instance.CollectTreasure(rt, 125);
                // Destroy only takes effect at the end of the frame, so returning here stops a
                // second unit from collecting the same treasure in this loop.
                Destroy(gameObject);
                return;
            }
        }
    }

    /// <summary>
    /// Site captured by the side with more living units nearby; pays gold to the player while held.
    /// </summary>
    public sealed class StrategicCaptureSite : MonoBehaviour
    {
        /// <summary>
        /// Initialize must set this before the site can reach player control, because Update
        /// refunds gold through it.
        /// </summary>
        private PlayerEconomy economy;
        /// <summary>
        /// Runs from -10 (enemy held) to +10 (player held); any value in between counts as neutral.
        /// </summary>
        private float captureProgress;
        /// <summary>
        /// Starts at zero, so the first gold payment comes on the frame control is gained, then
        /// every 10 seconds after that.
        /// </summary>
        private float nextIncome;

        public bool IsPlayerControlled { get; private set; }

        public void Initialize(PlayerEconomy playerEconomy)
        {
            economy = playerEconomy;
        }

        private void Update()
        {
            int playerNear = 0, enemyNear = 0;
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (!unit.IsAlive) continue;
                // 36 is the squared radius, so units within 6 units count; any team other than the
                // player counts as enemy.
                if ((unit.transform.position - transform.position).sqrMagnitude > 36f) continue;
                if (unit.Team == RtsTeam.Player) playerNear++; else enemyNear++;
            }
            // The majority side moves progress by one per second for each of its own units. For
            // example, 3 players against 1 enemy move it 3 per second, reaching 10 from 0 in about
            // 3.3 seconds. Equal counts leave it unchanged.
            if (playerNear > enemyNear) captureProgress += Time.deltaTime * playerNear;
            else if (enemyNear > playerNear) captureProgress -= Time.deltaTime * enemyNear;
            captureProgress = Mathf.Clamp(captureProgress, -10f, 10f);
            IsPlayerControlled = captureProgress >= 10f;
            var renderer = GetComponent<Renderer>();
            renderer.material.color = IsPlayerControlled
                ? new Color(0.1f, 0.55f, 0.95f)
                : captureProgress <= -10f ? new Color(0.8f, 0.12f, 0.08f) : new Color(0.72f, 0.68f, 0.42f);
            if (!IsPlayerControlled || Time.time < nextIncome) return;
            nextIncome = Time.time + 10f;
            economy.Refund(ResourceType.Gold, 15);
        }
    }

    /// <summary>
    /// Discovery spot revealed by a living player scout that comes close.
    /// </summary>
    public sealed class StrategicDiscovery : MonoBehaviour
    {
        private void Update()
        {
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (unit.Team != RtsTeam.Player || unit.Role != RtsUnitRole.Scout || !unit.IsAlive) continue;
                if ((unit.transform.position - transform.position).sqrMagnitude > 16f) continue;
                var rt = (ResourceType)(StrategicMapController.Instance.Discoveries % 3);
                StrategicMapController.Instance.RecordDiscovery(rt, 75);
                Destroy(gameObject);
                return;
            }
        }
    }
    /// <summary>
    /// A village, county or pass that either side captures by holding a local unit majority; while
    /// the player owns it, it pays its food, wood and gold taxes every 30 seconds.
    /// </summary>
    public sealed class StrategicSettlement : MonoBehaviour
    {
        private float radius, required, capture, nextTick, nextIncome;
        private Renderer marker;
        public string SiteName { get; private set; }
        public StrategicSiteKind Kind { get; private set; }
        public RtsTeam? Owner { get; private set; }
        /// <summary>
        /// Progress toward the next change of owner, as a fraction; required is at least 3, so this
        /// never divides by zero.
        /// </summary>
        public float Capture01 { get { return capture / required; } }
        public int FoodTax { get; private set; } public int WoodTax { get; private set; } public int GoldTax { get; private set; }
        public bool SuppliesPlayer { get { return Owner == RtsTeam.Player; } } public bool SuppliesEnemy { get { return Owner == RtsTeam.Enemy; } }

        public void Initialize(string siteName, StrategicSiteKind kind, float captureRadius, float captureSeconds, int food, int wood, int gold)
        {
            SiteName = siteName; Kind = kind; radius = captureRadius; required = Mathf.Max(3f, captureSeconds);
            FoodTax = food; WoodTax = wood; GoldTax = gold; marker = GetComponent<Renderer>(); Refresh(); BuildSiteVisuals();
        }

        private void Update()
        {
            // Capture is checked twice per second, not every frame, so the increments in
            // EvaluateCapture are per tick.
            if (Time.time >= nextTick) { nextTick = Time.time + 0.5f; EvaluateCapture(); }
            if (Owner == RtsTeam.Player && Time.time >= nextIncome)
            {
                nextIncome = Time.time + 30f;
                // The administration controller takes the tax when it exists. Otherwise the three
                // taxes go straight to the first PlayerEconomy found, and nothing is paid if there
                // is none.
                if (TerritorialAdministrationController.Instance != null) TerritorialAdministrationController.Instance.CollectTax(this);
                else
                {
                    var econ = Object.FindAnyObjectByType<PlayerEconomy>();
                    if (econ != null) { econ.Refund(ResourceType.Food, FoodTax); econ.Refund(ResourceType.Wood, WoodTax); econ.Refund(ResourceType.Gold, GoldTax); }
                }
            }
        }
        private void BuildSiteVisuals()
        {
            // Pass and County each get their own layout; any other kind falls through to the
            // village-style layout at the end.
            if (Kind == StrategicSiteKind.Pass)
            {
                CreatePart("Quan Môn", new Vector3(0f, 1.6f, 0f), new Vector3(4.8f, 3.2f, 1.5f), new Color(0.42f, 0.31f, 0.2f));
                CreatePart("Quan Tường Bắc", new Vector3(-5.2f, 1f, 0f), new Vector3(5.5f, 2f, 1.2f), new Color(0.38f, 0.3f, 0.22f));
                CreatePart("Quan Tường Nam", new Vector3(5.2f, 1f, 0f), new Vector3(5.5f, 2f, 1.2f), new Color(0.38f, 0.3f, 0.22f));
                CreatePart("Phong Hỏa Đài", new Vector3(0f, 2.4f, 3f), new Vector3(2.2f, 4.8f, 2.2f), new Color(0.48f, 0.34f, 0.2f));
                return;
            }
            if (Kind == StrategicSiteKind.County)
            {
                CreatePart("Huyện Nha", new Vector3(0f, 1.25f, 0f), new Vector3(4.8f, 2.5f, 4f), new Color(0.54f, 0.36f, 0.2f));
                CreatePart("Kho Lương", new Vector3(-4.5f, 0.9f, 3.8f), new Vector3(3f, 1.8f, 2.8f), new Color(0.58f, 0.42f, 0.2f));
                CreatePart("Dân Cư", new Vector3(4.5f, 0.85f, -3.8f), new Vector3(3f, 1.7f, 2.8f), new Color(0.48f, 0.34f, 0.22f));
                return;
            }
            CreatePart("Thôn Trang", new Vector3(0f, .9f, 0f), new Vector3(3.5f, 1.8f, 3.2f), new Color(.52f, .36f, .2f));
            CreatePart("Nông Xá", new Vector3(3.8f, .7f, 3f), new Vector3(2.6f, 1.4f, 2.4f), new Color(.48f, .35f, .21f));
            CreatePart("Điền Trang", new Vector3(-4f, .08f, -3f), new Vector3(5.2f, .12f, 3.2f), new Color(.52f, .45f, .18f));
        }
        private void CreatePart(string suffix, Vector3 local, Vector3 scale, Color color)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = SiteName + " • " + suffix;
            // Passing false keeps the world position from being preserved, so the local position
            // and scale set next are relative to the site.
            part.transform.SetParent(transform, false);
            part.transform.localPosition = local; part.transform.localScale = scale;
            var mr = part.GetComponent<Renderer>(); if (mr != null) mr.material.color = color;
            // Decorative parts lose their colliders, so they take no part in physics or raycasts.
            var col = part.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
        }
        private void EvaluateCapture()
        {
            int player = 0, enemy = 0;
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>()) { if (unit == null) continue; if (!unit.IsAlive) continue; if ((unit.transform.position - transform.position).sqrMagnitude > radius * radius) continue; if (unit.Team == RtsTeam.Player) player++; else enemy++; }
            // On a tie, progress decays by 0.25 per tick, never below zero, and ownership stays
            // the same.
            if (player == enemy) { capture = Mathf.Max(0f, capture - .25f); return; }
            // If the majority side already owns the site, progress resets, so any new contest
            // starts from zero.
            RtsTeam collector = player > enemy ? RtsTeam.Player : RtsTeam.Enemy; if (Owner == collector) { capture = 0; return; }
            // Each tick adds 0.5 times the unit margin, capped at 4. With a margin of one that is
            // 1 per second, so required equals captureSeconds. With required 6 and a margin of 3,
            // progress gains 1.5 per tick and captures after 4 ticks, which is 2 seconds.
            capture += .5f * Mathf.Clamp(Mathf.Abs(player - enemy), 1, 4); if (capture < required) return;
            // Taking ownership pushes the first tax a full 30 seconds away and recolors the
            // marker.
            Owner = collector; capture = 0; nextIncome = Time.time + 30f; Refresh(); GameEventLog.Instance?.Add((collector == RtsTeam.Player ? "Quân ta" : "Quân địch") + " chiếm " + Kind + ": " + SiteName);
        }
        /// <summary>
        /// Neutral sites are tan, player-owned sites blue and enemy-owned sites red; if there is no
        /// renderer, recoloring is skipped.
        /// </summary>
        private void Refresh() { if (marker == null) return; marker.material.color = Owner == null ? new Color(.55f, .48f, .32f) : Owner == RtsTeam.Player ? new Color(.18f, .48f, .78f) : new Color(.72f, .18f, .14f); }
    }
}
