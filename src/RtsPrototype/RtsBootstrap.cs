/*
 * Creates the game's runtime objects once the first scene has loaded. A static method adds each
 * missing helper component on its own new GameObject, then adds the bootstrap itself last. The
 * bootstrap offers a static Instance and a navigation-ready flag, and holds references to
 * subsystem controllers and per-unit data.
 */
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed partial class RtsBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Any code can read this, but only this class can assign it, so other scripts reach the
        /// bootstrap through this property rather than by searching the scene.
        /// </summary>
        public static RtsBootstrap Instance { get; private set; }
        /// <summary>
        /// Can only be set from inside this class; other code can read it but not change it.
        /// </summary>
        public bool NavigationReadyForGameplay { get; private set; }

        private GameObject moveMarker;
        private GameObject attackMarker;
        private RtsUnitData workerData, swordsmanData, femaleSwordsmanData, enemyFemaleSwordsmanData, femalePikemanData, enemyFemalePikemanData, femaleArcherData, enemyFemaleArcherData, archerData, cavalryData, scoutData, healerData, pikemanData, crossbowData, playerSiegeData, royalGuardData, ironJuggernautData, longbowRangerData, steppeLancerData, enemySwordsmanData, enemyArcherData, enemySiegeData;
        /// <summary>
        /// This is a struct handle rather than an object reference, so its default value refers to
        /// no added NavMesh data.
        /// </summary>
        private NavMeshDataInstance navMeshInstance;
        private PlayerEconomy economy;
        private EnemyAiController enemyAi;
        private RtsMatchController match;
        private GameFlowController gameFlow;
        private CampaignProgressionController campaignProgression;
        private GameSaveController saveController;
        private TechnologyController technology;
        private FactionController faction;
        private GameStatistics statistics;
        private string initialSnapshot;
        private DayNightController dayNight;
        private AgeProgressionController ageProgression;
        private VictoryConditionController victoryConditions;
        private HeroController heroController;
        private HeroArmyController heroArmyController;
        private NeutralCampController neutralCamps;
        private DiplomacyController diplomacy;
        private QuestController quests;
        private ScenarioObjectiveController scenario;
        private CampaignEventController campaignEvents;
        private WorldRegionController worldRegions;
        private PeacefulTestController peacefulTest;

        /// <summary>
        /// Unity calls this once after the first scene has loaded, even when no object in that
        /// scene carries this component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        internal static void CreateRuntime()
        {
            // Each step checks for an existing instance first, so a component already in the scene
            // is not created a second time.
            if (FindAnyObjectByType<RtsV481FiftyUpgradePack>() == null)
            {
                new GameObject("RTS V48.1 • 50 Upgrade Pack").AddComponent<RtsV481FiftyUpgradePack>();
            }
            if (FindAnyObjectByType<RtsFloatDockController>() == null) new GameObject("RTS Float Dock Controller").AddComponent<RtsFloatDockController>();
            if (FindAnyObjectByType<RtsDockNotificationController>() == null) new GameObject("RTS Dock Notification Controller").AddComponent<RtsDockNotificationController>();
            if (FindAnyObjectByType<RtsGameGuideOverlay>() == null) new GameObject("RTS Game Guide Overlay").AddComponent<RtsGameGuideOverlay>();
            if (FindAnyObjectByType<RtsTopRightUtilityBar>() == null) new GameObject("RTS Top Right Utility Bar").AddComponent<RtsTopRightUtilityBar>();
            if (FindAnyObjectByType<RtsAuthoredBuildingVisualRepairV76>() == null) new GameObject("RTS V76 • Authored Building Visual Repair").AddComponent<RtsAuthoredBuildingVisualRepairV76>();
            if (FindAnyObjectByType<RtsEmpireStatusPanel>() == null) new GameObject("RTS Empire Status F4").AddComponent<RtsEmpireStatusPanel>();
            // The bootstrap is added after the helpers. AddComponent on an active object runs
            // Awake at once, so every helper's Awake has already run when the bootstrap's starts.
            if (FindAnyObjectByType<RtsBootstrap>() == null) new GameObject("RTS Bootstrap").AddComponent<RtsBootstrap>();
        }
    }
}
