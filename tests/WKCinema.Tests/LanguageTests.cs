/*
 * These tests check how the mod's language follows the shared config file, Steam's game language
 * and the other mods that join the same shared-language protocol through AppDomain data. Each test
 * begins in Russian because of the field initializer. It then drives the menu and engine frames,
 * and reads the GuiHost controls and the shared file to see which language is shown and which is
 * stored. Restart reloads the plug-in so that reading the language at startup can be tested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Steamworks;
using UnityEngine;
using WhiteKnuckle.Cinema;
using WKModUI;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>
    /// RU/ENG shared with other mods. Each test starts with Steam set to Russian, no shared file and
    /// no shared state in the AppDomain; the language left behind is undone for the tests after.
    /// </summary>
    public class LanguageTests : Host, IDisposable
    {
        // Field initializers run before Host's constructor loads the plug-in.
        readonly bool prepared = Forget("russian");

        static bool Forget(string steam)
        {
            AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, null);
            typeof(GameLanguage).GetField("nativeSelection", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            SteamClient.IsValid = steam != null;
            SteamApps.GameLanguage = steam ?? "english";
            GameLanguage.Refresh(true);
            return true;
        }
        /// <summary>
        /// Host's Dispose runs before the language state is reset with no Steam language.
        /// </summary>
        void IDisposable.Dispose() { Dispose(); Forget(null); }

        string SharedFile => Path.Combine(Paths.ConfigPath, SharedLanguageConfig.Filename);
        static bool Shows(string text) => GuiHost.Controls.Any(c => c.Text == text);

        /// <summary>Connects a client as another mod's copy of the protocol would: through the AppDomain data only.</summary>
        static List<string> Connect(string id, Func<bool> visible)
        {
            var applied = new List<string>();
            // Each client is an object array holding an apply callback, a visibility check, the
            // code "en" and an error handler that rethrows. Every language pushed to this client
            // is appended to the returned list.
            var state = (Dictionary<string, object>)AppDomain.CurrentDomain.GetData("melrator.whiteknuckle.shared-language.v1");
            var clients = (SortedDictionary<string, object[]>)state["clients"];
            clients[id] = new object[] { (Action<string>)applied.Add, visible, "en", (Action<Exception>)(ex => throw ex) };
            return applied;
        }

        /// <summary>Loads the plug-in again, as at the next start of the game, with the files now in the config folder.</summary>
        void Restart()
        {
            Engine.Quit(); Engine.Reset();
            // Clearing the AppDomain data means the reloaded plug-in finds no state left from the
            // previous load.
            AppDomain.CurrentDomain.SetData(SharedLanguage.Protocol, null);
            Load();
        }

        [Fact]
        public void ToggleSwitchesEveryTextAndAnotherModAndIsSaved()
        {
            // Auto is written to the shared file on first load. The other mod reports itself
            // hidden, so it does not take the main-menu button.
            Assert.Contains("Language = auto", File.ReadAllText(SharedFile));
            List<string> other = Connect("zz.other-mod", () => false);
            Press(KeyCode.F11);
            Assert.True(Shows("Основное") && Shows("Камера"), GuiHost.Dump());
            Press(KeyCode.F11);
            Assert.True(Shows("RU"), GuiHost.Dump());
            // Clicking RU switches to English, so the button then reads ENG. Both the file and the
            // other client receive en.
            Click("RU");
            Assert.True(Shows("Mod language") && Shows("ENG"));
            Assert.Contains("Language = en", File.ReadAllText(SharedFile));
            Assert.Equal("en", other.Last());
            Press(KeyCode.F11);
            Click("Settings");
            Click("ENG");
            Assert.True(Shows("Настройки") && Shows("RU"));
            Assert.Contains("Language = ru", File.ReadAllText(SharedFile));
            Assert.Equal("ru", other.Last());
        }

        [Fact]
        public void AutoFollowsTheGameOverSteamPolledOnceASecond()
        {
            Assert.True(Shows("Язык модов"));
            SteamApps.GameLanguage = "english";
            // Two frames are not enough for a change in Steam's language to show. After 60 more
            // frames it has been picked up.
            Engine.Frames(2);
            Assert.True(Shows("Язык модов"));
            Engine.Frames(60);
            Assert.True(Shows("Mod language"));
            SteamApps.GameLanguage = "russian";
            Engine.Frames(62);
            Assert.True(Shows("Язык модов"));
            // A change to the game's own language setting is followed in the same way.
            StandInGame.SetGameLanguage("english");
            Engine.Frames(62);
            Assert.True(Shows("Mod language"));
        }

        [Theory]
        [InlineData("ru", "english", "Язык модов")]
        [InlineData("en", "russian", "Mod language")]
        [InlineData("bogus", "russian", "Язык модов")]
        public void SharedFileValueDecidesAndAnInvalidOneMeansAuto(string value, string steam, string label)
        {
            // In the third case "bogus" is not a valid value, so the language falls back to auto
            // and follows Steam's russian.
            File.WriteAllText(SharedFile, "[General]\n\nLanguage = " + value + "\n");
            SteamApps.GameLanguage = steam;
            Restart();
            Assert.True(Shows(label), GuiHost.Dump());
        }

        [Fact]
        public void MainMenuButtonIsDrawnOnlyByItsOwner()
        {
            Assert.True(Shows("RU"));
            // While the console is shown, the RU button is not drawn.
            StandInGame.ShowConsole(true); Engine.Frame();
            Assert.False(Shows("RU"));
            StandInGame.ShowConsole(false);
            bool otherVisible = true;
            // A visible client with the id a.first-mod takes the button away from this mod. Once
            // that client reports hidden, the button comes back. During a run nothing is drawn at
            // all.
            Connect("a.first-mod", () => otherVisible); Engine.Frame();
            Assert.False(Shows("RU"));
            otherVisible = false; Engine.Frame();
            Assert.True(Shows("RU"));
            StartRun();
            Assert.Empty(GuiHost.Controls);
        }

        [Fact]
        public void ConfigDescriptionsStayBilingual()
        {
            // Even while the menu is shown in Russian, the config descriptions keep both
            // languages.
            Assert.True(Shows("Язык модов"));
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("## Filming menu / Меню съёмки", config);
            Assert.Contains("## Path duration / Длительность маршрута", config);
        }
    }
}
