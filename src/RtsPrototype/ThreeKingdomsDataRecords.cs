using System;
namespace RtsPrototype
{
    // Element types of the ThreeKingdomsGameDataSnapshot arrays that are not declared in
    // ThreeKingdomsV200Models.cs or DataConfigAssets.cs, in the order of the snapshot's fields.
    // Each record holds the fields that the game reads, under the names the data file uses: the
    // older tables are camelCase, the later visual tables snake_case. Ids, enum values and flags
    // are ints (a flag is on when non-zero), colours are hex strings. No field has a default, so
    // a field missing from the JSON reads as 0 or null. A table that the game only hands out or
    // counts, without reading a field of its rows, is an empty record.
    [Serializable] public sealed class ResourceTypeDataRecord{}
    [Serializable] public sealed class ResourceClusterProfileDataRecord{public string clusterCode;}
    [Serializable] public sealed class ResourceSpawnRuleDataRecord{public int resourceType;}
    [Serializable] public sealed class UnitDirectionVisualDataRecord{public int roleId,factionId,atlasColumn,atlasRow,atlasColumns,atlasRows,flipX;public string direction;}
    [Serializable] public sealed class UnitAnimationProfileDataRecord{public int roleId,factionId;}
    [Serializable] public sealed class MapObjectAddressDataRecord{}
    [Serializable] public sealed class VisualTestProfileDataRecord{}
    /// <summary>
    /// resourceTypes is a comma-separated list of ResourceType ids, such as "1,12".
    /// </summary>
    [Serializable] public sealed class ResourceBiomeProfileDataRecord{public string resourceTypes;}
    [Serializable] public sealed class MinimapResourceStyleDataRecord{public int resourceType,visible;public string colorHex;public float dotSize;}
    /// <summary>
    /// Also built in code from a UnitAuthoredSpriteFrameDataRecord, whose frame_order becomes
    /// frameIndex; duration is in seconds.
    /// </summary>
    [Serializable] public sealed class UnitAnimationFrameDataRecord{public int roleId,factionId,frameIndex,atlasColumn,atlasRow,atlasColumns,atlasRows;public string state,direction;public float duration;}
    [Serializable] public sealed class FactionVisualOverrideDataRecord{public int factionId;public string unitTintHex;public float tintStrength;}
    [Serializable] public sealed class ObjectRuntimePlacementRuleDataRecord{public string mapCode,objectKind,objectCode;}
    [Serializable] public sealed class VisualFallbackRuleDataRecord{public string assetKind;}
    [Serializable] public sealed class VisualLodRuleDataRecord{public string assetKind;public float farDistance,farScale;}
    [Serializable] public sealed class VisualTestCaseDataRecord{}
    [Serializable] public sealed class ResourceDepletionVisualDataRecord{public int resource_type;public float rich_threshold,low_threshold,rich_scale,normal_scale,low_scale;public string rich_tint_hex,low_tint_hex;}
    [Serializable] public sealed class ResourceZoneRuleDataRecord{public int resource_type;public string zone_code;}
    /// <summary>
    /// sorting_offset is an int because it is compared with a renderer's integer sorting order.
    /// </summary>
    [Serializable] public sealed class UnitStateVisualOverrideDataRecord{public int role_id,faction_id,sorting_offset;public string state,tint_hex;}
    [Serializable] public sealed class UnitSelectionVisualDataRecord{public int faction_id;public string ring_hex;public float ring_size,selected_alpha;}
    /// <summary>
    /// A band covers progress from min_progress up to, but not including, max_progress.
    /// </summary>
    [Serializable] public sealed class BuildingConstructionVisualDataRecord{public float min_progress,max_progress,scale_multiplier;public string tint_hex;}
    [Serializable] public sealed class BuildingDamageVisualDataRecord{public float min_health_ratio,max_health_ratio,scale_multiplier;public string tint_hex;}
    [Serializable] public sealed class FactionBannerVisualDataRecord{public int faction_id;}
    [Serializable] public sealed class MinimapLayerRuleDataRecord{public string layer_code;}
    [Serializable] public sealed class VisualQualityPresetDataRecord{public string preset_code;}
    [Serializable] public sealed class VisualInspectorSettingDataRecord{}
    [Serializable] public sealed class ResourceHarvestFeedbackDataRecord{public int resource_type,show_floating_text;public string text_color_hex;}
    [Serializable] public sealed class ResourceRegrowthVisualDataRecord{public int resource_type;}
    [Serializable] public sealed class UnitShadowProfileDataRecord{public int faction_id;}
    [Serializable] public sealed class FormationVisualSpacingDataRecord{public int formation_type;public float spacing_multiplier;}
    [Serializable] public sealed class BuildingPlacementPreviewStyleDataRecord{public int building_type;public string valid_hex,invalid_hex,range_hex;public float preview_alpha,footprint_alpha;}
    /// <summary>
    /// stage_code is one of "foundation", "frame", "finishing" and "complete".
    /// </summary>
    [Serializable] public sealed class BuildingConstructionFeedbackDataRecord{public string stage_code;}
    [Serializable] public sealed class FactionWorldMarkerProfileDataRecord{public int faction_id;}
    [Serializable] public sealed class MinimapObjectIconStyleDataRecord{public string object_kind,player_hex,enemy_hex,neutral_hex;public float dot_size;}
    [Serializable] public sealed class WorldObjectLabelProfileDataRecord{public string object_kind;}
    [Serializable] public sealed class VisualStressTestProfileDataRecord{public string profile_code;}
    [Serializable] public sealed class UnitAnimationTransitionProfileDataRecord{public int role_id,faction_id,loop;public string state;public float frame_rate;}
    [Serializable] public sealed class SoftShadowProfileDataRecord{public string object_kind;}
    [Serializable] public sealed class FactionFlagProfileDataRecord{public int faction_id;}
    [Serializable] public sealed class BuildingScaffoldProfileDataRecord{public float min_progress,max_progress;}
    [Serializable] public sealed class BuildingDamageFxProfileDataRecord{public float min_health_ratio,max_health_ratio;}
    [Serializable] public sealed class MinimapResourceIconProfileDataRecord{public int resource_type;public string icon_shape;public float size_multiplier;}
    [Serializable] public sealed class VisualPreviewCatalogDataRecord{}
    [Serializable] public sealed class AtlasUvAuditDataRecord{}
    [Serializable] public sealed class FactionVisualThemeProfileDataRecord{public int faction_id;public string primary_hex;public float unit_tint_strength;}
    [Serializable] public sealed class VisualShowcaseProfileDataRecord{}
    /// <summary>
    /// Only rows with authored set are used.
    /// </summary>
    [Serializable] public sealed class UnitAuthoredSpriteFrameDataRecord{public int role_id,faction_id,frame_order,atlas_column,atlas_row,atlas_columns,atlas_rows,authored;public string state,direction;public float duration;}
    [Serializable] public sealed class UnitAnimationStateProfileDataRecord{public string state;public float enter_speed;}
    [Serializable] public sealed class AtlasCellPreviewProfileDataRecord{}
    [Serializable] public sealed class BuildingFacadePreviewProfileDataRecord{public int building_type,faction_id;}
    [Serializable] public sealed class FactionFlagSpriteProfileDataRecord{public int faction_id;}
    [Serializable] public sealed class BuildingParticleFxProfileDataRecord{public float min_health_ratio,max_health_ratio;}
    [Serializable] public sealed class SoftShadowQualityProfileDataRecord{public string preset_code;}
    [Serializable] public sealed class CameraVisualLodProfileDataRecord{public string preset_code;}
    [Serializable] public sealed class VisualRuntimeHealthRuleDataRecord{}
    [Serializable] public sealed class VisualShowcaseScenarioDataRecord{}
    /// <summary>
    /// A set is usable when active is set and status is "ready".
    /// </summary>
    [Serializable] public sealed class UnitSpriteAuthoringSetDataRecord{public int role_id,faction_id,active;public string set_code,status;}
    [Serializable] public sealed class UnitAnimationPackProfileDataRecord{public int role_id,faction_id,authored_only,fallback_to_safe;}
    [Serializable] public sealed class AtlasPreviewSettingDataRecord{}
    [Serializable] public sealed class BuildingPreviewGalleryProfileDataRecord{}
    [Serializable] public sealed class FactionFlagRuntimeStyleDataRecord{public int faction_id;}
    [Serializable] public sealed class ParticleBudgetProfileDataRecord{public string preset_code;}
    [Serializable] public sealed class ShadowRuntimeProfileDataRecord{public string preset_code;}
    [Serializable] public sealed class VisualLodRuntimeProfileDataRecord{public string preset_code;}
    [Serializable] public sealed class VisualHealthRuntimeProfileDataRecord{}
    [Serializable] public sealed class VisualTestArenaProfileDataRecord{}
    [Serializable] public sealed class UnitSpritePackCoverageDataRecord{public int role_id,faction_id;}
    [Serializable] public sealed class UnitSpriteActivationCheckDataRecord{public string set_code;public int can_activate;}
    [Serializable] public sealed class UnitFrameSequencePreviewDataRecord{}
    [Serializable] public sealed class UnitStateFallbackProfileDataRecord{public int role_id,faction_id;public string state;}
    [Serializable] public sealed class UnitAnimationTimingOverrideDataRecord{public int role_id,faction_id;public string state;}
    [Serializable] public sealed class BuildingFacadeAuthoringSetDataRecord{}
    [Serializable] public sealed class FactionFlagAssetSetDataRecord{}
    /// <summary>
    /// current_status "pending" marks an asset still waiting in the queue.
    /// </summary>
    [Serializable] public sealed class VisualAssetActivationQueueDataRecord{public string current_status;}
    [Serializable] public sealed class VisualAuthoringAuditLogDataRecord{}
    [Serializable] public sealed class VisualAuthoringDashboardProfileDataRecord{}
    [Serializable] public sealed class VisualSourceAssetRegistryDataRecord{}
    [Serializable] public sealed class SpriteImportBatchDataRecord{}
    [Serializable] public sealed class SpriteFrameQualityAuditDataRecord{}
    [Serializable] public sealed class SpritePackVersionDataRecord{}
    [Serializable] public sealed class VisualActivationDecisionDataRecord{}
    [Serializable] public sealed class VisualPackRollbackPointDataRecord{}
    [Serializable] public sealed class BuildingFacadeAssetPackDataRecord{}
    [Serializable] public sealed class FactionFlagAssetPackDataRecord{}
    /// <summary>
    /// ready is non-zero for an asset ready to use and 0 for a blocked one.
    /// </summary>
    [Serializable] public sealed class VisualAssetReadinessSummaryDataRecord{public int ready;}
    [Serializable] public sealed class VisualAuthoringCenterProfileDataRecord{}
}
