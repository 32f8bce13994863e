/*
 * Shows a selection marker for one unit: two pulsing line rings at its feet and a name label above
 * it, created on demand as child objects. Every LateUpdate the selected flag is checked against
 * the selection controller's SelectedUnits list and the unit's own IsSelected flag. While selected
 * and alive, the rings and label are then placed on the nearest NavMesh point, and the label is
 * turned to match the main camera. Awake, OnEnable and the arrival refresh all force a resync, so
 * fresh or reused visuals are shown or hidden even when the flag has not changed. SetSelected is
 * the single path that changes visibility and updates the label text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    /// <summary>
    /// V47.8 独立选中指示器。
    /// 选中时常驻：脚底双层绿/青跳动绿圈 + 头顶发光武将名字。
    /// 关键变化：不再直接改单位材质颜色，避免死亡/换位/选择结束后残留绿色透材。
    /// </summary>
    public sealed class RtsCrossMapSelectionIndicatorV478 : MonoBehaviour
    {
        private RtsUnit unit;
        private GameObject ringRoot;
        private LineRenderer ring;
        private LineRenderer ringInner;
        private GameObject labelRoot;
        private TextMesh label;
        private Material ringMaterial;
        private bool selected;
        private RtsSelectionController selectionController;

        /// <summary>
        /// Vertex count for both rings, giving an angle step of 360/48 = 7.5 degrees between
        /// points.
        /// </summary>
        private const int Segments = 48;

        private void Awake()
        {
            unit = GetComponent<RtsUnit>();
            EnsureVisuals();
            // The lookup can return null. SyncFromAuthoritativeSelection retries it, so a
            // controller that appears later is still picked up.
            selectionController = FindAnyObjectByType<RtsSelectionController>();
            // Forced because the ring and label just built by EnsureVisuals start active and must
            // be hidden when the unit is not selected.
            SyncFromAuthoritativeSelection(true);
        }

        private void OnEnable()
        {
            // Re-enabling repeats the setup, but each step is guarded, so existing children and
            // references are reused instead of being rebuilt.
            if (unit == null) unit = GetComponent<RtsUnit>();
            EnsureVisuals();
            if (selectionController == null) selectionController = FindAnyObjectByType<RtsSelectionController>();
            SyncFromAuthoritativeSelection(true);
        }

        public void SetSelected(bool value)
        {
            selected = value;
            EnsureVisuals();
            ApplyVisible(value);
            if (value) RefreshLabel();
        }

        /// <summary>
        /// Does the per-frame placement at once, so the ring and label snap to the unit's new
        /// position without waiting for LateUpdate. A dead unit is skipped because the forced sync
        /// has already cleared the selected flag.
        /// </summary>
        public void RefreshAfterCrossMapArrivalV114()
        {
            if (unit == null)
                unit = GetComponent<RtsUnit>();
            if (selectionController == null)
                selectionController = FindAnyObjectByType<RtsSelectionController>();
            EnsureVisuals();
            SyncFromAuthoritativeSelection(true);
            if (selected && unit != null)
            {
                Vector3 center = unit.transform.position;
                // The position is snapped to a NavMesh surface within 7 units. If none is found,
                // the raw transform position is used.
                if (NavMesh.SamplePosition(center, out NavMeshHit hit, 7f, NavMesh.AllAreas))
                    center = hit.position;
                // The 0.10 lift keeps the ring just above the sampled surface. The label sits 2.7
                // above the same point.
                UpdateRing(center + Vector3.up * 0.10f);
                if (labelRoot != null)
                {
                    labelRoot.transform.position = center + Vector3.up * 2.7f;
                    FaceCamera(labelRoot.transform);
                }
            }
        }

        private void LateUpdate()
        {
            if (unit == null) return;

            // Not forced, so SetSelected only runs when the computed state differs from the
            // current flag.
            SyncFromAuthoritativeSelection(false);
            // For a dead unit the sync has already set the flag to false and hidden the visuals.
            // This return only skips placement.
            if (!selected || !unit.IsAlive || !base.gameObject.activeInHierarchy) return;

            // Reapplied every frame, so children deactivated elsewhere reappear while the unit
            // stays selected.
            ApplyVisible(true);
            Vector3 center = transform.position;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 7f, NavMesh.AllAreas))
                center = hit.position;

            UpdateRing(center + Vector3.up * 0.10f);
            if (labelRoot != null)
            {
                labelRoot.transform.position = center + Vector3.up * 2.7f;
                FaceCamera(labelRoot.transform);
            }
        }

        private void SyncFromAuthoritativeSelection(bool force)
        {
            if (unit == null) return;
            if (selectionController == null)
                selectionController = FindAnyObjectByType<RtsSelectionController>();

            // Matches by reference with a linear scan of the controller's list.
            bool inAuthoritativeList = false;
            if (selectionController != null)
            {
                IReadOnlyList<RtsUnit> units = selectionController.SelectedUnits;
                for (int i = 0; i < units.Count; i++)
                {
                    if (units[i] == unit)
                    {
                        inAuthoritativeList = true;
                        break;
                    }
                }
            }

            // Either source can select the unit, but death overrides both. For example, a unit
            // still in the list with IsAlive false gives false.
            bool shouldSelect = unit.IsAlive && (inAuthoritativeList || unit.IsSelected);
            if (force || shouldSelect != selected)
                SetSelected(shouldSelect);
        }

        private void ApplyVisible(bool value)
        {
            if (ringRoot != null) ringRoot.SetActive(value);
            if (labelRoot != null) labelRoot.SetActive(value);
            if (ring != null) ring.enabled = value;
            if (ringInner != null) ringInner.enabled = value;
            if (labelRoot != null)
            {
                // TextMesh draws through the MeshRenderer on the same object, so that renderer is
                // toggled as well.
                MeshRenderer mr = labelRoot.GetComponent<MeshRenderer>();
                if (mr != null) mr.enabled = value;
            }
        }

        private void EnsureVisuals()
        {
            // All ring objects are built together only when ringRoot is missing. A lost ringInner
            // alone is not rebuilt.
            if (ringRoot == null)
            {
                ringRoot = new GameObject("CrossMap Selected Ring V47.9");
                // Parenting ties the ring's lifetime to the unit. The line points are world
                // coordinates, so the parent transform does not move them.
                ringRoot.transform.SetParent(transform, false);
                ring = ringRoot.AddComponent<LineRenderer>();
                ring.useWorldSpace = true;
                ring.loop = true;
                ring.positionCount = Segments;
                ring.widthMultiplier = 0.18f;
                // If the shader is not found, ringMaterial stays null and both rings keep their
                // default material.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    ringMaterial = new Material(shader);
                    // Queue 4000 is Unity's Overlay queue, drawn after opaque and transparent
                    // geometry.
                    ringMaterial.renderQueue = 4000;
                    ring.material = ringMaterial;
                }
                ring.startColor = new Color(0.08f, 1f, 0.42f, 1f);
                ring.endColor = new Color(0.10f, 0.95f, 1f, 1f);
                ring.sortingOrder = 32000;
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.receiveShadows = false;
                ring.alignment = LineAlignment.View;

                GameObject inner = new GameObject("CrossMap Selected Inner Ring V48.1");
                inner.transform.SetParent(ringRoot.transform, false);
                ringInner = inner.AddComponent<LineRenderer>();
                ringInner.useWorldSpace = true;
                ringInner.loop = true;
                ringInner.positionCount = Segments;
                ringInner.widthMultiplier = 0.08f;
                // Both rings share one material instance.
                if (ringMaterial != null) ringInner.material = ringMaterial;
                ringInner.startColor = new Color(0.18f, 1f, 1f, 0.92f);
                ringInner.endColor = new Color(0.08f, 0.75f, 1f, 0.92f);
                ringInner.sortingOrder = 32001;
                ringInner.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ringInner.receiveShadows = false;
            }

            if (labelRoot == null)
            {
                labelRoot = new GameObject("CrossMap Selected Name V47.9");
                labelRoot.transform.SetParent(transform, false);
                label = labelRoot.AddComponent<TextMesh>();
                label.anchor = TextAnchor.MiddleCenter;
                label.alignment = TextAlignment.Center;
                label.characterSize = 0.115f;
                label.fontSize = 48;
                label.color = new Color(0.08f, 1f, 0.70f, 1f);
                MeshRenderer mr = labelRoot.GetComponent<MeshRenderer>();
                if (mr != null) mr.sortingOrder = 32000;
                // Called here because the label text is otherwise set only in SetSelected. It does
                // nothing while unit is null.
                RefreshLabel();
            }
        }

        private void UpdateRing(Vector3 center)
        {
            if (ring == null) return;
            // The pulse swings ±0.06 on unscaled time, so it keeps moving when timeScale is 0. Its
            // period is 2π/5.5 ≈ 1.14 s.
            float pulse = 0.06f * Mathf.Sin(Time.unscaledTime * 5.5f);
            // Cavalry gets a radius of 1.00–1.12 and all other roles 0.88–1.00.
            float radius = (unit != null && unit.Role == RtsUnitRole.Cavalry ? 1.06f : 0.94f) + pulse;
            for (int i = 0; i < Segments; i++)
            {
                float a = Mathf.PI * 2f * i / Segments;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                ring.SetPosition(i, p);
                if (ringInner != null)
                {
                    // For example, an outer radius of 1.0 gives an inner radius of 0.72. The inner
                    // ring is also raised 0.015 above the outer one.
                    float innerRadius = radius * 0.72f;
                    ringInner.SetPosition(i, center + new Vector3(Mathf.Cos(a) * innerRadius, 0.015f, Mathf.Sin(a) * innerRadius));
                }
            }
        }

        private void RefreshLabel()
        {
            if (label == null || unit == null) return;
            string name = ThreeKingdomsGameData.GetUnitName(unit.Role);
            // Falls back to the enum name when no display name is returned.
            if (string.IsNullOrWhiteSpace(name)) name = unit.Role.ToString();
            label.text = "◆ " + name.ToUpperInvariant();
        }

        private static void FaceCamera(Transform t)
        {
            Camera cam = Camera.main;
            if (cam == null || t == null) return;
            // Copies the camera rotation instead of aiming at the camera, so the label lies
            // parallel to the view plane.
            t.rotation = cam.transform.rotation;
        }
    }
}
