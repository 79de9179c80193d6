// Stand-in for the game's audio: AudioManager (mixer groups, pooled sources, PlaySound), the radio (ENV_Radio),
// the announcer (AnnouncementSource), UT_SoundtrackMixer, UT_RandomAudio and UT_AudioClipHandler.AudioSet.
// Every play method calls AudioSource.Play() directly (the plug-in rewrites those calls). Written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixer mixer;
    public AudioMixerGroup sfxGroup;
    public List<AudioSource> pool = new List<AudioSource>();
    int next;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The next source of the pool, round robin (grows the pool when it is empty), reset to the SFX group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource GetPooledAudioSource()
    {
        pool.RemoveAll(s => !s);
        if (pool.Count == 0) pool.Add(StandInCatalog.Source(transform, "Pooled Source", sfxGroup));
        next %= pool.Count;
        var source = pool[next++];
        source.outputAudioMixerGroup = sfxGroup;
        source.clip = null;
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlaySound(AudioClip clip)
    {
        var source = GetPooledAudioSource();
        source.clip = clip;
        source.Play();
        return source;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlaySound(AudioClip clip, Vector3 position)
    {
        var source = GetPooledAudioSource();
        source.transform.position = position;
        source.clip = clip;
        source.Play();
        return source;
    }

    /// <summary>Plays on a named group of the game's mixer (e.g. "Ambience"); an unknown name keeps the SFX group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlaySound(AudioClip clip, string group)
    {
        var source = GetPooledAudioSource();
        var found = mixer == null ? null : mixer.FindMatchingGroups(group);
        if (found != null && found.Length > 0) source.outputAudioMixerGroup = found[0];
        source.clip = clip;
        source.Play();
        return source;
    }
}

public class ENV_Radio : MonoBehaviour
{
    public AudioSource aud;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play() { aud.Play(); }
}

public class AnnouncementSource : MonoBehaviour
{
    public AudioSource source;
    public string lastLine;
    /// <summary>Regular announcements are dropped while this is false; forced ones always play.</summary>
    public bool announcementsEnabled = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAnnouncement(string line)
    {
        if (!announcementsEnabled) return;
        lastLine = line;
        source.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceAnnouncement(string line)
    {
        lastLine = line;
        source.Play();
    }
}

public class UT_SoundtrackMixer : MonoBehaviour
{
    public AudioSource source;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play() { source.Play(); }
}

public class UT_RandomAudio : MonoBehaviour
{
    public AudioSource source;
    public List<AudioClip> clips = new List<AudioClip>();
    public int lastIndex = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (clips.Count > 0) { lastIndex = UnityEngine.Random.Range(0, clips.Count); source.clip = clips[lastIndex]; }
        source.Play();
    }
}

public class UT_AudioClipHandler : MonoBehaviour
{
    public List<AudioSet> audioSets = new List<AudioSet>();


    [Serializable]
    public class AudioSet
    {
        public string name;
        public AudioSource source;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaySound() { source.Play(); }
    }
}

internal static partial class StandInCatalog
{
    internal static AudioMixer mixer;

    static void PopulateAudio()
    {
        // Builds the mixer and its groups in code. In Unity an AudioMixer is an asset made in the
        // editor, with no public constructor and no call that adds groups at runtime.
        mixer = Keep(new AudioMixer(), "GameMixer");
        foreach (var name in new[] { "Master", "SFX", "Radio", "Announcer", "Ambience" }) mixer.AddGroup(name);
    }

    static void ResetAudio() { mixer = null; AudioManager.instance = null; }

    internal static AudioMixerGroup Group(string name) => mixer == null ? null : Array.Find(mixer.FindMatchingGroups(name), g => g.name == name);

    internal static AudioSource Source(Transform parent, string name, AudioMixerGroup group)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var source = go.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = group;
        return source;
    }

    static T Player<T>(Transform levelRoot, string name, string group, out AudioSource source) where T : MonoBehaviour
    {
        source = Source(levelRoot, name, Group(group));
        return source.gameObject.AddComponent<T>();
    }

    /// <summary>Per run: the AudioManager and its pool, a radio, the announcer, soundtrack, random audio and a clip handler.</summary>
    static void BuildRunAudio(Transform levelRoot)
    {
        var go = new GameObject("AudioManager");
        go.transform.SetParent(levelRoot, false);
        var manager = go.AddComponent<AudioManager>();
        AudioManager.instance = manager;
        manager.mixer = mixer;
        manager.sfxGroup = Group("SFX");
        for (int i = 0; i < 4; i++) manager.pool.Add(Source(go.transform, "Pooled Source " + i, manager.sfxGroup));

        Player<ENV_Radio>(levelRoot, "Radio", "Radio", out var radio).aud = radio;
        Player<AnnouncementSource>(levelRoot, "Announcer", "Announcer", out var announcer).source = announcer;
        Player<UT_SoundtrackMixer>(levelRoot, "Soundtrack", "Ambience", out var soundtrack).source = soundtrack;
        Player<UT_RandomAudio>(levelRoot, "Random Ambience", "Ambience", out var random).source = random;
        var handler = Player<UT_AudioClipHandler>(levelRoot, "Clip Handler", "SFX", out var impact);
        handler.audioSets.Add(new UT_AudioClipHandler.AudioSet { name = "impact", source = impact });
        handler.audioSets.Add(new UT_AudioClipHandler.AudioSet { name = "drone", source = Source(handler.transform, "Drone", Group("Ambience")) });
    }
}
