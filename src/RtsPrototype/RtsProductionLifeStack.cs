/*
 * Animates decorative parts of a building's visual group and briefly tints an object's renderers.
 * RtsBuildingLifeAnimator does nothing until Initialize supplies the group and building type.
 * Initialize sorts child renderers into lantern, fire, market and stable lists by name, and adds
 * three smoke spheres for four building types. Update then drives every list from Time.time, a
 * per-building phase and the DayNightController night factor. RtsVisualFeedback.Flash runs a
 * coroutine that blends child colors toward a tint and restores them, keeping the saved colors in
 * fields so a later Flash can undo a flash it interrupts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// V5 ambient building life: lanterns sway, braziers/beacons flicker, market and stable
    /// props move gently, and forges/hearths emit generated smoke wisps. No new assets are required.
    /// </summary>
    public sealed class RtsBuildingLifeAnimator : MonoBehaviour
    {
        private readonly List<Transform> lanterns = new List<Transform>();
        private readonly List<Renderer> fires = new List<Renderer>();
        private readonly List<Transform> marketProps = new List<Transform>();
        private readonly List<Transform> stableProps = new List<Transform>();
        private readonly List<Transform> smokeWisps = new List<Transform>();
        private RtsBuildingType type;
        private float phase;
        private float nextRefresh;
        private Transform visualGroup;

        public void Initialize(Transform group, RtsBuildingType buildingType)
        {
            visualGroup = group;
            type = buildingType;
            // Offsets every sine wave so nearby buildings do not move in step; at position (10, 0,
            // 5) the phase is 1.2 + 0.8 = 2.0 radians.
            phase = transform.position.x * 0.12f + transform.position.z * 0.16f;
            CacheParts();
            if (type == RtsBuildingType.Blacksmith || type == RtsBuildingType.TownCenter || type == RtsBuildingType.Granary || type == RtsBuildingType.Market)
                CreateSmokeWisps();
        }

        private void CacheParts()
        {
            if (visualGroup == null) return;
            // Clearing first lets the periodic rescan in Update run again without duplicating
            // entries.
            lanterns.Clear(); fires.Clear(); marketProps.Clear(); stableProps.Clear();
            // Passing true includes inactive children, so hidden parts are sorted too.
            Renderer[] renderers = visualGroup.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                string n = renderers[i].gameObject.name.ToLowerInvariant();
                if (n.Contains("lantern")) lanterns.Add(renderers[i].transform);
                // The checks are independent, so a renderer whose name matches several keywords
                // lands in several lists and gets several animations each frame.
                if (n.Contains("fire") || n.Contains("beacon")) fires.Add(renderers[i]);
                if (n.Contains("market goods") || n.Contains("market basket") || n.Contains("stall goods")) marketProps.Add(renderers[i].transform);
                if (n.Contains("hay") || n.Contains("horse") || n.Contains("tether")) stableProps.Add(renderers[i].transform);
            }
        }

        private void CreateSmokeWisps()
        {
            // The Count check makes repeat calls a no-op, so at most three wisps exist.
            if (visualGroup == null || smokeWisps.Count > 0) return;
            // These offsets must match the table in Update, which recomputes the origin every
            // frame and overwrites the positions set here.
            Vector3 origin = type == RtsBuildingType.Blacksmith ? new Vector3(0.28f, 0.72f, 0.05f) : type == RtsBuildingType.TownCenter ? new Vector3(0.22f, 0.58f, 0.08f) : type == RtsBuildingType.Granary ? new Vector3(-0.18f, 0.58f, 0.05f) : new Vector3(0.18f, 0.55f, 0.02f);
            for (int i = 0; i < 3; i++)
            {
                GameObject wisp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                wisp.name = "V5 Life Smoke " + i;
                wisp.transform.SetParent(visualGroup, false);
                wisp.transform.localPosition = origin + Vector3.up * (i * 0.32f);
                wisp.transform.localScale = Vector3.one * (0.16f + i * 0.035f);
                // Removing the collider keeps the decorative spheres out of physics and raycasts.
                var col = wisp.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
                var renderer = wisp.GetComponent<Renderer>(); if (renderer != null) renderer.material.color = new Color(0.34f, 0.32f, 0.29f);
                smokeWisps.Add(wisp.transform);
            }
        }

        private void Update()
        {
            // While the group is inactive, no animation or rescan runs.
            if (visualGroup == null || !visualGroup.gameObject.activeInHierarchy) return;
            float t = Time.time; float night = DayNightController.Instance != null ? DayNightController.Instance.NightFactor : 0f;
            float daylight = 1f - night;
            for (int i = 0; i < lanterns.Count; i++)
            {
                Transform lantern = lanterns[i]; if (lantern == null) continue;
                float sway = Mathf.Sin(t * 2.2f + phase + i * 0.73f);
                lantern.localRotation = Quaternion.Euler(sway * 3f, 0f, sway * 5f);
                // The blend factor runs from 0.18 at full day to 1.0 at full night, so lanterns
                // stay dim but visible in daylight.
                Renderer r = lantern.GetComponent<Renderer>(); if (r != null) r.material.color = Color.Lerp(new Color(0.36f, 0.14f, 0.055f), new Color(1f, 0.54f, 0.1f), Mathf.Clamp01(0.18f + night * 0.82f));
            }
            foreach (Renderer fire in fires)
            {
                if (fire == null) continue;
                // Flicker ranges from 0.56 to 1.0. Multiplied by a night boost of 0.72 to 1.22, it
                // gives a blend of 0.40 to 0.72 by day; at night the upper part of the range
                // clamps to the bright colour.
                float flicker = 0.78f + Mathf.Sin(t * 8f + phase) * 0.22f;
                float nightBoost = Mathf.Lerp(0.72f, 1.22f, night);
                fire.material.color = Color.Lerp(new Color(0.72f, 0.12f, 0.025f), new Color(1f, 0.68f, 0.1f), Mathf.Clamp01(flicker * nightBoost));
                // Scale pulses between 0.976 and 1.02 in time with the colour.
                fire.transform.localScale = Vector3.one * (0.92f + flicker * 0.1f);
            }
            for (int i = 0; i < marketProps.Count; i++)
            {
                Transform prop = marketProps[i]; if (prop == null) continue;
                float bob = Mathf.Sin(t * 1.6f + phase + i * 0.7f) * 1.8f;
                prop.localRotation = Quaternion.Euler(0f, bob, 0f);
            }
            for (int i = 0; i < stableProps.Count; i++)
            {
                Transform prop = stableProps[i]; if (prop == null) continue;
                float breathe = Mathf.Sin(t * 1.3f + phase + i * 0.61f) * 1.4f;
                prop.localRotation = Quaternion.Euler(0f, breathe, 0f);
            }
            for (int i = 0; i < smokeWisps.Count; i++)
            {
                Transform wisp = smokeWisps[i]; if (wisp == null) continue;
                // Blacksmiths smoke all day and night; TC/granary/market only while there is daylight.
                bool active = type == RtsBuildingType.Blacksmith || daylight > 0.18f;
                // Calling SetActive only on a change avoids toggling the object every frame.
                if (wisp.gameObject.activeSelf != active) wisp.gameObject.SetActive(active);
                if (!active) continue;
                // Each wisp repeats every 5 seconds and starts 0.31 of a cycle after the previous
                // one; cycle drives height, size and colour together.
                float cycle = Mathf.Repeat(t * 0.2f + i * 0.31f, 1f);
                Vector3 origin = type == RtsBuildingType.Blacksmith ? new Vector3(0.28f,0.72f,0.05f) : type == RtsBuildingType.TownCenter ? new Vector3(0.22f,0.58f,0.08f) : type == RtsBuildingType.Granary ? new Vector3(-0.18f,0.58f,0.05f) : new Vector3(0.18f,0.55f,0.02f);
                // Over one cycle a wisp rises 1.25 units above the origin while drifting slightly
                // sideways.
                wisp.localPosition = origin + new Vector3(Mathf.Sin(t*0.7f+i)*0.06f, cycle*1.25f, Mathf.Cos(t*0.55f+i)*0.04f);
                // Size grows from 0.12 to 0.32 and the colour lightens as the wisp rises.
                float scale = 0.12f + cycle * 0.20f;
                wisp.localScale = Vector3.one * scale;
                Renderer r = wisp.GetComponent<Renderer>(); if (r != null) r.material.color = Color.Lerp(new Color(0.24f,0.23f,0.22f), new Color(0.62f,0.59f,0.54f), cycle);
            }
            // A rescan every 3 seconds happens only while all four lists are empty, so parts added
            // after Initialize can still be found. Once any list holds entries, no further scans
            // run.
            if (t >= nextRefresh) { nextRefresh = t + 3f; if (lanterns.Count == 0 && fires.Count == 0 && marketProps.Count == 0 && stableProps.Count == 0) CacheParts(); }
        }
    }

    /// <summary>Small generated hit/fire flash for V5 combat readability.</summary>
    public sealed class RtsVisualFeedback : MonoBehaviour
    {
        private Coroutine activeFlash;
        private Renderer[] flashRenderers;
        private Color[] flashOriginals;

        public void Flash(Color color, float duration = 0.14f)
        {
            // Stopping the routine leaves colours tinted, so they are restored first; otherwise
            // the new flash would record tinted colours as its originals.
            if (activeFlash != null) { StopCoroutine(activeFlash); RestoreColors(); }
            activeFlash = StartCoroutine(FlashRoutine(color, duration));
        }

        private IEnumerator FlashRoutine(Color color, float duration)
        {
            // Without an argument, inactive children are skipped, so they are neither tinted nor
            // restored.
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            Color[] originals = new Color[renderers.Length];
            // Each colour moves 72% of the way toward the flash colour, which keeps some of the
            // original hue.
            for (int i=0;i<renderers.Length;i++){ originals[i]=renderers[i].material.color; renderers[i].material.color=Color.Lerp(originals[i], color, 0.72f); }
            // These fields let RestoreColors undo this flash if a new Flash interrupts it during
            // the wait.
            flashRenderers = renderers; flashOriginals = originals;
            yield return new WaitForSeconds(duration);
            // Renderers destroyed during the wait are skipped.
            for (int i=0;i<renderers.Length;i++) if (renderers[i]!=null) renderers[i].material.color=originals[i];
            flashRenderers = null; flashOriginals = null;
            activeFlash=null;
        }

        private void RestoreColors()
        {
            // With no flash pending the fields are null, so RestoreColors does nothing.
            if (flashRenderers == null || flashOriginals == null) return;
            for (int i=0;i<flashRenderers.Length;i++) if (flashRenderers[i]!=null) flashRenderers[i].material.color=flashOriginals[i];
            flashRenderers = null; flashOriginals = null;
        }
    }
}
