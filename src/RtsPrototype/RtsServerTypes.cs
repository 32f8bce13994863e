/*
 * Declares plain data holders for a game server's outgoing telemetry and its control exchange. A
 * heartbeat payload nests faction, unit-role, hero, site, battle, siege, metadata and operations
 * records. A heartbeat response carries control commands, and a status payload reports on one
 * command. The types hold only public fields and no logic, and [Serializable] marks them for
 * serializers that read public fields, so each field's name and type form the shape of the
 * exchanged data.
 */
using System;

namespace RtsPrototype
{
    [Serializable]
    internal sealed class RtsServerFactionTelemetry
    {
        public int factionId;
        public string factionName;
        public int players;
        public int units;
        public int buildings;
        public int food;
        public int wood;
        public int gold;
        public int population;
        public int populationCapacity;
    }

    [Serializable]
    internal sealed class RtsServerUnitRoleTelemetry
    {
        public int factionId;
        public int roleId;
        public string roleName;
        public int aliveCount;
        public float avgHealth;
    }

    [Serializable]
    internal sealed class RtsServerHeroTelemetry
    {
        public string heroCode;
        public string heroName;
        public int factionId;
        public int level;
        public float health;
        public float maxHealth;
        public string status;
        public int corpsId;
    }

    [Serializable]
    internal sealed class RtsServerStrategicSiteTelemetry
    {
        public string siteName;
        public string siteKind;
        public int ownerTeam;
        public float capture01;
        public int foodTax;
        public int woodTax;
        public int goldTax;
    }

    [Serializable]
    internal sealed class RtsServerAnnouncementPayload
    {
        public string message;
    }

    [Serializable]
    internal sealed class RtsServerBattleTelemetry
    {
        public string battleId;
        public int playerUnits;
        public int enemyUnits;
        public float centerX;
        public float centerZ;
        public string intensity;
    }

    [Serializable]
    internal sealed class RtsServerSiegeTelemetry
    {
        public string siteName;
        public string buildingType;
        public int ownerTeam;
        public float health;
        public float maxHealth;
        public int nearbyEnemies;
    }

    [Serializable]
    internal sealed class RtsServerBattleOpsTelemetry
    {
        public float fps;
        public float frameMs;
        public int playerLostSinceLast;
        public int enemyLostSinceLast;
        public int retreatingUnits;
        public int lowMoraleUnits;
        public int activeBattles;
        public int activeSieges;
        public string heroDuel;
    }

    /// <summary>
    /// Top-level record that gathers counts, world state and the nested telemetry records.
    /// startedUtc is a string rather than a DateTime, so its format is decided wherever it is
    /// filled.
    /// </summary>
    [Serializable]
    internal sealed class RtsServerHeartbeatPayload
    {
        public string instanceId;
        public string serverName;
        public string status;
        public string matchId;
        public string mapName;
        public string gameMode;
        public int playersOnline;
        public int maxPlayers;
        public int totalUnits;
        public int totalBuildings;
        public float worldTime;
        public string startedUtc;
        /// <summary>
        /// Reference fields such as these arrays start out null until assigned, so code reading
        /// them should check for null before iterating.
        /// </summary>
        public RtsServerFactionTelemetry[] factions;
        public RtsServerUnitRoleTelemetry[] unitRoles;
        public RtsServerHeroTelemetry[] heroes;
        public RtsServerStrategicSiteTelemetry[] strategicSites;
        public RtsServerRuntimeMetadata metadata;
        public RtsServerBattleOpsTelemetry battleOps;
        public RtsServerBattleTelemetry[] battles;
        public RtsServerSiegeTelemetry[] sieges;
    }

    [Serializable]
    internal sealed class RtsServerRuntimeMetadata
    {
        public string unityVersion;
        public string platform;
        public string gameDataVersion;
        public int enemyUnits;
        public int enemyBuildings;
    }

    /// <summary>
    /// Unlike the other types, these field names are snake_case. With a serializer that maps by
    /// field name, each name must match its incoming key, so renaming one changes what is read.
    /// save_before is an int, not a bool.
    /// </summary>
    [Serializable]
    internal sealed class RtsServerControlCommand
    {
        public string command_uuid;
        public string instance_id;
        public string command_type;
        public string status;
        public int countdown_seconds;
        public int save_before;
        public string payload_json;
    }

    [Serializable]
    internal sealed class RtsServerHeartbeatResponse
    {
        public bool ok;
        public string serverUtc;
        public RtsServerControlCommand[] commands;
    }

    /// <summary>
    /// Reports the outcome of one command. commandUuid and instanceId carry the same values as
    /// command_uuid and instance_id of RtsServerControlCommand, but under camelCase names.
    /// </summary>
    [Serializable]
    internal sealed class RtsServerCommandStatusPayload
    {
        public string commandUuid;
        public string instanceId;
        public string status;
        public string message;
        public string saveName;
        public string savePath;
        public string reason;
    }
}
