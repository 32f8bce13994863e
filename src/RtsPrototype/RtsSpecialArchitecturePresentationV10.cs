/*
 * Builds world-space markers for camp and Jingzhou objects from primitive meshes: a ring, posts,
 * floating text labels and left-anchored bars. The static helpers attach a presentation component
 * at most once per root, and also add RtsSpecialArchitectureProV15 when the presentation is newly
 * added and that component is absent. Each presentation builds its geometry in Awake. In
 * LateUpdate it refreshes text, colours and bars on an unscaled-time timer and turns its two
 * labels with the main camera every frame. Camps read their marker and the camp controller
 * singleton; Jingzhou reads the castle singleton, the controller's owned-camp count and the match
 * setup flags.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    /// <summary>
    /// Adds the visible ownership, progress and health presentation for
    /// camps and Jingzhou.
    /// </summary>
    public static class RtsSpecialArchitecturePresentationV10
    {
        /// <summary>
        /// The presentation check comes first, so a second call on a root that already has one adds
        /// nothing, even if RtsSpecialArchitectureProV15 has since been removed.
        /// </summary>
        public static void EnsureCamp(Transform campRoot)
        {
            if (campRoot == null || campRoot.GetComponent<RtsCampPresentationV10>() != null) return;
            campRoot.gameObject.AddComponent<RtsCampPresentationV10>();
            if (campRoot.GetComponent<RtsSpecialArchitectureProV15>() == null)
                campRoot.gameObject.AddComponent<RtsSpecialArchitectureProV15>();
        }

        /// <summary>
        /// Follows the same once-only rule as EnsureCamp, applied to the castle root.
        /// </summary>
        public static void EnsureJingzhou(Transform castleRoot)
        {
            if (castleRoot == null || castleRoot.GetComponent<RtsJingzhouPresentationV10>() != null) return;
            castleRoot.gameObject.AddComponent<RtsJingzhouPresentationV10>();
            if (castleRoot.GetComponent<RtsSpecialArchitectureProV15>() == null)
                castleRoot.gameObject.AddComponent<RtsSpecialArchitectureProV15>();
        }
    }

    /// <summary>
    /// Shows one camp's owner, health and capture progress, taken from the
    /// RtsCentralFieldCampMarkerV84 on the same object.
    /// </summary>
    public sealed class RtsCampPresentationV10 : MonoBehaviour
    {
        private RtsCentralFieldCampMarkerV84 marker;
        private TextMesh title;
        private TextMesh status;
        private Transform hpFill;
        private Transform captureFill;
        private Renderer ringRenderer;
        /// <summary>
        /// Starts empty so it never equals an owner code. Refresh repaints the owner colours only
        /// when the owner changes, not on every tick.
        /// </summary>
        private string lastOwner = string.Empty;
        private float nextRefresh;

        /// <summary>
        /// Building comes before the first Refresh so the text and bar fields exist when they are
        /// first filled.
        /// </summary>
        private void Awake()
        {
            marker = GetComponent<RtsCentralFieldCampMarkerV84>();
            BuildPresentation();
            Refresh(true);
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the refresh at about seven times a second while the game is
            // paused or slowed.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.15f;
                Refresh(false);
            }
            Billboard(title != null ? title.transform : null);
            Billboard(status != null ? status.transform : null);
        }

        private void BuildPresentation()
        {
            // Unity's cylinder is 1 unit wide and 2 tall, so this is a 17.2-wide disc 0.07 thick,
            // lying just above the ground.
            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "V10 Camp Ownership Ring";
            ring.transform.SetParent(transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            ring.transform.localScale = new Vector3(17.2f, 0.035f, 17.2f);
            DestroyCollider(ring);
            ringRenderer = ring.GetComponent<Renderer>();

            // Places one post at each corner of a 26 by 22 rectangle centred on the camp.
            Vector3[] postOffsets = { new Vector3(-13f, 0f, -11f), new Vector3(13f, 0f, -11f), new Vector3(-13f, 0f, 11f), new Vector3(13f, 0f, 11f) };
            for (int i = 0; i < postOffsets.Length; i++)
            {
                GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                post.name = "V10 Camp Signal Post";
                post.transform.SetParent(transform, false);
                // A 2-unit cylinder scaled to 3.8 stands 7.6 tall, so lifting its centre by 3.8
                // puts its base on the ground.
                post.transform.localPosition = postOffsets[i] + new Vector3(0f, 3.8f, 0f);
                post.transform.localScale = new Vector3(0.25f, 3.8f, 0.25f);
                DestroyCollider(post);
                GameObject banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
                banner.name = "V10 Camp Banner";
                // The banner is parented to the post, so its offset and size are multiplied by the
                // post's scale rather than given in world units.
                banner.transform.SetParent(post.transform, false);
                banner.transform.localPosition = new Vector3(0.95f, 0.78f, 0f);
                banner.transform.localScale = new Vector3(1.8f, 0.85f, 0.08f);
                DestroyCollider(banner);
            }

            // Stacks the labels and bars from 15.2 down to 11.15 above the camp centre. The bar
            // width of 8.8 must match the full width that SetBar assumes.
            title = CreateText("V10 Camp Title", new Vector3(0f, 15.2f, 0f), 1.75f, TextAnchor.MiddleCenter);
            status = CreateText("V10 Camp Status", new Vector3(0f, 13.0f, 0f), 1.02f, TextAnchor.MiddleCenter);
            hpFill = CreateBar("V10 Camp HP", new Vector3(0f, 11.7f, 0f), new Vector3(8.8f, 0.22f, 0.18f));
            captureFill = CreateBar("V10 Camp Capture", new Vector3(0f, 11.15f, 0f), new Vector3(8.8f, 0.14f, 0.16f));
        }

        private void Refresh(bool force)
        {
            // Looks the marker up again in case it was added after Awake; without a marker nothing
            // updates.
            if (marker == null) marker = GetComponent<RtsCentralFieldCampMarkerV84>();
            if (marker == null) return;

            // A blank owner code is shown with the neutral colour and text.
            string owner = string.IsNullOrWhiteSpace(marker.OwnerCode) ? "neutral" : marker.OwnerCode;
            if (force || !string.Equals(owner, lastOwner, StringComparison.OrdinalIgnoreCase))
            {
                Color c = OwnerColor(owner);
                ApplyColorToNamedRenderers(transform, "V10 Camp Banner", c);
                if (ringRenderer != null) ringRenderer.material.color = new Color(c.r, c.g, c.b, 0.72f);
                if (title != null) title.color = c;
                lastOwner = owner;
            }

            if (title != null)
            {
                string ownerText = string.Equals(owner, "neutral", StringComparison.OrdinalIgnoreCase) ? "TRUNG LẬP" : FactionVisualRegistry.ShortName(owner);
                title.text = string.Format("DOANH TRẠI {0} • {1}", marker.CampIndex, ownerText);
            }

            // Without a controller, health reads as zero and the bar shrinks to its 0.01 minimum
            // width.
            float hp01 = RtsCentralFieldCampControllerV75.Instance != null
                ? RtsCentralFieldCampControllerV75.Instance.GetCampHealth01(marker.CampIndex)
                : 0f;
            SetBar(hpFill, hp01, new Color(0.22f, 0.88f, 0.34f, 1f));

            float capture = Mathf.Clamp01(marker.CaptureProgress01);
            // Hides the capture bar at zero progress. SetBar still resizes it, so it reappears at
            // the right width once progress starts.
            if (captureFill != null) captureFill.gameObject.SetActive(capture > 0.001f);
            SetBar(captureFill, capture, new Color(0.95f, 0.72f, 0.16f, 1f));

            if (status != null)
            {
                string baseStatus = marker.ContextAction;
                // Percentages are rounded to whole numbers, so a capture of 0.456 shows as "46%".
                // Health is formatted the same way.
                string captureText = capture > 0.001f ? string.Format(" • CHIẾM {0:0}%", capture * 100f) : string.Empty;
                status.text = string.Format("{0} • HP {1:0}%{2}", baseStatus, hp01 * 100f, captureText);
                status.color = Color.white;
            }
        }

        /// <summary>
        /// The text starts as the object's name and stays that way until Refresh writes the real
        /// text.
        /// </summary>
        private TextMesh CreateText(string name, Vector3 pos, float size, TextAnchor anchor)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = pos;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.anchor = anchor;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = size;
            tm.fontSize = 30;
            tm.text = name;
            return tm;
        }

        /// <summary>
        /// Builds a dark background and a fill cube of the same size. The fill is moved 0.02 toward
        /// local -z and is the only part returned for later resizing.
        /// </summary>
        private Transform CreateBar(string name, Vector3 pos, Vector3 scale)
        {
            GameObject background = GameObject.CreatePrimitive(PrimitiveType.Cube);
            background.name = name + " Background";
            background.transform.SetParent(transform, false);
            background.transform.localPosition = pos;
            background.transform.localScale = new Vector3(scale.x, scale.y, scale.z);
            DestroyCollider(background);
            Renderer bgR = background.GetComponent<Renderer>();
            if (bgR != null) bgR.material.color = new Color(0.05f, 0.05f, 0.05f, 0.88f);

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = name + " Fill";
            fill.transform.SetParent(transform, false);
            fill.transform.localPosition = pos + new Vector3(0f, 0f, -0.02f);
            fill.transform.localScale = scale;
            DestroyCollider(fill);
            return fill.transform;
        }

        /// <summary>
        /// Keeps the fill's left edge at x = -4.4. For example, a value of 0.5 gives a width of 4.4
        /// and a centre of -4.4 + 2.2 = -2.2. The width never drops below 0.01, and the colour is
        /// set on every call.
        /// </summary>
        private static void SetBar(Transform fill, float value, Color color)
        {
            if (fill == null) return;
            value = Mathf.Clamp01(value);
            Vector3 s = fill.localScale;
            float full = 8.8f;
            fill.localScale = new Vector3(Mathf.Max(0.01f, full * value), s.y, s.z);
            fill.localPosition = new Vector3(-full * 0.5f + fill.localScale.x * 0.5f, fill.localPosition.y, fill.localPosition.z);
            Renderer r = fill.GetComponent<Renderer>();
            if (r != null) r.material.color = color;
        }

        /// <summary>
        /// Neutral and blank owners get a fixed tan; every other code takes its colour from the
        /// faction registry.
        /// </summary>
        private static Color OwnerColor(string owner)
        {
            if (string.IsNullOrWhiteSpace(owner) || string.Equals(owner, "neutral", StringComparison.OrdinalIgnoreCase))
                return new Color(0.82f, 0.72f, 0.42f, 1f);
            return FactionVisualRegistry.ColorFor(owner);
        }
        /// <summary>
        /// Matches on part of the object name and includes inactive objects, so all four "V10 Camp
        /// Banner" cubes are tinted and objects without the token are not.
        /// </summary>
        private static void ApplyColorToNamedRenderers(Transform root, string token, Color color)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null || r.gameObject.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0) continue;
                r.material.color = color;
            }
        }
        /// <summary>
        /// Points the label along the camera's forward direction flattened onto the ground, so
        /// labels stay upright and face the same way. Skipped when the camera looks almost straight
        /// down.
        /// </summary>
        private static void Billboard(Transform t)
        {
            if (t == null || Camera.main == null) return;
            Vector3 toCam = Camera.main.transform.forward;
            toCam.y = 0f;
            if (toCam.sqrMagnitude > 0.001f)
                t.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
        }

        /// <summary>
        /// Primitive meshes come with colliders, and removing them keeps the decorations out of
        /// physics and raycasts. Destroy takes effect at the end of the frame.
        /// </summary>
        private static void DestroyCollider(GameObject go)
        {
            Collider c = go != null ? go.GetComponent<Collider>() : null;
            if (c != null) Destroy(c);
        }
    }

    /// <summary>
    /// Shows castle health and the camp-count gate for the Jingzhou objective, taken from whichever
    /// castle and camp controller instances exist.
    /// </summary>
    public sealed class RtsJingzhouPresentationV10 : MonoBehaviour
    {
        private TextMesh title;
        private TextMesh status;
        private Transform hpFill;
        private Transform gateFill;
        private Renderer objectiveRing;
        private float nextRefresh;

        private void Awake()
        {
            BuildPresentation();
            Refresh();
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.12f;
                Refresh();
            }
            Billboard(title != null ? title.transform : null);
            Billboard(status != null ? status.transform : null);
        }

        private void BuildPresentation()
        {
            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "V10 Jingzhou Objective Ring";
            ring.transform.SetParent(transform, false);
            ring.transform.localPosition = new Vector3(0f, 0.12f, 0f);
            ring.transform.localScale = new Vector3(34f, 0.035f, 34f);
            DestroyCollider(ring);
            objectiveRing = ring.GetComponent<Renderer>();

            // Places eight pylons at 45-degree steps on a 30-unit circle. For example, i = 2 gives
            // an angle of π/2 and the point (0, 0, 30).
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI * 0.25f;
                Vector3 p = new Vector3(Mathf.Cos(a) * 30f, 0f, Mathf.Sin(a) * 30f);
                GameObject pylon = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                pylon.name = "V10 Jingzhou Gate Pylon " + (i + 1);
                pylon.transform.SetParent(transform, false);
                pylon.transform.localPosition = p + new Vector3(0f, 2.6f, 0f);
                pylon.transform.localScale = new Vector3(0.55f, 2.6f, 0.55f);
                DestroyCollider(pylon);
            }

            title = CreateText("V10 Jingzhou Title", new Vector3(0f, 29f, 0f), 2.15f);
            status = CreateText("V10 Jingzhou Status", new Vector3(0f, 26.2f, 0f), 1.15f);
            // The bars are 14 wide, which matches the full width passed to SetBar in Refresh.
            hpFill = CreateBar("V10 Jingzhou HP", new Vector3(0f, 24.4f, 0f), 14f, 0.3f);
            gateFill = CreateBar("V10 Jingzhou Gate", new Vector3(0f, 23.5f, 0f), 14f, 0.18f);
        }

        private void Refresh()
        {
            RtsCentralXiangyangCastleV1 castle = RtsCentralXiangyangCastleV1.Instance;
            // Nothing updates until a castle instance exists, so the labels keep their placeholder
            // names until then.
            if (castle == null) return;
            RtsCentralFieldCampControllerV75 controller = RtsCentralFieldCampControllerV75.Instance;
            int campsOwned = controller != null ? controller.OwnedCampCountV4 : 0;
            // The camp gate applies only in multi-map matches with the Jingzhou rule on. Otherwise
            // allCamps is true and the gold "all camps" colours are used.
            bool victoryRuleEnabled = RtsMatchSetup.IsMultiMapMode && RtsMatchSetup.JingzhouVictoryEnabled;
            // More than eight owned camps also counts as all camps.
            bool allCamps = !victoryRuleEnabled || campsOwned >= 8;
            float hp = castle.Health01;

            if (title != null) title.text = "THÀNH TƯƠNG DƯƠNG • MỤC TIÊU KINH CHÂU";
            if (status != null)
            {
                // Chooses one of three status texts: health when the rule is off, the camp count
                // while fewer than eight are held, and the final-hit text with health once eight
                // or more are held.
                if (!victoryRuleEnabled) status.text = string.Format("HP {0:0}% • LUẬT KINH CHÂU: TẮT", hp * 100f);
                else if (!allCamps) status.text = string.Format("BẢO HỘ • DOANH TRẠI {0}/8 • KHÔNG THỂ CÔNG KÍCH", campsOwned);
                else status.text = string.Format("DOANH TRẠI 8/8 • FINAL HIT ENABLED • HP {0:0}%", hp * 100f);
                status.color = allCamps ? new Color(0.95f, 0.7f, 0.18f, 1f) : new Color(0.45f, 0.82f, 1f, 1f);
            }
            SetBar(hpFill, hp, new Color(0.82f, 0.18f, 0.14f, 1f), 14f);
            // The gate bar tracks camp progress: 5 camps gives 5 / 8 = 0.625, a fill 8.75 wide.
            // With the rule off the bar is drawn full.
            SetBar(gateFill, victoryRuleEnabled ? campsOwned / 8f : 1f, allCamps ? new Color(0.95f, 0.72f, 0.12f, 1f) : new Color(0.18f, 0.62f, 0.95f, 1f), 14f);
            if (objectiveRing != null)
            {
                Color ringColor = allCamps ? new Color(0.95f, 0.55f, 0.08f, 0.76f) : new Color(0.12f, 0.64f, 1f, 0.7f);
                objectiveRing.material.color = ringColor;
            }
        }

        private TextMesh CreateText(string name, Vector3 pos, float size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = pos;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = size;
            tm.fontSize = 32;
            tm.text = name;
            return tm;
        }

        /// <summary>
        /// Unlike the camp bar, the fill is 76% of the background's height and thinner in depth, so
        /// the dark background shows around it.
        /// </summary>
        private Transform CreateBar(string name, Vector3 pos, float width, float height)
        {
            GameObject bg = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bg.name = name + " Background";
            bg.transform.SetParent(transform, false);
            bg.transform.localPosition = pos;
            bg.transform.localScale = new Vector3(width, height, 0.24f);
            DestroyCollider(bg);
            Renderer bgR = bg.GetComponent<Renderer>();
            if (bgR != null) bgR.material.color = new Color(0.04f, 0.04f, 0.04f, 0.9f);

            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = name + " Fill";
            fill.transform.SetParent(transform, false);
            fill.transform.localPosition = pos + new Vector3(0f, 0f, -0.03f);
            fill.transform.localScale = new Vector3(width, height * 0.76f, 0.2f);
            DestroyCollider(fill);
            return fill.transform;
        }

        /// <summary>
        /// Same left-anchored resize as the camp bar, but the full width is passed in instead of
        /// being fixed at 8.8.
        /// </summary>
        private static void SetBar(Transform fill, float value, Color color, float full)
        {
            if (fill == null) return;
            value = Mathf.Clamp01(value);
            Vector3 s = fill.localScale;
            fill.localScale = new Vector3(Mathf.Max(0.01f, full * value), s.y, s.z);
            fill.localPosition = new Vector3(-full * 0.5f + fill.localScale.x * 0.5f, fill.localPosition.y, fill.localPosition.z);
            Renderer r = fill.GetComponent<Renderer>();
            if (r != null) r.material.color = color;
        }
        private static void Billboard(Transform t)
        {
            if (t == null || Camera.main == null) return;
            Vector3 toCam = Camera.main.transform.forward;
            toCam.y = 0f;
            if (toCam.sqrMagnitude > 0.001f)
                t.rotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);
        }
        private static void DestroyCollider(GameObject go)
        {
            Collider c = go != null ? go.GetComponent<Collider>() : null;
            if (c != null) Destroy(c);
        }
    }
}
