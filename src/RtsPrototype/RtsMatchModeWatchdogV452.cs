/*
 * Records the game mode at start, then about once per second of unscaled time logs an error if
 * that mode has changed.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class RtsMatchModeWatchdogV452 : MonoBehaviour
    {
        RtsGameMode last;
        float next;
        void Start()
        {
            last = RtsMatchSetup.GameMode;
            Debug.Log($"[MatchMode Watchdog] START • {last} • multi={RtsMatchSetup.IsMultiMapMode}");
        }
        void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            if (last != RtsMatchSetup.GameMode)
            {
                Debug.LogError($"[MatchMode Watchdog] MODE CHANGED DURING RUNTIME • {last} → {RtsMatchSetup.GameMode}");
                // Updating the record means each change is reported once.
                last = RtsMatchSetup.GameMode;
            }
        }
    }
}
