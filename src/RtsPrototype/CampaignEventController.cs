/*
 * Polls the scenario's current stage four times a second and fires one-shot campaign events when a
 * stage is reached. The set of four events is chosen by scenario id: ThreeBanners, IronSiege, or a
 * default set for any other id. Each event grants resources, spawns allied units beside the
 * player's town center, or spawns an enemy group ordered to attack the player. Four flags record
 * which event slot has fired, and every scenario reuses the same flags. Initialize must supply the
 * collaborators before Update acts, and CaptureTo and RestoreFrom carry the flags through save
 * data.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CampaignEventController : MonoBehaviour
    {
        /// <summary>
        /// Set in Initialize rather than Awake, so it stays null until Initialize runs; OnDestroy
        /// clears it only if it still points at this object.
        /// </summary>
        public static CampaignEventController Instance { get; private set; }
        public bool FeudalReinforcementsTriggered => feudalReinforcementsTriggered;
        public bool CampAmbushTriggered => campAmbushTriggered;
        public bool CastleSuppliesTriggered => castleSuppliesTriggered;
        public bool FinalCounterattackTriggered => finalCounterattackTriggered;
        /// <summary>
        /// Uses unscaled time, so an alert still expires while the game is paused. Announce keeps a
        /// message for 12 seconds and RestoreFrom keeps its message for 4.
        /// </summary>
        public string Status => Time.unscaledTime < alertUntil ? alertMessage : "Campaign events standing by";

        private RtsBootstrap bootstrap;
        private PlayerEconomy economy;
        private ScenarioObjectiveController scenario;
        private RtsMatchController match;
        private GameFlowController gameFlow;
        private string alertMessage = "Campaign events standing by";
        /// <summary>
        /// Compared against scaled Time.time, so polling stops while time scale is zero.
        /// </summary>
        private float nextTick;
        private float alertUntil;
        /// <summary>
        /// These four flags are named after the default events but mark event slots. In
        /// ThreeBanners, for example, the trade dividend sets feudalReinforcementsTriggered.
        /// </summary>
        private bool feudalReinforcementsTriggered;
        private bool campAmbushTriggered;
        private bool castleSuppliesTriggered;
        private bool finalCounterattackTriggered;

        /// <summary>
        /// Until this is called, gameFlow, match and scenario are null and Update returns at once.
        /// </summary>
        public void Initialize(RtsBootstrap worldBootstrap, PlayerEconomy playerEconomy, ScenarioObjectiveController scenarioController, RtsMatchController matchController, GameFlowController flowController)
        {
            Instance = this;
            bootstrap = worldBootstrap;
            economy = playerEconomy;
            scenario = scenarioController;
            match = matchController;
            gameFlow = flowController;
        }

        private void Update()
        {
            // Events fire only while a started match is still running.
            if (gameFlow == null || !gameFlow.IsStarted || match == null || match.IsFinished || scenario == null || Time.time < nextTick)
            {
                return;
            }
            // Polling every 0.25 seconds means an event fires only if a tick sees its exact stage.
            // A stage that is entered and left between two ticks never fires its event.
            nextTick = Time.time + 0.25f;
            int stage = (int)scenario.Stage;
            // Each scenario branch returns, so the default events below never run in ThreeBanners
            // or IronSiege.
            if (scenario.ScenarioId == RtsScenarioId.ThreeBanners)
            {
                if (!feudalReinforcementsTriggered && stage == (int)RtsScenarioStage.SecureNeutralCamp) TriggerBannersTradeDividend();
                if (!campAmbushTriggered && stage == (int)RtsScenarioStage.DefeatRaiders) TriggerBannersAllianceGuard();
                if (!castleSuppliesTriggered && stage == (int)RtsScenarioStage.ReachCastleAge) TriggerBannersPunitiveWave();
                if (!finalCounterattackTriggered && stage == (int)RtsScenarioStage.BreakEnemyStronghold) TriggerBannersCoalitionArmy();
                return;
            }
            if (scenario.ScenarioId == RtsScenarioId.IronSiege)
            {
                if (!feudalReinforcementsTriggered && stage == (int)RtsScenarioStage.SecureNeutralCamp) TriggerIronDefenseAid();
                if (!campAmbushTriggered && stage == (int)RtsScenarioStage.DefeatRaiders) TriggerIronAssaultWave();
                if (!castleSuppliesTriggered && stage == (int)RtsScenarioStage.ReachCastleAge) TriggerIronSiegeSupplies();
                if (!finalCounterattackTriggered && stage == (int)RtsScenarioStage.BreakEnemyStronghold) TriggerIronFinalBreakout();
                return;
            }
            if (!feudalReinforcementsTriggered && stage == (int)RtsScenarioStage.SecureNeutralCamp) TriggerFeudalReinforcements();
            if (!campAmbushTriggered && stage == (int)RtsScenarioStage.DefeatRaiders) TriggerCampAmbush();
            if (!castleSuppliesTriggered && stage == (int)RtsScenarioStage.ReachCastleAge) TriggerCastleSupplies();
            if (!finalCounterattackTriggered && stage == (int)RtsScenarioStage.BreakEnemyStronghold) TriggerFinalCounterattack();
        }

        /// <summary>
        /// Each trigger sets its flag first, so the event cannot repeat even if a later step does
        /// nothing.
        /// </summary>
        private void TriggerBannersTradeDividend()
        {
            feudalReinforcementsTriggered = true;
            economy?.Refund(ResourceType.Wood, 100);
            economy?.Refund(ResourceType.Gold, 225);
            Announce("Three Banners: trade dividend delivered (+100 Wood, +225 Gold)");
        }

        /// <summary>
        /// Units are spawned one at a time and placed 1.8 apart along x. The gold fallback is paid
        /// only when no unit spawned. With room for one unit, only the pikeman appears, spawned
        /// ends at 1, and no gold is granted.
        /// </summary>
        private void TriggerBannersAllianceGuard()
        {
            campAmbushTriggered = true;
            var center = FindPlayerTownCenterPosition() + new Vector3(5f, 0f, -4f);
            var guard = new[] { RtsUnitRole.Pikeman, RtsUnitRole.Crossbowman, RtsUnitRole.Cavalry };
            var spawned = 0;
            foreach (var role in guard)
            {
                // Capacity is checked before each spawn. A null economy breaks at once, and the
                // later Refund through ?. then does nothing.
                if (economy == null || economy.Population >= economy.PopulationCapacity) break;
                // A null bootstrap yields null, so nothing is counted and the loop moves on to the
                // next role.
                if ((bootstrap != null ? bootstrap.SpawnTrainedPlayerUnit(center + new Vector3(spawned * 1.8f, 0f, 0f), role) : null) != null)
                {
                    // Called only for units that actually spawned.
                    economy.RegisterExistingUnit();
                    spawned++;
                }
            }
            if (spawned == 0) economy?.Refund(ResourceType.Gold, 150);
            Announce(spawned > 0 ? $"Three Banners: allied guard arrived ({spawned} units)" : "Three Banners: allied guard converted to +150 Gold (population full)");
        }

        /// <summary>
        /// Seven units spawn in rows of four from a fixed origin. The last one, index 6, the Siege
        /// unit, is made elite.
        /// </summary>
        private void TriggerBannersPunitiveWave()
        {
            castleSuppliesTriggered = true;
            var origin = new Vector3(28f, 0f, -22f);
            var force = new[] { RtsUnitRole.Swordsman, RtsUnitRole.Swordsman, RtsUnitRole.Pikeman, RtsUnitRole.Archer, RtsUnitRole.Crossbowman, RtsUnitRole.Cavalry, RtsUnitRole.Siege };
            for (var i = 0; i < force.Length; i++)
            {
                // i % 4 gives the column and i / 4 gives the row. For i = 5 the offset is (1.8, 0,
                // 1.8).
                var unit = bootstrap?.SpawnEnemyUnit(origin + new Vector3((i % 4) * 1.8f, 0f, (i / 4) * 1.8f), force[i]);
                if (i == force.Length - 1 && unit != null) unit.ConfigureElite();
                // A null unit is ignored inside AssignAttackTowardPlayer.
                AssignAttackTowardPlayer(unit);
            }
            Announce("Three Banners: enemy punitive expedition is marching on the coalition");
        }

        /// <summary>
        /// Allies are laid out in a 2-by-2 grid. The fourth unit (spawned = 3) sits at offset (2,
        /// 0, 2).
        /// </summary>
        private void TriggerBannersCoalitionArmy()
        {
            finalCounterattackTriggered = true;
            var center = FindPlayerTownCenterPosition() + new Vector3(7f, 0f, 5f);
            var army = new[] { RtsUnitRole.Siege, RtsUnitRole.Crossbowman, RtsUnitRole.Cavalry, RtsUnitRole.Pikeman };
            var spawned = 0;
            foreach (var role in army)
            {
                if (economy == null || economy.Population >= economy.PopulationCapacity) break;
                if ((bootstrap != null ? bootstrap.SpawnTrainedPlayerUnit(center + new Vector3((spawned % 2) * 2f, 0f, (spawned / 2) * 2f), role) : null) != null)
                {
                    economy.RegisterExistingUnit();
                    spawned++;
                }
            }
            // Both resources are paid only when no unit spawned. A partial army brings no
            // compensation.
            if (spawned == 0)
            {
                economy?.Refund(ResourceType.Food, 100);
                economy?.Refund(ResourceType.Gold, 200);
            }
            Announce(spawned > 0 ? $"Three Banners: coalition army assembled ({spawned} units)" : "Three Banners: coalition army converted to +100 Food, +200 Gold (population full)");
        }

        private void TriggerIronDefenseAid()
        {
            feudalReinforcementsTriggered = true;
            economy?.Refund(ResourceType.Wood, 220);
            economy?.Refund(ResourceType.Gold, 75);
            Announce("Iron Siege: defensive stores delivered (+220 Wood, +75 Gold)");
        }

        private void TriggerIronAssaultWave()
        {
            campAmbushTriggered = true;
            var origin = new Vector3(-20f, 0f, -6f);
            var force = new[] { RtsUnitRole.Swordsman, RtsUnitRole.Swordsman, RtsUnitRole.Pikeman, RtsUnitRole.Archer, RtsUnitRole.Archer, RtsUnitRole.Cavalry };
            // Six enemies in rows of three; index 5 lands at offset (3.6, 0, 1.8). Null spawns
            // pass through harmlessly.
            for (var i = 0; i < force.Length; i++) AssignAttackTowardPlayer(bootstrap?.SpawnEnemyUnit(origin + new Vector3((i % 3) * 1.8f, 0f, (i / 3) * 1.8f), force[i]));
            Announce("Iron Siege: main assault wave has reached the outer defenses");
        }

        private void TriggerIronSiegeSupplies()
        {
            castleSuppliesTriggered = true;
            economy?.Refund(ResourceType.Food, 125);
            economy?.Refund(ResourceType.Wood, 225);
            economy?.Refund(ResourceType.Gold, 200);
            Announce("Iron Siege: siege train supplied (+125 Food, +225 Wood, +200 Gold)");
        }

        /// <summary>
        /// Follows the same pattern as the allied guard, but with three roles and a 160 Gold
        /// fallback.
        /// </summary>
        private void TriggerIronFinalBreakout()
        {
            finalCounterattackTriggered = true;
            var center = FindPlayerTownCenterPosition() + new Vector3(6f, 0f, 4f);
            var breakout = new[] { RtsUnitRole.Siege, RtsUnitRole.Pikeman, RtsUnitRole.Crossbowman };
            var spawned = 0;
            foreach (var role in breakout)
            {
                if (economy == null || economy.Population >= economy.PopulationCapacity) break;
                if ((bootstrap != null ? bootstrap.SpawnTrainedPlayerUnit(center + new Vector3(spawned * 1.8f, 0f, 0f), role) : null) != null) { economy.RegisterExistingUnit(); spawned++; }
            }
            if (spawned == 0) economy?.Refund(ResourceType.Gold, 160);
            Announce(spawned > 0 ? $"Iron Siege: breakout force assembled ({spawned} units)" : "Iron Siege: breakout force converted to +160 Gold (population full)");
        }

        /// <summary>
        /// These allies are spaced 1.6 apart instead of 1.8.
        /// </summary>
        private void TriggerFeudalReinforcements()
        {
            feudalReinforcementsTriggered = true;
            var center = FindPlayerTownCenterPosition() + new Vector3(5f, 0f, 2f);
            var reinforcements = new[] { RtsUnitRole.Swordsman, RtsUnitRole.Swordsman, RtsUnitRole.Archer };
            var spawned = 0;
            foreach (var role in reinforcements)
            {
                if (economy == null || economy.Population >= economy.PopulationCapacity) break;

                var unit = bootstrap != null ? bootstrap.SpawnTrainedPlayerUnit(center + new Vector3(spawned * 1.6f, 0f, 0f), role) : null;
                if (unit != null)
                {
                    economy.RegisterExistingUnit();
                    spawned++;
                }
            }

            // A null economy makes this refund a no-op.
            if (spawned == 0) economy?.Refund(ResourceType.Food, 120);
            Announce(spawned > 0
                ? $"Campaign event: Feudal reinforcements arrived ({spawned} units)"
                : "Campaign event: Reinforcements converted to +120 Food (population full)");
        }

        /// <summary>
        /// Five raiders in rows of three. The last raider (i = 4) is placed at offset (1.7, 0,
        /// 1.7).
        /// </summary>
        private void TriggerCampAmbush()
        {
            campAmbushTriggered = true;
            var origin = new Vector3(18f, 0f, -12f);
            var ambush = new[] { RtsUnitRole.Swordsman, RtsUnitRole.Swordsman, RtsUnitRole.Archer, RtsUnitRole.Archer, RtsUnitRole.Pikeman };
            for (var i = 0; i < ambush.Length; i++)
            {
                var unit = bootstrap?.SpawnEnemyUnit(origin + new Vector3((i % 3) * 1.7f, 0f, (i / 3) * 1.7f), ambush[i]);
                AssignAttackTowardPlayer(unit);
            }
            Announce("Campaign event: Raider ambush detected near the frontier");
        }

        private void TriggerCastleSupplies()
        {
            castleSuppliesTriggered = true;
            economy?.Refund(ResourceType.Food, 175);
            economy?.Refund(ResourceType.Wood, 175);
            economy?.Refund(ResourceType.Gold, 125);
            Announce("Campaign event: Castle preparations supplied (+175 Food, +175 Wood, +125 Gold)");
        }

        private void TriggerFinalCounterattack()
        {
            finalCounterattackTriggered = true;
            // Picks the first living enemy stronghold that FindObjectsByType returns.
            var stronghold = Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(building => building.Team == RtsTeam.Enemy && building.Type == RtsBuildingType.Stronghold && building.IsAlive);
            // The wave spawns offset from that stronghold. With no living stronghold it uses a
            // fixed point.
            var origin = stronghold != null ? stronghold.transform.position + new Vector3(-7f, 0f, -5f) : new Vector3(50f, 0f, 42f);
            var counter = new[] { RtsUnitRole.Siege, RtsUnitRole.Swordsman, RtsUnitRole.Swordsman, RtsUnitRole.Archer, RtsUnitRole.Pikeman, RtsUnitRole.Archer };
            for (var i = 0; i < counter.Length; i++)
            {
                var unit = bootstrap?.SpawnEnemyUnit(origin + new Vector3((i % 3) * 1.8f, 0f, (i / 3) * 1.8f), counter[i]);
                // Index 1 is the first Swordsman, and it becomes the elite unit.
                if (i == 1 && unit != null) unit.ConfigureElite();
                AssignAttackTowardPlayer(unit);
            }
            Announce("Campaign event: FINAL COUNTERATTACK - siege force deployed");
        }

        private static Vector3 FindPlayerTownCenterPosition()
        {
            // Looks up a living player town center on each call, so allies still arrive if the
            // center has been rebuilt or replaced.
            var townCenter = Object.FindObjectsByType<RtsBuilding>().FirstOrDefault(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive);
            // If no living town center exists, allies spawn around this fixed point.
            return townCenter != null ? townCenter.transform.position : new Vector3(-57f, 0f, -55f);
        }

        /// <summary>
        /// Assumes RtsBuilding and RtsUnit are ICombatTarget; the Cast relies on this.
        /// </summary>
        private static void AssignAttackTowardPlayer(RtsUnit unit)
        {
            if (unit == null) return;
            // Living player buildings are sorted so town centers come first, then by squared
            // distance to the unit. A town center therefore wins even if another building is
            // closer.
            var target = Object.FindObjectsByType<RtsBuilding>()
                .Where(building => building.Team == RtsTeam.Player && building.IsAlive)
                .OrderBy(building => building.Type == RtsBuildingType.TownCenter ? 0 : 1)
                .ThenBy(building => (building.transform.position - unit.transform.position).sqrMagnitude)
                .Cast<ICombatTarget>()
                .FirstOrDefault();
            // With no living player building, the nearest living player unit becomes the target
            // instead.
            target ??= Object.FindObjectsByType<RtsUnit>()
                .Where(candidate => candidate.Team == RtsTeam.Player && candidate.IsAlive)
                .OrderBy(candidate => (candidate.transform.position - unit.transform.position).sqrMagnitude)
                .Cast<ICombatTarget>()
                .FirstOrDefault();
            // If no target exists, the unit spawns without an attack order.
            if (target != null) unit.AssignAttack(target);
        }

        /// <summary>
        /// Replaces any earlier alert and restarts its 12-second display window. The message is
        /// also written to the event log when one exists.
        /// </summary>
        private void Announce(string message)
        {
            alertMessage = message;
            alertUntil = Time.unscaledTime + 12f;
            // A missing log is skipped without error.
            GameEventLog.Instance?.Add(message);
        }

        /// <summary>
        /// Only the four flags are saved. The poll timer and the alert text are not.
        /// </summary>
        public void CaptureTo(RtsSaveData data)
        {
            // A null save is ignored, and the save data is left unchanged.
            if (data == null)
            {
                return;
            }
            data.campaignFeudalReinforcementsTriggered = feudalReinforcementsTriggered;
            data.campaignCampAmbushTriggered = campAmbushTriggered;
            data.campaignCastleSuppliesTriggered = castleSuppliesTriggered;
            data.campaignFinalCounterattackTriggered = finalCounterattackTriggered;
        }

        /// <summary>
        /// Restored flags stop events that already fired from firing again after a load. Any flag
        /// restored as false fires on the first tick that sees its stage.
        /// </summary>
        public void RestoreFrom(RtsSaveData data)
        {
            if (data == null)
            {
                return;
            }
            feudalReinforcementsTriggered = data.campaignFeudalReinforcementsTriggered;
            campAmbushTriggered = data.campaignCampAmbushTriggered;
            castleSuppliesTriggered = data.campaignCastleSuppliesTriggered;
            finalCounterattackTriggered = data.campaignFinalCounterattackTriggered;
            // Shown through Status for 4 seconds instead of the usual 12.
            alertMessage = "Campaign event state restored";
            alertUntil = Time.unscaledTime + 4f;
        }

        private void OnDestroy()
        {
            // The check stops a different controller that later became Instance from being
            // cleared.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
