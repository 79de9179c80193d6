/*
 * Chooses Russian or English for the mod's text. The game's own LoadLocalization choice wins when
 * one was made after startup; otherwise Steam's game language, polled about once a second,
 * decides. The result goes to the shared WKModUI language service when connected, or is applied
 * directly. LocalizedText picks its pattern each time it is turned into a string, and Loc builds
 * these texts and the bilingual config descriptions. MainMenuLanguage reports when the main menu
 * is showing.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal static class GameLanguage
    {
        /// <summary>
        /// Uses real time, so polling continues while the game is paused or time-scaled.
        /// </summary>
        static float nextPoll;
        static string lastSteam, nativeSelection;
        static int nativeStartupDepth;
        static bool connected;
        const string Participant = "melrator.whiteknuckle.cinema";
        internal static void Connect(string directory, Func<bool> visible, Action<Exception> error)
        {
            // Refreshes first, so the initial language passed to the service is current, with the
            // native choice before Steam's.
            Refresh(true);
            WKModUI.SharedLanguage.Connect(Participant, CinemaLanguage.Select, visible, nativeSelection ?? lastSteam,
                null, () => WKModUI.SharedLanguageConfig.Open(directory), error);
            connected = true;
        }
        internal static void Disconnect()
        {
            connected = false;
            WKModUI.SharedLanguage.Disconnect(Participant);
        }
        internal static bool OwnsButton { get { return connected && WKModUI.SharedLanguage.OwnsButton(Participant); } }
        internal static string ButtonLabel { get { return WKModUI.SharedLanguage.Label; } }
        internal static void Toggle() { WKModUI.SharedLanguage.Toggle(); }
        static void Apply(string language)
        {
            if (connected) WKModUI.SharedLanguage.Automatic(Participant, language);
            else CinemaLanguage.Select(language);
        }
        internal static void Refresh(bool force = false)
        {
            if (!force && Time.realtimeSinceStartup < nextPoll) return;
            nextPoll = Time.realtimeSinceStartup + 1f;
            string language = null;
            // A failing or invalid Steam client leaves the language null.
            try { if (Steamworks.SteamClient.IsValid) language = Steamworks.SteamApps.GameLanguage; } catch (Exception) { }
            // Steam's signal is polled, so a menu may be opened between two Steam polls. Once Steam
            // changes while a stale native selection is held, yield to Steam on the next poll.
            if (lastSteam != null && language != lastSteam) nativeSelection = null;
            lastSteam = language;
            // A native selection overrides Steam until Steam's value changes.
            Apply(nativeSelection ?? language);
        }
        // While the game loads its language during CL_LocalizationManager.Awake, its native
        // selection is ignored and Steam decides; later LoadLocalization calls set the selection.
        internal static void BeginNativeStartup() { nativeStartupDepth++; }
        /// <summary>
        /// Never drops below zero, so an unmatched end does nothing.
        /// </summary>
        internal static void EndNativeStartup() { if (nativeStartupDepth > 0) nativeStartupDepth--; }
        internal static void NativeLoaded(string language)
        {
            // Loads made during the manager's Awake are ignored.
            if (nativeStartupDepth != 0) return;
            nativeSelection = language; Apply(language);
        }
    }
    [HarmonyPatch(typeof(CL_LocalizationManager), "Awake")]
    internal static class LanguageStartupPatch
    {
        static void Prefix() { GameLanguage.BeginNativeStartup(); }
        /// <summary>
        /// A finalizer runs even if Awake throws, so the depth cannot stay raised.
        /// </summary>
        static void Finalizer() { GameLanguage.EndNativeStartup(); }
    }
    [HarmonyPatch(typeof(CL_LocalizationManager), "LoadLocalization", new[] { typeof(string), typeof(bool) })]
    internal static class LanguageLoadedPatch
    {
        // __0 is the first argument, the language string passed to LoadLocalization.
        static void Postfix(string __0) { GameLanguage.NativeLoaded(__0); }
    }
    internal struct LocalizedText
    {
        readonly string russian, english;
        readonly object[] arguments;
        internal LocalizedText(string ru, string en, object[] args = null) { russian = ru; english = en; arguments = args; }
        /// <summary>
        /// English comes first, for config files.
        /// </summary>
        internal string Bilingual { get { return english + " / " + russian; } }
        public override string ToString()
        {
            // A null pattern becomes an empty string.
            string pattern = (CinemaLanguage.Russian ? russian : english) ?? "";
            if (arguments == null || arguments.Length == 0) return pattern;
            // Formats with the selected culture, so 2.5 prints as 2,5 in Russian.
            return string.Format(CinemaLanguage.Culture, pattern, arguments);
        }
        /// <summary>
        /// The language is chosen at conversion time, so a stored text follows later language
        /// switches.
        /// </summary>
        public static implicit operator string(LocalizedText text) { return text.ToString(); }
    }
    internal static class CinemaLanguage
    {
        internal static bool Russian { get; private set; }
        internal static System.Globalization.CultureInfo Culture { get { return Russian ? ru : en; } }
        internal static void Select(string language)
        {
            string name = (language ?? "").Trim();
            // Only these Russian names or ru- and ru_ prefixes select Russian. Anything else,
            // including null, gives English.
            Russian = name.Equals("ru", StringComparison.OrdinalIgnoreCase) || name.Equals("russian", StringComparison.OrdinalIgnoreCase) || name.Equals("русский", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ru-", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ru_", StringComparison.OrdinalIgnoreCase);
        }
        static readonly System.Globalization.CultureInfo ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        static readonly System.Globalization.CultureInfo en = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    }
    internal static class Loc
    {
        internal static LocalizedText Text(string ru, string en) { return new LocalizedText(ru, en); }
        internal static LocalizedText Text(string ru, string en, params object[] arguments) { return new LocalizedText(ru, en, arguments); }
        internal static string Config(string ru, string en) { return new LocalizedText(ru, en).Bilingual; }
    }
    internal static class MainMenuLanguage
    {
        internal static MenuManager Owner;
        internal static bool Visible
        {
            get
            {
                // True only while a started menu manager is shown outside a run, not loading, with
                // no console and no menu of another mod open.
                return Owner != null && Owner.isActiveAndEnabled && Owner.menu != null && Owner.menu.gameObject.activeInHierarchy
                    && !CL_GameManager.IsInGame() && (CL_GameManager.gMan == null || !CL_GameManager.IsLoading())
                    && !CommandConsole.IsConsoleVisible() && !CompanionMenus.AnyOpen;
            }
        }
    }
    [HarmonyPatch(typeof(MenuManager), "Start")]
    internal static class MainMenuLanguagePatch
    {
        /// <summary>
        /// Keeps the most recently started MenuManager.
        /// </summary>
        static void Postfix(MenuManager __instance) { MainMenuLanguage.Owner = __instance; }
    }
}
