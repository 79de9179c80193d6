/*
 * Checks the plug-in's start, its shutdown and one config migration through the Host base class.
 * The load test reads the start log line and the written config sections and keys. It then quits
 * the engine and confirms the plug-in object is destroyed and its Harmony patches are removed. The
 * migration test starts from a config with menu key F7 and expects F11 both in memory and in the
 * rewritten file.
 */
using System.IO;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    public class LoadTests : Host
    {
        [Fact]
        public void LoadsPatchesAndWritesItsConfig()
        {
            Assert.Contains("WK Cinema 0.2.31 loaded. F11 opens the filming menu", LogText);
            Assert.Empty(Engine.Errors);
            Assert.True(Plugin.isActiveAndEnabled);
            string config = File.ReadAllText(ConfigFile);
            foreach (string section in new[] { "[Controls]", "[Camera]", "[Route]", "[Orbit]", "[Frame]" })
                Assert.Contains(section, config);
            Assert.Contains("Menu = F11", config);
            Assert.Contains("LayoutVersion = 2", config);
            Engine.Quit();
            // Compared with == rather than Assert.Null, because Unity's overloaded equality
            // reports a destroyed object as null while the C# reference still exists.
            Assert.True(Plugin == null);
            Assert.False(HarmonyLib.Harmony.HasAnyPatches(CinemaPlugin.Id));
        }
    }

    public class MigrationTests : Host
    {
        public MigrationTests() : base("[Controls]\n\nMenu = F7\n") { }

        [Fact]
        public void OldMenuKeyComesBackAsF11()
        {
            Assert.Equal(KeyCode.F11, Plugin.MenuKey.Value.MainKey);
            Assert.Contains("Menu = F11", File.ReadAllText(ConfigFile));
        }
    }
}
