/*
 * Declares the serializable data shapes for game content. One snapshot class groups many typed
 * record arrays and two version strings. A set of flat record classes covers resource layouts and
 * visuals, settings, buildings, siege, city defense, logistics, convoys, fortress starts and hero
 * offices. The classes hold only public fields and field initializers, with no behaviour. The
 * snapshot's arrays have no initializers and stay null until something assigns them. Many record
 * fields start from non-zero defaults, which remain in place whenever construction leaves those
 * fields unset.
 */
using System;using UnityEngine;
namespace RtsPrototype
{
    /// <summary>
    /// No array here has an initializer, so any table the data source does not assign is null, not
    /// empty. Code that reads a table needs to handle both null and a zero-length array.
    /// </summary>
    [Serializable] public sealed class ThreeKingdomsGameDataSnapshot
    {
        /// <summary>
        /// Two separate version strings, both null by default; this class neither compares nor
        /// checks them.
        /// </summary>
        public string schemaVersion,contentVersion;
        /// <summary>
        /// HeroUnitSpecialtyRecord, HeroOfficeDataRecord and CivilOfficeDataRecord are declared
        /// later in this file, and each has an int enabled that defaults to 1.
        /// </summary>
        public HeroDataRecord[] heroes;public HeroUnitSpecialtyRecord[] heroSpecialties;public HeroOfficeDataRecord[] heroOffices;public CivilOfficeDataRecord[] civilOffices;
        /// <summary>
        /// All four record types in this row are declared below, and each gives its int enabled a
        /// default of 1, not 0.
        /// </summary>
        public LogisticsRuleDataRecord[] logisticsRules;public SupplyConvoyRuleDataRecord[] supplyConvoyRules;public ConvoyEscortRuleDataRecord[] convoyEscortRules;public FortressStartRuleDataRecord[] fortressStartRules;
        public HeroDeploymentRuleDataRecord[] heroDeploymentRules;public HeroCorpsRuleDataRecord[] heroCorpsRules;public CorpsFormationRuleDataRecord[] corpsFormationRules;public MapSizePresetDataRecord[] mapSizePresets;
        public TerrainLandmarkDataRecord[] terrainLandmarks;public CapitalGateRuleDataRecord[] capitalGateRules;public UnitTypeDataRecord[] units;public FactionUnitCatalogDataRecord[] factionUnits;
        public HeroLevelCurveRecord[] heroLevels;public HeroSkillLevelRecord[] heroSkillLevels;public UnitUpgradeDataRecord[] unitUpgrades;public ArmyCommandRuleRecord[] armyCommandRules;
        public ArmyFormationDataRecord[] armyFormations;public FormationDataRecord[] formations;public HeroCommandRuleRecord[] commandRules;public BuildingMilitaryUpgradeRecord[] buildingUpgrades;
        /// <summary>
        /// CityDefenseRuleRecord, SiegeWarfareRuleRecord, SiegeEngineDataRecord and
        /// BuildingTypeDataRecord are declared below. The siege rules are plain key, description
        /// and float value triples.
        /// </summary>
        public CityDefenseRuleRecord[] cityDefenseRules;public SiegeWarfareRuleRecord[] siegeRules;public SiegeEngineDataRecord[] siegeEngines;public BuildingTypeDataRecord[] buildingTypes;
        /// <summary>
        /// settings, resourceLayouts and resourceVisuals use record types declared below. In those
        /// records, resource types and flags are stored as ints rather than enums or bools.
        /// </summary>
        public GameSettingDataRecord[] settings;public ResourceTypeDataRecord[] resourceTypes;public ResourceLayoutDataRecord[] resourceLayouts;public ResourceVisualDataRecord[] resourceVisuals;
        /// <summary>
        /// All four record types in this row are declared below, and their scale and size fields
        /// default to non-zero values.
        /// </summary>
        public UnitVisualAssetDataRecord[] unitVisualAssets;public BuildingVisualAssetDataRecord[] buildingVisualAssets;public GameObjectPlacementDataRecord[] objectPlacements;public SpriteVisualProfileDataRecord[] spriteVisualProfiles;
        public ResourceClusterProfileDataRecord[] resourceClusters;public ResourceSpawnRuleDataRecord[] resourceSpawnRules;public UnitDirectionVisualDataRecord[] unitDirectionVisuals;public UnitAnimationProfileDataRecord[] unitAnimationProfiles;
        public MapObjectAddressDataRecord[] objectAddresses;public VisualTestProfileDataRecord[] visualTestProfiles;public ResourceBiomeProfileDataRecord[] resourceBiomes;public MinimapResourceStyleDataRecord[] minimapResourceStyles;
        public UnitAnimationFrameDataRecord[] unitAnimationFrames;public FactionVisualOverrideDataRecord[] factionVisualOverrides;public ObjectRuntimePlacementRuleDataRecord[] objectRuntimePlacementRules;public VisualFallbackRuleDataRecord[] visualFallbackRules;
        public VisualLodRuleDataRecord[] visualLodRules;public VisualTestCaseDataRecord[] visualTestCases;public ResourceDepletionVisualDataRecord[] resourceDepletionVisuals;public ResourceZoneRuleDataRecord[] resourceZoneRules;
        public UnitStateVisualOverrideDataRecord[] unitStateVisualOverrides;public UnitSelectionVisualDataRecord[] unitSelectionVisuals;public BuildingConstructionVisualDataRecord[] buildingConstructionVisuals;public BuildingDamageVisualDataRecord[] buildingDamageVisuals;
        public FactionBannerVisualDataRecord[] factionBannerVisuals;public MinimapLayerRuleDataRecord[] minimapLayerRules;public VisualQualityPresetDataRecord[] visualQualityPresets;public VisualInspectorSettingDataRecord[] visualInspectorSettings;
        /// <summary>
        /// From this row to the end, the arrays are separate tables of visual and asset-authoring
        /// records. The snapshot does not link entries across tables, so any matching by code or id
        /// is left to the code that reads them.
        /// </summary>
        public ResourceHarvestFeedbackDataRecord[] resourceHarvestFeedbackProfiles;public ResourceRegrowthVisualDataRecord[] resourceRegrowthVisuals;public UnitShadowProfileDataRecord[] unitShadowProfiles;public FormationVisualSpacingDataRecord[] formationVisualSpacingRules;
        public BuildingPlacementPreviewStyleDataRecord[] buildingPlacementPreviewStyles;public BuildingConstructionFeedbackDataRecord[] buildingConstructionFeedbackProfiles;public FactionWorldMarkerProfileDataRecord[] factionWorldMarkerProfiles;public MinimapObjectIconStyleDataRecord[] minimapObjectIconStyles;
        public WorldObjectLabelProfileDataRecord[] worldObjectLabelProfiles;public VisualStressTestProfileDataRecord[] visualStressTestProfiles;public UnitAnimationTransitionProfileDataRecord[] unitAnimationTransitionProfiles;public SoftShadowProfileDataRecord[] softShadowProfiles;
        public FactionFlagProfileDataRecord[] factionFlagProfiles;public BuildingScaffoldProfileDataRecord[] buildingScaffoldProfiles;public BuildingDamageFxProfileDataRecord[] buildingDamageFxProfiles;public MinimapResourceIconProfileDataRecord[] minimapResourceIconProfiles;
        public VisualPreviewCatalogDataRecord[] visualPreviewCatalog;public AtlasUvAuditDataRecord[] atlasUvAudit;public FactionVisualThemeProfileDataRecord[] factionVisualThemeProfiles;public VisualShowcaseProfileDataRecord[] visualShowcaseProfiles;
        public UnitAuthoredSpriteFrameDataRecord[] unitAuthoredSpriteFrames;public UnitAnimationStateProfileDataRecord[] unitAnimationStateProfiles;public AtlasCellPreviewProfileDataRecord[] atlasCellPreviewProfiles;public BuildingFacadePreviewProfileDataRecord[] buildingFacadePreviewProfiles;
        public FactionFlagSpriteProfileDataRecord[] factionFlagSpriteProfiles;public BuildingParticleFxProfileDataRecord[] buildingParticleFxProfiles;public SoftShadowQualityProfileDataRecord[] softShadowQualityProfiles;public CameraVisualLodProfileDataRecord[] cameraVisualLodProfiles;
        public VisualRuntimeHealthRuleDataRecord[] visualRuntimeHealthRules;public VisualShowcaseScenarioDataRecord[] visualShowcaseScenarios;public UnitSpriteAuthoringSetDataRecord[] unitSpriteAuthoringSets;public UnitAnimationPackProfileDataRecord[] unitAnimationPackProfiles;
        public AtlasPreviewSettingDataRecord[] atlasPreviewSettings;public BuildingPreviewGalleryProfileDataRecord[] buildingPreviewGalleryProfiles;public FactionFlagRuntimeStyleDataRecord[] factionFlagRuntimeStyles;public ParticleBudgetProfileDataRecord[] particleBudgetProfiles;
        public ShadowRuntimeProfileDataRecord[] shadowRuntimeProfiles;public VisualLodRuntimeProfileDataRecord[] visualLodRuntimeProfiles;public VisualHealthRuntimeProfileDataRecord[] visualHealthRuntimeProfiles;public VisualTestArenaProfileDataRecord[] visualTestArenaProfiles;
        public UnitSpritePackCoverageDataRecord[] unitSpritePackCoverage;public UnitSpriteActivationCheckDataRecord[] unitSpriteActivationChecks;public UnitFrameSequencePreviewDataRecord[] unitFrameSequencePreviews;public UnitStateFallbackProfileDataRecord[] unitStateFallbackProfiles;
        public UnitAnimationTimingOverrideDataRecord[] unitAnimationTimingOverrides;public BuildingFacadeAuthoringSetDataRecord[] buildingFacadeAuthoringSets;public FactionFlagAssetSetDataRecord[] factionFlagAssetSets;public VisualAssetActivationQueueDataRecord[] visualAssetActivationQueue;
        public VisualAuthoringAuditLogDataRecord[] visualAuthoringAuditLog;public VisualAuthoringDashboardProfileDataRecord[] visualAuthoringDashboardProfiles;public VisualSourceAssetRegistryDataRecord[] visualSourceAssetRegistry;public SpriteImportBatchDataRecord[] spriteImportBatches;
        public SpriteFrameQualityAuditDataRecord[] spriteFrameQualityAudit;public SpritePackVersionDataRecord[] spritePackVersions;public VisualActivationDecisionDataRecord[] visualActivationDecisions;public VisualPackRollbackPointDataRecord[] visualPackRollbackPoints;
        /// <summary>
        /// Last row of tables. Like every other array field here, these start as null.
        /// </summary>
        public BuildingFacadeAssetPackDataRecord[] buildingFacadeAssetPacks;public FactionFlagAssetPackDataRecord[] factionFlagAssetPacks;public VisualAssetReadinessSummaryDataRecord[] visualAssetReadinessSummary;public VisualAuthoringCenterProfileDataRecord[] visualAuthoringCenterProfiles;
    }
    /// <summary>
    /// resourceType is a plain int, so a value that matches no enum member is kept as it is. The
    /// scale fields default to 1, while position, capacity and id default to 0.
    /// </summary>
    [Serializable] public sealed class ResourceLayoutDataRecord{public int id;public string layoutCode;public string nodeCode;public int resourceType;public string displayName;public float posX,posY,posZ;public int capacity;public string clusterCode;public float scaleX=1f,scaleY=1f,scaleZ=1f;}
    /// <summary>
    /// billboard is an int defaulting to 1, not a bool. worldHeight and pickerWidth default to 0,
    /// and tintHex defaults to null.
    /// </summary>
    [Serializable] public sealed class ResourceVisualDataRecord{public int resourceType;public string spriteKey,fallbackStyle;public float worldHeight,pickerWidth;public string tintHex;public int billboard=1;}
    /// <summary>
    /// atlasColumns and atlasRows default to 1, while atlasColumn and atlasRow default to 0. A
    /// record that leaves all four unset describes a 1 by 1 grid with its only cell selected.
    /// </summary>
    [Serializable] public sealed class UnitVisualAssetDataRecord{public int roleId,factionId,atlasColumns=1,atlasRows=1,atlasColumn,atlasRow;public string spriteKey,atlasKey,renderMode,notes;public float worldWidth,worldHeight,centerHeight;}
    /// <summary>
    /// The footprint defaults to 3 by 3, illustrationScale to 1 and groundOffset to 0.05.
    /// hideProceduralRenderer is an int that defaults to 0.
    /// </summary>
    [Serializable] public sealed class BuildingVisualAssetDataRecord{public int buildingType,factionId,hideProceduralRenderer;public string spriteKey,previewKey,renderMode,notes;public float worldHeight,footprintX=3f,footprintZ=3f,illustrationScale=1f,groundOffset=.05f;}
    /// <summary>
    /// dataJson is kept as a raw string, and nothing in this class parses it. The scale fields
    /// default to 1 and rotY to 0.
    /// </summary>
    [Serializable] public sealed class GameObjectPlacementDataRecord{public int id;public string mapCode,objectKind,objectCode,displayName;public float posX,posY,posZ,rotY,scaleX=1f,scaleY=1f,scaleZ=1f;public string dataJson;}
    /// <summary>
    /// Every float here, pixelsPerUnit included, defaults to 0. The environment catalog passes a
    /// literal 64 to LoadCell and does not read this field.
    /// </summary>
    [Serializable] public sealed class SpriteVisualProfileDataRecord{public string profileCode,displayName,renderMode,billboardMode,shadowMode,depthMode,description;public float pixelsPerUnit,groundClearance,lodDistance;}
    /// <summary>
    /// value and defaultValue are strings whose type is named by valueType, while minValue and
    /// maxValue are floats. serverAuthoritative defaults to 1 and requiresRestart to 0.
    /// </summary>
    [Serializable] public sealed class GameSettingDataRecord{public string key,category,valueType,value,defaultValue,description;public float minValue,maxValue;public int requiresRestart,serverAuthoritative=1;}
    /// <summary>
    /// The costs and requiredAge are ints and baseHealth is a float; none of them has a non-zero
    /// default.
    /// </summary>
    [Serializable] public sealed class BuildingTypeDataRecord{public int buildingType,requiredAge,foodCost,woodCost,goldCost;public string code,name,category,description,iconKey;public float baseHealth;}
    /// <summary>
    /// mode is a plain int, and trainingSeconds defaults to 0.
    /// </summary>
    [Serializable] public sealed class SiegeEngineDataRecord{public int mode,woodCost,goldCost,requiredAge,requiredWorkshopLevel;public string code,name,description;public float trainingSeconds;}
    [Serializable] public sealed class SiegeWarfareRuleRecord{public string key,description;public float value;}
    /// <summary>
    /// Both multipliers default to 1, alarmDurationSeconds to 12, gateReactionSeconds to 0.25 and
    /// autoEvacuateWorkers to 6. factionId defaults to 0.
    /// </summary>
    [Serializable] public sealed class CityDefenseRuleRecord{public string description;public float defensiveDamageMultiplier=1f,garrisonPowerMultiplier=1f,alarmDurationSeconds=12f,gateReactionSeconds=.25f;public int factionId,autoEvacuateWorkers=6;}
    /// <summary>
    /// hpMultiplier and attackIntervalMultiplier default to 1, while rangeBonus, damageBonus and
    /// all the int fields default to 0.
    /// </summary>
    [Serializable] public sealed class BuildingMilitaryUpgradeRecord{public int buildingType,level,garrisonCapacity,woodCost,goldCost;public float rangeBonus,damageBonus,hpMultiplier=1f,attackIntervalMultiplier=1f;}
    /// <summary>
    /// The internal stock defaults (420 food, 480 wood, 300 gold) are lower than the contested ones
    /// (1700, 1900, 1500). fortressHalfSize defaults to 14, so a full side of 28 follows from the
    /// name.
    /// </summary>
    [Serializable] public sealed class FortressStartRuleDataRecord{public string ruleCode,name,description;public float fortressHalfSize=14f;public int internalFood=420,internalWood=480,internalGold=300,contestedFood=1700,contestedWood=1900,contestedGold=1500,enabled=1;}
    /// <summary>
    /// maxEscorts defaults to 8. The radius defaults are 5 for follow, 14 for scan, 18 for ambush
    /// warning and 10 for raid, and enemyRaidInterval defaults to 4.
    /// </summary>
    [Serializable] public sealed class ConvoyEscortRuleDataRecord{public string ruleCode,name,description;public int maxEscorts=8;public float escortFollowRadius=5f,escortScanRadius=14f,cavalryCommandBonus=.15f,ambushWarningRadius=18f,enemyRaidRadius=10f,enemyRaidInterval=4f;public int enabled=1;}
    /// <summary>
    /// Example of the defaults: a dispatch costs 30 food for a payload of 80. moveSpeed defaults to
    /// 3.2 and cavalryRaidMultiplier to 1.35.
    /// </summary>
    [Serializable] public sealed class SupplyConvoyRuleDataRecord{public string ruleCode,name,description;public int dispatchFoodCost=30,payload=80,enabled=1;public float moveSpeed=3.2f,escortRadius=8f,deliveryRadius=7f,deliverySupplyRadius=24f,deliveryDuration=50f,cavalryRaidMultiplier=1.35f;}
    /// <summary>
    /// The supplied multipliers default just above 1 (1.03) and the unsupplied ones below 1 (0.92
    /// for damage, 0.9 for speed). foodCostPerUnit defaults to 0.08 and supplyTickSeconds to 8.
    /// </summary>
    [Serializable] public sealed class LogisticsRuleDataRecord{public string ruleCode,name,description;public float baseRadius=18f,granaryRadiusBonus=9f,stableRadiusBonus=6f,supplyTickSeconds=8f,foodCostPerUnit=.08f,suppliedDamageMultiplier=1.03f,suppliedArmorBonus=.25f,suppliedSpeedMultiplier=1.03f,unsuppliedDamageMultiplier=.92f,unsuppliedSpeedMultiplier=.9f;public int enabled=1;}
    /// <summary>
    /// efficiencyPerPoint defaults to 0.002, tickSeconds to 30 and flatBonus to 0.
    /// </summary>
    [Serializable] public sealed class CivilOfficeDataRecord{public string officeCode,name,preferredStat,economyType,description;public float flatBonus,efficiencyPerPoint=.002f,tickSeconds=30f;public int enabled=1;}
    /// <summary>
    /// wing defaults to -1, not 0, and the two multipliers default to 1, while capacityBonus and
    /// armorBonus default to 0.
    /// </summary>
    [Serializable] public sealed class HeroOfficeDataRecord{public string officeCode,name,preferredSpecialty,description;public int capacityBonus;public float armorBonus,commandMultiplier=1f,attackMultiplier=1f;public int wing=-1,enabled=1;}
    /// <summary>
    /// effectiveness defaults to 1 and commandCapacityBonus to 0; heroId is an int with no default
    /// other than 0.
    /// </summary>
    [Serializable] public sealed class HeroUnitSpecialtyRecord{public int heroId,commandCapacityBonus;public string specialty,description;public float effectiveness=1f;public int enabled=1;}
}
