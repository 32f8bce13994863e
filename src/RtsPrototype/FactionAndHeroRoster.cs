/*
 * Reads each faction's heroes from game data and checks that a faction profile's officers all
 * appear among them. Separately, it works out which faction a scene object belongs to and whether
 * two factions may fight: GetFaction searches the object's parents for a FactionIdentity, then an
 * RtsUnit, then an RtsHero, and CanDamage passes both results to AreHostile.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class HeroRosterIdentityV63
    {
        public HeroDataGradeV63 grade;
        public string code = string.Empty;
        public string name = string.Empty;
        public string factionCode = string.Empty;
    }

    public static class FactionHeroRosterV63
    {
        public static RtsPrototype.HeroDataRecord[] Heroes(RtsFaction faction) { return RtsPrototype.ThreeKingdomsGameData.GetHeroes(faction); }
        public static int HeroCount(RtsFaction faction) { return Heroes(faction).Length; }
        /// <summary>
        /// Counts only factions returned by Selectable(), and recomputes the total on every read.
        /// </summary>
        public static int TotalHeroCount { get { return (from faction in FactionDataCatalogV63.Selectable() select HeroCount(faction)).Sum(); } }
        public static bool HasCompleteCoreRoster(RtsFaction faction)
        {
            var profile = FactionDataCatalogV63.Get(faction);
            if (profile == null) return false;
            // Each officer code must match some hero's name, ignoring case; an empty officer list
            // gives true.
            return profile.officers.All(code => Heroes(faction).Any(h => h != null && string.Equals(h.name, code, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public sealed class FactionIdentity : MonoBehaviour
    {
        [SerializeField] private string factionId = "neutral";
        /// <summary>
        /// A serialized value of " Wu " reads as "wu", and a blank value reads as "neutral".
        /// </summary>
        public string FactionId { get { return string.IsNullOrWhiteSpace(factionId) ? "neutral" : factionId.Trim().ToLowerInvariant(); } }
        public void SetFaction(string id) { factionId = string.IsNullOrWhiteSpace(id) ? "neutral" : id.Trim().ToLowerInvariant(); }
    }

    public static class FactionCombatRules
    {
        public static string GetFaction(GameObject o)
        {
            if (o == null) return "neutral";
            var identity = o.GetComponentInParent<FactionIdentity>();
            if (identity != null) return identity.FactionId;
            var unit = o.GetComponentInParent<RtsUnit>();
            // A unit maps to "player" or "enemy" by its team, never to a named faction.
            if (unit != null) return unit.Team == RtsTeam.Player ? "player" : "enemy";
            var hero = o.GetComponentInParent<RtsHero>();
            if (hero != null) return "player";
            return "neutral";
        }
        public static bool AreHostile(string a, string b)
        {
            // Pairs that are empty, neutral or the same faction are never hostile.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == "neutral" || b == "neutral" || a == b) return false;
            if (a == "player" || b == "player")
            {
                string other = a == "player" ? b : a;
                // "enemy" is always hostile to the player. Other factions are hostile to the
                // player only when the bilateral controller exists and reports war.
                if (other == "enemy") return true;
                var bilateral = FactionDiplomacyController.Instance; return bilateral != null && bilateral.IsAtWar(other);
            }
            // Pairs without the player use the multi-faction controller, and with no instance they
            // count as not hostile.
            return MultiFactionRelationController.Instance != null && MultiFactionRelationController.Instance.AreHostile(a, b);
        }
        public static bool CanDamage(GameObject a, GameObject b) { return AreHostile(GetFaction(a), GetFaction(b)); }
    }
}
