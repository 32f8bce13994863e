/*
 * Tracks a survival state, legitimacy and morale for each of the three factions, and every 5
 * seconds reads capital ownership, the capital siege layer and strategic node holdings to move
 * factions between Stable, ExiledCourt, Restoration and Destroyed. A Stable faction that loses its
 * capital pays legitimacy and morale and moves its court to an owned county or pass. Losing that
 * seat moves it again. No seat, or no nodes and no capital, destroys the faction. Restoration
 * starts only through MarkRestorationAttempt and becomes Stable once the capital is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class FactionCollapseRestorationController : MonoBehaviour
    {
        public static FactionCollapseRestorationController Instance { get; private set; }
        /// <summary>
        /// Case-insensitive; entries are created lazily, each holding its original capital name for
        /// messages.
        /// </summary>
        private readonly Dictionary<string, FactionState> states = new(StringComparer.OrdinalIgnoreCase);
        private float nextGlobalCheck;

        public sealed class FactionState
        {
            public string faction = "";
            public string originalCapital = "";
            public string temporaryCapitalNode = "";
            public FactionSurvivalState state;
            /// <summary>
            /// Every write in this class keeps legitimacy and morale within 0..100.
            /// </summary>
            public float legitimacy = 100f;
            public float morale = 100f;
            public int capitalLossCount;
            public float nextCheck;
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { EnsureStates(); }

        private void EnsureStates()
        {
            Ensure("wei", "Hứa Đô");
            Ensure("shu", "Thành Đô");
            Ensure("wu", "Kiến Nghiệp");
        }

        private void Ensure(string f, string cap)
        {
            if (!states.ContainsKey(f)) states[f] = new FactionState { faction = f, originalCapital = cap };
        }

        private void Update()
        {
            EnsureStates();
            if (Time.time < nextGlobalCheck) return;
            // The full evaluation runs once every 5 seconds.
            nextGlobalCheck = Time.time + 5f;
            EvaluateAll();
        }

        private void EvaluateAll()
        {
            var ownership = StrategicFactionOwnershipController.Instance;
            var strategic = StrategicNodeSovereigntyController.Instance;
            var capital = GrandCapitalSiegeController.Instance;
            // If any of the three controllers is missing, the whole pass is skipped and no state
            // changes.
            if (ownership == null || strategic == null || capital == null) return;

            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                var s = states[f];
                // The capital counts as lost if node "capital_<faction>" has another owner or its
                // siege layer is Captured.
                bool capitalLost = ownership.GetOwner("capital_" + f) != f || capital.GetLayer(f) == CapitalSiegeLayer.Captured;
                bool hasStrategicNodes = strategic.Nodes.Any(n => n.owner == f);

                // Only a Stable faction reacts here, so the penalty is paid once per loss: from
                // 100 legitimacy it falls to 72, then RelocateCourt takes 8 more, leaving 64.
                if (capitalLost && s.state == FactionSurvivalState.Stable)
                {
                    s.capitalLossCount++;
                    s.legitimacy = Mathf.Max(15f, s.legitimacy - 28f);
                    s.morale = Mathf.Max(20f, s.morale - 25f);
                    RelocateCourt(s);
                }

                // Destruction needs both no owned nodes and a lost capital; continue skips the
                // exile and restoration branches, and the log line fires only on the first such
                // pass. Nothing in this class moves a faction out of Destroyed.
                if (!hasStrategicNodes && capitalLost)
                {
                    if (s.state != FactionSurvivalState.Destroyed)
                    {
                        s.state = FactionSurvivalState.Destroyed;
                        s.legitimacy = 0f;
                        s.morale = 0f;
                        GameEventLog.Instance?.Add("THẾ LỰC DIỆT VONG: " + FactionVisualRegistry.ShortName(f) + " không còn căn cứ chiến lược.");
                    }
                    continue;
                }

                if (s.state == FactionSurvivalState.ExiledCourt)
                {
                    // Exile drains 0.12 legitimacy and 0.10 morale per pass, floored at 5 and 10,
                    // about 1.4 legitimacy a minute.
                    s.legitimacy = Mathf.Max(5f, s.legitimacy - 0.12f);
                    s.morale = Mathf.Max(10f, s.morale - 0.10f);
                    if (!string.IsNullOrEmpty(s.temporaryCapitalNode))
                    {
                        var node = strategic.Nodes.FirstOrDefault(x => x.code == s.temporaryCapitalNode);
                        // Losing the temporary seat triggers another relocation, with a further
                        // 8-point legitimacy cut, or destruction if no seat remains.
                        if (node == null || node.owner != f) RelocateCourt(s);
                    }
                }

                // Reached only after MarkRestorationAttempt; while the capital stays lost, the
                // faction stays in Restoration with no drain and no seat check.
                if (s.state == FactionSurvivalState.Restoration && !capitalLost)
                {
                    s.state = FactionSurvivalState.Stable;
                    s.temporaryCapitalNode = "";
                    s.legitimacy = Mathf.Min(100f, s.legitimacy + 22f);
                    s.morale = Mathf.Min(100f, s.morale + 20f);
                    GameEventLog.Instance?.Add("PHỤC QUỐC THÀNH CÔNG: " + FactionVisualRegistry.ShortName(f) + " khôi phục " + s.originalCapital + ".");
                }
            }
        }

        private void RelocateCourt(FactionState s)
        {
            var strategic = StrategicNodeSovereigntyController.Instance;
            if (strategic == null) return;
            // Candidates are owned counties or passes, highest supplyValue first, with ties broken
            // by distance to the faction's capital center, or to the world center if no capital
            // controller exists.
            var candidate = strategic.Nodes.Where(n => n.owner == s.faction && (n.kind == StrategicNodeKind.County || n.kind == StrategicNodeKind.Pass)).OrderByDescending(n => n.supplyValue).ThenBy(n => Vector3.Distance(n.position, FactionCapitalController.Instance != null ? FactionCapitalController.Instance.GetCapitalCenter(s.faction) : ThreeKingdomsMapController.WorldCenter)).FirstOrDefault();
            // With no candidate the faction is destroyed here without zeroing its legitimacy or
            // morale.
            if (candidate == null)
            {
                s.state = FactionSurvivalState.Destroyed;
                s.temporaryCapitalNode = "";
                GameEventLog.Instance?.Add("THẾ LỰC TAN RÃ: " + FactionVisualRegistry.ShortName(s.faction) + " không tìm được nơi dời đô.");
                return;
            }
            s.temporaryCapitalNode = candidate.code;
            s.state = FactionSurvivalState.ExiledCourt;
            // The move costs 8 legitimacy with a floor of 20, so a legitimacy of 12 becomes 20.
            s.legitimacy = Mathf.Max(20f, s.legitimacy - 8f);
            GameEventLog.Instance?.Add("DỜI ĐÔ: " + FactionVisualRegistry.ShortName(s.faction) + " chuyển triều đình tới " + candidate.name + ".");
        }

        /// <summary>
        /// Unknown factions read as 50 legitimacy and 50 morale, while GetSurvivalState reports
        /// them as Destroyed.
        /// </summary>
        public float GetLegitimacy(string faction) { EnsureStates(); return states.TryGetValue(faction, out var s) ? s.legitimacy : 50f; }
        public float GetFactionMorale(string faction) { EnsureStates(); return states.TryGetValue(faction, out var s) ? s.morale : 50f; }
        public FactionSurvivalState GetSurvivalState(string faction) { EnsureStates(); return states.TryGetValue(faction, out var s) ? s.state : FactionSurvivalState.Destroyed; }
        /// <summary>
        /// Clamps to 0..100 and logs the rounded delta with a sign, so -5 shows as "-5" and 2 as
        /// "+2"; an empty reason logs nothing.
        /// </summary>
        public void AdjustLegitimacy(string faction, float delta, string reason = "") { EnsureStates(); if (!states.TryGetValue(faction, out var s)) return; s.legitimacy = Mathf.Clamp(s.legitimacy + delta, 0f, 100f); if (!string.IsNullOrEmpty(reason)) GameEventLog.Instance?.Add(FactionVisualRegistry.ShortName(faction) + ": Chính Thống " + (delta >= 0 ? "+" : "") + Mathf.RoundToInt(delta) + " • " + reason); }
        public bool IsDestroyed(string faction) { EnsureStates(); return states.TryGetValue(faction, out var s) && s.state == FactionSurvivalState.Destroyed; }

        public float ArmyMoraleMultiplier(string faction)
        {
            EnsureStates();
            if (!states.TryGetValue(faction, out var s)) return 1f;
            // Destroyed gives 0.25, ExiledCourt 0.72, Restoration 0.88, and Stable or an unknown
            // faction 1.
            if (s.state == FactionSurvivalState.Destroyed) return 0.25f;
            if (s.state == FactionSurvivalState.ExiledCourt) return 0.72f;
            if (s.state == FactionSurvivalState.Restoration) return 0.88f;
            return 1f;
        }

        public float SupplyMultiplier(string faction)
        {
            EnsureStates();
            if (!states.TryGetValue(faction, out var s)) return 1f;
            // Only exiled and destroyed factions lose supply; Restoration supplies at the full
            // rate.
            if (s.state == FactionSurvivalState.ExiledCourt) return 0.68f;
            if (s.state == FactionSurvivalState.Destroyed) return 0.30f;
            return 1f;
        }

        public void MarkRestorationAttempt(string faction)
        {
            EnsureStates();
            // Only an exiled court can start a restoration; in any other state the call does
            // nothing.
            if (states.TryGetValue(faction, out var s) && s.state == FactionSurvivalState.ExiledCourt)
            {
                s.state = FactionSurvivalState.Restoration;
                s.morale = Mathf.Min(100f, s.morale + 12f);
                GameEventLog.Instance?.Add("PHỤC QUỐC: " + FactionVisualRegistry.ShortName(faction) + " phát động chiến dịch đoạt lại cố đô.");
            }
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            // Anchored to the bottom of the screen, 168 pixels up.
            var r = new Rect(820f, Screen.height - 168f, 420f, 108f);
            GUI.Box(r, "THẾ LỰC • DỜI ĐÔ • PHỤC QUỐC");
            float y = r.y + 27f;
            foreach (string f in new[] { "wei", "shu", "wu" })
            {
                var s = states[f];
                // Shows the temporary seat's node code, not its display name.
                string temp = string.IsNullOrEmpty(s.temporaryCapitalNode) ? "" : " • Tạm đô " + s.temporaryCapitalNode;
                GUI.Label(new Rect(r.x + 12f, y, 395f, 20f), FactionVisualRegistry.ShortName(f) + " • " + s.state.ToString() + " • Chính thống " + Mathf.RoundToInt(s.legitimacy) + " • Sĩ khí " + Mathf.RoundToInt(s.morale) + temp);
                y += 24f;
            }
        }
    }
}
