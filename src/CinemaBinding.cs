/*
 * Holds one configurable shortcut: its id, localized name, config entry and default, plus flags
 * for required and mouse-wheel bindings.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace WhiteKnuckle.Cinema;

internal sealed class CinemaBinding
{
    internal readonly string Id;
    internal readonly LocalizedText Name;
    internal readonly ConfigEntry<KeyboardShortcut> Entry;
    internal readonly KeyboardShortcut Default;
    internal readonly bool Required;
    internal readonly bool Wheel;
    internal CinemaBinding(string id, LocalizedText name, ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut standard, bool required = false, bool wheel = false)
    {
        Id = id;
        Name = name;
        Entry = entry;
        Default = standard;
        Required = required;
        Wheel = wheel;
    }
}
