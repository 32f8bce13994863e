/*
 * Runs a capturable camp. Each Tick counts living player and enemy units inside a fixed radius,
 * adds capture progress while only player units are there, and lets it decay when none are.
 * Reaching the capture time, scaled by the diplomacy multiplier for the camp's faction, gives the
 * camp to the player and pays a one-time resource reward. After capture, TryRecruitMercenary
 * spawns a unit whose role follows from the camp id and starts a cooldown that Tick counts down.
 * CaptureSave and Restore carry this state through saves.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Optional north-east camp. Keep player units present to capture it. Once captured,
    /// the team gets a one-time supply reward and can recruit mercenaries on a cooldown.
    /// </summary>
    public sealed class NeutralCamp : MonoBehaviour
    {
        private const float CaptureRadius = 7.5f;
        private const float BaseCaptureSeconds = 10f;

        private Renderer campRenderer;
        private float captureProgress;
        private float recruitCooldownRemaining;
        private bool playerControlled;
        private bool rewardClaimed;

        public int CampId { get; private set; }
        /// <summary>
        /// The faction cycles with the id modulo 3, so id 4 gives faction value 1.
        /// </summary>
        public RtsNeutralFaction NeutralFaction => (RtsNeutralFaction)(CampId % 3);
        public bool IsPlayerControlled => playerControlled;
        private float CaptureSeconds => BaseCaptureSeconds *
            (DiplomacyController.Instance != null ? DiplomacyController.Instance.GetCaptureTimeMultiplier(NeutralFaction) : 1f);
        /// <summary>
        /// Max keeps a zero or tiny multiplier from dividing by zero. For example, 5 s of progress
        /// against a 10 s capture time reads 0.5.
        /// </summary>
        public float CaptureProgress01 => Mathf.Clamp01(captureProgress / Mathf.Max(0.1f, CaptureSeconds));
        public float RecruitCooldownRemaining => Mathf.Max(0f, recruitCooldownRemaining);

        public string StatusLabel
        {
            get
            {
                if (!playerControlled)
                    return $"{DiplomacyController.GetFactionName(NeutralFaction)} - Capture {Mathf.RoundToInt(CaptureProgress01 * 100f)}%";
                return recruitCooldownRemaining > 0f
                    ? $"Mercenary {Mathf.CeilToInt(recruitCooldownRemaining)}s"
                    : "Mercenary READY";
            }
        }

        public void Initialize(int id)
        {
            CampId = id;
            campRenderer = GetComponent<Renderer>();
            RefreshColor();
        }

        public void Tick(float deltaTime, RtsBootstrap bootstrap, PlayerEconomy economy)
        {
            // The cooldown runs down on every tick, whoever holds the camp, and stops at zero.
            if (recruitCooldownRemaining > 0f)
                recruitCooldownRemaining = Mathf.Max(0f, recruitCooldownRemaining - deltaTime);

            int playerInside = 0;
            int enemyInside = 0;
            Vector3 center = transform.position;
            float radiusSq = CaptureRadius * CaptureRadius;
            // Every unit in the scene is scanned on each tick. Distances are compared squared, so
            // no square root is needed.
            foreach (RtsUnit unit in Object.FindObjectsByType<RtsUnit>())
            {
                if (!unit.IsAlive || (unit.transform.position - center).sqrMagnitude > radiusSq)
                    continue;
                if (unit.Team == RtsTeam.Player) playerInside++;
                else if (unit.Team == RtsTeam.Enemy) enemyInside++;
            }
            // Once the player holds the camp, capture state is frozen. Only Restore can set it
            // back to neutral.
            if (playerControlled)
                return;

            if (playerInside > 0 && enemyInside == 0)
            {
                // The rate is 1x for one unit, plus 0.25 for each extra unit, capped at 2.5x from
                // seven units. Three units give 1.5x, so a 10 s capture takes about 6.7 s. With
                // any enemy inside, progress neither rises nor decays.
                captureProgress += deltaTime * Mathf.Min(2.5f, 1f + (playerInside - 1) * 0.25f);
                if (captureProgress >= CaptureSeconds)
                    Capture(economy);
            }
            else if (playerInside == 0 && captureProgress > 0f)
            {
                // An empty camp loses progress at 0.35 seconds per second.
                captureProgress = Mathf.Max(0f, captureProgress - deltaTime * 0.35f);
            }
        }

        private void Capture(PlayerEconomy economy)
        {
            playerControlled = true;
            // Progress snaps to full so that CaptureProgress01 reads exactly 1.
            captureProgress = CaptureSeconds;
            if (!rewardClaimed && economy != null)
            {
                rewardClaimed = true;
                RtsGameAudioFeedbackV1.PlayReward();
                DiplomacyController.Instance?.OnCampCaptured(NeutralFaction);
                economy.Refund(ResourceType.Food, 100);
                economy.Refund(ResourceType.Gold, 100);
                economy.Refund(ResourceType.Wood, 75);
                QuestController.Instance?.NotifyCampCaptured(NeutralFaction);
                GameEventLog.Instance?.Add("Neutral Camp captured: +100 Food, +75 Wood, +100 Gold");
            }
            RefreshColor();
        }

        public bool TryRecruitMercenary(RtsBootstrap bootstrap, PlayerEconomy economy)
        {
            if (!playerControlled || recruitCooldownRemaining > 0f || bootstrap == null || economy == null) return false;
            if (economy.Population >= economy.PopulationCapacity)
            {
                GameEventLog.Instance?.Add("Mercenary camp: population cap reached");
                return false;
            }

            // Camp id modulo 3 picks the role: 0 gives cavalry, 1 swordsman, 2 archer.
            RtsUnitRole role = CampId % 3 == 0 ? RtsUnitRole.Cavalry : CampId % 3 == 1 ? RtsUnitRole.Swordsman : RtsUnitRole.Archer;
            Vector3 spawn = transform.position + new Vector3(2.5f, 0f, -2.5f);
            RtsUnit mercenary = bootstrap.SpawnTrainedPlayerUnit(spawn, role, null);
            // A failed spawn returns before population or cooldown change.
            if (mercenary == null) return false;
            economy.RegisterExistingUnit();
            // The cooldown falls back to 45 s when no diplomacy controller exists.
            recruitCooldownRemaining = DiplomacyController.Instance != null
                ? DiplomacyController.Instance.GetRecruitCooldown(NeutralFaction) : 45f;
            QuestController.Instance?.NotifyMercenaryRecruited(NeutralFaction);
            GameEventLog.Instance?.Add($"Mercenary recruited: {role}");
            return true;
        }

        public SavedNeutralCamp CaptureSave() => new SavedNeutralCamp
        {
            campId = CampId,
            playerControlled = playerControlled,
            captureProgress = captureProgress,
            recruitCooldownSeconds = recruitCooldownRemaining,
            rewardClaimed = rewardClaimed
        };

        public void Restore(SavedNeutralCamp saved)
        {
            if (saved == null) return;
            playerControlled = saved.playerControlled;
            // Progress is clamped against the current capture time, because the multiplier may
            // differ from the one in force when the save was made.
            captureProgress = Mathf.Clamp(saved.captureProgress, 0f, CaptureSeconds);
            recruitCooldownRemaining = Mathf.Max(0f, saved.recruitCooldownSeconds);
            // A camp loaded as player-held always counts as already rewarded, so it never owes the
            // reward again.
            rewardClaimed = saved.rewardClaimed || playerControlled;
            RefreshColor();
        }

        private void RefreshColor()
        {
            if (campRenderer == null) campRenderer = GetComponent<Renderer>();
            if (campRenderer != null)
                campRenderer.material.color = playerControlled ? new Color(0.15f, 0.68f, 0.78f) : new Color(0.56f, 0.42f, 0.24f);
        }
    }
}
