/*
 * Keeps a reputation score from -100 to 100 for each of three neutral factions and maps each score
 * to a relation that sets capture-time multipliers and recruit cooldowns. Initialize supplies the
 * economy and sets the static Instance, so tribute fails until it has run. The Quote key cycles
 * the selected faction and the Slash key sends tribute, which spends 75 gold for 25 reputation.
 * Camp captures raise or lower reputation depending on the relation, and Restore reloads clamped
 * scores and the selection.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Lightweight tribute, reputation and peaceful recruit state for neutral powers.
    /// </summary>
    public sealed class DiplomacyController : MonoBehaviour
    {
        private const int TributeGold = 75;
        private const int TributeReputation = 25;

        /// <summary>
        /// Indexed by the faction enum's integer value, so valid factions are 0 to 2. Restore fills
        /// index 0, 1 and 2 as Freeblades, caravan and steppe.
        /// </summary>
        private readonly int[] reputation = new int[3];

        private PlayerEconomy economy;
        private int selectedFaction;

        public static DiplomacyController Instance { get; private set; }

        /// <summary>
        /// selectedFaction stays within 0..2 because CycleFaction wraps it and Restore clamps it.
        /// </summary>
        public RtsNeutralFaction SelectedFaction { get { return (RtsNeutralFaction)selectedFaction; } }
        public string SelectedFactionName { get { return GetFactionName(SelectedFaction); } }
        public int SelectedReputation { get { return reputation[selectedFaction]; } }
        public DiplomacyRelation SelectedRelation { get { return GetRelation(SelectedFaction); } }
        public string Status { get { return SelectedFactionName + ": " + SelectedRelation + " (" + SelectedReputation + ")"; } }

        public void Initialize(PlayerEconomy playerEconomy)
        {
            // Instance is set here rather than in Awake, so it stays null until Initialize is
            // called.
            Instance = this;
            economy = playerEconomy;
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Quote)) CycleFaction();
            if (Input.GetKeyDown(KeyCode.Slash)) SendTribute();
        }

        public void CycleFaction()
        {
            // Wraps 2 back to 0.
            selectedFaction = (selectedFaction + 1) % reputation.Length;
            GameEventLog.Instance?.Add("Diplomacy selected: " + Status);
        }

        public bool SendTribute()
        {
            // A missing economy or failed spend logs the shortfall and returns false with
            // reputation unchanged.
            if (economy == null || !economy.TrySpend(0, 0, TributeGold))
            {
                GameEventLog.Instance?.Add("Diplomacy: need " + TributeGold + " Gold for tribute");
                return false;
            }

            // Starting from 0, one tribute reaches 25 (Neutral) and a second reaches 50 (Allied).
            AddReputation(SelectedFaction, TributeReputation);
            QuestController.Instance?.NotifyTributeSent(SelectedFaction);
            GameEventLog.Instance?.Add("Tribute sent to " + SelectedFactionName + ": relation " + SelectedRelation + " (" + SelectedReputation + ")");
            return true;
        }

        public void OnCampCaptured(RtsNeutralFaction faction)
        {
            // An Allied faction gains 5 and stays Allied. Any other faction loses 25, e.g. Neutral
            // 0 drops to -25, which is Hostile.
            if (GetRelation(faction) == DiplomacyRelation.Allied)
            {
                AddReputation(faction, 5);
                GameEventLog.Instance?.Add(GetFactionName(faction) + " peacefully joined your cause");
            }
            else
            {
                AddReputation(faction, -25);
                GameEventLog.Instance?.Add(GetFactionName(faction) + " resents the seizure: " + GetRelation(faction));
            }
        }

        public DiplomacyRelation GetRelation(RtsNeutralFaction faction)
        {
            int score = reputation[(int)faction];
            // Thresholds are inclusive: 50 is Allied, -25 is Hostile, and -24 through 49 are
            // Neutral.
            if (score >= 50) return DiplomacyRelation.Allied;
            if (score <= -25) return DiplomacyRelation.Hostile;
            return DiplomacyRelation.Neutral;
        }

        public float GetCaptureTimeMultiplier(RtsNeutralFaction faction)
        {
            switch (GetRelation(faction))
            {
                // Hostile factions take 35% longer to capture, while Allied ones take 60% of the
                // base time.
                case DiplomacyRelation.Hostile: return 1.35f;
                case DiplomacyRelation.Allied: return 0.60f;
                default: return 1f;
            }
        }

        public float GetRecruitCooldown(RtsNeutralFaction faction)
        {
            switch (GetRelation(faction))
            {
                case DiplomacyRelation.Hostile: return 55f;
                case DiplomacyRelation.Allied: return 30f;
                default: return 45f;
            }
        }

        public int GetReputation(RtsNeutralFaction faction)
        {
            return reputation[(int)faction];
        }

        public void RewardReputation(RtsNeutralFaction faction, int amount)
        {
            AddReputation(faction, amount);
        }

        public void Restore(int freeblades, int caravan, int steppe, int selected)
        {
            // Loaded values are clamped the same way as live changes, e.g. 250 restores as 100.
            reputation[0] = Mathf.Clamp(freeblades, -100, 100);
            reputation[1] = Mathf.Clamp(caravan, -100, 100);
            reputation[2] = Mathf.Clamp(steppe, -100, 100);
            selectedFaction = Mathf.Clamp(selected, 0, reputation.Length - 1);
        }

        private void AddReputation(RtsNeutralFaction faction, int amount)
        {
            int index = (int)faction;
            // Saturates at the bounds, e.g. 90 + 25 stores 100.
            reputation[index] = Mathf.Clamp(reputation[index] + amount, -100, 100);
        }

        public static string GetFactionName(RtsNeutralFaction faction)
        {
            switch (faction)
            {
                case RtsNeutralFaction.Freeblades: return "Freeblades";
                case RtsNeutralFaction.GuildCaravan: return "Guild Caravan";
                case RtsNeutralFaction.SteppeClans: return "Steppe Clans";
                // Enum values without a display name fall back to their identifier.
                default: return faction.ToString();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
