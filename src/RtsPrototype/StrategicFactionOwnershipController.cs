/*
 * Keeps the current owning faction of each strategic code in a case-insensitive map. Lookups fall
 * back to a default when no owner is recorded: a legacy team name or "neutral". SetOwner stores
 * the faction lowercased and logs the capture. When a faction takes the capital code built from
 * its own name, SetOwner also notifies the restoration controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Source of truth for current strategic ownership.
    /// </summary>
    public sealed class StrategicFactionOwnershipController : MonoBehaviour
    {
        readonly Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static StrategicFactionOwnershipController Instance { get; private set; }
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public string GetOwner(string code, RtsTeam legacy)
        {
            // An unrecorded or empty code falls back to "player" or "enemy" from the legacy team.
            if (!string.IsNullOrEmpty(code) && owners.TryGetValue(code, out var faction)) return faction;
            return legacy == RtsTeam.Player ? "player" : "enemy";
        }

        public string GetOwner(string code) { return !string.IsNullOrEmpty(code) && owners.TryGetValue(code, out var faction) ? faction : "neutral"; }

        public void SetOwner(string code, string faction)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            // A blank faction is stored as "neutral", and every stored value is lowercased.
            owners[code] = string.IsNullOrWhiteSpace(faction) ? "neutral" : faction.ToLowerInvariant();
            GameEventLog.Instance?.Add("CHIẾM THÀNH: " + code + " thuộc " + FactionVisualRegistry.ShortName(owners[code]) + ".");
            // This test is case-sensitive, unlike the dictionary lookup, so "Capital_x" owned by x
            // does not count as a restoration attempt.
            if (code == "capital_" + owners[code])
                FactionCollapseRestorationController.Instance?.MarkRestorationAttempt(owners[code]);
        }

        public bool IsOwnedBy(string code, string faction)
        {
            // An unrecorded code yields false, with no legacy or neutral fallback.
            return owners.TryGetValue(code, out var owner) && string.Equals(owner, faction, StringComparison.OrdinalIgnoreCase);
        }
    }
}
