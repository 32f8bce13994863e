/*
 * Runs the campaign quest chain for one match. A throttled Update checks the secondary bonuses
 * first and then the current scenario's main step. Each step that is met grants food, wood and
 * gold, logs a message and moves the shared stage field forward. The three scenarios reuse the
 * same five RtsScenarioStage values as ordered step slots, so a stage name describes only the
 * Frontier Conquest step, and MainObjective maps each slot to text for the selected scenario.
 * Update does nothing until Initialize has supplied the flow and match controllers, and progress
 * round-trips through RtsSaveData via CaptureTo and RestoreFrom.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class ScenarioObjectiveController : MonoBehaviour
    {
        private PlayerEconomy economy;
        private AgeProgressionController age;
        private NeutralCampController camps;
        private DiplomacyController diplomacy;
        private GameStatistics statistics;
        private RtsMatchController match;
        private GameFlowController gameFlow;
        /// <summary>
        /// Current step slot. It moves forward by one value per AdvanceStage call and ends at
        /// Completed, which has no case in any evaluate switch.
        /// </summary>
        private RtsScenarioStage stage;
        private RtsScenarioId scenarioId;
        /// <summary>
        /// Enemy kill total taken when the kill-counting step begins. Kill progress is EnemyKills
        /// minus this value, so earlier kills don't count: 40 kills at the start and 47 now shows
        /// 7.
        /// </summary>
        private int killBaseline;
        /// <summary>
        /// Each secondary bonus is paid at most once, and these flags are the only guard against
        /// paying it again on later ticks.
        /// </summary>
        private bool prosperityBonusClaimed;
        private bool diplomacyBonusClaimed;
        private bool campBonusClaimed;
        /// <summary>
        /// Time.time before which Update skips evaluation; each evaluated tick sets it 0.25 s
        /// ahead.
        /// </summary>
        private float nextTick;
        public static ScenarioObjectiveController Instance { get; private set; }
        public RtsScenarioStage Stage => stage;
        public RtsScenarioId ScenarioId => scenarioId;
        public string ScenarioName => CampaignProgressionController.GetScenarioName(scenarioId);
        public bool ProsperityBonusClaimed => prosperityBonusClaimed;
        public bool DiplomacyBonusClaimed => diplomacyBonusClaimed;
        public bool CampBonusClaimed => campBonusClaimed;
        public int KillBaseline => killBaseline;

        public string MainObjective
        {
            get
            {
                // The same stage value gives different text per scenario: in Iron Siege the
                // ReachFeudalAge slot is the watch-tower step and SecureNeutralCamp is the 15-kill
                // step.
                if (scenarioId == RtsScenarioId.IronSiege)
                {
                    return stage switch
                    {
                        RtsScenarioStage.ReachFeudalAge => "Main: Build 2 Watch Towers (" + PlayerWatchTowers + "/2)",
                        RtsScenarioStage.SecureNeutralCamp => "Main: Repel 15 enemy units (" + IronSiegeKillProgress + "/15)",
                        RtsScenarioStage.DefeatRaiders => "Main: Secure 1 neutral camp",
                        RtsScenarioStage.ReachCastleAge => "Main: Reach Castle Age (III)",
                        RtsScenarioStage.BreakEnemyStronghold => "Main: Break out and destroy the Enemy Stronghold",
                        _ => "Main: Iron Siege completed"
                    };
                }

                if (scenarioId == RtsScenarioId.ThreeBanners)
                {
                    return stage switch
                    {
                        RtsScenarioStage.ReachFeudalAge => "Main: Gather 1200 resources (" + Mathf.Min(statistics != null ? statistics.ResourcesCollected : 0, 1200) + "/1200)",
                        RtsScenarioStage.SecureNeutralCamp => "Main: Form an alliance with 1 neutral faction",
                        RtsScenarioStage.DefeatRaiders => "Main: Control all 3 neutral camps (" + (camps != null ? camps.ControlledCamps : 0) + "/3)",
                        RtsScenarioStage.ReachCastleAge => "Main: Reach Imperial Age (IV)",
                        RtsScenarioStage.BreakEnemyStronghold => "Main: Lead the coalition and destroy the Enemy Stronghold",
                        _ => "Main: Three Banners completed"
                    };
                }

                return stage switch
                {
                    RtsScenarioStage.ReachFeudalAge => "Main: Reach Feudal Age (II)",
                    RtsScenarioStage.SecureNeutralCamp => "Main: Secure 1 neutral camp",
                    RtsScenarioStage.DefeatRaiders => "Main: Defeat 10 enemy units (" + FrontierKillProgress + "/10)",
                    RtsScenarioStage.ReachCastleAge => "Main: Reach Castle Age (III)",
                    RtsScenarioStage.BreakEnemyStronghold => "Main: Destroy the Enemy Stronghold",
                    _ => "Main: Frontier Conquest completed"
                };
            }
        }

        /// <summary>
        /// These thresholds match the checks in EvaluateSecondaryObjectives and apply in every
        /// scenario.
        /// </summary>
        public string SecondaryStatus => (prosperityBonusClaimed ? "Prosperity ✓" : "Prosperity 1000 resources") + " | " +
                                         (diplomacyBonusClaimed ? "Diplomat ✓" : "Diplomat: Ally with 1 neutral faction") + " | " +
                                         (campBonusClaimed ? "Camp Network ✓" : "Camp Network: control 2 camps");

        public string Status => ScenarioName + " | " + MainObjective + " | " + SecondaryStatus;
        /// <summary>
        /// Clamped to 0..10, so a baseline above the current kills shows 0 and surplus kills never
        /// exceed the goal.
        /// </summary>
        private int FrontierKillProgress => statistics == null ? 0 : Mathf.Clamp(statistics.EnemyKills - killBaseline, 0, 10);
        private int IronSiegeKillProgress => statistics == null ? 0 : Mathf.Clamp(statistics.EnemyKills - killBaseline, 0, 15);
        /// <summary>
        /// Scans every RtsBuilding in the scene on each call, and MainObjective calls it too.
        /// Destroyed towers stop counting, so the value can drop again.
        /// </summary>
        private int PlayerWatchTowers => FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.WatchTower && building.IsAlive);

        /// <summary>
        /// Returns the progress fields to Frontier Conquest's first step; the controller references
        /// and Instance are left as they are.
        /// </summary>
        public void ResetForMainMenu()
        {
            stage = RtsScenarioStage.ReachFeudalAge;
            scenarioId = RtsScenarioId.FrontierConquest;
            killBaseline = 0;
            prosperityBonusClaimed = false;
            diplomacyBonusClaimed = false;
            campBonusClaimed = false;
            nextTick = 0f;
        }

        public void Initialize(PlayerEconomy playerEconomy, AgeProgressionController ageController, NeutralCampController campController,
            DiplomacyController diplomacyController, GameStatistics gameStatistics, RtsMatchController matchController, GameFlowController flow)
        {
            // Publishes this component as the shared Instance; OnDestroy clears it only if it
            // still points here.
            Instance = this;
            economy = playerEconomy;
            age = ageController;
            camps = campController;
            diplomacy = diplomacyController;
            statistics = gameStatistics;
            match = matchController;
            gameFlow = flow;
            // Falls back to Frontier Conquest without a flow controller. Calling Initialize after
            // RestoreFrom replaces the restored scenario id and kill baseline.
            scenarioId = flow != null ? flow.SelectedScenario : RtsScenarioId.FrontierConquest;
            killBaseline = statistics != null ? statistics.EnemyKills : 0;
        }

        private void Update()
        {
            // Scenario quests are campaign progression goals. Practice battles must not
            // consume or inflate campaign completion state.
            if (RtsMatchSetup.IsPracticeMode) return;
            // Evaluates at most once per 0.25 s and never before the flow starts or after the
            // match finishes, so a finished match freezes stage and bonuses.
            if (gameFlow == null || !gameFlow.IsStarted || match == null || match.IsFinished || Time.time < nextTick) return;
            nextTick = Time.time + 0.25f;
            // The scenario keeps following the flow's selection only while on the first step; once
            // a step is met it stays fixed.
            if (stage == RtsScenarioStage.ReachFeudalAge && scenarioId != gameFlow.SelectedScenario)
                scenarioId = gameFlow.SelectedScenario;
            // Secondaries run first, so a tick that meets both a bonus and a main step pays both
            // rewards.
            EvaluateSecondaryObjectives();
            EvaluateMainObjective();
        }

        private void EvaluateMainObjective()
        {
            // Any scenario id other than Iron Siege and Three Banners runs the Frontier Conquest
            // chain.
            if (scenarioId == RtsScenarioId.IronSiege) { EvaluateIronSiege(); return; }
            if (scenarioId == RtsScenarioId.ThreeBanners) { EvaluateThreeBanners(); return; }
            EvaluateFrontierConquest();
        }

        private void EvaluateFrontierConquest()
        {
            switch (stage)
            {
                case RtsScenarioStage.ReachFeudalAge:
                    if (age != null && age.AgeLevel >= 2)
                    {
                        AdvanceStage("Feudal foothold established", 100, 100, 50);
                    }
                    break;
                case RtsScenarioStage.SecureNeutralCamp:
                    if (camps != null && camps.ControlledCamps >= 1)
                    {
                        AdvanceStage("Neutral camp secured", 150, 75, 75);
                    }
                    break;
                case RtsScenarioStage.DefeatRaiders:
                    // Counts only kills since this step began, because AdvanceStage reset the
                    // baseline on the way in.
                    if (FrontierKillProgress >= 10)
                    {
                        AdvanceStage("Raider force broken", 100, 100, 125);
                    }
                    break;
                case RtsScenarioStage.ReachCastleAge:
                    if (age != null && age.AgeLevel >= 3)
                    {
                        AdvanceStage("Castle Age reached", 150, 150, 150);
                    }
                    break;
                case RtsScenarioStage.BreakEnemyStronghold:
                    // Checked on every tick while on this step; the only completion condition is
                    // that no living enemy Stronghold remains.
                    TryCompleteScenario("Frontier Conquest", "Frontier Conquest objectives completed");
                    break;
            }
        }

        private void EvaluateIronSiege()
        {
            switch (stage)
            {
                case RtsScenarioStage.ReachFeudalAge:
                    // Needs two living player watch towers at the moment of the check; losing them
                    // later doesn't undo the step.
                    if (PlayerWatchTowers >= 2) AdvanceStage("Outer defenses established", 80, 140, 60);
                    break;
                case RtsScenarioStage.SecureNeutralCamp:
                    // Kills count from the moment this slot was entered, when AdvanceStage reset
                    // the baseline.
                    if (IronSiegeKillProgress >= 15) AdvanceStage("First assault repelled", 160, 80, 120);
                    break;
                case RtsScenarioStage.DefeatRaiders:
                    if (camps != null && camps.ControlledCamps >= 1) AdvanceStage("Relief route secured", 120, 120, 100);
                    break;
                case RtsScenarioStage.ReachCastleAge:
                    if (age != null && age.AgeLevel >= 3) AdvanceStage("Siege engines prepared", 125, 175, 175);
                    break;
                case RtsScenarioStage.BreakEnemyStronghold:
                    TryCompleteScenario("Iron Siege", "Iron Siege breakout completed");
                    break;
            }
        }

        private void EvaluateThreeBanners()
        {
            switch (stage)
            {
                case RtsScenarioStage.ReachFeudalAge:
                    // Uses the same running total as the Prosperity bonus, whose 1000 threshold is
                    // reached before this 1200 goal.
                    if (statistics != null && statistics.ResourcesCollected >= 1200) AdvanceStage("Prosperity secured", 100, 100, 150);
                    break;
                case RtsScenarioStage.SecureNeutralCamp:
                    if (HasNeutralAlliance()) AdvanceStage("First banner joined the coalition", 100, 75, 175);
                    break;
                case RtsScenarioStage.DefeatRaiders:
                    if (camps != null && camps.ControlledCamps >= 3) AdvanceStage("Three banners united", 150, 150, 150);
                    break;
                case RtsScenarioStage.ReachCastleAge:
                    // Only Three Banners asks for AgeLevel 4 in this slot; the other scenarios
                    // need 3.
                    if (age != null && age.AgeLevel >= 4) AdvanceStage("Imperial coalition assembled", 200, 200, 200);
                    break;
                case RtsScenarioStage.BreakEnemyStronghold:
                    TryCompleteScenario("Three Banners", "Three Banners coalition victory");
                    break;
            }
        }

        private bool HasNeutralAlliance()
        {
            if (diplomacy == null) return false;
            // Tries faction indices 0, 1 and 2 cast to RtsNeutralFaction; any single ally is
            // enough.
            for (int i = 0; i < 3; i++)
                if (diplomacy.GetRelation((RtsNeutralFaction)i) == DiplomacyRelation.Allied) return true;
            return false;
        }

        private void TryCompleteScenario(string label, string victoryReason)
        {
            // Strongholds that are still in the scene but have IsAlive false don't block
            // completion.
            var hasEnemyStronghold = FindObjectsByType<RtsBuilding>()
                .Any(building => building.Team == RtsTeam.Enemy && building.Type == RtsBuildingType.Stronghold && building.IsAlive);
            if (hasEnemyStronghold) return;
            // Setting Completed before paying makes later ticks fall through every switch, so the
            // final reward is paid once.
            stage = RtsScenarioStage.Completed;
            Reward(250, 200, 250);
            GameEventLog.Instance?.Add("Scenario complete: " + label);
            CampaignProgressionController.Instance?.MarkScenarioCompleted(scenarioId);
            // match is non-null here because Update returns early without it. Victory is declared
            // only outside multi-map mode with the DestroyEnemyBase victory mode; otherwise only
            // the reward, log and campaign record happen.
            if (!RtsMatchSetup.IsMultiMapMode && RtsMatchSetup.VictoryMode == RtsVictoryMode.DestroyEnemyBase) match.DeclareVictory(victoryReason);
        }

        private void AdvanceStage(string message, int food, int wood, int gold)
        {
            Reward(food, wood, gold);
            GameEventLog.Instance?.Add("Scenario: " + message);
            // Min keeps the cast inside the enum; after BreakEnemyStronghold the next value is
            // Completed.
            stage = (RtsScenarioStage)Mathf.Min((int)stage + 1, (int)RtsScenarioStage.Completed);
            // Resets the baseline exactly as each kill-counting slot begins: DefeatRaiders in
            // Frontier Conquest and SecureNeutralCamp in Iron Siege.
            if (scenarioId == RtsScenarioId.FrontierConquest && stage == RtsScenarioStage.DefeatRaiders && statistics != null)
                killBaseline = statistics.EnemyKills;
            if (scenarioId == RtsScenarioId.IronSiege && stage == RtsScenarioStage.SecureNeutralCamp && statistics != null)
                killBaseline = statistics.EnemyKills;
        }

        private void EvaluateSecondaryObjectives()
        {
            // Each bonus fires on the first tick its threshold holds, whatever the current stage.
            if (!prosperityBonusClaimed && statistics != null && statistics.ResourcesCollected >= 1000)
            {
                prosperityBonusClaimed = true;
                Reward(150, 100, 75);
                GameEventLog.Instance?.Add("Secondary objective complete: Prosperity");
            }

            if (!campBonusClaimed && camps != null && camps.ControlledCamps >= 2)
            {
                campBonusClaimed = true;
                Reward(100, 100, 100);
                GameEventLog.Instance?.Add("Secondary objective complete: Camp Network");
            }

            if (diplomacyBonusClaimed || diplomacy == null) return;
            // Only the first allied faction in index order gets the 10 reputation, and the break
            // stops the loop after one payout.
            for (int i = 0; i < 3; i++)
            {
                var faction = (RtsNeutralFaction)i;
                if (diplomacy.GetRelation(faction) != DiplomacyRelation.Allied) continue;
                diplomacyBonusClaimed = true;
                Reward(0, 0, 175);
                diplomacy.RewardReputation(faction, 10);
                GameEventLog.Instance?.Add("Secondary objective complete: Diplomat");
                break;
            }
        }

        private void Reward(int food, int wood, int gold)
        {
            // The reward sound plays even when economy is null and no resources are passed on.
            RtsGameAudioFeedbackV1.PlayReward();
            economy?.Refund(ResourceType.Food, food);
            economy?.Refund(ResourceType.Wood, wood);
            economy?.Refund(ResourceType.Gold, gold);
        }

        public void CaptureTo(RtsSaveData data)
        {
            if (data == null) return;
            data.scenarioId = scenarioId;
            // Stage is stored as an integer; RestoreFrom clamps it back into range.
            data.scenarioStage = (int)stage;
            data.scenarioKillBaseline = killBaseline;
            data.scenarioProsperityBonusClaimed = prosperityBonusClaimed;
            data.scenarioDiplomacyBonusClaimed = diplomacyBonusClaimed;
            data.scenarioCampBonusClaimed = campBonusClaimed;
        }

        public void RestoreFrom(RtsSaveData data)
        {
            if (data == null) return;
            scenarioId = data.scenarioId;
            // Out-of-range saved stages become the first step or Completed rather than an
            // undefined enum value.
            stage = (RtsScenarioStage)Mathf.Clamp(data.scenarioStage, (int)RtsScenarioStage.ReachFeudalAge, (int)RtsScenarioStage.Completed);
            // A negative saved baseline becomes 0. References and nextTick are not restored, so
            // Update still relies on what Initialize set.
            killBaseline = Mathf.Max(0, data.scenarioKillBaseline);
            prosperityBonusClaimed = data.scenarioProsperityBonusClaimed;
            diplomacyBonusClaimed = data.scenarioDiplomacyBonusClaimed;
            campBonusClaimed = data.scenarioCampBonusClaimed;
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
