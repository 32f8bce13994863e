/*
 * Sets up a match scene when this component wakes. It first loads the match setup, then in
 * multi-map mode removes a fixed set of older controller components already in the scene. Next it
 * creates one GameObject for each game-system controller type the scene lacks, and skips several
 * types in multi-map mode. It then seeds the starting supply convoys, fills in the stat data for
 * every unit type, builds the world and runs a final audit. The order matters: the mode flag is
 * read only after loading, and the world is built only after all unit data exists.
 */
using UnityEngine;
namespace RtsPrototype{public sealed partial class RtsBootstrap:MonoBehaviour{
/// <summary>
/// Instance is set before anything else, so code that runs during the rest of this method can
/// already reach the bootstrap. RtsMatchSetup.Load must come before the sweep and the log, because
/// both read IsMultiMapMode and the game-mode values it fills in. The sweep runs before any
/// controller is created here, so it can only hit instances that were placed in the scene or made
/// earlier.
/// </summary>
void Awake(){Instance=this;RtsMatchSetup.Load();SuppressLegacyCentralEventControllersV147Hotfix1();Debug.Log($"[MatchMode] Bootstrap Awake AFTER Load • mode={RtsMatchSetup.GameMode} • label={RtsMatchSetup.GameModeLabel} • multi={RtsMatchSetup.IsMultiMapMode}");if(FindAnyObjectByType<ThreeKingdomsLiveDataSync>()==null){new GameObject("Three Kingdoms Live Data Sync").AddComponent<ThreeKingdomsLiveDataSync>();}
// Each line follows the same ensure-one pattern: a controller placed in the scene wins, and a new
// named GameObject is made only when none is found. FindAnyObjectByType skips components on
// inactive GameObjects by default, so an instance sitting on an inactive object does not count and
// a second one is created.
if(FindAnyObjectByType<RtsServerRuntimeBridge>()==null){new GameObject("RTS Server Runtime Bridge").AddComponent<RtsServerRuntimeBridge>();}
if(FindAnyObjectByType<CityDefenseController>()==null){new GameObject("City Defense Controller").AddComponent<CityDefenseController>();}
if(FindAnyObjectByType<SiegeWarfareController>()==null){new GameObject("Siege Warfare Controller").AddComponent<SiegeWarfareController>();}
if(FindAnyObjectByType<LaborAdministrationController>()==null){new GameObject("Labor Administration Controller").AddComponent<LaborAdministrationController>();}
if(FindAnyObjectByType<CityGroundsController>()==null){new GameObject("City Grounds Controller").AddComponent<CityGroundsController>();}
if(FindAnyObjectByType<CityLifeActivityController>()==null){new GameObject("City Life Activity Controller").AddComponent<CityLifeActivityController>();}
if(FindAnyObjectByType<NightWatchController>()==null){new GameObject("Night Watch Controller").AddComponent<NightWatchController>();}
if(FindAnyObjectByType<CityEmergencyStateController>()==null){new GameObject("City Emergency State Controller").AddComponent<CityEmergencyStateController>();}
if(FindAnyObjectByType<CityGarrisonDoctrineController>()==null){new GameObject("City Garrison Doctrine Controller").AddComponent<CityGarrisonDoctrineController>();}
if(FindAnyObjectByType<CapitalGateCommandController>()==null){new GameObject("Capital Gate Command Controller").AddComponent<CapitalGateCommandController>();}
// This controller is created only in single-map mode. It is also on the multi-map retirement list,
// so in multi-map mode it is neither kept from the scene nor rebuilt here. The same pairing
// applies to the other types guarded by IsMultiMapMode below.
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<StrategicSettlementController>()==null){new GameObject("Strategic Settlement Controller").AddComponent<StrategicSettlementController>();}
if(FindAnyObjectByType<TerritorialAdministrationController>()==null){new GameObject("Territorial Administration Controller").AddComponent<TerritorialAdministrationController>();}
if(FindAnyObjectByType<LocalClanController>()==null){new GameObject("Local Clan Controller").AddComponent<LocalClanController>();}
if(FindAnyObjectByType<StrategicSupplyController>()==null){new GameObject("Strategic Supply Controller").AddComponent<StrategicSupplyController>();}
if(FindAnyObjectByType<SupplyRouteController>()==null){new GameObject("Supply Route Controller").AddComponent<SupplyRouteController>();}
if(FindAnyObjectByType<ArmyGrainController>()==null){new GameObject("Army Grain Controller").AddComponent<ArmyGrainController>();}
if(FindAnyObjectByType<SupplyConvoyCommandController>()==null){new GameObject("Supply Convoy Command Controller").AddComponent<SupplyConvoyCommandController>();}
if(FindAnyObjectByType<LogisticsAIController>()==null){new GameObject("Logistics AI Controller").AddComponent<LogisticsAIController>();}
if(FindAnyObjectByType<ThreeKingdomsStrategicAI>()==null){new GameObject("Three Kingdoms Strategic AI").AddComponent<ThreeKingdomsStrategicAI>();}
if(FindAnyObjectByType<HeroAttributeController>()==null){new GameObject("Hero Attribute Controller").AddComponent<HeroAttributeController>();}
if(FindAnyObjectByType<HeroTroopSpecialtyController>()==null){new GameObject("Hero Troop Specialty Controller").AddComponent<HeroTroopSpecialtyController>();}
if(FindAnyObjectByType<HeroOfficeController>()==null){new GameObject("Hero Office Controller").AddComponent<HeroOfficeController>();}
if(FindAnyObjectByType<IntrigueDiplomacyController>()==null){new GameObject("Intrigue Diplomacy Controller").AddComponent<IntrigueDiplomacyController>();}
if(FindAnyObjectByType<FactionDiplomacyController>()==null){new GameObject("Faction Diplomacy Controller").AddComponent<FactionDiplomacyController>();}
if(FindAnyObjectByType<AiDiplomacyController>()==null){new GameObject("AI Diplomacy Controller").AddComponent<AiDiplomacyController>();}
if(FindAnyObjectByType<AlliedReinforcementController>()==null){new GameObject("Allied Reinforcement Controller").AddComponent<AlliedReinforcementController>();}
if(FindAnyObjectByType<CoalitionWarSettlementController>()==null){new GameObject("Coalition War Settlement Controller").AddComponent<CoalitionWarSettlementController>();}
if(FindAnyObjectByType<MultiFactionRelationController>()==null){new GameObject("Multi Faction Relation Controller").AddComponent<MultiFactionRelationController>();}
if(FindAnyObjectByType<StrategicFactionOwnershipController>()==null){new GameObject("Strategic Faction Ownership Controller").AddComponent<StrategicFactionOwnershipController>();}
// The GameObject names here differ from their type names, so searches by name must use the string
// given, not the class name.
if(FindAnyObjectByType<RtsCentralFieldCampControllerV75>()==null){new GameObject("CENTRAL Field Camp Controller V75").AddComponent<RtsCentralFieldCampControllerV75>();}
if(FindAnyObjectByType<RtsCentralXiangyangCastleV1>()==null){new GameObject("CENTRAL Xiangyang Castle 10x10").AddComponent<RtsCentralXiangyangCastleV1>();}
if(FindAnyObjectByType<RtsGameAudioFeedbackV1>()==null){new GameObject("RTS Game Audio Feedback V1").AddComponent<RtsGameAudioFeedbackV1>();}
if(FindAnyObjectByType<FactionSiegeCaptureBridge>()==null){new GameObject("Faction Siege Capture Bridge").AddComponent<FactionSiegeCaptureBridge>();}
if(FindAnyObjectByType<FactionCapitalController>()==null){new GameObject("Faction Capital Controller").AddComponent<FactionCapitalController>();}
if(FindAnyObjectByType<FactionCampaignRouteController>()==null){new GameObject("Faction Campaign Route Controller").AddComponent<FactionCampaignRouteController>();}
// Also single-map only and also retired by the multi-map sweep, like the settlement controller
// above.
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<StrategicNodeSovereigntyController>()==null){new GameObject("Strategic Node Sovereignty Controller").AddComponent<StrategicNodeSovereigntyController>();}
if(FindAnyObjectByType<FactionFrontlineController>()==null){new GameObject("Faction Frontline Controller").AddComponent<FactionFrontlineController>();}
if(FindAnyObjectByType<StrategicGarrisonController>()==null){new GameObject("Strategic Garrison Controller").AddComponent<StrategicGarrisonController>();}
if(FindAnyObjectByType<FrontlineReinforcementController>()==null){new GameObject("Frontline Reinforcement Controller").AddComponent<FrontlineReinforcementController>();}
if(FindAnyObjectByType<StrategicSiegeController>()==null){new GameObject("Strategic Siege Controller").AddComponent<StrategicSiegeController>();}
if(FindAnyObjectByType<SiegeEngineController>()==null){new GameObject("Siege Engine Controller").AddComponent<SiegeEngineController>();}
if(FindAnyObjectByType<VisualSiegeEngineController>()==null){new GameObject("Visual Siege Engine Controller").AddComponent<VisualSiegeEngineController>();}
if(FindAnyObjectByType<WallDefenderController>()==null){new GameObject("Wall Defender Controller").AddComponent<WallDefenderController>();}
if(FindAnyObjectByType<VisualFortressDefenseController>()==null){new GameObject("Visual Fortress Defense Controller").AddComponent<VisualFortressDefenseController>();}
if(FindAnyObjectByType<FortressGateAccessController>()==null){new GameObject("Fortress Gate Access Controller").AddComponent<FortressGateAccessController>();}
if(FindAnyObjectByType<WallAssaultController>()==null){new GameObject("Wall Assault Controller").AddComponent<WallAssaultController>();}
if(FindAnyObjectByType<WallAssaultVisualController>()==null){new GameObject("Wall Assault Visual Controller").AddComponent<WallAssaultVisualController>();}
if(FindAnyObjectByType<GrandCapitalSiegeController>()==null){new GameObject("Grand Capital Siege Controller").AddComponent<GrandCapitalSiegeController>();}
if(FindAnyObjectByType<GrandCapitalVisualController>()==null){new GameObject("Grand Capital Visual Controller").AddComponent<GrandCapitalVisualController>();}
if(FindAnyObjectByType<FactionCollapseRestorationController>()==null){new GameObject("Faction Collapse Restoration Controller").AddComponent<FactionCollapseRestorationController>();}
if(FindAnyObjectByType<FactionCohesionController>()==null){new GameObject("Faction Cohesion Controller").AddComponent<FactionCohesionController>();}
if(FindAnyObjectByType<FactionDomesticAIController>()==null){new GameObject("Faction Domestic AI Controller").AddComponent<FactionDomesticAIController>();}
if(FindAnyObjectByType<ArmyCommandStaffController>()==null){new GameObject("Army Command Staff Controller").AddComponent<ArmyCommandStaffController>();}
if(FindAnyObjectByType<BattlefieldHeroVisualController>()==null){new GameObject("Battlefield Hero Visual Controller").AddComponent<BattlefieldHeroVisualController>();}
if(FindAnyObjectByType<HeroDuelController>()==null){new GameObject("Hero Duel Controller").AddComponent<HeroDuelController>();}
if(FindAnyObjectByType<HeroSkillController>()==null){new GameObject("Hero Skill Controller").AddComponent<HeroSkillController>();}
if(FindAnyObjectByType<AdvancedStrategicSkillController>()==null){new GameObject("Advanced Strategic Skill Controller").AddComponent<AdvancedStrategicSkillController>();}
if(FindAnyObjectByType<EspionageAssassinationController>()==null){new GameObject("Espionage Assassination Controller").AddComponent<EspionageAssassinationController>();}
if(FindAnyObjectByType<OfficerPrisonerController>()==null){new GameObject("Officer Prisoner Controller").AddComponent<OfficerPrisonerController>();}
if(FindAnyObjectByType<OfficerRelationshipController>()==null){new GameObject("Officer Relationship Controller").AddComponent<OfficerRelationshipController>();}
if(FindAnyObjectByType<DynastySuccessionController>()==null){new GameObject("Dynasty Succession Controller").AddComponent<DynastySuccessionController>();}
if(FindAnyObjectByType<ImperialCourtController>()==null){new GameObject("Imperial Court Controller").AddComponent<ImperialCourtController>();}
// Government office compound, capital depot industry, trade route infrastructure, terrain
// logistics route and river logistics controllers all follow the same single-map-only rule.
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<GovernmentOfficeCompoundController>()==null){new GameObject("Government Office Compound Controller").AddComponent<GovernmentOfficeCompoundController>();}
if(FindAnyObjectByType<GovernorAdministrationController>()==null){new GameObject("Governor Administration Controller").AddComponent<GovernorAdministrationController>();}
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<CapitalDepotIndustryController>()==null){new GameObject("Capital Depot Industry Controller").AddComponent<CapitalDepotIndustryController>();}
if(FindAnyObjectByType<RegionalProductionController>()==null){new GameObject("Regional Production Controller").AddComponent<RegionalProductionController>();}
if(FindAnyObjectByType<EconomicConvoyController>()==null){new GameObject("Economic Convoy Controller").AddComponent<EconomicConvoyController>();}
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<TradeRouteInfrastructureController>()==null){new GameObject("Trade Route Infrastructure Controller").AddComponent<TradeRouteInfrastructureController>();}
if(FindAnyObjectByType<TradeRouteRaidAIController>()==null){new GameObject("Trade Route Raid AI Controller").AddComponent<TradeRouteRaidAIController>();}
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<TerrainLogisticsRouteController>()==null){new GameObject("Terrain Logistics Route Controller").AddComponent<TerrainLogisticsRouteController>();}
if(FindAnyObjectByType<LogisticsEngineerCorpsController>()==null){new GameObject("Logistics Engineer Corps Controller").AddComponent<LogisticsEngineerCorpsController>();}
if(!RtsMatchSetup.IsMultiMapMode&&FindAnyObjectByType<RiverLogisticsController>()==null){new GameObject("River Logistics Controller").AddComponent<RiverLogisticsController>();}
if(FindAnyObjectByType<NavalWarfareController>()==null){new GameObject("Naval Warfare Controller").AddComponent<NavalWarfareController>();}
if(FindAnyObjectByType<ThreeKingdomsLivingUnitVisualController>()==null){new GameObject("Three Kingdoms Living Unit Visual Controller").AddComponent<ThreeKingdomsLivingUnitVisualController>();}
if(FindAnyObjectByType<FactionTerritorySupplyController>()==null){new GameObject("Faction Territory Supply Controller").AddComponent<FactionTerritorySupplyController>();}
if(FindAnyObjectByType<StandingFactionArmyController>()==null){new GameObject("Standing Faction Army Controller").AddComponent<StandingFactionArmyController>();}
if(FindAnyObjectByType<FormationCounterController>()==null){new GameObject("Formation Counter Controller").AddComponent<FormationCounterController>();}
if(FindAnyObjectByType<AiFormationStrategistController>()==null){new GameObject("AI Formation Strategist Controller").AddComponent<AiFormationStrategistController>();}
if(FindAnyObjectByType<TacticalTerrainController>()==null){new GameObject("Tactical Terrain Controller").AddComponent<TacticalTerrainController>();}
if(FindAnyObjectByType<AmbushRiverCrossingController>()==null){new GameObject("Ambush River Crossing Controller").AddComponent<AmbushRiverCrossingController>();}
if(FindAnyObjectByType<AiTerrainTacticsController>()==null){new GameObject("AI Terrain Tactics Controller").AddComponent<AiTerrainTacticsController>();}
if(FindAnyObjectByType<StrategemController>()==null){new GameObject("Strategem Controller").AddComponent<StrategemController>();}
// Convoys are seeded after the supply, route, army grain, convoy command and logistics AI
// controllers above have been ensured. The controllers added below, including
// SupplyConvoyController and ArmyLogisticsController, do not exist yet when this runs unless the
// scene already had them.
CreateInitialSupplyConvoys();
// This second batch of controllers is created after the initial convoys. Moving any of them above
// that call changes what exists while convoys are seeded.
if(FindAnyObjectByType<CityReinforcementCommandController>()==null){new GameObject("City Reinforcement Command Controller").AddComponent<CityReinforcementCommandController>();}
if(FindAnyObjectByType<ArmyWingCommandController>()==null){new GameObject("Army Wing Command Controller").AddComponent<ArmyWingCommandController>();}
if(FindAnyObjectByType<HeroOfficeAppointmentController>()==null){new GameObject("Hero Office Appointment Controller").AddComponent<HeroOfficeAppointmentController>();}
if(FindAnyObjectByType<CivilAdministrationController>()==null){new GameObject("Civil Administration Controller").AddComponent<CivilAdministrationController>();}
if(FindAnyObjectByType<ArmyLogisticsController>()==null){new GameObject("Army Logistics Controller").AddComponent<ArmyLogisticsController>();}
if(FindAnyObjectByType<SupplyConvoyController>()==null){new GameObject("Supply Convoy Controller").AddComponent<SupplyConvoyController>();}
if(FindAnyObjectByType<HeroCommandCenterController>()==null){new GameObject("Hero Command Center Controller").AddComponent<HeroCommandCenterController>();}
// Enemy variants get their own CreateUnitData call with the same arguments as the matching player
// role. Female swordsmen, pikemen and archers use exactly the same numbers as their male
// counterparts. The final flag is true only for FemaleArcher here, and later for Archer,
// Crossbowman and LongbowRanger.
workerData=CreateUnitData(RtsUnitRole.Worker,85f,5.2f,8f,1.45f,1.15f,false);swordsmanData=CreateUnitData(RtsUnitRole.Swordsman,140f,4.6f,20f,1.65f,0.9f,false);femaleSwordsmanData=CreateUnitData(RtsUnitRole.FemaleSwordsman,140f,4.6f,20f,1.65f,0.9f,false);enemyFemaleSwordsmanData=CreateUnitData(RtsUnitRole.FemaleSwordsman,140f,4.6f,20f,1.65f,0.9f,false);femalePikemanData=CreateUnitData(RtsUnitRole.FemalePikeman,160f,4.5f,18f,2.2f,0.85f,false);enemyFemalePikemanData=CreateUnitData(RtsUnitRole.FemalePikeman,160f,4.5f,18f,2.2f,0.85f,false);femaleArcherData=CreateUnitData(RtsUnitRole.FemaleArcher,90f,4.8f,13f,7.5f,1.35f,true);enemyFemaleArcherData=CreateUnitData(RtsUnitRole.FemaleArcher,90f,4.8f,13f,7.5f,1.35f,true);
archerData=CreateUnitData(RtsUnitRole.Archer,90f,4.8f,13f,7.5f,1.35f,true);
cavalryData=CreateUnitData(RtsUnitRole.Cavalry,220f,7.2f,28f,1.8f,1f,false);
// aggroRange is overridden after creation, so whatever default CreateUnitData sets is replaced
// with 20 for scouts only.
scoutData=CreateUnitData(RtsUnitRole.Scout,75f,8.5f,7f,1.5f,1.1f,false);scoutData.aggroRange=20f;
healerData=CreateUnitData(RtsUnitRole.Healer,95f,5.1f,2f,1.4f,1.5f,false);
pikemanData=CreateUnitData(RtsUnitRole.Pikeman,160f,4.5f,18f,2.2f,0.85f,false);
crossbowData=CreateUnitData(RtsUnitRole.Crossbowman,105f,4.4f,22f,8f,1.8f,true);
playerSiegeData=CreateUnitData(RtsUnitRole.Siege,280f,3.2f,48f,2.2f,2.2f,false);
royalGuardData=CreateUnitData(RtsUnitRole.RoyalGuard,230f,4.8f,36f,1.8f,0.8f,false);
// Armor is set after creation and only for this role. Every other unit keeps whatever armor
// CreateUnitData gives it.
ironJuggernautData=CreateUnitData(RtsUnitRole.IronJuggernaut,300f,3.8f,42f,2f,1.05f,false);ironJuggernautData.armor=8f;
longbowRangerData=CreateUnitData(RtsUnitRole.LongbowRanger,125f,5f,30f,10.5f,1.35f,true);steppeLancerData=CreateUnitData(RtsUnitRole.SteppeLancer,270f,7.6f,40f,2.2f,0.9f,false);
// Enemy siege differs from the player's siege unit (320 against 280 for the first number, 55
// against 48 for the third), while every other enemy role mirrors its player version. BuildWorld
// runs only after every data field above is assigned, and the audit runs last, after the world
// exists.
enemySwordsmanData=CreateUnitData(RtsUnitRole.Swordsman,140f,4.6f,20f,1.65f,0.9f,false);enemyArcherData=CreateUnitData(RtsUnitRole.Archer,90f,4.8f,13f,7.5f,1.35f,true);enemySiegeData=CreateUnitData(RtsUnitRole.Siege,320f,3.2f,55f,2.2f,2.2f,false);BuildWorld();AuditLegacyCentralControllerStateV147Hotfix1();}

