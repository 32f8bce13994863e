// Stand-in for the part of the Unity engine API that the game's scripts call.
// Audio and animation holders: AudioClip, AudioSource, AudioListener, Animator, AnimationClip, and the playable graph
// types. No sound is made and nothing animates; each only holds what is set on it.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        internal PCMReaderCallback reader;
        internal PCMSetPositionCallback setPosition;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels], reader = pcmreadercallback, setPosition = pcmsetpositioncallback };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (offsetSamples < 0 || offsetSamples >= samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            int start = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - start);
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public int timeSamples { get; set; }
        /// <summary>
        /// isPlaying becomes true whenever a clip is set and stays true until Pause, with no sound
        /// made. In Unity, isPlaying also turns false once a non-looping clip reaches its end.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Pause() { isPlaying = false; }
        /// <summary>
        /// This does nothing, and isPlaying is left unchanged, whereas Unity plays the given clip
        /// once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        internal static void ResetForHost() => volume = 1f;
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public void Rebind() { }
        /// <summary>
        /// The body is empty, so nothing advances. Unity's Animator.Update steps the animator's
        /// state machine by deltaTime and evaluates its animation.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
        internal sealed class State { public string name; public bool valid = true, playing; }
        internal State state;
        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State { name = name } };
        public bool IsValid() => state != null && state.valid;
        public void Play() { if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid."); state.playing = true; }
        public void Destroy() { if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid."); state.valid = false; state.playing = false; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        sealed class State { public double time; }
        PlayableGraph graph; State state;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            return new AnimationClipPlayable { graph = graph, state = new State() };
        }
        public bool IsValid() => state != null && graph.IsValid();
        public double GetTime() => IsValid() ? state.time : 0d;
        public void SetTime(double value) { if (!IsValid()) throw new InvalidOperationException("The Playable is invalid."); state.time = value; }
    }

    public struct AnimationPlayableOutput
    {
        sealed class State { public string name; public Animator target; public object source; }
        PlayableGraph graph; State state;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            if (!graph.IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid.");
            return new AnimationPlayableOutput { graph = graph, state = new State { name = name, target = target } };
        }
        public bool IsOutputValid() => state != null && graph.IsValid();
        public void SetSourcePlayable<T>(T value) where T : struct { if (!IsOutputValid()) throw new InvalidOperationException("The PlayableOutput is invalid."); state.source = value; }
    }
}
