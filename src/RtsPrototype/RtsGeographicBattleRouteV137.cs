using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Geographic authoring constants for the live Battle Route overlay.
    /// The gate coordinates are deliberately expressed relative to the source
    /// national-map quad, so the overlay can be remeasured from the final mesh
    /// when the cartography changes.
    /// </summary>
    public static class RtsGeographicBattleRouteV137
    {
        public readonly struct RouteDef
        {
            public readonly string A, B, Label;
            public readonly Vector2 GateA, GateB;
            public RouteDef(string a, string b, string label, Vector2 gateA, Vector2 gateB) { A=a; B=b; Label=label; GateA=gateA; GateB=gateB; }
        }
        static readonly RouteDef[] routes = new[]
        {
            new RouteDef("Thành Đô","Trường An","THÀNH ĐÔ ↔ TRƯỜNG AN",new Vector2(0f,448f),new Vector2(0f,-448f)),
            new RouteDef("Trường An","Hán Trung","TRƯỜNG AN ↔ HÁN TRUNG",new Vector2(-180f,-430f),new Vector2(150f,430f)),
            new RouteDef("Hán Trung","Thành Đô","HÁN TRUNG ↔ THÀNH ĐÔ",new Vector2(-120f,-430f),new Vector2(140f,430f)),
        };
        public static IEnumerable<RouteDef> Routes => routes;

        /// <summary>
        /// Resolves a listed city through RtsMatchSetup’s faction slot
        /// assignment order. The region id and battlefield center follow
        /// from the slot index and its strategic direction.
        /// </summary>
        public static bool TryFindActiveRegion(string cityName, out string regionId, out Vector3 battlefieldCenter)
        {
            return TryFindActiveRegion(cityName, out regionId, out battlefieldCenter, out _);
        }

        public static bool TryFindActiveRegion(string cityName, out string regionId, out Vector3 battlefieldCenter, out int slotIndex)
        {
            regionId = null; battlefieldCenter = Vector3.zero; slotIndex = -1;
            if (string.IsNullOrWhiteSpace(cityName)) return false;
            // At least two slots are always scanned and never more than eight, matching the eight
            // directions below.
            int count = Mathf.Clamp(RtsMatchSetup.ActiveFactionSlots, 2, 8);
            for (int i = 0; i < count; i++)
            {
                // City names match without regard to case; the first matching slot wins.
                if (!string.Equals(RtsFactionBattlefieldLayout.Get(RtsMatchSetup.GetFactionSlot(i)).MapName, cityName, System.StringComparison.OrdinalIgnoreCase)) continue;
                slotIndex = i;
                // Slot 0 is the player and slot 1 the enemy; later slots use a 1-based number,
                // e.g. slot 2 gives capital_slot_3.
                regionId = i == 0 ? "capital_player" : i == 1 ? "capital_enemy" : "capital_slot_" + (i + 1);
                int direction = RtsMatchSetup.GetStrategicDirectionIndex(i);
                Vector3[] directions =
                {
                    Vector3.forward, new Vector3(1f, 0f, 1f).normalized, Vector3.right, new Vector3(1f, 0f, -1f).normalized,
                    Vector3.back, new Vector3(-1f, 0f, -1f).normalized, Vector3.left, new Vector3(-1f, 0f, 1f).normalized,
                };
                // Each battlefield sits 10000 units from the origin along one of eight compass
                // directions; diagonals are normalised so distance stays equal.
                battlefieldCenter = directions[Mathf.Clamp(direction, 0, 7)] * 10000f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enforced v140 rule: the player city must be exactly one endpoint,
        /// and the opposite endpoint must resolve to an active enemy slot.
        /// Unknown/user-named cities deliberately do not arm combat.
        /// </summary>
        public static bool TryResolveForCurrentPlayerBattle(RouteDef def, out string aId, out Vector3 aCenter,
            out string bId, out Vector3 bCenter, out string reason)
        {
            aId = null; bId = null; aCenter = Vector3.zero; bCenter = Vector3.zero; reason = "ENDPOINT_MISSING";
            // Both endpoints must be active cities, otherwise the reason stays ENDPOINT_MISSING.
            if (!TryFindActiveRegion(def.A, out aId, out aCenter, out int aSlot) ||
                !TryFindActiveRegion(def.B, out bId, out bCenter, out int bSlot)) return false;
            bool playerSelected = aSlot == 0;
            bool otherPlayerSelected = bSlot == 0;
            // Exactly one endpoint must be the player; a route between two non-player slots or
            // both on slot 0 is rejected.
            if (playerSelected == otherPlayerSelected) { reason = "NOT_CURRENT_PLAYER_FRONT"; return false; }
            int enemySlot = playerSelected ? bSlot : aSlot;
            if (enemySlot <= 0) { reason = "NO_ENEMY_GOVERNOR"; return false; }
            reason = "PLAYER_CITY_AND_ENEMY_GOVERNOR_PRESENT";
            return true;
        }
    }
}
