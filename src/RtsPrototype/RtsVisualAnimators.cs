/*
 * Four components animate procedural visuals every frame: a rally flag, unit models, buildings and
 * resource nodes. Each gets its target transforms or renderers through Initialize and then runs on
 * its own in Update. Each one takes a phase from its world x/z position, so copies placed side by
 * side do not move in lockstep. All motion comes from sine waves of Time.time, so it follows game
 * time scale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace RtsPrototype
{
    public sealed class RallyFlagVisual : MonoBehaviour
    {
        Transform banner;
        Renderer ring;
        Color baseRingColor;
        float phase;
        public void Initialize(Transform flagBanner, Renderer flagRing)
        {
            banner = flagBanner;
            ring = flagRing;
            // The ring's starting color is read once here, and pulses scale from it; blue is used
            // when there is no ring.
            baseRingColor = ring != null ? ring.material.color : Color.blue;
            // For example, a flag at x = 10, z = 20 gets phase 1.3 + 3.4 = 4.7 radians.
            phase = transform.position.x * 0.13f + transform.position.z * 0.17f;
        }

        void Update()
        {
            float wave = Mathf.Sin(Time.time * 3.2f + phase);
            if (banner != null)
            {
                // The banner swings up to ±12° around Y and rolls up to ±3°.
                banner.localRotation = Quaternion.Euler(0f, wave * 12f, wave * 3f);
            }
            if (ring != null)
            {
                // Pulse runs from 0.7 to 1.0; multiplying a Color scales alpha as well as RGB.
                float pulse = 0.85f + Mathf.Sin(Time.time * 4.5f + phase) * 0.15f;
                ring.material.color = baseRingColor * pulse;
            }
        }
    }

    public sealed class RtsUnitVisualAnimator : MonoBehaviour
    {
        Transform visualGroup;
        NavMeshAgent agent;
        Vector3 restingPosition;
        float phaseOffset;

        public void Initialize(Transform group)
        {
            visualGroup = group;
            // The resting position is captured once, so each frame the bob offset is applied on
            // top of it.
            restingPosition = group.localPosition;
            agent = GetComponent<NavMeshAgent>();
            phaseOffset = transform.position.x * 0.17f + transform.position.z * 0.11f;
        }

        void Update()
        {
            if (visualGroup == null || agent == null)
            {
                return;
            }
            // Speed ratio reaches 1 at 2 units/s; for example, 1 unit/s gives 0.5, and an off-mesh
            // agent gives 0, so the model stays still.
            float speedRatio = agent.isOnNavMesh ? Mathf.Clamp01(agent.velocity.magnitude / 2f) : 0f;
            float stride = Mathf.Sin(Time.time * 11f + phaseOffset);
            // Abs makes the hop positive twice per sine cycle, at most 0.045 units high at full
            // speed.
            visualGroup.localPosition = restingPosition + Vector3.up * Mathf.Abs(stride) * 0.045f * speedRatio;
            // The side tilt is at most ±2.2° and fades out as the unit slows.
            visualGroup.localRotation = Quaternion.Euler(0f, 0f, stride * 2.2f * speedRatio);
        }
    }

    public sealed class RtsBuildingVisualAnimator : MonoBehaviour
    {
        Vector3 finalScale;
        float reveal;
        float phaseOffset;
        readonly List<Transform> banners = new List<Transform>();
        readonly List<Renderer> windows = new List<Renderer>();

        public void Initialize(Transform group)
        {
            // The group's authored scale is the reveal target. The group itself is shrunk to 82%,
            // while Update lerps this object's own scale.
            finalScale = group.localScale;
            phaseOffset = transform.position.x * 0.09f + transform.position.z * 0.13f;
            group.localScale = finalScale * 0.82f;
            foreach (var renderer in group.GetComponentsInChildren<Renderer>())
            {
                // Names must match exactly, and case matters.
                if (renderer.name == "Warm Window")
                {
                    windows.Add(renderer);
                }
                if (renderer.name == "Banner")
                {
                    banners.Add(renderer.transform);
                }
            }
        }

        void Update()
        {
            // Reveal goes from 0 to 1 at 2.4 per second, taking about 0.42 s, then stays at 1.
            reveal = Mathf.MoveTowards(reveal, 1f, Time.deltaTime * 2.4f);
            transform.localScale = Vector3.Lerp(finalScale * 0.82f, finalScale, SmoothStep(reveal));
            float drift = Mathf.Sin(Time.time * 2.6f + phaseOffset) * 7f;
            foreach (var banner in banners)
            {
                if (banner != null)
                {
                    banner.localRotation = Quaternion.Euler(0f, drift, 0f);
                }
            }
            // Full ambient intensity (1 or more) gives the dim color; intensity 0 gives the full
            // warm glow.
            float nightAmount = 1f - Mathf.Clamp01(RenderSettings.ambientIntensity);
            Color lit = Color.Lerp(new Color(0.32f, 0.2f, 0.08f), new Color(1.0f, 0.68f, 0.2f), nightAmount);
            foreach (var window in windows)
            {
                if (window != null)
                {
                    window.material.color = lit;
                }
            }
        }

        static float SmoothStep(float value)
        {
            // Smoothstep 3v² − 2v³ starts and ends flat; for example, 0.5 maps to 0.5 and 0.25
            // maps to 0.156.
            return value * value * (3f - 2f * value);
        }
    }

    public sealed class RtsResourceLifeAnimator : MonoBehaviour
    {
        ResourceType type;
        Transform visualRoot;
        float phase;
        readonly List<Transform> leaves = new List<Transform>();
        readonly List<Transform> crops = new List<Transform>();
        readonly List<Transform> fruits = new List<Transform>();

        public void Initialize(ResourceType resourceType, Transform root)
        {
            type = resourceType;
            visualRoot = root;
            phase = transform.position.x * 0.17f + transform.position.z * 0.11f;
            if (visualRoot == null)
            {
                return;
            }
            // Inactive children are scanned too. Names are lowercased before matching, and one
            // renderer can land in several lists.
            foreach (var renderer in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                string n = renderer.gameObject.name.ToLowerInvariant();
                if (n.Contains("crown") || n.Contains("shrub crown"))
                {
                    leaves.Add(renderer.transform);
                }
                if (n.Contains("crop") || n.Contains("stalk"))
                {
                    crops.Add(renderer.transform);
                }
                if (n.Contains("fruit"))
                {
                    fruits.Add(renderer.transform);
                }
            }
        }

        void Update()
        {
            if (visualRoot == null || !visualRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            float time = Time.time;
            // Wood animates only leaves, and Food animates crops and fruit; any other resource
            // type is left still.
            if (type == ResourceType.Wood)
            {
                for (int i = 0; i < leaves.Count; i++)
                {
                    var leaf = leaves[i];
                    if (leaf == null) continue;
                    // Each leaf is offset by 0.77 rad from the one before, so a crown does not
                    // sway as one piece.
                    float sway = Mathf.Sin(time * 1.15f + phase + i * 0.77f) * 2.0f;
                    leaf.localRotation = Quaternion.Euler(sway * 0.35f, 0f, sway);
                }
            }
            else if (type == ResourceType.Food)
            {
                for (int i = 0; i < crops.Count; i++)
                {
                    var crop = crops[i];
                    if (crop == null) continue;
                    float sway = Mathf.Sin(time * 1.45f + phase + i * 0.53f) * 1.7f;
                    crop.localRotation = Quaternion.Euler(0f, 0f, sway);
                }
                for (int i = 0; i < fruits.Count; i++)
                {
                    var fruit = fruits[i];
                    if (fruit == null) continue;
                    float scale = 0.98f + Mathf.Sin(time * 1.2f + phase + i * 0.41f) * 0.025f;
                    // Fruit scale is set absolutely to 0.12 times 0.955–1.005, which replaces any
                    // scale set elsewhere.
                    fruit.localScale = Vector3.one * 0.12f * scale;
                }
            }
        }
    }
}
