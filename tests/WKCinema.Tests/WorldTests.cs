/*
 * Tests the World and tools tab and related filming options: seed locking, saving and returning to
 * a location, options remembered between runs, no goo, muted ambience, and the world offset
 * shifting stored positions. Rerun leaves the run and starts another, and Settle waits for loading
 * and for any pending return to finish before asserting. A second class builds its Host from a
 * config text, to test how a stored value is handled at load.
 */
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>The World and tools jobs: seed, location, filming options, no goo, ambient sound, world offset.</summary>
    public class WorldTests : Host
    {
        static ENT_Player Player => ENT_Player.playerObject;
        static float Height => CL_GameManager.gMan.GetPlayerCorrectedHeight();
        void Page(string tab) { Press(KeyCode.F11); Click(tab); }
        void Rerun() { StandInGame.Leave(); Engine.Frame(); StartRun(); }
        /// <summary>Waits for a restarted run to load and a pending return to end.</summary>
        void Settle()
        {
            // The cap of 12000 frames stops a return that never ends from hanging the test.
            // Whichever way the loop ends, two more frames run before the checks.
            for (int i = 0; i < 12000 && (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || Plugin.Session.Restoring); i++) Engine.Frame();
            Engine.Frames(2);
        }
        void SaveSpotAt40()
        {
            Player.Teleport(new Vector3(3f, 40f, 2f), Quaternion.Euler(0f, 30f, 0f), false);
            Page("World and tools"); Click("Save this location");
        }

        [Fact]
        public void LockedSeedIsUsedByTheNextRun()
        {
            StartRun(); Page("World and tools");
            // The label's leading spaces are part of the text. Clicking it while it reads Random
            // locks the seed typed into field 1.
            Type(1, "4242"); Click("      Random");
            Rerun();
            Assert.Equal(4242, WorldLoader.instance.startingSeed);
        }

        [Theory]
        [InlineData("0", "Seed locked: 0.")]
        [InlineData("-1", "The seed must be a 32-bit integer")]
        [InlineData("12.5", "The seed must be a 32-bit integer")]
        [InlineData("seed", "The seed must be a 32-bit integer")]
        public void SeedZeroLocksAndOthersAreRefused(string seed, string text)
        {
            StartRun(); Page("World and tools");
            Type(1, seed); Click("      Random");
            Assert.Contains(text, Status);
            Rerun();
            // Only "0" should make the next run start with seed 0. Negative, decimal and
            // non-numeric input is refused and leaves the seed unlocked.
            Assert.Equal(seed == "0", WorldLoader.instance.startingSeed == 0);
        }

        [Fact]
        public void UnlockedSeedRunsRandomAndIsKept()
        {
            StartRun(); Page("World and tools");
            // Locking and then unlocking keeps the typed number in Session.Seed while the next run
            // picks a random seed. "Use current seed" then copies the running seed back.
            Type(1, "4242"); Click("      Random"); Click("      Fixed");
            Assert.Contains("The entered number is retained", Status);
            Rerun();
            Assert.NotEqual(4242, WorldLoader.instance.startingSeed);
            Assert.Equal(4242, Plugin.Session.Seed.Value);
            Page("World and tools"); Click("Use current seed");
            Assert.Equal(WorldLoader.instance.startingSeed, Plugin.Session.Seed.Value);
        }

        [Fact]
        public void SavedLocationIsRestoredOnANewRun()
        {
            StartRun();
            // Climbed in steps, so the world generates on and is shifted once (past 150 m).
            for (float y = 20f; y <= 200f; y += 20f) { Player.Teleport(new Vector3(3f, y - CL_GameManager.gMan.worldOffset, 2f), Quaternion.Euler(0f, 30f, 0f), false); Engine.Frames(10); }
            Press(KeyCode.F3);
            Vector3 camera = CL_GameManager.gMan.GetCorrectedPosition(CameraTools.FreeCamera.transform.position);
            Page("World and tools"); Click("Save this location");
            StandInGame.Leave(); Engine.Frame();
            Page("World and tools"); Click("Use current height"); Press(KeyCode.F11);
            StartRun(); Settle();
            // The return must restore height to 0.01 m, yaw to 30°, and the camera to within 1 cm.
            Assert.Equal(200f, Height, 2);
            Assert.Equal(30f, Player.GetCurrentPlayerRotation().y, 2);
            Assert.True(Vector3.Distance(camera, CL_GameManager.gMan.GetCorrectedPosition(CameraTools.FreeCamera.transform.position)) < 0.01f);
            Assert.Contains("Returned to the saved location", Status);
        }

        [Fact]
        public void ReturnNowSwitchesOnGodmodeAndNoclip()
        {
            StartRun(); SaveSpotAt40();
            Player.Teleport(new Vector3(0f, 5f, 0f), Quaternion.identity, false);
            Click("Return now"); Settle();
            Assert.Equal(40f, Player.transform.position.y, 2);
            // A manual return also switches on godmode, noclip and cheats.
            Assert.True(Player.GetGodMode() && Player.noclip && CommandConsole.cheatsEnabled);
        }

        [Fact]
        public void LockedHeightGeneratesOnUntilItIsThere()
        {
            StartRun(); Page("World and tools");
            // Field 2 is the height. Switching "Normal start" to a locked height makes the restart
            // generate levels until 200 m is reached, and the Status reports it to one decimal.
            Type(2, "200"); Click("      Normal start");
            Click("Restart with these settings"); Settle();
            Assert.Equal(200f, Height, 1);
            Assert.Contains("Height 200.0 m", Status);
        }

        [Theory]
        [InlineData("-500", 12, null, "the height is below the world")]
        [InlineData("100000", 12, null, "Reached the end of this world")]
        [InlineData("100000", 1000, null, "Reached the limit of 64 world continuations")]
        [InlineData(null, 12, "Endless", "The mode, scene or branch differs")]
        public void ReturnThatCannotBeMadeEndsWithItsText(string height, int levels, string mode, string text)
        {
            // MaxLevels bounds the world for each case. 100000 m with 12 levels runs out of world,
            // while with 1000 levels the 64-continuation cap is hit first.
            WorldLoader.MaxLevels = levels;
            StartRun(); SaveSpotAt40();
            if (height != null) { Type(2, height); Click("Apply height"); }
            // Renaming the game mode before the restart makes the saved location's mode differ
            // from the run's.
            if (mode != null) CL_GameManager.gamemode.gamemodeName = mode;
            Click("Restart with these settings"); Settle();
            Assert.Contains(text, Status);
        }

        [Fact]
        public void ReturnGivesUpAfter180Seconds()
        {
            StartRun(); SaveSpotAt40();
            Click("Restart with these settings");
            Engine.SetFocus(false);
            // At 60 frames a second, 179 s of frames leaves the return pending, and two more
            // seconds pass the 180 s limit.
            Engine.Frames(179 * 60);
            Assert.True(Plugin.Session.Restoring);
            Engine.Frames(2 * 60);
            Assert.False(Plugin.Session.Restoring);
            Assert.Contains("within 180 seconds", Status);
        }

        [Fact]
        public void ContinuedSavedGameIsLeftAlone()
        {
            StartRun(); SaveSpotAt40();
            // Continuing a save skips the return: the seed differs and the player stays below 1 m.
            CL_SaveManager.loadSessionSaveOnLoad = true;
            Rerun(); Settle();
            Assert.NotEqual(Plugin.Session.Seed.Value, WorldLoader.instance.startingSeed);
            Assert.True(Height < 1f);
            Assert.Contains("Continuing a saved game preserves its world", Status);
        }

        [Fact]
        public void RememberedFilmingOptionsComeBackOnTheNextRun()
        {
            StartRun(); Page("General");
            // Clicks the toggle at index 6 and asserts that the click found it. After Rerun only
            // noclip comes back, not godmode.
            Click("○ Noclip"); Assert.True(GuiHost.Click("toggle", 6)); Engine.Frames(2);
            Click("○ Godmode");
            Assert.True(Player.noclip && Player.GetGodMode());
            Rerun();
            Assert.True(Player.noclip);
            Assert.False(Player.GetGodMode());
        }

        [Fact]
        public void NoGooHoldsTheGooAndWallsUntilTurnedOff()
        {
            StartRun();
            DEN_DeathFloor floor = DEN_DeathFloor.instance;
            // The wall is looked up including inactive objects, because no goo keeps it inactive.
            DEN_Deathwall wall = WorldLoader.instance.currentBranch.levelTracker[0].GetLevel().GetComponentInChildren<DEN_Deathwall>(true);
            float goo = floor.transform.position.y; Vector3 at = wall.transform.position;
            // No goo is in effect at the start of the run. Over 300 frames neither the floor nor
            // the wall moves, the visuals are hidden and the hum is muted.
            Engine.Frames(300);
            Assert.Equal(goo, floor.transform.position.y);
            Assert.Equal(at, wall.transform.position);
            Assert.False(floor.visualRoot.activeSelf || wall.gameObject.activeSelf || !floor.hum.mute);
            Page("General"); Click(" No goo"); Press(KeyCode.F11);
            Engine.Frames(300);
            Assert.True(floor.GetHeight() > goo && wall.transform.position != at);
            Assert.True(floor.visualRoot.activeSelf && !floor.hum.mute);
        }

        [Fact]
        public void NoGooOutlastsTheGamesSaveAndLoad()
        {
            StartRun();
            DEN_DeathFloor floor = DEN_DeathFloor.instance;
            DEN_DeathFloor.SaveData data = floor.GetSaveData();
            Assert.True(data.active);
            // Loading a save that marks the floor active does not undo no goo; the floor stays
            // inactive at the saved height.
            floor.LoadDataFromSave(data); Engine.Frames(60);
            Assert.False(floor.IsActive());
            Assert.Equal(data.height, floor.transform.position.y);
            Page("General"); Click(" No goo");
            Assert.True(floor.IsActive());
            Click(" No goo");
            // A save loaded while no goo is on with active = false is respected when no goo is
            // turned off, and the floor stays inactive.
            floor.LoadDataFromSave(new DEN_DeathFloor.SaveData { active = false, height = data.height }); Engine.Frames(2);
            Click(" No goo");
            Assert.False(floor.IsActive());
        }

        [Fact]
        public void MutedRadioThatStartsLaterStaysMutedUntilRestored()
        {
            StartRun(); Page("Light and ambience"); Click("Mute radio and ambience");
            Rerun();
            // A radio created and started after muting is still muted, so muting covers sources
            // that start later.
            var go = new GameObject("Late radio");
            var radio = go.AddComponent<ENV_Radio>();
            radio.aud = go.AddComponent<AudioSource>();
            radio.Play();
            Assert.True(radio.aud.isPlaying && radio.aud.mute);
            Page("Light and ambience"); Click("Restore radio and ambience");
            Assert.False(radio.aud.mute);
        }

        [Fact]
        public void WorldOffsetShiftsStoredPositions()
        {
            StartRun();
            Press(KeyCode.F3); Press(KeyCode.F4);
            Plugin.Orbit.SetCenter(new Vector3(0f, 10f, 0f));
            Plugin.Lights.AddHere();
            Press(KeyCode.F3);
            // Captures a route point, a light and the freecam pose before the teleport to 160 m.
            float point = Plugin.Route.At(0).Position.y, light = Plugin.Lights.Items[0].Position.y, pose = FreecamMemory.Position.y;
            Player.Teleport(new Vector3(0f, 160f, 0f), Quaternion.identity, false);
            Engine.Frames(2);
            // That teleport shifts the world by 120 m. Every stored position drops by 120, so the
            // orbit centre moves from 10 to −110.
            Assert.Equal(point - 120f, Plugin.Route.At(0).Position.y, 3);
            Assert.Equal(-110f, Plugin.Orbit.Center.y, 3);
            Assert.Equal(light - 120f, Plugin.Lights.Items[0].Position.y, 3);
            Assert.Equal(pose - 120f, FreecamMemory.Position.y, 3);
        }
    }

    public class WorldReservedSeedTests : Host
    {
        /// <summary>
        /// The stored config locks seed −1. Because −1 is reserved, the lock is dropped at load and
        /// Status explains why.
        /// </summary>
        public WorldReservedSeedTests() : base("[World]\n\nSeedLocked = true\nSeed = -1\n") { }

        [Fact]
        public void StoredSeedMinusOneIsUnlockedAtLoad()
        {
            Assert.False(Plugin.Session.SeedLocked.Value);
            Assert.Contains("Seed -1 is reserved", Status);
        }
    }
}
