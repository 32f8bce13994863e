/*
 * Keeps campaign progress for three scenarios in PlayerPrefs: the highest unlocked scenario index
 * and a bitmask of completed ones. Both are loaded in Awake and written back and saved on each
 * change. Completing a scenario sets its bit, unlocks the next index and logs both events to the
 * game event log. The static Instance gives other code access while this component lives.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class CampaignProgressionController : MonoBehaviour
    {
        private const string UnlockKey = "RTS_CAMPAIGN_MAX_UNLOCKED_V1";
        private const string CompletedMaskKey = "RTS_CAMPAIGN_COMPLETED_MASK_V1";
        public static CampaignProgressionController Instance { get; private set; }
        public int MaxUnlockedScenario { get; private set; }
        public int CompletedMask { get; private set; }

        /// <summary>
        /// Shows the unlock index one-based, so with MaxUnlockedScenario 1 it reads "unlocked 2/3".
        /// </summary>
        public string Status => "Campaign " + CompletedCount + "/3 complete | unlocked " + (MaxUnlockedScenario + 1) + "/3";
        public int CompletedCount
        {
            get
            {
                int n = 0;
                // Counts only bits 0 to 2 and ignores any higher stored bits; a stored mask of 5
                // (binary 101) gives 2.
                for (int i = 0; i < 3; i++) if ((CompletedMask & (1 << i)) != 0) n++;
                return n;
            }
        }

        void Awake()
        {
            Instance = this;
            // A saved unlock value outside 0 to 2 is clamped on load, while the completed mask is
            // taken as stored.
            MaxUnlockedScenario = Mathf.Clamp(PlayerPrefs.GetInt(UnlockKey, 0), 0, 2);
            CompletedMask = PlayerPrefs.GetInt(CompletedMaskKey, 0);
        }

        public bool IsUnlocked(RtsScenarioId scenario) => (int)scenario <= MaxUnlockedScenario;
        public bool IsCompleted(RtsScenarioId scenario) => (CompletedMask & (1 << (int)scenario)) != 0;

        public void EnsureUnlocked(RtsScenarioId scenario)
        {
            int id = Mathf.Clamp((int)scenario, 0, 2);
            // Unlocking only moves forward, so asking for an already unlocked or lower scenario
            // writes nothing.
            if (id <= MaxUnlockedScenario) return;
            MaxUnlockedScenario = id;
            PlayerPrefs.SetInt(UnlockKey, MaxUnlockedScenario);
            PlayerPrefs.Save();
        }

        public void MarkScenarioCompleted(RtsScenarioId scenario)
        {
            int id = Mathf.Clamp((int)scenario, 0, 2);
            int bit = 1 << id;
            // first is computed before the bit is set, so the completion log entry appears only
            // the first time.
            bool first = (CompletedMask & bit) == 0;
            CompletedMask |= bit;
            int oldUnlocked = MaxUnlockedScenario;
            // Completing scenario 1 with MaxUnlockedScenario 1 raises it to 2 and logs the unlock;
            // completing index 2 unlocks nothing further.
            if (id < 2) MaxUnlockedScenario = Mathf.Max(MaxUnlockedScenario, id + 1);
            PlayerPrefs.SetInt(UnlockKey, MaxUnlockedScenario);
            PlayerPrefs.SetInt(CompletedMaskKey, CompletedMask);
            PlayerPrefs.Save();
            if (first) GameEventLog.Instance?.Add("Campaign completed: " + GetScenarioName(scenario));
            if (MaxUnlockedScenario > oldUnlocked) GameEventLog.Instance?.Add("New campaign unlocked: " + GetScenarioName((RtsScenarioId)MaxUnlockedScenario));
        }

        public static string GetScenarioName(RtsScenarioId scenario)
        {
            switch (scenario)
            {
                case RtsScenarioId.IronSiege: return "Iron Siege";
                case RtsScenarioId.ThreeBanners: return "Three Banners";
                default: return "Frontier Conquest";
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
