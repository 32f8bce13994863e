/*
 * Loads a JSON building-template catalog from Unity Resources once and answers which template, and
 * which prefab resource path, each building type should use for a faction. Every public lookup
 * goes through EnsureLoaded, which fills the shared static data and runs a one-time PlayerPrefs
 * cleanup. FindType and FindOption scan the loaded arrays, and IsLoadable checks whether a path
 * loads as a GameObject and caches the answer. ResolveTemplateId tries a stored per-faction
 * PlayerPrefs pick first, then enabled catalog faction selections, then the type's default, then
 * "template_9", then the first loadable option. Reload resets the data and the cache so the
 * catalog is read again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Field names must match the JSON keys JsonUtility reads; arrays missing from the JSON come
    /// back null and EnsureLoaded replaces them with empty arrays.
    /// </summary>
    [Serializable]
    public sealed class BuildingTemplateCatalogFileV166
    {
        public BuildingTemplateTypeEntryV166[] buildingTypes;
        public FactionBuildingTemplateSelectionV166[] factionSelections;
    }

    [Serializable]
    public sealed class BuildingTemplateTypeEntryV166
    {
        /// <summary>
        /// Holds the integer value of an RtsBuildingType; FindType matches it against (int)type.
        /// </summary>
        public int buildingType;
        /// <summary>
        /// Used only when the JSON omits defaultTemplateId.
        /// </summary>
        public string defaultTemplateId = "template_1";
        public BuildingTemplateOptionV166[] templates;
    }

    [Serializable]
    public sealed class BuildingTemplateOptionV166
    {
        /// <summary>
        /// Matched case-insensitively by FindOption, so "Template_2" and "template_2" name the same
        /// option.
        /// </summary>
        public string id;
        public string resourcePath;
        public string displayName;
    }

    [Serializable]
    public sealed class FactionBuildingTemplateSelectionV166
    {
        public string factionCode;
        public int buildingType;
        public string templateId;
        /// <summary>
        /// Zero disables the row for resolution, validation and the health count; any other number
        /// counts as enabled, and an omitted field stays 1.
        /// </summary>
        public int enabled = 1;
    }

    public static class BuildingTemplateCatalogV166
    {
        public const string ResourceConfigPath = "BuildingTemplates/building_templates_v166";
        /// <summary>
        /// PrefKey appends the upper-cased faction code and the building type number, so faction
        /// "wei" with type value 3 is stored under this prefix plus "WEI_3".
        /// </summary>
        private const string PrefPrefix = "MT_RTS_V166_BUILDING_TEMPLATE_";

        private static BuildingTemplateCatalogFileV166 data;
        /// <summary>
        /// Set before the asset is read, so a missing or invalid catalog is not read again until
        /// Reload.
        /// </summary>
        private static bool loaded;

        public static void Reload()
        {
            loaded = false;
            data = null;
            // The cache must be cleared too, or paths checked against the old catalog would keep
            // their cached answer.
            loadableCacheV169.Clear();
            EnsureLoaded();
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;

            TextAsset asset = Resources.Load<TextAsset>(ResourceConfigPath);
            if (asset != null && !string.IsNullOrWhiteSpace(asset.text))
            {
                // A parse exception is logged and leaves data null, so the code below installs an
                // empty catalog and lookups return empty results instead of throwing.
                try { data = JsonUtility.FromJson<BuildingTemplateCatalogFileV166>(asset.text); }
                catch (Exception ex) { Debug.LogWarning("[V166 BUILDING TEMPLATE] invalid catalog: " + ex.Message); }
            }

            if (data == null) data = new BuildingTemplateCatalogFileV166();
            if (data.buildingTypes == null) data.buildingTypes = Array.Empty<BuildingTemplateTypeEntryV166>();
            if (data.factionSelections == null) data.factionSelections = Array.Empty<FactionBuildingTemplateSelectionV166>();
            // Runs after data is set and touches only PlayerPrefs.
            MigrateLegacyTemplatePrefsV191();
        }



        private const string V191MigrationKey = "MT_RTS_V191_BUILDING_TEMPLATE9_MIGRATED";

        private static void MigrateLegacyTemplatePrefsV191()
        {
            // The flag key makes this cleanup run once per PlayerPrefs store.
            if (PlayerPrefs.GetInt(V191MigrationKey, 0) == 1) return;
            int cleared = 0;
            string[] factions = {"hancourt","wei","shu","wu","jin","lubu","dongzhuo","yuanshao","yuanshu","liubiao","liuzhang","menghuo","han","lu_bu","dong_zhuo","yuan_shao","yuan_shu","liu_biao","liu_zhang","meng_huo","ironlegion","neutral"};
            foreach (string faction in factions)
            {
                foreach (RtsBuildingType type in System.Enum.GetValues(typeof(RtsBuildingType)))
                {
                    string key = PrefKey(faction, type);
                    if (!PlayerPrefs.HasKey(key)) continue;
                    string value = PlayerPrefs.GetString(key, string.Empty);
                    int n;
                    // A stored "template_4" parses to 4, which is below 9, so the key is deleted;
                    // "template_9", "template_12" and non-numeric values such as "template_x" are
                    // kept. Once a pick is deleted, ResolveTemplateId falls back to the catalog
                    // choices.
                    if (value.StartsWith("template_", StringComparison.OrdinalIgnoreCase) && int.TryParse(value.Substring("template_".Length), out n) && n < 9)
                    { PlayerPrefs.DeleteKey(key); cleared++; }
                }
            }
            // The flag is set even when nothing was cleared.
            PlayerPrefs.SetInt(V191MigrationKey, 1);
            PlayerPrefs.Save();
            Debug.Log(string.Format("[BuildingTemplate V191] stale V7/V8 PlayerPrefs migration complete • cleared={0} • canonicalDefault=template_9", cleared));
        }

        public static string ResolveFactionCode(GameObject root, RtsTeam team)
        {
            // GetComponentInParent searches root and then its ancestors.
            FactionIdentity identity = root != null ? root.GetComponentInParent<FactionIdentity>() : null;
            // An identity of exactly "neutral" is treated like no identity and falls through to
            // the match slots.
            if (identity != null && !string.IsNullOrWhiteSpace(identity.FactionId) && identity.FactionId != "neutral")
                return identity.FactionId.Trim().ToLowerInvariant();
            // The default team maps to slot 0 and any other team to slot 1. If fewer slots are
            // active than that index needs, the result is "neutral".
            int idx = team != default(RtsTeam) ? 1 : 0;
            if (RtsMatchSetup.ActiveFactionSlots > idx) return RtsMatchSetup.GetFactionSlot(idx).ToString().ToLowerInvariant();
            return "neutral";
        }

        public static string ResolveTemplateId(RtsBuildingType type, string factionCode)
        {
            EnsureLoaded();
            string f = string.IsNullOrWhiteSpace(factionCode) ? "neutral" : factionCode.Trim().ToLowerInvariant();
            // Returns an empty string when nothing is stored, and FindOption returns null for a
            // blank id, so this step is skipped.
            string userId = PlayerPrefs.GetString(PrefKey(f, type), string.Empty);
            BuildingTemplateOptionV166 userOption = FindOption(type, userId);
            // A stored pick whose prefab does not load is ignored but stays stored.
            if (userOption != null && IsLoadable(userOption)) return userId;

            // The first enabled matching row in array order wins; later duplicates are never
            // reached, and ValidateCatalog reports them.
            foreach (FactionBuildingTemplateSelectionV166 s in data.factionSelections)
            {
                if (s == null || s.enabled == 0 || s.buildingType != (int)type) continue;
                if (!string.Equals(s.factionCode?.Trim(), f, StringComparison.OrdinalIgnoreCase)) continue;
                BuildingTemplateOptionV166 official = FindOption(type, s.templateId);
                if (official != null && IsLoadable(official)) return s.templateId;
            }

            BuildingTemplateTypeEntryV166 entry = FindType(type);
            // A type absent from the catalog yields an empty string.
            if (entry == null) return string.Empty;
            BuildingTemplateOptionV166 def = FindOption(type, entry.defaultTemplateId);
            if (def != null && IsLoadable(def)) return entry.defaultTemplateId;
            BuildingTemplateOptionV166 canonical9 = FindOption(type, "template_9");
            if (canonical9 != null && IsLoadable(canonical9)) return "template_9";
            // As a last resort, returns the first loadable option in array order, or an empty
            // string when none loads.
            if (entry.templates != null)
                foreach (BuildingTemplateOptionV166 o in entry.templates)
                    if (IsLoadable(o)) return o.id;
            return string.Empty;
        }

        public static string ResolveResourcePath(RtsBuildingType type, string factionCode)
        {
            EnsureLoaded();
            BuildingTemplateTypeEntryV166 entry = FindType(type);
            // Returns null both when the type has no catalog entry and when none of its options
            // loads.
            if (entry == null) return null;
            BuildingTemplateOptionV166 opt = FindOption(type, ResolveTemplateId(type, factionCode));
            if (IsLoadable(opt)) return opt.resourcePath;
            BuildingTemplateOptionV166 def = FindOption(type, entry.defaultTemplateId);
            if (IsLoadable(def)) return def.resourcePath;
            BuildingTemplateOptionV166 canonical9 = FindOption(type, "template_9");
            if (IsLoadable(canonical9)) return canonical9.resourcePath;
            if (entry.templates != null)
                foreach (BuildingTemplateOptionV166 o in entry.templates)
                    if (IsLoadable(o)) return o.resourcePath;
            return null;
        }

        public static BuildingTemplateOptionV166[] GetTemplates(RtsBuildingType type)
        {
            EnsureLoaded();
            // Returns the catalog's own array, so a caller that writes into it changes the loaded
            // catalog.
            return FindType(type)?.templates ?? Array.Empty<BuildingTemplateOptionV166>();
        }

        public static BuildingTemplateOptionV166 GetDefaultTemplate(RtsBuildingType type)
        {
            EnsureLoaded();
            BuildingTemplateTypeEntryV166 entry = FindType(type);
            // Unlike the resolve methods, this does not check whether the default's prefab loads.
            return entry == null ? null : FindOption(type, entry.defaultTemplateId);
        }

        /// <summary>
        /// Checks only catalog consistency, not whether prefabs load; an empty array means no issue
        /// was found.
        /// </summary>
        public static string[] ValidateCatalog()
        {
            EnsureLoaded();
            List<string> issues = new List<string>();
            foreach (RtsBuildingType type in Enum.GetValues(typeof(RtsBuildingType)))
            {
                BuildingTemplateTypeEntryV166 entry = FindType(type);
                if (entry == null) { issues.Add("Missing BuildingType entry: " + type); continue; }
                // The continue skips the per-option checks, because there are no options to check.
                if (entry.templates == null || entry.templates.Length == 0) { issues.Add("No templates: " + type); continue; }
                if (FindOption(type, entry.defaultTemplateId) == null) issues.Add("Missing default template '" + entry.defaultTemplateId + "': " + type);
                // Compares case-insensitively to match FindOption, so two ids that differ only in
                // case are reported as duplicates.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BuildingTemplateOptionV166 o in entry.templates)
                {
                    if (o == null || string.IsNullOrWhiteSpace(o.id)) { issues.Add("Blank template id: " + type); continue; }
                    if (!seen.Add(o.id)) issues.Add("Duplicate template id '" + o.id + "': " + type);
                    if (string.IsNullOrWhiteSpace(o.resourcePath)) issues.Add("Blank resource path: " + type + "/" + o.id);
                }
            }
            HashSet<string> factionSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FactionBuildingTemplateSelectionV166 s in data.factionSelections)
            {
                if (s == null || s.enabled == 0) continue;
                // Normalizes the faction the same way ResolveTemplateId does, so " Wei " with type
                // 3 becomes "wei/3".
                string key = (string.IsNullOrWhiteSpace(s.factionCode) ? "neutral" : s.factionCode.Trim().ToLowerInvariant()) + "/" + s.buildingType;
                if (!factionSeen.Add(key)) issues.Add("Duplicate faction template selection: " + key);
                // The template is looked up only when the number is a defined enum value, because
                // of the else-if.
                if (!Enum.IsDefined(typeof(RtsBuildingType), s.buildingType)) issues.Add("Unknown faction buildingType: " + key);
                else if (FindOption((RtsBuildingType)s.buildingType, s.templateId) == null) issues.Add("Missing faction template '" + s.templateId + "': " + key);
            }
            return issues.ToArray();
        }

        public static void SetFactionTemplate(string factionCode, RtsBuildingType type, string templateId, bool persist = true)
        {
            EnsureLoaded();
            string f = string.IsNullOrWhiteSpace(factionCode) ? "neutral" : factionCode.Trim().ToLowerInvariant();
            // Unknown ids are rejected before anything is written. Loadability is not checked, so
            // a stored id whose prefab does not load is later skipped by ResolveTemplateId.
            if (FindOption(type, templateId) == null) { Debug.LogWarning("[V166 BUILDING TEMPLATE] unknown template '" + templateId + "' for " + type); return; }
            // With persist false, the call only validates and logs; nothing is stored.
            if (persist) { PlayerPrefs.SetString(PrefKey(f, type), templateId); PlayerPrefs.Save(); }
            Debug.Log("[V166 BUILDING TEMPLATE] faction=" + f + " type=" + type + " template=" + templateId);
        }

        public static void ClearFactionTemplate(string factionCode, RtsBuildingType type)
        {
            // Does not load the catalog, so it works on the PlayerPrefs key alone.
            PlayerPrefs.DeleteKey(PrefKey(string.IsNullOrWhiteSpace(factionCode) ? "neutral" : factionCode.Trim().ToLowerInvariant(), type));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// faction must be non-null; the callers shown normalize it first.
        /// </summary>
        private static string PrefKey(string faction, RtsBuildingType type) { return PrefPrefix + faction.ToUpperInvariant() + "_" + ((int)type); }

        private static BuildingTemplateTypeEntryV166 FindType(RtsBuildingType type)
        {
            EnsureLoaded();
            foreach (BuildingTemplateTypeEntryV166 e in data.buildingTypes) if (e != null && e.buildingType == (int)type) return e;
            return null;
        }

        private static BuildingTemplateOptionV166 FindOption(RtsBuildingType type, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            BuildingTemplateTypeEntryV166 e = FindType(type);
            if (e == null || e.templates == null) return null;
            foreach (BuildingTemplateOptionV166 o in e.templates) if (o != null && string.Equals(o.id, id, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }


        /// <summary>
        /// Keyed by resource path, case-insensitively. False results are cached too, so a path that
        /// failed to load is not tried again until Reload clears the cache.
        /// </summary>
        private static readonly Dictionary<string, bool> loadableCacheV169 = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static bool IsLoadable(BuildingTemplateOptionV166 o)
        {
            if (o == null || string.IsNullOrWhiteSpace(o.resourcePath)) return false;
            bool value;
            if (loadableCacheV169.TryGetValue(o.resourcePath, out value)) return value;
            value = Resources.Load<GameObject>(o.resourcePath) != null;
            loadableCacheV169[o.resourcePath] = value;
            return value;
        }

        public static string BuildCatalogHealthSummaryV172()
        {
            EnsureLoaded();
            // Counts array slots, null entries included.
            int types = data?.buildingTypes?.Length ?? 0;
            int validDefaults = 0;
            int missingDefaults = 0;
            int templates = 0;
            if (data?.buildingTypes != null)
            {
                foreach (BuildingTemplateTypeEntryV166 entry in data.buildingTypes)
                {
                    if (entry == null) continue;
                    if (entry.templates != null) templates += entry.templates.Length;
                    BuildingTemplateOptionV166 option = FindOption((RtsBuildingType)entry.buildingType, entry.defaultTemplateId);
                    // A type whose default is absent or does not load counts as missing.
                    if (IsLoadable(option)) validDefaults++; else missingDefaults++;
                }
            }
            int enabledSelections = 0;
            if (data?.factionSelections != null)
                foreach (FactionBuildingTemplateSelectionV166 s in data.factionSelections) if (s != null && s.enabled != 0) enabledSelections++;
            return $"Building templates: types={types}, templates={templates}, validDefaults={validDefaults}, missingDefaults={missingDefaults}, enabledFactionSelections={enabledSelections}";
        }
    }
}
