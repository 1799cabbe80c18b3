// Stand-in for the Unity engine's audio: clips that hold their samples, and sources that play a
// clip for its length in game time. No sound is made.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        private float[] data;

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            Array.Copy(values, 0, data, offsetSamples * channels, values.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// playOnAwake is never read here, so a source stays silent until Play is called. Unity
        /// starts the clip by itself when a source with playOnAwake set is enabled.
        /// </summary>
        public bool playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        private bool playing;
        private float startedAt;

        public void Play()
        {
            playing = isActiveAndEnabled && clip != null;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
        }

        public bool isPlaying => playing && isActiveAndEnabled && (loop || Time.time - startedAt < clip.length / Mathf.Abs(pitch));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly System.Collections.Generic.List<UnityAction> calls = new System.Collections.Generic.List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);

        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.Animations
{
    /// <summary>
    /// What Unity's constraint components share.
    /// </summary>
    public interface IConstraint
    {
    }
}
