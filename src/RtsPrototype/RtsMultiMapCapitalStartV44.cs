using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Multi-map capital start V44. After the starting army is placed, ApplyOpeningContext makes the
    /// opening follow the generated capitals: the player capital belongs to the player and every
    /// other capital (capital_enemy, capital_slot_N) to the enemy, and the match opens with the
    /// player capital as both the strategic and the viewed battlefield.
    /// </summary>
    public sealed class RtsMultiMapCapitalStartV44 : MonoBehaviour
    {
        public const string PlayerCapital = "capital_player";
        public static RtsMultiMapCapitalStartV44 Instance { get; private set; }

        void Awake() { if (Instance != null && Instance != this) { Destroy(this); return; } Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void ApplyOpeningContext()
        {
            var graph = RtsMultiMapPassageController.Instance;
            if (!RtsMatchSetup.IsMultiMapMode || graph == null) return;
            if (!graph.Regions.Any(r => r != null && r.Id == PlayerCapital)) { Debug.LogWarning("[CapitalStart V44] no player capital in the passage graph"); return; }
            int enemyCapitals = 0;
            foreach (var r in graph.Regions.Where(r => r != null && IsCapital(r.Id)).ToList())
            {
                bool player = r.Id == PlayerCapital;
                if (!player) enemyCapitals++;
                if (r.PlayerOwned != player || r.EnemyOwned == player) graph.SetRegionOwnership(r.Id, player, !player);
            }
            graph.SetActiveRegion(PlayerCapital, false);
            graph.ViewRegionV469(PlayerCapital, true);
            Debug.Log($"[CapitalStart V44] opening context • active={graph.ActiveRegionId} • viewed={graph.ViewedRegionId} • enemyCapitals={enemyCapitals}");
        }

        static bool IsCapital(string id) { return id == PlayerCapital || id == "capital_enemy" || id.StartsWith("capital_slot_", StringComparison.Ordinal); }
    }
}
