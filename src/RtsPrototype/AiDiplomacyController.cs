/*
 * Every 18 seconds, moves each AI faction's relation with the player according to how threatening
 * the player looks. The threat score is 65% player power plus 35% territory share, each on a 0–100
 * scale. Factions at war may accept a truce. Allied factions lose relation when relations are low.
 * Neutral and hostile factions warm up to a strong player or cool toward a weak one. A per-faction
 * cooldown skips a faction for a while after certain actions, and random rolls gate truces,
 * alliances and log messages.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class AiDiplomacyController : MonoBehaviour
    {
        private float nextThink;
        /// <summary>
        /// Maps a faction key, compared case-insensitively, to the time before which it is skipped.
        /// A faction gets an entry only when one of its branches sets a cooldown.
        /// </summary>
        private readonly Dictionary<string, float> cooldowns = new(System.StringComparer.OrdinalIgnoreCase);
        private void Update()
        {
            if (Time.time < nextThink) return;
            // The next think is scheduled before the diplomacy null check, so a missing controller
            // is tried again 18 seconds later.
            nextThink = Time.time + 18f;
            var diplomacy = FactionDiplomacyController.Instance;
            if (diplomacy == null) return;
            float playerPower = EstimatePlayerPower();
            float playerTerritory = EstimatePlayerTerritory();
            // Example: power 80 and territory 50 give 52 + 17.5 = 69.5, which is below both the
            // truce threshold of 78 and the alliance threshold of 72.
            float playerThreat = playerPower * 0.65f + playerTerritory * 0.35f;
            foreach (string faction in new[] { "wei", "shu", "wu" })
            {
                if (cooldowns.TryGetValue(faction, out float cooldown) && Time.time < cooldown) continue;
                var status = diplomacy.GetStatus(faction);
                float relation = diplomacy.GetRelation(faction);
                // && binds tighter than ||, so a truce is tried when weariness is above 62 with
                // relation above -82, or when threat alone is above 78. Factions at war never
                // reach the branches below.
                if (status == DiplomaticStatus.War && (EstimateWarWeariness() > 62f && relation > -82f || playerThreat > 78f))
                {
                    // The cooldown is set only when the truce is accepted. After a failed roll or
                    // a refusal, the faction is tried again on the next think.
                    if (UnityEngine.Random.value < 0.58f && diplomacy.TryAiTruce(faction, 12f, 120f)) cooldowns[faction] = Time.time + 75f;
                    continue;
                }
                if (status == DiplomaticStatus.Allied && relation < 35f)
                {
                    diplomacy.AdjustRelation(faction, -8f, "Liên minh rạn nứt");
                    cooldowns[faction] = Time.time + 55f;
                }
                else if (status == DiplomaticStatus.Allied && (diplomacy.IsAtWar("wei") || diplomacy.IsAtWar("shu") || diplomacy.IsAtWar("wu")))
                {
                    if (UnityEngine.Random.value < 0.35f) GameEventLog.Instance?.Add($"ĐỒNG MINH {faction.ToUpperInvariant()}: đang cân nhắc cùng xuất quân.");
                }
                else if (status is DiplomaticStatus.Neutral or DiplomaticStatus.Hostile)
                {
                    if (playerThreat > 72f && relation >= 25f)
                    {
                        diplomacy.AdjustRelation(faction, 8f, "Lo ngại thế lực người chơi quá mạnh");
                        if (UnityEngine.Random.value < 0.5f && diplomacy.TryAiAlliance(faction, 180f)) cooldowns[faction] = Time.time + 90f;
                    }
                    else if (playerThreat < 42f && relation < -35f)
                    {
                        diplomacy.AdjustRelation(faction, -5f, "Nhận định người chơi suy yếu");
                        cooldowns[faction] = Time.time + 60f;
                    }
                }
            }
        }
        private float EstimatePlayerPower()
        {
            float units = Object.FindObjectsByType<RtsUnit>().Where(u => u != null && u.IsAlive && u.Team == RtsTeam.Player).Count();
            float heroes = Object.FindObjectsByType<RtsHero>().Where(h => h != null && h.gameObject.activeInHierarchy).Count();
            float merit = 0f;
            if (HeroOfficeController.Instance != null)
                foreach (var hero in Object.FindObjectsByType<RtsHero>()) if (hero != null && hero.gameObject.activeInHierarchy) merit += HeroOfficeController.Instance.GetMerit(hero.HeroCode) / 250f;
            return Mathf.Clamp(units * 1.1f + heroes * 4.2f + merit, 0f, 100f);
        }
        private float EstimatePlayerTerritory()
        {
            var controller = StrategicSettlementController.Instance;
            if (controller == null || controller.Sites.Count == 0) return 0f;
            // Null sites count in the denominator but never as owned. With no sites, the early
            // return avoids dividing by zero.
            return Mathf.Clamp01(controller.Sites.Count(s => s != null && s.Owner == RtsTeam.Player) / (float)controller.Sites.Count) * 100f;
        }
        private float EstimateWarWeariness()
        {
            // Weariness is at most 24 + 28 + 24 = 76. Three or more threatened routes reach the 24
            // cap.
            float supply = ArmyGrainController.Instance != null && ArmyGrainController.Instance.PlayerArmyGrain < 700f ? 24f : 0f;
            float alarm = RtsBuilding.CityAlarmActive ? 28f : 0f;
            float routes = SupplyRouteController.Instance != null ? Mathf.Min(24f, SupplyRouteController.Instance.PlayerThreatenedRoutes * 8f) : 0f;
            return supply + alarm + routes;
        }
    }
}
