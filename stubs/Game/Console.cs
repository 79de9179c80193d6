// Stand-in for the game's developer console (CommandConsole): a persistent object that parses a
// command line and acts on the world: cheats (refused when the game mode disallows them),
// freecam (brings the run's DebugCameraController up or down through its ToggleActive),
// godmode, noclip and infinitestamina (all need cheats). Lines it prints are kept and logged.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CommandConsole : MonoBehaviour
{
    public static CommandConsole instance;
    public static bool cheatsEnabled;
    static bool visible;

    public readonly List<string> lines = new List<string>();
    readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    public static bool IsConsoleVisible() { return instance != null && visible; }

    void Awake()
    {
        instance = this;
        commands["cheats"] = Cheats;
        commands["freecam"] = Freecam;
        commands["godmode"] = a => WithPlayer(a, true, (p, args) =>
        {
            p.SetGodMode(ENT_Player.ParseSwitch(args, p.GetGodMode()));
            Log("Godmode " + (p.GetGodMode() ? "enabled" : "disabled"));
        });
        commands["noclip"] = a => WithPlayer(a, true, (p, args) => p.Noclip(args));
        commands["infinitestamina"] = a => WithPlayer(a, true, (p, args) => p.InfiniteStaminaCommand(args));
        commands["help"] = a => Log("Commands: " + string.Join(", ", commands.Keys));
    }

    void OnDestroy() { if (instance == this) { instance = null; visible = false; } }

    /// <summary>Opens or closes the console (the host's backquote key).</summary>
    public void SetVisible(bool value)
    {
        visible = value;
        CL_GameManager.showCursor = value || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused;
    }

    public void Log(string line)
    {
        lines.Add(line);
        Debug.Log("[Console] " + line);
    }

    public void ExecuteCommand(string line, bool echo)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        if (echo) Log("> " + line);
        string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        Action<string[]> command;
        if (!commands.TryGetValue(parts[0], out command)) { Log("Unknown command: " + parts[0]); return; }
        string[] args = new string[parts.Length - 1];
        Array.Copy(parts, 1, args, 0, args.Length);
        command(args);
    }

    void Cheats(string[] args)
    {
        bool on = ENT_Player.ParseSwitch(args, cheatsEnabled);
        if (on && (CL_GameManager.gamemode == null || !CL_GameManager.gamemode.allowCheats))
        {
            Log("Cheats are not allowed in this game mode.");
            return;
        }
        cheatsEnabled = on;
        Log("Cheats " + (on ? "enabled. Statistics are disabled for this run." : "disabled"));
    }

    bool RequireCheats()
    {
        if (cheatsEnabled) return true;
        Log("Cheats must be enabled first (cheats true).");
        return false;
    }

    void WithPlayer(string[] args, bool needsCheats, Action<ENT_Player, string[]> act)
    {
        if (needsCheats && !RequireCheats()) return;
        var p = ENT_Player.playerObject;
        if (p == null || CL_GameManager.IsLoading()) { Log("No player in this scene."); return; }
        act(p, args);
    }

    void Freecam(string[] args)
    {
        if (!RequireCheats()) return;
        var gm = CL_GameManager.gMan;
        if (gm == null || CL_GameManager.IsLoading() || ENT_Player.playerObject == null || gm.debugCamera == null)
        {
            Log("Freecam is only available in a run.");
            return;
        }
        bool on = ENT_Player.ParseSwitch(args, gm.freecam);
        if (on != gm.debugCamera.IsActive) gm.debugCamera.ToggleActive();
        Log("Freecam " + (gm.freecam ? "enabled" : "disabled"));
    }
}
