/*
 * Drives the plug-in's lighting page through the Host base class. Each test starts a run on the
 * locked seed and clicks menu entries by their visible text. It then checks Cinema lights, level
 * lamps and blackout, both in stored state and inside a single camera render. DuringRender is the
 * central helper: it hooks Camera.onPreCull for the main camera, so a test can tell what is
 * changed only for the render from what stays changed in the game. Restart reloads the plug-in,
 * while StandInGame.Leave followed by a new run keeps it loaded. The persistence tests use both to
 * show that lighting profiles are kept per seed and left untouched when they cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>The Light and ambience page: Cinema lights, level lights, blackout, saved lighting.</summary>
    public class LightTests : Host
    {
        // The seed is locked on the World page, so each run loads the same world; F9 places a light.
        public LightTests() : base("[World]\n\nSeedLocked = true\nSeed = 7\n\n[Controls]\n\nPlaceLight = F9\n") { }

        /// <summary>
        /// Folder of saved lighting profiles. LightingComesBackOnTheSameWorld expects exactly one
        /// .json file here for one world, and BrokenProfileIsLeftIntactWithTheFailureText corrupts
        /// that file.
        /// </summary>
        string Lighting => Path.Combine(Paths.ConfigPath, "WKCinema", "lighting");

        /// <summary>
        /// Shared opening for most tests: start a run, open the menu with F11, then switch to the
        /// lighting page by its tab text.
        /// </summary>
        void OpenLights() { StartRun(); Press(KeyCode.F11); Click("Light and ambience"); }

        /// <summary>Runs one frame and reads values while the view camera renders (after the game's FXManager pass).</summary>
        T DuringRender<T>(Func<T> read)
        {
            // Stays default if the main camera never renders in this frame. For a bool that reads
            // as unlit, so a false result alone does not prove the render happened.
            T seen = default;
            // Other cameras fire onPreCull too; the filter limits the read to the main camera. A
            // second main-camera render in the same frame would overwrite the first value.
            Camera.CameraCallback probe = c => { if (c == Camera.main) seen = read(); };
            Camera.onPreCull += probe;
            // The finally block unsubscribes even when Engine.Frame throws, so a failing test
            // cannot leave a probe running in later tests' renders.
            try { Engine.Frame(); } finally { Camera.onPreCull -= probe; }
            return seen;
        }

        /// <summary>
        /// A lamp counts as lit only if it has a Light component and that component is enabled at
        /// the moment of reading; a lamp without a Light reads as dark.
        /// </summary>
        static bool LitInRender(CL_Lamp lamp) { Light light = lamp.GetComponent<Light>(); return light != null && light.enabled; }

        /// <summary>Quits and loads the plug-in again in the same config folder, as a new start of the game.</summary>
        void Restart()
        {
            // Quit comes first so the old plug-in instance is gone before Load creates a new one.
            // The config folder is kept, so saved settings and lighting profiles are what the new
            // instance starts from.
            Engine.Quit(); Engine.Reset(); Load();
        }

        CL_Lamp PickLevelLamp()
        {
            // Opening the level-light list fills SceneLights.Nearby. The first nearby lamp is then
            // selected by its row text, its name plus its instance id, which keeps rows distinct
            // when several lamps share a name.
            Click("Level lights");
            CL_Lamp lamp = Plugin.SceneLights.Nearby[0];
            Click(lamp.name + " · #" + lamp.GetInstanceID());
            return lamp;
        }

        [Fact]
        public void PlacesAndEditsCinemaLights()
        {
            StartRun();
            // F9 is the PlaceLight key set in the constructor's config, so this places Light #1
            // before the menu opens.
            Press(KeyCode.F9);
            Press(KeyCode.F11); Click("Light and ambience");
            Assert.Contains("\"Light #1 settings\"", GuiHost.Dump());
            // Field 1 on the selected light's settings takes the intensity, which is applied only
            // by Apply.
            Type(1, "5"); Click("Apply");
            Type(6, "#FF8000"); Click("Apply color");
            // The spotlight is placed after the edits; the checks below show it also starts with
            // intensity 5.
            Click("Place spotlight here");
            CinemaLight first = Plugin.Lights.Items[0], spot = Plugin.Lights.Items[1];
            Assert.Equal(5f, first.Source.intensity);
            Assert.Equal("#FF8000", CinemaLights.Hex(first.Source.color));
            Assert.True(spot.Spotlight);
            Assert.Equal(5f, spot.Source.intensity);
            // Reads the spotlight's Light during the render, to show it is switched on and of spot
            // type when the frame is drawn.
            Light rendered = DuringRender(() => spot.Root.GetComponent<Light>());
            Assert.True(rendered.enabled);
            Assert.Equal(LightType.Spot, rendered.type);
            Click("Delete all Cinema lights");
            Assert.Empty(Plugin.Lights.Items);
        }

        [Fact]
        public void LevelLampSwitchedOffOnlyWhileTheGameRendersItsLights()
        {
            OpenLights();
            CL_Lamp lamp = PickLevelLamp();
            // This toggle darkens the lamp, but only for the render: the game's own lampActive
            // flag stays true afterwards.
            Click("Allow this source to illuminate");
            Assert.False(DuringRender(() => LitInRender(lamp)));
            Assert.True(lamp.lampActive);
            Click("Restore this source's original lighting");
            Assert.True(DuringRender(() => LitInRender(lamp)));
            // The copy takes the lamp's world position and colour; the colours are compared as hex
            // text, so only their 8-bit values must match.
            Click("Create a Cinema light at this point");
            CinemaLight copy = Assert.Single(Plugin.Lights.Items);
            Assert.Equal(lamp.transform.position, copy.Position);
            Assert.Equal(CinemaLights.Hex(lamp.color), CinemaLights.Hex(copy.Source.color));
        }

        [Fact]
        public void BlackoutDarkensTheLevelOnlyDuringTheRender()
        {
            OpenLights();
            // Ambient colour before blackout, kept to prove that blackout leaves no lasting change
            // outside the render.
            Color ambient = RenderSettings.ambientSkyColor;
            // GlowStrip is a renderer in the loaded level; blackout dims it through a material
            // property block that must exist only during the render.
            Renderer strip = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(r => r.name == "GlowStrip");
            Click("Enable blackout");
            // Inside one render, blackout must make ambient sky, _WORLDMIN and the first
            // lightmap's colour black, and set the strip's _Bright and the x part of _FOG to zero.
            var seen = DuringRender(() =>
            {
                var block = new MaterialPropertyBlock(); strip.GetPropertyBlock(block, 0);
                return (RenderSettings.ambientSkyColor, Shader.GetGlobalColor("_WORLDMIN"), block.GetFloat("_Bright"), LightmapSettings.lightmaps[0].lightmapColor, Shader.GetGlobalVector("_FOG").x);
            });
            Assert.Equal(Color.black, seen.Item1);
            Assert.Equal(Color.black, seen.Item2);
            Assert.Equal(0f, seen.Item3);
            Assert.Same(Texture2D.blackTexture, seen.Item4);
            Assert.Equal(0f, seen.Item5);
            // After the frame every override is gone: ambient is back, _WORLDMIN is not black and
            // the strip carries no property block.
            Assert.Equal(ambient, RenderSettings.ambientSkyColor);
            Assert.NotEqual(Color.black, Shader.GetGlobalColor("_WORLDMIN"));
            Assert.False(strip.HasPropertyBlock());
            Click("Disable blackout");
            // With blackout off, the render itself sees the untouched ambient colour.
            Assert.Equal(ambient, DuringRender(() => RenderSettings.ambientSkyColor));
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void LightingComesBackOnTheSameWorld()
        {
            OpenLights();
            // A coloured light, a spotlight and blackout make up the state that the restart must
            // bring back.
            Click("Place light here");
            Type(6, "#FF8000"); Click("Apply color");
            Click("Place spotlight here");
            Click("Enable blackout");
            Restart();
            OpenLights();
            // One world gives exactly one profile file.
            Assert.Single(Directory.GetFiles(Lighting, "*.json"));
            Assert.Equal(2, Plugin.Lights.Items.Count);
            Assert.Equal("#FF8000", CinemaLights.Hex(Plugin.Lights.Items[0].Source.color));
            Assert.True(Plugin.Lights.Items[1].Spotlight);
            Assert.True(Plugin.SceneLights.Blackout);
        }

        [Fact]
        public void CinemaLightsStopAtSixteen()
        {
            OpenLights();
            // The seventeenth click is refused: the list stops at 16 and the status explains why.
            for (int i = 0; i < 17; i++) Click("Place light here");
            Assert.Equal(16, Plugin.Lights.Items.Count);
            Assert.Equal("You can place up to 16 lights. Remove an unused light first.", Status);
        }

        [Theory]
        [InlineData("#FF8000", true)]
        [InlineData(" ff8000 ", true)]
        [InlineData("#FF80", false)]
        [InlineData("#GG0000", false)]
        [InlineData("#FF800000", false)]
        public void ColorCodesNeedSixHexDigits(string text, bool valid)
        {
            // Surrounding spaces and lowercase digits are accepted; four or eight digits and
            // non-hex letters are refused. On refusal the out colour is white.
            Assert.Equal(valid, CinemaLights.TryColor(text, out Color color));
            // For FF8000 the byte FF gives 1, 80 gives 128/255 ≈ 0.502 and 00 gives 0.
            Assert.Equal(valid ? new Color(1f, 128 / 255f, 0f) : Color.white, color);
        }

        [Fact]
        public void TemperatureColorBecomesTheDefaultHalfASecondLater()
        {
            OpenLights();
            Click("Place light here");
            Click("Color temperature · K");
            // Slide returns whether slider 3, the kelvin slider, was found and moved; one frame
            // lets the light take the new value.
            Assert.True(GuiHost.Slide(3, 3000)); Engine.Frame();
            CinemaLight light = Plugin.Lights.Items[0];
            Assert.Equal(CinemaLights.TemperatureColor(3000), light.Source.color);
            // 3000 K gives a warm colour, so red is above blue.
            Assert.True(light.Source.color.r > light.Source.color.b);
            // The colour applies at once, but the config write is delayed: nothing is in the file
            // after the first frame. 31 more frames, the half-second delay, bring both
            // TemperatureKelvin and UseTemperature into the file.
            Assert.DoesNotContain("TemperatureKelvin = 3000", File.ReadAllText(ConfigFile));
            Engine.Frames(31);
            Assert.Contains("TemperatureKelvin = 3000", File.ReadAllText(ConfigFile));
            Assert.Contains("UseTemperature = true", File.ReadAllText(ConfigFile));
            // A light placed afterwards starts from the saved temperature colour.
            Click("Place light here");
            Assert.Equal(CinemaLights.TemperatureColor(3000), Plugin.Lights.Items[1].Source.color);
        }

        [Fact]
        public void BlackoutKeepsCinemaLightsAndAllowedLampsLit()
        {
            OpenLights();
            Click("Place light here");
            // Nearby[1] is read while the list is still open, giving a second lamp that is never
            // allowed.
            CL_Lamp allowed = PickLevelLamp(), other = Plugin.SceneLights.Nearby[1];
            // FillLight is a plain Light in the level, not a lamp; blackout must darken it as
            // well.
            Light fill = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None).First(l => l.name == "FillLight");
            Click("Enable blackout");
            // With blackout on, the same toggle that darkened a lamp in the earlier test lets this
            // lamp light the render.
            Click("Allow this source to illuminate");
            CinemaLight cinema = Plugin.Lights.Items[0];
            // Expected during the render: the Cinema light and the allowed lamp are lit, while the
            // other lamp and FillLight are dark. FillLight is enabled again once the frame ends.
            var lit = DuringRender(() => (LitInRender(cinema.Source), LitInRender(allowed), LitInRender(other), fill.enabled));
            Assert.Equal((true, true, false, false), lit);
            Assert.True(fill.enabled);
        }

        [Fact]
        public void TurningThePluginOffMidRenderRestoresTheLevel()
        {
            OpenLights();
            Color ambient = RenderSettings.ambientSkyColor;
            Click("Enable blackout");
            // Disables the plug-in between two reads in the same pre-cull callback. The second
            // read already sees _WORLDMIN and ambient restored, within the same render.
            var seen = DuringRender(() => { Color dark = Shader.GetGlobalColor("_WORLDMIN"); Plugin.enabled = false; return (dark, Shader.GetGlobalColor("_WORLDMIN"), RenderSettings.ambientSkyColor); });
            Assert.Equal(Color.black, seen.Item1);
            Assert.NotEqual(Color.black, seen.Item2);
            Assert.Equal(ambient, seen.Item3);
        }

        [Fact]
        public void LightingIsKeptPerWorld()
        {
            OpenLights();
            Click("Place light here");
            // A different seed on a new run loads a world with no profile. Returning to seed 7
            // brings back the one light saved for it.
            Plugin.Session.Seed.Value = 8;
            StandInGame.Leave(); StartRun();
            Assert.Empty(Plugin.Lights.Items);
            Plugin.Session.Seed.Value = 7;
            StandInGame.Leave(); StartRun();
            Assert.Single(Plugin.Lights.Items);
        }

        [Fact]
        public void LevelOverrideWaitsForItsSectionAndRebindsByAnchor()
        {
            StartRun();
            // Moving the player to height 65 makes the section at levelTracker index 3 load; ten
            // frames give it time to appear.
            ENT_Player.playerObject.Teleport(new Vector3(0, 65, 0), Quaternion.identity, false);
            Engine.Frames(10);
            M_Level upper = WorldLoader.instance.currentBranch.levelTracker[3].GetLevel();
            CL_Lamp lamp = upper.GetComponentInChildren<CL_Lamp>();
            Assert.True(Plugin.SceneLights.Select(lamp));
            // Turns the chosen lamp off; 31 frames let the delayed autosave write the override
            // before the restart.
            Plugin.SceneLights.SetEnabled(Plugin.SceneLights.Selected, false);
            Engine.Frames(31);
            Restart();
            StartRun();
            // The new run starts away from that section, so its override waits as one pending
            // entry with the status text shown.
            Assert.Equal(1, Plugin.LightingStore.PendingCount);
            Assert.Equal("Lighting saved automatically. Waiting for a level section: 1.", Plugin.LightingStore.State.ToString());
            ENT_Player.playerObject.Teleport(new Vector3(0, 65, 0), Quaternion.identity, false);
            // 130 frames let the section load and the pending override apply. The lamp is fetched
            // again because the loaded section holds new objects.
            Engine.Frames(130);
            lamp = WorldLoader.instance.currentBranch.levelTracker[3].GetLevel().GetComponentInChildren<CL_Lamp>();
            Assert.Equal(0, Plugin.LightingStore.PendingCount);
            Assert.False(DuringRender(() => LitInRender(lamp)));
        }

        [Fact]
        public void BrokenProfileIsLeftIntactWithTheFailureText()
        {
            OpenLights();
            Click("Place light here");
            Click("Save lighting now");
            string file = Directory.GetFiles(Lighting, "*.json").Single();
            // Overwrites the saved profile with text that is not valid JSON.
            File.WriteAllText(file, "{ broken");
            // Leaving and reopening the page makes the plug-in read the broken profile.
            StandInGame.Leave(); OpenLights();
            Assert.Contains("Could not read/save the lighting profile. The existing file is preserved; see LogOutput.log.", GuiHost.Dump());
            // The page shows the error instead of its lighting controls, and the file still holds
            // exactly the broken text.
            Assert.DoesNotContain("Place light here", GuiHost.Dump());
            Assert.Equal("{ broken", File.ReadAllText(file));
            Assert.Contains("Lighting profile error (existing file left intact)", LogText);
        }
    }
}
