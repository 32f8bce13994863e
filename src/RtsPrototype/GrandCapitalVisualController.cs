/*
 * Builds a placeholder walled city from Unity primitives at each of three hard-coded factions'
 * capital centers, unless the match runs in multi-map mode. Start calls BuildAll once, and
 * BuildAll calls Build for each faction. Build reads the capital centre and faction colour, then
 * uses the static Ring and Tower helpers to parent walls, towers, a keep and a roof under one root
 * object per faction. Structural pieces keep colliders set as triggers, while decorative caps and
 * the roof lose theirs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    public sealed class GrandCapitalVisualController : MonoBehaviour
    {
        /// <summary>
        /// Maps faction key to its root object, ignoring case; Build checks it to skip a faction
        /// already built and records each finished root here.
        /// </summary>
        readonly Dictionary<string, GameObject> visuals = new Dictionary<string, GameObject>(System.StringComparer.OrdinalIgnoreCase);

        void Start()
        {
            // In multi-map mode the component disables itself and returns before BuildAll, so no
            // visuals are created at all.
            if (RtsMatchSetup.IsMultiMapMode)
            {
                enabled = false;
                Debug.Log("[CapitalAuthority V62] GrandCapitalVisual legacy city suppressed in REAL MultiMap.");
                return;
            }
            BuildAll();
        }

        void BuildAll()
        {
            foreach (string f in new[] { "wei", "shu", "wu" })
                Build(f);
        }

        void Build(string faction)
        {
            // If the capital controller is absent, nothing is built or recorded for this faction,
            // and Start does not call Build again.
            if (visuals.ContainsKey(faction) || FactionCapitalController.Instance == null) return;

            Vector3 c = FactionCapitalController.Instance.GetCapitalCenter(faction);
            GameObject root = new GameObject("Đại Thành Visual • " + FactionVisualRegistry.ShortName(faction));
            root.transform.position = c;

            Color color = FactionVisualRegistry.ColorFor(faction);

            // Bàn cờ cổ.
            Ring(root, 11f, 16, new Color(0.40f, 0.34f, 0.25f), 2.2f);
            // Two concentric wall rings: 16 segments at radius 11 and 12 at radius 7, each with
            // two opposite gaps cut by Ring.
            Ring(root, 7f, 12, new Color(0.35f, 0.30f, 0.22f), 2.7f);

            // 4 đại tháp.
            for (int i = 0; i < 4; i++)
            {
                // Steps a quarter turn, so the four towers sit at radius 10 along +X, +Z, -X and
                // -Z.
                float a = i * Mathf.PI * 0.5f;
                Vector3 p = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 10f;
                Tower(root, p, color);
            }

            // Phủ chủ.
            var keep = GameObject.CreatePrimitive(PrimitiveType.Cube);
            keep.name = "Phủ Chủ";
            keep.transform.SetParent(root.transform, false);
            // Raised by half the keep's 4.4 height so its base rests at the root's ground level.
            keep.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            keep.transform.localScale = new Vector3(7f, 4.4f, 6f);
            var kr = keep.GetComponent<Renderer>();
            if (kr != null) kr.material.color = Color.Lerp(color, new Color(0.52f, 0.39f, 0.22f), 0.58f);
            var kc = keep.GetComponent<Collider>();
            // Trigger colliders still register in trigger and overlap checks but do not physically
            // block movement.
            if (kc != null) kc.isTrigger = true;

            // Mái màu phe ở giữa thành, phía trên mặt đất.
            var roof = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            roof.name = "Mái Phủ";
            roof.transform.SetParent(root.transform, false);
            roof.transform.localPosition = new Vector3(0f, 4.7f, 0f);
            roof.transform.localScale = new Vector3(4.6f, 0.32f, 4f);
            var rr = roof.GetComponent<Renderer>();
            if (rr != null) rr.material.color = color;
            var rc = roof.GetComponent<Collider>();
            if (rc != null) Destroy(rc);

            visuals[faction] = root;
        }

        static void Ring(GameObject root, float radius, int count, Color c, float height)
        {
            for (int i = 0; i < count; i++)
            {
                float a = Mathf.PI * 2f * i / count;
                Vector3 out2 = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Skips index 0 and count/2 to leave two opposite gates; with count 16 those are
                // i=0 (+X) and i=8 (-X).
                if (i == 0 || i == count / 2) continue; // cổng phía trước/phía sau
                var w = GameObject.CreatePrimitive(PrimitiveType.Cube);
                w.name = "Đại Thành Tường";
                w.transform.SetParent(root.transform, false);
                // The half-height lift puts each wall's base on the ground.
                w.transform.localPosition = out2 * radius + Vector3.up * (height * 0.5f);
                w.transform.localScale = new Vector3(4.5f, height, 1.1f);
                // Yaw of 90° minus the angle turns the segment's long local X axis tangent to the
                // ring; at a=0 the wall runs along Z.
                w.transform.localRotation = Quaternion.Euler(0f, 90f - a * Mathf.Rad2Deg, 0f);
                var r = w.GetComponent<Renderer>();
                if (r != null) r.material.color = c;
                var col = w.GetComponent<Collider>();
                if (col != null) col.isTrigger = true;
            }
        }

        static void Tower(GameObject root, Vector3 p, Color color)
        {
            var tower = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tower.name = "Đại Thành Tháp";
            tower.transform.SetParent(root.transform, false);
            // Lifts by 2.4, half of the 4.8 height, so the tower stands on the ground.
            tower.transform.localPosition = p + Vector3.up * 2.4f;
            tower.transform.localScale = new Vector3(2.4f, 4.8f, 2.4f);
            var r = tower.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(0.38f, 0.31f, 0.22f);
            var col = tower.GetComponent<Collider>();
            if (col != null) col.isTrigger = true;

            var cap = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cap.transform.SetParent(tower.transform, false);
            // Cap values are in the tower's scaled local space, whose top is at y=0.5, so y=0.62
            // floats just above it and 1.25×0.15 scale gives 3.0×0.72 world units.
            cap.transform.localPosition = new Vector3(0f, 0.62f, 0f);
            cap.transform.localScale = new Vector3(1.25f, 0.15f, 1.25f);
            var cr = cap.GetComponent<Renderer>();
            if (cr != null) cr.material.color = color;
            var cc = cap.GetComponent<Collider>();
            if (cc != null) Destroy(cc);
        }
    }
}
