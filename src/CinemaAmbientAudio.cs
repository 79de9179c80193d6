/*
 * Mutes radio, announcement and ambience audio sources during a run when the option is on,
 * remembering which ones it muted so it can undo them. A transpiler routes AudioSource.Play calls
 * inside the game's play methods through BeforePlay, so a source is muted just before it starts. A
 * pool postfix releases sources handed back out of the audio pool. Tick rescans the scene every
 * half second, releases sources that are gone or no longer ambient, and mutes the rest.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using BepInEx.Configuration;

namespace WhiteKnuckle.Cinema;

[HarmonyPatch]
internal static class AmbientPlaybackPatch
{
    /// <summary>
    /// Patches every declared AudioManager.PlaySound overload plus the listed radio, announcement,
    /// soundtrack and random-audio play methods.
    /// </summary>
    internal static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(AudioManager)))
            if (method.Name == "PlaySound") yield return method;
        yield return AccessTools.Method(typeof(ENV_Radio), "Play");
        yield return AccessTools.Method(typeof(AnnouncementSource), "PlayAnnouncement");
        yield return AccessTools.Method(typeof(AnnouncementSource), "ForceAnnouncement");
        yield return AccessTools.Method(typeof(UT_SoundtrackMixer), "Play");
        yield return AccessTools.Method(typeof(UT_RandomAudio), "Play");
        yield return AccessTools.Method(typeof(UT_AudioClipHandler.AudioSet), "PlaySound");
    }
    internal static void Play(AudioSource source)
    {
        CinemaAmbientAudio.BeforePlay(source);
        source.Play();
    }
    /// <summary>
    /// Rewrites every call to parameterless AudioSource.Play into a call to the static Play
    /// wrapper; the source already on the stack becomes its argument, which is why the opcode
    /// becomes Call.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var play = AccessTools.Method(typeof(AudioSource), "Play", new System.Type[0]);
        var wrapped = AccessTools.Method(typeof(AmbientPlaybackPatch), "Play");
        foreach (var instruction in instructions)
        {
            if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                 instruction.opcode == System.Reflection.Emit.OpCodes.Call) && Equals(instruction.operand, play))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = wrapped;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(AudioManager), "GetPooledAudioSource")]
internal static class AmbientPoolPatch
{
    /// <summary>
    /// A pooled source may be reused for anything, so any mute this class applied is undone when it
    /// is handed out.
    /// </summary>
    internal static void Postfix(AudioSource __result)
    {
        var plugin = CinemaPlugin.Instance;
        if (plugin != null && plugin.AmbientAudio != null) plugin.AmbientAudio.Release(__result);
    }
}

internal sealed class CinemaAmbientAudio
{
    private readonly CinemaPlugin p;
    internal readonly ConfigEntry<bool> Muted;
    internal int MutedCount => originalMute.Count;
    private float scanAt;
    private bool Active => p.isActiveAndEnabled && Muted.Value && CL_GameManager.IsInGame();
    private readonly List<AudioSource> sources = new List<AudioSource>();
    private readonly HashSet<AudioSource> radioSources = new HashSet<AudioSource>();
    /// <summary>
    /// Only sources this class muted; the stored value is always false because sources already
    /// muted are never added.
    /// </summary>
    private readonly Dictionary<AudioSource, bool> originalMute = new Dictionary<AudioSource, bool>();
    /// <summary>
    /// Scratch list, since the dictionary cannot be modified while it is being enumerated.
    /// </summary>
    private readonly List<AudioSource> released = new List<AudioSource>();

    internal CinemaAmbientAudio(CinemaPlugin plugin)
    {
        p = plugin;
        Muted = p.Config.Bind("Audio", "MuteAmbient", false, Loc.Config("Заглушать радио, объявления и эмбиент во время забега. Запоминается между запусками.", "Mute radio, announcements and ambience during a run. Remembered between launches."));
    }
    internal void SetMuted(bool value)
    {
        Muted.Value = value;
        // Zeroing scanAt forces Tick to rescan at once.
        scanAt = 0; Tick();
        p.Status = value
            ? Loc.Text("Радио, объявления и эмбиент заглушены.", "Radio, announcements and ambience muted.")
            : Loc.Text("Фоновые звуки возвращены.", "Background sounds restored.");
    }
    internal void Tick()
    {
        // Leaving the active state undoes every mute.
        if (!Active) { Clear(); return; }
        if (Time.realtimeSinceStartup >= scanAt) Discover();
        released.Clear();
        foreach (var pair in originalMute)
            if (!pair.Key || !Ambient(pair.Key)) released.Add(pair.Key);
        foreach (var source in released) Release(source);
        foreach (var source in sources) SyncSource(source);
    }
    private void Discover()
    {
        sources.Clear();
        radioSources.Clear();
        // Includes inactive objects, so sources are known before they start playing; only loaded
        // scenes count.
        foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (source && source.gameObject.scene.IsValid() && source.gameObject.scene.isLoaded) sources.Add(source);
        foreach (var radio in Object.FindObjectsByType<ENV_Radio>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (radio && radio.aud && radio.gameObject.scene.IsValid() && radio.gameObject.scene.isLoaded) radioSources.Add(radio.aud);
        scanAt = Time.realtimeSinceStartup + 0.5f;
    }
    /// <summary>
    /// A source is ambient if it is a known radio source, has an AnnouncementSource, is the audio
    /// of a parent ENV_Radio, or routes to the Radio, Announcer or Ambience group of the
    /// AudioManager's mixer.
    /// </summary>
    private bool Ambient(AudioSource source)
    {
        if (!source) return false;
        if (radioSources.Contains(source) || source.GetComponent<AnnouncementSource>()) return true;
        var radio = source.GetComponentInParent<ENV_Radio>(true);
        if (radio && radio.aud == source) return true;
        var group = source.outputAudioMixerGroup;
        var manager = AudioManager.instance;
        if (group == null || manager == null || group.audioMixer != manager.mixer) return false;
        return group.name == "Radio" || group.name == "Announcer" || group.name == "Ambience";
    }
    internal void SyncSource(AudioSource source)
    {
        if (!source) return;
        if (!Active || !Ambient(source)) { Release(source); return; }
        if (!originalMute.ContainsKey(source))
        {
            // A source muted by something else is skipped, so unmuting later never touches it.
            if (source.mute) return;
            originalMute.Add(source, false);
        }
        source.mute = true;
    }
    internal void Release(AudioSource source)
    {
        // Reference null test, so destroyed sources still get their entry removed.
        if ((object)source == null) return;
        if (!originalMute.TryGetValue(source, out var old)) return;
        // Unmutes only if still muted, so a live source is not touched when its mute was cleared
        // elsewhere.
        if (source && source.mute) source.mute = old;
        originalMute.Remove(source);
    }
    internal void Clear()
    {
        foreach (var pair in originalMute)
            if (pair.Key && pair.Key.mute) pair.Key.mute = pair.Value;
        originalMute.Clear(); sources.Clear(); radioSources.Clear(); released.Clear(); scanAt = 0;
    }
    internal static void BeforePlay(AudioSource source)
    {
        var plugin = CinemaPlugin.Instance;
        if (plugin != null && plugin.AmbientAudio != null) plugin.AmbientAudio.SyncSource(source);
    }
}
