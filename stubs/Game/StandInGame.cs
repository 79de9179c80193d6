// Stand-in for the game's own start-up and scene flow, as the host drives it: Boot brings up the
// persistent systems (localization, console, cosmetics/assets) and the main menu; StartRun loads
// the run scene, whose CL_GameManager builds the world, player and hazards over a few frames;
// Leave goes back to the main menu. It also gives the host the player's own inputs that have no
// key in the stand-in: the console, the game mode's cheat rule and the language setting.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class StandInGame
{
    public const string MenuScene = "Main-Menu";
    public const string RunScene = "Game-Main";

    static GameObject systems;

    /// <summary>Starts the game on its main menu. Safe to call again after the engine was reset.</summary>
    public static void Boot()
    {
        ResetStatics();
        systems = new GameObject("GameSystems");
        Object.DontDestroyOnLoad(systems);
        systems.AddComponent<CL_LocalizationManager>();
        systems.AddComponent<CommandConsole>();
        StandInCatalog.Reset();
        StandInCatalog.Populate();
        LoadMenu();
    }

    static void ResetStatics()
    {
        CL_GameManager.gMan = null;
        CL_GameManager.gamemode = new M_Gamemode();
        CL_GameManager.showCursor = true;
        CL_GameManager.loading = false;
        CL_SaveManager.loadSessionSaveOnLoad = false;
        CommandConsole.instance = null;
        CommandConsole.cheatsEnabled = false;
        FXManager.fxMan = null;
        FXManager.noFog = false;
        WorldLoader.ResetStatics();
        ENT_Player.playerObject = null;
        DEN_DeathFloor.instance = null;
        DEN_DeathwallManager.walls.Clear();
        CL_UIManager.instance = null;
        CL_LocalizationManager.instance = null;
        CL_LocalizationManager.savedLanguage = "english";
        Time.timeScale = 1f;
    }

    static void LoadMenu()
    {
        CL_GameManager.loading = false;
        Time.timeScale = 1f;
        SceneManager.LoadScene(MenuScene);
        new GameObject("MenuManager").AddComponent<MenuManager>();
    }

    /// <summary>Starts a new run; a seed other than null/"0" is the player's custom seed.</summary>
    public static void StartRun(string seed = null)
    {
        if (systems == null) Boot();
        WorldLoader.SetPresetSeed(seed);
        Restart();
    }

    /// <summary>Loads the run scene afresh with the current preset seed.</summary>
    internal static void Restart()
    {
        Time.timeScale = 1f;
        CommandConsole.cheatsEnabled = false;
        CL_GameManager.loading = true;
        SceneManager.LoadScene(RunScene);
        new GameObject("GameManager").AddComponent<CL_GameManager>();
    }

    /// <summary>Back to the main menu.</summary>
    public static void Leave()
    {
        if (systems == null) { Boot(); return; }
        LoadMenu();
    }

    /// <summary>Whether the current game mode lets the console's cheats be used.</summary>
    public static void SetCheatsAllowed(bool allowed)
    {
        if (CL_GameManager.gamemode == null) CL_GameManager.gamemode = new M_Gamemode();
        CL_GameManager.gamemode.allowCheats = allowed;
        if (!allowed) CommandConsole.cheatsEnabled = false;
    }

    /// <summary>Opens or closes the game's console.</summary>
    public static void ShowConsole(bool visible)
    {
        if (CommandConsole.instance != null) CommandConsole.instance.SetVisible(visible);
    }

    /// <summary>Types a line into the game's console; returns what the console printed for it.</summary>
    public static string Console(string line)
    {
        CommandConsole console = CommandConsole.instance;
        if (console == null) return "";
        int before = console.lines.Count;
        console.ExecuteCommand(line, true);
        return string.Join("\n", console.lines.GetRange(before, console.lines.Count - before));
    }

    /// <summary>The player's language choice in the game's settings.</summary>
    public static void SetGameLanguage(string language)
    {
        if (CL_LocalizationManager.instance != null) CL_LocalizationManager.instance.LoadLocalization(language, true);
        else CL_LocalizationManager.savedLanguage = language;
    }
}
