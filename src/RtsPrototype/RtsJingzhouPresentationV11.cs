/*
 * Builds a floating status display for the central castle and keeps it current. Awake creates
 * everything as children of this object: two flat rings, eight pylons with beacons, four text
 * lines and two bars. It then fills them once. Every 0.1 s of unscaled time, Refresh reads the
 * castle's health and the owned-camp count from the two controller singletons. It rewrites the
 * texts, bar widths and colours, and lights each pylon by its camp's owner. Every frame,
 * LateUpdate turns the texts toward the main camera and pulses the outer ring, faster and wider
 * while hovered.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsJingzhouPresentationV11 : MonoBehaviour
    {
        /// <summary>
        /// Fixed at eight slots; slot i shows camp id i + 1 in Refresh.
        /// </summary>
        private readonly Renderer[] gatePylons = new Renderer[8];
        private TextMesh title;
        private TextMesh status;
        private TextMesh phase;
        private TextMesh rule;
        private Transform hpFill;
        private Transform gateFill;
        private Transform outerRing;
        private Transform innerRing;
        private Renderer outerRenderer;
        private Renderer innerRenderer;
        /// <summary>
        /// Compared against unscaled time, so refreshes keep running while the time scale is zero.
        /// </summary>
        private float nextRefresh;
        private bool hovered;

        private void Awake()
        {
            Build();
            Refresh();
        }

        /// <summary>
        /// Unity raises OnMouseEnter and OnMouseExit only for a collider on this object or its
        /// rigidbody; the generated children never count, because KillCollider removes theirs.
        /// </summary>
        private void OnMouseEnter()
        {
            hovered = true;
        }

        private void OnMouseExit()
        {
            hovered = false;
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime >= nextRefresh)
            {
                // Throttles Refresh to at most ten runs per second instead of once per frame.
                nextRefresh = Time.unscaledTime + 0.10f;
                Refresh();
            }

            // Each text line is billboarded on its own, and a null reference is skipped inside
            // Billboard.
            Billboard(title != null ? title.transform : null);
            Billboard(status != null ? status.transform : null);
            Billboard(phase != null ? phase.transform : null);
            Billboard(rule != null ? rule.transform : null);

            // Sine factor around 1: idle it swings ±1.2% at 2.6 rad/s, hovered ±3.5% at 6.5 rad/s.
            // For example, idle takes the outer ring from about 37.54 to 38.46 units across.
            float pulse = 1f + (hovered ? 0.035f : 0.012f) * Mathf.Sin(Time.unscaledTime * (hovered ? 6.5f : 2.6f));
            // Rewrites the whole scale each frame, so the base 38 and the 0.035 height here must
            // match CreateDisc's values for the outer ring; the inner ring is not pulsed.
            if (outerRing != null) outerRing.localScale = new Vector3(38f * pulse, 0.035f, 38f * pulse);
        }

        private void Build()
        {
            outerRing = CreateDisc("V11 Jingzhou Outer Strategic Ring", 38f, 0.10f, out outerRenderer);
            innerRing = CreateDisc("V11 Jingzhou Inner Shield Ring", 31.8f, 0.13f, out innerRenderer);

            for (int i = 0; i < 8; i++)
            {
                // Steps of π/4 put the eight pylons 45° apart on a circle of radius 34.
                float a = i * Mathf.PI * 0.25f;
                Vector3 p = new Vector3(Mathf.Cos(a) * 34f, 0f, Mathf.Sin(a) * 34f);
                GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pylon.name = $"V11 Jingzhou Gate Monument {i + 1}";
                pylon.transform.SetParent(transform, false);
                // The cylinder primitive is two units tall, so a y scale of 3.2 makes it 6.4 tall,
                // and lifting it by 3.2 rests its base at y = 0.
                pylon.transform.localPosition = p + new Vector3(0f, 3.2f, 0f);
                pylon.transform.localScale = new Vector3(1.05f, 3.2f, 1.05f);
                KillCollider(pylon);
                gatePylons[i] = pylon.GetComponent<Renderer>();

                GameObject beacon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                beacon.name = "V11 Jingzhou Gate Beacon";
                beacon.transform.SetParent(pylon.transform, false);
                // Local y 1.03 sits just above the pylon's top, which is at local y 1 on the
                // primitive.
                beacon.transform.localPosition = new Vector3(0f, 1.03f, 0f);
                beacon.transform.localScale = Vector3.one * 0.82f;
                KillCollider(beacon);
            }

            // Text lines stack downward from 31.8 to 24.9, and the two bars sit below them at
            // 23.55 and 22.55, all centred on x = 0.
            title = CreateText("V11 Jingzhou Title", new Vector3(0f, 31.8f, 0f), 2.2f, 38);
            phase = CreateText("V11 Jingzhou Phase", new Vector3(0f, 28.95f, 0f), 1.18f, 32);
            status = CreateText("V11 Jingzhou Status", new Vector3(0f, 26.7f, 0f), 1.0f, 30);
            rule = CreateText("V11 Jingzhou Rule", new Vector3(0f, 24.9f, 0f), 0.78f, 26);
            hpFill = CreateBar("V11 Jingzhou HP", new Vector3(0f, 23.55f, 0f), 16.5f, 0.30f);
            gateFill = CreateBar("V11 Jingzhou Gate", new Vector3(0f, 22.55f, 0f), 16.5f, 0.18f);
        }

        private void Refresh()
        {
            RtsCentralXiangyangCastleV1 keep = RtsCentralXiangyangCastleV1.Instance;
            // Until the castle singleton exists, nothing changes and the texts keep their
            // object-name placeholders from CreateText.
            if (keep == null) return;

            var camps = RtsCentralFieldCampControllerV75.Instance;
            int owned = camps != null ? camps.OwnedCampCountV4 : 0;
            bool multi = RtsMatchSetup.IsMultiMapMode && RtsMatchSetup.JingzhouVictoryEnabled;
            // Outside multi-map mode, or with Jingzhou victory off, the castle counts as unlocked
            // at once; otherwise it needs all eight camps owned.
            bool unlocked = !multi || owned >= 8;
            float hp = keep.Health01;

            if (title != null) title.text = "KINH CHÂU  •  THÀNH TƯƠNG DƯƠNG";
            if (phase != null)
            {
                phase.text = unlocked
                    ? "⚔ GIAI ĐOẠN QUYẾT CHIẾN  •  FINAL HIT ENABLED"
                    : $"◆ GIAI ĐOẠN PHONG TỎA  •  {owned}/8 DOANH TRẠI";
                phase.color = unlocked ? new Color(1f, 0.64f, 0.12f, 1f) : new Color(0.35f, 0.8f, 1f, 1f);
            }
            // Health bands run from the first label above 75%, then above 45%, then above 20%,
            // with the last label for 20% or less. For example, hp 0.5 picks the second band.
            string state = hp > 0.75f ? "NGUYÊN VẸN" : hp > 0.45f ? "HƯ HẠI" : hp > 0.20f ? "BỊ TÀN PHÁ" : "SẮP THẤT THỦ";
            // The `0` format rounds the percentage to a whole number, so 0.456 shows as 46.
            if (status != null) status.text = unlocked ? $"HP {hp * 100f:0}%  •  {state}  •  ĐÒN KẾT LIỄU QUYẾT ĐỊNH" : $"BẢO HỘ CHIẾN LƯỢC  •  HP {hp * 100f:0}%  •  KHÔNG THỂ CÔNG KÍCH";
            if (rule != null) rule.text = multi
                ? (unlocked ? "8/8 CÓ CHỦ  •  " + state + "  •  HẠ KINH CHÂU ĐỂ PHÂN THẮNG" : "CHIẾM ĐỦ 8 DOANH TRẠI CENTRAL ĐỂ PHÁ BẢO HỘ")
                : "LUẬT KINH CHÂU KHÔNG ÁP DỤNG TRẬN NÀY";

            SetBar(hpFill, hp, new Color(0.86f, 0.18f, 0.13f, 1f), 16.5f);
            // The gate bar shows camp progress only in multi mode. For example, 5 owned gives
            // 0.625 and a width of 10.31 out of 16.5. Otherwise it is drawn full.
            SetBar(gateFill, multi ? owned / 8f : 1f, unlocked ? new Color(1f, 0.68f, 0.10f, 1f) : new Color(0.18f, 0.65f, 1f, 1f), 16.5f);

            Color ring = unlocked ? new Color(1f, 0.46f, 0.06f, 0.82f) : new Color(0.08f, 0.62f, 1f, 0.78f);
            // Accessing `.material` gives each renderer its own material instance, so these colour
            // writes don't touch shared assets.
            if (outerRenderer != null) outerRenderer.material.color = ring;
            // The inner ring reuses the outer colour's RGB at a fixed, fainter alpha of 0.30.
            if (innerRenderer != null) innerRenderer.material.color = new Color(ring.r, ring.g, ring.b, 0.30f);

            for (int i = 0; i < 8; i++)
            {
                if (gatePylons[i] == null) continue;
                // Any owner code other than "neutral" (ignoring case) lights the pylon, and so
                // does a null code, because null never equals "neutral". With no camp controller,
                // every pylon stays dark.
                bool enemyOwned = camps != null && !string.Equals(camps.GetCampOwnerCodeV7(i + 1), "neutral", System.StringComparison.OrdinalIgnoreCase);
                gatePylons[i].material.color = enemyOwned
                    ? new Color(0.96f, 0.72f, 0.14f, 1f)
                    : new Color(0.20f, 0.27f, 0.34f, 1f);
            }
        }

        private Transform CreateDisc(string n, float radius, float y, out Renderer rr)
        {
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = n;
            disc.transform.SetParent(transform, false);
            disc.transform.localPosition = new Vector3(0f, y, 0f);
            // Both x and z scale take the passed value; the cylinder primitive is one unit across,
            // so 38 gives a disc 38 units wide and 0.07 thick.
            disc.transform.localScale = new Vector3(radius, 0.035f, radius);
            KillCollider(disc);
            rr = disc.GetComponent<Renderer>();
            return disc.transform;
        }

        private TextMesh CreateText(string n, Vector3 p, float size, int font)
        {
            GameObject g = new GameObject(n);
            g.transform.SetParent(transform, false);
            g.transform.localPosition = p;
            TextMesh t = g.AddComponent<TextMesh>();
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.characterSize = size;
            t.fontSize = font;
            // The object name serves as placeholder text until Refresh overwrites it.
            t.text = n;
            return t;
        }

        private Transform CreateBar(string n, Vector3 p, float w, float h)
        {
            GameObject bg = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bg.name = n + " Background";
            bg.transform.SetParent(transform, false);
            bg.transform.localPosition = p;
            bg.transform.localScale = new Vector3(w, h, 0.24f);
            KillCollider(bg);
            bg.GetComponent<Renderer>().material.color = new Color(0.02f, 0.02f, 0.02f, 0.94f);

            // The fill is a sibling of the background, not its child, so resizing it leaves the
            // background alone. It sits 0.03 toward -z and is 74% as tall.
            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = n + " Fill";
            fill.transform.SetParent(transform, false);
            fill.transform.localPosition = p + new Vector3(0f, 0f, -0.03f);
            fill.transform.localScale = new Vector3(w, h * 0.74f, 0.20f);
            KillCollider(fill);
            return fill.transform;
        }

        private static void SetBar(Transform f, float v, Color c, float full)
        {
            if (f == null) return;
            // Width is full × v, kept at least 0.01. The x position then moves so the left edge
            // stays at -full/2. For example, v = 0.25 and full = 16.5 give width 4.125 at x =
            // -6.1875, so the left edge sits at -8.25. This assumes the bar is centred on x = 0.
            v = Mathf.Clamp01(v);
            Vector3 scale = f.localScale;
            f.localScale = new Vector3(Mathf.Max(0.01f, full * v), scale.y, scale.z);
            f.localPosition = new Vector3(-full * 0.5f + f.localScale.x * 0.5f, f.localPosition.y, f.localPosition.z);
            Renderer r = f.GetComponent<Renderer>();
            if (r != null) r.material.color = c;
        }

        private static void Billboard(Transform t)
        {
            if (t == null || Camera.main == null) return;
            // Only the camera's horizontal heading is used, so text stays upright. When the camera
            // looks almost straight down, the flattened vector is near zero and the rotation is
            // left unchanged.
            Vector3 f = Camera.main.transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude > 0.001f) t.rotation = Quaternion.LookRotation(f.normalized, Vector3.up);
        }

        private static void KillCollider(GameObject g)
        {
            Collider c = g != null ? g.GetComponent<Collider>() : null;
            // Destroy takes effect at the end of the frame, not immediately.
            if (c != null) Destroy(c);
        }
    }
}
