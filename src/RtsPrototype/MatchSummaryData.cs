/*
 * Holds one match's outcome, timing, score, combat, construction and resource totals, and a
 * recorded timestamp as plain public fields. Marking it [Serializable] lets Unity's serializer and
 * JsonUtility read and write those public fields.
 */
using System;
namespace RtsPrototype
{
    [Serializable]
    public sealed class MatchSummaryData
    {
        public bool victory;
        public string reason;
        public float elapsedSeconds;
        public int finalScore;
        public int enemyKills;
        public int resourcesCollected;
        public int buildingsConstructed;
        public int unitsTrained;
        public int playerUnitsLost;
        public int playerBuildingsLost;
        public int enemyBuildingsDestroyed;
        public int finalPlayerUnits;
        public int finalEnemyUnits;
        public int finalEnemyBuildings;
        public int ageLevel;
        public int empireScore;
        public int food;
        public int wood;
        public int gold;
        public string recordedUtc;
    }
}
