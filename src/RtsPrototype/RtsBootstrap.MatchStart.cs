/*
 * Builds a match at startup. BuildWorld adds the controllers to the bootstrap object and
 * initializes each with shared references such as economy, selection, camera, match and gameFlow,
 * then starts the BuildNavigationAndSpawn coroutine. That coroutine waits for faction confirmation
 * and then either sets up multi-map runtime or generates a single-plane world. It then prepares
 * navigation, spawns starting armies, starts the match and stores a JSON snapshot of the save
 * data. EnsureModeSpecificRuntime adds visual and multi-map components only after the faction is
 * confirmed, and only where none already exists in the scene. The remaining helpers build unit
 * stat assets from table data, and fortresses and convoys from primitives.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
public sealed partial class RtsBootstrap : MonoBehaviour
{
    /// <summary>
    /// Only reports and changes nothing: outside multi-map mode it returns at once, otherwise it
    /// counts every object of ten controller types, inactive ones included, and logs the total.
    /// </summary>
    private static void AuditLegacyCentralControllerStateV147Hotfix1()
    {
        if (!RtsMatchSetup.IsMultiMapMode) return;
        int remain=0;
        remain+=Object.FindObjectsByType<WorldRegionController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<StrategicSettlementController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<StrategicNodeSovereigntyController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<GovernmentOfficeCompoundController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<CapitalDepotIndustryController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<TradeRouteInfrastructureController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<TerrainLogisticsRouteController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<RiverLogisticsController>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<RtsRegionalMapIdentityV16>(FindObjectsInactive.Include).Length;
        remain+=Object.FindObjectsByType<RtsMultiMapPhysicalGateV6>(FindObjectsInactive.Include).Length;
        Debug.Log("[CENTRAL V147 HOTFIX1 CONTROLLER AUDIT] remainingBlacklisted="+remain+" • expected=0 • V48.1-V48.5 audited: no blacklist AddComponent paths");
    }
/// <summary>
/// Each table field replaces the matching argument only when it is greater than zero. A zero or
/// negative table value falls back to the argument, or for stoppingDistance, selectionRadius and
/// aggroRange keeps the asset's own default. Example: record.maxHealth 0 with health 120 gives
/// maxHealth 120.
/// </summary>
static RtsUnitData CreateUnitData(RtsUnitRole role, float health, float speed, float damage, float range, float cooldown, bool projectile)
    {
        RtsUnitData data = ScriptableObject.CreateInstance<RtsUnitData>();
        data.name = role + " Data";
        data.role = role;
        UnitTypeDataRecord record = ThreeKingdomsGameData.GetUnit(role);
        if (record != null)
        {
            data.maxHealth=record.maxHealth>0f?record.maxHealth:health;
            data.moveSpeed=record.moveSpeed>0f?record.moveSpeed:speed;
            data.stoppingDistance=record.stoppingDistance>0f?record.stoppingDistance:data.stoppingDistance;
            data.selectionRadius=record.selectionRadius>0f?record.selectionRadius:data.selectionRadius;
            data.attackDamage=record.attackDamage>0f?record.attackDamage:damage;
            data.attackRange=record.attackRange>0f?record.attackRange:range;
            data.attackCooldown=record.attackCooldown>0f?record.attackCooldown:cooldown;
            data.aggroRange=record.aggroRange>0f?record.aggroRange:data.aggroRange;
            // With a record present, the projectile argument is ignored; any nonzero table value
            // means a projectile unit.
            data.usesProjectile=record.usesProjectile!=0;
            data.projectileSpeed=record.projectileSpeed>0f?record.projectileSpeed:13f;
            // Armor is copied without the greater-than-zero test, so a table value of zero is kept
            // as zero.
            data.armor=record.armor;
        }
        else
        {
            // Without a table record, armor, stoppingDistance, selectionRadius and aggroRange stay
            // at the asset's defaults.
            data.maxHealth=health; data.moveSpeed=speed; data.attackDamage=damage; data.attackRange=range; data.attackCooldown=cooldown; data.usesProjectile=projectile; data.projectileSpeed=13f;
        }
        // Global multipliers apply after either branch. Health and speed are clamped to at least
        // 0.01, so neither can reach zero, while damage may be zero. Each call builds a fresh
        // instance, so scaling never compounds. Example: health multiplier 1.5 on maxHealth 100
        // gives 150.
        float healthMul=Mathf.Max(0.01f,ThreeKingdomsGameData.GetSettingFloat("combat.global_health_multiplier",1f)); float damageMul=Mathf.Max(0f,ThreeKingdomsGameData.GetSettingFloat("combat.global_damage_multiplier",1f)); float speedMul=Mathf.Max(0.01f,ThreeKingdomsGameData.GetSettingFloat("combat.global_speed_multiplier",1f)); data.maxHealth*=healthMul; data.attackDamage*=damageMul; data.moveSpeed*=speedMul;
        return data;
    }

    /// <summary>
    /// The order of steps carries dependencies: economy exists before faction, age, technology and
    /// peaceful-test setup; selection exists before the strategic map, abilities, placement and
    /// panels; match exists before scenario, campaign events, victory and summary. Work that needs
    /// confirmation, navigation or spawned units is left to the coroutine started at the end.
    /// </summary>
    private void BuildWorld()
    {
         campaignProgression=gameObject.AddComponent<CampaignProgressionController>();
        gameFlow=gameObject.AddComponent<GameFlowController>();statistics=gameObject.AddComponent<GameStatistics>();gameObject.AddComponent<GameEventLog>();
        // Both UI managers get their own GameObjects and are created only when none is found, so
        // instances already in the scene are reused.
        if(FindAnyObjectByType<RtsUiWindowManager>()==null)new GameObject("RTS UI Window Manager").AddComponent<RtsUiWindowManager>();
        if(FindAnyObjectByType<RtsQPanelSettingsV1>()==null)new GameObject("RTS Q Panel Settings").AddComponent<RtsQPanelSettingsV1>();
        Light sun = CreateLighting();
        // The day/night controller is initialized with the light returned by CreateLighting.
        dayNight = gameObject.AddComponent<DayNightController>(); dayNight.Initialize(sun);
        ThreeKingdomsMapController.ApplySavedPreset();
        // The map controller is added only when none exists; the saved preset is applied just
        // before, through a static call.
        if(FindAnyObjectByType<ThreeKingdomsMapController>()==null) new GameObject("Three Kingdoms Map Controller").AddComponent<ThreeKingdomsMapController>();
        // Physical V58/V59/V60 scenes are the authoritative multi-map pipeline.
        // The legacy CreateGroundAndObstacles() path generates a second, clearly separate,
        // one-plane map with crossroad stone walls; it must not run in MultiMap boot.
        if(!HasPhysicalBattlefieldsV60())CreateGroundAndObstacles();else Debug.Log("[PhysicalMultiMap V60] physical scenes detected • skip legacy runtime terrain/world generation");
        Camera camera = CreateCamera();
        if(FindAnyObjectByType<RtsMusicController>()==null)gameObject.AddComponent<RtsMusicController>();
        // The economy is set to match-start values before any controller takes a reference to it.
        economy = gameObject.AddComponent<PlayerEconomy>(); economy.ConfigureMatchStart();
        faction = gameObject.AddComponent<FactionController>(); faction.Initialize(economy);
        ageProgression=gameObject.AddComponent<AgeProgressionController>();
        ageProgression.Initialize(economy);
        // The starting age is restored only after Initialize has linked the controller to the
        // economy.
        ageProgression.Restore(RtsMatchSetup.StartingAge);
        peacefulTest=gameObject.AddComponent<PeacefulTestController>();
        peacefulTest.Initialize(economy,gameFlow,ageProgression);
        // The technology controller gets an array of sixteen unit data fields as they stand at
        // this moment. The agricultural technology controller is added and initialized inline
        // without keeping a reference.
        technology=gameObject.AddComponent<TechnologyController>();technology.Initialize(economy,new[]{workerData,swordsmanData,archerData,cavalryData,scoutData,healerData,pikemanData,crossbowData,playerSiegeData,royalGuardData,ironJuggernautData,longbowRangerData,steppeLancerData,femaleSwordsmanData,femalePikemanData,femaleArcherData});gameObject.AddComponent<WorkerAgriculturalTechnologyController>().Initialize(economy);
        RtsSelectionController selection = gameObject.AddComponent<RtsSelectionController>();selection.Initialize(camera,economy);gameObject.AddComponent<StrategicMapController>().Initialize(selection,economy,camera.GetComponent<RtsCameraController>());
                // Central inheritance:
        // Real MultiMap is one physical route/settlement/ownership simulation.
        // No second activation/settlement/resource/route/siege/window system is allowed.
        if(RtsMatchSetup.IsMultiMapMode)
        {
            // In multi-map mode worldRegions stays null, and later uses such as
            // CaptureInitialHomeRegion go through null checks.
            worldRegions=null;
            Debug.Log("[CENTRAL V147] WorldRegionController DISABLED • no legacy crossroads/obstacles/portals/patrols");
        }
        else worldRegions=gameObject.AddComponent<WorldRegionController>();
        if(worldRegions!=null)
            worldRegions.Initialize(this,selection,camera.GetComponent<RtsCameraController>());
        else
            Debug.Log("[CENTRAL V147 HOTFIX1] WorldRegionController initialize skipped safely • no NullReferenceException");
        UnitAbilityController abilityController=gameObject.AddComponent<UnitAbilityController>();abilityController.Initialize(selection,camera);
        heroController=gameObject.AddComponent<HeroController>(); heroController.Initialize(this,faction);
        gameObject.AddComponent<HeroCorpsController>();
        heroArmyController=gameObject.AddComponent<HeroArmyController>(); heroArmyController.Initialize(selection,heroController,faction);
        diplomacy=gameObject.AddComponent<DiplomacyController>(); diplomacy.Initialize(economy);
        quests=gameObject.AddComponent<QuestController>(); quests.Initialize(economy,diplomacy,statistics,gameFlow);
        neutralCamps=gameObject.AddComponent<NeutralCampController>(); neutralCamps.Initialize(this,economy);
        BuildingPlacementController placement = gameObject.AddComponent<BuildingPlacementController>();placement.Initialize(camera,economy,selection,this);
        gameObject.AddComponent<RtsTopNotification>(); gameObject.AddComponent<WorkerBuildMenuOverlay>().Initialize(selection,placement); gameObject.AddComponent<HoverTargetInfoPanel>().Initialize(camera);
        // The match controller is only added here; StartMatch runs at the end of the coroutine,
        // once the armies exist.
        match = gameObject.AddComponent<RtsMatchController>();
        scenario=gameObject.AddComponent<ScenarioObjectiveController>(); scenario.Initialize(economy,ageProgression,neutralCamps,diplomacy,statistics,match,gameFlow);
        campaignEvents=gameObject.AddComponent<CampaignEventController>(); campaignEvents.Initialize(this,economy,scenario,match,gameFlow);
        victoryConditions=gameObject.AddComponent<VictoryConditionController>(); victoryConditions.Initialize(match);
        // The enemy AI is added without initialization, because its stronghold is created later in
        // the coroutine; in physical scenes it is disabled instead.
        enemyAi = gameObject.AddComponent<EnemyAiController>();
        saveController = gameObject.AddComponent<GameSaveController>(); saveController.Initialize(this);
        gameObject.AddComponent<FogOfWarController>();
        RtsMinimap minimap = gameObject.AddComponent<RtsMinimap>();RtsCameraController worldCamera=camera.GetComponent<RtsCameraController>();minimap.Initialize(worldCamera);
        RtsMainCommandPanel commandPanel = gameObject.AddComponent<RtsMainCommandPanel>();commandPanel.Initialize(selection,economy,placement,worldCamera,technology);
        RtsSelectionContextPanel contextPanel=gameObject.AddComponent<RtsSelectionContextPanel>();contextPanel.Initialize(selection,worldCamera);
        RtsControlGroupBar controlGroupBar=gameObject.AddComponent<RtsControlGroupBar>();controlGroupBar.Initialize(selection);
        gameObject.AddComponent<RtsMapMoveV65>().Initialize(selection);
        RtsHud rtsHud=gameObject.AddComponent<RtsHud>();
        rtsHud.Initialize(selection,economy,placement,match,enemyAi,saveController,technology,gameFlow,statistics,dayNight,abilityController,worldCamera);
        // In multi-map mode a PlayerPrefs key is written and saved to disk immediately.
        gameObject.AddComponent<MatchSummaryController>().Initialize(match,this,statistics); if(RtsMatchSetup.IsMultiMapMode){Debug.Log("[MatchMode] MultiMap boot confirmed by RtsBootstrap.");PlayerPrefs.SetInt("RTS.Match.MultiMapBootReady",0);PlayerPrefs.Save();}
        // BuildWorld returns before navigation and spawning finish; they proceed across later
        // frames.
        StartCoroutine(BuildNavigationAndSpawn());
    }

    /// <summary>
    /// Requests made before the faction is confirmed are rejected with a warning.
    /// NavigationReadyForGameplay is cleared here and set again only when BuildNavigationAndSpawn
    /// samples the NavMesh.
    /// </summary>
    public void OnFactionConfirmedStartMatch()
    {
        if(faction==null || !faction.IsConfirmed)
        {
            Debug.LogWarning("[MatchLifecycle] Runtime start request rejected • faction not confirmed.");
            return;
        }
        NavigationReadyForGameplay=false;
        Debug.Log("[MatchLifecycle] START GATE OPEN • KHỞI BINH is authoritative • gameplay/MultiMap may initialize");
        EnsureModeSpecificRuntime();
    }

    /// <summary>
    /// Calling this more than once does no harm: each component is added only when
    /// FindAnyObjectByType finds none anywhere in the scene. OnFactionConfirmedStartMatch and the
    /// coroutine both call it. It defers quietly until the faction is confirmed.
    /// </summary>
    public void EnsureModeSpecificRuntime()
    {
        if(faction==null || !faction.IsConfirmed)
        {
            Debug.Log("[MatchLifecycle] MultiMap runtime deferred • waiting for KHỞI BINH");
            return;
        }
        Debug.Log("[MatchMode] EnsureModeSpecificRuntime AFTER KHỞI BINH • mode="+RtsMatchSetup.GameMode+" • multi="+RtsMatchSetup.IsMultiMapMode);
        // These seven visual components are ensured in every game mode, before the multi-map
        // check.
        if(FindAnyObjectByType<RtsDataDrivenVisualControllerV19>()==null)gameObject.AddComponent<RtsDataDrivenVisualControllerV19>();if(FindAnyObjectByType<RtsDirectionalSpriteAnimationV23>()==null)gameObject.AddComponent<RtsDirectionalSpriteAnimationV23>();if(FindAnyObjectByType<RtsCombatSpriteStateV24>()==null)gameObject.AddComponent<RtsCombatSpriteStateV24>();if(FindAnyObjectByType<RtsExistingAssetVisualPolicyV25>()==null)gameObject.AddComponent<RtsExistingAssetVisualPolicyV25>();if(FindAnyObjectByType<RtsExistingAssetPipelineV26>()==null)gameObject.AddComponent<RtsExistingAssetPipelineV26>();if(FindAnyObjectByType<RtsExistingAtlasMappingV27>()==null)gameObject.AddComponent<RtsExistingAtlasMappingV27>();if(FindAnyObjectByType<RtsExistingFrameBindingV27>()==null)gameObject.AddComponent<RtsExistingFrameBindingV27>();
        // Single-map matches stop here, so none of the components below are added.
        if(!RtsMatchSetup.IsMultiMapMode)return;
        // Each multi-map system below is added to the bootstrap object in the order written, and
        // skipped when an instance already exists elsewhere.
        if(FindAnyObjectByType<RtsMultiMapPassageController>()==null)gameObject.AddComponent<RtsMultiMapPassageController>();
        if(FindAnyObjectByType<RtsTrueMultiMapV28>()==null)gameObject.AddComponent<RtsTrueMultiMapV28>();
        if(FindAnyObjectByType<RtsTrueMultiMapPhase3V40>()==null)gameObject.AddComponent<RtsTrueMultiMapPhase3V40>();
        if(FindAnyObjectByType<RtsAdditiveBattlefieldLoaderV41>()==null)gameObject.AddComponent<RtsAdditiveBattlefieldLoaderV41>();
        if(FindAnyObjectByType<RtsTrueMultiMapSceneValidatorV42>()==null)gameObject.AddComponent<RtsTrueMultiMapSceneValidatorV42>();
        if(FindAnyObjectByType<RtsBattlefieldRuntimeBindingV43>()==null)gameObject.AddComponent<RtsBattlefieldRuntimeBindingV43>();
        if(FindAnyObjectByType<RtsBattlefieldContextRefreshV43>()==null)gameObject.AddComponent<RtsBattlefieldContextRefreshV43>();
        if(FindAnyObjectByType<RtsMultiMapCapitalStartV44>()==null)gameObject.AddComponent<RtsMultiMapCapitalStartV44>();
        if(FindAnyObjectByType<RtsGrandBattleMultiMapV58>()==null)gameObject.AddComponent<RtsGrandBattleMultiMapV58>();
        if(FindAnyObjectByType<RtsGrandBattleSectorNavMeshV59>()==null)gameObject.AddComponent<RtsGrandBattleSectorNavMeshV59>();
        if(FindAnyObjectByType<RtsTrueMultiMapSessionV45>()==null)gameObject.AddComponent<RtsTrueMultiMapSessionV45>();
        if(FindAnyObjectByType<RtsTrueMultiMapStartAuditV45>()==null)gameObject.AddComponent<RtsTrueMultiMapStartAuditV45>();
        if(FindAnyObjectByType<RtsMultiMapUnitRecoveryV463>()==null)gameObject.AddComponent<RtsMultiMapUnitRecoveryV463>();
        if(FindAnyObjectByType<RtsPassageBeaconV465>()==null)gameObject.AddComponent<RtsPassageBeaconV465>();
        if(FindAnyObjectByType<RtsMultiMapStrategicOperations>()==null)gameObject.AddComponent<RtsMultiMapStrategicOperations>();if(FindAnyObjectByType<RtsMultiMapCampaignV4>()==null)gameObject.AddComponent<RtsMultiMapCampaignV4>();if(FindAnyObjectByType<RtsMultiMapSceneStreamingV5>()==null)gameObject.AddComponent<RtsMultiMapSceneStreamingV5>();if(FindAnyObjectByType<RtsMultiMapFortressV7>()==null)gameObject.AddComponent<RtsMultiMapFortressV7>();if(FindAnyObjectByType<RtsMultiMapSiegeCombatV8>()==null)gameObject.AddComponent<RtsMultiMapSiegeCombatV8>();if(FindAnyObjectByType<RtsMultiMapCityOccupationV9>()==null)gameObject.AddComponent<RtsMultiMapCityOccupationV9>();if(FindAnyObjectByType<RtsMultiMapProvinceCampaignV10>()==null)gameObject.AddComponent<RtsMultiMapProvinceCampaignV10>();if(FindAnyObjectByType<RtsThreeKingdomsWorldCampaignV11>()==null)gameObject.AddComponent<RtsThreeKingdomsWorldCampaignV11>();if(FindAnyObjectByType<RtsThreeKingdomsWorldMapV12>()==null)gameObject.AddComponent<RtsThreeKingdomsWorldMapV12>();
        if(FindAnyObjectByType<RtsVisiblePassagePortalV13>()==null)gameObject.AddComponent<RtsVisiblePassagePortalV13>();if(FindAnyObjectByType<RtsPassageNetworkV14>()==null)gameObject.AddComponent<RtsPassageNetworkV14>();if(FindAnyObjectByType<RtsPassageTransitionV15>()==null)gameObject.AddComponent<RtsPassageTransitionV15>();if(FindAnyObjectByType<RtsTrueMultiMapRuntimeV29>()==null)gameObject.AddComponent<RtsTrueMultiMapRuntimeV29>();if(FindAnyObjectByType<RtsTrueMultiMapHudV29>()==null)gameObject.AddComponent<RtsTrueMultiMapHudV29>();if(FindAnyObjectByType<RtsPassageGameplayV30>()==null)gameObject.AddComponent<RtsPassageGameplayV30>();if(FindAnyObjectByType<RtsMultiMapSiegeRoutesV31>()==null)gameObject.AddComponent<RtsMultiMapSiegeRoutesV31>();if(FindAnyObjectByType<RtsMultiMapCityCaptureV32>()==null)gameObject.AddComponent<RtsMultiMapCityCaptureV32>();if(FindAnyObjectByType<RtsCityCaptureHudV32>()==null)gameObject.AddComponent<RtsCityCaptureHudV32>();
        if(FindAnyObjectByType<RtsMultiMapSupplyV33>()==null)gameObject.AddComponent<RtsMultiMapSupplyV33>();if(FindAnyObjectByType<RtsStrategicNetworkHudV33>()==null)gameObject.AddComponent<RtsStrategicNetworkHudV33>();if(FindAnyObjectByType<RtsMultiMapWarAiV34>()==null)gameObject.AddComponent<RtsMultiMapWarAiV34>();if(FindAnyObjectByType<RtsMultiMapWarAiHudV34>()==null)gameObject.AddComponent<RtsMultiMapWarAiHudV34>();if(FindAnyObjectByType<RtsMultiMapAiArmyTransitV35>()==null)gameObject.AddComponent<RtsMultiMapAiArmyTransitV35>();if(FindAnyObjectByType<RtsAiTransitHudV35>()==null)gameObject.AddComponent<RtsAiTransitHudV35>();if(FindAnyObjectByType<RtsPlayerArmyTransitV36>()==null)gameObject.AddComponent<RtsPlayerArmyTransitV36>();if(FindAnyObjectByType<RtsPlayerTransitHudV36>()==null)gameObject.AddComponent<RtsPlayerTransitHudV36>();
        if(FindAnyObjectByType<RtsMultiMapRouteEncounterV37>()==null)gameObject.AddComponent<RtsMultiMapRouteEncounterV37>();if(FindAnyObjectByType<RtsRouteEncounterHudV37>()==null)gameObject.AddComponent<RtsRouteEncounterHudV37>();if(FindAnyObjectByType<RtsMultiMapRouteIntelligenceV38>()==null)gameObject.AddComponent<RtsMultiMapRouteIntelligenceV38>();if(FindAnyObjectByType<RtsRouteIntelligenceHudV38>()==null)gameObject.AddComponent<RtsRouteIntelligenceHudV38>();if(FindAnyObjectByType<RtsMultiMapRouteTacticsV39>()==null)gameObject.AddComponent<RtsMultiMapRouteTacticsV39>();if(FindAnyObjectByType<RtsRouteTacticsHudV39>()==null)gameObject.AddComponent<RtsRouteTacticsHudV39>();if(FindAnyObjectByType<RtsBattlefieldSceneStatusV41>()==null)gameObject.AddComponent<RtsBattlefieldSceneStatusV41>();if(FindAnyObjectByType<RtsMultiMapEnemyStrategicAI>()==null)gameObject.AddComponent<RtsMultiMapEnemyStrategicAI>();
        Debug.Log("[MatchMode] MultiMap runtime ensured in current Play session.");
    }

    /// <summary>
    /// Runs across frames after BuildWorld: it waits for confirmation, sets up the world, makes
    /// navigation ready, spawns units, starts the match and stores the initial snapshot.
    /// </summary>
    private IEnumerator BuildNavigationAndSpawn()
    {
        yield return null; // Let all main and submenu observers refresh before navigation bake.
        // Blocks until the faction exists and is confirmed, so nothing below runs before the start
        // gate opens.
        yield return new WaitUntil(() => faction!=null && faction.IsConfirmed);
        if(RtsMatchSetup.IsMultiMapMode)
        {
            EnsureModeSpecificRuntime(); // In case MainMenu started this scene before older listeners existed.
            // Each configuration call is skipped when the passage controller singleton is not set.
            RtsMultiMapPassageController.Instance?.ConfigureTrueMultiMapV45();
            RtsMultiMapPassageController.Instance?.ConfigureGrandBattleV58();
            RtsMultiMapPassageController.Instance?.SetActiveRegion("capital_player",false);
            Debug.Log("[RealMultiMap Port] KHỞI BINH • preload=OFF • Player Base physical now • CENTRAL/Enemy deferred");
            // A realtime wait, so it still ends when the time scale is zero.
            yield return new WaitForSecondsRealtime(0.15f); // Keep boot responsive; no 25-minute scene-load blocker.
        }

        // Read once and reused below to choose world generation, army spawning and whether the
        // enemy AI is initialized or disabled.
        bool physicalMultiMapV60 = HasPhysicalBattlefieldsV60();
        RtsBuilding stronghold = null;

        if(physicalMultiMapV60)
        {
            var loader = RtsAdditiveBattlefieldLoaderV41.Instance;
            // Waits at most 15 realtime seconds for the loader to be idle with an active scene. It
            // proceeds either way, including when no loader exists.
            float deadline=Time.realtimeSinceStartup+15f;
            while(loader!=null && (loader.Busy || string.IsNullOrEmpty(loader.ActiveScene)) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Debug.Log("[PhysicalMultiMap V60] active physical scene="+loader?.ActiveScene+" • runtime object regeneration=OFF");
        }
        else
        {
            // Without physical scenes the world is generated in this order: objectives, neutral
            // camps, the player town center, and the enemy stronghold, which is kept for the enemy
            // AI, followed by fortresses, districts and outskirts.
            Object.FindAnyObjectByType<StrategicMapController>()?.CreateMapObjectives();
            neutralCamps?.CreateCamps();
            CreatePlayerTownCenter();
            stronghold = CreateEnemyStronghold();
            CreateStartingFortresses();
            CreateCapitalInteriorDistricts();
            CreateCapitalOutskirts();
            // V137 CENTRAL: singleplayer/frontier resource seeding. This legacy scattered
            // outskirt placement is intentionally NOT used by Real MultiMap anymore.
            if(RtsMatchSetup.IsMultiMapMode)
            {
                ExpandActiveCapitalBattlefieldV462();
                Debug.Log("[FixedTemplate V137] legacy Bootstrap resource clusters SUPPRESSED • canonical=RtsBattlefieldResourceSeederV113");
            }
            else CreateFortressResources();
            // The resource seeder is created only in multi-map mode and only when none exists.
            if(RtsMatchSetup.IsMultiMapMode && Object.FindAnyObjectByType<RtsBattlefieldResourceSeederV113>()==null)new GameObject("V113 Battlefield Resource Seeder").AddComponent<RtsBattlefieldResourceSeederV113>();
            if(!RtsMatchSetup.IsMultiMapMode)CreateContestedResourceFields();
            if(RtsMatchSetup.IsMultiMapMode)
            {
                // In multi-map mode the generated capitals are migrated and the loader is marked
                // physically ready, after all generation above.
                MigrateLegacyCapitalsToRealMultiMapV61();
                RtsAdditiveBattlefieldLoaderV41.Instance?.MarkRuntimePhysicalReadyV61();
            }
        }
        // The start point comes from the home army spawn in multi-map mode; otherwise it is 8
        // units along +X from the player capital center.
        Vector3 playerStart = RtsMatchSetup.IsMultiMapMode
            ? ResolveHomeArmySpawnV66(RtsTeam.Player)
            : ThreeKingdomsMapController.PlayerCapitalCenter + new Vector3(8f, 0f, 0f);
        // One frame passes after placement, before navigation is built.
        yield return null; // Allow Physics broadphase and modified scene collider transforms to settle before baking NavMesh.

        // V59 CENTRAL NAVIGATION OWNER
        if(navMeshInstance.valid) navMeshInstance.Remove();
        // Multi-map navigation is chunked: the area around the start is prewarmed and then sampled
        // within 96 units. On failure it is prewarmed again and sampled within 128 units, each
        // time one frame after prewarming.
        if(RtsMatchSetup.IsMultiMapMode && RtsGrandBattleMultiMapV58.Instance!=null)
        {
            string startRegion="capital_player";
            RtsGrandBattleMultiMapV58.Instance.ConfigureLazyNavigation(startRegion);
            var startChunker=RtsGrandBattleSectorNavMeshV59.Instance;
            startChunker?.PrewarmInitialArea(playerStart);
            yield return null;
            NavigationReadyForGameplay=NavMesh.SamplePosition(playerStart,out NavMeshHit startHit,96f,NavMesh.AllAreas);
            if(!NavigationReadyForGameplay)
            {
                startChunker?.PrewarmInitialArea(playerStart);
                yield return null;
                NavigationReadyForGameplay=NavMesh.SamplePosition(playerStart,out startHit,128f,NavMesh.AllAreas);
            }
            // On success the start point snaps to the nearest NavMesh position, so spawned agents
            // begin on the mesh.
            if(NavigationReadyForGameplay)playerStart=startHit.position;
            Debug.Log("[NavLifecycle V95] REAL MULTIMAP home-nav ready="+NavigationReadyForGameplay+" • region="+startRegion+" • playerStart="+playerStart+" • chunks="+(startChunker?.LoadedSectorCount??0));
        }
        else
        {
            // Single-map mode bakes a full runtime NavMesh and samples within a tighter 48-unit
            // radius.
            BuildRuntimeNavMesh();
            yield return null;
            NavigationReadyForGameplay=NavMesh.SamplePosition(playerStart,out NavMeshHit fallbackHit,48f,NavMesh.AllAreas);
            if(NavigationReadyForGameplay)playerStart=fallbackHit.position;
            Debug.Log("[NavLifecycle] single-map nav ready="+NavigationReadyForGameplay+" • playerStart="+playerStart);
        }
        yield return null;

        // Physical scenes skip all army spawning here.
        if(!physicalMultiMapV60)
        {
            // The player army spawns at the snapped start point.
            SpawnArmy(RtsTeam.Player, playerStart, RtsMatchSetup.StartingUnits, RtsMatchSetup.PlayerColor);
            if(RtsMatchSetup.IsMultiMapMode) FinalizeMultiMapStartingArmyV456();
            heroController?.SpawnInitialHero();
            // The enemy army spawns only in single-map mode and only when its count is positive, 8
            // units along -X from the enemy capital center, in a fixed red.
            if (RtsMatchSetup.EnemyStartingUnits>0 && !RtsMatchSetup.IsMultiMapMode) SpawnArmy(RtsTeam.Enemy, ThreeKingdomsMapController.EnemyCapitalCenter+new Vector3(-8f,0f,0f), RtsMatchSetup.EnemyStartingUnits, new Color(0.8f,0.16f,0.12f));
            else if(RtsMatchSetup.IsMultiMapMode) Debug.Log("[RealMultiMap V61] enemy starting army deferred • count="+RtsMatchSetup.EnemyStartingUnits+" • materialize on capital_enemy view");
        }
        yield return null;

        // V61: ownership/opening context now follows generated/active capitals.
        if(RtsMatchSetup.IsMultiMapMode)
        {
            // The opening context is applied after spawning, with a frame afterwards before the
            // army is normalized.
            RtsMultiMapCapitalStartV44.Instance?.ApplyOpeningContext();
            yield return null;
        }

        if(RtsMatchSetup.IsMultiMapMode)
        {
            NormalizePhysicalStartingArmyV37();
        }
        // Move and attack markers are created only once the starting units have been validated.
        ValidateStartingUnits(); CreateMoveMarker(); CreateAttackMarker();
        worldRegions?.CaptureInitialHomeRegion();
        // The enemy AI gets the stronghold only from the generated-world branch; with physical
        // scenes the stronghold stays null and the AI is disabled.
        if(!physicalMultiMapV60) enemyAi.Initialize(this, stronghold, match, gameFlow); else if(enemyAi!=null) enemyAi.enabled=false;
        match.StartMatch();
        if(scenario!=null)
        {
            // Iron Siege and Three Banners have their own text; any other scenario id falls back
            // to the Frontier Conquest text.
            string label=scenario.ScenarioId==RtsScenarioId.IronSiege?"Iron Siege: fortify the frontier, survive the assault, then break the Stronghold":scenario.ScenarioId==RtsScenarioId.ThreeBanners?"Three Banners: prosper, unite the neutral factions, seize all camps and lead the coalition to victory":"Frontier Conquest: defend the Town Center and destroy the Stronghold";
            GameEventLog.Instance?.Add(label);
        }
        // Captured last, after the match has started and the units exist, so the snapshot holds
        // the opening state as a JSON string.
        initialSnapshot = JsonUtility.ToJson(CaptureSaveData());
    }

    /// <summary>
    /// A 14×8×14 cube raised by half its height, so its base sits at the capital center's height.
    /// It is tinted 25% toward gray from the player color.
    /// </summary>
    private void CreatePlayerTownCenter()
    {
        GameObject base1 = GameObject.CreatePrimitive(PrimitiveType.Cube);
        base1.name = "Player Town Center"; base1.transform.position = ThreeKingdomsMapController.PlayerCapitalCenter + Vector3.up * 4f; base1.transform.localScale = new Vector3(14f, 8f, 14f);
        base1.GetComponent<Renderer>().material.color = Color.Lerp(RtsMatchSetup.PlayerColor, Color.gray, 0.25f);
        base1.AddComponent<RtsBuilding>().Initialize(RtsBuildingType.TownCenter, economy, this);
    }

    /// <summary>
    /// Half-size: with a rule it is Clamp(fortressHalfSize+4, 16, 24)×4, so 10 gives 14, clamped to
    /// 16, then 64; without a rule it is 18×4 = 72. The player district opens east and the enemy
    /// district west, and each gets a causeway to its capital exit.
    /// </summary>
    private void CreateStartingFortresses() { FortressStartRuleDataRecord rule=ThreeKingdomsGameData.GetFortressStartRule("standard_fortress");float half=(rule!=null?Mathf.Clamp(rule.fortressHalfSize+4f,16f,24f):18f)*4f;Vector3 playerBase=ThreeKingdomsMapController.PlayerCapitalCenter;Vector3 enemyBase=ThreeKingdomsMapController.EnemyCapitalCenter;CreateCapitalDistrict("Player Capital District",RtsTeam.Player,playerBase,true,half);CreateCapitalDistrict("Enemy Capital District",RtsTeam.Enemy,enemyBase,false,half);CreateCapitalCauseway("Player Quan Dao",playerBase,ThreeKingdomsMapController.PlayerCapitalExit,RtsTeam.Player,half);CreateCapitalCauseway("Enemy Quan Dao",enemyBase,ThreeKingdomsMapController.EnemyCapitalExit,RtsTeam.Enemy,half);GameEventLog.Instance?.Add("THÀNH CHÍNH: Hai thế lực có khu thành tách riêng, chỉ thông ra chiến trường qua Quan Đạo."); }
    /// <summary>
    /// Walls run every 4 units from -span to span, where span = half-2, and 4.5-unit segments
    /// overlap by 0.5. The +.01 absorbs float drift in the loop. For half 64, positions -62 to 62
    /// give 32 segments per side. On the gate side, the six segments with |z| ≤ 10.2 (z = ±2, ±6,
    /// ±10) are left out to form the opening.
    /// </summary>
    private void CreateCapitalDistrict(string label,RtsTeam team,Vector3 center,bool gateEast,float half) { float span=half-2f;CreateFortressCourtyard(label+" Courtyard",center,new Vector3(half*2f-1f,.05f,half*2f-1f),team==RtsTeam.Player?new Color(.38f,.31f,.22f):new Color(.35f,.25f,.20f));for(float positionX=-span;positionX<=span+.01f;positionX+=4f){CreateFortressBuilding(team,RtsBuildingType.Wall,center+new Vector3(positionX,1.5f,-half),new Vector3(4.5f,3f,.9f),0f,label+" South Wall");CreateFortressBuilding(team,RtsBuildingType.Wall,center+new Vector3(positionX,1.5f,half),new Vector3(4.5f,3f,.9f),0f,label+" North Wall");}for(float positionZ=-span;positionZ<=span+.01f;positionZ+=4f){bool gateOpeningWall=Mathf.Abs(positionZ)<=10.2f;if(!(!gateEast&&gateOpeningWall))CreateFortressBuilding(team,RtsBuildingType.Wall,center+new Vector3(-half,1.5f,positionZ),new Vector3(4.5f,3f,.9f),90f,label+" West Wall");if(!(gateEast&&gateOpeningWall))CreateFortressBuilding(team,RtsBuildingType.Wall,center+new Vector3(half,1.5f,positionZ),new Vector3(4.5f,3f,.9f),90f,label+" East Wall");}
        // One tower at each of the four corners, centered at 2.6 with height 5.2, so each rests on
        // the ground.
        Vector3[] towers={center+new Vector3(-half,2.6f,-half),center+new Vector3(-half,2.6f,half),center+new Vector3(half,2.6f,-half),center+new Vector3(half,2.6f,half)};for(int towerIndex=0;towerIndex<towers.Length;towerIndex++)CreateFortressBuilding(team,RtsBuildingType.WatchTower,towers[towerIndex],new Vector3(3f,5.2f,3f),0f,label+" Corner Tower "+(towerIndex+1));
    }

    /// <summary>
    /// One convoy per team, offset in opposite directions from each capital center by (10, 0, 5).
    /// </summary>
    private void CreateInitialSupplyConvoys() { CreateSupplyConvoy(RtsTeam.Player, ThreeKingdomsMapController.PlayerCapitalCenter + new Vector3(10f,0f,5f), "Player • Lương Xa"); CreateSupplyConvoy(RtsTeam.Enemy, ThreeKingdomsMapController.EnemyCapitalCenter + new Vector3(-10f,0f,-5f), "Enemy • Lương Xa"); }
    /// <summary>
    /// The primitive's collider is destroyed, so the convoy has no physics collider; team color is
    /// applied only when a renderer exists.
    /// </summary>
    private void CreateSupplyConvoy(RtsTeam team, Vector3 position, string name) { GameObject convoy=GameObject.CreatePrimitive(PrimitiveType.Cube);convoy.name=name;convoy.transform.position=position+Vector3.up*.65f;convoy.transform.localScale=new Vector3(1.7f,1.1f,2.5f);Renderer renderer=convoy.GetComponent<Renderer>();if(renderer!=null)renderer.material.color=team==RtsTeam.Player?new Color(.38f,.56f,.70f):new Color(.68f,.34f,.24f);Collider collider=convoy.GetComponent<Collider>();if(collider!=null)Destroy(collider);convoy.AddComponent<SupplyConvoy>().Initialize(team,180f,13f); }
}
}
