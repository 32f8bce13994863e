/*
 * Gives each passage of the multi-map passage controller a world marker: a flat cylinder pad with
 * a floating TextMesh label. The markers are built once at Start, and only in multi-map mode.
 * Every 0.35 s of unscaled time, Refresh shows only markers whose passage is enabled and leaves
 * the active region, and moves each to its presentation gate. It also sets the label and pad color
 * by whether the destination is locked. DetectArrival then queues travel when the whole selected
 * player army stands at a visible gate, and OnGUI draws a clickable button over each visible
 * marker. Both travel triggers stand down whenever an RtsPassageNetworkV14 instance exists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsVisiblePassagePortalV13 : MonoBehaviour
    {
        public static RtsVisiblePassagePortalV13 Instance { get; private set; }
        readonly List<PortalVisual> portals = new List<PortalVisual>();
        /// <summary>
        /// Next unscaled time at which Refresh and DetectArrival run.
        /// </summary>
        float nextRefresh;
        void Awake()
        {
            // A duplicate removes only this component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
        }
        void Start() { if (RtsMatchSetup.IsMultiMapMode) Rebuild(); }
        void OnDestroy()
        {
            // Marker roots are separate scene objects not parented here, so they are destroyed
            // explicitly.
            foreach (var p in portals) if (p.Root != null) Destroy(p.Root);
            portals.Clear(); if (Instance == this) Instance = null;
        }
        void Update()
        {
            if (!RtsMatchSetup.IsMultiMapMode) return;
            // Refresh runs first because DetectArrival relies on the activeSelf state that Refresh
            // sets.
            if (Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + 0.35f; Refresh(); DetectArrival(); }
        }
        void Rebuild()
        {
            // Without a passage controller no markers are built, and later ticks have nothing to
            // update.
            var controller = RtsMultiMapPassageController.Instance; if (controller == null) return;
            foreach (var p in portals) if (p.Root != null) Destroy(p.Root);
            portals.Clear();
            foreach (var passage in controller.Passages)
            {
                var root = new GameObject("Lối Thông • " + passage.Id);
                root.transform.position = controller.GetPresentationGate(passage);
                var pad = GameObject.CreatePrimitive(PrimitiveType.Cylinder); pad.name = "Passage Ground Marker";
                pad.transform.SetParent(root.transform, false); pad.transform.localPosition = new Vector3(0, .08f, 0);
                pad.transform.localScale = new Vector3(2.7f, .08f, 2.7f);
                // Removing the pad's collider keeps the marker out of physics and raycasts.
                var padCollider = pad.GetComponent<Collider>(); if (padCollider != null) Destroy(padCollider);
                var labelObject = new GameObject("Passage Label"); labelObject.transform.SetParent(root.transform, false); labelObject.transform.localPosition = new Vector3(0, 2.3f, 0);
                var text = labelObject.AddComponent<TextMesh>(); text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.fontSize = 42; text.characterSize = .075f; text.color = Color.white;
                // Only ids are stored; each refresh looks the passage and destination up again by
                // id.
                portals.Add(new PortalVisual { PassageId = passage.Id, DestinationId = passage.ToRegion, Root = root, Label = text, Pad = pad.GetComponent<Renderer>() });
            }
            Refresh();
        }
        void Refresh()
        {
            var controller = RtsMultiMapPassageController.Instance; if (controller == null) return;
            foreach (var p in portals)
            {
                var passage = controller.Passages.FirstOrDefault(x => x.Id == p.PassageId);
                var destination = controller.Regions.FirstOrDefault(x => x.Id == p.DestinationId);
                // Markers whose passage or destination id no longer resolves are left in their
                // last state.
                if (passage == null || destination == null || p.Root == null) continue;
                bool visible = passage.Enabled && passage.FromRegion == controller.ActiveRegionId;
                p.Root.SetActive(visible); if (!visible) continue;
                p.Root.transform.position = controller.GetPresentationGate(passage);
                // A passage that requires a friendly destination is locked until the player owns
                // that region.
                bool blocked = passage.RequiresFriendlyDestination && !destination.PlayerOwned;
                // The glyph comes from substring tests on Kind, and the first match wins; the
                // arrow is the default.
                string icon = passage.Kind.Contains("thuy") || passage.Kind.Contains("Thủy") || passage.Kind.Contains("Bến") ? "⚓" : passage.Kind.Contains("Sơn") ? "▲" : "➜";
                // TravelSeconds prints with at most one decimal, for example 12.25 shows as 12.3
                // and 12 as 12.
                p.Label.text = (blocked ? "⛔ " + destination.DisplayName + "\n" + passage.Kind + " • ĐANG KHÓA" : $"{icon} ĐI: {destination.DisplayName}\n{passage.Kind} • {passage.TravelSeconds:0.#}s");
                if (p.Pad != null) p.Pad.material.color = blocked ? new Color(.45f,.12f,.08f) : new Color(.82f,.6f,.16f);
            }
        }
        void DetectArrival()
        {
            // Like the buttons, the gate check steps aside for the passage network, so an army
            // placed on the return gate on arrival is not sent straight back.
            if (RtsPassageNetworkV14.Instance != null) return;
            var controller = RtsMultiMapPassageController.Instance;
            var selection = FindAnyObjectByType<RtsSelectionController>();
            if (controller == null || selection == null || selection.SelectedUnits.Count == 0) return;
            foreach (var p in portals)
            {
                // Each portal has its own 2 s cooldown after it triggers.
                if (p.Root == null || !p.Root.activeSelf || Time.unscaledTime < p.NextUse) continue;
                var passage = controller.Passages.FirstOrDefault(x => x.Id == p.PassageId); if (passage == null || !passage.Enabled) continue;
                // Only active player units from the selection count as the army.
                var army = selection.SelectedUnits.Where(u => u != null && u.Team == RtsTeam.Player && u.gameObject.activeInHierarchy).ToList();
                if (army.Count == 0) continue;
                Vector3 visibleGate = controller.GetPresentationGate(passage);
                // Every army unit must be within 4.8 units of the gate; for example, 4 of 5 units
                // near it is not enough.
                int near = army.Count(u => Vector3.Distance(u.transform.position, visibleGate) <= 4.8f);
                // Returns after the first trigger, so at most one passage is queued per check.
                if (near == army.Count) { p.NextUse = Time.unscaledTime + 2f; controller.QueueTravelSelectedArmy(passage.ToRegion); return; }
            }
        }
        void OnGUI()
        {
            if (RtsPassageNetworkV14.Instance != null) return;
            if (!RtsGameplayUiGate.Visible || !RtsMatchSetup.IsMultiMapMode) return;
            var controller = RtsMultiMapPassageController.Instance; if (controller == null) return;
            var cam = Camera.main; if (cam == null) return;
            foreach (var p in portals)
            {
                if (p.Root == null || !p.Root.activeSelf) continue;
                Vector3 s = cam.WorldToScreenPoint(p.Root.transform.position);
                // Points behind the camera have z ≤ 0 and get no button.
                if (s.z <= 0) continue;
                // Screen y counts from the bottom and GUI y from the top, so the value is flipped.
                float y = Screen.height - s.y;
                // A 124×32 button centered on the marker and raised 24 pixels above it.
                if (GUI.Button(new Rect(s.x - 62, y - 24, 124, 32), RtsUiIconRegistry.ContentWithText(UiIconId.Passage, "ĐI LỐI THÔNG", "Đưa quân đang chọn qua lối thông")))
                {
                    var passage = controller.Passages.FirstOrDefault(x => x.Id == p.PassageId);
                    // Unlike the arrival check, the button has no cooldown.
                    if (passage != null) controller.QueueTravelSelectedArmy(passage.ToRegion);
                }
            }
        }
        /// <summary>
        /// Per-marker state; NextUse is the unscaled time before which DetectArrival ignores this
        /// portal.
        /// </summary>
        sealed class PortalVisual { public string PassageId, DestinationId; public GameObject Root; public TextMesh Label; public Renderer Pad; public float NextUse; }
    }
}
