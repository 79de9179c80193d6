// The start: plays the host's part (the stand-in game plus BepInEx's loader) for the plug-in.
// It boots the stand-in game on its main menu, loads CinemaPlugin the way BepInEx does (a
// persistent GameObject with the plug-in added), then reads commands, one a line, from stdin or
// from the file given as argument, and prints what a player would see.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WhiteKnuckle.Cinema;

static class Program
{
    static int logRead, urlsShown, errorsShown;
    static string handsSeen;

    static int Main(string[] args)
    {
        Engine.EchoLog = false;
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        StandInGame.Boot();
        GameObject manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<CinemaPlugin>();
        // What the hands' camera draws: each hand's place across the view (0..1), or hidden.
        Camera.onPreRender += c =>
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player != null && c == player.overlayCam)
                handsSeen = string.Join(", ", player.hands.Select(h => h.handModel.name + (h.handSprite.forceRenderingOff ? " hidden"
                    : $" at x {c.WorldToViewportPoint(h.handSprite.bounds.center).x:0.###}")));
        };
        Engine.Frame();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { if (!Run(line)) return 0; }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Console.WriteLine("Bad command: " + ex.Message);
            }
            foreach (string url in Application.OpenedUrls.Skip(urlsShown)) Console.WriteLine("Opened URL: " + url);
            urlsShown = Application.OpenedUrls.Count;
            // Exceptions thrown in a frame (the engine logs them and goes on).
            foreach (string error in Engine.Errors.Skip(errorsShown)) Console.WriteLine(error);
            errorsShown = Engine.Errors.Count;
        }
        Run("quit");
        return 0;
    }

    static bool Run(string line)
    {
        string[] word = line.Split(' ', 2);
        string rest = word.Length > 1 ? word[1].Trim() : "";
        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (word[0])
        {
            case "run":
                StandInGame.StartRun(rest.Length > 0 ? rest : null);
                for (int i = 0; i < 600 && (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()); i++) Engine.Frame();
                Engine.Frames(2);
                Console.WriteLine("In a run: seed " + WorldLoader.instance.startingSeed);
                break;
            case "leave": StandInGame.Leave(); Engine.Frame(); Console.WriteLine("Main menu."); break;
            case "frames": Engine.Frames(int.Parse(rest)); break;
            case "press": Engine.Press(rest.Split('+').Select(Key).ToArray()); Engine.Frame(); break;
            case "hold": Engine.Hold(Key(rest)); break;
            case "release": Engine.Release(Key(rest)); break;
            case "wheel": Engine.SetWheel(float.Parse(rest)); Engine.Frame(); break;
            case "mouse": Engine.SetMouseDelta(float.Parse(parts[0]), float.Parse(parts[1])); Engine.Frame(); break;
            case "click":
                if (parts.Length == 2 && (parts[0] == "button" || parts[0] == "toggle") && int.TryParse(parts[1], out int n) ? GuiHost.Click(parts[0], n) : GuiHost.Click(rest)) Engine.Frames(2);
                else Console.WriteLine("No control reads \"" + rest + "\".");
                break;
            case "type":
                if (GuiHost.Type(int.Parse(parts[0]), rest.Substring(parts[0].Length).Trim())) Engine.Frame();
                else Console.WriteLine("No text field #" + parts[0] + ".");
                break;
            case "slide":
                if (GuiHost.Slide(int.Parse(parts[0]), float.Parse(parts[1]))) Engine.Frame();
                else Console.WriteLine("No slider #" + parts[0] + ".");
                break;
            case "set": Set(parts[0], parts[1]); Engine.Frame(); break;
            case "console": Console.WriteLine(StandInGame.Console(rest)); Engine.Frame(); break;
            case "screen": Console.WriteLine(GuiHost.Dump()); break;
            case "status":
                CinemaPlugin plugin = CinemaPlugin.Instance;
                Console.WriteLine(plugin != null && plugin.StatusVisible ? plugin.Status.ToString() : "(no status)");
                if (CL_GameManager.gMan != null) Console.WriteLine(CL_GameManager.gMan.isPaused ? "Game paused." : "Game running.");
                // What the player carries and wears: the inventory, each hand's glove and colour, the saved hammer.
                if (Inventory.instance != null) Console.WriteLine("Inventory: " + (Inventory.instance.items.Count == 0 ? "empty" : string.Join(", ", Inventory.instance.items.Select(i => i.GetFullItemName()))));
                if (ENT_Player.playerObject != null) Console.WriteLine("Hands: " + string.Join(" / ", ENT_Player.playerObject.hands.Select(h => h.currentCosmetics.FirstOrDefault(c => c != null) is Cosmetic_HandItem g ? g.cosmeticInfo.cosmeticName + " colour " + (g.currentPaletteId + 1) : "bare"))
                    + "; hammer: " + (SettingsManager.settings?.cosmeticSaveData.GetCosmeticWithTag("hammer")?.id ?? "none"));
                break;
            case "camera":
                Camera view = CinemaPlugin.ViewCamera;
                if (view == null) { Console.WriteLine("No camera."); break; }
                Console.WriteLine($"{view.name}: position {view.transform.position}, rotation {view.transform.eulerAngles}, FOV {view.fieldOfView:0.##}, last render FOV {view.LastRenderFieldOfView:0.##}");
                if (ENT_Player.playerObject != null && view == ENT_Player.playerObject.cam && CL_UIManager.instance != null)
                    Console.WriteLine($"Last render: {handsSeen}; HUD meters at x {((RectTransform)CL_UIManager.instance.uiMeterLayoutRoot).anchorMin.x:0.###}");
                break;
            case "log":
                string log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                string[] lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                foreach (string l in lines.Skip(logRead)) Console.WriteLine(l);
                logRead = lines.Length;
                break;
            case "config": Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, CinemaPlugin.Id + ".cfg"))); break;
            case "quit": Engine.Quit(); Console.WriteLine("Quit."); return false;
            default: Console.WriteLine("Unknown command: " + word[0]); break;
        }
        return true;
    }

    /// <summary>
    /// What the host holds outside the plug-in: Steam's game language, the player's language in
    /// the game, the game mode's cheat rule, the companion mod's menu, the console, window focus.
    /// </summary>
    static void Set(string what, string value)
    {
        switch (what)
        {
            // The plug-in reads Steam at most once a second: a second passes, as if Steam had said so from the start.
            case "steam": Steamworks.SteamClient.IsValid = true; Steamworks.SteamApps.GameLanguage = value; Engine.Frames(60); break;
            case "gamelanguage": StandInGame.SetGameLanguage(value); break;
            case "cheats": StandInGame.SetCheatsAllowed(bool.Parse(value)); break;
            case "companion": MineKnuckle.MineKnucklePlugin.AnyMenuOpen = bool.Parse(value); break;
            case "console": StandInGame.ShowConsole(bool.Parse(value)); break;
            case "focus": Engine.SetFocus(bool.Parse(value)); break;
            default: Console.WriteLine("Unknown setting: " + what); break;
        }
    }

    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name.Trim(), true);
}
