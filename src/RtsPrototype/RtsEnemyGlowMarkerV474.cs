/*
 * Draws a pulsing red aura above enemy units: two ground-parallel line-renderer rings and a
 * camera-facing diamond glyph, all parented under one child object. Attach, Awake and OnEnable all
 * route through EnsureBuilt, which builds the visuals only once. LateUpdate repositions everything
 * each frame and hides the aura whenever the owner is missing, dead, inactive or no longer on the
 * enemy team.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsEnemyGlowMarkerV474 : MonoBehaviour
    {
        private RtsUnit owner;
        private GameObject root;
        private LineRenderer halo;
        private LineRenderer halo2;
        private TextMesh mark;
        private Material haloMat;
        private const int Segments = 40;
        /// <summary>
        /// Non-enemy units are ignored. An existing component is reused rather than duplicated, so
        /// repeated calls are harmless.
        /// </summary>
        public static void Attach(RtsUnit unit)
        {
            if (unit == null || unit.Team != RtsTeam.Enemy) return;
            var existing = unit.GetComponent<RtsEnemyGlowMarkerV474>();
            if (existing == null) existing = unit.gameObject.AddComponent<RtsEnemyGlowMarkerV474>();
            existing.owner = unit;
            existing.EnsureBuilt();
        }

        private void Awake()
        {
            owner = GetComponent<RtsUnit>();
            if (owner != null && owner.Team == RtsTeam.Enemy) EnsureBuilt();
        }
        private void OnEnable()
        {
            if (owner == null) owner = GetComponent<RtsUnit>();
            if (owner != null && owner.Team == RtsTeam.Enemy) EnsureBuilt();
            // Hides a previously built aura when re-enabled on a unit that is no longer an enemy.
            if (root != null) root.SetActive(owner != null && owner.Team == RtsTeam.Enemy);
        }

        private void EnsureBuilt()
        {
            // The root object acts as the built flag, so calling this repeatedly creates nothing
            // new.
            if (root != null) return;
            root = new GameObject("ENEMY RED AURA V47.9");
            root.transform.SetParent(transform, false);
            Shader shader = Shader.Find("Sprites/Default");
            // Render queue 4000 is Unity's overlay range, drawing the rings after ordinary
            // geometry. Without the shader, the rings keep the line renderer's default material.
            if (shader != null) { haloMat = new Material(shader); haloMat.renderQueue = 4000; }
            halo = CreateRing("Enemy Halo Outer", 0.62f, 0.11f);
            halo2 = CreateRing("Enemy Halo Inner", 0.39f, 0.07f);
            GameObject markGo = new GameObject("Enemy Red Mark");
            markGo.transform.SetParent(root.transform, false);
            mark = markGo.AddComponent<TextMesh>(); mark.text = "◆"; mark.anchor = TextAnchor.MiddleCenter; mark.alignment = TextAlignment.Center;
            mark.characterSize = 0.16f; mark.fontSize = 64; mark.color = new Color(1f, 0.03f, 0.03f, 1f);
            MeshRenderer mr = markGo.GetComponent<MeshRenderer>();
            // The sorting order is near the 16-bit maximum so the glyph sorts above other
            // renderers.
            if (mr != null) mr.sortingOrder = 32500;
        }
        private LineRenderer CreateRing(string name, float radius, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World-space positions with looping let UpdateRing write absolute points each frame
            // and close the circle without repeating the first point.
            lr.useWorldSpace = true; lr.loop = true; lr.positionCount = Segments; lr.widthMultiplier = width;
            if (haloMat != null) lr.material = haloMat;
            lr.startColor = new Color(1f, 0.01f, 0.01f, 1f); lr.endColor = new Color(1f, 0.18f, 0.02f, 0.95f);
            lr.sortingOrder = 32500; lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
            lr.alignment = LineAlignment.View;
            return lr;
        }
        private void LateUpdate()
        {
            if (owner == null || owner.Team != RtsTeam.Enemy || !owner.IsAlive || !gameObject.activeInHierarchy)
            { if (root != null) root.SetActive(false); return; }
            EnsureBuilt(); if (!root.activeSelf) root.SetActive(true);
            // Pulse runs from 0 to 1 on unscaled time, so it keeps animating while the game's time
            // scale is 0.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5.2f);
            // At full pulse the centre is 2.75 units above the unit, and the outer ring radius is
            // 0.72.
            Vector3 center = transform.position + Vector3.up * (2.65f + 0.10f * pulse);
            UpdateRing(halo, center, 0.64f + 0.08f * pulse);
            UpdateRing(halo2, center + Vector3.up * 0.035f, 0.38f + 0.05f * pulse);
            if (mark != null)
            {
                mark.transform.position = center + Vector3.up * 0.13f;
                mark.color = new Color(1f, 0.02f, 0.02f, 0.82f + 0.18f * pulse);
                FaceCamera(mark.transform);
            }
        }
        private static void UpdateRing(LineRenderer lr, Vector3 center, float radius)
        {
            if (lr == null) return;
            for (int i = 0; i < Segments; i++)
            {
                // The circle is split into 40 equal angles in the XZ plane, 9 degrees apart.
                float a = Mathf.PI * 2f * i / Segments;
                lr.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
        }
        private static void FaceCamera(Transform t)
        {
            // Copying the main camera's rotation keeps the glyph facing the view. Nothing happens
            // when there is no main camera.
            Camera cam = Camera.main; if (cam == null || t == null) return; t.rotation = cam.transform.rotation;
        }
    }
}
