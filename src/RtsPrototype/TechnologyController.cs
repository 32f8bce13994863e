/*
 * Tracks the player's blacksmith research and applies its effects. Three levelled upgrades
 * (attack, health and armor, up to level 3) rewrite the shared RtsUnitData stats from base values
 * saved in Initialize. Four one-time specials and a faction mastery only set flags. Callers read
 * the special flags through GetSpecialistDamageMultiplier. Keyboard input in Update, public
 * Research methods and RestoreLevels all change the same state. Initialize must run before any
 * research or restore, because ApplyStats and the cost checks read unitData and economy.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class TechnologyController : MonoBehaviour
    {
        private PlayerEconomy economy;
        /// <summary>
        /// Unit stat records that ApplyStats edits in place. Each upgrade is therefore seen by
        /// every reader of these objects.
        /// </summary>
        private RtsUnitData[] unitData;
        /// <summary>
        /// Stats captured once in Initialize, one slot per unitData entry. ApplyStats always
        /// recomputes from these instead of compounding on already-upgraded values.
        /// </summary>
        private float[] baseDamage;
        private float[] baseHealth;
        private float[] baseArmor;

        /// <summary>
        /// Assigned in Initialize rather than on component start, so it stays null until Initialize
        /// has been called.
        /// </summary>
        public static TechnologyController Instance { get; private set; }
        public int AttackLevel { get; private set; }
        public int HealthLevel { get; private set; }
        public int ArmorLevel { get; private set; }
        public bool MeleeDoctrine { get; private set; }
        public bool RangedDoctrine { get; private set; }
        public bool MountedTactics { get; private set; }
        public bool SiegeEngineering { get; private set; }
        public bool FactionMastery { get; private set; }
        public string Status { get; private set; } = "Technology ready";
        /// <summary>
        /// Levelled costs grow linearly, and the same amount is charged in each of two resources.
        /// Attack costs 100, 175 and 250 Wood and Gold for levels 0, 1 and 2.
        /// </summary>
        public bool CanResearchAttack => CanResearch(AttackLevel, 100 + AttackLevel * 75, false);
        public bool CanResearchHealth => CanResearch(HealthLevel, 120 + HealthLevel * 80, true);
        public bool CanResearchArmor => CanResearch(ArmorLevel, 90 + ArmorLevel * 70, false);

        /// <summary>
        /// The age, prerequisite and food/wood/gold numbers here are repeated in the labels below
        /// and in ResearchSpecial. All three places must change together.
        /// </summary>
        public bool CanResearchMeleeDoctrine => CanResearchSpecial(MeleeDoctrine, 2, AttackLevel >= 1, 0, 180, 140);
        public bool CanResearchRangedDoctrine => CanResearchSpecial(RangedDoctrine, 2, AttackLevel >= 1, 0, 160, 160);
        public bool CanResearchMountedTactics => CanResearchSpecial(MountedTactics, 3, HealthLevel >= 1, 220, 0, 180);
        public bool CanResearchSiegeEngineering => CanResearchSpecial(SiegeEngineering, 3, ArmorLevel >= 1, 0, 240, 220);
        public string MeleeDoctrineLabel => MeleeDoctrine ? "\u0110\u00c3 XONG" : "180W  140G";
        public string RangedDoctrineLabel => RangedDoctrine ? "\u0110\u00c3 XONG" : "160W  160G";
        public string MountedTacticsLabel => MountedTactics ? "\u0110\u00c3 XONG" : "220F  180G";
        public string SiegeEngineeringLabel => SiegeEngineering ? "\u0110\u00c3 XONG" : "240W  220G";
        public string FactionMasteryLabel => FactionMastery ? "ĐÃ XONG" : GetFactionMasteryCostLabel();
        /// <summary>
        /// Faction mastery needs Age 3 only when an AgeProgressionController exists. With none
        /// present, the age gate is skipped.
        /// </summary>
        public bool CanResearchFactionMastery => !FactionMastery && HasBlacksmith() && economy != null
            && (AgeProgressionController.Instance == null || AgeProgressionController.Instance.IsUnlocked(3)) && CanAffordFactionMastery();

        public string AttackCostLabel => AttackLevel < 3 ? $"{100 + AttackLevel * 75}W  {100 + AttackLevel * 75}G" : "TỐI ĐA";
        public string HealthCostLabel => HealthLevel < 3 ? $"{120 + HealthLevel * 80}F  {120 + HealthLevel * 80}G" : "TỐI ĐA";
        public string ArmorCostLabel => ArmorLevel < 3 ? $"{90 + ArmorLevel * 70}W  {90 + ArmorLevel * 70}G" : "TỐI ĐA";

        /// <summary>
        /// Checks run in a fixed order: blacksmith, then max level, then resources. The first
        /// failure wins, matching the conditions in CanResearch. The cost is passed as both the
        /// gold amount and the food or wood amount.
        /// </summary>
        public string GetResearchHint(int level, int cost, bool usesFood) =>
            !HasBlacksmith() ? "Cần xây Lò Rèn" : level >= 3 ? "Đã đạt cấp tối đa" :
            economy == null || (usesFood ? !economy.CanAfford(cost, 0, cost) : !economy.CanAfford(0, cost, cost)) ? "Không đủ tài nguyên" : "Sẵn sàng nghiên cứu";

        /// <summary>
        /// The age message prints "II" only for age 2 and "III" for any other value. The age check
        /// is skipped when no AgeProgressionController exists.
        /// </summary>
        public string GetSpecialResearchHint(bool researched, int requiredAge, bool prerequisite, int food, int wood, int gold) =>
            researched ? "Đã nghiên cứu" : !HasBlacksmith() ? "Cần xây Lò Rèn"
            : AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(requiredAge) ? $"Mở ở Thời đại {(requiredAge == 2 ? "II" : "III")}"
            : !prerequisite ? "Thiếu công nghệ nền cấp 1" : economy == null || !economy.CanAfford(food, wood, gold) ? "Không đủ tài nguyên" : "Sẵn sàng nghiên cứu";

        private bool CanResearchSpecial(bool researched, int requiredAge, bool prerequisite, int food, int wood, int gold) =>
            !researched && HasBlacksmith() && prerequisite && economy != null
            && (AgeProgressionController.Instance == null || AgeProgressionController.Instance.IsUnlocked(requiredAge)) && economy.CanAfford(food, wood, gold);

        private bool CanResearch(int level, int cost, bool usesFood) =>
            HasBlacksmith() && level < 3 && economy != null && (usesFood ? economy.CanAfford(cost, 0, cost) : economy.CanAfford(0, cost, cost));

        /// <summary>
        /// The params array is kept by reference, and its current stats become the base values.
        /// Calling this again after upgrades would therefore capture the upgraded numbers as the
        /// new base.
        /// </summary>
        public void Initialize(PlayerEconomy playerEconomy, params RtsUnitData[] data)
        {
            Instance = this;
            economy = playerEconomy;
            unitData = data;
            baseDamage = new float[data.Length];
            baseHealth = new float[data.Length];
            baseArmor = new float[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                baseDamage[i] = data[i].attackDamage;
                baseHealth[i] = data[i].maxHealth;
                baseArmor[i] = data[i].armor;
            }
        }

        private void Update()
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (!shift && Input.GetKeyDown(KeyCode.U)) ResearchAttack();
            if (!shift && Input.GetKeyDown(KeyCode.I)) ResearchHealth();
            if (!shift && Input.GetKeyDown(KeyCode.J)) ResearchArmor();
            if (shift && Input.GetKeyDown(KeyCode.U)) ResearchMeleeDoctrine();
            if (shift && Input.GetKeyDown(KeyCode.I)) ResearchRangedDoctrine();
            if (shift && Input.GetKeyDown(KeyCode.J)) ResearchMountedTactics();
            if (shift && Input.GetKeyDown(KeyCode.K)) ResearchSiegeEngineering();
            if (shift && Input.GetKeyDown(KeyCode.L)) ResearchFactionMastery();
        }

        /// <summary>
        /// Each failed check sets Status and returns before anything is charged. The level only
        /// rises after TrySpend succeeds.
        /// </summary>
        public void ResearchAttack()
        {
            if (!HasBlacksmith()) { Status = "Build a Blacksmith before researching"; return; }
            if (AttackLevel >= 3) { Status = "Attack technology is max level"; return; }
            int cost = 100 + AttackLevel * 75;
            if (!economy.TrySpend(0, cost, cost)) { Status = $"Attack research needs {cost} Wood and Gold"; return; }
            AttackLevel++;
            RtsGameAudioFeedbackV1.PlayUpgrade();
            ApplyStats();
            Status = $"Attack upgraded to level {AttackLevel}";
            GameEventLog.Instance?.Add(Status);
        }

        /// <summary>
        /// Health research also tops up units already on the field, so their current health rises
        /// by the same amount as their maximum.
        /// </summary>
        public void ResearchHealth()
        {
            if (!HasBlacksmith()) { Status = "Build a Blacksmith before researching"; return; }
            if (HealthLevel >= 3) { Status = "Health technology is max level"; return; }
            int cost = 120 + HealthLevel * 80;
            if (!economy.TrySpend(cost, 0, cost)) { Status = $"Health research needs {cost} Food and Gold"; return; }
            // Old maxima are copied before ApplyStats overwrites them, so the per-role increase
            // can be computed. With base 100, going from level 0 to 1 gives 115 − 100 = 15 added
            // to each matching unit.
            float[] oldHealth = new float[unitData.Length];
            for (int i = 0; i < unitData.Length; i++) oldHealth[i] = unitData[i].maxHealth;
            HealthLevel++;
            RtsGameAudioFeedbackV1.PlayUpgrade();
            ApplyStats();
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                // Only player units are healed. Enemy units never receive the increase.
                if (unit.Team != RtsTeam.Player) continue;
                // The role-to-index mapping assumes Initialize received the data array in the
                // order listed in GetDataIndex.
                int index = GetDataIndex(unit.Role);
                unit.AddHealth(unitData[index].maxHealth - oldHealth[index]);
            }
            Status = $"Health upgraded to level {HealthLevel}";
            GameEventLog.Instance?.Add(Status);
        }

        public void ResearchMeleeDoctrine() => ResearchSpecial(0);
        public void ResearchRangedDoctrine() => ResearchSpecial(1);
        public void ResearchMountedTactics() => ResearchSpecial(2);
        public void ResearchSiegeEngineering() => ResearchSpecial(3);

        /// <summary>
        /// 0 is Melee, 1 Ranged, 2 Mounted and any other value Siege. Each field below is picked
        /// from that code. Specials change no unit stats; their effect is only read through
        /// GetSpecialistDamageMultiplier.
        /// </summary>
        private void ResearchSpecial(int refSpecial)
        {
            bool researched = refSpecial == 0 ? MeleeDoctrine : refSpecial == 1 ? RangedDoctrine : refSpecial == 2 ? MountedTactics : SiegeEngineering;
            // Melee and Ranged unlock in age 2. Mounted and Siege need age 3 and a level-1 Health
            // or Armor prerequisite respectively.
            int age = refSpecial < 2 ? 2 : 3;
            bool prereq = refSpecial == 0 || refSpecial == 1 ? AttackLevel >= 1 : refSpecial == 2 ? HealthLevel >= 1 : ArmorLevel >= 1;
            int food = refSpecial == 2 ? 220 : 0;
            int wood = refSpecial == 0 ? 180 : refSpecial == 1 ? 160 : refSpecial == 3 ? 240 : 0;
            int gold = refSpecial == 0 ? 140 : refSpecial == 1 ? 160 : refSpecial == 2 ? 180 : 220;
            string name = refSpecial == 0 ? "Melee Doctrine" : refSpecial == 1 ? "Ranged Doctrine" : refSpecial == 2 ? "Mounted Tactics" : "Siege Engineering";
            string hint = GetSpecialResearchHint(researched, age, prereq, food, wood, gold);
            // Reuses the hint logic as the gate. Any text other than the ready message from the
            // hint's last branch blocks research and becomes the Status.
            if (hint != "Sẵn sàng nghiên cứu") { Status = hint; return; }
            if (!economy.TrySpend(food, wood, gold)) { Status = "Không đủ tài nguyên"; return; }
            if (refSpecial == 0) MeleeDoctrine = true;
            else if (refSpecial == 1) RangedDoctrine = true;
            else if (refSpecial == 2) MountedTactics = true;
            else SiegeEngineering = true;
            Status = $"{name} researched";
            GameEventLog.Instance?.Add(Status);
        }

        public string GetFactionMasteryHint()
        {
            // Unlike the special hint, the ready branch names the faction's unique unit. With no
            // FactionController, RtsFaction.None is passed.
            return FactionMastery ? "Đã nghiên cứu" : !HasBlacksmith() ? "Cần xây Lò Rèn"
                : AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(3) ? "Mở ở Thời đại III"
                : !CanAffordFactionMastery() ? "Không đủ tài nguyên"
                : $"Mở khóa {FactionUniqueContent.GetUniqueUnitName(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.None)}";
        }

        /// <summary>
        /// The check order mirrors GetFactionMasteryHint, but Status is only written on failure or
        /// success. No resources are charged unless every gate passes.
        /// </summary>
        public void ResearchFactionMastery()
        {
            if (FactionMastery) { Status = "Faction mastery already researched"; return; }
            if (!HasBlacksmith()) { Status = "Cần xây Lò Rèn"; return; }
            if (AgeProgressionController.Instance != null && !AgeProgressionController.Instance.IsUnlocked(3)) { Status = "Mở ở Thời đại III"; return; }
            GetFactionMasteryCost(out int f, out int w, out int g);
            if (economy == null || !economy.TrySpend(f, w, g)) { Status = "Không đủ tài nguyên"; return; }
            FactionMastery = true;
            // "KINGDOM" is the log prefix used when no FactionController is present.
            string faction = FactionController.Instance != null ? FactionController.Instance.FactionName : "KINGDOM";
            Status = $"{FactionUniqueContent.GetMasteryName(FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.None)} researched";
            GameEventLog.Instance?.Add($"{faction}: {Status}");
        }

        private bool CanAffordFactionMastery()
        {
            if (economy == null) return false;
            GetFactionMasteryCost(out int f, out int w, out int g);
            return economy.CanAfford(f, w, g);
        }

        /// <summary>
        /// Builds the label only from non-zero resources, separated by two spaces. For Wei this
        /// gives "260W  240G", with no food part.
        /// </summary>
        private string GetFactionMasteryCostLabel()
        {
            GetFactionMasteryCost(out int f, out int w, out int g);
            string label = f > 0 ? $"{f}F" : "";
            if (w > 0) label += (label.Length > 0 ? "  " : "") + $"{w}W";
            if (g > 0) label += (label.Length > 0 ? "  " : "") + $"{g}G";
            return label;
        }

        /// <summary>
        /// The cost is recomputed on every call from the current faction, so labels and checks
        /// follow a faction change. None and any unlisted faction fall to the three-resource
        /// default.
        /// </summary>
        private static void GetFactionMasteryCost(out int food, out int wood, out int gold)
        {
            RtsFaction faction = FactionController.Instance != null ? FactionController.Instance.CurrentFaction : RtsFaction.None;
            food = wood = gold = 0;
            switch (faction)
            {
                case RtsFaction.Wei: wood = 260; gold = 240; break;
                case RtsFaction.Shu: wood = 280; gold = 220; break;
                case RtsFaction.Wu: food = 280; gold = 240; break;
                default: food = 180; wood = 160; gold = 220; break;
            }
        }

        /// <summary>
        /// Bonuses stack by multiplication. A Cavalry unit dealing Slash damage with Melee Doctrine
        /// and Mounted Tactics gets 1.15 × 1.18 ≈ 1.357. Siege units gain 1.35 only when the target
        /// is a building.
        /// </summary>
        public float GetSpecialistDamageMultiplier(RtsUnitRole role, RtsDamageType damageType, ICombatTarget target)
        {
            float value = 1f;
            if (MeleeDoctrine && (damageType == RtsDamageType.Slash || damageType == RtsDamageType.Spear)) value *= 1.15f;
            if (RangedDoctrine && (damageType == RtsDamageType.Pierce || damageType == RtsDamageType.Bolt)) value *= 1.15f;
            if (MountedTactics && (role == RtsUnitRole.Cavalry || role == RtsUnitRole.Scout || role == RtsUnitRole.SteppeLancer)) value *= 1.18f;
            if (SiegeEngineering && role == RtsUnitRole.Siege && target is RtsBuilding) value *= 1.35f;
            return value;
        }

        /// <summary>
        /// Each shorter overload forwards to the next, filling the missing values with 0 or false.
        /// </summary>
        public void RestoreLevels(int attackLevel, int healthLevel)
        {
            RestoreLevels(attackLevel, healthLevel, 0);
        }

        public void RestoreLevels(int attackLevel, int healthLevel, int armorLevel)
        {
            RestoreLevels(attackLevel, healthLevel, armorLevel, false, false, false, false, false);
        }

        public void RestoreLevels(int attackLevel, int healthLevel, int armorLevel, bool meleeDoctrine, bool rangedDoctrine, bool mountedTactics, bool siegeEngineering)
        {
            RestoreLevels(attackLevel, healthLevel, armorLevel, meleeDoctrine, rangedDoctrine, mountedTactics, siegeEngineering, false);
        }

        /// <summary>
        /// Levels are clamped to 0–3 and stats are rebuilt from base values. Units already in the
        /// scene get no health top-up, unlike ResearchHealth.
        /// </summary>
        public void RestoreLevels(int attackLevel, int healthLevel, int armorLevel, bool meleeDoctrine, bool rangedDoctrine, bool mountedTactics, bool siegeEngineering, bool factionMastery)
        {
            AttackLevel = Mathf.Clamp(attackLevel, 0, 3);
            HealthLevel = Mathf.Clamp(healthLevel, 0, 3);
            ArmorLevel = Mathf.Clamp(armorLevel, 0, 3);
            MeleeDoctrine = meleeDoctrine;
            RangedDoctrine = rangedDoctrine;
            MountedTactics = mountedTactics;
            SiegeEngineering = siegeEngineering;
            FactionMastery = factionMastery;
            ApplyStats();
            Status = "Technology restored";
        }

        public void ResearchArmor()
        {
            if (!HasBlacksmith()) { Status = "Build a Blacksmith before researching"; return; }
            if (ArmorLevel >= 3) { Status = "Armor technology is max level"; return; }
            // Armor costs 90, 160 and 230 Wood and Gold for levels 0, 1 and 2.
            int cost = 90 + ArmorLevel * 70;
            if (!economy.TrySpend(0, cost, cost)) { Status = $"Armor research needs {cost} Wood and Gold"; return; }
            ArmorLevel++;
            RtsGameAudioFeedbackV1.PlayUpgrade();
            ApplyStats();
            Status = $"Armor upgraded to level {ArmorLevel}";
            GameEventLog.Instance?.Add(Status);
        }

        /// <summary>
        /// Attack and health scale by 1.15 to the power of the level. Armor instead adds a flat 2
        /// per level. At attack level 2, a base of 20 becomes 20 × 1.3225 = 26.45, and armor level
        /// 3 adds 6.
        /// </summary>
        private void ApplyStats()
        {
            float damageMultiplier = Mathf.Pow(1.15f, AttackLevel);
            float healthMultiplier = Mathf.Pow(1.15f, HealthLevel);
            for (int i = 0; i < unitData.Length; i++)
            {
                unitData[i].attackDamage = baseDamage[i] * damageMultiplier;
                unitData[i].maxHealth = baseHealth[i] * healthMultiplier;
                unitData[i].armor = baseArmor[i] + ArmorLevel * 2f;
            }
        }

        /// <summary>
        /// Roles outside this list fall back to index 1, so they use the Swordsman entry's stats.
        /// </summary>
        private static int GetDataIndex(RtsUnitRole role)
        {
            switch (role)
            {
                case RtsUnitRole.Worker: return 0;
                case RtsUnitRole.Swordsman: return 1;
                case RtsUnitRole.Archer: return 2;
                case RtsUnitRole.Cavalry: return 3;
                case RtsUnitRole.Scout: return 4;
                case RtsUnitRole.Healer: return 5;
                case RtsUnitRole.Pikeman: return 6;
                case RtsUnitRole.Crossbowman: return 7;
                case RtsUnitRole.Siege: return 8;
                case RtsUnitRole.RoyalGuard: return 9;
                case RtsUnitRole.IronJuggernaut: return 10;
                case RtsUnitRole.LongbowRanger: return 11;
                case RtsUnitRole.SteppeLancer: return 12;
                case RtsUnitRole.FemaleSwordsman: return 13;
                case RtsUnitRole.FemalePikeman: return 14;
                case RtsUnitRole.FemaleArcher: return 15;
                default: return 1;
            }
        }

        /// <summary>
        /// Scans every building on each call, and the hints, labels and Can checks call it
        /// repeatedly. Only a player-owned, living and finished Blacksmith counts.
        /// </summary>
        private static bool HasBlacksmith()
        {
            foreach (RtsBuilding building in Object.FindObjectsByType<RtsBuilding>())
                if (building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Blacksmith && building.IsAlive && !building.IsUnderConstruction)
                    return true;
            return false;
        }
    }
}
