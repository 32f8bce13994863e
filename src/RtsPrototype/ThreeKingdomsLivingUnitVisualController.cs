/*
 * Every 1.5 seconds, scans all RtsUnit objects and grounds each visually: units with a
 * UnitWorldSpriteVisual are asked to ensure full-body presentation, and any other unit gets one
 * flat dark cylinder child as a soft shadow.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RtsPrototype
{
    public sealed class ThreeKingdomsLivingUnitVisualController : MonoBehaviour
    {
        private float nextScan;
        private void Update()
        {
            if (Time.time < nextScan) return;
            nextScan = Time.time + 1.5f;
            RtsUnit[] units = Object.FindObjectsByType<RtsUnit>();
            for (int i = 0; i < units.Length; i++)
            {
                RtsUnit u = units[i];
                if (u == null) continue;
                var visual = u.GetComponent<UnitWorldSpriteVisual>();
                if (visual != null) { visual.EnsureFullBodyPresentation(); continue; }
                // The child's name is the once-only marker, so it must match the name given at
                // creation or a new shadow is added every scan.
                if (u.transform.Find("TK Living Grounding") != null) continue;
                GameObject wrap = new GameObject("TK Living Grounding"); wrap.transform.SetParent(u.transform, false);
                // Cavalry and steppe lancers get a longer oval (0.75 by 1.05) than other roles
                // (0.48 by 0.62).
                GameObject shadow = GameObject.CreatePrimitive(PrimitiveType.Cylinder); shadow.name = "Soft Shadow"; shadow.transform.SetParent(wrap.transform, false); shadow.transform.localPosition = new Vector3(0,0.025f,0); shadow.transform.localScale = new Vector3(u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.SteppeLancer ? 0.75f : 0.48f, 0.012f, u.Role == RtsUnitRole.Cavalry || u.Role == RtsUnitRole.SteppeLancer ? 1.05f : 0.62f); var r = shadow.GetComponent<Renderer>(); if (r != null) { r.material.color = new Color(0.08f,0.07f,0.05f,0.32f); r.shadowCastingMode = ShadowCastingMode.Off; }
                var col = shadow.GetComponent<Collider>(); if (col != null) Object.Destroy(col); FogOfWarController.Instance?.ForgetRenderers(u.gameObject);
            }
        }
    }
}
