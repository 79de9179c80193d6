/*
 * These tests check the lens features. They cover zoom that changes only the field of view used at
 * render, a timed zoom move, Alt+wheel zoom with a fading note, and turning sensitivity. They also
 * cover turning that scales with zoom or is smoothed, a portrait layout that moves the hands and
 * the HUD, and a hotkey that hides one hand during render. Turns are measured as the change in yaw
 * from one 10-pixel mouse move, and private controller fields and render-time values are read
 * through Harmony's Traverse and Camera.onPreRender.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    public class LensTests : Host
    {
        static Camera PlayerCam => ENT_Player.playerObject.cam;
        /// <summary>
        /// Reads the private speed field of the freecam's controller through Harmony's Traverse.
        /// </summary>
        static float Speed => Traverse.Create(FreecamMemory.Controller).Field<float>("speed").Value;

        /// <summary>Yaw (player) or target yaw (freecam) turned by one mouse move of 10 pixels.</summary>
        static float Turn(bool freecam = false)
        {
            // The player's yaw comes from its current rotation, and the freecam's yaw from the
            // controller's private targetRotation. DeltaAngle wraps the change into the range −180
            // to 180, so a turn across 0/360 does not show up as a huge value.
            float Yaw() => freecam ? Traverse.Create(FreecamMemory.Controller).Field<Vector3>("targetRotation").Value.y
                : ENT_Player.playerObject.GetCurrentPlayerRotation().y;
            float before = Yaw();
            Engine.SetMouseDelta(10f, 0f);
            Engine.Frame();
            return Mathf.DeltaAngle(before, Yaw());
        }

        [Fact]
        public void ZoomFromCameraPageAppliesOnlyWhileRenderingAndF2ResetsIt()
        {
            StartRun();
            Press(KeyCode.F11);
            Click("Camera");
            // Field 2 takes a zoom of 2, and button 18 of the page applies it.
            Type(2, "2");
            Assert.True(GuiHost.Click("button", 18));
            Engine.Frames(2);
            // At 90° and zoom 2 the value 53.13° matches 2·atan(tan(45°) / 2) = 2·atan(0.5).
            Assert.Contains("effective FOV: 53.13°", GuiHost.Dump());
            Press(KeyCode.F11);
            Assert.Equal(53.13f, PlayerCam.LastRenderFieldOfView, 2);
            // The camera's own fieldOfView stays at 90; only the value used at render changes. F2
            // resets the zoom to 1.
            Assert.Equal(90f, PlayerCam.fieldOfView);
            Press(KeyCode.F2);
            Assert.Equal(1f, Plugin.Lenses.PlayerZoom.Value);
            Assert.Equal(90f, PlayerCam.LastRenderFieldOfView, 2);
        }

        [Fact]
        public void CtrlF4RunsZoomFromStartToEndAndStopsThere()
        {
            StartRun();
            Press(KeyCode.LeftControl, KeyCode.F4);
            Engine.Frames(60);
            // Partway through the move the zoom is about 1.5, between the start value of 1 and the
            // end value of 2. The rendered FOV follows CinemaLens.Effective for that zoom.
            Assert.InRange(Plugin.Lenses.CurrentZoom(false), 1.45f, 1.55f);
            Assert.Equal(CinemaLens.Effective(90f, Plugin.Lenses.CurrentZoom(false)), PlayerCam.LastRenderFieldOfView, 2);
            // 90 more frames finish the move: it stops playing and leaves the zoom at 2.
            Engine.Frames(90);
            Assert.False(Plugin.Lenses.PlayerMove.Playing);
            Assert.Equal(2f, Plugin.Lenses.PlayerZoom.Value);
            Assert.Equal(53.13f, PlayerCam.LastRenderFieldOfView, 2);
        }

        [Fact]
        public void AltWheelZoomsPlayerViewWithFadingOverlay()
        {
            StartRun();
            Engine.Hold(KeyCode.LeftAlt);
            Engine.SetWheel(1f);
            Engine.Frame();
            // One wheel step with Alt held adds 0.25 zoom. The overlay text fades out within 150
            // frames.
            Assert.Equal(1.25f, Plugin.Lenses.PlayerZoom.Value);
            Assert.Contains("Player · Zoom ×1.25", GuiHost.Dump());
            Engine.Frames(150);
            Assert.DoesNotContain("Zoom ×", GuiHost.Dump());
        }

        [Fact]
        public void AltWheelLeavesFreecamSpeedAloneUntilTheScrollEnds()
        {
            StartRun();
            Press(KeyCode.F3);
            Engine.Frame();
            float speed = Speed;
            Engine.SetWheel(1f);
            Engine.Frame();
            Assert.True(Speed > speed);
            speed = Speed;
            Engine.Hold(KeyCode.LeftAlt);
            Engine.SetWheel(1f);
            Engine.Frame();
            Assert.Equal(1.25f, Plugin.Lenses.FreeZoom.Value);
            // Releasing Alt during the same scroll must not let the wheel reach the freecam speed.
            // Only after a frame with no wheel input does the wheel change the speed again.
            Engine.Release(KeyCode.LeftAlt);
            Engine.SetWheel(1f);
            Engine.Frame();
            Assert.Equal(speed, Speed);
            Engine.Frame();
            Engine.SetWheel(1f);
            Engine.Frame();
            Assert.True(Speed > speed);
        }

        [Fact]
        public void TurningSensitivityScalesPlayerTurn()
        {
            StartRun();
            float full = Turn();
            Assert.True(full > 0f);
            Press(KeyCode.F11);
            Click("Camera");
            Click("Turning");
            // Entering 50 in the Turning field halves the turn.
            Type(1, "50");
            Click("Apply");
            Press(KeyCode.F11);
            Assert.Equal(full / 2f, Turn(), 3);
        }

        [Theory]
        [InlineData(false, true, 0.5f)]
        [InlineData(false, false, 1f)]
        [InlineData(true, true, 0.5f)]
        public void ZoomScalesTurnOnlyWithScaleWithZoom(bool freecam, bool scale, float ratio)
        {
            StartRun();
            if (freecam) { Press(KeyCode.F3); Engine.Frame(); }
            float full = Turn(freecam);
            (freecam ? Plugin.Lenses.FreeZoom : Plugin.Lenses.PlayerZoom).Value = 2f;
            Plugin.Lenses.Look(freecam).ScaleWithZoom.Value = scale;
            // At zoom 2 the turn halves when ScaleWithZoom is on. When it is off, zoom leaves the
            // turn unchanged.
            Assert.Equal(full * ratio, Turn(freecam), 3);
        }

        [Fact]
        public void ShiftF2SmoothsPlayerTurnCarryingTheRest()
        {
            StartRun();
            float full = Turn();
            Press(KeyCode.LeftShift, KeyCode.F2);
            Assert.True(Plugin.Lenses.PlayerLook.Smooth.Value);
            // With smoothing on, the first frame applies only 5–20% of the turn and the rest
            // carries over the next 120 frames. The two parts then add up to the full turn.
            float first = Turn();
            Assert.InRange(first, full * 0.05f, full * 0.2f);
            float yaw = ENT_Player.playerObject.GetCurrentPlayerRotation().y;
            Engine.Frames(120);
            Assert.Equal(full, first + Mathf.DeltaAngle(yaw, ENT_Player.playerObject.GetCurrentPlayerRotation().y), 2);
            Press(KeyCode.LeftShift, KeyCode.F2);
            Assert.False(Plugin.Lenses.PlayerLook.Smooth.Value);
            Assert.Equal(full, Turn(), 3);
        }

        [Fact]
        public void PortraitModeMovesHandsIntoFrameDuringRenderAndFitsHud()
        {
            StartRun();
            ENT_Player player = ENT_Player.playerObject;
            Transform left = player.hands[0].handModel;
            Vector3 home = left.localPosition;
            float during = float.NaN;
            // The hand's viewport x is sampled while the overlay camera renders, because outside
            // render the hand is back at its home position.
            Camera.onPreRender += c => { if (c == player.overlayCam) during = c.WorldToViewportPoint(left.position).x; };
            var meters = (RectTransform)CL_UIManager.instance.uiMeterLayoutRoot;
            Vector2 anchor = meters.anchorMin;
            Press(KeyCode.F11);
            Click("Camera");
            Click("Frame and hands");
            Click(" Portrait gameplay mode");
            Click("View in game");
            // The 9:16 area of a 16:9 view spans 0.342 to 0.658 of its width.
            Assert.InRange(during, 0.34f, 0.5f);
            // After the frame the hand is back at home. The HUD meters' anchor moves inside the
            // portrait area and is restored when the mode is turned off.
            Assert.Equal(home, left.localPosition);
            Assert.InRange(meters.anchorMin.x, 0.34f, 0.5f);
            Press(KeyCode.F11);
            Click(" Portrait gameplay mode");
            Assert.Equal(anchor, meters.anchorMin);
        }

        [Fact]
        public void HideLeftHotkeyHidesThatHandOnlyDuringRender()
        {
            StartRun();
            ENT_Player player = ENT_Player.playerObject;
            Renderer left = player.hands[0].handSprite, right = player.hands[1].handSprite;
            // The start values are the opposite of the expected ones, so the checks fail unless
            // the pre-render callback actually ran.
            bool leftOff = false, rightOff = true;
            Camera.onPreRender += c => { if (c == player.overlayCam) { leftOff = left.forceRenderingOff; rightOff = right.forceRenderingOff; } };
            Plugin.Bindings.HideLeftKey.Value = new KeyboardShortcut(KeyCode.F6);
            Press(KeyCode.F6);
            Engine.Frame();
            Assert.True(leftOff);
            Assert.False(rightOff);
            // Outside render the left hand is not forced off.
            Assert.False(left.forceRenderingOff);
        }
    }
}
