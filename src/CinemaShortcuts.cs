/*
 * Matches BepInEx keyboard shortcuts against Unity input with strict modifier rules, and moves old
 * default bindings to a new layout once. Held and Pressed use Group to fold left and right Shift,
 * Control, Alt and Command/Windows into four bit groups. Every non-modifier key in the shortcut
 * must be held, and the match succeeds only when the held modifier groups equal the required
 * groups exactly. Pressed also needs the main key to go down this frame. Migrate uses a
 * LayoutVersion setting so its key moves run once and are saved in a single write.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal static class CinemaShortcuts
    {
        /// <summary>
        /// Unity's input readers, passed to the overloads that take key readers as parameters, so
        /// the matching logic does not depend on the live keyboard.
        /// </summary>
        private static readonly Func<KeyCode, bool> down = UnityEngine.Input.GetKeyDown;
        private static readonly Func<KeyCode, bool> held = UnityEngine.Input.GetKey;

        internal static bool Pressed(KeyboardShortcut shortcut)
        {
            return Pressed(shortcut, down, held);
        }

        internal static bool Held(KeyboardShortcut shortcut)
        {
            return Held(shortcut, held);
        }

        internal static bool Held(KeyboardShortcut shortcut, Func<KeyCode, bool> current)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            int required;
            // A main key that is itself a modifier is checked only through the group mask below.
            // Any other main key must be held now.
            if ((required = Group(shortcut.MainKey)) == 0 && !current(shortcut.MainKey)) return false;
            foreach (KeyCode key in shortcut.Modifiers)
            {
                int group = Group(key);
                if (group == 0)
                {
                    // Non-modifier extra keys only need to be held and do not enter the mask.
                    if (current(key)) continue;
                    return false;
                }
                // Modifiers merge by group, so LeftShift or RightShift in the shortcut means
                // either Shift key.
                required |= group;
            }
            int held = 0;
            if (current(KeyCode.LeftShift) || current(KeyCode.RightShift)) held |= 1;
            if (current(KeyCode.LeftControl) || current(KeyCode.RightControl)) held |= 2;
            if (current(KeyCode.LeftAlt) || current(KeyCode.RightAlt)) held |= 4;
            if (current(KeyCode.LeftCommand) || current(KeyCode.RightCommand) ||
                current(KeyCode.LeftWindows) || current(KeyCode.RightWindows)) held |= 8;
            // Exact equality means an extra modifier blocks the match. For Ctrl+F3, required is 2,
            // and holding Ctrl+Shift gives held = 3, so the match fails.
            return held == required;
        }

        internal static bool Pressed(KeyboardShortcut shortcut, Func<KeyCode, bool> pressed,
                                     Func<KeyCode, bool> current)
        {
            // The main key must go down this frame, so holding it down does not repeat the action.
            if (shortcut.MainKey == KeyCode.None || !pressed(shortcut.MainKey)) return false;
            // A main key that is a modifier adds its group, so it must also appear in the held
            // mask.
            int required = Group(shortcut.MainKey);
            foreach (KeyCode key in shortcut.Modifiers)
            {
                int group = Group(key);
                if (group == 0)
                {
                    if (current(key)) continue;
                    return false;
                }
                required |= group;
            }
            int held = 0;
            if (current(KeyCode.LeftShift) || current(KeyCode.RightShift)) held |= 1;
            if (current(KeyCode.LeftControl) || current(KeyCode.RightControl)) held |= 2;
            if (current(KeyCode.LeftAlt) || current(KeyCode.RightAlt)) held |= 4;
            if (current(KeyCode.LeftCommand) || current(KeyCode.RightCommand) ||
                current(KeyCode.LeftWindows) || current(KeyCode.RightWindows)) held |= 8;
            return held == required;
        }

        /// <summary>
        /// Bits are Shift 1, Control 2, Alt 4 and Command or Windows 8. Any other key returns 0.
        /// </summary>
        internal static int Group(KeyCode key)
        {
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift) return 1;
            if (key == KeyCode.LeftControl || key == KeyCode.RightControl) return 2;
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt) return 4;
            if (key == KeyCode.LeftCommand || key == KeyCode.RightCommand ||
                key == KeyCode.LeftWindows || key == KeyCode.RightWindows) return 8;
            return 0;
        }

        private static void MoveDefault(ConfigEntry<KeyboardShortcut> entry, KeyCode previous, KeyCode next,
            params KeyCode[] modifiers)
        {
            // Only a binding still on the old default main key is moved.
            if (entry.Value.MainKey != previous) return;
            // Returns on the first modifier, so any binding that has modifiers is left as it is.
            foreach (KeyCode modifier in entry.Value.Modifiers) return;
            entry.Value = new KeyboardShortcut(next, modifiers);
        }

        internal static void Migrate(ConfigFile config, ConfigEntry<KeyboardShortcut> menu,
            ConfigEntry<KeyboardShortcut> route, ConfigEntry<KeyboardShortcut> center,
            ConfigEntry<KeyboardShortcut> orbit)
        {
            var version = config.Bind("Controls", "LayoutVersion", 0, Loc.Config(
                "Перенос старых стандартных клавиш. Облёт с F5 переносится на Ctrl+F3 из-за панели отладки игры.",
                "Migrates old default shortcuts. Orbit on F5 moves to Ctrl+F3 to avoid the native debug panel."));
            // Version 2 is the current layout, so configs already at 2 are not touched.
            if (version.Value >= 2) return;
            bool saveEach = config.SaveOnConfigSet;
            // Automatic saving is paused so the assignments below are written by the single Save
            // call. The finally block restores the setting even if an assignment throws.
            config.SaveOnConfigSet = false;
            try
            {
                // Old defaults move only for configs from before version 1. A version-1 config
                // gets only the orbit change below.
                if (version.Value < 1)
                {
                    MoveDefault(menu, KeyCode.F7, KeyCode.F11);
                    MoveDefault(route, KeyCode.F6, KeyCode.F3, KeyCode.LeftShift);
                    MoveDefault(center, KeyCode.F8, KeyCode.F4, KeyCode.LeftShift);
                    MoveDefault(orbit, KeyCode.F9, KeyCode.F3, KeyCode.LeftControl);
                }
                // Unlike MoveDefault, this moves any orbit binding on F5, whatever its modifiers.
                if (orbit.Value.MainKey == KeyCode.F5)
                    orbit.Value = new KeyboardShortcut(KeyCode.F3, KeyCode.LeftControl);
                version.Value = 2;
                config.Save();
            }
            finally
            {
                config.SaveOnConfigSet = saveEach;
            }
        }
    }
}
