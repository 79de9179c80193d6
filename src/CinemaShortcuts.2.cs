/*
 * Matches BepInEx keyboard shortcuts against Unity input, requiring exactly the shortcut's
 * modifier set. It also moves old default bindings in the config to the current layout, once per
 * config file.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal static class CinemaShortcuts
    {
        /// <summary>
        /// Stored as delegates so the three-argument overload can be driven by any key-state
        /// functions.
        /// </summary>
        static readonly Func<KeyCode, bool> down = Input.GetKeyDown;
        static readonly Func<KeyCode, bool> held = Input.GetKey;

        internal static bool Pressed(KeyboardShortcut shortcut) { return Pressed(shortcut, down, held); }
        /// <summary>
        /// Each modifier group is a bit: Shift 1, Ctrl 2, Alt 4, Windows or Command 8. Group
        /// modifiers build the required mask, other modifiers only need to be held, and the held
        /// groups must equal the mask exactly. For Shift+F3 the mask is 1, so F3 with Ctrl held
        /// gives 2 and fails.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut shortcut, Func<KeyCode, bool> pressed, Func<KeyCode, bool> current)
        {
            if (shortcut.MainKey == KeyCode.None || !pressed(shortcut.MainKey)) return false;
            // The main key's own group counts, so a shortcut whose main key is LeftShift matches
            // while that Shift is held.
            int required = Group(shortcut.MainKey);
            foreach (var modifier in shortcut.Modifiers)
            {
                int group = Group(modifier);
                if (group == 0) { if (current(modifier)) continue; return false; }
                required |= group;
            }
            int active = 0;
            if (current(KeyCode.LeftShift) || current(KeyCode.RightShift)) active |= 1;
            if (current(KeyCode.LeftControl) || current(KeyCode.RightControl)) active |= 2;
            if (current(KeyCode.LeftAlt) || current(KeyCode.RightAlt)) active |= 4;
            // Left and right keys, and Windows and Command, count as the same group.
            if (current(KeyCode.LeftWindows) || current(KeyCode.RightWindows) || current(KeyCode.LeftCommand) || current(KeyCode.RightCommand)) active |= 8;
            return active == required;
        }
        static int Group(KeyCode key)
        {
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift) return 1;
            if (key == KeyCode.LeftControl || key == KeyCode.RightControl) return 2;
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt) return 4;
            if (key == KeyCode.LeftWindows || key == KeyCode.RightWindows || key == KeyCode.LeftCommand || key == KeyCode.RightCommand) return 8;
            return 0;
        }
        /// <summary>
        /// Rewrites only a binding still equal to the old default with no modifiers, so bindings
        /// the user changed are kept.
        /// </summary>
        static void MoveDefault(ConfigEntry<KeyboardShortcut> entry, KeyCode previous, KeyCode next, params KeyCode[] modifiers)
        { if (entry.Value.MainKey == previous && !entry.Value.Modifiers.GetEnumerator().MoveNext()) entry.Value = new KeyboardShortcut(next, modifiers); }
        internal static void Migrate(ConfigFile config, ConfigEntry<KeyboardShortcut> menu, ConfigEntry<KeyboardShortcut> route, ConfigEntry<KeyboardShortcut> center, ConfigEntry<KeyboardShortcut> orbit)
        {
            var layout = config.Bind("Controls", "LayoutVersion", 0, Loc.Config("Перенос старых стандартных клавиш. Облёт с F5 переносится на Ctrl+F3 из-за панели отладки игры.", "Migrates old default shortcuts. Orbit on F5 moves to Ctrl+F3 to avoid the native debug panel."));
            // Layout 2 is current. Automatic saving is paused so all the changes are written once,
            // and finally restores it even on an exception.
            if (layout.Value >= 2) return; bool save = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
            try { if (layout.Value < 1) { MoveDefault(menu, KeyCode.F8, KeyCode.F9); MoveDefault(route, KeyCode.F7, KeyCode.F3, KeyCode.LeftShift); MoveDefault(center, KeyCode.F9, KeyCode.F4, KeyCode.LeftShift); MoveDefault(orbit, KeyCode.F10, KeyCode.F3, KeyCode.LeftControl); }
                // For files below layout 2, any orbit binding on F5, even with modifiers, moves to
                // Ctrl+F3.
                if (orbit.Value.MainKey == KeyCode.F5) orbit.Value = new KeyboardShortcut(KeyCode.F3, KeyCode.LeftControl);
                layout.Value = 2; config.Save(); }
            finally { config.SaveOnConfigSet = save; }
        }
    }
}
