/*
 * Tests the filming menu through the Host base class. The cases cover opening and closing by each
 * close method, the game's pause, the companion mod's menu flag, and that every tab draws its
 * text. They also cover the help and status line, slider dragging and key capture on the Settings
 * page. Controls are found by their drawn text, and Status is read after each action to check the
 * message shown. The two classes after MenuTests load older control layouts through their
 * constructor text and check where the saved keys end up.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

namespace WKCinema.Tests
{
    /// <summary>The filming menu: opening and pausing, every page drawing, key bindings.</summary>
    public class MenuTests : Host
    {
        /// <summary>
        /// The companion mod's flag is static and survives between tests, so each test starts with
        /// no other menu open.
        /// </summary>
        public MenuTests() { MineKnuckle.MineKnucklePlugin.AnyMenuOpen = false; }

        /// <summary>
        /// Matches a control whose trimmed text equals the wanted text once leading '●' marks and
        /// spaces are dropped; null text counts as empty.
        /// </summary>
        bool Shows(string text) => GuiHost.Controls.Any(c => (c.Text ?? "").Trim().TrimStart('●', ' ') == text.Trim());
        CL_GameManager Game => CL_GameManager.gMan;

        [Theory]
        [InlineData("F11")]
        [InlineData("Escape")]
        [InlineData("×")]
        public void MenuKeyOpensAndPausesAndEachCloseResumes(string close)
        {
            StartRun();
            Press(KeyCode.F11);
            Assert.True(CinemaPlugin.MenuOpen);
            Assert.True(Game.isPaused);
            // The game is paused, but its own pause menu stays hidden under the filming menu, and
            // the cursor is freed for clicking.
            Assert.False(Game.pauseMenu.activeSelf);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Assert.True(Shows("Settings"));
            // The theory cases close by ×, F11 or Escape; each must unpause the game and lock the
            // cursor again.
            if (close == "×") Click("×"); else Press(close == "F11" ? KeyCode.F11 : KeyCode.Escape);
            Assert.False(CinemaPlugin.MenuOpen);
            Assert.False(Game.isPaused);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void AGamePauseIsLeftAsItWasWithItsMenuShownAgain()
        {
            StartRun();
            // The game is already paused before the menu opens, so closing must keep that pause
            // and show its menu again.
            Game.Pause();
            Press(KeyCode.F11);
            Assert.False(Game.pauseMenu.activeSelf);
            Press(KeyCode.Escape);
            Assert.False(CinemaPlugin.MenuOpen);
            Assert.True(Game.isPaused);
            Assert.True(Game.pauseMenu.activeSelf);
        }

        [Fact]
        public void OnTheMainMenuItOpensWithoutPausing()
        {
            Press(KeyCode.F11);
            Assert.True(CinemaPlugin.MenuOpen);
            // No game manager exists before a run, so the menu opens with nothing to pause.
            Assert.Null(Game);
            Press(KeyCode.F11);
            Assert.False(CinemaPlugin.MenuOpen);
        }

        [Theory]
        [InlineData(false, "The game cannot be paused right now.")]
        [InlineData(true, "Close the other mod's menu first.")]
        public void OpeningIsRefusedWithItsStatus(bool companion, string status)
        {
            StartRun();
            // One case blocks pausing and the other raises the companion flag; the finally clears
            // the flag even if an assertion fails.
            if (companion) MineKnuckle.MineKnucklePlugin.AnyMenuOpen = true; else Game.canPause = false;
            try
            {
                Press(KeyCode.F11);
                Assert.False(CinemaPlugin.MenuOpen);
                Assert.False(Game.isPaused);
                Assert.Equal(status, Status);
            }
            finally { MineKnuckle.MineKnucklePlugin.AnyMenuOpen = false; }
        }

        [Fact]
        public void EveryPageAndSubPageDraws()
        {
            StartRun();
            Press(KeyCode.F11);
            // Each tab name is paired with a text that only its page draws.
            var pages = new[]
            {
                ("Camera", "Lens and zoom"), ("Frame and hands", "9:16 frame · no outline"), ("Turning", "Player"),
                ("Recording", "Path recording"), ("360°", "1. Choose a center"),
                ("Light and ambience", "Cinema lights"), ("Level lights", "Show sources in the scene"),
                ("World and tools", "Same world · same filming location"), ("Inventory", "Refresh catalog"),
                ("Gloves", "Restore my gloves"), ("Hammers", "Refresh list"), ("Settings", "Restore all default shortcuts"),
                ("General", "Enable freecam · F3"),
            };
            foreach (var (tab, shows) in pages)
            {
                Click(tab);
                // On failure the message carries the full control dump.
                Assert.True(Shows(shows), tab + " lacks " + shows + "\n" + GuiHost.Dump());
            }
            Click("Light and ambience");
            Click("Show sources in the scene");
            Assert.Contains(GuiHost.Controls, c => c.Text != null && c.Text.StartsWith("Nearby sources"));
            // Escape pressed here, with the source list shown, leaves the menu open.
            Press(KeyCode.Escape);
            Assert.True(CinemaPlugin.MenuOpen);
            Assert.Empty(Engine.Errors);
        }

        [Fact]
        public void HelpStatusAndChannelButton()
        {
            Press(KeyCode.F11);
            // Help adds labels, so the counts before and after show that it expanded.
            int before = GuiHost.Controls.Count(c => c.Kind == "label");
            Click("Help");
            Assert.True(GuiHost.Controls.Count(c => c.Kind == "label") > before);
            Assert.True(Shows("Confirm field edits with Apply."));
            Click("Creator's YouTube");
            // The harness records opened links, and the last one must be the channel.
            Assert.Equal("https://www.youtube.com/@filming-creator", Application.OpenedUrls.Last());
            Click("Apply");
            Click("Settings");
            // The status set by Apply is still shown after switching to Settings, drawn as a
            // label.
            Assert.Equal("Camera scale, ×: 1", Status);
            Assert.True(Shows("Camera scale, ×: 1"));
            // After 6 × 60 frames both the status value and its label are gone.
            Engine.Frames(6 * 60);
            Assert.Equal("", Status);
            Assert.False(Shows("Camera scale, ×: 1"));
        }

        [Fact]
        public void DraggingASliderHidesTheMenuAndTheValueFollows()
        {
            // F3 enables freecam before the menu opens; slider 1 then sets the value CameraTools
            // reads as native "speed".
            StartRun(); Press(KeyCode.F3); Press(KeyCode.F11);
            // Holding the left mouse button makes the two slides a drag.
            Engine.Hold(KeyCode.Mouse0);
            Assert.True(GuiHost.Slide(1, 10f)); Engine.Frame();
            Assert.True(GuiHost.Slide(1, 20f)); Engine.Frame();
            Assert.Equal(20f, CameraTools.ReadNative("speed"));
            // During the drag the Apply button is drawn with alpha 0, so the menu is hidden;
            // releasing the button brings it back to alpha 1.
            Assert.Equal(0f, GuiHost.Controls.First(c => c.Text == "Apply").Color.a);
            Engine.Release(KeyCode.Mouse0); Engine.Frame();
            Assert.Equal(1f, GuiHost.Controls.First(c => c.Text == "Apply").Color.a);
        }

        /// <summary>Clicks the key button in the row of the named action on the Settings page.</summary>
        void ClickKey(string action) => ClickButtonBy(action, false);

        [Fact]
        public void RebindingSavesShowsRefusesADuplicateAndTheHotkeyActs()
        {
            StartRun();
            Press(KeyCode.F11);
            Click("Settings");
            ClickKey("Place a light here");
            Assert.True(Shows("Listening: Place a light here"));
            // Ctrl+F6 is captured and saved at once; both the status and the config write the main
            // key first, then the modifier.
            Press(KeyCode.LeftControl, KeyCode.F6);
            Assert.Equal("Place a light here: F6 + LeftControl", Status);
            Assert.Contains("PlaceLight = F6 + LeftControl", File.ReadAllText(ConfigFile));
            Assert.True(Shows("F6 + LeftControl"));
            ClickKey("Player portrait mode");
            // RightControl+F6 counts as the LeftControl+F6 already taken, so it is refused and
            // capture keeps listening.
            Press(KeyCode.RightControl, KeyCode.F6);
            Assert.StartsWith("Shortcut already used by Place a light here.", Status);
            Assert.True(Shows("Listening: Player portrait mode"));
            // The first Escape cancels only the capture; the second closes the menu.
            Press(KeyCode.Escape);
            Assert.Equal("Rebinding cancelled. The previous shortcut is retained.", Status);
            Assert.True(CinemaPlugin.MenuOpen);
            Press(KeyCode.Escape);
            Assert.False(CinemaPlugin.MenuOpen);
            Assert.False(Game.isPaused);
            // Plain F6 does nothing because modifiers must match exactly; only Ctrl+F6 places a
            // light. The portrait action is left with no key.
            Press(KeyCode.F6);
            Assert.Empty(Plugin.Lights.Items);
            Press(KeyCode.LeftControl, KeyCode.F6);
            Assert.Single(Plugin.Lights.Items);
            Assert.Equal(KeyCode.None, Plugin.Bindings.PortraitKey.Value.MainKey);
        }

        [Fact]
        public void CaptureRefusesReservedKeysAndMenuUnbindAndDefaultsRestore()
        {
            Press(KeyCode.F11);
            Click("Settings");
            ClickKey("Open / close menu");
            // The menu key refuses Backspace, F5 and the left mouse button. Capture stays open and
            // F11 is kept.
            Press(KeyCode.Backspace);
            Assert.Equal("The menu shortcut cannot be removed. Assign another key or press Esc.", Status);
            Press(KeyCode.F5);
            Assert.Equal("Esc is reserved for closing menus; F5 opens native debugging. Choose another key.", Status);
            Press(KeyCode.Mouse0);
            Assert.True(Shows("Listening: Open / close menu"));
            Assert.Equal("F11", Plugin.MenuKey.Value.ToString());
            Press(KeyCode.Escape);
            ClickKey("Player / freecam");
            // For other actions Backspace unassigns the key and writes None to the config.
            Press(KeyCode.Backspace);
            Assert.Equal("Player / freecam: Unassigned", Status);
            Assert.Contains("Freecam = None", File.ReadAllText(ConfigFile));
            ClickKey("Wheel zoom: hold key");
            // Modifier-only capture: keys add up while held, and the shortcut is taken only when
            // all are released. RightShift is stored as LeftShift, and the shortcut is shown with
            // the wheel.
            Engine.Hold(KeyCode.LeftControl); Engine.Frame();
            Engine.Hold(KeyCode.RightShift); Engine.Frame();
            Engine.Release(KeyCode.LeftControl); Engine.Frame();
            Assert.True(Shows("Listening: Wheel zoom: hold key"));
            Engine.Release(KeyCode.RightShift); Engine.Frame();
            Assert.Equal("Wheel zoom: hold key: LeftControl + LeftShift + wheel", Status);
            // Restoring defaults gives freecam F3 and the zoom hold key LeftAlt, and writes them
            // to the config.
            Click("Restore all default shortcuts");
            Assert.Equal("F3", Plugin.FreecamKey.Value.ToString());
            Assert.Equal("LeftAlt", Plugin.Bindings.ZoomWheelKey.Value.ToString());
            Assert.Contains("Freecam = F3", File.ReadAllText(ConfigFile));
        }

        [Theory]
        [InlineData(new[] { KeyCode.F3 }, true, "Free camera enabled")]
        [InlineData(new[] { KeyCode.LeftShift, KeyCode.F3 }, false, "A path needs at least two points.")]
        [InlineData(new[] { KeyCode.RightControl, KeyCode.F3 }, false, "Choose an orbit center first.")]
        [InlineData(new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.F3 }, false, "")]
        public void ShortcutsMatchModifiersExactly(KeyCode[] keys, bool freecam, string status)
        {
            StartRun();
            // Waits out the start-up status, which clears after 6 × 60 frames as in
            // HelpStatusAndChannelButton, so an empty status means no shortcut reacted.
            Engine.Frames(6 * 60);
            // F3 alone toggles freecam; Shift+F3 and RightControl+F3 start a path or an orbit and
            // are refused for lack of points or center. Ctrl+Shift+F3 matches nothing.
            Press(keys);
            Assert.Equal(freecam, CameraTools.Freecam);
            // Refusals are checked by prefix; the empty case needs an exactly empty status.
            Assert.True(status.Length == 0 ? Status == "" : Status.StartsWith(status), Status);
        }
    }

    /// <summary>Old default keys move to the new layout; a key with modifiers is the user's and stays.</summary>
    public class MenuOldLayoutTests : Host
    {
        /// <summary>
        /// Menu carries a modifier and so stays; the other keys are old defaults.
        /// </summary>
        public MenuOldLayoutTests() : base("[Controls]\n\nMenu = F7 + LeftShift\nRoutePlay = F6\nOrbitCenter = F8\nOrbitPlay = F9\nZoomReset = F3\n") { }

        [Fact]
        public void OldDefaultsMoveAndAKeyAlreadyTakenIsCleared()
        {
            Assert.Equal("F7 + LeftShift", Plugin.MenuKey.Value.ToString());
            // RoutePlay moves from F6 to F3+LeftShift, OrbitCenter from F8 to F4+LeftShift and
            // OrbitPlay from F9 to F3+LeftControl.
            Assert.Equal("F3 + LeftShift", Plugin.RoutePlayKey.Value.ToString());
            Assert.Equal("F4 + LeftShift", Plugin.OrbitCenterKey.Value.ToString());
            Assert.Equal("F3 + LeftControl", Plugin.OrbitPlayKey.Value.ToString());
            // ZoomReset's F3 is freecam's default key, so it is cleared.
            Assert.Equal(KeyCode.None, Plugin.Bindings.ZoomResetKey.Value.MainKey);
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("OrbitPlay = F3 + LeftControl", config);
            Assert.Contains("LayoutVersion = 2", config);
        }
    }

    /// <summary>A layout-1 config keeps its keys, but orbit leaves F5 whatever its modifiers.</summary>
    public class MenuLayoutOneTests : Host
    {
        /// <summary>
        /// A layout-1 config keeps RoutePlay on F6, but OrbitPlay on F5 moves even with its LeftAlt
        /// modifier.
        /// </summary>
        public MenuLayoutOneTests() : base("[Controls]\n\nLayoutVersion = 1\nRoutePlay = F6\nOrbitPlay = F5 + LeftAlt\n") { }

        [Fact]
        public void OrbitLeavesF5AndOtherKeysStay()
        {
            Assert.Equal("F3 + LeftControl", Plugin.OrbitPlayKey.Value.ToString());
            Assert.Equal("F6", Plugin.RoutePlayKey.Value.ToString());
        }
    }
}
