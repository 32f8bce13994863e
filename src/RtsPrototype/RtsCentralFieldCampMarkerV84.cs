/*
 * Stores one field camp's ownership and capture state, and animates a cyan glow that pulses over
 * time. The marker's properties are plain get/set storage. Its derived flags compare OwnerCode
 * case-insensitively against "neutral" and against faction slot 0, and they pick the camp's
 * context label. The glow keeps its starting scale and colours its renderer's material on each
 * frame.
 */
using UnityEngine;

namespace RtsPrototype
{
    public sealed class RtsCentralFieldCampMarkerV84 : MonoBehaviour
    {
        public int CampIndex { get; set; }
        /// <summary>
        /// Defaults to "neutral", so a new marker reports IsNeutral until some other code assigns
        /// an owner.
        /// </summary>
        public string OwnerCode { get; set; } = "neutral";
        public string CapturingSide { get; set; } = string.Empty;
        public string CapturingDisplayName { get; set; } = string.Empty;
        public float CaptureProgress01 { get; set; }

        public bool IsNeutral => string.Equals(OwnerCode, "neutral", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The owner code counts as the player's when it equals the text form of faction slot 0,
        /// ignoring case.
        /// </summary>
        public bool IsPlayerOwned => string.Equals(OwnerCode, RtsMatchSetup.GetFactionSlot(0).ToString(), System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Neutral is tested first, so a camp whose code is "neutral" always gets the first label
        /// whatever slot 0 holds.
        /// </summary>
        public string ContextAction => IsNeutral ? "CHIẾM ĐÓNG" : (IsPlayerOwned ? "BẢO VỆ / TẬP KẾT" : "CƯỚP ĐOẠT");
    }

    public sealed class RtsCentralFieldCampGlowV84 : MonoBehaviour
    {
        /// <summary>
        /// Added inside the sine, so glows with different phases pulse out of step with each other.
        /// </summary>
        public float phase;
        private Vector3 baseScale;
        private Renderer cachedRenderer;

        private void Awake()
        {
            // Captured once so that each frame's pulse scales from the original size rather than
            // compounding the previous frame's scale.
            baseScale = transform.localScale;
            cachedRenderer = GetComponent<Renderer>();
        }

        private void Update()
        {
            // The wave runs from 0 to 1 with a period of about 2.6 s (2π/2.4). Using unscaled time
            // keeps it moving when Time.timeScale is 0.
            float wave = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.4f + phase);
            // Ranges from 0.88 to 1.16. Only X and Z are scaled, so the glow widens without
            // growing taller.
            float pulse = 0.88f + wave * 0.28f;
            transform.localScale = new Vector3(baseScale.x * pulse, baseScale.y, baseScale.z * pulse);
            if (cachedRenderer != null)
            {
                // Alpha goes from 0.28 at the wave's low point up to 0.76 at its peak.
                Color color = new Color(0.12f, 0.88f, 1f, 0.28f + wave * 0.48f);
                cachedRenderer.material.color = color;
                // Emission intensity spans 1.2 to 3.2 times the base colour, and is set only when
                // the shader exposes that property.
                if (cachedRenderer.material.HasProperty("_EmissionColor"))
                    cachedRenderer.material.SetColor("_EmissionColor", new Color(0.08f, 0.75f, 1f) * (1.2f + wave * 2f));
            }
        }
    }
}
