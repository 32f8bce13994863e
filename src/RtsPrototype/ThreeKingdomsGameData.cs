/*
 * Central read point for game content stored in one JSON snapshot, covering gameplay, rule,
 * resource and visual tables, each queried by a linear scan over its array. Every public getter
 * first calls EnsureLoaded. On its first run that method tries the persistent cache, then the
 * bundled copy under streaming assets, and records which one succeeded. If neither parses and
 * validates, the snapshot stays null and each getter returns its default: null, an empty array,
 * zero, a role name or the caller's fallback. TryInstallSnapshot swaps in a new snapshot at run
 * time and can write it to the cache first. ReloadForDevelopment clears all static state, which
 * every caller shares without locking, and reads from disk again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
namespace RtsPrototype
{
    public static class ThreeKingdomsGameData
    {
        /// <summary>
        /// CachePath and BundledPath both use this file name, so each location must hold a file
        /// with exactly this name for the loader to find it.
        /// </summary>
        private const string SnapshotFileName = "three_kingdoms_snapshot.json";
        /// <summary>
        /// Every getter reads this parsed snapshot. It is null until a load succeeds and stays null
        /// if neither file is valid. TryInstallSnapshot replaces it as a whole object and never
        /// edits it in place.
        /// </summary>
        private static ThreeKingdomsGameDataSnapshot snapshot;
        /// <summary>
        /// Makes EnsureLoaded read the disk at most once. It becomes true even when loading fails,
        /// so a missing file is not retried on every lookup. Only ReloadForDevelopment sets it back
        /// to false.
        /// </summary>
        private static bool attemptedLoad;
        /// <summary>
        /// TryLoadFile sets this to "live-cache" or "bundled", and TryInstallSnapshot sets it to
        /// "live-cache" or "runtime". It keeps "fallback" when nothing has loaded.
        /// </summary>
        private static string loadedSource = "fallback";
        /// <summary>
        /// Yields "fallback" when no snapshot is loaded. A loaded snapshot always has a non-blank
        /// contentVersion, because IsValid rejects any snapshot without one.
        /// </summary>
        public static string ContentVersion =>
            EnsureLoaded()?.contentVersion ?? "fallback";
        public static string LoadedSource
        {
            get
            {
                // Forces the lazy load first, so a caller that reads this before any other getter
                // sees the real source rather than the initial "fallback".
                EnsureLoaded();
                return loadedSource;
            }
        }
        /// <summary>
        /// Writable per-user location. TryInstallSnapshot writes here and EnsureLoaded prefers it
        /// over the bundled copy, so an installed snapshot overrides the shipped one on the next
        /// launch.
        /// </summary>
        public static string CachePath =>
            Path.Combine(Application.persistentDataPath, "GameData", SnapshotFileName);
        /// <summary>
        /// Copy shipped with the build. EnsureLoaded reads it only when the cache file is missing,
        /// unreadable or fails IsValid.
        /// </summary>
        public static string BundledPath =>
            Path.Combine(Application.streamingAssetsPath, "GameData", SnapshotFileName);
        /// <summary>
        /// Returns the first hero row, in array order, whose factionId equals the enum's integer
        /// value. It checks no enabled flag. Use GetHeroes when a faction may have several heroes.
        /// </summary>
        public static HeroDataRecord GetHero(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroes == null)
                return null;
            int factionId = (int)faction;
            foreach (HeroDataRecord hero in data.heroes)
                if (hero != null && hero.factionId == factionId)
                    return hero;
            return null;
        }

        /// <summary>
        /// Makes two passes over the same table: the first counts matches so the second can fill an
        /// array of exactly that size. Result order follows snapshot order. A faction with no
        /// heroes gets a zero-length array, not null.
        /// </summary>
        public static HeroDataRecord[] GetHeroes(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroes == null)
                return Array.Empty<HeroDataRecord>();
            int fid = (int)faction;
            int count = 0;
            foreach (HeroDataRecord row in data.heroes)
                if (row != null && row.factionId == fid)
                    count++;
            HeroDataRecord[] roster = new HeroDataRecord[count];
            int index = 0;
            foreach (HeroDataRecord row in data.heroes)
                if (row != null && row.factionId == fid)
                    roster[index++] = row;
            return roster;
        }

        /// <summary>
        /// Skips null and disabled rows (enabled == 0) and returns the first row whose ruleCode
        /// matches, ignoring case, so "STANDARD_CORPS" finds "standard_corps". A disabled row with
        /// the code is passed over in favour of a later enabled duplicate. With no match it returns
        /// null, so callers must keep their own defaults.
        /// </summary>
        public static HeroCorpsRuleDataRecord GetHeroCorpsRule(string ruleCode = "standard_corps")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroCorpsRules == null)
                return null;
            foreach (HeroCorpsRuleDataRecord row in data.heroCorpsRules)
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Same enabled-and-code scan as GetHeroCorpsRule, run over the deployment rule table. The
        /// requested code defaults to "army_hero_limit".
        /// </summary>
        public static HeroDeploymentRuleDataRecord GetHeroDeploymentRule(string ruleCode = "army_hero_limit")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroDeploymentRules == null)
                return null;
            foreach (HeroDeploymentRuleDataRecord row in data.heroDeploymentRules)
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Same enabled-and-code scan over the fortress start rules. It returns null when the table
        /// is absent or every matching row is disabled.
        /// </summary>
        public static FortressStartRuleDataRecord GetFortressStartRule(string ruleCode = "standard_fortress")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.fortressStartRules == null)
                return null;
            foreach (FortressStartRuleDataRecord row in data.fortressStartRules)
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }


        /// <summary>
        /// Same enabled-and-code scan over the convoy escort rules. Only the first enabled match is
        /// used, so duplicate codes after it are never read.
        /// </summary>
        public static ConvoyEscortRuleDataRecord GetConvoyEscortRule(string ruleCode = "convoy_escort")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.convoyEscortRules == null)
                return null;
            foreach (ConvoyEscortRuleDataRecord row in data.convoyEscortRules)
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Same enabled-and-code scan over the supply convoy rules, defaulting to the
        /// "grain_convoy" code.
        /// </summary>
        public static SupplyConvoyRuleDataRecord GetSupplyConvoyRule(string ruleCode = "grain_convoy")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.supplyConvoyRules == null) return null;
            foreach (SupplyConvoyRuleDataRecord row in data.supplyConvoyRules)
                if (row != null && row.enabled != 0 && string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Same enabled-and-code scan over the logistics rules, defaulting to the "field_supply"
        /// code.
        /// </summary>
        public static LogisticsRuleDataRecord GetLogisticsRule(string ruleCode = "field_supply")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.logisticsRules == null) return null;
            foreach (LogisticsRuleDataRecord row in data.logisticsRules)
                if (row != null && row.enabled != 0 && string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }
        /// <summary>
        /// Returns the snapshot's own array, not a copy, so a caller that writes into it changes
        /// what every later lookup sees. Disabled rows are included here.
        /// </summary>
        public static CivilOfficeDataRecord[] GetCivilOffices()
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            return data?.civilOffices ?? Array.Empty<CivilOfficeDataRecord>();
        }
        /// <summary>
        /// Blank or whitespace codes return null before any scan. Unlike GetCivilOffices, this
        /// lookup skips disabled rows, and it matches codes ignoring case, so "abc" finds a row
        /// coded "ABC".
        /// </summary>
        public static CivilOfficeDataRecord GetCivilOffice(string officeCode)
        {
            if (string.IsNullOrWhiteSpace(officeCode))
                return null;
            foreach (CivilOfficeDataRecord row in GetCivilOffices())
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.officeCode, officeCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

/// <summary>
/// Returns the live hero office array itself, as GetCivilOffices does for civil offices, disabled
/// rows included.
/// </summary>
public static HeroOfficeDataRecord[] GetHeroOffices()
{
    ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
    return data?.heroOffices ?? Array.Empty<HeroOfficeDataRecord>();
}
/// <summary>
/// Mirrors GetCivilOffice over the hero office table: blank codes yield null, disabled rows are
/// skipped and the first case-insensitive match wins.
/// </summary>
public static HeroOfficeDataRecord GetHeroOffice(string officeCode)
{
    if (string.IsNullOrWhiteSpace(officeCode))
        return null;
    foreach (HeroOfficeDataRecord row in GetHeroOffices())
        if (row != null && row.enabled != 0 && string.Equals(row.officeCode, officeCode, StringComparison.OrdinalIgnoreCase))
            return row;
    return null;
}
        /// <summary>
        /// Uses the same count-then-fill approach as GetHeroes but also drops disabled rows. An
        /// unknown heroId gives an empty array, never null.
        /// </summary>
        public static HeroUnitSpecialtyRecord[] GetHeroSpecialties(int heroId)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroSpecialties == null)
                return Array.Empty<HeroUnitSpecialtyRecord>();
            int count = 0;
            foreach (HeroUnitSpecialtyRecord row in data.heroSpecialties)
                if (row != null && row.enabled != 0 && row.heroId == heroId)
                    count++;
            HeroUnitSpecialtyRecord[] specialties = new HeroUnitSpecialtyRecord[count];
            int index = 0;
            foreach (HeroUnitSpecialtyRecord row in data.heroSpecialties)
                if (row != null && row.enabled != 0 && row.heroId == heroId)
                    specialties[index++] = row;
            return specialties;
        }

        /// <summary>
        /// Matching ignores case and checks no enabled flag. A blank code or a missing table
        /// returns null before scanning.
        /// </summary>
        public static HeroDataRecord GetHeroByCode(string code)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroes == null || string.IsNullOrWhiteSpace(code))
                return null;
            foreach (HeroDataRecord hero in data.heroes)
                if (hero != null && string.Equals(hero.code, code, StringComparison.OrdinalIgnoreCase))
                    return hero;
            return null;
        }

        /// <summary>
        /// Needs an exact heroId and level pair, with no nearest-level search or interpolation.
        /// Asking for level 7 when only levels 5 and 10 exist returns null.
        /// </summary>
        public static HeroLevelCurveRecord GetHeroLevel(int heroId, int level)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroLevels == null)
                return null;
            foreach (HeroLevelCurveRecord row in data.heroLevels)
                if (row != null && row.heroId == heroId && row.level == level)
                    return row;
            return null;
        }

        /// <summary>
        /// Same exact-pair lookup as GetHeroLevel, keyed on skill id and skill level. Levels
        /// missing from the table return null.
        /// </summary>
        public static HeroSkillLevelRecord GetHeroSkillLevel(int skillId, int skillLevel)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.heroSkillLevels == null)
                return null;
            foreach (HeroSkillLevelRecord row in data.heroSkillLevels)
                if (row != null && row.skillId == skillId && row.skillLevel == skillLevel)
                    return row;
            return null;
        }

        /// <summary>
        /// Returns the live formation array, not a copy. An absent table gives an empty array.
        /// </summary>
        public static FormationDataRecord[] GetFormations()
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            return data?.formations ?? Array.Empty<FormationDataRecord>();
        }

        /// <summary>
        /// Finds the first formation whose code matches, ignoring case. Blank codes return null,
        /// and this table has no enabled check.
        /// </summary>
        public static FormationDataRecord GetFormation(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return null;
            foreach (FormationDataRecord row in GetFormations())
                if (row != null && string.Equals(row.code, code, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Prefers a row for the exact faction and otherwise falls back to a shared row with
        /// factionId 0. With rows [0:A, 2:B], faction 2 gets B at once and faction 3 gets A. When
        /// neither kind exists the result is null.
        /// </summary>
        public static HeroCommandRuleRecord GetCommandRule(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.commandRules == null)
                return null;
            HeroCommandRuleRecord shared = null;
            foreach (HeroCommandRuleRecord row in data.commandRules)
            {
                if (row == null)
                    continue;
                if (row.factionId == (int)faction)
                    return row;
                // shared is overwritten at each factionId 0 row, so the fallback is the last
                // shared row in array order, while an exact faction match returns at the first
                // hit.
                if (row.factionId == 0)
                    shared = row;
            }
            return shared;
        }

        /// <summary>
        /// Matches only on the building type's enum integer, with no faction preference. The first
        /// row for the type wins.
        /// </summary>
        public static BuildingTypeDataRecord GetBuildingType(RtsBuildingType type)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.buildingTypes == null)
                return null;
            foreach (BuildingTypeDataRecord row in data.buildingTypes)
                if (row != null && row.buildingType == (int)type)
                    return row;
            return null;
        }


        /// <summary>
        /// Matches on the siege engine mode's enum integer. The first row wins and a missing table
        /// gives null.
        /// </summary>
        public static SiegeEngineDataRecord GetSiegeEngine(SiegeEngineMode mode)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.siegeEngines == null) return null;
            foreach (SiegeEngineDataRecord row in data.siegeEngines)
                if (row != null && row.mode == (int)mode)
                    return row;
            return null;
        }

        /// <summary>
        /// Unlike the other string lookups, this compares keys with == (exact and case-sensitive),
        /// so "Wall" does not match a row keyed "wall". A null or empty key and a missing table
        /// both return fallback.
        /// </summary>
        public static float GetSiegeRule(string key, float fallback)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.siegeRules == null || string.IsNullOrEmpty(key)) return fallback;
            foreach (SiegeWarfareRuleRecord row in data.siegeRules)
                if (row != null && row.key == key) return row.value;
            return fallback;
        }

        /// <summary>
        /// Same enabled-and-code scan as the other rule getters, over the capital gate rules,
        /// defaulting to "main_gate".
        /// </summary>
        public static CapitalGateRuleDataRecord GetCapitalGateRule(string ruleCode = "main_gate")
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.capitalGateRules == null) return null;
            foreach (CapitalGateRuleDataRecord row in data.capitalGateRules)
                if (row != null && row.enabled != 0 && string.Equals(row.ruleCode, ruleCode, StringComparison.OrdinalIgnoreCase)) return row;
            return null;
        }

        /// <summary>
        /// Same faction-first, shared-last resolution as GetCommandRule. Here the fallback is the
        /// last factionId 0 row in the city defense table.
        /// </summary>
        public static CityDefenseRuleRecord GetCityDefenseRule(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.cityDefenseRules == null)
                return null;
            CityDefenseRuleRecord shared = null;
            foreach (CityDefenseRuleRecord row in data.cityDefenseRules)
            {
                if (row == null)
                    continue;
                if (row.factionId == (int)faction)
                    return row;
                if (row.factionId == 0)
                    shared = row;
            }
            return shared;
        }

        /// <summary>
        /// Needs both building type and level to match exactly. No faction is considered, and a
        /// level with no row returns null.
        /// </summary>
        public static BuildingMilitaryUpgradeRecord GetBuildingUpgrade(RtsBuildingType type, int level)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.buildingUpgrades == null)
                return null;
            foreach (BuildingMilitaryUpgradeRecord row in data.buildingUpgrades)
                if (row != null && row.buildingType == (int)type && row.level == level)
                    return row;
            return null;
        }

        /// <summary>
        /// Rows are first narrowed by role and upgrade level, and only then resolved by faction.
        /// With rows [role 1, level 2, faction 0] and [role 1, level 2, faction 3], faction 3 gets
        /// its own row, faction 4 gets the shared one, and level 3 gets null.
        /// </summary>
        public static UnitUpgradeDataRecord GetUnitUpgrade(
            RtsUnitRole role,
            RtsFaction faction,
            int upgradeLevel)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.unitUpgrades == null)
                return null;
            int r = (int)role;
            int f = (int)faction;
            UnitUpgradeDataRecord shared = null;
            foreach (UnitUpgradeDataRecord row in data.unitUpgrades)
            {
                if (row == null || row.roleId != r || row.upgradeLevel != upgradeLevel)
                    continue;
                if (row.factionId == f)
                    return row;
                if (row.factionId == 0)
                    shared = row;
            }
            return shared;
        }

        /// <summary>
        /// Same faction-then-shared resolution over the army command rules. The exact faction row
        /// wins over any shared row, wherever each sits.
        /// </summary>
        public static ArmyCommandRuleRecord GetArmyCommandRule(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.armyCommandRules == null)
                return null;
            ArmyCommandRuleRecord shared = null;
            foreach (ArmyCommandRuleRecord row in data.armyCommandRules)
            {
                if (row == null)
                    continue;
                if (row.factionId == (int)faction)
                    return row;
                if (row.factionId == 0)
                    shared = row;
            }
            return shared;
        }

        /// <summary>
        /// Matches the formation type's enum integer. The first row for the type wins.
        /// </summary>
        public static ArmyFormationDataRecord GetArmyFormation(RtsFormationType type)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.armyFormations == null)
                return null;
            foreach (ArmyFormationDataRecord row in data.armyFormations)
                if (row != null && row.formationType == (int)type)
                    return row;
            return null;
        }

        /// <summary>
        /// Returns the live army formation array. An absent table yields an empty array.
        /// </summary>
        public static ArmyFormationDataRecord[] GetArmyFormations()
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            return data?.armyFormations ?? Array.Empty<ArmyFormationDataRecord>();
        }

        /// <summary>
        /// Finds a setting by key ignoring case, taking the first match. The typed helpers below
        /// all build on this.
        /// </summary>
        public static GameSettingDataRecord GetSetting(string key)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.settings == null || string.IsNullOrWhiteSpace(key))
                return null;
            foreach (GameSettingDataRecord row in data.settings)
                if (row != null && string.Equals(row.key, key, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// A missing row and an empty value both give the fallback. A value of only spaces is not
        /// empty and is returned as is.
        /// </summary>
        public static string GetSettingString(string key, string fallback)
        {
            GameSettingDataRecord setting = GetSetting(key);
            return setting == null || string.IsNullOrEmpty(setting.value)
                ? fallback
                : setting.value;
        }

        /// <summary>
        /// Passes null as the fallback so a missing or empty setting reaches TryParse as null,
        /// fails, and yields fallback. Parsing uses the invariant culture, so "0.75" reads as 0.75
        /// on any device locale, while "0,75" fails and returns fallback.
        /// </summary>
        public static float GetSettingFloat(string key, float fallback)
        {
            string raw = GetSettingString(key, null);
            return float.TryParse(
                       raw,
                       NumberStyles.Float,
                       CultureInfo.InvariantCulture,
                       out float value)
                ? value
                : fallback;
        }

        /// <summary>
        /// int.TryParse here uses integer style and the current culture, so "12" gives 12 but
        /// "12.0" or "1,000" returns fallback.
        /// </summary>
        public static int GetSettingInt(string key, int fallback)
        {
            string raw = GetSettingString(key, null);
            return int.TryParse(raw, out int value) ? value : fallback;
        }

        /// <summary>
        /// Only a missing or empty value uses the fallback. Any other text is a definite answer:
        /// "1", "true" or "YES" give true, and "0", "no" or "on" give false whatever the fallback
        /// is.
        /// </summary>
        public static bool GetSettingBool(string key, bool fallback)
        {
            string raw = GetSettingString(key, null);
            if (string.IsNullOrEmpty(raw))
                return fallback;
            return raw == "1" ||
                   raw.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                   raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Array.FindAll builds a new array, so unlike GetCivilOffices the caller gets its own
        /// copy. Disabled rows and other factions are left out.
        /// </summary>
        public static FactionUnitCatalogDataRecord[] GetFactionUnits(RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.factionUnits == null)
                return Array.Empty<FactionUnitCatalogDataRecord>();
            int fid = (int)faction;
            return Array.FindAll(data.factionUnits, r => r != null && r.enabled != 0 && r.factionId == fid);
        }

        /// <summary>
        /// Looks up one catalog unit by code across all factions, ignoring case and skipping
        /// disabled rows. Blank codes return null.
        /// </summary>
        public static FactionUnitCatalogDataRecord GetFactionUnit(string unitCode)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.factionUnits == null || string.IsNullOrWhiteSpace(unitCode))
                return null;
            foreach (FactionUnitCatalogDataRecord row in data.factionUnits)
                if (row != null && row.enabled != 0 &&
                    string.Equals(row.unitCode, unitCode, StringComparison.OrdinalIgnoreCase))
                    return row;
            return null;
        }

        /// <summary>
        /// Picks an enabled unit for the faction and base role. With preferredTier above zero, the
        /// first row of that tier wins. Otherwise the lowest tier wins. Given tiers [2, 1, 3]: tier
        /// 0 gives the tier 1 row, tier 3 gives tier 3, and tier 5 gives the first row, tier 2.
        /// </summary>
        public static FactionUnitCatalogDataRecord GetFactionUnit(RtsFaction faction, RtsUnitRole baseRole, int preferredTier = 0)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.factionUnits == null)
                return null;
            FactionUnitCatalogDataRecord best = null;
            int fid = (int)faction;
            int roleId = (int)baseRole;
            foreach (FactionUnitCatalogDataRecord row in data.factionUnits)
            {
                if (row == null || row.enabled == 0 || row.factionId != fid || row.baseRoleId != roleId)
                    continue;
                // The first matching row seeds best, so a row is still returned when no row has
                // the preferred tier.
                if (best == null) best = row;
                if (preferredTier > 0 && row.tier == preferredTier) return row;
                // The strict less-than keeps the earliest row among several that share the lowest
                // tier.
                if (preferredTier <= 0 && row.tier < best.tier) best = row;
            }
            return best;
        }

        /// <summary>
        /// Resolves the unit for the role with the exact faction row first, then the last shared
        /// factionId 0 row. Null means no row exists for the role at all.
        /// </summary>
        public static UnitTypeDataRecord GetUnit(RtsUnitRole role, RtsFaction faction)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.units == null)
                return null;
            int r = (int)role;
            int f = (int)faction;
            UnitTypeDataRecord shared = null;
            foreach (UnitTypeDataRecord row in data.units)
            {
                if (row == null || row.roleId != r)
                    continue;
                if (row.factionId == f)
                    return row;
                if (row.factionId == 0)
                    shared = row;
            }
            return shared;
        }

        /// <summary>
        /// Uses the current faction from FactionController. When no instance exists, it uses
        /// default(RtsFaction), the enum's zero value, which the two-argument overload then matches
        /// against rows.
        /// </summary>
        public static UnitTypeDataRecord GetUnit(RtsUnitRole role)
        {
            RtsFaction faction = FactionController.Instance != null
                ? FactionController.Instance.CurrentFaction
                : default(RtsFaction);
            return GetUnit(role, faction);
        }

        /// <summary>
        /// Falls back to the enum's name when no unit row exists or its name is blank, so a UI
        /// label never comes out empty.
        /// </summary>
        public static string GetUnitName(RtsUnitRole role)
        {
            UnitTypeDataRecord unit = GetUnit(role);
            return unit == null || string.IsNullOrWhiteSpace(unit.name)
                ? role.ToString()
                : unit.name;
        }

        /// <summary>
        /// Compares cluster codes ignoring case. A null code matches only a row whose clusterCode
        /// is also null, since string.Equals treats two nulls as equal.
        /// </summary>
        public static ResourceClusterProfileDataRecord GetResourceCluster(string code)
        {
            var data = EnsureLoaded();
            if (data?.resourceClusters != null)
                foreach (var r in data.resourceClusters)
                    if (r != null && string.Equals(r.clusterCode, code, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Matches the resource type's enum integer. The first spawn rule for that type wins.
        /// </summary>
        public static ResourceSpawnRuleDataRecord GetResourceSpawnRule(ResourceType type)
        {
            var data = EnsureLoaded();
            if (data?.resourceSpawnRules != null)
                foreach (var r in data.resourceSpawnRules)
                    if (r != null && r.resourceType == (int)type)
                        return r;
            return null;
        }
        /// <summary>
        /// Filters by role and direction (ignoring case), then prefers the exact faction row and
        /// falls back to the last shared row for that direction.
        /// </summary>
        public static UnitDirectionVisualDataRecord GetUnitDirectionVisual(RtsUnitRole role, RtsFaction faction, string direction)
        {
            var data = EnsureLoaded();
            UnitDirectionVisualDataRecord result = null;
            if (data?.unitDirectionVisuals != null)
                foreach (var r in data.unitDirectionVisuals)
                    if (r != null && r.roleId == (int)role && string.Equals(r.direction, direction, StringComparison.OrdinalIgnoreCase))
                    {
                        if (r.factionId == (int)faction) return r;
                        if (r.factionId == 0) result = r;
                    }
            return result;
        }
        /// <summary>
        /// Same role filter and faction-then-shared resolution as GetUnit, over the animation
        /// profile table.
        /// </summary>
        public static UnitAnimationProfileDataRecord GetUnitAnimationProfile(RtsUnitRole role, RtsFaction faction)
        {
            var data = EnsureLoaded();
            UnitAnimationProfileDataRecord result = null;
            if (data?.unitAnimationProfiles != null)
                foreach (var r in data.unitAnimationProfiles)
                    if (r != null && r.roleId == (int)role)
                    {
                        if (r.factionId == (int)faction) return r;
                        if (r.factionId == 0) result = r;
                    }
            return result;
        }
        /// <summary>
        /// Returns the live address array, or an empty array when the table is absent.
        /// </summary>
        public static MapObjectAddressDataRecord[] GetObjectAddresses() { var data = EnsureLoaded(); return data?.objectAddresses ?? Array.Empty<MapObjectAddressDataRecord>(); }
        /// <summary>
        /// Only the first profile row is ever used. Extra rows in the table are ignored, and an
        /// empty table gives null.
        /// </summary>
        public static VisualTestProfileDataRecord GetVisualTestProfile() { var data = EnsureLoaded(); return data?.visualTestProfiles != null && data.visualTestProfiles.Length > 0 ? data.visualTestProfiles[0] : null; }
        /// <summary>
        /// resourceTypes holds comma-separated ids. Wrapping both sides in commas matches whole ids
        /// only: for "1,12" and type 2, ",1,12," does not contain ",2,". Entries must have no
        /// spaces, because ",1, 2," does not contain ",2,".
        /// </summary>
        public static ResourceBiomeProfileDataRecord GetResourceBiome(ResourceType type)
        {
            var data = EnsureLoaded();
            if (data?.resourceBiomes != null)
                foreach (var r in data.resourceBiomes)
                    if (r != null && ("," + r.resourceTypes + ",").Contains("," + ((int)type).ToString() + ","))
                        return r;
            return null;
        }
        /// <summary>
        /// Matches the resource type's integer. The first minimap style row for it wins.
        /// </summary>
        public static MinimapResourceStyleDataRecord GetMinimapResourceStyle(ResourceType type)
        {
            var data = EnsureLoaded();
            if (data?.minimapResourceStyles != null)
                foreach (var r in data.minimapResourceStyles)
                    if (r != null && r.resourceType == (int)type)
                        return r;
            return null;
        }
        /// <summary>
        /// Collects shared and faction-specific frames together instead of preferring one set, so
        /// both appear when each has rows for the same state and direction. State and direction
        /// match ignoring case.
        /// </summary>
        public static UnitAnimationFrameDataRecord[] GetUnitAnimationFrames(RtsUnitRole role, RtsFaction faction, string state, string direction)
        {
            var data = EnsureLoaded();
            if (data?.unitAnimationFrames == null) return Array.Empty<UnitAnimationFrameDataRecord>();
            var list = new System.Collections.Generic.List<UnitAnimationFrameDataRecord>();
            foreach (var r in data.unitAnimationFrames)
                if (r != null && r.roleId == (int)role && (r.factionId == 0 || r.factionId == (int)faction)
                    && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.direction, direction, StringComparison.OrdinalIgnoreCase))
                    list.Add(r);
            // Orders frames by frameIndex for playback. List.Sort is not stable, so rows with
            // equal indices come out in no guaranteed order.
            list.Sort((a, b) => a.frameIndex.CompareTo(b.frameIndex));
            return list.ToArray();
        }
        /// <summary>
        /// Matches the faction's integer exactly, with no shared factionId 0 fallback.
        /// </summary>
        public static FactionVisualOverrideDataRecord GetFactionVisualOverride(RtsFaction faction)
        {
            var data = EnsureLoaded();
            if (data?.factionVisualOverrides != null)
                foreach (var r in data.factionVisualOverrides)
                    if (r != null && r.factionId == (int)faction)
                        return r;
            return null;
        }
        /// <summary>
        /// All three keys (map, object kind, object code) must match, each ignoring case. The first
        /// such row wins.
        /// </summary>
        public static ObjectRuntimePlacementRuleDataRecord GetObjectRuntimePlacementRule(string mapCode, string kind, string code)
        {
            var data = EnsureLoaded();
            if (data?.objectRuntimePlacementRules != null)
                foreach (var r in data.objectRuntimePlacementRules)
                    if (r != null && string.Equals(r.mapCode, mapCode, StringComparison.OrdinalIgnoreCase) && string.Equals(r.objectKind, kind, StringComparison.OrdinalIgnoreCase) && string.Equals(r.objectCode, code, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Returns the first fallback rule whose asset kind matches, ignoring case.
        /// </summary>
        public static VisualFallbackRuleDataRecord GetVisualFallbackRule(string kind) { var data = EnsureLoaded(); if (data?.visualFallbackRules != null) foreach (var r in data.visualFallbackRules) if (r != null && string.Equals(r.assetKind, kind, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Returns the first LOD rule whose asset kind matches, ignoring case.
        /// </summary>
        public static VisualLodRuleDataRecord GetVisualLodRule(string kind) { var data = EnsureLoaded(); if (data?.visualLodRules != null) foreach (var r in data.visualLodRules) if (r != null && string.Equals(r.assetKind, kind, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Returns the live test case array, or an empty one when it is absent.
        /// </summary>
        public static VisualTestCaseDataRecord[] GetVisualTestCases() { var data = EnsureLoaded(); return data?.visualTestCases ?? Array.Empty<VisualTestCaseDataRecord>(); }
        /// <summary>
        /// Matches on the resource_type column against the enum integer. The first row wins.
        /// </summary>
        public static ResourceDepletionVisualDataRecord GetResourceDepletionVisual(ResourceType t) { var data = EnsureLoaded(); if (data?.resourceDepletionVisuals != null) foreach (var r in data.resourceDepletionVisuals) if (r != null && r.resource_type == (int)t) return r; return null; }
        /// <summary>
        /// Both resource type and zone code must match, and the zone defaults to "default". No
        /// other zone is tried when the requested one is missing.
        /// </summary>
        public static ResourceZoneRuleDataRecord GetResourceZoneRule(ResourceType t, string zone = "default") { var data = EnsureLoaded(); if (data?.resourceZoneRules != null) foreach (var r in data.resourceZoneRules) if (r != null && r.resource_type == (int)t && string.Equals(r.zone_code, zone, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Returns the first row in array order that is shared or for this faction. A shared row
        /// placed before the faction row therefore shadows it, unlike GetUnit.
        /// </summary>
        public static UnitStateVisualOverrideDataRecord GetUnitStateVisual(RtsUnitRole role, int factionId, string state)
        {
            var data = EnsureLoaded();
            if (data?.unitStateVisualOverrides != null)
                foreach (var r in data.unitStateVisualOverrides)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == factionId) && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Keyed by the raw faction integer. There is no shared row fallback.
        /// </summary>
        public static UnitSelectionVisualDataRecord GetUnitSelectionVisual(int factionId) { var data = EnsureLoaded(); if (data?.unitSelectionVisuals != null) foreach (var r in data.unitSelectionVisuals) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Bands are half-open, min &lt;= p &lt; max. With bands [0, 0.5) and [0.5, 1), p = 0.5
        /// picks the second band, while p = 1 matches nothing and returns null unless some band's
        /// max is above 1.
        /// </summary>
        public static BuildingConstructionVisualDataRecord GetBuildingConstructionVisual(float p) { var data = EnsureLoaded(); if (data?.buildingConstructionVisuals != null) foreach (var r in data.buildingConstructionVisuals) if (r != null && p >= r.min_progress && p < r.max_progress) return r; return null; }
        /// <summary>
        /// Same half-open banding applied to a health ratio. The first band containing the value
        /// wins.
        /// </summary>
        public static BuildingDamageVisualDataRecord GetBuildingDamageVisual(float p) { var data = EnsureLoaded(); if (data?.buildingDamageVisuals != null) foreach (var r in data.buildingDamageVisuals) if (r != null && p >= r.min_health_ratio && p < r.max_health_ratio) return r; return null; }
        /// <summary>
        /// Exact faction id match with no shared fallback.
        /// </summary>
        public static FactionBannerVisualDataRecord GetFactionBannerVisual(int factionId) { var data = EnsureLoaded(); if (data?.factionBannerVisuals != null) foreach (var r in data.factionBannerVisuals) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Returns the first layer rule whose code matches, ignoring case.
        /// </summary>
        public static MinimapLayerRuleDataRecord GetMinimapLayerRule(string code) { var data = EnsureLoaded(); if (data?.minimapLayerRules != null) foreach (var r in data.minimapLayerRules) if (r != null && string.Equals(r.layer_code, code, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// The preset defaults to "balanced". An unknown preset returns null, without the first-row
        /// fallback that GetParticleBudget uses.
        /// </summary>
        public static VisualQualityPresetDataRecord GetVisualQualityPreset(string code = "balanced") { var data = EnsureLoaded(); if (data?.visualQualityPresets != null) foreach (var r in data.visualQualityPresets) if (r != null && string.Equals(r.preset_code, code, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Matches the resource type integer. The first feedback profile wins.
        /// </summary>
        public static ResourceHarvestFeedbackDataRecord GetResourceHarvestFeedback(ResourceType t) { var data = EnsureLoaded(); if (data?.resourceHarvestFeedbackProfiles != null) foreach (var r in data.resourceHarvestFeedbackProfiles) if (r != null && r.resource_type == (int)t) return r; return null; }
        /// <summary>
        /// Matches the resource type integer. The first regrowth visual wins.
        /// </summary>
        public static ResourceRegrowthVisualDataRecord GetResourceRegrowthVisual(ResourceType t) { var data = EnsureLoaded(); if (data?.resourceRegrowthVisuals != null) foreach (var r in data.resourceRegrowthVisuals) if (r != null && r.resource_type == (int)t) return r; return null; }
        /// <summary>
        /// Keyed by raw faction id. There is no shared fallback.
        /// </summary>
        public static UnitShadowProfileDataRecord GetUnitShadowProfile(int factionId) { var data = EnsureLoaded(); if (data?.unitShadowProfiles != null) foreach (var r in data.unitShadowProfiles) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Matches the formation_type column against the enum integer.
        /// </summary>
        public static FormationVisualSpacingDataRecord GetFormationVisualSpacing(RtsFormationType type) { var data = EnsureLoaded(); if (data?.formationVisualSpacingRules != null) foreach (var r in data.formationVisualSpacingRules) if (r != null && r.formation_type == (int)type) return r; return null; }
        /// <summary>
        /// Matches the building_type column against the enum integer.
        /// </summary>
        public static BuildingPlacementPreviewStyleDataRecord GetBuildingPlacementPreviewStyle(RtsBuildingType type) { var data = EnsureLoaded(); if (data?.buildingPlacementPreviewStyles != null) foreach (var r in data.buildingPlacementPreviewStyles) if (r != null && r.building_type == (int)type) return r; return null; }
        /// <summary>
        /// Maps progress to a stage name and then finds that stage's row. For example, 0.1 gives
        /// "foundation", 0.3 gives "frame", 0.9 gives "finishing" and 1.0 or above gives
        /// "complete". Negative progress falls into "foundation".
        /// </summary>
        public static BuildingConstructionFeedbackDataRecord GetConstructionFeedback(float progress)
        {
            var data = EnsureLoaded();
            if (data?.buildingConstructionFeedbackProfiles == null) return null;
            string stage = progress < 0.25f ? "foundation" : progress < 0.65f ? "frame" : progress < 1f ? "finishing" : "complete";
            foreach (var r in data.buildingConstructionFeedbackProfiles)
                if (r != null && string.Equals(r.stage_code, stage, StringComparison.OrdinalIgnoreCase))
                    return r;
            return null;
        }
        /// <summary>
        /// Exact faction id match. It returns null when the faction has no marker row.
        /// </summary>
        public static FactionWorldMarkerProfileDataRecord GetFactionWorldMarker(int factionId)
        {
            var data = EnsureLoaded();
            if (data?.factionWorldMarkerProfiles != null)
                foreach (var r in data.factionWorldMarkerProfiles)
                    if (r != null && r.faction_id == factionId) return r;
            return null;
        }
        /// <summary>
        /// Returns the first icon style whose object kind matches, ignoring case.
        /// </summary>
        public static MinimapObjectIconStyleDataRecord GetMinimapObjectIconStyle(string kind) { var data = EnsureLoaded(); if (data?.minimapObjectIconStyles != null) foreach (var r in data.minimapObjectIconStyles) if (r != null && string.Equals(r.object_kind, kind, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Returns the first label profile whose object kind matches, ignoring case.
        /// </summary>
        public static WorldObjectLabelProfileDataRecord GetWorldObjectLabelProfile(string kind) { var data = EnsureLoaded(); if (data?.worldObjectLabelProfiles != null) foreach (var r in data.worldObjectLabelProfiles) if (r != null && string.Equals(r.object_kind, kind, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// The profile code defaults to "default". There is no first-row fallback.
        /// </summary>
        public static VisualStressTestProfileDataRecord GetVisualStressTestProfile(string code = "default") { var data = EnsureLoaded(); if (data?.visualStressTestProfiles != null) foreach (var r in data.visualStressTestProfiles) if (r != null && string.Equals(r.profile_code, code, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Only the first inspector settings row is used.
        /// </summary>
        public static VisualInspectorSettingDataRecord GetVisualInspectorSettings() { var data = EnsureLoaded(); return data?.visualInspectorSettings != null && data.visualInspectorSettings.Length > 0 ? data.visualInspectorSettings[0] : null; }
        /// <summary>
        /// Returns the live resource type array, not a copy.
        /// </summary>
        public static ResourceTypeDataRecord[] GetResourceTypes()
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            return data?.resourceTypes ?? Array.Empty<ResourceTypeDataRecord>();
        }
        /// <summary>
        /// Returns the live resource layout array, not a copy.
        /// </summary>
        public static ResourceLayoutDataRecord[] GetResourceLayouts()
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            return data?.resourceLayouts ?? Array.Empty<ResourceLayoutDataRecord>();
        }
        /// <summary>
        /// Matches the resource type integer. The first visual row wins.
        /// </summary>
        public static ResourceVisualDataRecord GetResourceVisual(ResourceType type)
        {
            ThreeKingdomsGameDataSnapshot data = EnsureLoaded();
            if (data?.resourceVisuals == null)
                return null;
            foreach (ResourceVisualDataRecord row in data.resourceVisuals)
                if (row != null && row.resourceType == (int)type)
                    return row;
            return null;
        }
        /// <summary>
        /// Filters by role, then prefers the exact faction row and falls back to the last shared
        /// row.
        /// </summary>
        public static UnitVisualAssetDataRecord GetUnitVisualAsset(RtsUnitRole role, RtsFaction faction) { var data = EnsureLoaded(); UnitVisualAssetDataRecord result = null; if (data?.unitVisualAssets != null) foreach (var r in data.unitVisualAssets) if (r != null && r.roleId == (int)role) { if (r.factionId == (int)faction) return r; if (r.factionId == 0) result = r; } return result; }
        /// <summary>
        /// Same faction-then-shared resolution as GetUnitVisualAsset, filtered by building type
        /// instead of role.
        /// </summary>
        public static BuildingVisualAssetDataRecord GetBuildingVisualAsset(RtsBuildingType type, RtsFaction faction) { var data = EnsureLoaded(); BuildingVisualAssetDataRecord result = null; if (data?.buildingVisualAssets != null) foreach (var r in data.buildingVisualAssets) if (r != null && r.buildingType == (int)type) { if (r.factionId == (int)faction) return r; if (r.factionId == 0) result = r; } return result; }
        /// <summary>
        /// Returns the live placement array, or an empty one when it is absent.
        /// </summary>
        public static GameObjectPlacementDataRecord[] GetObjectPlacements() { var data = EnsureLoaded(); return data?.objectPlacements ?? Array.Empty<GameObjectPlacementDataRecord>(); }
        /// <summary>
        /// Returns the first row in array order matching role, state and either a shared or this
        /// faction id. Array order decides between shared and faction rows.
        /// </summary>
        public static UnitAnimationTransitionProfileDataRecord GetUnitAnimationTransition(RtsUnitRole role, int factionId, string state)
        {
            var data = EnsureLoaded();
            if (data?.unitAnimationTransitionProfiles != null)
                foreach (var r in data.unitAnimationTransitionProfiles)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == factionId) && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Returns the first soft shadow profile whose object kind matches, ignoring case.
        /// </summary>
        public static SoftShadowProfileDataRecord GetSoftShadowProfile(string kind) { var data = EnsureLoaded(); if (data?.softShadowProfiles != null) foreach (var r in data.softShadowProfiles) if (r != null && string.Equals(r.object_kind, kind, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Exact faction id match.
        /// </summary>
        public static FactionFlagProfileDataRecord GetFactionFlagProfile(int factionId) { var data = EnsureLoaded(); if (data?.factionFlagProfiles != null) foreach (var r in data.factionFlagProfiles) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Half-open progress bands, as in GetBuildingConstructionVisual.
        /// </summary>
        public static BuildingScaffoldProfileDataRecord GetBuildingScaffold(float p) { var data = EnsureLoaded(); if (data?.buildingScaffoldProfiles != null) foreach (var r in data.buildingScaffoldProfiles) if (r != null && p >= r.min_progress && p < r.max_progress) return r; return null; }
        /// <summary>
        /// Half-open health-ratio bands. A ratio equal to a band's max belongs to the next band.
        /// </summary>
        public static BuildingDamageFxProfileDataRecord GetBuildingDamageFx(float hp) { var data = EnsureLoaded(); if (data?.buildingDamageFxProfiles != null) foreach (var r in data.buildingDamageFxProfiles) if (r != null && hp >= r.min_health_ratio && hp < r.max_health_ratio) return r; return null; }
        /// <summary>
        /// Matches the resource type integer.
        /// </summary>
        public static MinimapResourceIconProfileDataRecord GetMinimapResourceIcon(ResourceType t) { var data = EnsureLoaded(); if (data?.minimapResourceIconProfiles != null) foreach (var r in data.minimapResourceIconProfiles) if (r != null && r.resource_type == (int)t) return r; return null; }
        /// <summary>
        /// Exact faction id match. There is no shared theme.
        /// </summary>
        public static FactionVisualThemeProfileDataRecord GetFactionVisualTheme(int factionId) { var data = EnsureLoaded(); if (data?.factionVisualThemeProfiles != null) foreach (var r in data.factionVisualThemeProfiles) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Only the first showcase profile row is used.
        /// </summary>
        public static VisualShowcaseProfileDataRecord GetVisualShowcaseProfile() { var data = EnsureLoaded(); return data?.visualShowcaseProfiles != null && data.visualShowcaseProfiles.Length > 0 ? data.visualShowcaseProfiles[0] : null; }
        /// <summary>
        /// Returns authored frames for one role, faction, state and direction, but only after
        /// gating on the authoring sets. If any set covers the role and faction, at least one of
        /// those sets must be active and marked "ready", and the activation check must pass. If no
        /// set covers them, frames are returned without gating.
        /// </summary>
        public static UnitAuthoredSpriteFrameDataRecord[] GetAuthoredSpriteFrames(RtsUnitRole role, int factionId, string state, string direction)
        {
            var data = EnsureLoaded();
            if (data?.unitAuthoredSpriteFrames == null) return Array.Empty<UnitAuthoredSpriteFrameDataRecord>();
            // found records that some authoring set covers this role and faction. active records
            // that at least one of those sets is both active and in "ready" status.
            bool found = false;
            bool active = false;
            if (data?.unitSpriteAuthoringSets != null)
                foreach (var r in data.unitSpriteAuthoringSets)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == factionId))
                    {
                        found = true;
                        // Any one ready, active matching set is enough. A matching set that is
                        // inactive or in another status does not reset this flag.
                        if (r.active != 0 && string.Equals(r.status, "ready", StringComparison.OrdinalIgnoreCase))
                            active = true;
                    }
            // A covered role whose sets are all inactive or not ready returns no frames, so
            // callers fall back to other animation data.
            if (found && !active)
                return Array.Empty<UnitAuthoredSpriteFrameDataRecord>();
            // Converts the int back to the enum for CanActivateAuthoredSpriteSet. That method
            // checks only the first matching set's code, which may not be the set that made active
            // true.
            if (found && !CanActivateAuthoredSpriteSet(role, (RtsFaction)factionId))
                return Array.Empty<UnitAuthoredSpriteFrameDataRecord>();
            // Keeps only rows flagged authored. As in GetUnitAnimationFrames, shared and faction
            // rows are mixed together.
            var list = new System.Collections.Generic.List<UnitAuthoredSpriteFrameDataRecord>();
            foreach (var r in data.unitAuthoredSpriteFrames)
                if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == factionId)
                    && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.direction, direction, StringComparison.OrdinalIgnoreCase)
                    && r.authored != 0)
                    list.Add(r);
            // Sorted by frame_order with an unstable sort, so ties come out in no fixed order.
            list.Sort((a, b) => a.frame_order.CompareTo(b.frame_order));
            return list.ToArray();
        }
        /// <summary>
        /// Returns the first state profile whose state matches, ignoring case.
        /// </summary>
        public static UnitAnimationStateProfileDataRecord GetAnimationStateProfile(string state) { var data = EnsureLoaded(); if (data?.unitAnimationStateProfiles != null) foreach (var r in data.unitAnimationStateProfiles) if (r != null && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Takes raw integers rather than enums. It prefers the exact faction row and falls back to
        /// the last shared row for the building type.
        /// </summary>
        public static BuildingFacadePreviewProfileDataRecord GetBuildingFacadePreview(int buildingType, int factionId)
        {
            var data = EnsureLoaded();
            BuildingFacadePreviewProfileDataRecord result = null;
            if (data?.buildingFacadePreviewProfiles != null)
                foreach (var r in data.buildingFacadePreviewProfiles)
                    if (r != null && r.building_type == buildingType)
                    {
                        if (r.faction_id == factionId) return r;
                        if (r.faction_id == 0) result = r;
                    }
            return result;
        }
        /// <summary>
        /// Exact faction id match.
        /// </summary>
        public static FactionFlagSpriteProfileDataRecord GetFactionFlagSpriteProfile(int factionId) { var data = EnsureLoaded(); if (data?.factionFlagSpriteProfiles != null) foreach (var r in data.factionFlagSpriteProfiles) if (r != null && r.faction_id == factionId) return r; return null; }
        /// <summary>
        /// Half-open health-ratio bands. The first containing band wins.
        /// </summary>
        public static BuildingParticleFxProfileDataRecord GetBuildingParticleFx(float hpRatio) { var data = EnsureLoaded(); if (data?.buildingParticleFxProfiles != null) foreach (var r in data.buildingParticleFxProfiles) if (r != null && hpRatio >= r.min_health_ratio && hpRatio < r.max_health_ratio) return r; return null; }
        /// <summary>
        /// The preset defaults to "balanced". An unknown preset returns null.
        /// </summary>
        public static SoftShadowQualityProfileDataRecord GetSoftShadowQuality(string preset = "balanced") { var data = EnsureLoaded(); if (data?.softShadowQualityProfiles != null) foreach (var r in data.softShadowQualityProfiles) if (r != null && string.Equals(r.preset_code, preset, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// The preset defaults to "balanced". An unknown preset returns null.
        /// </summary>
        public static CameraVisualLodProfileDataRecord GetCameraVisualLod(string preset = "balanced") { var data = EnsureLoaded(); if (data?.cameraVisualLodProfiles != null) foreach (var r in data.cameraVisualLodProfiles) if (r != null && string.Equals(r.preset_code, preset, StringComparison.OrdinalIgnoreCase)) return r; return null; }
        /// <summary>
        /// Returns the live health rule array.
        /// </summary>
        public static VisualRuntimeHealthRuleDataRecord[] GetVisualRuntimeHealthRules() { var data = EnsureLoaded(); return data?.visualRuntimeHealthRules ?? Array.Empty<VisualRuntimeHealthRuleDataRecord>(); }
        /// <summary>
        /// Returns the live scenario array.
        /// </summary>
        public static VisualShowcaseScenarioDataRecord[] GetVisualShowcaseScenarios() { var data = EnsureLoaded(); return data?.visualShowcaseScenarios ?? Array.Empty<VisualShowcaseScenarioDataRecord>(); }
        /// <summary>
        /// Returns the live atlas cell preview array.
        /// </summary>
        public static AtlasCellPreviewProfileDataRecord[] GetAtlasCellPreviewProfiles() { var data = EnsureLoaded(); return data?.atlasCellPreviewProfiles ?? Array.Empty<AtlasCellPreviewProfileDataRecord>(); }
        /// <summary>
        /// Counts authored frame rows across all roles, factions and states, ignoring authoring set
        /// gating. An absent table gives 0.
        /// </summary>
        public static int GetAuthoredSpriteFrameCount()
        {
            var data = EnsureLoaded();
            int count = 0;
            if (data?.unitAuthoredSpriteFrames != null)
                foreach (var r in data.unitAuthoredSpriteFrames)
                    if (r != null && r.authored != 0) count++;
            return count;
        }
        /// <summary>
        /// Returns the live authoring set array.
        /// </summary>
        public static UnitSpriteAuthoringSetDataRecord[] GetUnitSpriteAuthoringSets() { var data = EnsureLoaded(); return data?.unitSpriteAuthoringSets ?? Array.Empty<UnitSpriteAuthoringSetDataRecord>(); }
        /// <summary>
        /// Returns the first row in array order whose role matches and whose faction is shared or
        /// this one.
        /// </summary>
        public static UnitAnimationPackProfileDataRecord GetUnitAnimationPack(RtsUnitRole role, RtsFaction faction)
        {
            var data = EnsureLoaded();
            if (data?.unitAnimationPackProfiles != null)
                foreach (var r in data.unitAnimationPackProfiles)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == (int)faction)) return r;
            return null;
        }
        /// <summary>
        /// Only the first atlas preview setting row is used.
        /// </summary>
        public static AtlasPreviewSettingDataRecord GetAtlasPreviewSetting() { var data = EnsureLoaded(); return data?.atlasPreviewSettings != null && data.atlasPreviewSettings.Length > 0 ? data.atlasPreviewSettings[0] : null; }
        /// <summary>
        /// Only the first gallery profile row is used.
        /// </summary>
        public static BuildingPreviewGalleryProfileDataRecord GetBuildingPreviewGalleryProfile() { var data = EnsureLoaded(); return data?.buildingPreviewGalleryProfiles != null && data.buildingPreviewGalleryProfiles.Length > 0 ? data.buildingPreviewGalleryProfiles[0] : null; }
        /// <summary>
        /// Exact faction id match.
        /// </summary>
        public static FactionFlagRuntimeStyleDataRecord GetFactionFlagRuntimeStyle(int fid) { var data = EnsureLoaded(); if (data?.factionFlagRuntimeStyles != null) foreach (var r in data.factionFlagRuntimeStyles) if (r != null && r.faction_id == fid) return r; return null; }
        /// <summary>
        /// Falls back to the first row when no preset matches. "ultra" with rows [balanced, low]
        /// returns the balanced row, and null comes back only when the table is empty or absent.
        /// </summary>
        public static ParticleBudgetProfileDataRecord GetParticleBudget(string preset = "balanced") { var data = EnsureLoaded(); if (data?.particleBudgetProfiles != null) foreach (var r in data.particleBudgetProfiles) if (r != null && string.Equals(r.preset_code, preset, StringComparison.OrdinalIgnoreCase)) return r; return data?.particleBudgetProfiles != null && data.particleBudgetProfiles.Length > 0 ? data.particleBudgetProfiles[0] : null; }
        /// <summary>
        /// Same preset-or-first-row fallback as GetParticleBudget, over the shadow runtime
        /// profiles.
        /// </summary>
        public static ShadowRuntimeProfileDataRecord GetShadowRuntimeProfile(string preset = "balanced") { var data = EnsureLoaded(); if (data?.shadowRuntimeProfiles != null) foreach (var r in data.shadowRuntimeProfiles) if (r != null && string.Equals(r.preset_code, preset, StringComparison.OrdinalIgnoreCase)) return r; return data?.shadowRuntimeProfiles != null && data.shadowRuntimeProfiles.Length > 0 ? data.shadowRuntimeProfiles[0] : null; }
        /// <summary>
        /// Same preset-or-first-row fallback, over the LOD runtime profiles.
        /// </summary>
        public static VisualLodRuntimeProfileDataRecord GetVisualLodRuntimeProfile(string preset = "balanced") { var data = EnsureLoaded(); if (data?.visualLodRuntimeProfiles != null) foreach (var r in data.visualLodRuntimeProfiles) if (r != null && string.Equals(r.preset_code, preset, StringComparison.OrdinalIgnoreCase)) return r; return data?.visualLodRuntimeProfiles != null && data.visualLodRuntimeProfiles.Length > 0 ? data.visualLodRuntimeProfiles[0] : null; }
        /// <summary>
        /// Only the first row is used.
        /// </summary>
        public static VisualHealthRuntimeProfileDataRecord GetVisualHealthRuntimeProfile() { var data = EnsureLoaded(); return data?.visualHealthRuntimeProfiles != null && data.visualHealthRuntimeProfiles.Length > 0 ? data.visualHealthRuntimeProfiles[0] : null; }
        /// <summary>
        /// Only the first row is used.
        /// </summary>
        public static VisualTestArenaProfileDataRecord GetVisualTestArenaProfile() { var data = EnsureLoaded(); return data?.visualTestArenaProfiles != null && data.visualTestArenaProfiles.Length > 0 ? data.visualTestArenaProfiles[0] : null; }
        /// <summary>
        /// Chooses which frames a unit plays. Authored frames win whenever the gated lookup returns
        /// any. Otherwise the animation pack can forbid a fallback. Failing that, the generic frame
        /// table is used.
        /// </summary>
        public static UnitAnimationFrameDataRecord[] GetEffectiveUnitAnimationFrames(RtsUnitRole role, RtsFaction faction, string state, string direction)
        {
            var authored = GetAuthoredSpriteFrames(role, (int)faction, state, direction);
            if (authored.Length > 0)
            {
                var frames = new UnitAnimationFrameDataRecord[authored.Length];
                for (int i = 0; i < authored.Length; i++)
                {
                    var a = authored[i];
                    // Copies authored fields into the generic frame shape, with frame_order
                    // becoming frameIndex, so callers handle one record type whichever source
                    // supplied the frames.
                    frames[i] = new UnitAnimationFrameDataRecord
                    {
                        roleId = a.role_id,
                        factionId = a.faction_id,
                        state = a.state,
                        direction = a.direction,
                        frameIndex = a.frame_order,
                        atlasColumn = a.atlas_column,
                        atlasRow = a.atlas_row,
                        atlasColumns = a.atlas_columns,
                        atlasRows = a.atlas_rows,
                        duration = a.duration
                    };
                }
                return frames;
            }
            // The first pack row in array order that is shared or for this faction decides whether
            // a fallback is allowed.
            var pack = GetUnitAnimationPack(role, faction);
            // A pack marked authored-only with no safe fallback yields no frames rather than
            // generic ones. Any other pack, or no pack at all, falls through to
            // GetUnitAnimationFrames.
            if (pack != null && pack.authored_only != 0 && pack.fallback_to_safe == 0)
                return Array.Empty<UnitAnimationFrameDataRecord>();
            return GetUnitAnimationFrames(role, faction, state, direction);
        }
        /// <summary>
        /// Returns the live preview catalog array.
        /// </summary>
        public static VisualPreviewCatalogDataRecord[] GetVisualPreviewCatalog() { var data = EnsureLoaded(); return data?.visualPreviewCatalog ?? Array.Empty<VisualPreviewCatalogDataRecord>(); }
        /// <summary>
        /// Returns the live UV audit array.
        /// </summary>
        public static AtlasUvAuditDataRecord[] GetAtlasUvAudit() { var data = EnsureLoaded(); return data?.atlasUvAudit ?? Array.Empty<AtlasUvAuditDataRecord>(); }
        /// <summary>
        /// Installs a freshly generated snapshot in memory, and (optionally)
        /// writes it to the persistent cache.
        /// </summary>
        public static bool TryInstallSnapshot(string json, bool persistToCache,
                                              out string error)
        {
            // Follows a fixed order: reject blank input, parse, validate, optionally write to the
            // cache, then swap in memory. A failure at any step returns false with error set and
            // leaves the current snapshot in place.
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    error = "Snapshot JSON rỗng.";
                    return false;
                }
                ThreeKingdomsGameDataSnapshot parsed =
                    JsonUtility.FromJson<ThreeKingdomsGameDataSnapshot>(json);
                // Validation runs before any file write, so a snapshot that fails IsValid never
                // reaches the cache.
                if (!IsValid(parsed, out error)) return false;
                if (persistToCache)
                {
                    string dir = Path.GetDirectoryName(CachePath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Writes to a temporary file and then moves it over the cache path. The old
                    // file is deleted first because File.Move(string, string) throws if the
                    // destination exists.
                    string tmp = CachePath + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(CachePath)) File.Delete(CachePath);
                    File.Move(tmp, CachePath);
                }
                // The in-memory swap happens only after the cache write has finished. An exception
                // during the write leaves the previous snapshot active.
                snapshot = parsed;
                // Marks loading as done so a later EnsureLoaded returns this snapshot instead of
                // re-reading disk.
                attemptedLoad = true;
                loadedSource = persistToCache ? "live-cache" : "runtime";
                Debug.Log("[GameData] Installed Three Kingdoms content " +
                          parsed.contentVersion + " from " + loadedSource);
                return true;
            }
            catch (Exception ex)
            {
                // Parse and file errors are reported through error as well as the log, so callers
                // can show the message.
                error = ex.Message;
                Debug.LogWarning("[GameData] Cannot install snapshot: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Drops the loaded snapshot and immediately re-reads the persistent
        /// cache or the bundled snapshot.
        /// </summary>
        public static void ReloadForDevelopment()
        {
            // Clears everything so the cache, then the bundled file, are read again. A snapshot
            // installed with persistToCache false is lost here, and if both files fail every
            // getter falls back.
            snapshot = null;
            attemptedLoad = false;
            loadedSource = "fallback";
            EnsureLoaded();
        }
        /// <summary>
        /// Checks only that the snapshot parsed, has a non-blank contentVersion and has non-null
        /// heroes and units arrays; empty arrays pass. Other tables are not checked, which is why
        /// every getter guards against null.
        /// </summary>
        private static bool IsValid(
            ThreeKingdomsGameDataSnapshot parsed,
            out string error)
        {
            error = null;
            if (parsed == null)
            {
                error = "Không parse được snapshot.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(parsed.contentVersion))
            {
                error = "Snapshot thiếu contentVersion.";
                return false;
            }
            if (parsed.heroes == null || parsed.units == null)
            {
                error = "Snapshot thiếu heroes hoặc units.";
                return false;
            }
            return true;
        }
        private static ThreeKingdomsGameDataSnapshot EnsureLoaded()
        {
            // After the first attempt this returns whatever is stored, including null after a
            // failed load, without touching disk.
            if (attemptedLoad)
                return snapshot;
            // Set before trying the files, so a failure is not retried on the next lookup.
            attemptedLoad = true;
            // TryLoadFile assigns null to its out value first, so a failed cache attempt leaves
            // snapshot null before the bundled attempt.
            if (TryLoadFile(CachePath, "live-cache", out snapshot))
                return snapshot;
            if (TryLoadFile(BundledPath, "bundled", out snapshot))
                return snapshot;
            // Reached only when both files are missing or invalid. snapshot is null here and
            // loadedSource keeps "fallback".
            Debug.LogWarning(
                "[GameData] No valid snapshot found. Gameplay fallbacks remain active.");
            return snapshot;
        }
        /// <summary>
        /// Reads and validates one snapshot file. A missing file returns false with no log, while
        /// read, parse and validation failures log a warning naming the source.
        /// </summary>
        private static bool TryLoadFile(
            string path,
            string source,
            out ThreeKingdomsGameDataSnapshot loaded)
        {
            loaded = null;
            try
            {
                // Absent files are an expected case, such as a first run with no cache, so they
                // return quietly.
                if (!File.Exists(path))
                    return false;
                string json = File.ReadAllText(path);
                ThreeKingdomsGameDataSnapshot parsed =
                    JsonUtility.FromJson<ThreeKingdomsGameDataSnapshot>(json);
                if (!IsValid(parsed, out string error))
                {
                    Debug.LogWarning("[GameData] Invalid " + source +
                                     " snapshot: " + error);
                    return false;
                }
                loaded = parsed;
                // The source name is recorded only on success, so a failed cache attempt does not
                // overwrite it.
                loadedSource = source;
                Debug.Log("[GameData] Three Kingdoms content loaded: " +
                          parsed.contentVersion + " (" + source + ")");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from reading or parsing are caught here, so EnsureLoaded can go on to
                // the bundled file.
                Debug.LogWarning("[GameData] Cannot load " + source +
                                 " snapshot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first coverage row in array order whose role matches and whose faction is
        /// shared or this one.
        /// </summary>
        public static UnitSpritePackCoverageDataRecord GetUnitSpritePackCoverage(RtsUnitRole role, RtsFaction faction)
        {
            var data = EnsureLoaded();
            if (data?.unitSpritePackCoverage != null)
                foreach (var r in data.unitSpritePackCoverage)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == (int)faction)) return r;
            return null;
        }
        /// <summary>
        /// Finds the first authoring set, in array order, covering the role with a shared or
        /// matching faction, then looks up its activation check by set code. It returns false when
        /// there are no sets, no matching set, a blank set code, no activation table or no check
        /// row for the code.
        /// </summary>
        public static bool CanActivateAuthoredSpriteSet(RtsUnitRole role, RtsFaction faction)
        {
            var data = EnsureLoaded();
            var activations = data?.unitSpriteActivationChecks;
            var sets = data?.unitSpriteAuthoringSets;
            if (sets == null) return false;
            string setCode = null;
            // Only the first matching set is considered, even if later matching sets have their
            // own activation checks.
            foreach (var set in sets)
                if (set != null && set.role_id == (int)role && (set.faction_id == 0 || set.faction_id == (int)faction))
                {
                    setCode = set.set_code;
                    break;
                }
            if (string.IsNullOrEmpty(setCode) || activations == null) return false;
            foreach (var a in activations)
                if (a != null && a.set_code == setCode) return a.can_activate != 0;
            return false;
        }
        /// <summary>
        /// Returns the first row in array order matching role, state (ignoring case) and a shared
        /// or matching faction.
        /// </summary>
        public static UnitStateFallbackProfileDataRecord GetUnitStateFallback(RtsUnitRole role, RtsFaction faction, string state)
        {
            var data = EnsureLoaded();
            if (data?.unitStateFallbackProfiles != null)
                foreach (var r in data.unitStateFallbackProfiles)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == (int)faction)
                        && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Same first-in-order match as GetUnitStateFallback, over the timing overrides.
        /// </summary>
        public static UnitAnimationTimingOverrideDataRecord GetUnitAnimationTiming(RtsUnitRole role, RtsFaction faction, string state)
        {
            var data = EnsureLoaded();
            if (data?.unitAnimationTimingOverrides != null)
                foreach (var r in data.unitAnimationTimingOverrides)
                    if (r != null && r.role_id == (int)role && (r.faction_id == 0 || r.faction_id == (int)faction)
                        && string.Equals(r.state, state, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }
        /// <summary>
        /// Counts queue rows whose current_status is "pending", ignoring case. A missing queue or
        /// snapshot gives 0.
        /// </summary>
        public static int GetVisualActivationPendingCount()
        {
            int count = 0;
            var queue = EnsureLoaded()?.visualAssetActivationQueue;
            if (queue != null)
                foreach (var q in queue)
                    if (q != null && string.Equals(q.current_status, "pending", StringComparison.OrdinalIgnoreCase)) count++;
            return count;
        }

        /// <summary>
        /// Returns the live readiness array, or an empty one when no snapshot or table exists.
        /// </summary>
        public static VisualAssetReadinessSummaryDataRecord[] GetVisualAssetReadiness()
        {
            return EnsureLoaded()?.visualAssetReadinessSummary ??
                   Array.Empty<VisualAssetReadinessSummaryDataRecord>();
        }

        /// <summary>
        /// Counts summaries with ready set to a non-zero value. Together with
        /// GetBlockedVisualAssetCount this covers every non-null row exactly once.
        /// </summary>
        public static int GetReadyVisualAssetCount()
        {
            int count = 0;
            var summaries = GetVisualAssetReadiness();
            foreach (var r in summaries)
                if (r != null && r.ready != 0) count++;
            return count;
        }

        /// <summary>
        /// Counts summaries with ready equal to 0, the complement of GetReadyVisualAssetCount over
        /// non-null rows.
        /// </summary>
        public static int GetBlockedVisualAssetCount()
        {
            int count = 0;
            var summaries = GetVisualAssetReadiness();
            foreach (var r in summaries)
                if (r != null && r.ready == 0) count++;
            return count;
        }
    }
}
