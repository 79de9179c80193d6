// Stands in for Facepunch.Steamworks (v2): the Steam client state and the game language the host sets.
namespace Steamworks
{
    public static class SteamClient
    {
        /// <summary>Whether the Steam client is running and initialised. Set by the host; false by default.</summary>
        public static bool IsValid { get; set; }
    }

    public static class SteamApps
    {
        /// <summary>Steam's language for the game, e.g. "english" or "russian". Set by the host.</summary>
        public static string GameLanguage { get; set; } = "english";
    }
}

namespace Facepunch.Steamworks
{
    /// <summary>Keeps the namespace Facepunch.Steamworks in existence; two plug-in files import it and use nothing from it.</summary>
    public static class NamespaceMarker { }
}
