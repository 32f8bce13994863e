using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Match counters for the HUD, the objectives, the quests and the end-of-match summary. Only
    /// the player side is counted: kills and trained units are the player's, losses are the
    /// player's, destroyed buildings are the enemy's.
    /// </summary>
    public sealed class GameStatistics : MonoBehaviour
    {
        /// <summary>
        /// Set by the most recent Awake. OnDestroy clears it only while this instance still holds
        /// it.
        /// </summary>
        public static GameStatistics Instance { get; private set; }
        public int EnemyKills { get; private set; }
        public int ResourcesCollected { get; private set; }
        public int BuildingsConstructed { get; private set; }
        public int UnitsTrained { get; private set; }
        public int PlayerUnitsLost { get; private set; }
        public int PlayerBuildingsLost { get; private set; }
        public int EnemyBuildingsDestroyed { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void RecordKill() { EnemyKills++; }
        /// <summary>
        /// Zero and negative amounts are ignored, so the total never goes down.
        /// </summary>
        public void RecordResources(int amount) { if (amount > 0) ResourcesCollected += amount; }
        public void RecordBuilding() { BuildingsConstructed++; }
        public void RecordTrainedUnit() { UnitsTrained++; }
        public void RecordPlayerUnitLost() { PlayerUnitsLost++; }
        public void RecordPlayerBuildingLost() { PlayerBuildingsLost++; }
        public void RecordEnemyBuildingDestroyed() { EnemyBuildingsDestroyed++; }

        /// <summary>
        /// Copies back the four counters a save file holds. The loss and destruction counters are
        /// not saved, so they start again from zero, as they do for a restarted match.
        /// </summary>
        public void Restore(int enemyKills, int resourcesCollected, int buildingsConstructed, int unitsTrained)
        {
            EnemyKills = Mathf.Max(0, enemyKills); ResourcesCollected = Mathf.Max(0, resourcesCollected);
            BuildingsConstructed = Mathf.Max(0, buildingsConstructed); UnitsTrained = Mathf.Max(0, unitsTrained);
            PlayerUnitsLost = 0; PlayerBuildingsLost = 0; EnemyBuildingsDestroyed = 0;
        }

        /// <summary>
        /// Clears every counter before a new match, so it does not start with the last match's
        /// numbers.
        /// </summary>
        public void ResetAllV164()
        {
            EnemyKills = 0; ResourcesCollected = 0; BuildingsConstructed = 0; UnitsTrained = 0;
            PlayerUnitsLost = 0; PlayerBuildingsLost = 0; EnemyBuildingsDestroyed = 0;
        }
    }
}
