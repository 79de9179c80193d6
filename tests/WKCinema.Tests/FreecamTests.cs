/*
 * These tests drive the plug-in's free camera through the Host harness. Each test presses keys,
 * clicks menu labels and steps engine frames, then checks the status line, which camera is being
 * viewed, the freecam transform, GUI controls and log text. F3 switches freecam on and off, F11
 * opens and closes the menu, and a run must be started before freecam is allowed. The second class
 * passes config text to Host's constructor, so the plug-in loads with the guide on and a mask
 * colour that is out of range.
 */
using System.Linq;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    public class FreecamTests : Host
    {
        static Camera Free => CameraTools.FreeCamera;
        static GameObject Crosshair => CL_UIManager.instance.crosshairController.crosshairRoot.gameObject;
        /// <summary>
        /// The mask bars are the GUI texture controls drawn with the UnityWhite texture. An empty
        /// array means no mask is drawn.
        /// </summary>
        static GuiControl[] Bars => GuiHost.Controls.Where(c => c.Kind == "texture" && c.Text == "UnityWhite").ToArray();
        /// <summary>
        /// Holds the key for the given number of frames and releases it. It then steps 40 more
        /// frames before returning, so the caller reads the position only after those frames have
        /// run.
        /// </summary>
        static void Fly(KeyCode key, int frames) { Engine.Hold(key); Engine.Frames(frames); Engine.Release(key); Engine.Frames(40); }

        [Fact]
        public void F3SwitchesToFreecamWithCheatsAndBack()
        {
            StartRun();
            // Cheats start off here, so the check after F3 shows that entering freecam turns
            // cheats on.
            StandInGame.Console("cheats false");
            Press(KeyCode.F3);
            Assert.Equal("Free camera enabled. F3 — return to player.", Status);
            Assert.True(CommandConsole.cheatsEnabled);
            Assert.True(Free != null && CinemaPlugin.ViewCamera == Free);
            Press(KeyCode.F3);
            Assert.Equal("Player control enabled. Freecam view remembered.", Status);
            Assert.False(CameraTools.Freecam);
            Assert.Equal(ENT_Player.playerObject.cam, CinemaPlugin.ViewCamera);
        }

        [Fact]
        public void FreecamIsRefusedOutsideARunAndInANoCheatsMode()
        {
            // Without StartRun the menu's freecam button is refused. Later the mode itself forbids
            // cheats, so F3 leaves both freecam and cheats off.
            Press(KeyCode.F11);
            Click("Enable freecam");
            Assert.Equal("Start a run first.", Status);
            StandInGame.SetCheatsAllowed(false);
            StartRun();
            Press(KeyCode.F3);
            Assert.Equal("The game blocks freecam and cheats in this mode.", Status);
            Assert.False(CameraTools.Freecam || CommandConsole.cheatsEnabled);
        }

        [Fact]
        public void LeavingAndReenteringFreecamRestoresTheView()
        {
            StartRun();
            Press(KeyCode.F3);
            Engine.Frame();
            Vector3 start = Free.transform.position;
            Fly(KeyCode.W, 30);
            Vector3 moved = Free.transform.position;
            Assert.True(Vector3.Distance(start, moved) > 1f);
            // Leaving freecam and entering it again must put the camera back exactly where it was
            // flown to, not at the player.
            Press(KeyCode.F3);
            Press(KeyCode.F3);
            Assert.True(Vector3.Distance(moved, Free.transform.position) < 0.001f);
        }

        [Fact]
        public void ResetToPlayerMovesTheFreecamToThePlayersView()
        {
            StartRun();
            Engine.SetMouseDelta(0f, 10f); Engine.Frame();   // the player looks 2° up
            Press(KeyCode.F3);
            Engine.Frame();
            Fly(KeyCode.W, 30);
            // Flying forward and then turning moves the freecam away from the player's view, so
            // the reset has something to undo.
            Engine.SetMouseDelta(40f, 0f); Engine.Frames(30);
            Press(KeyCode.F11);
            Click("Reset camera to player");
            Assert.Equal("Freecam returned to the player. Saved view reset.", Status);
            Assert.True(Vector3.Distance(ENT_Player.playerObject.cam.transform.position, Free.transform.position) < 0.001f);
            // The position matches right after the reset. The rotation is checked only after
            // Escape closes the menu and 30 frames have run.
            Press(KeyCode.Escape); Engine.Frames(30);
            Assert.True(Quaternion.Angle(ENT_Player.playerObject.cam.transform.rotation, Free.transform.rotation) < 0.01f);
        }

        [Fact]
        public void AWorldOffsetShiftsTheRememberedView()
        {
            StartRun();
            Press(KeyCode.F3);
            Vector3 left = Free.transform.position;
            Press(KeyCode.F3);
            // Teleporting 200 up makes the game apply a world offset of 120 within two frames.
            // Entering freecam again must then show the saved view 120 lower, to three decimal
            // places.
            ENT_Player.playerObject.Teleport(new Vector3(0f, 200f, 0f), Quaternion.identity, false);
            Engine.Frames(2);
            Assert.Equal(120f, CL_GameManager.gMan.worldOffset);
            Press(KeyCode.F3);
            Assert.Equal(left.y - 120f, Free.transform.position.y, 3);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CrosshairIsHiddenInFreecamOnlyWithTheOption(bool hide)
        {
            // The option is set before the run starts. The crosshair is shown outside freecam
            // either way, and hidden inside freecam only when the option is on.
            Plugin.HideCrosshair.Value = hide;
            StartRun();
            Assert.True(Crosshair.activeSelf);
            Press(KeyCode.F3);
            Assert.Equal(!hide, Crosshair.activeSelf);
            Press(KeyCode.F3);
            Assert.True(Crosshair.activeSelf);
        }

        [Fact]
        public void GuideOptionDrawsFourBarsAroundTheCentred916Area()
        {
            StartRun();
            Press(KeyCode.F3);
            Press(KeyCode.F11);
            Click("Camera");
            Click("Frame and hands");
            Click("Frame mask in freecam");
            Click("Black");
            Press(KeyCode.F11);
            // Choosing Black draws every bar in black at alpha 0.65.
            Assert.All(Bars, c => Assert.Equal(new Color(0f, 0f, 0f, 0.65f), c.Color));
            Rect[] bars = Bars.Select(c => c.Rect).ToArray();
            // The screen here is 1920 by 1080. The 9:16 area is 1080 × 9 / 16 = 607.5 wide, which
            // leaves (1920 − 607.5) / 2 = 656.25 on each side, so the right bar starts at 656.25 +
            // 607.5 = 1263.75. The top and bottom bars have zero height because the area spans the
            // full height.
            Assert.Equal(new[] { new Rect(0f, 0f, 656.25f, 1080f), new Rect(1263.75f, 0f, 656.25f, 1080f),
                new Rect(656.25f, 0f, 607.5f, 0f), new Rect(656.25f, 1080f, 607.5f, 0f) }, bars);
            Press(KeyCode.F3);
            // Leaving freecam removes all four bars.
            Assert.Empty(Bars);
        }

        [Fact]
        public void FlightSettingsAreWrittenAndPutBackOnShutdown()
        {
            StartRun();
            Press(KeyCode.F3);
            Press(KeyCode.F11);
            // Field 1 of the menu page takes the speed. Apply writes 25 to the native speed, which
            // is read back through CameraTools.ReadNative.
            Type(1, "25");
            Click("Apply");
            Assert.Equal(25f, CameraTools.ReadNative("speed"));
            DebugCameraController controller = Free.GetComponent<DebugCameraController>();
            // Disabling the plug-in must put the controller's private speed field back to 10; the
            // test reads it through Harmony's Traverse.
            Plugin.enabled = false;
            Assert.Equal(10f, HarmonyLib.Traverse.Create(controller).Field("speed").GetValue<float>());
        }

        [Fact]
        public void SpeedWheeledBelowTheFloorIsRecovered()
        {
            StartRun();
            Press(KeyCode.F3);
            Engine.Frame();
            // A large negative wheel value drives the native speed to 0. Within one frame the
            // plug-in raises it to its 0.1 floor and logs the recovery.
            Engine.SetWheel(-30f);
            Engine.Frame();
            Assert.Equal(0.1f, CameraTools.ReadNative("speed"));
            Assert.Contains("recovered freecam speed 0 -> 0.1 after native wheel input.", LogText);
        }

        [Fact]
        public void OpenMenuHoldsTheFreecamWithoutDrift()
        {
            StartRun();
            Press(KeyCode.F3);
            Engine.Frame();
            // W stays held for the whole time the menu is open. The position must not change while
            // the menu is open, nor after W is released and the menu is closed.
            Engine.Hold(KeyCode.W);
            Engine.Frames(10);
            Press(KeyCode.F11);
            Vector3 held = Free.transform.position;
            Engine.Frames(30);
            Engine.Release(KeyCode.W);
            Press(KeyCode.F11);
            Engine.Frames(30);
            Assert.True(Vector3.Distance(held, Free.transform.position) < 0.001f);
        }

        [Fact]
        public void RenderingFreecamPassesTheLightingGateAndIsLoggedOnce()
        {
            StartRun();
            Press(KeyCode.F3);
            // Toggling three times ends in freecam and gives the log line several chances to
            // repeat. Assert.Single then requires it to appear exactly once.
            Press(KeyCode.F3);
            Press(KeyCode.F3);
            Engine.Frames(3);
            Camera other = new GameObject("Other").AddComponent<Camera>();
            Shader.SetGlobalFloat("_LIGHTOFFSET", 7f);
            // PreRender for a camera other than the freecam leaves the global _LIGHTOFFSET as it
            // was set. For the freecam it writes 0.05.
            FXManager.fxMan.PreRender(other);
            Assert.Equal(7f, Shader.GetGlobalFloat("_LIGHTOFFSET"));
            FXManager.fxMan.PreRender(Free);
            Assert.Equal(0.05f, Shader.GetGlobalFloat("_LIGHTOFFSET"));
            Assert.Single(LogText.Split('\n'), l => l.Contains("native Forward+ lighting now uses the rendering freecam"));
        }
    }

    public class FreecamGuideColourTests : Host
    {
        /// <summary>
        /// This config text is loaded at start: the guide is on, the mask colour's red is NaN, its
        /// green is above 1 and its blue is below 0.
        /// </summary>
        public FreecamGuideColourTests() : base("[Camera]\nShortsGuide = true\n[Frame]\nRed = NaN\nGreen = 1.4\nBlue = -0.2\n") { }

        [Fact]
        public void MaskColourDrawsNaNAsHalfAndIsHiddenWhileTheMenuIsOpen()
        {
            StartRun();
            Press(KeyCode.F3);
            GuiControl[] bars = GuiHost.Controls.Where(c => c.Kind == "texture" && c.Text == "UnityWhite").ToArray();
            Assert.Equal(4, bars.Length);
            // NaN becomes 0.5, 1.4 is clamped to 1 and −0.2 is clamped to 0. Alpha stays at 0.65.
            Assert.All(bars, b => Assert.Equal(new Color(0.5f, 1f, 0f, 0.65f), b.Color));
            Press(KeyCode.F11);
            // The left bar's rect (656.25 wide, full height) must be absent while the menu is
            // open.
            Assert.DoesNotContain(GuiHost.Controls, c => c.Rect == new Rect(0f, 0f, 656.25f, 1080f));
        }
    }
}
