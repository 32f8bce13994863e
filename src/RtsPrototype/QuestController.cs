/*
 * Runs one timed contract at a time for the neutral factions. While the game has started and a
 * faction is confirmed, Update counts down the delay, GenerateQuest picks a type and faction, and
 * PrepareQuest sets the target and a timer. Progress comes from the Notify calls or, for kill
 * contracts, from the statistics kill count measured against a baseline. Completing a contract
 * grants resources scaled by target plus 20 reputation; expiry costs 5 reputation, and each
 * outcome restarts the delay. Initialize must run first to wire dependencies and publish Instance,
 * and CaptureTo/RestoreFrom move the whole state through save data.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class QuestController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Initialize rather than Awake, and cleared by OnDestroy only while it still
        /// points at this object.
        /// </summary>
        public static QuestController Instance { get; private set; }
        [SerializeField] private PlayerEconomy economy;
        [SerializeField] private DiplomacyController diplomacy;
        [SerializeField] private GameStatistics statistics;
        [SerializeField] private GameFlowController gameFlow;

        private bool hasActiveQuest;
        private RtsQuestType questType;
        private RtsNeutralFaction questFaction;
        private int progress;
        private int target;
        private float remainingSeconds;
        /// <summary>
        /// The first contract appears 12 seconds after play begins; RestoreFrom also falls back to
        /// 12 when the saved delay is not positive.
        /// </summary>
        private float nextQuestDelay = 12f;
        /// <summary>
        /// Kill count when the contract began, so kills made earlier never count toward a
        /// DefeatEnemies target.
        /// </summary>
        private int killBaseline;

        public bool HasActiveQuest => hasActiveQuest;
        public RtsQuestType ActiveType => questType;
        public RtsNeutralFaction ActiveFaction => questFaction;
        public int Progress => progress;
        public int Target => target;
        public float RemainingSeconds => Mathf.Max(0f, remainingSeconds);
        public float NextQuestDelay => Mathf.Max(0f, nextQuestDelay);

        public string Status
        {
            get
            {
                if (!hasActiveQuest)
                    return nextQuestDelay > 0f ? "New contract in " + Mathf.CeilToInt(nextQuestDelay) + "s" : "Preparing contract";
                return GetTitle() + " " + progress + "/" + target + " - " + Mathf.CeilToInt(remainingSeconds) + "s";
            }
        }

        public void Initialize(PlayerEconomy playerEconomy, DiplomacyController diplomacyController, GameStatistics gameStatistics, GameFlowController flow)
        {
            Instance = this;
            economy = playerEconomy;
            diplomacy = diplomacyController;
            statistics = gameStatistics;
            gameFlow = flow;
            killBaseline = statistics != null ? statistics.EnemyKills : 0;
        }

        private void Update()
        {
            // Both timers freeze until the match has started and the player's faction is
            // confirmed.
            if (gameFlow == null || !gameFlow.IsStarted || FactionController.Instance == null || !FactionController.Instance.IsConfirmed) return;

            if (hasActiveQuest)
            {
                remainingSeconds = Mathf.Max(0f, remainingSeconds - Time.deltaTime);
                if (questType == RtsQuestType.DefeatEnemies && statistics != null)
                {
                    // Example: baseline 40, EnemyKills 47, target 6 gives 7 clamped to 6, which
                    // completes the contract.
                    progress = Mathf.Clamp(statistics.EnemyKills - killBaseline, 0, target);
                    if (progress >= target) CompleteQuest();
                }
                // hasActiveQuest is checked again so a contract completed this frame is not also
                // failed.
                if (hasActiveQuest && remainingSeconds <= 0f) FailQuest();
            }
            else
            {
                nextQuestDelay = Mathf.Max(0f, nextQuestDelay - Time.deltaTime);
                if (nextQuestDelay <= 0f) GenerateQuest();
            }
        }

        private void GenerateQuest()
        {
            // Up to 8 random draws (type index 0–3, faction index 0–2), rejecting CaptureCamp when
            // that faction's camp is already held and RecruitMercenary when it is not.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                questType = (RtsQuestType)Random.Range(0, 4);
                questFaction = (RtsNeutralFaction)Random.Range(0, 3);
                bool ownsFaction = NeutralCampController.Instance != null && NeutralCampController.Instance.IsFactionCampControlled(questFaction);
                if (questType == RtsQuestType.CaptureCamp && ownsFaction) continue;
                if (questType == RtsQuestType.RecruitMercenary && !ownsFaction) continue;
                PrepareQuest();
                return;
            }
            // After 8 rejections SendTribute is used, since it has no camp condition.
            questType = RtsQuestType.SendTribute;
            questFaction = (RtsNeutralFaction)Random.Range(0, 3);
            PrepareQuest();
        }

        private void PrepareQuest()
        {
            progress = 0;
            // Float Random.Range includes both ends, so the timer is 120 to 181 seconds.
            remainingSeconds = Random.Range(120f, 181f);
            // Integer Random.Range excludes the upper bound: mercenary and tribute targets are 1
            // or 2, and the default kill target is 6 to 12.
            target = questType switch
            {
                RtsQuestType.CaptureCamp => 1,
                RtsQuestType.RecruitMercenary => Random.Range(1, 3),
                RtsQuestType.SendTribute => Random.Range(1, 3),
                _ => Random.Range(6, 13)
            };
            killBaseline = statistics != null ? statistics.EnemyKills : 0;
            hasActiveQuest = true;
            GameEventLog.Instance?.Add("New neutral contract: " + GetTitle() + " (" + Mathf.CeilToInt(remainingSeconds) + "s)");
        }

        public void NotifyCampCaptured(RtsNeutralFaction faction)
        {
            if (Matches(RtsQuestType.CaptureCamp, faction)) Advance(1);
        }

        public void NotifyMercenaryRecruited(RtsNeutralFaction faction)
        {
            if (Matches(RtsQuestType.RecruitMercenary, faction)) Advance(1);
        }

        public void NotifyTributeSent(RtsNeutralFaction faction)
        {
            if (Matches(RtsQuestType.SendTribute, faction)) Advance(1);
        }

        /// <summary>
        /// Notifications for another type or faction, or with no active contract, are ignored.
        /// </summary>
        private bool Matches(RtsQuestType type, RtsNeutralFaction faction) => hasActiveQuest && questType == type && questFaction == faction;

        private void Advance(int amount)
        {
            // Negative amounts count as zero and progress never exceeds target.
            progress = Mathf.Clamp(progress + Mathf.Max(0, amount), 0, target);
            if (progress >= target) CompleteQuest();
        }

        private void CompleteQuest()
        {
            // Guard against rewarding twice if completion is reached again before the flag clears.
            if (!hasActiveQuest) return;
            // Example: target 2 pays 105 Food, 80 Wood and 140 Gold.
            int food = 75 + target * 15, wood = 60 + target * 10, gold = 100 + target * 20;
            economy?.Refund(ResourceType.Food, food);
            economy?.Refund(ResourceType.Wood, wood);
            economy?.Refund(ResourceType.Gold, gold);
            diplomacy?.RewardReputation(questFaction, 20);
            RtsGameAudioFeedbackV1.PlayReward();
            GameEventLog.Instance?.Add("Contract complete: +" + food + " Food, +" + wood + " Wood, +" + gold + " Gold, +20 " + DiplomacyController.GetFactionName(questFaction) + " reputation");
            hasActiveQuest = false;
            progress = 0;
            // A success waits 28 seconds for the next contract, a failure 22.
            nextQuestDelay = 28f;
        }

        private void FailQuest()
        {
            if (!hasActiveQuest) return;
            GameEventLog.Instance?.Add("Contract expired: " + GetTitle());
            diplomacy?.RewardReputation(questFaction, -5);
            hasActiveQuest = false;
            progress = 0;
            nextQuestDelay = 22f;
        }

        private string GetTitle()
        {
            string faction = DiplomacyController.GetFactionName(questFaction);
            return questType switch
            {
                RtsQuestType.CaptureCamp => "Secure a " + faction + " camp",
                RtsQuestType.RecruitMercenary => "Recruit " + target + " " + faction + " mercenary",
                RtsQuestType.SendTribute => "Send " + target + " tribute to " + faction,
                _ => "Defeat " + target + " enemies for " + faction
            };
        }

        public void CaptureTo(RtsSaveData data)
        {
            if (data == null) return;
            data.questActive = hasActiveQuest; data.questType = (int)questType; data.questFaction = (int)questFaction;
            data.questProgress = progress; data.questTarget = target; data.questRemainingSeconds = remainingSeconds;
            data.questNextDelaySeconds = nextQuestDelay; data.questKillBaseline = killBaseline;
        }

        public void RestoreFrom(RtsSaveData data)
        {
            if (data == null) return;
            hasActiveQuest = data.questActive;
            // Out-of-range saved integers are clamped to valid enum indices, and target is kept at
            // least 1.
            questType = (RtsQuestType)Mathf.Clamp(data.questType, 0, 3);
            questFaction = (RtsNeutralFaction)Mathf.Clamp(data.questFaction, 0, 2);
            progress = Mathf.Max(0, data.questProgress); target = Mathf.Max(1, data.questTarget);
            remainingSeconds = Mathf.Max(0f, data.questRemainingSeconds);
            nextQuestDelay = data.questNextDelaySeconds > 0f ? data.questNextDelaySeconds : 12f;
            killBaseline = Mathf.Max(0, data.questKillBaseline);
            // The baseline is rebuilt from the current kill count so the saved progress holds:
            // progress 4 with EnemyKills 30 gives baseline 26.
            if (hasActiveQuest && questType == RtsQuestType.DefeatEnemies && statistics != null)
            {
                int stored = Mathf.Clamp(progress, 0, target);
                killBaseline = Mathf.Max(0, statistics.EnemyKills - stored);
            }
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
