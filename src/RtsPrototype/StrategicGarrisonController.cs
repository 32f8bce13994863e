/*
 * Keeps a troop, morale and defense record for each strategic node, keyed case-insensitively by
 * node code. Every 3 s, Tick walks the sovereignty controller's nodes. It creates records lazily
 * with capacity and defense set by node kind, and resets a record when the node's owner changes.
 * It flags records with a hostile agent nearby and regenerates troops for owned, unthreatened
 * nodes whose supply is high enough. Other code reads DefenseMultiplier, applies hits through
 * DamageGarrison and adds troops through Reinforce. Get returns null until a node's first tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Garrison layer for strategic nodes.
    /// </summary>
    public sealed class StrategicGarrisonController : MonoBehaviour
    {
        readonly Dictionary<string, Garrison> data = new Dictionary<string, Garrison>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Absolute time of the next tick.
        /// </summary>
        float nextTick;
        public static StrategicGarrisonController Instance { get; private set; }

        public sealed class Garrison
        {
            public string nodeCode = "", faction = "neutral";
            /// <summary>
            /// nextRegen is an absolute Time.time value.
            /// </summary>
            public int troops, maxTroops; public float defenseBonus = 1f, morale = 70f, nextRegen;
            public bool threatened;
        }

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            if (Time.time < nextTick) return;
            nextTick = Time.time + 3f;
            Tick();
        }

        void Tick()
        {
            var sov = StrategicNodeSovereigntyController.Instance;
            // Records are created only here, so without the sovereignty controller none exist.
            if (sov == null) return;
            foreach (var n in sov.Nodes)
            {
                if (!data.TryGetValue(n.code, out var g))
                {
                    // Capacity is Pass 16, Bridge 14, County 12, Ferry 10, others 8. Integer
                    // division sets starting troops: a neutral Pass gets 16/3 = 5, an owned Pass
                    // 16*2/3 = 10.
                    int max = n.kind == StrategicNodeKind.Pass ? 16 : n.kind == StrategicNodeKind.Bridge ? 14 : n.kind == StrategicNodeKind.County ? 12 : n.kind == StrategicNodeKind.Ferry ? 10 : 8;
                    float def = n.kind == StrategicNodeKind.Pass ? 1.55f : n.kind == StrategicNodeKind.Bridge ? 1.35f : n.kind == StrategicNodeKind.County ? 1.20f : n.kind == StrategicNodeKind.Ferry ? 1.15f : 1.05f;
                    g = new Garrison { nodeCode = n.code, faction = n.owner, maxTroops = max, troops = n.owner == "neutral" ? max / 3 : max * 2 / 3, defenseBonus = def, morale = n.owner == "neutral" ? 55f : 70f };
                    data[n.code] = g;
                }
                // A new owner gets a third of capacity but at least 2 (8 → 2, 16 → 5); nextRegen
                // is kept.
                if (g.faction != n.owner)
                {
                    g.faction = n.owner;
                    g.troops = Mathf.Max(2, g.maxTroops / 3);
                    g.morale = n.owner == "neutral" ? 55f : 70f;
                    g.threatened = false;
                }
                // Recomputed every tick, so the reset above is immediately overwritten.
                g.threatened = HasHostileNear(n, g.faction);
                if (!g.threatened && g.faction != "neutral" && Time.time >= g.nextRegen && g.troops < g.maxTroops)
                {
                    float supply = FactionTerritorySupplyController.Instance != null
                        ? FactionTerritorySupplyController.Instance.SupplyEfficiency(g.faction, n.position)
                        : 1f;
                    // Below 0.45 supply nextRegen is not moved, so the node is checked again next
                    // tick. Otherwise the delay runs from 13.5 s at 0.45 to 8 s at 1.0, rounded up
                    // to the 3 s tick.
                    if (supply >= 0.45f)
                    {
                        g.troops = Mathf.Min(g.maxTroops, g.troops + 1);
                        g.nextRegen = Time.time + Mathf.Lerp(18f, 8f, supply);
                    }
                }
            }
        }

        bool HasHostileNear(StrategicNodeSovereigntyController.Node n, string faction)
        {
            // Neutral nodes are never threatened.
            if (faction == "neutral") return false;
            foreach (var u in UnityEngine.Object.FindObjectsByType<FactionBattleAgent>())
            {
                // Any agent within 18 units in 3D whose faction is hostile counts.
                if (u == null || Vector3.Distance(u.transform.position, n.position) > 18f) continue;
                var other = FactionCombatRules.GetFaction(u.gameObject);
                if (FactionCombatRules.AreHostile(faction, other)) return true;
            }
            return false;
        }

        public Garrison Get(string nodeCode) { return data.TryGetValue(nodeCode, out var g) ? g : null; }
        public float DefenseMultiplier(string nodeCode)
        {
            var g = Get(nodeCode);
            if (g == null) return 1f;
            // Full Pass troops at morale 70: Lerp(1, 1.55, 1) = 1.55 and Lerp(0.85, 1.10, 0.7) =
            // 1.025, giving about 1.589. Half troops give 1.275 × 1.025 ≈ 1.307. Strength above 1
            // is clamped by Lerp.
            float strength = g.maxTroops <= 0 ? 0f : g.troops / (float)g.maxTroops;
            float morale = Mathf.Lerp(0.85f, 1.10f, Mathf.Clamp01(g.morale / 100f));
            return Mathf.Lerp(1f, g.defenseBonus, strength) * morale;
        }
        public bool DamageGarrison(string nodeCode, int attackPower)
        {
            var g = Get(nodeCode);
            if (g == null) return true;
            // Loss is attack divided by the defense bonus, rounded, at least 1: attack 10 on a
            // Pass costs 6 troops and 8.4 morale. The method returns true when troops or morale
            // hit zero, or when the node has no record.
            int loss = Mathf.Max(1, Mathf.RoundToInt(attackPower / Mathf.Max(1f, g.defenseBonus)));
            g.troops = Mathf.Max(0, g.troops - loss);
            g.morale = Mathf.Max(0f, g.morale - loss * 1.4f);
            return g.troops <= 0 || g.morale <= 0f;
        }

        /// <summary>
        /// Chỉ tăng quân cho nút do đúng faction sở hữu.
        /// </summary>
        public void Reinforce(string nodeCode, string faction, int amount)
        {
            if (string.IsNullOrEmpty(nodeCode) || amount <= 0) return;
            var g = Get(nodeCode);
            if (g == null) return;
            // Owner matching here uses plain case-sensitive ==.
            var node = StrategicNodeSovereigntyController.Instance?.Nodes.FirstOrDefault(n => n.code == nodeCode);
            if (node == null || node.owner != faction) return;
            // Troops are capped at 80, not maxTroops, so a reinforced node can exceed its
            // capacity; regeneration then stops until troops fall below maxTroops.
            g.troops = Mathf.Min(80, g.troops + amount);
            g.morale = Mathf.Min(100f, g.morale + amount * 0.7f);
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            int threatened = data.Values.Count(x => x.threatened);
            var panel = new Rect(Screen.width - 370f, 592f, 350f, 82f);
            GUI.Box(panel, "ĐỒN TRÚ • PHÒNG TUYẾN");
            GUI.Label(new Rect(panel.x + 12f, panel.y + 29f, panel.width - 24f, 20f), "Cứ điểm có đồn trú: " + data.Count + " • Đang bị uy hiếp: " + threatened);
            // This line is fixed text, not read from the records.
            GUI.Label(new Rect(panel.x + 12f, panel.y + 52f, panel.width - 24f, 20f), "Quan Ải ×1.55 • Cầu ×1.35 • Huyện ×1.20");
        }
    }
}
