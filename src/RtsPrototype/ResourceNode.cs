/*
 * Represents a harvestable resource pile: it holds a type and a remaining stock, hands out amounts
 * through Harvest, hides its renderer, collider and extra visual once emptied, and picks a spot
 * where a worker should stand. One of the three setup methods assigns the id, stock and cached
 * components. ConfigureRegeneration may then tune the depletion delay, fraction and scale. Until
 * setup runs, Remaining is zero, so the node counts as depleted and Harvest yields nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RtsPrototype
{
    [RequireComponent(typeof(Collider))]
    public sealed class ResourceNode : MonoBehaviour
    {
        /// <summary>
        /// Shared by every node, and each setup call takes the next value, so calling two setup
        /// methods on one node gives it two successive ids.
        /// </summary>
        private static int nextId = 1;
        public int NodeId { get; private set; }
        public ResourceType Type { get; private set; }
        public int Remaining { get; private set; }
        public bool IsDepleted => Remaining <= 0;
        public int InitialCapacity => initialCapacity;
        /// <summary>
        /// Counts down to the time stamped at depletion and never goes below zero, for example
        /// regenerateAt 100 at time 70 gives 30.
        /// </summary>
        public float RegenerationSecondsRemaining => IsDepleted ? Mathf.Max(0f, regenerateAt - Time.time) : 0f;
        private int initialCapacity;
        private Vector3 initialScale;
        private float regenerationDelay = 60f;
        private float regenerateAt;
        private float regenerationFraction = 0.25f;
        private float depletedScale = 0.72f;
        private Renderer nodeRenderer;
        private Collider nodeCollider;
        private GameObject visualDetails;

        /// <summary>
        /// Takes the stock as given, with no match multiplier, so a remaining of 0 leaves the node
        /// depleted and hidden while initialCapacity is still 1.
        /// </summary>
        public void RebindPhysicalV60(ResourceType type, int remaining, Color color)
        {
            NodeId = nextId++;
            Type = type;
            Remaining = Mathf.Max(0, remaining);
            initialCapacity = Mathf.Max(1, remaining);
            nodeRenderer = GetComponent<Renderer>();
            nodeCollider = GetComponent<Collider>();
            initialScale = transform.localScale;
            // The color is written only when a shared material exists, and reading material gives
            // this renderer its own material instance.
            if (nodeRenderer != null && nodeRenderer.sharedMaterial != null) { nodeRenderer.material.color = color; nodeRenderer.enabled = Remaining > 0; }
            if (nodeCollider != null) nodeCollider.enabled = Remaining > 0;
            enabled = true;
        }

        public void Initialize(ResourceType type, int capacity, Color color)
        {
            NodeId = nextId++;
            Type = type;
            // Scales the capacity by the match multiplier and rounds it, with a floor of one: 300
            // at 1.5 gives 450, and 1 at 0.2 rounds to 0, which is raised to 1.
            Remaining = Mathf.Max(1, Mathf.RoundToInt(capacity * RtsMatchSetup.ResourceMultiplier));
            initialCapacity = Remaining;
            nodeRenderer = GetComponent<Renderer>();
            nodeCollider = GetComponent<Collider>();
            if (nodeRenderer != null) nodeRenderer.material.color = color;
            initialScale = transform.localScale;
            visualDetails = RtsVisualFactory.DecorateResource(gameObject, type);
        }

        /// <summary>
        /// Creates no decoration and sets no color; the caller's visual is stored so it is hidden
        /// along with the node on depletion.
        /// </summary>
        public void InitializeScenery(ResourceType type, int capacity, GameObject sceneryVisual)
        {
            NodeId = nextId++;
            Type = type;
            Remaining = Mathf.Max(1, Mathf.RoundToInt(capacity * RtsMatchSetup.ResourceMultiplier));
            initialCapacity = Remaining;
            nodeRenderer = GetComponent<Renderer>();
            nodeCollider = GetComponent<Collider>();
            initialScale = transform.localScale;
            visualDetails = sceneryVisual;
        }

        public void ConfigureRegeneration(float delaySeconds, float fraction, float depletedScaleMultiplier = 0.72f)
        {
            // Delay is at least five seconds, fraction stays within 5% to 100%, and the scale
            // multiplier within 0.2 to 1.
            regenerationDelay = Mathf.Max(5f, delaySeconds);
            regenerationFraction = Mathf.Clamp(fraction, 0.05f, 1f);
            depletedScale = Mathf.Clamp(depletedScaleMultiplier, 0.2f, 1f);
            // Captures the scale here if no setup method has recorded it yet.
            if (initialScale.sqrMagnitude < 0.001f) initialScale = transform.localScale;
        }

        private bool huntableV127, huntedV127;
        public void ConfigureHuntableV127() { huntableV127 = true; huntedV127 = false; }

        public int Harvest(int requestedAmount)
        {
            if (IsDepleted || requestedAmount <= 0) return 0;
            // The first call on a huntable node gives nothing: it flattens the node, for example a
            // y scale of 2 becomes 0.76 and never drops below 0.35. Later calls draw stock
            // normally.
            if (huntableV127 && !huntedV127)
            {
                huntedV127 = true;
                FloatingCombatText.Show(transform.position + Vector3.up * 1.5f, "SĂN ĐƯỢC • THỊT", new Color(1f, 0.62f, 0.22f));
                transform.localScale = new Vector3(transform.localScale.x, Mathf.Max(0.35f, transform.localScale.y * 0.38f), transform.localScale.z);
                return 0;
            }
            // Caps the take at what is left: with 5 remaining and 10 requested, 5 is returned and
            // the depletion branch runs.
            int amount = Mathf.Min(requestedAmount, Remaining);
            Remaining -= amount;
            GetComponent<ResourceWorldSpriteVisual>()?.RefreshVisualState(false);
            ResourceHarvestFeedbackDataRecord feedback = ThreeKingdomsGameData.GetResourceHarvestFeedback(Type);
            // Text appears only when a feedback record exists and its flag is nonzero; a hex color
            // that cannot be parsed falls back to white.
            if (feedback != null && feedback.show_floating_text != 0)
                FloatingCombatText.Show(transform.position + Vector3.up * 0.9f, "+" + amount + " " + Type, GameplayVisualDataRuntime.ParseHex(feedback.text_color_hex, Color.white));

            if (IsDepleted)
            {
                if (nodeRenderer != null) nodeRenderer.enabled = false;
                if (nodeCollider != null) nodeCollider.enabled = false;
                if (visualDetails != null) visualDetails.SetActive(false);
                // Stamps the moment that RegenerationSecondsRemaining counts down to.
                regenerateAt = Time.time + regenerationDelay;
                GameEventLog.Instance?.Add(Type + " resource depleted; regenerating in " + Mathf.CeilToInt(regenerationDelay) + "s");
            }
            return amount;
        }

        private System.Collections.IEnumerator HarvestPulse(float multiplier)
        {
            Vector3 start = transform.localScale;
            // Enlarges by at most 25% and restores the captured scale after 0.08 seconds.
            transform.localScale = start * Mathf.Clamp(multiplier, 1.00f, 1.25f);
            yield return new WaitForSeconds(0.08f);
            transform.localScale = start;
        }

        /// <summary>
        /// Sets an absolute stock and syncs visibility to it. A capacity is filled in, with a
        /// minimum of 100, only if none was ever set, and a restored zero restarts the depletion
        /// timer.
        /// </summary>
        public void RestoreRemaining(int amount)
        {
            Remaining = Mathf.Max(0, amount);
            if (initialCapacity <= 0) initialCapacity = Mathf.Max(100, amount);
            if (nodeRenderer != null) nodeRenderer.enabled = Remaining > 0;
            if (nodeCollider != null) nodeCollider.enabled = Remaining > 0;
            if (visualDetails != null) visualDetails.SetActive(Remaining > 0);
            if (Remaining <= 0) regenerateAt = Time.time + regenerationDelay;
            GetComponent<ResourceWorldSpriteVisual>()?.RefreshVisualState(force: true);
        }

        private void Update()
        {
        }

        public Vector3 GetApproachPoint(Vector3 workerPosition)
        {
            // Direction from the node to the worker, flattened to the ground. A worker standing on
            // the node's center falls back to Vector3.back.
            Vector3 outward = Vector3.ProjectOnPlane(workerPosition - transform.position, Vector3.up).normalized;
            if (outward.sqrMagnitude < 0.001f) outward = Vector3.back;

            float configuredApproach = Type == ResourceType.Wood ? 2.4f : (Type == ResourceType.Food ? 2f : 2.6f);

            Collider col = GetComponent<Collider>();
            // Uses the larger horizontal extent, clamped between 0.8 and the per-type cap, plus a
            // 0.55 margin: food with an extent of 3 gives 2 + 0.55 = 2.55 from the center, at
            // ground height.
            float visualRadius = col != null ? Mathf.Max(col.bounds.extents.x, col.bounds.extents.z) : 0.8f;
            visualRadius = Mathf.Clamp(visualRadius, 0.8f, configuredApproach);
            Vector3 approach = transform.position + outward * (visualRadius + 0.55f);
            approach.y = 0f;
            return approach;
        }
    }
}
