/*
 * Declares the game's shared vocabulary: enumerations for UI icons and states, factions,
 * buildings, units, terrain, diplomacy, court politics, combat, economy, scenarios and settings.
 * It also holds the ICombatTarget contract and a set of visual asset path constants. Only the
 * RtsFaction aliases set explicit values, so every other member's number is its position counting
 * from zero, and an unassigned field takes the first member.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Members are numbered by position, and Unity stores enum fields as integers, so inserting or
    /// reordering members shifts the meaning of already serialized icon values. Names such as
    /// Barracks or Wood carry different numbers here than in RtsBuildingType or ResourceType, so
    /// convert between them by name.
    /// </summary>
    public enum UiIconId
    {
        Move, Attack, AttackMove, Stop, HoldPosition, Patrol, Guard, Follow, SelectAll, SelectSameType,
        Formation, SpreadFormation, Retreat, Return, Capture, Occupy, Plunder, RallyPoint, Health, Defense,
        Armor, Range, Speed, Level, Experience, Commander, Army, Population, AttackSpeed, Morale, Cargo,
        Position, Threat, ResourceAmount, WorkerCount, LoadUnit, UnloadUnit, Embark, Disembark, Heal, Repair,
        Build, Demolish, Upgrade, TrainUnit, CancelTraining, SetRallyPoint, CaptureBuilding, TownCenter,
        Barracks, Stable, Market, Farm, House, WatchTower, Blacksmith, Stronghold, RecruitmentHall,
        HouseholdOffice, Granary, LumberCamp, MiningCamp, Temple, SiegeWorkshop, Gate, Wall, Wonder,
        Armory, Cooperative, AgriculturalExtensionCenter, Harbor, Gold, Silver, Iron, Tin, Stone,
        Wood, Food, Herbs, WorldMap, LocalMap, Capital, City, Camp, NeutralCamp, FriendlyCamp,
        EnemyCamp, Passage, MountainPass, CentralRegion, River, Sea,
        PlayerArmy, FriendlyArmy, EnemyArmy, NeutralArmy, Objective, Captured, Contested,
        UnderAttack, Map, Minimap, ZoomIn, ZoomOut, CenterCamera, FollowUnit, HomeCapital, PingMap, ObjectiveMarker,
        MoveBoat, FishingBoat, TouristBoat, TransportBoat, Warship, LoadPassengers, UnloadPassengers, Fishing, WaterRally, ReturnToHarbor,
        Settings, Save, Load, MainMenu, Resume, Surrender, ExitGame, Statistics, Help, Practice, Credits,
        Close, Back, Next, Previous, Confirm, Cancel, Warning, Information, Lock, Unlock, Selected,
        Disabled, Cooldown, Unavailable, Friendly, Enemy, Neutral, Critical,
        Ability, ControlGroupActive, ControlGroupEmpty, DiplomacyAlly, Physics, Explored, Garrison, Recruit, Worker,
        Resource, Promote, Loyalty, Missing, Mute, Speaker, Refresh
    }

    /// <summary>
    /// Normal is member 0 and so the default state.
    /// </summary>
    public enum RtsUiVisualState
    {
        Normal, Hover, Pressed, Selected, Disabled, Cooldown, Unavailable, Warning, Critical
    }

    /// <summary>
    /// The default value is HanCourt, not None, since None is member 12.
    /// </summary>
    public enum RtsFaction
    {
        HanCourt,
        Wei,
        Shu,
        Wu,
        Jin,
        LuBu,
        DongZhuo,
        YuanShao,
        YuanShu,
        LiuBiao,
        LiuZhang,
        MengHuo,
        None,

        /// <summary>
        /// The four aliases share values 0 to 3 with the names above, so comparisons treat Kingdom
        /// and HanCourt as equal, and .NET does not guarantee which of the two names ToString
        /// returns.
        /// </summary>
        Kingdom = HanCourt,
        IronLegion = Wei,
        VerdantLeague = Shu,
        SteppeHorde = Wu
    }
    public enum RtsNeutralFaction { Freeblades, GuildCaravan, SteppeClans }
    public enum CourtBloc { Loyalist, Hawk, Dove, Reformist, Aristocrat }
    public enum CourtOffice { Chancellor, GrandGeneral, GrandCommandant, Governor }

    public enum RtsBuildingType
    {
        House,
        Barracks,
        Stronghold,
        TownCenter,
        Farm,
        WatchTower,
        Stable,
        Market,
        Wall,
        Blacksmith,
        Granary,
        LumberCamp,
        MiningCamp,
        Temple,
        SiegeWorkshop,
        Gate,
        Wonder,
        RecruitmentHall,
        HouseholdOffice,
        Armory,
        Cooperative,
        AgriculturalExtensionCenter,
        Harbor
    }

    public enum RtsBoatTypeV135 { Fishing, Tourist, Warship }

    public enum RtsUnitRole
    {
        Worker,
        Swordsman,
        Archer,
        Siege,
        Cavalry,
        Scout,
        Healer,
        Pikeman,
        Crossbowman,
        RoyalGuard,
        IronJuggernaut,
        LongbowRanger,
        SteppeLancer,
        FemaleSwordsman,
        FemalePikeman,
        FemaleArcher,
        /// <summary>
        /// None sits at 16, with Infantry after it at 17, so None is not the default; an unset role
        /// reads as Worker.
        /// </summary>
        None,
        Infantry
    }

    /// <summary>
    /// Contract for anything that can be attacked: an id, an owning team, a liveness flag, a world
    /// position for targeting and a damage entry point taking a float amount.
    /// </summary>
    public interface ICombatTarget
    {
        int CombatId { get; }
        RtsTeam Team { get; }
        bool IsAlive { get; }
        Vector3 CombatPosition { get; }
        void TakeDamage(float amount);
    }

    /// <summary>
    /// StrategicNodeKind lists Village before Pass, unlike StrategicSiteKind, so an integer cast
    /// between the two swaps those kinds; convert by name.
    /// </summary>
    public enum StrategicSiteKind { County, Pass, Village }
    public enum StrategicNodeKind { County, Village, Pass, Bridge, Ferry, Fortress, RoyalCity, Stronghold }
    public enum StrategicSkillKind { SupplyRaid, Discord, Ambush, Hex, Assassinate }
    public enum StrategicAIMode { DefendCapital, SecurePass, SeizeCounty, RaidSupply, GatherStrength, AssaultCapital }
    public enum CourtOpinionKind { Administration, Defense, Warfare }
    public enum ClanStance { Hostile, Wary, Neutral, Supportive, Loyal }
    public enum SuccessionStatus { Stable, HeirAppointed, Regency, Contested, CivilCrisis }

    /// <summary>
    /// Shares FireAttack, Ambush and Feint with StrategemType but at different positions, so
    /// numbers from one are not valid in the other.
    /// </summary>
    public enum HeroSkillType
    {
        Charge,
        BreakFormation,
        Rally,
        FireAttack,
        Ambush,
        Feint,
        Hex,
        Insight,
        Backstab
    }

    public enum SpyMissionResult { None, Success, Wounded, Captured, CounterKilled }
    public enum OfficerBattleState { Active, Wounded, Captured, Defected, Fallen }
    public enum OfficerRelationType { OathBrother, Friend, LordRetainer, Rival, Nemesis }

    /// <summary>
    /// Small is member 0 and the default preset.
    /// </summary>
    public enum RtsMapSizePreset
    {
        Small,
        Standard,
        Large4x
    }

    public enum RtsDayNightMode { Cycle, DayOnly }

    public enum RtsGameMode
    {
        SingleMap,
        Practice,
        MultiMapSiege
    }

    /// <summary>
    /// Easy is member 0, so an unset difficulty reads as Easy.
    /// </summary>
    public enum RtsDifficulty
    {
        Easy,
        Normal,
        Hard
    }

    public enum RtsGraphicsPreset { Low, Medium, High, Ultra, Custom }
    public enum RtsContextPanelShape { Rectangle, Circle }

    public enum RtsScenarioId
    {
        FrontierConquest,
        IronSiege,
        ThreeBanners
    }

    public enum RtsScenarioStage
    {
        ReachFeudalAge,
        SecureNeutralCamp,
        DefeatRaiders,
        ReachCastleAge,
        BreakEnemyStronghold,
        Completed
    }

    public enum RtsVictoryMode
    {
        Conquest,
        DestroyEnemyBase,
        Wonder,
        SacredSites
    }

    /// <summary>
    /// Only two sides exist; an unset team reads as Player.
    /// </summary>
    public enum RtsTeam
    {
        Player,
        Enemy
    }

    public enum PrisonerDisposition
    {
        Hold,
        Recruit,
        Ransom,
        Exchange,
        Release,
        Execute
    }

    public enum TerritorialTaxPolicy { Light, Normal, Heavy }

    /// <summary>
    /// Ordered from most hostile to most friendly, from War at 0 up to Allied at 4;
    /// DiplomacyRelation is a separate three-step scale with other numbers.
    /// </summary>
    public enum DiplomaticStatus
    {
        War,
        Hostile,
        Neutral,
        Truce,
        Allied
    }

    /// <summary>
    /// Same order as CourtOffice, so the two match member for member by number.
    /// </summary>
    public enum GovernmentOfficeType { ChancellorOffice, GrandGeneralOffice, GrandCommandantOffice, GovernorOffice }
    public enum FactionSurvivalState { Stable, CapitalLost, ExiledCourt, Restoration, Destroyed }
    public enum CapitalDepotType { Granary, Arsenal, SiegeWorkshop, TradeDepot }
    public enum HeroArchetype { Warrior, Champion, Strategist, Mystic, Assassin }
    public enum HeroDataGradeV63 { ExistingSnapshot, DonorCommandStaff, BalancedRosterCompletion }
    public enum NavalShipRole { PatrolBoat, EscortShip, WarJunk, Flagship }
    public enum DockAlertSeverity { None, Info, Warning, Critical }
    public enum ArmyWing { Vanguard, Center, Rear, MobileCavalry }
    public enum LogisticsTerrainType { ImperialRoad, DirtRoad, ForestTrack, MountainTrack, Bridge, Ferry }
    public enum TacticalTerrainType { Plains, Forest, MountainRoad, RiverBank, ImperialRoad, Pass }
    /// <summary>
    /// The order differs from SiegeEngineType, where Ladder is 1 and Catapult 2, so convert between
    /// them by name rather than by number.
    /// </summary>
    public enum SiegeEngineMode { BatteringRam, Catapult, AssaultLadder }
    public enum SiegeEngineType { Ram, Ladder, Catapult }
    public enum FactionBannerPatternV63 { Solid, Border, VerticalStripe, HorizontalStripe, Diagonal, DoubleStripe, CenterBand, Quartered }
    public enum RouteInfrastructureType { RelayStation, HorsePost, MountainPass, PatrolFort }
    public enum CommandFeedbackType
    {
        Move,
        Attack,
        GatherFood,
        GatherWood,
        GatherGold,
        Build,
        Repair,
        DropOff,
        Farm,
        Garrison
    }

    public enum CommandStaffRole
    {
        Commander,
        Deputy,
        Strategist
    }

    public enum RtsCombatStance
    {
        Aggressive,
        HoldGround,
        Defensive,
        NoAttack
    }

    public enum StrategemType
    {
        FireAttack,
        Ambush,
        Feint,
        CutSupply,
        HoldFast,
        LureEnemy,
        Reinforce
    }

    public enum RtsFormationType
    {
        Grid,
        Line,
        Wedge,
        CraneWing,
        GooseWing
    }

    public enum RtsAbilityType
    {
        RallyRoar,
        Guard,
        Heal,
        CavalryCharge,
        Boarding,
        FirePatch,
        CannonBarrage,
        ArrowVolley,
        AutoRepair
    }

    /// <summary>
    /// Food is 0 and the default; EnvironmentSpriteVisual maps trees to Wood, bushes and rice
    /// sheaves to Food, and rocks to Stone.
    /// </summary>
    public enum ResourceType
    {
        Food,
        Wood,
        Gold,
        Stone,
        Iron,
        Herbs,
        Silver
    }

    public enum WorkerAgriculturalTech
    {
        GeneralGatherSpeed,
        FoodGatherSpeed,
        FoodYield,
        MiningGatherSpeed,
        IronYield,
        CarryCapacity
    }

    public enum RegionalProductionType
    {
        TuntianFarm,
        Farmstead,
        Smithy,
        CarpenterWorkshop,
        CityMarket
    }

    /// <summary>
    /// Manual is member 0, the default automation mode.
    /// </summary>
    public enum RtsWorkerAutomationMode
    {
        Manual,
        ContinueAssignedWork,
        SmartEconomy,
        FullAuto
    }

    public enum RtsNotificationType
    {
        Info,
        Warning,
        Error,
        Success,
        AgeUp,
        BuildingUpgradeSuccess,
        BuildingUpgradeFailure
    }

    public enum CombatSpriteEffect
    {
        Arrow,
        FireArrow,
        ArrowVolley,
        BattleCry,
        Heal,
        CavalryCharge,
        Slash,
        Thrust
    }

    public enum DiplomacyRelation
    {
        Hostile,
        Neutral,
        Allied
    }

    public enum RtsQuestType
    {
        CaptureCamp,
        RecruitMercenary,
        SendTribute,
        DefeatEnemies
    }

    /// <summary>
    /// Const values are copied into every compiled caller, so changing one requires rebuilding the
    /// code that uses it. The paths carry no file extension.
    /// </summary>
    public static class ThreeKingdomsVisualAssetPolicy
    {
        public const string UnitPortraitAtlasPath = "Sprites/UnitPortraitAtlas";
        public const string OfficerPortraitAtlasPath = "Sprites/ThreeKingdoms/OfficerWorldAtlas";
        public const string UnitWorldBaseAtlasV2Path = "Sprites/ThreeKingdoms/UnitBaseAtlasTKV2";
        public const string UnitWorldEliteAtlasV2Path = "Sprites/ThreeKingdoms/UnitEliteAtlasTKV2";
        public const string OfficerWorldAtlasV2Path = "Sprites/ThreeKingdoms/OfficerAtlasTKV2";
        public const string WorldUnitFolder = "Sprites/ThreeKingdoms/Units/";
        /// <summary>
        /// A compile-time true, so any branch testing it is fixed when the code is built.
        /// </summary>
        public const bool PreserveHudPortraits = true;
        /// <summary>
        /// Plain text that records the atlas grid layouts: base 3 by 3, elite 3 by 2 and officers 3
        /// by 3.
        /// </summary>
        public const string WorldAtlasGrid = "base 3x3, elite 3x2, officers 3x3";
    }

    public enum RtsWorldRegion
    {
        HomeFront,
        CentralRegion,
        ForestPass,
        MountainFort,
        RiverCrossing
    }

    /// <summary>
    /// None is first, so an unset seed kind reads as None.
    /// </summary>
    public enum RtsPhysicalSeedKindV60 { None, Unit, Building, Resource }
}
