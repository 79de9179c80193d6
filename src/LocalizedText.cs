/*
 * Holds Russian and English forms of one string and picks one each time it is converted, according
 * to CinemaLanguage.Russian as last set by Select. Arguments are formatted with the culture of the
 * chosen language. Loc creates these values; Config returns the fixed "English / Russian" pair.
 */
using System;
using System.Globalization;

namespace WhiteKnuckle.Cinema;

/// <summary>Small direct localization for this mod (no translation services or dictionaries).</summary>
internal struct LocalizedText
{
    readonly string russian,english;
    readonly object[] arguments;
    internal LocalizedText(string ru,string en,object[] args=null){russian=ru;english=en;arguments=args;}
    internal string Bilingual=>english+" / "+russian;
    public override string ToString()
    {
        string text=CinemaLanguage.Russian?russian:english;
        text=text??"";
        // Formatting happens only when arguments exist, so braces in plain text are returned
        // unchanged.
        return arguments!=null&&arguments.Length>0?string.Format(CinemaLanguage.Culture,text,arguments):text;
    }
    /// <summary>
    /// The text is chosen at conversion time, so a stored string keeps the language of that moment.
    /// </summary>
    public static implicit operator string(LocalizedText text)
    {
        return text.ToString();
    }
}
static class CinemaLanguage
{
    static readonly CultureInfo ru=CultureInfo.GetCultureInfo("ru-RU");
    static readonly CultureInfo en=CultureInfo.GetCultureInfo("en-US");
    internal static bool Russian{get;private set;}
    internal static CultureInfo Culture=>Russian?ru:en;
    internal static void Select(string language)
    {
        // Null becomes empty and therefore selects English.
        string value=(language??"").Trim();
        // For example "RU", "ru_RU", "Russian" and "русский" select Russian; any other value
        // selects English.
        Russian=value.Equals("ru",StringComparison.OrdinalIgnoreCase)||
            value.Equals("russian",StringComparison.OrdinalIgnoreCase)||
            value.Equals("русский",StringComparison.OrdinalIgnoreCase)||
            value.StartsWith("ru-",StringComparison.OrdinalIgnoreCase)||
            value.StartsWith("ru_",StringComparison.OrdinalIgnoreCase);
    }
}
static class Loc
{
    internal static LocalizedText Text(string ru,string en)=>new LocalizedText(ru,en,null);
    internal static LocalizedText Text(string ru,string en,params object[] arguments)=>new LocalizedText(ru,en,arguments);
    internal static string Config(string ru,string en)=>new LocalizedText(ru,en,null).Bilingual;
}
