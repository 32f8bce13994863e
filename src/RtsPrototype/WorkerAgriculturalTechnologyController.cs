/*
 * Tracks the player's levels in six worker technologies and turns them into multipliers for gather
 * speed, yield and carry capacity. Research is gated on a finished extension center, the current
 * age and the cost. Initialize must run first: it publishes Instance and supplies the economy, and
 * without an economy neither CanResearch nor Research can succeed. CanResearch, GetHint and
 * Research run the same gate checks. Only Research spends resources, raises a level, and reports
 * the result through Status, the event log and a top notification.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class WorkerAgriculturalTechnologyController : MonoBehaviour
    {
        public static WorkerAgriculturalTechnologyController Instance { get; private set; }
        public const int MaxLevel = 3;

        /// <summary>
        /// The array is indexed by the enum's integer value, so every tech must map to 0..5. Levels
        /// start at 0 and rise one step per successful Research, up to MaxLevel.
        /// </summary>
        private readonly int[] levels = new int[6];
        private PlayerEconomy economy;

        /// <summary>
        /// Holds the outcome text of the most recent Research attempt, whether it succeeded or
        /// failed.
        /// </summary>
        public string Status { get; private set; } = "Kỹ thuật Khuyến Nông sẵn sàng";

        public void Initialize(PlayerEconomy playerEconomy)
        {
            Instance = this;
            economy = playerEconomy;
        }

        public int GetLevel(WorkerAgriculturalTech tech) => levels[(int)tech];

        /// <summary>
        /// Bonuses stack multiplicatively. For example, Iron with general level 2 and mining level
        /// 3 gives 1.10 × 1.24 = 1.364. Wood only ever receives the general bonus.
        /// </summary>
        public float GetGatherSpeedMultiplier(ResourceType type)
        {
            float multiplier = 1f;
            multiplier *= 1f + GetLevel(WorkerAgriculturalTech.GeneralGatherSpeed) * 0.05f;
            if (type == ResourceType.Food)
                multiplier *= 1f + GetLevel(WorkerAgriculturalTech.FoodGatherSpeed) * 0.10f;
            if (type == ResourceType.Gold || type == ResourceType.Stone || type == ResourceType.Iron)
                multiplier *= 1f + GetLevel(WorkerAgriculturalTech.MiningGatherSpeed) * 0.08f;
            return multiplier;
        }

        /// <summary>
        /// Only Food and Iron have yield techs, and every other resource returns 1. At level 3 the
        /// multiplier is 1.30.
        /// </summary>
        public float GetYieldMultiplier(ResourceType type)
        {
            if (type == ResourceType.Food) return 1f + GetLevel(WorkerAgriculturalTech.FoodYield) * 0.10f;
            if (type == ResourceType.Iron) return 1f + GetLevel(WorkerAgriculturalTech.IronYield) * 0.10f;
            return 1f;
        }

        public float GetCarryCapacityMultiplier() => 1f + GetLevel(WorkerAgriculturalTech.CarryCapacity) * 0.10f;

        /// <summary>
        /// Runs the same checks as Research without spending anything. When no
        /// AgeProgressionController exists, the age gate is skipped entirely.
        /// </summary>
        public bool CanResearch(WorkerAgriculturalTech tech)
        {
            if (!HasOperationalExtensionCenter()) return false;
            int level = GetLevel(tech);
            if (level >= MaxLevel) return false;
            int requiredAge = RequiredAgeForNextLevel(level + 1);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge)) return false;
            GetCost(tech, level + 1, out int food, out int wood, out int gold);
            return economy != null && economy.CanAfford(food, wood, gold);
        }

        /// <summary>
        /// Shows the next level and its cost. For example, FoodYield at level 1 reads "GIỐNG LÚA
        /// CẢI TIẾN", then a line "II • 220F 80G".
        /// </summary>
        public string GetButtonLabel(WorkerAgriculturalTech tech)
        {
            int level = GetLevel(tech);
            string name = GetName(tech);
            if (level >= MaxLevel) return name + "\nCẤP III • TỐI ĐA";
            int next = level + 1;
            GetCost(tech, next, out int food, out int wood, out int gold);
            return name + "\n" + Roman(next) + " • " + FormatCost(food, wood, gold);
        }

        /// <summary>
        /// Returns the first failing reason in gate order. When every check passes, it returns the
        /// effect text for the next level.
        /// </summary>
        public string GetHint(WorkerAgriculturalTech tech)
        {
            if (!HasOperationalExtensionCenter()) return "Cần Khuyến Nông Trang hoàn tất";
            int level = GetLevel(tech);
            if (level >= MaxLevel) return "Đã đạt cấp tối đa";
            int next = level + 1;
            int requiredAge = RequiredAgeForNextLevel(next);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge))
                return "Cấp " + Roman(next) + " mở ở Đời " + Roman(requiredAge);
            GetCost(tech, next, out int food, out int wood, out int gold);
            if (economy == null || !economy.CanAfford(food, wood, gold)) return "Không đủ tài nguyên";
            return GetEffectDescription(tech, next);
        }

        /// <summary>
        /// Checks run as max level, extension center, age, then spend. TrySpend comes last, so
        /// resources are only taken once every other check has passed, and the level is raised only
        /// after the spend succeeds.
        /// </summary>
        public bool Research(WorkerAgriculturalTech tech)
        {
            int index = (int)tech;
            int level = levels[index];
            if (level >= MaxLevel)
            {
                Status = GetName(tech) + " đã tối đa";
                return false;
            }
            if (!HasOperationalExtensionCenter())
            {
                Status = "Cần Khuyến Nông Trang hoàn tất";
                return false;
            }
            int next = level + 1;
            int requiredAge = RequiredAgeForNextLevel(next);
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge))
            {
                Status = "Cấp " + Roman(next) + " cần Đời " + Roman(requiredAge);
                return false;
            }
            GetCost(tech, next, out int food, out int wood, out int gold);
            if (economy == null || !economy.TrySpend(food, wood, gold))
            {
                Status = "Không đủ tài nguyên";
                return false;
            }
            levels[index] = next;
            Status = GetName(tech) + " " + Roman(next) + " hoàn tất • " + GetEffectDescription(tech, next);
            GameEventLog.Instance?.Add(Status);
            RtsTopNotification.Show(Status, RtsNotificationType.Info, 3.5f);
            return true;
        }

        /// <summary>
        /// Searches all RtsBuilding objects on every call. Any living, completed, player-owned
        /// extension center is enough.
        /// </summary>
        private static bool HasOperationalExtensionCenter()
        {
            return Object.FindObjectsByType<RtsBuilding>().Any(building =>
                building.Team == RtsTeam.Player &&
                building.Type == RtsBuildingType.AgriculturalExtensionCenter &&
                building.IsAlive &&
                !building.IsUnderConstruction);
        }

        /// <summary>
        /// Levels 1 and 2 need age 3, and level 3 needs age 4.
        /// </summary>
        private static int RequiredAgeForNextLevel(int nextLevel) => nextLevel >= 3 ? 4 : 3;
        private static string GetName(WorkerAgriculturalTech tech) => tech switch
        {
            WorkerAgriculturalTech.GeneralGatherSpeed => "DỤNG CỤ LAO ĐỘNG",
            WorkerAgriculturalTech.FoodGatherSpeed => "KỸ THUẬT THU LÚA",
            WorkerAgriculturalTech.FoodYield => "GIỐNG LÚA CẢI TIẾN",
            WorkerAgriculturalTech.MiningGatherSpeed => "KỸ THUẬT KHAI KHOÁNG",
            WorkerAgriculturalTech.IronYield => "TUYỂN QUẶNG SẮT",
            WorkerAgriculturalTech.CarryCapacity => "XE THỒ NÔNG VỤ",
            _ => "KỸ THUẬT",
        };
        /// <summary>
        /// The percentages shown match the per-level steps used by the multiplier getters (5, 10 or
        /// 8 per level).
        /// </summary>
        private static string GetEffectDescription(WorkerAgriculturalTech tech, int level) => tech switch
        {
            WorkerAgriculturalTech.GeneralGatherSpeed => "+" + (level * 5) + "% tốc độ thu thập mọi tài nguyên",
            WorkerAgriculturalTech.FoodGatherSpeed => "+" + (level * 10) + "% tốc độ thu lúa",
            WorkerAgriculturalTech.FoodYield => "+" + (level * 10) + "% sản lượng lúa mỗi lượt thu",
            WorkerAgriculturalTech.MiningGatherSpeed => "+" + (level * 8) + "% tốc độ thu Vàng/Đá/Sắt",
            WorkerAgriculturalTech.IronYield => "+" + (level * 10) + "% sản lượng Sắt mỗi lượt thu",
            WorkerAgriculturalTech.CarryCapacity => "+" + (level * 10) + "% sức chở Nông Dân",
            _ => string.Empty,
        };
        /// <summary>
        /// The tier equals the level for 1 and 2, and any other level is priced as tier 3. Each
        /// tech costs two resources scaled linearly by tier; for example, MiningGatherSpeed at
        /// level 3 costs 225 wood and 210 gold. An unlisted tech costs nothing.
        /// </summary>
        private static void GetCost(WorkerAgriculturalTech tech, int level, out int food, out int wood, out int gold)
        {
            food = wood = gold = 0;
            int tier = level == 1 ? 1 : level == 2 ? 2 : 3;
            switch (tech)
            {
                case WorkerAgriculturalTech.GeneralGatherSpeed:
                    wood = 90 * tier; gold = 45 * tier; break;
                case WorkerAgriculturalTech.FoodGatherSpeed:
                    food = 80 * tier; wood = 55 * tier; break;
                case WorkerAgriculturalTech.FoodYield:
                    food = 110 * tier; gold = 40 * tier; break;
                case WorkerAgriculturalTech.MiningGatherSpeed:
                    wood = 75 * tier; gold = 70 * tier; break;
                case WorkerAgriculturalTech.IronYield:
                    food = 60 * tier; gold = 95 * tier; break;
                case WorkerAgriculturalTech.CarryCapacity:
                    wood = 100 * tier; gold = 35 * tier; break;
            }
        }
        /// <summary>
        /// Zero amounts are left out. For example, (0, 90, 45) gives "90W 45G", and all zeros give
        /// an empty string.
        /// </summary>
        private static string FormatCost(int food, int wood, int gold)
        {
            string value = food > 0 ? food + "F" : string.Empty;
            if (wood > 0) value += (value.Length > 0 ? " " : string.Empty) + wood + "W";
            if (gold > 0) value += (value.Length > 0 ? " " : string.Empty) + gold + "G";
            return value;
        }
        /// <summary>
        /// Values outside 1..4 fall back to plain digits.
        /// </summary>
        private static string Roman(int value) => value switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", _ => value.ToString() };
    }
}
