/*
 * Every half second of real time in MultiMap mode, checks whether the match finished as a player
 * victory while the region with id capital_enemy exists, is enemy-owned and is not player-owned;
 * the first time this holds, it logs an error and restarts the match.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V45.4 anti-premature-victory guard for MultiMap. It only acts in
    /// MultiMap and repairs impossible early finishes while the enemy capital still stands.
    /// </summary>
    public sealed class RtsMultiMapPlayabilityGuardV454 : MonoBehaviour
    {
        float next;
        /// <summary>
        /// Latches after the first reset, so any later finish of this kind is left standing.
        /// </summary>
        bool repaired;

        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode)
                return;
            if (Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + 0.5f;
            var match = RtsMatchController.Instance;
            var passage = RtsMultiMapPassageController.Instance;
            if (match == null || passage == null)
                return;
            var capital = passage.Regions.FirstOrDefault(r => r.Id == "capital_enemy");
            // A missing capital region counts as not standing, so no reset happens.
            bool enemyCapitalStillStands = capital != null && capital.EnemyOwned && !capital.PlayerOwned;
            if (match.IsFinished && match.PlayerVictory && enemyCapitalStillStands && !repaired)
            {
                repaired = true;
                Debug.LogError("[MultiMap V45.4] Premature match finish detected while enemy capital still stands. Resetting match state.");
                // The match is reset before it is started again.
                match.ResetForMainMenu();
                match.StartMatch();
            }
        }
    }
}