/// <summary>
/// Runs from Awake before any controller is created. It therefore removes only instances that
/// already exist, such as ones saved in the scene. Three of the ten listed types
/// (WorldRegionController, RtsRegionalMapIdentityV16 and RtsMultiMapPhysicalGateV6) are never
/// created by Awake. The other seven are exactly the types Awake skips in multi-map mode.
/// </summary>
private static void SuppressLegacyCentralEventControllersV147Hotfix1()
{
    // In single-map mode nothing is retired and nothing is logged, so those controllers stay alive
    // and Awake may create them.
    if(!RtsMatchSetup.IsMultiMapMode)return;
    // Running total over all ten types. For example, two settlement controllers and one river
    // controller in the scene give 3.
    int retired=0;
    retired+=RetireLegacyControllerV147Hotfix1<WorldRegionController>("WorldRegionController");
    retired+=RetireLegacyControllerV147Hotfix1<StrategicSettlementController>("StrategicSettlementController");
    retired+=RetireLegacyControllerV147Hotfix1<StrategicNodeSovereigntyController>("StrategicNodeSovereigntyController");
    retired+=RetireLegacyControllerV147Hotfix1<GovernmentOfficeCompoundController>("GovernmentOfficeCompoundController");
    retired+=RetireLegacyControllerV147Hotfix1<CapitalDepotIndustryController>("CapitalDepotIndustryController");
    retired+=RetireLegacyControllerV147Hotfix1<TradeRouteInfrastructureController>("TradeRouteInfrastructureController");
    retired+=RetireLegacyControllerV147Hotfix1<TerrainLogisticsRouteController>("TerrainLogisticsRouteController");
    retired+=RetireLegacyControllerV147Hotfix1<RiverLogisticsController>("RiverLogisticsController");
    retired+=RetireLegacyControllerV147Hotfix1<RtsRegionalMapIdentityV16>("RtsRegionalMapIdentityV16");
    retired+=RetireLegacyControllerV147Hotfix1<RtsMultiMapPhysicalGateV6>("RtsMultiMapPhysicalGateV6");
    // One summary line per sweep. A count of 0 means the scene held none of the listed types.
    Debug.Log($"[CENTRAL V147 HOTFIX1] legacy event controller pre-Start sweep • retired={retired}");
}

/// <summary>
/// Removes every instance of T and returns how many were removed. The label is used only in the log
/// text, so passing a name that does not match T changes nothing but the log.
/// </summary>
private static int RetireLegacyControllerV147Hotfix1<T>(string label) where T:MonoBehaviour
{
    int count=0;
    // Inactive objects are included here, unlike the FindAnyObjectByType checks in Awake, so
    // instances on disabled GameObjects are removed as well.
    foreach(T controller in FindObjectsByType<T>(FindObjectsInactive.Include))
    {
        // Unity's overloaded equality treats destroyed objects as null, so entries already
        // destroyed are skipped rather than counted twice.
        if(controller==null)continue;
        // Destroy is deferred until the end of the frame. Disabling first keeps the component from
        // running its Start or Update in the meantime, since Unity does not call Start or Update
        // on a disabled MonoBehaviour.
        controller.enabled=false;
        Destroy(controller);
        count++;
        // Reading gameObject.name after Destroy works because the actual destruction has not
        // happened yet within this frame.
        Debug.Log($"[CENTRAL V147 HOTFIX1] RETIRE CONTROLLER • {label} • root={controller.gameObject.name}");
    }
    // The count covers only the non-null instances the loop disabled and destroyed.
    return count;
}
}}
