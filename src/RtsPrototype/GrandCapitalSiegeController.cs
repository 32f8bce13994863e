/*
 * Tracks a layered siege state for each faction capital and resolves assault rounds against it. A
 * singleton component keeps one state per faction key, and the three fixed capitals are added only
 * when missing: on Start, on every Update and on each public call. Every four seconds it checks
 * each capital centre for hostile agents, and uncaptured capitals with no hostiles nearby slowly
 * regain reserves and morale. ConductAssault moves a capital forward through its layers, and each
 * layer has its own HP and reserve thresholds. OnGUI shows each capital's layer, reserves, morale
 * and siege flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Layers are only ever advanced by ConductAssault, in declaration order, and nothing here
    /// moves a capital back out of Captured.
    /// </summary>
    public enum CapitalSiegeLayer
    {
        OuterCity,
        InnerCity,
        LordResidence,
        Captured
    }

    public sealed class GrandCapitalSiegeController : MonoBehaviour
    {
        /// <summary>
        /// OnDestroy clears this only when it still points at the destroyed object, so a newer
        /// instance that overwrote it stays registered.
        /// </summary>
        public static GrandCapitalSiegeController Instance { get; private set; }
        public sealed class CapitalSiegeState
        {
            public string faction = "";
            public string capitalName = "";
            public CapitalSiegeLayer layer = CapitalSiegeLayer.OuterCity;
            public float outerGateHp = 420, outerWallHp = 620;
            public float innerGateHp = 330, innerWallHp = 480;
            public float residenceHp = 360;
            public int reserveTroops = 18;
            public float morale = 100;
            public bool underSiege;
            /// <summary>
            /// Time.time before which passive recovery is skipped; the default 0 lets the first
            /// tick recover at once.
            /// </summary>
            public float nextReserve;
        }

        /// <summary>
        /// Keys are case-insensitive, so "Wei" and "wei" share one state.
        /// </summary>
        readonly Dictionary<string, CapitalSiegeState> states = new(System.StringComparer.OrdinalIgnoreCase);
        float nextTick;

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        void Start() { EnsureStates(); }

        void EnsureStates()
        {
            Ensure("wei", "Hứa Đô");
            Ensure("shu", "Thành Đô");
            Ensure("wu", "Kiến Nghiệp");
        }

        void Ensure(string faction, string name)
        {
            // Existing entries are never replaced, so calling this every frame keeps siege
            // progress.
            if (!states.ContainsKey(faction))
                states[faction] = new CapitalSiegeState { faction = faction, capitalName = name };
        }

        void Update()
        {
            EnsureStates();
            if (Time.time >= nextTick)
            {
                // The tick runs at most once per four seconds, and each capital's own 18-second
                // timer is checked only on these ticks.
                nextTick = Time.time + 4f;
                TickReserve();
            }
        }

        void TickReserve()
        {
            foreach (CapitalSiegeState state in states.Values)
            {
                // With no capital controller, every capital uses the map's world centre as its
                // position.
                Vector3 center = FactionCapitalController.Instance != null
                    ? FactionCapitalController.Instance.GetCapitalCenter(state.faction)
                    : ThreeKingdomsMapController.WorldCenter;

                // The flag is recomputed on each tick, so it clears once hostiles leave the
                // 28-unit radius.
                state.underSiege = HasHostileNear(state.faction, center, 28f);

                if (!state.underSiege &&
                    state.layer != CapitalSiegeLayer.Captured &&
                    Time.time >= state.nextReserve)
                {
                    state.nextReserve = Time.time + 18f;
                    // Reserves grow by one up to 30, and morale grows by 1.5 up to 100.
                    if (state.reserveTroops < 30) state.reserveTroops++;
                    state.morale = Mathf.Min(100f, state.morale + 1.5f);
                }
            }
        }

        bool HasHostileNear(string faction, Vector3 center, float radius)
        {
            // Every call scans all battle agents, so one tick scans three times.
            FactionBattleAgent[] agents =
                Object.FindObjectsByType<FactionBattleAgent>();

            foreach (FactionBattleAgent agent in agents)
            {
                if (agent == null) continue;
                if (Vector3.Distance(agent.transform.position, center) > radius) continue;

                string other = FactionCombatRules.GetFaction(agent.gameObject);
                // The first hostile agent inside the radius ends the search.
                if (FactionCombatRules.AreHostile(faction, other)) return true;
            }

            return false;
        }

        public CapitalSiegeLayer GetLayer(string defenderFaction)
        {
            EnsureStates();
            // An unknown faction reports Captured.
            return states.TryGetValue(defenderFaction, out CapitalSiegeState s)
                ? s.layer
                : CapitalSiegeLayer.Captured;
        }

        public bool IsCapitalPosition(Vector3 point, out string faction)
        {
            EnsureStates();
            // Capitals are tested in this fixed order, and the first centre within 18 units wins.
            // Without a capital controller, every centre is Vector3.zero.
            string[] keys = { "wei", "shu", "wu" };

            foreach (string key in keys)
            {
                Vector3 center = FactionCapitalController.Instance != null
                    ? FactionCapitalController.Instance.GetCapitalCenter(key)
                    : Vector3.zero;

                if (Vector3.Distance(point, center) <= 18f)
                {
                    faction = key;
                    return true;
                }
            }

            faction = "";
            return false;
        }

        public bool ConductAssault(string attackerFaction, string defenderFaction, int armySize)
        {
            EnsureStates();

            // An unknown or already captured defender counts as taken at once, and no state
            // changes.
            if (!states.TryGetValue(defenderFaction, out CapitalSiegeState st) ||
                st.layer == CapitalSiegeLayer.Captured)
            {
                return true;
            }

            float assaultPower = Mathf.Max(4f, armySize);
            // Higher morale raises the divisor. For example, with armySize 10 and morale 100 the
            // factor is 1.15, so damage is about 18.7. At morale 0 the factor is 0.72, so damage
            // is about 29.9. An armySize below 4 is treated as 4.
            float moraleFactor = Mathf.Lerp(0.72f, 1.15f, Mathf.Clamp01(st.morale / 100f));
            float damage = assaultPower * 2.15f / moraleFactor;

            if (st.layer == CapitalSiegeLayer.OuterCity)
            {
                st.outerGateHp = Mathf.Max(0, st.outerGateHp - damage * 1.25f);

                // The wall takes damage only once the gate is at zero, including in the round
                // where the gate falls.
                if (st.outerGateHp <= 0)
                    st.outerWallHp = Mathf.Max(0, st.outerWallHp - damage * 0.68f);

                if (st.outerGateHp <= 0 && st.outerWallHp <= 180)
                {
                    st.layer = CapitalSiegeLayer.InnerCity;
                    st.morale = Mathf.Max(20, st.morale - 18);
                    GameEventLog.Instance?.Add("ĐẠI THÀNH: Ngoại Thành " + st.capitalName + " đã thất thủ!");
                }
            }
            else if (st.layer == CapitalSiegeLayer.InnerCity)
            {
                // A 20-strong army burns round(20/7) = 3 reserves, and any size burns at least 1.
                int reserveBurn = Mathf.Max(1, Mathf.RoundToInt(armySize / 7f));
                st.reserveTroops = Mathf.Max(0, st.reserveTroops - reserveBurn);

                st.innerGateHp = Mathf.Max(0, st.innerGateHp - damage);

                if (st.innerGateHp <= 0)
                    st.innerWallHp = Mathf.Max(0, st.innerWallHp - damage * 0.62f);

                // All three conditions must hold at once, so a wall that is already broken still
                // waits for the reserves to drop to 8.
                if (st.innerGateHp <= 0 && st.innerWallHp <= 140 && st.reserveTroops <= 8)
                {
                    st.layer = CapitalSiegeLayer.LordResidence;
                    st.morale = Mathf.Max(10, st.morale - 24);
                    GameEventLog.Instance?.Add("ĐẠI THÀNH: Nội Thành " + st.capitalName + " bị phá vỡ!");
                }
            }
            else if (st.layer == CapitalSiegeLayer.LordResidence)
            {
                // With 18 reserves, resistance is 1.45, so the residence takes about 69% of the
                // damage.
                float resistance = 1f + st.reserveTroops * 0.025f;
                st.residenceHp = Mathf.Max(0, st.residenceHp - damage / resistance);
                // This uses integer division, so any army below 20 removes exactly one reserve.
                st.reserveTroops = Mathf.Max(0, st.reserveTroops - Mathf.Max(1, armySize / 10));

                if (st.residenceHp <= 0 && st.reserveTroops <= 2)
                {
                    st.layer = CapitalSiegeLayer.Captured;
                    st.morale = 0;
                    GameEventLog.Instance?.Add(
                        "THỦ ĐÔ THẤT THỦ: " + st.capitalName + " đã bị " +
                        FactionVisualRegistry.ShortName(attackerFaction) + " chiếm!"
                    );
                    // The capture returns before the per-round morale loss below.
                    return true;
                }
            }

            // Each round that does not capture the capital also costs 2.5 morale, floored at 5.
            // This stacks with a breach penalty from the same call.
            st.morale = Mathf.Max(5, st.morale - 2.50f);
            return st.layer == CapitalSiegeLayer.Captured;
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            // The panel is drawn only when gameplay UI is enabled and the nation strategy window
            // is visible.
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;

            Rect r = new Rect(380, Screen.height - 168, 430, 108);
            GUI.Box(r, "ĐẠI THÀNH • THÀNH CHÍNH");

            float y = r.y + 27;
            string[] keys = { "wei", "shu", "wu" };

            foreach (string key in keys)
            {
                CapitalSiegeState st = states[key];
                GUI.Label(
                    new Rect(r.x + 12, y, 405, 20),
                    FactionVisualRegistry.ShortName(key) + " " + st.capitalName + " • " +
                    st.layer + " • Dự bị " + st.reserveTroops +
                    " • Sĩ khí " + Mathf.RoundToInt(st.morale) + "%" +
                    (st.underSiege ? " • BỊ VÂY" : "")
                );
                y += 24;
            }
        }
    }
}
