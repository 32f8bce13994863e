/*
 * Every 11 seconds, each FactionBattleAgent with a non-blank faction has a 12% chance to make
 * RegionalProductionController call DamageNearestHostile at its position with a value of 4.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class TradeRouteRaidAIController : MonoBehaviour
    {
        private float nextTick;
        private void Update()
        {
            if (Time.time < nextTick) return;
            // The next tick is set before the controller check, so a missing controller still
            // waits the full interval before looking again.
            nextTick = Time.time + 11f;
            if (RegionalProductionController.Instance == null) return;
            foreach (FactionBattleAgent actor in UnityEngine.Object.FindObjectsByType<FactionBattleAgent>())
            {
                if (actor == null) continue;
                string faction = FactionCombatRules.GetFaction(actor.gameObject);
                if (string.IsNullOrWhiteSpace(faction)) continue;
                if (Random.value < 0.12f) RegionalProductionController.Instance.DamageNearestHostile(faction, actor.transform.position, 4f);
            }
        }
    }
}
