/*
 * Plain serializable records describe a saved game: a multi-map strategic layer with regional
 * stockpiles and armies, a campaign layer with sieges, reinforcements and logistics transfers,
 * hero progression, and per-region snapshots of units, buildings, resources and explored fog
 * cells, plus neutral camps. None of the types has behaviour; other code fills and reads their
 * public fields. Multi-map records refer to regions by string id, while SavedRegionState keys a
 * region by an int, so the two layers do not share a key type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    [Serializable]
    public sealed class SavedMultiMapStrategicV3
    {
        /// <summary>
        /// The lists start as empty instances, so a newly constructed record can be appended to
        /// without a null check.
        /// </summary>
        public List<SavedMultiMapStockpile> stockpiles = new List<SavedMultiMapStockpile>();
        public List<SavedMultiMapStrategicArmy> armies = new List<SavedMultiMapStrategicArmy>();
    }

    [Serializable]
    public sealed class SavedMultiMapStockpile
    {
        public string regionId;
        public float food;
        public float wood;
        public float gold;
        public float supply;
        public float occupation;
        public bool blockaded;
    }

    [Serializable]
    public sealed class SavedMultiMapStrategicArmy
    {
        public string id;
        public int team;
        public string regionId;
        public string destinationId;
        public int strength;
        public float morale;
        public bool travelling;
        public bool sieging;
        /// <summary>
        /// remainingSeconds is a countdown in seconds, like the fields of the same name in the
        /// reinforcement and logistics records.
        /// </summary>
        public float remainingSeconds;
    }

    [Serializable]
    public sealed class SavedMultiMapCampaignV4
    {
        /// <summary>
        /// A new record holds "logical" streaming with route visuals shown until loaded values
        /// replace these defaults.
        /// </summary>
        public string streamingMode = "logical";
        public bool routeVisualsVisible = true;
        public List<SavedMultiMapSiege> sieges = new List<SavedMultiMapSiege>();
        public List<SavedMultiMapReinforcement> reinforcements = new List<SavedMultiMapReinforcement>();
        public List<SavedMultiMapLogistics> logistics = new List<SavedMultiMapLogistics>();
    }

    [Serializable]
    public sealed class SavedMultiMapSiege
    {
        public string regionId;
        public int attacker;
        public float fortificationHp;
        /// <summary>
        /// Storing both current and maximum fortification HP lets a restored siege keep its
        /// proportion. For example, 250 of 1000 means a quarter remains.
        /// </summary>
        public float fortificationMax;
        public float seconds;
        public bool active;
    }

    [Serializable]
    public sealed class SavedMultiMapReinforcement
    {
        public string fromRegion;
        public string toRegion;
        public int team;
        public int strength;
        public float remainingSeconds;
    }

    [Serializable]
    public sealed class SavedMultiMapLogistics
    {
        public string fromRegion;
        public string toRegion;
        public float food;
        public float wood;
        public float gold;
        public float supply;
        public float remainingSeconds;
    }

    [Serializable]
    public sealed class SavedHeroProgression
    {
        public string heroCode;
        public bool recruited;
        public int experience;
        /// <summary>
        /// level and skillLevel start at 1, while experience starts at 0.
        /// </summary>
        public int level = 1;
        public int skillLevel = 1;
    }

    [Serializable]
    public sealed class SavedRegionState
    {
        public int regionId;
        public string displayName;
        public bool built;
        public int visits;
        public List<SavedUnit> units = new List<SavedUnit>();
        public List<SavedBuilding> buildings = new List<SavedBuilding>();
        public List<SavedResource> resources = new List<SavedResource>();
        /// <summary>
        /// Explored fog cells are stored as int indices, with one list entry per cell.
        /// </summary>
        public List<int> exploredFogCells = new List<int>();
    }

    [Serializable]
    public sealed class SavedUnit
    {
        public RtsTeam team;
        public RtsUnitRole role;
        public Vector3 position;
        public float health;
        public int experience;
        public bool isElite;
        public bool isCommander;
        public bool isHero;
        public ResourceType carriedResource;
        public int carriedAmount;
        /// <summary>
        /// A new unit record has an empty hero code, a siegeMode of -1 and automatic gathering
        /// turned on. siegeMode is a plain int, not an enum.
        /// </summary>
        public string armyHeroCode = string.Empty;
        public int siegeMode = -1;
        public bool autoResourceGather = true;
    }

    [Serializable]
    public sealed class SavedBuilding
    {
        public RtsTeam team;
        public RtsBuildingType type;
        public Vector3 position;
        public float health;
        public Vector3 rallyPoint;
        /// <summary>
        /// A Vector3 cannot be null, so hasRallyPoint records whether rallyPoint holds a real
        /// position.
        /// </summary>
        public bool hasRallyPoint;
        public int upgradeLevel;
        public float rotationY;
        public bool gateOpen;
        public bool isUnderConstruction;
    }

    [Serializable]
    public sealed class SavedNeutralCamp
    {
        public int campId;
        public bool playerControlled;
        public float captureProgress;
        public float recruitCooldownSeconds;
        public bool rewardClaimed;
    }

    [Serializable]
    public sealed class SavedResource
    {
        public ResourceType type;
        public Vector3 position;
        public Vector3 scale;
        /// <summary>
        /// Keeping remaining next to initialCapacity lets a restored node keep its depletion. For
        /// example, 300 of 1200 means a quarter is left.
        /// </summary>
        public int remaining;
        public int initialCapacity;
    }
}
