// Stand-in for UnityEngine's audio: AudioSource (state only; Play() counts plays), AudioClip,
// AudioListener, and UnityEngine.Audio's AudioMixer/AudioMixerGroup. Nothing is heard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        /// <summary>Stand-in extras (Unity mixers are assets): an empty mixer, and groups added to it
        /// (the first one is the root, e.g. "Master"; later ones sit under it, e.g. "Master/Radio").</summary>
        internal AudioMixer() { }
        internal AudioMixerGroup AddGroup(string name)
        {
            var g = new AudioMixerGroup(this, name, groups.Count == 0 ? name : groups[0].name + "/" + name);
            groups.Add(g);
            return g;
        }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>Groups whose path (e.g. "Master/Radio") contains subPath, as Unity matches them.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup g in groups) if (g && (string.IsNullOrEmpty(subPath) || g.path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0)) found.Add(g);
            return found.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        internal readonly string path;
        internal AudioMixerGroup(AudioMixer mixer, string name, string path) { audioMixer = mixer; this.name = name; this.path = path; }
        public AudioMixer audioMixer { get; }
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: lengthSamples, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public bool mute, loop;
        public float pitch = 1f, spatialBlend;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        /// <summary>Stand-in extra: how many times Play() was called.</summary>
        public int PlayCount { get; private set; }
        public bool isPlaying => playing && isActiveAndEnabled;
        public float time { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            PlayCount++;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            playing = true; time = 0f;
        }
        public void Stop() { playing = false; time = 0f; }
        public void Pause() => playing = false;
        public void UnPause() { if (isActiveAndEnabled) playing = true; }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
