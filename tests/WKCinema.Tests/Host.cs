using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WhiteKnuckle.Cinema;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WKCinema.Tests
{
    /// <summary>
    /// Loads the plug-in as the host does, in a fresh config folder and a fresh stand-in engine;
    /// Dispose quits, so the plug-in shuts down and Harmony unpatches.
    /// </summary>
    public class Host : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "wkcinema-" + Guid.NewGuid().ToString("N"));
        protected CinemaPlugin Plugin;

        public Host() : this(null) { }
        protected Host(string config)
        {
            Engine.Reset();
            Engine.EchoLog = false;
            Paths.ConfigPath = Path.Combine(Folder, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Load();
        }

        /// <summary>Boots the stand-in game and loads the plug-in as BepInEx does, on a manager object.</summary>
        protected void Load()
        {
            StandInGame.Boot();
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<CinemaPlugin>();
            Engine.Frame();
        }

        protected string ConfigFile => Path.Combine(Paths.ConfigPath, CinemaPlugin.Id + ".cfg");
        protected string LogText => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
        protected string Status => Plugin.StatusVisible ? Plugin.Status.ToString() : "";

        protected void StartRun(string seed = null)
        {
            StandInGame.StartRun(seed);
            for (int i = 0; i < 600 && (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()); i++) Engine.Frame();
            Engine.Frames(2);
        }
        protected void Press(params KeyCode[] keys) { Engine.Press(keys); Engine.Frame(); }
        protected void Click(string text)
        {
            Assert.True(GuiHost.Click(text), "no control reads " + text + "\n" + GuiHost.Dump());
            Engine.Frames(2);
        }
        protected void Type(int field, string text) { Assert.True(GuiHost.Type(field, text)); Engine.Frame(); }
        /// <summary>
        /// Clicks the button nearest the label with that text, the last one drawn before it or the
        /// first one after it, for buttons that carry no text of their own to find them by.
        /// </summary>
        protected void ClickButtonBy(string label, bool before)
        {
            var controls = GuiHost.Controls.ToList();
            int at = controls.FindIndex(c => c.Kind == "label" && c.Text == label);
            Assert.True(at >= 0, label + "\n" + GuiHost.Dump());
            GuiControl button = before ? controls.Take(at).Last(c => c.Kind == "button") : controls.Skip(at).First(c => c.Kind == "button");
            Assert.True(GuiHost.Click("button", button.Index));
            Engine.Frames(2);
        }

        public void Dispose()
        {
            Engine.Quit();
            Engine.Reset();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
