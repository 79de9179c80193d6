// Stand-in for the game's run manager (CL_GameManager) and the small game-wide holders around it:
// the game mode (M_Gamemode), the session-save switch (CL_SaveManager) and the world-offset event
// (DarkMachineFunctions). A plain world written from the plug-in's callers: a run is built over a
// few frames (loading), can be paused, and shifts the whole world down when the player climbs high,
// keeping the total so corrected positions stay stable.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A game mode: its name, its leaderboard affix and whether the console's cheats are allowed.</summary>
public class M_Gamemode
{
    public string gamemodeName = "Campaign";
    public bool allowCheats = true;
    public bool hardmode;
    public string leaderboardAffix = "";
    /// <summary>The mode this one is a variant of (null: it is a base mode).</summary>
    public M_Gamemode baseGamemode;

    public string GetGamemodeName(bool withVariant)
    {
        return withVariant && hardmode ? gamemodeName + " (Hard)" : gamemodeName;
    }
    public string GetLeaderboardSettingAffix() { return leaderboardAffix + (hardmode ? "_hardmode" : ""); }
}

/// <summary>Save switches of the game: set when the player continues a saved session.</summary>
public static class CL_SaveManager
{
    public static bool loadSessionSaveOnLoad;
}

/// <summary>The game's world-offset hook: invoked with the (negative) amount the world was just moved up by.</summary>
public static class DarkMachineFunctions
{
    public static Action<float> offsetAction;
}

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode = new M_Gamemode();
    public static bool showCursor = true;
    internal static bool loading;

    public bool freecam;
    public bool isPaused;
    public bool canPause = true;
    public GameObject pauseMenu;
    /// <summary>How far the world has been shifted down in total; GetCorrectedPosition adds it back.</summary>
    public float worldOffset;
    /// <summary>Above this height the world is moved down by offsetDistance.</summary>
    public float offsetHeight = 150f;
    public float offsetDistance = 120f;
    public DebugCameraController debugCamera;
    public Transform levelRoot;

    public static bool IsInGame() { return gMan != null; }
    public static bool IsLoading() { return loading; }
    public static bool IsHardmode() { return gamemode != null && gamemode.hardmode; }
    public static M_Gamemode GetBaseGamemode()
    {
        if (gamemode == null) return null;
        return gamemode.baseGamemode ?? gamemode;
    }

    void Awake()
    {
        gMan = this;
        pauseMenu = new GameObject("PauseMenu");
        pauseMenu.transform.SetParent(transform, false);
        pauseMenu.SetActive(false);
    }

    void Start() { StartCoroutine(BuildRun()); }

    void OnDestroy()
    {
        if (gMan == this) gMan = null;
        if (isPaused) Time.timeScale = 1f;
    }

    /// <summary>Builds the run over a few frames; IsLoading stays true until the player stands in it.</summary>
    IEnumerator BuildRun()
    {
        loading = true;
        showCursor = false;
        new GameObject("FXManager").AddComponent<FXManager>();
        CL_UIManager.Build();
        yield return null;
        var root = new GameObject("World");
        levelRoot = root.transform;
        var loader = new GameObject("WorldLoader").AddComponent<WorldLoader>();
        loader.levelRoot = levelRoot;
        loader.Initialize();
        while (!WorldLoader.isLoaded) yield return null;
        M_Level first = loader.currentBranch.levelTracker[0].GetLevel();
        ENT_Player.Spawn(first.GetSpawnPosition(), first.transform.rotation);
        DEN_DeathFloor.Build(first.GetSpawnPosition().y - 25f);
        new GameObject("DeathwallManager").AddComponent<DEN_DeathwallManager>();
        debugCamera = DebugCameraController.Build();
        StandInCatalog.BuildRunExtras(levelRoot, ENT_Player.playerObject);
        yield return null;
        loading = false;
    }

    void Update()
    {
        if (loading) return;
        ENT_Player player = ENT_Player.playerObject;
        if (player != null && player.transform.position.y > offsetHeight) OffsetWorld(offsetDistance);
    }

    /// <summary>Moves everything of the run down by distance and tells listeners (amount = -distance).</summary>
    void OffsetWorld(float distance)
    {
        Vector3 shift = Vector3.down * distance;
        worldOffset += distance;
        var moved = new List<Transform>();
        if (levelRoot != null) moved.Add(levelRoot);
        if (ENT_Player.playerObject != null) moved.Add(ENT_Player.playerObject.transform);
        if (DEN_DeathFloor.instance != null) moved.Add(DEN_DeathFloor.instance.transform);
        if (debugCamera != null) moved.Add(debugCamera.transform);
        foreach (Transform t in moved) t.position += shift;
        if (WorldLoader.instance != null) WorldLoader.instance.OffsetBounds(-distance);
        if (FXManager.fxMan != null) FXManager.fxMan.corruptionHeight -= distance;
        Debug.Log("World offset: moved down by " + distance + " (total " + worldOffset + ")");
        if (DarkMachineFunctions.offsetAction != null) DarkMachineFunctions.offsetAction(-distance);
    }

    public void Pause()
    {
        if (isPaused || !canPause) return;
        isPaused = true;
        Time.timeScale = 0f;
        if (pauseMenu != null) pauseMenu.SetActive(true);
        showCursor = true;
    }

    public void UnPause()
    {
        if (!isPaused) return;
        isPaused = false;
        Time.timeScale = 1f;
        if (pauseMenu != null) pauseMenu.SetActive(false);
        showCursor = false;
    }

    public Vector3 GetCorrectedPosition(Vector3 position) { return position + Vector3.up * worldOffset; }

    public float GetPlayerCorrectedHeight()
    {
        ENT_Player player = ENT_Player.playerObject;
        return player == null ? 0f : GetCorrectedPosition(player.transform.position).y;
    }

    /// <summary>Starts a new run with the same preset seed.</summary>
    public void RestartScene() { StandInGame.Restart(); }
}
