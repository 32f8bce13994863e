/*
 * Every eight seconds this scans pairs of the three factions for a chance duel between their
 * deputy officers, and it stops at the first duel that happens. A pair qualifies only if the
 * factions are hostile, both have a deputy, and both heroes' scene objects are within 16 units of
 * each other. Resolve scores the two officers with random noise, reports the winner and the loser
 * to the command staff controller, raises the winner's faction legitimacy by one, and logs the
 * outcome. The latest result text is kept in lastResult, which the OnGUI box displays.
 */
using System;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Adds strategic hero combat: deputy commanders of hostile factions occasionally duel when close on the battlefield.
    /// Results are applied to both officers and to the winner's faction legitimacy.
    /// </summary>
    public sealed class HeroDuelController : MonoBehaviour
    {
        public static HeroDuelController Instance { get; private set; }
        public string LastResult => lastResult;

        float nextCheck;
        string lastResult = "Chưa có đơn đấu";

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            // Clearing only when the stored instance is this one stops a destroyed duplicate from
            // nulling the live singleton.
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (Time.time < nextCheck) return;
            // The next check is scheduled before the scan, so a scan that finds no duel still
            // waits eight seconds.
            nextCheck = Time.time + 8f;
            TryFindDuel();
        }

        void TryFindDuel()
        {
            ArmyCommandStaffController staff = ArmyCommandStaffController.Instance;
            BattlefieldHeroVisualController heroes = BattlefieldHeroVisualController.Instance;
            if (staff == null || heroes == null) return;

            string[] factions = { "wei", "shu", "wu" };
            foreach (string first in factions)
            {
                foreach (string second in factions)
                {
                    // Ordinal ordering keeps each unordered pair once and skips self-pairs, so the
                    // loops check wei-wu, then shu-wei, then shu-wu.
                    if (string.CompareOrdinal(first, second) >= 0) continue;
                    if (!FactionCombatRules.AreHostile(first, second)) continue;

                    ArmyCommandStaffController.Officer a = staff.GetOfficer(first, CommandStaffRole.Deputy);
                    ArmyCommandStaffController.Officer b = staff.GetOfficer(second, CommandStaffRole.Deputy);
                    if (a == null || b == null) continue;

                    GameObject ao = heroes.GetHeroObject(first, a.code);
                    GameObject bo = heroes.GetHeroObject(second, b.code);
                    if (ao == null || bo == null || Vector3.Distance(ao.transform.position, bo.transform.position) > 16f)
                        continue;

                    // A wider martial gap raises the odds, for example martial 90 against 60 gives
                    // 0.18 + 30 × 0.002 = 0.24.
                    float chance = 0.18f + Mathf.Abs(a.martial - b.martial) * 0.002f;
                    if (UnityEngine.Random.value > chance) continue;
                    Resolve(a, b);
                    // Returning here limits each check to at most one duel.
                    return;
                }
            }
        }

        void Resolve(ArmyCommandStaffController.Officer a, ArmyCommandStaffController.Officer b)
        {
            float relationModifier = OfficerRelationshipController.Instance != null
                ? OfficerRelationshipController.Instance.DuelModifier(a.code, b.code)
                : 1f;
            // The three weights add up to 1, so an officer with martial 80, command 70 and loyalty
            // 60 has a base score of 49.6 + 16.1 + 9 = 74.7. The same relation modifier scales
            // both scores before the ±8 noise is added.
            float aScore = (a.martial * 0.62f + a.command * 0.23f + a.loyalty * 0.15f) * relationModifier + UnityEngine.Random.Range(-8f, 8f);
            float bScore = (b.martial * 0.62f + b.command * 0.23f + b.loyalty * 0.15f) * relationModifier + UnityEngine.Random.Range(-8f, 8f);
            // A tie in score goes to officer a.
            bool aWins = aScore >= bScore;
            ArmyCommandStaffController.Officer winner = aWins ? a : b;
            ArmyCommandStaffController.Officer loser = aWins ? b : a;

            ArmyCommandStaffController.Instance.ApplyDuelResult(winner.faction, winner.code, true);
            ArmyCommandStaffController.Instance.ApplyDuelResult(loser.faction, loser.code, false);
            FactionCollapseRestorationController.Instance?.AdjustLegitimacy(winner.faction, 1f, "Danh tướng thắng đơn đấu");
            lastResult = winner.name + " thắng " + loser.name;
            GameEventLog.Instance?.Add("ĐƠN ĐẤU: " + winner.name + " đánh bại " + loser.name + "!");
        }

        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible) return;
            if (!RtsUiWindowManager.IsVisible("nation_strategy", true)) return;
            Rect box = new Rect(Screen.width - 455, 500, 435, 68);
            GUI.Box(box, "ĐƠN ĐẤU • DANH TƯỚNG");
            GUI.Label(new Rect(box.x + 12, box.y + 30, 405, 20), lastResult);
        }
    }
}
