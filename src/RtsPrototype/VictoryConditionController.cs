/*
 * Runs two timed alternative victories each frame and ends the match through the controller passed
 * to Initialize; until Initialize runs, Update does nothing. The Wonder timer counts down only in
 * Wonder mode while the player has a living, finished Wonder. The Sacred timer counts down only in
 * SacredSites mode while every map site is held. Losing either condition resets its timer to full.
 * Restore reloads saved timers.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class VictoryConditionController : MonoBehaviour
    {
        private RtsMatchController match;
        private const float WonderDuration = 180f;
        private const float SacredDuration = 120f;

        public bool WonderActive { get; private set; }
        public bool SacredActive { get; private set; }
        public float WonderSeconds { get; private set; } = WonderDuration;
        public float SacredSeconds { get; private set; } = SacredDuration;
        public string Status { get; private set; } = "Alternative victories ready";

        public void Initialize(RtsMatchController matchController) { match = matchController; }

        private void Update()
        {
            if (match == null || match.IsFinished) return;
            // Other victory modes clear both flags and show only the goal label.
            if (RtsMatchSetup.VictoryMode != RtsVictoryMode.Wonder && RtsMatchSetup.VictoryMode != RtsVictoryMode.SacredSites)
            {
                WonderActive = false;
                SacredActive = false;
                Status = "Mục tiêu: " + RtsMatchSetup.VictoryLabel;
                return;
            }

            Status = "Mục tiêu: " + RtsMatchSetup.VictoryLabel;
            // Scans every RtsBuilding in the scene on each frame.
            WonderActive = Object.FindObjectsByType<RtsBuilding>().Any(building => building.Team == RtsTeam.Player && building.Type == RtsBuildingType.Wonder && building.IsAlive && !building.IsUnderConstruction);
            if (RtsMatchSetup.VictoryMode == RtsVictoryMode.Wonder && WonderActive)
            {
                WonderSeconds = Mathf.Max(0f, WonderSeconds - Time.deltaTime);
                Status = "Protect the Wonder for " + Mathf.CeilToInt(WonderSeconds) + "s";
                if (WonderSeconds <= 0f) match.DeclareVictory("Wonder survived the countdown");
            }
            else WonderSeconds = WonderDuration;

            StrategicMapController map = StrategicMapController.Instance;
            SacredActive = RtsMatchSetup.VictoryMode == RtsVictoryMode.SacredSites &&
                           map != null && map.TotalSites > 0 && map.SitesControlled == map.TotalSites;
            if (SacredActive)
            {
                SacredSeconds = Mathf.Max(0f, SacredSeconds - Time.deltaTime);
                Status = "Hold all Sacred Sites for " + Mathf.CeilToInt(SacredSeconds) + "s";
                if (SacredSeconds <= 0f)
                {
                    match.DeclareVictory("Sacred Sites controlled");
                    return;
                }
            }
            else SacredSeconds = SacredDuration;
        }

        public void Restore(float wonderSeconds, float sacredSeconds)
        {
            // Zero or negative values start a fresh timer; others clamp into range, so 0.4 becomes
            // 1 and 500 becomes 180, and a restored timer cannot finish on the first frame.
            WonderSeconds = wonderSeconds > 0f ? Mathf.Clamp(wonderSeconds, 1f, WonderDuration) : WonderDuration;
            SacredSeconds = sacredSeconds > 0f ? Mathf.Clamp(sacredSeconds, 1f, SacredDuration) : SacredDuration;
        }
    }
}
