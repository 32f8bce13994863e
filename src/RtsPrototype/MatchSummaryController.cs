/*
 * Once the match controller reports a finished match, scores it, keeps the result as Summary,
 * writes it as indented JSON to a file under the persistent data path and pauses the game by
 * setting the time scale to zero. Initialize must supply the match controller first, because
 * Update returns at once while it is unset. While the match is not finished, the frozen flag and
 * Summary are cleared each frame, so a restarted match gets a fresh summary. Other code can arm
 * the summary at once, or clear it together with the stored file and the statistics.
 */
using System;
using System.IO;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class MatchSummaryController : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points to this component, so
        /// destroying an older instance does not unset a newer one.
        /// </summary>
        public static MatchSummaryController Instance { get; private set; }

        RtsMatchController match;
        RtsBootstrap bootstrap;
        GameStatistics statistics;
        /// <summary>
        /// Makes FreezeSummary run once per finished match; cleared again when the match is no
        /// longer finished.
        /// </summary>
        bool frozen;
        string summaryPath;

        public MatchSummaryData Summary { get; private set; }
        public bool HasSummary => Summary != null;

        void Awake()
        {
            Instance = this;
            summaryPath = Path.Combine(Application.persistentDataPath, "rts-last-match-summary.json");
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Initialize(RtsMatchController matchController, RtsBootstrap worldBootstrap, GameStatistics gameStatistics)
        {
            match = matchController;
            bootstrap = worldBootstrap;
            statistics = gameStatistics;
        }

        void Update()
        {
            if (!match) return;

            if (!match.IsFinished)
            {
                frozen = false;
                Summary = null;
                return;
            }

            if (!frozen)
            {
                frozen = true;
                FreezeSummary();
                Time.timeScale = 0f;
            }

            // Update still runs at a time scale of zero, so this restart key works on the paused
            // summary screen.
            if (Input.GetKeyDown(KeyCode.F12))
                match.RestartCurrentMatch();
        }

        public void ForceCaptureNowV165()
        {
            if (!match || !match.IsFinished) return;
            // Skips the calculation if a summary is already frozen, but still pauses and logs.
            if (!frozen || Summary == null)
            {
                frozen = true;
                FreezeSummary();
            }
            Time.timeScale = 0f;
            Debug.Log("[V165 EXIT] statistics screen armed immediately • reason=" + match.EndReason);
        }

        public void ClearSummaryAndStoredDataV164()
        {
            Summary = null;
            frozen = false;
            // A failed delete is logged as a warning rather than thrown, so the statistics reset
            // below still runs.
            try
            {
                if (!string.IsNullOrEmpty(summaryPath) && File.Exists(summaryPath))
                    File.Delete(summaryPath);
            }
            catch (Exception e) { Debug.LogWarning("Could not clear last match summary: " + e.Message); }
            GameStatistics.Instance?.ResetAllV164();
            Debug.Log("[V164 STATS RESET] summary + stored last-match file cleared");
        }

        void FreezeSummary()
        {
            PlayerEconomy economy = FindAnyObjectByType<PlayerEconomy>();
            AgeProgressionController ages = AgeProgressionController.Instance;
            // Without statistics every count is zero; without the age controller age defaults to 1
            // and empire score to 0.
            int enemyKills = statistics != null ? statistics.EnemyKills : 0;
            int resourcesCollected = statistics != null ? statistics.ResourcesCollected : 0;
            int buildings = statistics != null ? statistics.BuildingsConstructed : 0;
            int trained = statistics != null ? statistics.UnitsTrained : 0;
            int playerUnitsLost = statistics != null ? statistics.PlayerUnitsLost : 0;
            int playerBuildingsLost = statistics != null ? statistics.PlayerBuildingsLost : 0;
            int enemyBuildingsDestroyed = statistics != null ? statistics.EnemyBuildingsDestroyed : 0;
            int age = ages != null ? ages.AgeLevel : 1;
            int empire = ages != null ? ages.EmpireScore : 0;

            // Example: a win after 600 seconds with 10 kills, 1000 resources collected, age 2 and
            // no losses gives 1500 + 800 + 200 + 400 + 900 time bonus = 3800.
            int score = 0;
            score += (match.PlayerVictory ? 1500 : 250);
            score += enemyKills * 80;
            score += enemyBuildingsDestroyed * 250;
            score += resourcesCollected / 5;
            score += buildings * 120;
            score += trained * 45;
            score += Mathf.Max(0, age - 1) * 400;
            score += empire / 4;
            score -= playerUnitsLost * 55;
            score -= playerBuildingsLost * 180;
            if (match.PlayerVictory)
            {
                // The full 900 goes to wins by 900 seconds; it then drops one point per second and
                // reaches zero at 1800.
                int timeBonus = Mathf.Clamp(1800 - Mathf.FloorToInt(match.ElapsedSeconds), 0, 900);
                score += timeBonus;
            }

            // Losses can push the raw score below zero, so finalScore is clamped at 0.
            Summary = new MatchSummaryData
            {
                victory = match.PlayerVictory,
                reason = match.EndReason,
                elapsedSeconds = match.ElapsedSeconds,
                finalScore = Mathf.Max(0, score),
                enemyKills = enemyKills,
                resourcesCollected = resourcesCollected,
                buildingsConstructed = buildings,
                unitsTrained = trained,
                playerUnitsLost = playerUnitsLost,
                playerBuildingsLost = playerBuildingsLost,
                enemyBuildingsDestroyed = enemyBuildingsDestroyed,
                finalPlayerUnits = match.PlayerUnits,
                finalEnemyUnits = match.EnemyUnits,
                finalEnemyBuildings = match.EnemyBuildings,
                ageLevel = age,
                empireScore = empire,
                food = economy != null ? economy.Food : 0,
                wood = economy != null ? economy.Wood : 0,
                gold = economy != null ? economy.Gold : 0,
                recordedUtc = DateTime.UtcNow.ToString("o")
            };

            // If the write fails, the in-memory Summary is kept and the final score is still
            // logged.
            try { File.WriteAllText(summaryPath, JsonUtility.ToJson(Summary, true)); }
            catch (Exception e) { Debug.LogWarning("Could not write last match summary: " + e.Message); }
            GameEventLog.Instance?.Add("Final score: " + Summary.finalScore);
        }
    }
}
