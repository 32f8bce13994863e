/*
 * Tracks the player's age level from 1 to 4, decides whether the next age may be reached, and
 * recomputes an empire score once per second. Initialize must run first: it publishes the static
 * Instance and supplies the economy, which the score step in Update reads without a null check.
 * Advancing, by PageUp or a direct TryAdvanceAge call, needs a living Town Center, enough finished
 * units and buildings, and the food and gold cost. A successful advance spends through the
 * economy, then broadcasts, logs and notifies. The multipliers and IsUnlocked read AgeLevel, and
 * Restore sets it from saved data.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class AgeProgressionController : MonoBehaviour
    {
        public static AgeProgressionController Instance { get; private set; }

        private PlayerEconomy economy;
        private float nextScoreUpdate;

        public int AgeLevel { get; private set; } = 1;
        public string AgeName => ThreeKingdomsCatalog.GetAgeName(AgeLevel);
        /// <summary>
        /// Both multipliers grow linearly from 1 at age 1: at age 4 gathering is 1 + 3 * 0.12 =
        /// 1.36 and training is 1 + 3 * 0.15 = 1.45.
        /// </summary>
        public float GatherMultiplier => 1f + ((AgeLevel - 1) * 0.12f);
        public float TrainingSpeedMultiplier => 1f + ((AgeLevel - 1) * 0.15f);
        public int EmpireScore { get; private set; }
        /// <summary>
        /// Repeats TryAdvanceAge's checks in the same order without spending anything. Each read
        /// scans the scene's buildings and units several times.
        /// </summary>
        public bool CanAdvance => AgeLevel < 4 && HasTownCenter() && economy != null && MeetsEmpireRequirement(AgeLevel + 1) && economy.CanAfford(GetNextFoodCost(), 0, GetNextGoldCost());
        public string NextAgeCostLabel => AgeLevel < 4 ? $"{GetNextFoodCost()}F  {GetNextGoldCost()}G" : "TỐI ĐA";
        public string NextAgeName => AgeLevel < 4 ? ThreeKingdomsCatalog.GetAgeName(AgeLevel + 1) : "TỐI ĐA";
        public int NextAgeFoodCost => AgeLevel < 4 ? GetNextFoodCost() : 0;
        public int NextAgeGoldCost => AgeLevel < 4 ? GetNextGoldCost() : 0;

        public string RequirementProgressLabel
        {
            get
            {
                if (AgeLevel >= 4) return "Đã đạt Bá Nghiệp";
                int nextAge = AgeLevel + 1;
                // The same unit and building thresholds appear again in MeetsEmpireRequirement and
                // GetEmpireRequirementHint, so a change must be made in all three places. Any next
                // age other than 2 or 3 gets the age-4 values.
                int requiredCount = nextAge == 2 ? 6 : nextAge == 3 ? 10 : 16;
                int requiredBuildings = nextAge == 2 ? 3 : nextAge == 3 ? 5 : 8;
                // Commanders and buildings still under construction do not count toward the
                // requirement.
                int units = Object.FindObjectsByType<RtsUnit>().Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive && !unit.IsCommander);
                int buildings = Object.FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction);
                return $"Dân/quân {units}/{requiredCount}  •  Công trình {buildings}/{requiredBuildings}";
            }
        }

        public string AdvanceHint
        {
            get
            {
                if (AgeLevel >= 4) return "Đã đạt Thời đại tối đa";
                if (!HasTownCenter()) return "Cần Nhà Chính";
                int nextAge = AgeLevel + 1;
                // The requirement hint is checked before resources, so when economy is null this
                // returns the requirement hint rather than the resource message.
                if (!MeetsEmpireRequirement(nextAge)) return GetEmpireRequirementHint(nextAge);
                if (economy == null || !economy.CanAfford(GetNextFoodCost(), 0, GetNextGoldCost())) return "Không đủ tài nguyên";
                return $"Tiến lên {(AgeLevel == 1 ? "Thời đại II" : AgeLevel == 2 ? "Thời đại III" : "Thời đại IV")}";
            }
        }

        public string Status { get; private set; } = "PageUp: phát triển cấp thế lực";

        public void Initialize(PlayerEconomy playerEconomy)
        {
            // Instance is assigned here and not in Awake, so it stays null until the setup code
            // calls Initialize.
            Instance = this;
            economy = playerEconomy;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.PageUp)) TryAdvanceAge();
            // Throttles the scene scans and the score calculation to at most once per second.
            if (Time.time >= nextScoreUpdate)
            {
                nextScoreUpdate = Time.time + 1f;
                // Unlike the advancement requirement, the score counts commanders and unfinished
                // buildings.
                int units = Object.FindObjectsByType<RtsUnit>().Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive);
                int buildings = Object.FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Player && building.IsAlive);
                var strategic = StrategicMapController.Instance;
                int strategicScore = strategic != null ? strategic.SitesControlled * 200 + strategic.TreasuresCollected * 50 + strategic.Discoveries * 75 : 0;
                // Integer division truncates each resource term. Example with no strategic
                // controller: 1000 food, 500 wood, 400 gold, 10 units, 3 buildings at age 2 give
                // 100 + 50 + 50 + 250 + 300 + 500 = 1250.
                EmpireScore = economy.Food / 10 + economy.Wood / 10 + economy.Gold / 8 + units * 25 + buildings * 100 + (AgeLevel - 1) * 500 + strategicScore;
            }
        }

        public bool IsUnlocked(int requiredAge)
        {
            return AgeLevel >= requiredAge;
        }

        public void TryAdvanceAge()
        {
            if (AgeLevel >= 4)
            {
                Status = "Đã đạt Bá Nghiệp - cấp phát triển tối đa";
                RtsTopNotification.Show("ĐÃ ĐẠT THỜI ĐẠI TỐI ĐA", RtsNotificationType.Warning, 3.4f);
                return;
            }
            bool hasTownCenter = Object.FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive);
            if (!hasTownCenter)
            {
                Status = "Cần Phủ Thành để thăng cấp thế lực";
                RtsTopNotification.Show("CẦN PHỦ THÀNH ĐỂ LÊN ĐỜI", RtsNotificationType.Error, 3.4f);
                return;
            }
            int nextAge = AgeLevel + 1;
            if (!MeetsEmpireRequirement(nextAge))
            {
                Status = GetEmpireRequirementHint(nextAge);
                RtsTopNotification.Show(Status, RtsNotificationType.Warning, 4.2f);
                return;
            }
            // These tables match GetNextFoodCost and GetNextGoldCost, so the label and CanAdvance
            // show the same price that is charged here.
            int foodCost = nextAge == 2 ? 500 : nextAge == 3 ? 800 : 1200;
            int goldCost = nextAge == 2 ? 200 : nextAge == 3 ? 500 : 900;
            // When the spend is refused, AgeLevel stays as it was and only the status and
            // notification change.
            if (!economy.TrySpend(foodCost, 0, goldCost))
            {
                Status = $"Cấp tiếp theo cần {foodCost} Lương và {goldCost} Vàng";
                RtsTopNotification.Show($"KHÔNG ĐỦ NGUYÊN LIỆU • CẦN {foodCost} LƯƠNG VÀ {goldCost} VÀNG", RtsNotificationType.Error, 4f);
                return;
            }
            AgeLevel = nextAge;
            Status = $"Đã phát triển lên {AgeName}";
            // Runs after AgeLevel is raised, so receivers get the new level.
            BuildingWorldSpriteVisual.BroadcastFactionAgeUpgradeV196(AgeLevel);
            GameEventLog.Instance?.Add(Status);
            RtsTopNotification.Show($"LÊN ĐỜI THÀNH CÔNG • {AgeName.ToUpperInvariant()}", RtsNotificationType.AgeUp, 5f);
            RtsGameAudioFeedbackV1.PlayAgeUp();
        }

        /// <summary>
        /// Skips the Town Center, requirement and cost checks, spends nothing and plays no
        /// notification or sound. Returns false only at the cap.
        /// </summary>
        public bool ForceAdvanceForTest()
        {
            if (AgeLevel >= 4)
            {
                Status = "TEST • Đã đạt Bá Nghiệp";
                return false;
            }

            AgeLevel++;
            Status = $"TEST AUTO-AGE • Đã phát triển lên {AgeName}";
            BuildingWorldSpriteVisual.BroadcastFactionAgeUpgradeV196(AgeLevel);
            GameEventLog.Instance?.Add(Status);
            return true;
        }

        private bool MeetsEmpireRequirement(int nextAge)
        {
            // With no economy the requirement fails, so CanAdvance is false and TryAdvanceAge
            // stops before it reaches TrySpend.
            if (economy == null) return false;
            int requiredCount = nextAge == 2 ? 6 : nextAge == 3 ? 10 : 16;
            int requiredBuildings = nextAge == 2 ? 3 : nextAge == 3 ? 5 : 8;
            int units = Object.FindObjectsByType<RtsUnit>().Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive && !unit.IsCommander);
            int buildings = Object.FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction);
            return units >= requiredCount && buildings >= requiredBuildings;
        }

        private string GetEmpireRequirementHint(int nextAge)
        {
            int requiredCount = nextAge == 2 ? 6 : nextAge == 3 ? 10 : 16;
            int requiredBuildings = nextAge == 2 ? 3 : nextAge == 3 ? 5 : 8;
            int units = Object.FindObjectsByType<RtsUnit>().Count(unit => unit.Team == RtsTeam.Player && unit.IsAlive && !unit.IsCommander);
            int buildings = Object.FindObjectsByType<RtsBuilding>().Count(building => building.Team == RtsTeam.Player && building.IsAlive && !building.IsUnderConstruction);
            return $"Cần {requiredCount} quân/dân đã hoàn thành và {requiredBuildings} công trình hoàn thành ({units}/{requiredCount}, {buildings}/{requiredBuildings})";
        }

        private bool HasTownCenter()
        {
            return Object.FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.TownCenter && building.IsAlive);
        }

        /// <summary>
        /// At age 4 these would return the age-4 prices, but every caller checks AgeLevel &lt; 4
        /// first.
        /// </summary>
        private int GetNextFoodCost() { return (AgeLevel + 1) == 2 ? 500 : (AgeLevel + 1) == 3 ? 800 : 1200; }
        private int GetNextGoldCost() { return (AgeLevel + 1) == 2 ? 200 : (AgeLevel + 1) == 3 ? 500 : 900; }

        public void Restore(int ageLevel)
        {
            // Zero or negative input becomes 1 and larger values are capped: for example 7
            // restores age 4.
            AgeLevel = Mathf.Clamp(ageLevel <= 0 ? 1 : ageLevel, 1, 4);
            Status = $"{AgeName} restored";
        }
    }
}
