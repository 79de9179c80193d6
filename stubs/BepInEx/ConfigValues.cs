// Stands in for BepInEx 5's configuration value types (BepInEx.Configuration): ConfigDefinition,
// ConfigDescription, the acceptable-value checks and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        static void Check(string text, string name)
        {
            // BepInEx also refuses tabs, backslashes and single or double quotes in section and
            // key names; this check lets them through and refuses carriage returns instead.
            if (string.IsNullOrWhiteSpace(text) || text.Trim() != text || text.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0)
                throw new ArgumentException("Invalid config " + name + ": '" + text + "'", name);
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Comment text and optional acceptable values of a setting.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // BepInEx throws ArgumentNullException for a null description; this stub takes it as
            // empty text.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "# Acceptable ..." comment line written to the .cfg file.</summary>
        public abstract string ToDescriptionString();

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Values from MinValue to MaxValue; others are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must not be below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        // CompareTo orders NaN below every number, so NaN clamps to MinValue.
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);
    }

    /// <summary>One of a fixed list of values; anything else becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Text(x)));
    }

    /// <summary>A main key plus modifier keys; text form "F3 + LeftShift", "None" when unset.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // When mainKey is None but modifiers are given, BepInEx throws ArgumentException; this
            // stub keeps None and silently drops the modifiers.
            MainKey = mainKey;
            // No modifiers without a main key; None and repeats of a key are dropped.
            this.modifiers = mainKey == KeyCode.None || modifiers == null ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => (modifiers ?? new KeyCode[0]).ToArray();

        public string Serialize() => ToString();

        /// <summary>Parses "F3 + LeftShift"; empty, "None" or unknown key names give Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            var keys = new List<KeyCode>();
            // BepInEx splits on spaces, commas, semicolons and '|' as well as '+', matches key
            // names case-sensitively and logs an error before returning Empty. This stub splits
            // only on '+', ignores case and returns Empty without logging.
            foreach (string part in text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() =>
            string.Join(" + ", new[] { MainKey }.Concat(modifiers ?? new KeyCode[0]).Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other)
        {
            var mine = modifiers ?? new KeyCode[0];
            var theirs = other.modifiers ?? new KeyCode[0];
            return MainKey == other.MainKey && mine.Length == theirs.Length && mine.All(theirs.Contains);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => (int)MainKey ^ ((modifiers?.Length ?? 0) << 16);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
