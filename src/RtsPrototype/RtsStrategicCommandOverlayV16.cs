/*
 * Self-created IMGUI overlay that shows strategic multi-map state. After scene load, Bootstrap
 * makes one persistent host unless an instance already exists. While in multi-map mode with
 * gameplay UI visible, a header shows the viewed and active region names. The M key or the header
 * button toggles a body listing every region's owner, garrisons and threat, plus up to three
 * player transfers with arrival countdowns. Clicking a region row focuses it, and a right-button
 * click also sends the selected army there.
 */
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsStrategicCommandOverlayV16 : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // The check avoids a second overlay when one already exists, for example one placed in
            // the scene.
            if (FindAnyObjectByType<RtsStrategicCommandOverlayV16>() != null) return;
            var host = new GameObject("RTS Strategic Command Overlay V16");
            DontDestroyOnLoad(host);
            host.AddComponent<RtsStrategicCommandOverlayV16>();
        }

        private bool expanded;
        private Vector2 scroll;
        /// <summary>
        /// Only the height changes, as it is resized from the content each time the body is drawn;
        /// the header always uses the top 32 pixels.
        /// </summary>
        private Rect panel = new Rect(18f, 74f, 360f, 168f);

        private void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            if (Input.GetKeyDown(KeyCode.M)) expanded = !expanded;
        }

        private void OnGUI()
        {
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            var passage = RtsMultiMapPassageController.Instance;
            if (passage == null) return;

            var oldColor = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.12f, 0.085f, 0.045f, 0.96f);
            var header = new Rect(panel.x, panel.y, panel.width, 32f);
            GUI.Box(header, GUIContent.none);
            GUI.Label(new Rect(header.x + 8f, header.y + 5f, 250f, 22f), "CHIẾN LƯỢC • XEM " + Name(passage.ViewedRegionId) + " • QUÂN " + Name(passage.ActiveRegionId));
            if (GUI.Button(new Rect(header.xMax - 92f, header.y + 4f, 84f, 24f), expanded ? "THU GỌN" : "MỞ RỘNG"))
                expanded = !expanded;
            GUI.backgroundColor = oldColor;

            if (!expanded) return;
            var regions = passage.Regions.Where(r => r != null).ToArray();
            var transfers = passage.GetPlayerTransfers();
            // Base plus 28 per region and 24 per transfer, counting at most three transfers,
            // clamped to 168–390. For example, 5 regions and 4 transfers give 74 + 140 + 72 = 286.
            float height = 74f + regions.Length * 28f + Mathf.Min(3, transfers.Count) * 24f;
            panel.height = Mathf.Clamp(height, 168f, 390f);
            var body = new Rect(panel.x, panel.y + 34f, panel.width, panel.height - 34f);
            GUI.Box(body, GUIContent.none);
            float y = body.y + 8f;
            GUI.Label(new Rect(body.x + 8f, y, body.width - 16f, 22f), $"THÀNH CỦA BẠN: {passage.OwnedCities().Count()} • ĐANG HÀNH QUÂN: {transfers.Sum(t => t.UnitCount)}");
            y += 26f;
            foreach (var r in regions)
            {
                string owner = r.PlayerOwned ? "★ BẠN" : r.EnemyOwned ? "⚔ ĐỊCH" : "◇ TRUNG LẬP";
                string line = $"{owner}  {r.DisplayName}   G:{r.PlayerGarrison}/{r.EnemyGarrison}  NGUY CƠ:{Mathf.RoundToInt(r.Threat * 100f)}%";
                if (GUI.Button(new Rect(body.x + 8f, y, body.width - 16f, 24f), line))
                {
                    // Focus always happens first; travel is queued only when the triggering
                    // event's mouse button is 1, the right button.
                    passage.FocusRegion(r.Id);
                    if (Event.current != null && Event.current.button == 1)
                        passage.QueueTravelSelectedArmy(r.Id);
                }
                y += 28f;
            }
            foreach (var t in transfers.Take(3))
            {
                // ArriveAt is compared with unscaled time and clamped so an overdue transfer shows
                // 0.0s.
                float eta = Mathf.Max(0f, t.ArriveAt - Time.unscaledTime);
                GUI.Label(new Rect(body.x + 12f, y, body.width - 24f, 22f), $"→ {Name(t.DestinationRegion)} • {t.UnitCount} quân • {eta:0.0}s • {t.Stance}");
                y += 24f;
            }
            GUI.Label(new Rect(body.x + 8f, body.yMax - 24f, body.width - 16f, 20f), "CLICK: XEM MAP • RIGHT CLICK: ĐIỀU QUÂN ĐÃ CHỌN");
        }

        private static string Name(string id)
        {
            var passage = RtsMultiMapPassageController.Instance;
            var r = passage != null ? passage.Regions.FirstOrDefault(x => x != null && string.Equals(x.Id, id, System.StringComparison.OrdinalIgnoreCase)) : null;
            // The lookup ignores case; an unknown id is shown as is, and a null id shows "?".
            return r != null ? r.DisplayName : id ?? "?";
        }
    }
}
