/*
 * Shows a short on-screen banner whenever the current match objective changes. After the first
 * scene load, a bootstrap hook creates one persistent host object. Update then recomputes the
 * objective text about once per second and writes any change to the event log, and OnGUI draws the
 * latest text for 4.5 seconds.
 */
using UnityEngine;
namespace RtsPrototype
{
    public sealed class RtsMatchFlowPresentationV23 : MonoBehaviour
    {
        string last = "";
        string banner = "";
        float next, until;
        RtsMatchController match;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<RtsMatchFlowPresentationV23>() != null) return;
            var g = new GameObject("RTS Match Flow V23");
            DontDestroyOnLoad(g);
            g.AddComponent<RtsMatchFlowPresentationV23>();
        }
        void Update()
        {
            // The throttle uses unscaled time, so checks keep running while the game is paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            if (match == null) match = FindAnyObjectByType<RtsMatchController>();
            if (match == null || match.IsFinished) return;

            string objective = "CHIẾN DỊCH ĐANG DIỄN RA";
            if (RtsMatchSetup.JingzhouVictoryEnabled && RtsCentralFieldCampControllerV75.Instance != null) {
                var control = RtsCentralFieldCampControllerV75.Instance;
                int owned = control.OwnedCampCountV4;
                objective = control.AllCampsOwnedByAnyForceV4
                    ? "QUYẾT CHIẾN KINH CHÂU"
                    : $"TRANH ĐOẠT CENTRAL • {owned}/8 DOANH TRẠI";
            }
            // Because last starts empty, the first computed objective is always announced.
            if (objective != last) {
                last = objective; banner=objective; until=Time.unscaledTime+4.5f;
                GameEventLog.Instance?.Add("MỤC TIÊU: " + objective);
            }
        }
        void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || Time.unscaledTime>until || string.IsNullOrEmpty(banner)) return;
            // Banner width is capped at 560 pixels: at 1920 wide it is 560 and starts at x 680,
            // and at 1000 wide it is 480 and starts at 260.
            float w=Mathf.Min(560f,Screen.width*.48f);
            Rect r=new Rect((Screen.width-w)*.5f,92,w,48);
            GUI.Box(r,GUIContent.none);
            var s=new GUIStyle(GUI.skin.label){fontSize=18,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};
            s.normal.textColor=new Color(1f,.82f,.28f);
            GUI.Label(r,banner,s);
        }
    }
}
