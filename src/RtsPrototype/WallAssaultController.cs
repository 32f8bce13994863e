/*
 * Tracks an abstract wall fight per faction and node and turns it into a 0–100 progress value that
 * decides when the node may be stormed. RegisterSiegeContact creates or refreshes a fight: it
 * seeds defenders from the garrison, sets attackers from army size, and records whether the gate
 * is open. Update resolves one clash per fight every 2.1 seconds, removing one man from the weaker
 * side and moving progress. It drops a fight once its node is gone or taken. AssaultReadiness and
 * CanStorm read that progress.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// Visible walled combat at a fortified settlement.
    /// Once a ladder or breached gate is established, attackers and defenders contest the wall tiles.
    public sealed class WallAssaultController : MonoBehaviour
    {
        public static WallAssaultController Instance { get; private set; }

        public sealed class Assault
        {
            public string faction = "";
            public string nodeCode = "";
            public int attackersOnWall;
            public int defendersOnWall;
            public float progress;
            public float nextClash;
            public bool ladderEstablished;
            public bool gateEntry;
        }

        /// <summary>
        /// Keyed by faction and node code, ignoring case.
        /// </summary>
        private readonly Dictionary<string, Assault> assaults =
            new(System.StringComparer.OrdinalIgnoreCase);

        private void Awake() { Instance = this; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void RegisterSiegeContact(string faction, string nodeCode, int armySize)
        {
            string k = faction + "|" + nodeCode;
            if (!assaults.TryGetValue(k, out var a))
            {
                // Defenders are seeded only when the fight is first created: the garrison's troops
                // capped at 8, or 4 with no garrison record. Later contacts don't restore losses.
                var guard = StrategicGarrisonController.Instance?.Get(nodeCode);
                a = new Assault
                {
                    faction = faction,
                    nodeCode = nodeCode,
                    defendersOnWall = guard != null ? Mathf.Min(8, guard.troops) : 4
                };
                assaults[k] = a;
            }

            var fort = StrategicSiegeController.Instance?.Get(nodeCode);
            a.gateEntry = fort == null || fort.gateBreached;
            a.ladderEstablished = true;
            // Each contact resets attackers to a third of the army clamped to 2..10, refilling
            // earlier losses. Army 3 gives 2, 9 gives 3 and 45 gives 10.
            a.attackersOnWall = Mathf.Min(Mathf.Max(2, armySize / 3), 10);
        }

        private void Update()
        {
            var finished = new List<string>();

            foreach (var kv in assaults)
            {
                var a = kv.Value;
                var n = FindNode(a.nodeCode);
                if (n == null || n.owner == a.faction)
                {
                    finished.Add(kv.Key);
                    continue;
                }

                if (Time.time < a.nextClash) continue;
                a.nextClash = Time.time + 2.1f;

                // With no attackers left, progress decays by 8 per clash until another contact
                // refills the wall.
                if (a.attackersOnWall <= 0)
                {
                    a.progress = Mathf.Max(0f, a.progress - 8f);
                    continue;
                }

                // Gate entry adds 25% attack power, and defenders are scaled by the height bonus
                // (1 when unavailable). Ties go to the attacker. For example, 4 attackers through
                // the gate (5) against 4 defenders with bonus 1.3 (5.2) lose a man.
                float attackPower = a.attackersOnWall * (a.gateEntry ? 1.25f : 1f);
                float defensePower = a.defendersOnWall *
                    (FortressGateAccessController.Instance?.DefensiveHeightBonus(a.nodeCode) ?? 1f);

                if (attackPower >= defensePower)
                {
                    a.defendersOnWall = Mathf.Max(0, a.defendersOnWall - 1);
                    a.progress = Mathf.Min(100f, a.progress + (a.gateEntry ? 14f : 9f));
                }
                else
                {
                    a.attackersOnWall = Mathf.Max(0, a.attackersOnWall - 1);
                    a.progress = Mathf.Max(0f, a.progress - 4f);
                }

                // Once the wall is empty the attacker wins every clash, so each clash adds 18 on
                // top of the 9 or 14. That makes 32 per clash with gate entry.
                if (a.defendersOnWall <= 0)
                    a.progress = Mathf.Min(100f, a.progress + 18f);
            }

            foreach (var k in finished) assaults.Remove(k);
        }

        private StrategicNodeSovereigntyController.Node FindNode(string code)
        {
            var nodes = StrategicNodeSovereigntyController.Instance;
            if (nodes == null) return null;
            foreach (var n in nodes.Nodes)
                if (n.code == code) return n;
            return null;
        }

        public float AssaultReadiness(string faction, string nodeCode)
        {
            string k = faction + "|" + nodeCode;
            return assaults.TryGetValue(k, out var a) ? a.progress / 100f : 0f;
        }

        public bool CanStorm(string faction, string nodeCode)
        {
            var fort = StrategicSiegeController.Instance?.Get(nodeCode);
            if (fort == null) return true;
            // && binds tighter than ||. A node is stormable with a breached gate at readiness
            // 0.45, or at 0.82 without one. A node with no siege record can always be stormed.
            return fort.gateBreached && AssaultReadiness(faction, nodeCode) >= .45f ||
                   AssaultReadiness(faction, nodeCode) >= .82f;
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;

            // Counts fights across all factions that still have attackers on the wall.
            int contested = 0;
            foreach (var a in assaults.Values)
                if (a.attackersOnWall > 0) contested++;

            // The panel is anchored 154 px above the bottom edge, so it follows the screen height.
            var r = new Rect(20f, Screen.height - 154f, 330f, 94f);
            GUI.Box(r, "CHIẾN ĐẤU TRÊN THÀNH");
            GUI.Label(new Rect(r.x + 12f, r.y + 29f, 300f, 20f),
                "Mặt thành đang giao chiến: " + contested);
            GUI.Label(new Rect(r.x + 12f, r.y + 52f, 300f, 20f),
                "Thang → leo thành • Phá cổng → tràn quân");
            GUI.Label(new Rect(r.x + 12f, r.y + 73f, 300f, 18f),
                "Chiếm được mặt thành mới có thể đánh sâu vào đồn.");
        }
    }
}
