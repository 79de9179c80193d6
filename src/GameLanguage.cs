/*
 * Keeps the mod's language in step with the game. Refresh polls the Steam client language at most
 * once a second, while the Harmony patches below report languages the game's localization manager
 * loads. A language the game loads wins over the Steam one until the Steam value changes. Before
 * Connect registers with the shared language service, every choice goes straight to
 * CinemaLanguage.Select.
 */
using System;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using WKModUI;

namespace WhiteKnuckle.Cinema;

internal static class GameLanguage
{
    private const string Participant = "modder.whiteknuckle.cinema";
    /// <summary>
    /// Realtime timestamp before which an unforced Refresh returns at once.
    /// </summary>
    private static float nextPoll;
    private static string lastSteam;
    private static string nativeSelection;
    /// <summary>
    /// Counts Awake calls still in progress; loads reported while it is above zero are ignored.
    /// </summary>
    private static int nativeStartupDepth;
    private static bool connected;

    internal static void Connect(string directory,Func<bool> visible,Action<Exception> error)
    {
        // Runs while connected is still false, so the current language is applied directly and is
        // known before it is passed to Connect below.
        Refresh(true);
        SharedLanguage.Connect(Participant,CinemaLanguage.Select,visible,nativeSelection??lastSteam,null,()=>SharedLanguageConfig.Open(directory),error);
        connected=true;
    }
    internal static void Disconnect()
    {
        // Cleared first so that any later Apply falls back to CinemaLanguage.Select.
        connected=false;
        SharedLanguage.Disconnect(Participant);
    }
    internal static bool OwnsButton=>connected&&SharedLanguage.OwnsButton(Participant);
    internal static string ButtonLabel=>SharedLanguage.Label;
    internal static void Toggle()=>SharedLanguage.Toggle();
    static void Apply(string language)
    {
        if(connected)SharedLanguage.Automatic(Participant,language);
        else CinemaLanguage.Select(language);
    }
    internal static void Refresh(bool force=false)
    {
        // For example, a poll at 10.3 s sets nextPoll to 11.3 s, and unforced calls at 10.9 s
        // return here.
        if(!force&&Time.realtimeSinceStartup<nextPoll)return;
        nextPoll=Time.realtimeSinceStartup+1f;
        string steam=null;
        try
        {
            if(SteamClient.IsValid)steam=SteamApps.GameLanguage;
        }
        catch(Exception){}
        // The game's own choice is dropped only when a previously known Steam value changes,
        // including a change to null; the first read keeps it.
        if(lastSteam!=null&&steam!=lastSteam)nativeSelection=null;
        lastSteam=steam;
        Apply(nativeSelection??steam);
    }
    internal static void BeginNativeStartup()=>nativeStartupDepth++;
    /// <summary>
    /// The guard keeps the depth from going below zero.
    /// </summary>
    internal static void EndNativeStartup(){if(nativeStartupDepth>0)nativeStartupDepth--;}
    internal static void NativeLoaded(string language)
    {
        // Loads made while the localization manager starts up are not a user/game selection.
        if(nativeStartupDepth!=0)return;
        nativeSelection=language;
        Apply(language);
    }
}

[HarmonyPatch(typeof(CL_LocalizationManager),"Awake")]
static class LanguageStartupPatch
{
    static void Prefix()=>GameLanguage.BeginNativeStartup();
    /// <summary>
    /// A finalizer runs even when Awake throws, so the depth is still decremented.
    /// </summary>
    static void Finalizer()=>GameLanguage.EndNativeStartup();
}
[HarmonyPatch(typeof(CL_LocalizationManager),"LoadLocalization",new[]{typeof(string),typeof(bool)})]
static class LanguageLoadedPatch
{
    static void Postfix(string __0)=>GameLanguage.NativeLoaded(__0);
}
