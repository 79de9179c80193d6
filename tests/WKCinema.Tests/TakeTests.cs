/*
 * Drives path points, path takes and orbit takes through key presses, menu clicks and counted
 * frames, checking the view camera's transform and the status line. TwoPoints and Page are the
 * shared setups. Expected times are frame counts, with a take's 2 s countdown taken as 120 frames.
 * Other tests cover limits and validation: 100 points, 20 undo steps, coordinate and field-of-view
 * ranges, and a world offset shift. They also check that a take holds still while the menu,
 * console, pause or lost focus takes the screen.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>Path points, path takes and orbit takes, through keys, menu clicks and frames.</summary>
    public class TakeTests : Host
    {
        static Transform View => WhiteKnuckle.Cinema.CinemaPlugin.ViewCamera.transform;
        /// <summary>
        /// One centimetre tolerance, used for both positions and unit directions.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

        /// <summary>Freecam up, a point at the start view and one after flying forward.</summary>
        void TwoPoints()
        {
            // F3 enables freecam and F4 adds point 1 at the start view.
            StartRun("1"); Press(KeyCode.F3); Press(KeyCode.F4);
            // W held for 30 frames moves the view forward; 30 idle frames follow before F4 adds
            // point 2.
            Engine.Hold(KeyCode.W); Engine.Frames(30); Engine.Release(KeyCode.W); Engine.Frames(30);
            Press(KeyCode.F4);
        }
        /// <summary>
        /// Opens the menu on the Recording page; the optional name selects a sub-page such as 360°.
        /// </summary>
        void Page(string orbit = null) { Press(KeyCode.F11); Click("Recording"); if (orbit != null) Click(orbit); }
        /// <summary>Clicks the nth button reading text (every number row has its own "Apply").</summary>
        void ClickNth(string text, int n)
        {
            // n counts from 1; ElementAt throws if fewer than n such buttons are drawn, and the
            // click must succeed. Two frames let the menu act on it.
            Assert.True(GuiHost.Click("button", GuiHost.Controls.Where(c => c.Kind == "button" && c.Text == text).ElementAt(n - 1).Index));
            Engine.Frames(2);
        }
        /// <summary>Every text drawn in the last frame.</summary>
        static string Drawn => string.Join("|", GuiHost.Controls.Select(c => c.Text));

        [Fact]
        public void PathPointsAreStoredEditedMovedAndPreviewed()
        {
            TwoPoints();
            Assert.Equal("Point 2 added: position, rotation and field of view.", Status);
            Page(); Click("Point 2");
            Type(4, "12.5"); Type(9, "60");          // Y and FOV of point 2
            // The third Apply belongs to the point editor's row.
            ClickNth("Apply", 3);
            Assert.Equal("Point 2 saved.", Status);
            Click("Move earlier");                    // the selection follows it to place 1
            Click("Preview this point");
            // The preview puts the view at the moved point's stored Y and field of view.
            Assert.Equal(12.5f, View.position.y, 3);
            Assert.Equal(60f, WhiteKnuckle.Cinema.CinemaPlugin.ViewCamera.fieldOfView, 3);
            Assert.Equal("Camera at point 1. Close the menu to adjust the view.", Status);
        }

        [Fact]
        public void PathTakeCountsDownAndEndsOnTheLastPoint()
        {
            TwoPoints(); Vector3 first = Plugin.Route.At(0).Position, last = Plugin.Route.At(1).Position;
            // Shift+F3 starts the path take, and during the countdown the view stays at point 1.
            Press(KeyCode.LeftShift, KeyCode.F3);
            Assert.Contains("Path starts in 2…", Drawn);
            Assert.True(Near(first, View.position));
            Engine.Frames(120 + 8 * 60 + 2);         // the 2 s delay, then the 8 s path
            // Two frames past the end the view rests on the last point and play has stopped.
            Assert.True(Near(last, View.position), View.position + " " + last);
            Assert.Equal("Path complete. Replaying starts from the same point.", Status);
            Assert.False(Plugin.Route.Playing);
        }

        [Fact]
        public void PathTakeButtonsPauseResumeAndRestart()
        {
            TwoPoints(); Vector3 first = Plugin.Route.At(0).Position;
            // The take is paused 30 frames into its 120-frame countdown; after 60 more frames it
            // still reads 2, so the countdown did not run.
            Page(); Click("Start take"); Engine.Frames(30);
            Press(KeyCode.F11); Click("Pause"); Engine.Frames(60);
            Assert.Contains("Countdown paused · 2", Drawn);
            Press(KeyCode.F11); Click("Resume"); Engine.Frames(150);
            // After resuming, 150 frames take the view off point 1; Restart puts it back and
            // starts the countdown again.
            Assert.False(Near(first, View.position));
            Press(KeyCode.F11); Click("Restart");
            Assert.True(Near(first, View.position));
            Assert.Contains("Path starts in 2…", Drawn);
        }

        [Fact]
        public void OrbitCenterGoesOnTheWallPastThePlayer()
        {
            StartRun("1"); Press(KeyCode.F3);
            Transform eye = ENT_Player.playerObject.cam.transform;
            // Three metres behind the player's head: the ray passes the player's own colliders first.
            View.SetPositionAndRotation(eye.position - eye.forward * 3f, eye.rotation);
            // Shift+F4 places the orbit center where the view's ray hits.
            Press(KeyCode.LeftShift, KeyCode.F4);
            Assert.Equal("Center placed on the surface under the crosshair. Adjust its XYZ coordinates if needed.", Status);
            // The player stands 3 m from the south wall of the 20 m room; the north wall's face is 16.5 m ahead.
            Assert.Equal(19.5f, Plugin.OrbitRadius.Value, 2);
            Assert.Equal(0f, Plugin.OrbitHeight.Value, 2);
            // Center at camera moves the center to the view's position.
            Page("360°"); Click("Center at camera");
            Assert.True(Near(View.position, Plugin.Orbit.Center));
        }

        [Fact]
        public void OneOrbitCirclesTheCenterFacingItAndEndsAtTheStartView()
        {
            // Looking 10° up: the center lands on the wall above the camera.
            StartRun("1"); Press(KeyCode.F3); Engine.Frames(2); Engine.SetMouseDelta(0f, 50f); Engine.Frames(60);
            Press(KeyCode.LeftShift, KeyCode.F4);
            Vector3 start = View.position, facing = View.forward, center = Plugin.Orbit.Center;
            // Looking up puts the hit point more than 2 m above the view.
            Assert.True(center.y > start.y + 2f);
            Page("360°");
            // Unchecks looping so that a single orbit is played.
            Click("Loop continuously; uncheck for one full orbit");
            Type(7, "180"); ClickNth("Apply", 4);     // 180°/s: one circle in 2 s
            Click("Start take");
            // 120 countdown frames pass first. Then five samples, 20 frames apart, fall inside the
            // 120-frame circle, and each must be 16.5 m out horizontally and face the center.
            Engine.Frames(120);
            for (int i = 0; i < 5; i++)
            {
                Engine.Frames(20);
                Vector3 offset = View.position - center;
                Assert.Equal(16.5f, new Vector2(offset.x, offset.z).magnitude, 2);
                Assert.True(Near(-offset.normalized, View.forward));
            }
            // 30 more frames reach frame 250, past the orbit's end at 240, when the take has
            // stopped at the start view.
            Engine.Frames(30);
            Assert.Equal("Full orbit complete. The camera is at the starting view.", Status);
            Assert.True(Near(start, View.position) && Near(facing, View.forward), View.eulerAngles.ToString());
            Assert.False(Plugin.Orbit.Playing);
        }

        [Fact]
        public void WorldOffsetShiftsPointsUndoSnapshotsAndTheCenter()
        {
            // Shift+F4 sets a center, and the last F4 adds a third point, giving an edit to undo.
            TwoPoints(); Press(KeyCode.LeftShift, KeyCode.F4); Press(KeyCode.F4);
            float point = Plugin.Route.At(0).Position.y, center = Plugin.Orbit.Center.y;
            // The player climbs past the offset height: the game moves the world 120 m down.
            ENT_Player.playerObject.transform.position += Vector3.up * 200f; Engine.Frame();
            // The stored point and the center both follow the shift.
            Assert.Equal(point - 120f, Plugin.Route.At(0).Position.y, 3);
            Assert.Equal(center - 120f, Plugin.Orbit.Center.y, 3);
            // Undo returns to the two-point snapshot, whose positions were shifted too.
            Page(); Click("Undo edit");
            Assert.Equal(2, Plugin.Route.Count);
            Assert.Equal(point - 120f, Plugin.Route.At(0).Position.y, 3);
        }

        [Theory]
        [InlineData(3, "abc", "Enter numeric coordinates, angles and field of view.")]
        [InlineData(5, "Infinity", "Enter numeric coordinates, angles and field of view.")]
        [InlineData(3, "1000001", "Check the coordinates and angles. Field of view must be 10–140°.")]
        [InlineData(9, "9.9", "Check the coordinates and angles. Field of view must be 10–140°.")]
        [InlineData(9, "140.5", "Check the coordinates and angles. Field of view must be 10–140°.")]
        public void PointEditsOutsideTheRulesAreRefused(int field, string text, string status)
        {
            // Non-numbers and Infinity give the parse message; 1000001 and field-of-view values
            // outside 10–140 give the range message. Either way point 2 keeps its position.
            TwoPoints(); Vector3 before = Plugin.Route.At(1).Position;
            Page();
            Type(field, text); ClickNth("Apply", 3);
            Assert.Equal(status, Status);
            Assert.Equal(before, Plugin.Route.At(1).Position);
        }

        [Fact]
        public void PathHoldsAtMostOneHundredPoints()
        {
            StartRun("1");
            // The 101st press is refused with the limit status.
            for (int i = 0; i < 101; i++) Press(KeyCode.F4);
            Assert.Equal(100, Plugin.Route.Count);
            Assert.Equal("A path can contain up to 100 points.", Status);
        }

        [Fact]
        public void UndoTakesBackTwentyEditsIncludingAClear()
        {
            StartRun("1");
            for (int i = 0; i < 22; i++) Press(KeyCode.F4);
            // 22 adds and the clear make 23 edits, of which only the last 20 can be undone. One
            // undo restores the 22 points, and 19 more bring the count to 3, after which CanUndo
            // is false.
            Page(); Click("Clear path");
            Assert.Equal(0, Plugin.Route.Count);
            Click("Undo edit");
            Assert.Equal(22, Plugin.Route.Count);
            for (int i = 0; i < 19; i++) Click("Undo edit");
            Assert.Equal(3, Plugin.Route.Count);
            Assert.False(Plugin.Route.CanUndo);
        }

        [Fact]
        public void PathWithOnePointIsRefused()
        {
            StartRun("1"); Press(KeyCode.F4);
            Press(KeyCode.LeftShift, KeyCode.F3);
            Assert.Equal("A path needs at least two points.", Status);
            Assert.False(Plugin.Route.Playing);
        }

        [Theory]
        [InlineData("menu")]
        [InlineData("console")]
        [InlineData("pause")]
        [InlineData("unfocused")]
        public void TakeHoldsWhileSomethingElseHasTheScreen(string what)
        {
            // 200 frames pass the 120-frame countdown, so the path is moving when the interruption
            // starts.
            TwoPoints(); Press(KeyCode.LeftShift, KeyCode.F3); Engine.Frames(200);
            Vector3 held = View.position;
            if (what == "menu") Press(KeyCode.F11);
            if (what == "console") StandInGame.ShowConsole(true);
            if (what == "pause") CL_GameManager.gMan.Pause();
            if (what == "unfocused") Engine.SetFocus(false);
            // Through 60 frames of any interruption the take stays playing, but the view does not
            // move.
            Engine.Frames(60);
            Assert.True(Plugin.Route.Playing);
            Assert.Equal(held, View.position);
        }

        [Fact]
        public void TakeRunsOnAFixedSixtyStepClockAndPutsItBack()
        {
            TwoPoints();
            // Player settings that the take must override and then restore.
            Application.targetFrameRate = 144; QualitySettings.vSyncCount = 2;
            Press(KeyCode.LeftShift, KeyCode.F3); Engine.Frames(10);
            // During the take the capture frame rate and target are 60 and vsync is off.
            Assert.Equal((60, 60, 0), (Time.captureFramerate, Application.targetFrameRate, QualitySettings.vSyncCount));
            // A second Shift+F3 stops the take, and 0, 144 and 2 come back.
            Press(KeyCode.LeftShift, KeyCode.F3);
            Assert.False(Plugin.Route.Playing);
            Assert.Equal((0, 144, 2), (Time.captureFramerate, Application.targetFrameRate, QualitySettings.vSyncCount));
        }

        [Theory]
        [InlineData("x", "Enter numeric X, Y and Z coordinates.")]
        [InlineData("-1000000.5", "Center coordinates must be finite and within ±1000000.")]
        public void OrbitCenterOutsideTheRulesIsRefused(string text, string status)
        {
            StartRun("1"); Press(KeyCode.F3);
            Page("360°");
            // A non-number, or a value just past −1000000, is refused and no center is set.
            Type(3, text); Click("Apply center");
            Assert.Equal(status, Status);
            Assert.False(Plugin.Orbit.HasCenter);
        }

        [Fact]
        public void NothingUnderTheCrosshairLeavesNoCenter()
        {
            StartRun("1"); Press(KeyCode.F3);
            View.SetPositionAndRotation(new Vector3(0f, -500f, 0f), Quaternion.Euler(90f, 0f, 0f));  // looking down, under the world
            // The ray finds no surface, so no center is set, and the status names the two other
            // ways to place one.
            Press(KeyCode.LeftShift, KeyCode.F4);
            Assert.Equal("No surface under the crosshair. Fly to the center and choose 'Center at camera', or enter XYZ.", Status);
            Assert.False(Plugin.Orbit.HasCenter);
        }
    }
}
