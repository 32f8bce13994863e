using System;
using System.Collections.Generic;

namespace RtsPrototype
{
    /// <summary>
    /// The root of a save, filled by RtsBootstrap.CaptureSaveData and the CaptureTo methods of the
    /// quest, scenario and campaign event controllers, written and read with JsonUtility. Enum
    /// fields are stored as their integers.
    /// </summary>
    [Serializable]
    public sealed class RtsSaveData
    {
        /// <summary>
        /// CaptureSaveData never sets the version, so this initializer is what a new save holds;
        /// RestoreSaveData ignores any save whose version is not 1.
        /// </summary>
        public int version = 1;
        public RtsDifficulty difficulty;
        public RtsScenarioId scenarioId;
        public RtsFaction faction;
        public int waveNumber;
        public int secondsToNextWave;

        public int food;
        public int wood;
        public int gold;
        public int population;
        public int populationCapacity;
        public int attackTechnologyLevel;
        public int healthTechnologyLevel;
        public int armorTechnologyLevel;
        public bool meleeDoctrine;
        public bool rangedDoctrine;
        public bool mountedTactics;
        public bool siegeEngineering;
        public bool factionMastery;
        public float heroAbilityCooldownSeconds;
        public float heroRespawnSeconds;
        public string activeHeroCode;
        /// <summary>
        /// The planner type of the hero army's formation.
        /// </summary>
        public int heroArmyFormationType;
        public List<SavedHeroProgression> heroProgression = new List<SavedHeroProgression>();
        public int enemyKills;
        public int resourcesCollected;
        public int buildingsConstructed;
        public int unitsTrained;
        public int ageLevel;
        public float wonderVictorySeconds;
        public float sacredVictorySeconds;
        public int diplomacyFreeblades;
        public int diplomacyCaravan;
        public int diplomacySteppe;
        /// <summary>
        /// An RtsNeutralFaction value.
        /// </summary>
        public int diplomacySelectedFaction;

        public List<int> exploredFogCells = new List<int>();
        public List<SavedNeutralCamp> neutralCamps = new List<SavedNeutralCamp>();

        /// <summary>
        /// Written by QuestController; questType is an RtsQuestType and questFaction an
        /// RtsNeutralFaction.
        /// </summary>
        public bool questActive;
        public int questType;
        public int questFaction;
        public int questProgress;
        public int questTarget;
        public float questRemainingSeconds;
        public float questNextDelaySeconds;
        public int questKillBaseline;

        /// <summary>
        /// Written by ScenarioObjectiveController; scenarioStage is an RtsScenarioStage.
        /// </summary>
        public int scenarioStage;
        public int scenarioKillBaseline;
        public bool scenarioProsperityBonusClaimed;
        public bool scenarioDiplomacyBonusClaimed;
        public bool scenarioCampBonusClaimed;

        /// <summary>
        /// Written by CampaignEventController.
        /// </summary>
        public bool campaignFeudalReinforcementsTriggered;
        public bool campaignCampAmbushTriggered;
        public bool campaignCastleSuppliesTriggered;
        public bool campaignFinalCounterattackTriggered;

        /// <summary>
        /// Written only in a multi-map match, each by its own system when that system exists.
        /// </summary>
        public SavedMultiMapStrategicV3 multiMapStrategicV3;
        public SavedMultiMapCampaignV4 multiMapCampaignV4;
        public SavedMultiMapStreamingV5 multiMapStreamingV5;
        public SavedMultiMapFortressV7 multiMapFortressV7;
        public SavedMultiMapOccupationV9 multiMapOccupationV9;
        public SavedMultiMapProvinceV10 multiMapProvinceV10;
        public SavedThreeKingdomsWorldV11 threeKingdomsWorldV11;
        public SavedWorldMapV12 worldMapV12;

        /// <summary>
        /// Written only when a world region controller exists; activeRegion is an RtsWorldRegion.
        /// </summary>
        public bool peacefulTest;
        public bool multiRegionSave;
        public int activeRegion;
        public List<SavedRegionState> regions = new List<SavedRegionState>();

        /// <summary>
        /// The objects of the current scene. The lists are initialised because CaptureSaveData
        /// adds to them directly.
        /// </summary>
        public List<SavedUnit> units = new List<SavedUnit>();
        public List<SavedBuilding> buildings = new List<SavedBuilding>();
        public List<SavedResource> resources = new List<SavedResource>();
    }

    /// <summary>
    /// What RtsMultiMapSceneStreamingV5.Capture returns and Restore takes. No code in the game reads
    /// a field of it, so it holds none.
    /// </summary>
    [Serializable]
    public sealed class SavedMultiMapStreamingV5
    {
    }

    [Serializable]
    public sealed class SavedMultiMapFortressV7
    {
        public List<SavedMultiMapFortressStateV7> states = new List<SavedMultiMapFortressStateV7>();
    }

    [Serializable]
    public sealed class SavedMultiMapFortressStateV7
    {
        public string regionId;
        public float gateHp;
        public float gateMax;
        public bool gateOpen;
        public bool gateDestroyed;
        public float captureProgress;
        /// <summary>
        /// An RtsTeam value; restore clamps it to 0..1.
        /// </summary>
        public int capturingTeam;
        public float intel;
    }

    [Serializable]
    public sealed class SavedMultiMapOccupationV9
    {
        public List<SavedMultiMapCityOccupationV9> cities = new List<SavedMultiMapCityOccupationV9>();
    }

    [Serializable]
    public sealed class SavedMultiMapCityOccupationV9
    {
        public string regionId;
        public bool interiorUnlocked;
        public bool palaceSecured;
        public float palaceCapture;
        public float resistance;
        public float publicOrder;
        public float taxRate;
        public float treasuryGold;
        public int reserveGarrison;
        /// <summary>
        /// 0 pacify, 1 balanced, 2 levy.
        /// </summary>
        public int policy;
        /// <summary>
        /// An RtsTeam value; restore clamps it to 0..1.
        /// </summary>
        public int occupier;
    }

    [Serializable]
    public sealed class SavedMultiMapProvinceV10
    {
        public bool unityVictoryDeclared;
        public List<SavedProvinceStateV10> provinces = new List<SavedProvinceStateV10>();
    }

    [Serializable]
    public sealed class SavedProvinceStateV10
    {
        /// <summary>
        /// Restore finds the province by id and keeps its built name, capital and regions; they
        /// are written but not read back.
        /// </summary>
        public string id;
        public string name;
        public string capitalRegionId;
        public List<string> regionIds = new List<string>();
        /// <summary>
        /// An RtsTeam value; restore clamps it to 0..1.
        /// </summary>
        public int governorTeam;
        public string governorTitle;
        public float supply;
        public float taxTreasury;
        public float stability;
        public float rebellion;
    }

    [Serializable]
    public sealed class SavedThreeKingdomsWorldV11
    {
        public string selectedCity;
        public List<SavedWorldCityV11> cities = new List<SavedWorldCityV11>();
    }

    [Serializable]
    public sealed class SavedWorldCityV11
    {
        public string cityId;
        /// <summary>
        /// A faction name such as "Shu" or "Neutral", as in the world atlas.
        /// </summary>
        public string faction;
        public string commander;
        public int garrison;
        public float supply;
        public float loyalty;
        public float intel;
    }

    [Serializable]
    public sealed class SavedWorldMapV12
    {
        public string selectedCity;
    }
}
