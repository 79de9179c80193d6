// Stands in for BepInEx 5's plug-in base: BaseUnityPlugin, [BepInPlugin] and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Folders BepInEx works in. The host sets ConfigPath before loading a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        /// <summary>The BepInEx folder: the parent of ConfigPath.</summary>
        public static string BepInExRootPath =>
            Path.GetDirectoryName(Path.GetFullPath(ConfigPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }
    }

    /// <summary>Base of every plug-in: its own config file and log source, both made on first use.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ConfigFile config;
        ManualLogSource logger;

        BepInPlugin Metadata =>
            (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");

        public ConfigFile Config => config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);

        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Stands in for BepInEx's plug-in loader; the host program does the loading here.</summary>
    public static class Chainloader { }
}
