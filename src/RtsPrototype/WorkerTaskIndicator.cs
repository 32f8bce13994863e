/*
 * Shows a floating coloured text tag above each gathering-capable unit that names its current
 * task. Attach adds the component at most once per qualifying unit, and Awake builds the hidden
 * text child. Update re-picks the tag on a throttle through RefreshTask, and LateUpdate turns the
 * shown tag to face the main camera.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class WorkerTaskIndicator : MonoBehaviour
    {
        RtsUnit worker;
        Transform indicatorRoot;
        TextMesh label;
        float nextRefresh;
        public static void Attach(RtsUnit unit)
        {
            // Null units, units that cannot gather and units that already carry an indicator are
            // skipped, so repeated calls never stack duplicates.
            if (unit == null || !unit.CanGather || unit.GetComponent<WorkerTaskIndicator>() != null) return;
            unit.gameObject.AddComponent<WorkerTaskIndicator>();
        }
        void Awake()
        {
            worker = GetComponent<RtsUnit>();
            CreateIndicator();
        }
        void CreateIndicator()
        {
            GameObject root = new GameObject("Worker Task Indicator");
            root.transform.SetParent(transform, false);
            // The offset is in the unit's local space, so the tag follows the unit as it moves.
            root.transform.localPosition = new Vector3(0f, 3.35f, 0f);
            indicatorRoot = root.transform;
            GameObject textObject = new GameObject("Task Icon");
            textObject.transform.SetParent(indicatorRoot, false);
            label = textObject.AddComponent<TextMesh>();
            label.anchor = TextAnchor.MiddleCenter;
            label.alignment = TextAlignment.Center;
            label.fontSize = 48; label.characterSize = 0.065f; label.fontStyle = FontStyle.Bold;
            label.text = string.Empty;
            // The tag starts hidden, so nothing shows until the first refresh picks an icon.
            indicatorRoot.gameObject.SetActive(false);
        }
        void Update()
        {
            if (worker == null || !worker.IsAlive)
            {
                // The null check guards against the child having been destroyed. A dead worker
                // keeps its component but shows no tag.
                if (indicatorRoot != null) indicatorRoot.gameObject.SetActive(false);
                return;
            }
            // The refresh runs on unscaled time, so its rate holds when time scale changes. For
            // example, a refresh at 10.00 sets the next one to 10.16, and frames before that
            // return early.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.16f;
            RefreshTask();
        }
        void LateUpdate()
        {
            if (indicatorRoot == null || !indicatorRoot.gameObject.activeSelf) return;
            Camera sceneCamera = Camera.main;
            // Copying the camera's rotation keeps the text parallel to the screen instead of
            // turning it toward the camera's position.
            if (sceneCamera != null) indicatorRoot.rotation = sceneCamera.transform.rotation;
        }
        void RefreshTask()
        {
            string icon = string.Empty;
            Color color = Color.white;
            // The checks below are in priority order and the first match wins, so a retreating
            // worker that also has a repair target shows only the retreat icon.
            string command = worker.CurrentCommandName;

            if (worker.IsEmergencyRetreating)
            {
                icon = "[!]"; color = new Color(1f, 0.2f, 0.12f);
            }
            else if (worker.RepairTarget != null)
            {
                icon = worker.RepairTarget.IsUnderConstruction ? "[XÂY]" : "[SỬA]";
                color = worker.RepairTarget.IsUnderConstruction ? new Color(0.2f, 0.7f, 1f) : new Color(0.2f, 1f, 0.78f);
            }
            else if (worker.IsFarming)
            {
                icon = "[RUỘNG]"; color = new Color(0.55f, 1f, 0.2f);
            }
            else if (command == "Return Resource")
            {
                icon = "[KHO]"; color = new Color(0.85f, 0.45f, 1f);
            }
            else if (worker.GatherTarget != null)
            {
                // Food and Wood have their own icons, and any other resource type falls through to
                // the gold-coloured default.
                if (worker.GatherTarget.Type == ResourceType.Food) { icon = "[LƯƠNG]"; color = new Color(1f, 0.5f, 0.12f); }
                else if (worker.GatherTarget.Type == ResourceType.Wood) { icon = "[GỖ]"; color = new Color(0.25f, 0.95f, 0.3f); }
                else { icon = "[VÀNG]"; color = new Color(1f, 0.78f, 0.08f); }
            }
            else if (command.StartsWith("Attack"))
            {
                icon = "[ĐÁNH]"; color = new Color(1f, 0.18f, 0.1f);
            }
            else if (command.StartsWith("Move") || command.StartsWith("Queued"))
            {
                icon = "[ĐI]"; color = new Color(0.2f, 0.85f, 1f);
            }

            // No matching case leaves the icon empty, which hides the tag and leaves its previous
            // text in place.
            bool show = icon.Length > 0;
            indicatorRoot.gameObject.SetActive(show);
            if (!show) return;
            label.text = icon; label.color = color;
        }
    }
}
