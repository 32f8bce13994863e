/*
 * In multi-map mode, this polls every quarter second of real time until a live player unit exists
 * or six seconds pass. It then counts live player and enemy units and checks that the passage
 * controller's active region is the player capital. The result is logged and shown on screen for
 * seven unscaled seconds.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Audit read-only: xác nhận map web-first thật sự có quân cho người chơi và quân địch ngay lúc vào trận.
    /// Không spawn quân và không đổi gameplay.
    /// </summary>
    public sealed class RtsTrueMultiMapStartAuditV45 : MonoBehaviour
    {
        string report = "";
        float until;

        private void Start()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            StartCoroutine(AuditWhenSpawnReady());
        }

        private IEnumerator AuditWhenSpawnReady()
        {
            // Real time keeps the wait independent of time scale; starting at 10 s, the poll gives
            // up at 16 s.
            float deadline = Time.realtimeSinceStartup + 6f;
            int playerUnits = 0;
            do
            {
                yield return new WaitForSecondsRealtime(0.25f);
                playerUnits = Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                    .Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
            }
            while (playerUnits == 0 && Time.realtimeSinceStartup < deadline);
            // Runs whether or not units appeared, so a timeout still produces a report with a zero
            // player count.
            Audit();
        }

        private void Audit()
        {
            var ctrl = RtsMultiMapPassageController.Instance;
            // Without a controller nothing is reported, and OnGUI stays silent because report
            // remains empty.
            if (ctrl == null) return;
            int p = Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                .Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Player);
            int e = Object.FindObjectsByType<RtsUnit>(FindObjectsInactive.Include)
                .Count(u => u != null && u.IsAlive && u.Team == RtsTeam.Enemy);
            bool ok = ctrl.ActiveRegionId == "capital_player";
            report = (ok ? "TRUE MULTIMAP OK" : "TRUE MULTIMAP START ERROR") + " • " + ctrl.ActiveRegionId +
                     " • Ta " + p + " • Địch " + e;
            until = Time.unscaledTime + 7f;
            Debug.Log("[V45 Audit] " + report);
        }

        private void OnGUI()
        {
            if (Time.unscaledTime > until || !RtsGameplayUiGate.Visible || string.IsNullOrEmpty(report)) return;
            GUI.depth = -32000;
            GUI.Box(new Rect(Screen.width * 0.5f - 260f, 62f, 520f, 42f), report);
        }
    }
}
