/*
 * Plain serializable data records for configuration rows: heroes, unit types, faction unit
 * catalogs, formations, command and deployment rules, gate rules, map presets, landmarks, and
 * level or upgrade tables. Each is a sealed class with public fields and no methods, so it only
 * carries values and shares no state with the others. Records repeat key fields such as factionId,
 * roleId, heroId and skillId but hold no references to one another. Fields with initializers start
 * at those values on construction, and the rest start at zero, or null for strings.
 */
using System;

namespace RtsPrototype
{
    /// <summary>
    /// Only the last four fields have initializers: characterClass, gender and courtRole start as
    /// non-null strings, and combatEligible starts at 1. Every other field starts at zero or null.
    /// </summary>
    [Serializable] public sealed class HeroDataRecord { public int id; public string code; public int factionId; public string name; public string title; public int martial; public int intelligence; public int command; public int baseLevel; public int maxLevel; public string abilityCode; public int skillId; public string abilityName; public float auraRadius; public float respawnSeconds; public float martialPerLevel; public float intelligencePerLevel; public float commandPerLevel; public float hpPerLevel; public float damagePerLevel; public float abilityPowerPerLevel; public string skillType; public float skillBaseValue; public float skillValuePerLevel; public float skillCooldownSeconds; public float skillDurationSeconds; public float skillRadius; public string rarity; public string archetype; public string portraitKey; public string externalPortraitFile; public int recruitCost; public float stealthBonus; public float ambushChance; public string characterClass = "vo_tuong"; public string gender = "male"; public string courtRole = ""; public int combatEligible = 1; }
    /// <summary>
    /// Gate settings are stored as numbers only. The three switches at the end are ints rather than
    /// bools, and each defaults to 1.
    /// </summary>
    [Serializable] public sealed class CapitalGateRuleDataRecord
    {
        public string ruleCode;
        public string name;
        public string description;
        public float friendlySenseRadius = 5.8f;
        public float hostileSenseRadius = 8.5f;
        /// <summary>
        /// With the defaults, the hard-block radius of 5.2 lies inside the hostile sense radius of
        /// 8.5, and the friendly radius of 5.8 is also smaller than the hostile one. Nothing in
        /// this class keeps that ordering if the values are changed.
        /// </summary>
        public float hostileHardBlockRadius = 5.2f;
        public float autoCloseDelay = 1.4f;
        public int lockDuringAlarm = 1;
        public int enemySmartGate = 1;
        public int enabled = 1;
    }
    /// <summary>
    /// worldSide and cameraHalfLimit have no initializers, so a preset built without them starts at
    /// zero size. Only enabled defaults to 1.
    /// </summary>
    [Serializable] public sealed class MapSizePresetDataRecord { public string presetCode; public string name; public float worldSide; public float cameraHalfLimit; public int mountainDensity; public int riverDensity; public string description; public int enabled = 1; }
    [Serializable] public sealed class TerrainLandmarkDataRecord { public string landmarkCode; public string name; public string terrainType; public string strategicRole; public int enabled = 1; }
    [Serializable] public sealed class CorpsFormationRuleDataRecord { public string formationCode; public string name; public string roleHint; public string description; public float spacingMultiplier = 1f; public int enabled = 1; }
    /// <summary>
    /// The defaults give a base capacity of 12, a cap of 30 and a commandPerExtraUnit of 12. These
    /// are independent fields, so nothing here keeps the base below the cap.
    /// </summary>
    [Serializable] public sealed class HeroCorpsRuleDataRecord { public string ruleCode; public string name; public string description; public int baseUnitCapacity = 12; public int commandPerExtraUnit = 12; public int maxUnitCapacity = 30; public float followSpacing = 1.8f; public int enabled = 1; }
    /// <summary>
    /// maxDeployedHeroes defaults to 15, and allowDuplicateClass is an int switch starting at 1,
    /// like enabled.
    /// </summary>
    [Serializable] public sealed class HeroDeploymentRuleDataRecord { public string ruleCode; public string name; public string description; public int maxDeployedHeroes = 15; public int allowDuplicateClass = 1; public int enabled = 1; }
    /// <summary>
    /// commandCost is the only field with an initializer, starting at 1. All costs and stats, and
    /// the usesProjectile int switch, start at zero.
    /// </summary>
    [Serializable] public sealed class UnitTypeDataRecord { public int roleId; public int factionId; public string code; public string name; public string description; public int producerType; public int requiredAge; public int foodCost; public int woodCost; public int goldCost; public float trainingSeconds; public int populationCost; public string unitClass; public int tier; public string counterTags; public string weaknessTags; public string iconKey; public float maxHealth; public float moveSpeed; public float stoppingDistance; public float selectionRadius; public float attackDamage; public float attackRange; public float attackCooldown; public float aggroRange; public int usesProjectile; public float projectileSpeed; public float armor; public int commandCost = 1; }
    /// <summary>
    /// Per-faction unit row that adds iron cost, vision, matchup bonuses and morale. Its
    /// commandCost has no initializer and starts at zero, unlike the 1 in UnitTypeDataRecord. Only
    /// enabled defaults to 1.
    /// </summary>
    [Serializable] public sealed class FactionUnitCatalogDataRecord { public int catalogId; public int factionId; public string unitCode; public string name; public string description; public int baseRoleId; public string unitClass; public string battlefieldRole; public int tier; public int uniqueUnit; public int producerType; public int requiredAge; public int foodCost; public int woodCost; public int goldCost; public int ironCost; public float trainingSeconds; public int populationCost; public int commandCost; public float maxHealth; public float attackDamage; public float armor; public float moveSpeed; public float attackRange; public float attackCooldown; public float visionRange; public float chargeBonus; public float antiCavalryBonus; public float antiInfantryBonus; public float antiRangedBonus; public float siegeBonus; public float morale; public string formationAffinity; public string terrainAffinity; public string counterTags; public string weaknessTags; public string gameplayTags; public int recruitLimit; public int enabled = 1; }
    /// <summary>
    /// The five multipliers start at 1 and armorBonus at 0, so a record that sets none of them
    /// holds neutral values for multiplying and adding.
    /// </summary>
    [Serializable] public sealed class FormationDataRecord { public int id; public string code; public string name; public string description; public int plannerType; public int requiredCommand; public float armorBonus; public float attackMultiplier = 1f; public float rangedMultiplier = 1f; public float cavalryMultiplier = 1f; public float spacingMultiplier = 1f; public float speedMultiplier = 1f; }
    /// <summary>
    /// The defaults are 4 base slots, a cap of 36, a bonus radius of 18 and an attack multiplier of
    /// 1. The per-slot and per-level counts are plain ints, and nothing here ties them to the
    /// capacities.
    /// </summary>
    [Serializable] public sealed class HeroCommandRuleRecord { public int factionId; public float baseArmorBonus; public int baseCapacity = 4; public int commandPointsPerSlot = 8; public int heroLevelsPerBonusSlot = 5; public int maxCapacity = 36; public float bonusRadius = 18f; public float baseAttackMultiplier = 1f; public float attackPerCommand = 0.00035f; public float armorPerCommand = 0.012f; }
    /// <summary>
    /// Each row is keyed by heroId and level. expToNext and cumulativeExp are stored side by side,
    /// and nothing here keeps them consistent.
    /// </summary>
    [Serializable] public sealed class HeroLevelCurveRecord { public int heroId; public int level; public int expToNext; public int cumulativeExp; }
    [Serializable] public sealed class HeroSkillLevelRecord { public int skillId; public int skillLevel; public float powerMultiplier; public float cooldownMultiplier; public float durationBonus; public float radiusBonus; public int unlockHeroLevel; public int upgradeGoldCost; }
    /// <summary>
    /// Each row is keyed by roleId, factionId and upgradeLevel. The multipliers have no
    /// initializers, so they start at 0, not 1.
    /// </summary>
    [Serializable] public sealed class UnitUpgradeDataRecord { public int roleId; public int factionId; public int upgradeLevel; public float hpMultiplier; public float damageMultiplier; public float armorBonus; public float speedMultiplier; public int foodCost; public int woodCost; public int goldCost; public float researchSeconds; }
    [Serializable] public sealed class ArmyCommandRuleRecord { public int factionId; public int baseCapacity; public float commandPerExtraUnit; public int maxCapacity; public float baseDamageBonus; public float damagePerCommand; public float baseArmorBonus; public float armorPerCommand; public float auraRefreshSeconds; }
    /// <summary>
    /// No field has an initializer, so the multipliers here start at 0. This differs from
    /// FormationDataRecord, whose multipliers start at 1.
    /// </summary>
    [Serializable] public sealed class ArmyFormationDataRecord { public string code; public string displayName; public int formationType; public string description; public float spacingMultiplier; public float damageMultiplier; public float armorBonus; public float speedMultiplier; public int commandRequired; }
}
