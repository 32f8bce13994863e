/*
 * Synthesizes short cue clips once at startup and plays them through a single persistent instance
 * reached by static methods. Awake keeps only the first instance, creates two non-spatial
 * AudioSources (UI and world), and builds every clip with MakeCue (stepped tones) or MakeTransient
 * (a noise burst). Every Play method does nothing until Awake has set Instance. UI clicks and
 * combat cues are rate-limited on unscaled time, so the limits still apply while time scale is
 * zero.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RtsPrototype
{
    /// <summary>
    /// Runtime-authored, non-royalty-sensitive diegetic cues. This is a phase-3
    /// presentation layer only: it does not mutate economy, combat, data cards,
    /// saves or source FBX assets. Randomised pitch deliberately avoids a
    /// mechanical feel while staying frugal with player attention.
    /// </summary>
    public sealed class RtsGameAudioFeedbackV1 : MonoBehaviour
    {
        public static RtsGameAudioFeedbackV1 Instance { get; private set; }

        AudioSource uiSource;
        AudioSource worldSource;
        AudioClip uiClick;
        AudioClip ageUp;
        AudioClip reward;
        AudioClip upgrade;
        AudioClip skill;
        AudioClip combat;
        AudioClip settings;
        float lastCombatTime = -10f;
        float lastUiTime = -10f;

        void Awake()
        {
            // A later duplicate destroys its whole GameObject before adding any sources, so only
            // the first instance's sources and clips exist.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            uiSource = gameObject.AddComponent<AudioSource>();
            worldSource = gameObject.AddComponent<AudioSource>();
            uiSource.playOnAwake = false;
            worldSource.playOnAwake = false;
            // A spatial blend of zero makes both sources fully 2D, so world cues are not
            // attenuated by camera distance.
            uiSource.spatialBlend = 0f;
            worldSource.spatialBlend = 0f;
            uiSource.volume = 0.58f;
            worldSource.volume = 0.52f;

            uiClick = MakeCue("ui_click_v5", new[] { 920f }, 0.045f, 0.17f, 0.006f);
            settings = MakeCue("settings_tick_v5", new[] { 1080f }, 0.040f, 0.16f, 0.004f);
            reward = MakeCue("reward_v5", new[] { 760f, 1040f }, 0.115f, 0.18f, 0.006f);
            upgrade = MakeCue("upgrade_v5", new[] { 700f, 930f }, 0.105f, 0.17f, 0.006f);
            ageUp = MakeCue("age_up_v5", new[] { 620f, 820f, 1120f }, 0.165f, 0.18f, 0.008f);
            skill = MakeCue("skill_v5", new[] { 540f, 860f }, 0.095f, 0.22f, 0.004f);
            combat = MakeTransient("combat_v5", 0.050f, 0.22f);
        }

        public static void PlayUiClick()
        {
            // Clicks arriving within 35 ms of the last accepted click are dropped.
            if (Instance == null || Time.unscaledTime - Instance.lastUiTime < 0.035f) return;
            Instance.lastUiTime = Time.unscaledTime;
            Instance.uiSource.PlayOneShot(Instance.uiClick);
        }
        public static void PlaySettingsClick() { if (Instance != null) Instance.uiSource.PlayOneShot(Instance.settings); }
        public static void PlayAgeUp() { if (Instance != null) Instance.uiSource.PlayOneShot(Instance.ageUp); }
        public static void PlayReward() { if (Instance != null) Instance.uiSource.PlayOneShot(Instance.reward); }
        public static void PlayUpgrade() { if (Instance != null) Instance.uiSource.PlayOneShot(Instance.upgrade); }
        public static void PlaySkill() { if (Instance != null) Instance.worldSource.PlayOneShot(Instance.skill); }
        public static void PlayCombat()
        {
            if (Instance == null || Time.unscaledTime - Instance.lastCombatTime < 0.22f) return;
            Instance.lastCombatTime = Time.unscaledTime;
            // The pitch stays set on the shared world source, so skill cues that follow also play
            // at the last combat pitch.
            Instance.worldSource.pitch = Random.Range(0.96f, 1.04f);
            Instance.worldSource.PlayOneShot(Instance.combat);
        }

        static AudioClip MakeCue(string name, float[] notes, float seconds, float amplitude, float attackSeconds)
        {
            const int rate = 44100;
            // Sample count is duration times rate, rounded up, with at least 64 samples; for
            // example, 0.045 s gives 1984.5, which rounds to 1985.
            int count = Mathf.Max(64, Mathf.CeilToInt(rate * seconds));
            float[] samples = new float[count];
            int safeNoteCount = Mathf.Max(1, notes != null ? notes.Length : 0);
            for (int i = 0; i < count; i++)
            {
                float u = (float)i / Mathf.Max(1, count - 1);
                // The clip is split into equal slices, one per note, so three notes change at one
                // third and two thirds. The Min keeps the last sample (u = 1) on the final note.
                int noteIndex = Mathf.Min(safeNoteCount - 1, Mathf.FloorToInt(u * safeNoteCount));
                // A null or empty notes array falls back to a single 880 Hz tone.
                float frequency = notes != null && notes.Length > 0 ? notes[noteIndex] : 880f;
                float seconds2 = i / (float)rate;
                // Linear fade-in that reaches full level after attackSeconds; 0.006 s is about 265
                // samples. The 0.001 floor avoids dividing by zero.
                float attack = Mathf.Clamp01(seconds2 / Mathf.Max(0.001f, attackSeconds));
                float contour = Mathf.Pow(1f - u, 2.2f);
                float phase = Mathf.PI * 2f * frequency * seconds2;
                // The fundamental and octave weights sum to 1, so the peak never exceeds
                // amplitude.
                float tone = Mathf.Sin(phase) * 0.78f + Mathf.Sin(phase * 2f) * 0.22f;
                samples[i] = tone * amplitude * attack * contour;
            }
            AudioClip clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        static AudioClip MakeTransient(string name, float seconds, float amplitude)
        {
            const int rate = 44100;
            int count = Mathf.Max(64, Mathf.CeilToInt(rate * seconds));
            float[] samples = new float[count];
            // A fixed seed makes the noise identical on every run.
            uint state = 0x6D2B79F5u;
            for (int i = 0; i < count; i++)
            {
                // Xorshift step that advances the 32-bit state.
                state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                // The low 16 bits (0 to 65535) map onto -1 to +1.
                float noise = ((state & 0xffffu) / 32767.5f) - 1f;
                float u = (float)i / Mathf.Max(1, count - 1);
                // The higher exponent makes this burst decay faster than the tonal cues.
                float contour = Mathf.Pow(1f - u, 3.2f);
                samples[i] = noise * amplitude * contour;
            }
            AudioClip clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
