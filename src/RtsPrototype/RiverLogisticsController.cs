/*
 * Runs each faction's river supply line: it places one port per faction near its capital, launches
 * supply ships toward the capital and destroys them when they arrive or are sunk. Update moves
 * every ship each frame, delivers cargo on arrival, and every 1.5 seconds lets nearby hostile
 * agents damage ships. Each port has a blockade level and an integrity level. Enemies near a port
 * raise the blockade and lower integrity, which slows ships, blocks new dispatches and lowers the
 * availability figure. Other controllers can push the blockade up or down through the public
 * methods, and OnGUI shows the port states.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    // Tầng 4: giang lộ và bến bãi. Thuyền vận lương chạy trên đường thủy,
    // dễ bị đánh chìm khi bến hỏng hoặc giang lộ bị phong tỏa. Nước Ngô mạnh thủy hơn.
    public sealed class RiverLogisticsController : MonoBehaviour
    {
        /// <summary>
        /// Per-faction port state; integrity and blockade both stay within 0–100 through the clamps
        /// in TickPorts and the blockade methods.
        /// </summary>
        private sealed class RiverPort
        {
            public string faction = "";
            public string name = "";
            public Vector3 position;
            public float integrity = 100f;
            /// <summary>
            /// Starts at 0; at 90 or more DispatchRiverTransport refuses new ships.
            /// </summary>
            public float blockade;
            public GameObject root;
        }

        /// <summary>
        /// One ship in flight; it is removed from the list when it arrives, is sunk or its root
        /// object disappears.
        /// </summary>
        private sealed class Transport
        {
            public string faction = "";
            /// <summary>
            /// Passed through unchanged to the depot on arrival; it does not affect where the ship
            /// sails, which is always the capital centre.
            /// </summary>
            public CapitalDepotType destination;
            public float cargo;
            public Vector3 target;
            public GameObject root;
            /// <summary>
            /// Ship health, reduced only by ResolveThreat; at zero or below the ship and its cargo
            /// are lost.
            /// </summary>
            public float hp = 120f;
        }

        public static RiverLogisticsController Instance { get; private set; }
        private readonly List<RiverPort> ports = new List<RiverPort>();
        private readonly List<Transport> transports = new List<Transport>();
        /// <summary>
        /// Latest delivery or sinking message, drawn at the top of the OnGUI box.
        /// </summary>
        private string lastEvent = "Các bến thủy vận đang thông suốt.";
        /// <summary>
        /// Time of the next threat check; starting at 0 makes the very first frame run one.
        /// </summary>
        private float nextThreat;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Only clears the singleton if it still points here, so a newer instance is not unset
            // by an older one being destroyed.
            if (Instance == this) Instance = null;
        }

        private void Start()
        {
            BuildPorts();
        }

        private void BuildPorts()
        {
            string[] factions = { "wei", "shu", "wu" };
            foreach (string faction in factions)
            {
                // Without a capital controller every faction's port is offset from the same world
                // centre.
                Vector3 capital = FactionCapitalController.Instance != null
                    ? FactionCapitalController.Instance.GetCapitalCenter(faction)
                    : ThreeKingdomsMapController.WorldCenter;
                // Wu's port sits 30 units to the west of its capital and the other two sit 30
                // units to the east, all 18 units south.
                Vector3 p = capital + new Vector3(faction == "wu" ? -30f : 30f, 0f, -18f);
                var root = new GameObject("Bến Thủy Vận • " + FactionVisualRegistry.ShortName(faction));
                root.transform.position = p;
                BuildPortVisual(root, faction);
                ports.Add(new RiverPort { faction = faction, name = "Bến Thủy Vận", position = p, root = root });
            }
        }

        private static void BuildPortVisual(GameObject root, string faction)
        {
            Color flag = FactionVisualRegistry.ColorFor(faction);
            GameObject dock = GameObject.CreatePrimitive(PrimitiveType.Cube);
            dock.transform.SetParent(root.transform, false);
            dock.name = "Cầu Tàu";
            dock.transform.localPosition = new Vector3(0f, 0.25f, 0f);
            dock.transform.localScale = new Vector3(5, 0.35f, 2.1f);
            var dockRenderer = dock.GetComponent<Renderer>();
            if (dockRenderer != null) dockRenderer.material.color = new Color(0.38f, 0.23f, 0.1f);
            var dockCollider = dock.GetComponent<Collider>();
            // The dock keeps a trigger collider but the flag loses its collider, so the flag
            // cannot catch clicks or raycasts.
            if (dockCollider != null) dockCollider.isTrigger = true;
            GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pole.transform.SetParent(root.transform, false);
            pole.name = "Thủy Kỳ";
            pole.transform.localPosition = new Vector3(1.7f, 2f, 0f);
            pole.transform.localScale = new Vector3(0.9f, 0.65f, 0.08f);
            var poleRenderer = pole.GetComponent<Renderer>();
            if (poleRenderer != null) poleRenderer.material.color = flag;
            var poleCollider = pole.GetComponent<Collider>();
            if (poleCollider != null) Destroy(poleCollider);
        }

        public bool DispatchRiverTransport(string faction, Vector3 source, CapitalDepotType destination, float amount)
        {
            RiverPort port = GetPort(faction);
            // Refuses the dispatch when the faction has no port, when its integrity is below 30,
            // when its blockade is at 90 or more, or when the amount is not positive. Because
            // TickPorts only lets integrity fall to 10, a damaged port blocks dispatches until it
            // has regenerated past 30.
            if (port == null || port.integrity < 30f || port.blockade >= 90f || amount <= 0f) return false;
            var root = new GameObject("Thuyền Vận Lương • " + FactionVisualRegistry.ShortName(faction));
            root.transform.position = source + new Vector3(0, 0.25f, 0);
            BuildShipVisual(root, faction);
            // The ship always heads to the faction's capital centre, and `source` only sets where
            // it spawns.
            Vector3 target = FactionCapitalController.Instance != null
                ? FactionCapitalController.Instance.GetCapitalCenter(faction)
                : ThreeKingdomsMapController.WorldCenter;
            transports.Add(new Transport
            {
                faction = faction,
                destination = destination,
                cargo = amount,
                target = target,
                root = root
            });
            GameEventLog.Instance?.Add("THỦY VẬN: " + FactionVisualRegistry.ShortName(faction) + " xuất phát thuyền chở " + Mathf.RoundToInt(amount) + " vật tư.");
            return true;
        }

        private static void BuildShipVisual(GameObject root, string faction)
        {
            Color sail = FactionVisualRegistry.ColorFor(faction);
            GameObject hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.transform.SetParent(root.transform, false);
            hull.name = "Thân Thuyền";
            hull.transform.localScale = new Vector3(2.1f, 0.55f, 4.2f);
            var hr = hull.GetComponent<Renderer>();
            if (hr != null) hr.material.color = new Color(0.31f, 0.18f, 0.08f);
            var hc = hull.GetComponent<Collider>();
            if (hc != null) hc.isTrigger = true;
            GameObject sailObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sailObj.transform.SetParent(root.transform, false);
            sailObj.name = "Buồm";
            sailObj.transform.localPosition = new Vector3(0, 1.7f, 0);
            sailObj.transform.localScale = new Vector3(1.8f, 2.2f, 0.08f);
            var sr = sailObj.GetComponent<Renderer>();
            if (sr != null) sr.material.color = sail;
            var sc = sailObj.GetComponent<Collider>();
            if (sc != null) Destroy(sc);
        }

        private RiverPort GetPort(string faction)
        {
            // Linear search returning the first port of that faction; BuildPorts creates one per
            // faction.
            foreach (RiverPort p in ports) if (p.faction == faction) return p;
            return null;
        }

        private void Update()
        {
            // Iterates backwards because both this loop and ResolveThreat remove the current
            // index, and removing at i leaves the lower indices still to be visited intact.
            for (int i = transports.Count - 1; i >= 0; i--)
            {
                Transport t = transports[i];
                if (t.root == null) { transports.RemoveAt(i); continue; }
                RiverPort port = GetPort(t.faction);
                // Wu ships move fastest. Example: Wu with blockade 60 gets factor 1 − 60/120 =
                // 0.5, so speed is 3.4 × 1.28 × 0.5 ≈ 2.18 units per second.
                float leadership = t.faction == "wu" ? 1.28f : t.faction == "shu" ? 1.08f : 1f;
                // Dividing by 120 rather than 100 keeps movement possible at full blockade, where
                // the factor is about 0.17. The 0.45 floor below still applies.
                float blockade = port == null ? 1f : Mathf.Clamp01(1f - port.blockade / 120f);
                float speed = Mathf.Clamp(3.4f * leadership * blockade, 0.45f, 5.2f);
                t.root.transform.position = Vector3.MoveTowards(t.root.transform.position, t.target, speed * Time.deltaTime);
                // A ship counts as arrived within 2.5 units, so it never has to reach the exact
                // target point.
                if (Vector3.Distance(t.root.transform.position, t.target) < 2.5f)
                {
                    CapitalDepotIndustryController.Instance?.ReceiveShipment(t.faction, t.destination, t.cargo);
                    lastEvent = FactionVisualRegistry.ShortName(t.faction) + " thủy vận " + Mathf.RoundToInt(t.cargo) + " vật tư về kho.";
                    Destroy(t.root);
                    transports.RemoveAt(i);
                }
                else if (Time.time >= nextThreat)
                {
                    ResolveThreat(t, i);
                }
            }
            if (Time.time >= nextThreat) nextThreat = Time.time + 1.5f;
            TickPorts();
        }

        private void ResolveThreat(Transport t, int index)
        {
            float enemy = 0f;
            // Counts hostile agents within 7 units of the ship; this scans every battle agent in
            // the scene for each ship on each check.
            foreach (FactionBattleAgent a in FindObjectsByType<FactionBattleAgent>())
            {
                if (a == null || Vector3.Distance(a.transform.position, t.root.transform.position) > 7f) continue;
                string af = FactionCombatRules.GetFaction(a.gameObject); if (FactionCombatRules.AreHostile(t.faction, af)) enemy++;
            }
            if (enemy <= 0f) return;
            // Wu's hull bonus here (1.35) is separate from its speed bonus in Update, and Shu gets
            // no reduction.
            float leadership = t.faction == "wu" ? 1.35f : 1f;
            float escort = NavalWarfareController.Instance != null
                ? NavalWarfareController.Instance.EscortProtection(t.faction, t.root.transform.position)
                : 0f;
            // At least 0.5 damage per check while any enemy is near. Example: 3 enemies against Wu
            // with escort 10 give 18 / 1.35 − 5.5 ≈ 7.8, so a fresh 120 hp ship survives about 16
            // checks, or roughly 24 seconds.
            t.hp -= Mathf.Max(0.5f, enemy * 6f / leadership - escort * 0.55f);
            if (t.hp > 0f) return;
            lastEvent = "Thuyền vận lương " + FactionVisualRegistry.ShortName(t.faction) + " bị đánh chìm, mất " + Mathf.RoundToInt(t.cargo) + " vật tư.";
            GameEventLog.Instance?.Add("THỦY CHIẾN HẬU CẦN: " + lastEvent);
            Destroy(t.root);
            // Safe only because Update calls this with the current index inside its backward loop.
            transports.RemoveAt(index);
        }

        /// <summary>
        /// Runs every frame with fixed per-frame steps that are not scaled by deltaTime.
        /// </summary>
        private void TickPorts()
        {
            foreach (RiverPort p in ports)
            {
                float enemy = 0f;
                foreach (FactionBattleAgent a in FindObjectsByType<FactionBattleAgent>())
                {
                    if (a == null || Vector3.Distance(a.transform.position, p.position) > 10f) continue;
                    string af = FactionCombatRules.GetFaction(a.gameObject); if (FactionCombatRules.AreHostile(p.faction, af)) enemy++;
                }
                if (enemy > 0f)
                {
                    // Per hostile agent within 10 units, each frame adds 0.06 blockade (capped at
                    // 100) and removes 0.02 integrity (floored at 10).
                    p.blockade = Mathf.Min(100f, p.blockade + enemy * 0.06f);
                    p.integrity = Mathf.Max(10f, p.integrity - enemy * 0.02f);
                }
                else
                {
                    // With no enemies near, blockade falls 0.03 and integrity rises 0.01 per
                    // frame, so climbing from 10 back to the 30 dispatch threshold takes 2000
                    // frames.
                    p.blockade = Mathf.Max(0f, p.blockade - 0.03f);
                    p.integrity = Mathf.Min(100f, p.integrity + 0.01f);
                }
            }
        }


        public void ApplyNavalBlockade(string faction, float amount)
        {
            RiverPort port = GetPort(faction);
            if (port == null) return;
            // Negative amounts are treated as zero, so this can only raise the blockade.
            // ReduceNavalBlockade is the mirror and can only lower it.
            port.blockade = Mathf.Clamp(port.blockade + Mathf.Max(0f, amount), 0f, 100f);
        }

        public void ReduceNavalBlockade(string faction, float amount)
        {
            RiverPort port = GetPort(faction);
            if (port == null) return;
            port.blockade = Mathf.Clamp(port.blockade - Mathf.Max(0f, amount), 0f, 100f);
        }

        public float RiverAvailability(string faction)
        {
            RiverPort port = GetPort(faction);
            if (port == null) return 0f;
            // Product of the two health fractions. Example: integrity 80 and blockade 50 give 0.8
            // × 0.5 = 0.4, and a missing port gives 0.
            return Mathf.Clamp01((port.integrity / 100f) * (1f - port.blockade / 100f));
        }
        private void OnGUI()
        {
            // Drawn only when the gameplay UI gate is open and the nation strategy window is
            // visible.
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true))
                return;
            // Fixed pixel rectangle. Port rows start 62 pixels down and are spaced 24 apart, so
            // the three ports end at 134, inside the 145-pixel box.
            Rect box = new Rect(1110, 695, 445, 145);
            GUI.Box(box, "THỦY VẬN • BẾN THUYỀN • PHONG TỎA");
            GUI.Label(new Rect(box.x + 12, box.y + 27, 418, 32), lastEvent);
            float y = box.y + 62;
            foreach (RiverPort p in ports)
            {
                GUI.Label(new Rect(box.x + 12, y, 415, 20), FactionVisualRegistry.ShortName(p.faction) + " • Bến " + Mathf.RoundToInt(p.integrity) + "% • Phong tỏa " + Mathf.RoundToInt(p.blockade) + "%");
                y += 24;
            }
        }
    }
}
