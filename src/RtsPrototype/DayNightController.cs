/*
 * Rotates the directional light passed to Initialize and blends its intensity and color, plus
 * ambient light and fog, by a daylight value derived from a normalized cycle position in [0,1).
 * Update advances that position by frame time over a cycle length read from PlayerPrefs, or pins
 * it at 0.25 while the day-only setting is active. Until Initialize supplies a light, nothing is
 * applied. Shader globals are pushed only on forced calls or after daylight moves more than 0.12.
 */
using UnityEngine;

namespace RtsPrototype
{
    /// <summary>
    /// Drives the directional sun, ambient light and fog through a repeating day/night cycle,
    /// or holds a fixed daytime when the user setting asks for it.
    /// </summary>
    public sealed class DayNightController : MonoBehaviour
    {
        private const string TimePrefKey = "RTS.DayNight.Time";
        private const string CycleSecondsPrefKey = "RTS.DayNight.CycleSeconds";
        private const float DayOnlyTime = 0.25f;

        private Light sun;
        private float lastDaylight;
        /// <summary>
        /// Awake replaces this with the saved value; only SetNormalizedTime writes it back, so time
        /// advanced by Update is not persisted.
        /// </summary>
        private float cycleTime = 0.28f;

        public static DayNightController Instance { get; private set; }

        public string TimeOfDay { get; private set; } = "Day";
        public float Daylight01 { get; private set; } = 1f;

        public bool IsNight { get { return Daylight01 < 0.32f; } }
        public bool IsDawnOrDusk { get { return Daylight01 >= 0.32f && Daylight01 < 0.66f; } }
        public float NightFactor { get { return 1f - Daylight01; } }
        public float NormalizedTime { get { return cycleTime; } }
        public bool DayOnly { get { return RtsUserSettings.DayNightMode == RtsDayNightMode.DayOnly; } }

        private void Awake()
        {
            Instance = this;
            cycleTime = PlayerPrefs.GetFloat(TimePrefKey, 0.28f);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Initialize(Light directionalLight)
        {
            sun = directionalLight;
            ApplyUserMode();
        }

        public void SetNormalizedTime(float value)
        {
            // Mathf.Repeat wraps any input, e.g. 1.3 becomes 0.3 and -0.1 becomes 0.9.
            cycleTime = Mathf.Repeat(value, 1f);
            PlayerPrefs.SetFloat(TimePrefKey, cycleTime);
            PlayerPrefs.Save();
            ApplyLighting(true);
        }

        public void ApplyUserMode()
        {
            if (DayOnly) cycleTime = DayOnlyTime;
            ApplyLighting(true);
        }

        private void Update()
        {
            if (sun == null) return;

            if (DayOnly)
            {
                if (Mathf.Abs(cycleTime - DayOnlyTime) > 0.0001f) cycleTime = DayOnlyTime;
                ApplyLighting(false);
                return;
            }

            // Floored at 60 seconds so a small stored value cannot make the cycle race; 180
            // seconds is used when nothing is stored.
            float cycleSeconds = Mathf.Max(60f, PlayerPrefs.GetFloat(CycleSecondsPrefKey, 180f));
            // At 0.02 s per frame over 180 s, each frame adds about 0.000111.
            cycleTime = Mathf.Repeat(cycleTime + Time.deltaTime / cycleSeconds, 1f);
            ApplyLighting(false);
        }

        private void ApplyLighting(bool force)
        {
            if (sun == null) return;

            // A position of 0.25 gives pitch 0 and 0.5 gives pitch 90.
            float sunAngle = cycleTime * 360f - 90f;
            sun.transform.rotation = Quaternion.Euler(sunAngle, -35f, 0f);

            // At 0.25, sin is 1, so 0.72 + 0.42 = 1.14 clamps to 1. At 0.75 it gives -0.30, which
            // clamps to 0. At 0 it gives 0.42, which SmoothStep turns into about 0.38 (Dawn/Dusk).
            float daylight = Mathf.Clamp01(Mathf.Sin(cycleTime * Mathf.PI * 2f) * 0.72f + 0.42f);
            daylight = Mathf.SmoothStep(0f, 1f, daylight);
            Daylight01 = daylight;

            sun.intensity = Mathf.Lerp(0.08f, 1.2f, daylight);
            sun.color = Color.Lerp(new Color(0.54f, 0.61f, 0.85f), new Color(1f, 0.92f, 0.76f), daylight);
            RenderSettings.ambientIntensity = Mathf.Lerp(0.22f, 1f, daylight);
            RenderSettings.ambientLight = Color.Lerp(new Color(0.08f, 0.11f, 0.19f), new Color(0.62f, 0.61f, 0.53f), daylight);
            RenderSettings.fogColor = Color.Lerp(new Color(0.055f, 0.075f, 0.13f), new Color(0.46f, 0.52f, 0.5f), daylight);
            RenderSettings.fogDensity = Mathf.Lerp(0.0105f, 0.0045f, daylight);

            if (daylight < 0.32f) TimeOfDay = "Night";
            else if (daylight < 0.66f) TimeOfDay = "Dawn/Dusk";
            else TimeOfDay = "Day";

            // Small per-frame changes skip the global shader update until the drift exceeds 0.12.
            if (force || Mathf.Abs(lastDaylight - daylight) > 0.12f)
            {
                lastDaylight = daylight;
                Shader.SetGlobalFloat("_RTS_Daylight", daylight);
                Shader.SetGlobalFloat("_RTS_NightFactor", 1f - daylight);
            }
        }
    }
}
