/*
 * A BepInEx plugin that turns the game into a filming tool. Awake binds the configuration entries
 * and builds each feature object with a back reference to the plugin. OnEnable publishes the
 * static Instance, installs the Harmony patches and subscribes to the world-offset event. Update,
 * LateUpdate and OnGUI then drive the feature objects every frame inside Guard, so one exception
 * stops takes and shows a status instead of breaking later frames. Scene changes, disabling and
 * destruction run through ResetSession and Shutdown to undo what the features changed. The two
 * patch classes at the end point FXManager lighting at the freecam and wrap its light rendering
 * with scene-light overrides.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema;

[BepInPlugin(Id, "WK Cinema", Version)]
[DefaultExecutionOrder(950)]
public sealed class CinemaPlugin : BaseUnityPlugin
{
    public const string Id = "melrator.whiteknuckle.cinema";
    public const string Version = "0.2.31";

    /// <summary>
    /// Assigned in OnEnable before patching. Shutdown clears it only while it still points at this
    /// plugin. The static patches below read the plugin through it.
    /// </summary>
    internal static CinemaPlugin Instance;
    internal ConfigEntry<KeyboardShortcut> MenuKey, FreecamKey, RoutePointKey,
        RoutePlayKey, OrbitCenterKey, OrbitPlayKey;
    internal ConfigEntry<float> RouteDuration, StartDelay, OrbitRadius, OrbitHeight,
        OrbitSpeed, OrbitStartAngle, LookSmoothing, FrameRed, FrameGreen, FrameBlue, FrameOpacity;
    internal ConfigEntry<bool> ShortsFrame, OrbitClockwise, OrbitLoop, HideCrosshair;
    internal CinemaMenu Menu;
    internal CameraRoute Route;
    internal CameraOrbit Orbit;
    internal WorldSession Session;
    internal CinemaFilmingOptions Filming;
    internal PortraitHands Portrait;
    internal PortraitHud PortraitHud;
    internal CinemaBindings Bindings;
    internal CinemaLights Lights;
    internal CinemaSceneLights SceneLights;
    internal CinemaLightingStore LightingStore;
    internal CinemaGoo Goo;
    internal CinemaBlackout Blackout;
    internal CinemaAmbientAudio AmbientAudio;
    internal CinemaLens Lenses;
    internal CinemaZoomWheel Wheel;
    /// <summary>
    /// Created with the object itself, so these two exist even if Awake never ran. The other
    /// features stay null until Awake, which is why Shutdown null-checks them.
    /// </summary>
    internal readonly CinemaGlovePreview Gloves = new CinemaGlovePreview();
    internal readonly CameraTools CameraTools = new CameraTools();
    /// <summary>
    /// Message text and its real-time expiry, written together by the Status setter.
    /// </summary>
    LocalizedText status;
    float statusUntil;
    // Prevents the same key press from starting a take in the game.
    internal bool BlockCameraFrame;
    /// <summary>
    /// Set only as the last step of Awake. If any binding or constructor there throws, it stays
    /// false and the frame callbacks do nothing.
    /// </summary>
    bool initialized;
    /// <summary>
    /// True only when EnsureFreecam itself switched freecam on. Shutdown issues "freecam false"
    /// only then, so a freecam turned on by hand is left as it is.
    /// </summary>
    bool ownsFreecam;
    /// <summary>
    /// Non-null means OnEnable connected successfully. Update, LateUpdate and Shutdown use it as
    /// the connected flag, and Shutdown sets it back to null.
    /// </summary>
    Harmony harmony;
    /// <summary>
    /// Handle of the scene seen last frame. Update compares it with the active scene to detect a
    /// scene change.
    /// </summary>
    int scene;

    // Harmony patches are static, so route them through the singleton.
    internal void LogLighting(string message) => Logger.LogInfo(message);
    internal void LogCamera(string message) => Logger.LogInfo(message);

    internal LocalizedText Status
    {
        get => status;
        // Each assignment restarts a 6-second window on the unscaled clock, so a paused game with
        // timeScale 0 still lets the message expire.
        set { status = value; statusUntil = Time.realtimeSinceStartup + 6f; }
    }
    internal bool StatusVisible => Time.realtimeSinceStartup < statusUntil
        && !string.IsNullOrEmpty(status.ToString());
    public static bool MenuOpen => Instance != null && Instance.Menu != null && Instance.Menu.Visible;
    internal bool Automated => Route.Playing || Orbit.Playing;
    /// <summary>
    /// Any one of these conditions holds the take. A missing game manager counts as not paused.
    /// </summary>
    internal bool HoldTake => Menu.Visible || CompanionMenus.AnyOpen || !Application.isFocused
        || CommandConsole.IsConsoleVisible() || (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused);
    /// <summary>
    /// Prefers the freecam, then the player's camera, then Camera.main. Unity's object truth test
    /// treats a destroyed freecam as absent.
    /// </summary>
    internal static Camera ViewCamera
    {
        get
        {
            Camera free = CameraTools.FreeCamera;
            if (free) return free;
            ENT_Player player = ENT_Player.playerObject;
            return player != null && player.cam != null ? player.cam : Camera.main;
        }
    }

    void Awake()
	{
		Gloves.Bind(Config);
		GameLanguage.Refresh(true);
        // The defaults share keys through modifiers: F3 alone toggles freecam, Shift+F3 plays the
        // path, Ctrl+F3 plays the orbit. F4 adds a path point and Shift+F4 sets the orbit center.
        MenuKey = Key("Menu", KeyCode.F11,
            Loc.Text("Меню съёмки", "Filming menu"));
        FreecamKey = Key("Freecam", KeyCode.F3,
            Loc.Text("Переключить игрока / свободную камеру", "Switch player / free camera"));
        RoutePointKey = Key("RouteAdd", KeyCode.F4,
            Loc.Text("Добавить точку маршрута", "Add a path point"));
        RoutePlayKey = Key("RoutePlay", KeyCode.F3,
            Loc.Text("Запустить / остановить маршрут", "Start / stop path"), KeyCode.LeftShift);
        OrbitCenterKey = Key("OrbitCenter", KeyCode.F4,
            Loc.Text("Центр облёта в точке под взглядом", "Set orbit center under crosshair"), KeyCode.LeftShift);
        OrbitPlayKey = Key("OrbitPlay", KeyCode.F3,
            Loc.Text("Запустить / остановить облёт", "Start / stop orbit"), KeyCode.LeftControl);
		// The old key entry keeps its config slot but is forced to None on every start. The 9:16
		// guide is the bool Camera/ShortsGuide bound below.
		Config.Bind("Controls", "ShortsGuide", new KeyboardShortcut(KeyCode.None),
            Loc.Config("Не используется: разметка 9:16 переключается в меню камеры.",
            "Unused: toggle the 9:16 guide in the camera menu."))
            .Value = new KeyboardShortcut(KeyCode.None);
        // Runs after the shortcut entries are bound, so the startup status below already shows the
        // migrated keys.
        CinemaShortcuts.Migrate(Config, MenuKey, RoutePlayKey, OrbitCenterKey, OrbitPlayKey);
        Status = Loc.Text("{0} — меню съёмки. {1} — игрок / фрикам.",
            "{0} — filming menu. {1} — player / freecam.",
            MenuKey.Value, FreecamKey.Value);
        RouteDuration = Number("Route", "DurationSeconds", 8f, 1f, 600f,
            Loc.Text("Длительность маршрута", "Path duration"));
        StartDelay = Number("Camera", "StartDelaySeconds", 2f, 0f, 30f,
            Loc.Text("Задержка перед дублем для маршрута и облёта, секунды. 0 — без задержки.",
            "Delay before path and orbit takes, seconds. 0 starts immediately."));
        LookSmoothing = Number("Camera", "LookSmoothingSeconds", 0f, 0f, 2f,
            Loc.Text("Сглаживание поворота, секунды. 0 — прямой отклик мыши.",
            "Look smoothing, seconds. 0 means direct mouse response."));
        OrbitRadius = Number("Orbit", "Radius", 5f, 0.25f, 10000f,
            Loc.Text("Радиус горизонтального круга", "Horizontal orbit radius"));
        OrbitHeight = Number("Orbit", "Height", 1f, -10000f, 10000f,
            Loc.Text("Высота камеры над центром (может быть отрицательной)",
                     "Camera height above center (can be negative)"));
        OrbitSpeed = Number("Orbit", "SpeedDegreesPerSecond", 20f, 0.1f, 180f,
            Loc.Text("Угловая скорость, градусов в секунду", "Angular speed, degrees per second"));
        OrbitStartAngle = Number("Orbit", "StartAngle", 0f, 0f, 360f,
            Loc.Text("Начальный угол круга, в градусах", "Orbit start angle, degrees"));
		OrbitClockwise = Config.Bind("Orbit", "Clockwise", true,
            Loc.Config("По часовой стрелке, если смотреть сверху", "Clockwise when viewed from above"));
		OrbitLoop = Config.Bind("Orbit", "Loop", true,
            Loc.Config("Повторять круги до остановки", "Repeat orbits until stopped"));
		// The frame colour entries have no range. OnGUI passes them through MaskValue instead.
		FrameRed = Config.Bind("Frame", "Red", .25f,
            Loc.Config("Красный цвет боковых зон", "Frame mask red"));
		FrameGreen = Config.Bind("Frame", "Green", .25f,
            Loc.Config("Зелёный цвет боковых зон", "Frame mask green"));
		FrameBlue = Config.Bind("Frame", "Blue", .25f,
            Loc.Config("Синий цвет боковых зон", "Frame mask blue"));
		FrameOpacity = Config.Bind("Frame", "Opacity", .65f,
            Loc.Config("Непрозрачность боковых зон", "Frame mask opacity"));
		ShortsFrame = Config.Bind("Camera", "ShortsGuide", false,
            Loc.Config("Разметка 9:16 во фрикаме", "9:16 guide in freecam"));
		HideCrosshair = Config.Bind("Camera", "HideCrosshair", true,
            Loc.Config("Скрыть прицел во фрикаме", "Hide crosshair in freecam"));
		// The features are built only after every entry is bound, so any entry they read in their
		// constructors already exists.
		Filming = new CinemaFilmingOptions(this);
        Route = new CameraRoute(this);
        Orbit = new CameraOrbit(this);
        Menu = new CinemaMenu(this);
        Session = new WorldSession(this);
        Portrait = new PortraitHands(this);
        PortraitHud = new PortraitHud(this);
        Lights = new CinemaLights(this);
        Lenses = new CinemaLens(this);
        Bindings = new CinemaBindings(this);
        Wheel = new CinemaZoomWheel(this);
        SceneLights = new CinemaSceneLights(this);
        LightingStore = new CinemaLightingStore(this);
        Goo = new CinemaGoo(this);
        Blackout = new CinemaBlackout(this);
        AmbientAudio = new CinemaAmbientAudio(this);
        // Records the starting scene so the first Update does not treat it as a scene change.
        scene = SceneManager.GetActiveScene().handle;
        initialized = true;
    }

    /// <summary>
    /// Binds a shortcut under Controls. The description is the bilingual text plus a suffix
    /// explaining modifiers and None.
    /// </summary>
    ConfigEntry<KeyboardShortcut> Key(string name, KeyCode key,
        LocalizedText description, params KeyCode[] modifiers)
    {
        // This "bilingual string" is one config-file comment, not a UI option.
        return Config.Bind("Controls", name, new KeyboardShortcut(key, modifiers),
            description.Bilingual + Loc.Config(". Можно задать сочетание, например F3 + LeftShift. None отключает клавишу.",
            ". Shortcuts support modifiers, e.g. F3 + LeftShift. None disables a shortcut."));
    }
    /// <summary>
    /// Binds a float limited to [min, max]. A stored value that is NaN or infinite is replaced by
    /// the default; for example, NaN in DurationSeconds becomes 8.
    /// </summary>
    ConfigEntry<float> Number(string section, string name, float value, float min, float max,
        LocalizedText description)
    {
        var entry = Config.Bind(section, name, value,
            new ConfigDescription(description.Bilingual, new AcceptableValueRange<float>(min, max)));
        if (!CameraMath.Finite(entry.Value)) entry.Value = value;
        return entry;
    }

    /// <summary>
    /// Unity calls this after Awake and again on every re-enable. The guard skips it when Awake
    /// failed or the plugin is already connected; Shutdown nulls harmony, so a later re-enable
    /// reconnects.
    /// </summary>
    void OnEnable()
    {
        if (!initialized || harmony != null) return;
        // Published before patching so the patches can find the plugin as soon as they are live.
        Instance = this;
        try
        {
            GameLanguage.Connect(Paths.ConfigPath, () => isActiveAndEnabled
                && Menu != null && (Menu.Visible || MainMenuLanguage.Visible),
                ex => Logger.LogError(ex));
            harmony = new Harmony(Id);
            // Applies every [HarmonyPatch] class in this assembly, including the two below. A
            // failing transpiler throws here and lands in the catch.
            harmony.PatchAll(typeof(CinemaPlugin).Assembly);
            DarkMachineFunctions.offsetAction += OffsetWorld;
            Lenses.Connect();
            Portrait.Connect();
            Blackout.Connect();
            Logger.LogInfo("WK Cinema " + Version + " loaded. " + MenuKey.Value
                + " opens the filming menu. F5-F10 have no default Cinema actions.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex);
            // Disabling triggers OnDisable and Shutdown. Because harmony may already be set, a
            // partial connection is undone there, including unpatching.
            enabled = false;
        }
    }

    void Update()
    {
        if (!initialized || harmony == null) return;
        // These restores run every connected frame, before Guard and before any early return
        // below.
        Blackout.Restore();
        Lenses.Restore();
        Portrait.Restore();
        PortraitHud.Restore();
        GameLanguage.Refresh(false);
        // Cleared at the start of every frame. The shortcut handlers below and StopTakes set it
        // again for the rest of this frame.
        BlockCameraFrame = false;
        Guard(() =>
        {
            int current = SceneManager.GetActiveScene().handle;
            if (scene != current)
            {
                Menu.Close(false);
                ResetSession();
                scene = current;
                // Clears the fields directly; the Status setter would start a new 6-second window.
                status = default;
                statusUntil = 0;
            }
            Gloves.Tick(Time.realtimeSinceStartup);

            Session.Tick();
            LightingStore.Tick();
            Goo.Tick();
            Lights.Tick();
            SceneLights.Tick();
            Blackout.Tick();
            // Sampled before Menu.Tick, so a key capture in progress when the frame starts still
            // gets CaptureTick and skips every shortcut this frame.
            bool capturing = Bindings.Capturing != null;
            Menu.Tick();
            if (capturing) { Bindings.CaptureTick(); return; }
            Wheel.Tick();
            // Shortcuts are ignored while the window is unfocused or the game console is open.
            if (!Application.isFocused || CommandConsole.IsConsoleVisible()) return;
            if (CinemaShortcuts.Pressed(MenuKey.Value))
            {
                BlockCameraFrame = true;
                if (Menu.Visible) Menu.Close(true);
                else if (!CompanionMenus.AnyOpen) Menu.Open();
                else Status = Loc.Text("Сначала закрой открытое меню другого мода.",
                    "Close the other mod's menu first.");
            }
            // The remaining shortcuts need a loaded run with no menu open. Freecam toggles even
            // while paused; the keys after the pause check do not.
            if (Menu.Visible || !CL_GameManager.IsInGame()
                || CL_GameManager.IsLoading() || CompanionMenus.AnyOpen) return;
            if (CinemaShortcuts.Pressed(FreecamKey.Value)) { BlockCameraFrame = true; ToggleFreecam(); }
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            Bindings.Hotkeys();
            if (CinemaShortcuts.Pressed(RoutePointKey.Value)) Route.Add();
            if (CinemaShortcuts.Pressed(RoutePlayKey.Value)) { BlockCameraFrame = true;
                if (Route.Playing) Route.Stop(); else Route.Play(); }
            if (CinemaShortcuts.Pressed(OrbitCenterKey.Value)) Orbit.CaptureLookedAt();
            if (CinemaShortcuts.Pressed(OrbitPlayKey.Value)) { BlockCameraFrame = true;
                if (Orbit.Playing) Orbit.Stop(); else Orbit.Play(); }
        });
    }

    /// <summary>
    /// LateUpdate runs after every Update of the frame, so path, orbit and lens changes are applied
    /// after the game's own per-frame updates.
    /// </summary>
    void LateUpdate()
    {
        if (!initialized || harmony == null) return;
        Guard(() =>
        {
            Filming.Tick();
            AmbientAudio.Tick();
            CameraTools.Tick();
            PortraitHud.Tick();
            // Outside a loaded run, takes are stopped and lenses cleared on every frame.
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading())
            {
                StopTakes();
                Lenses.Clear();
                return;
            }
            Route.Tick();
            Orbit.Tick();
            Lenses.Tick();
        });
    }

    void OnGUI()
    {
        if (!initialized) return;
        // The side mask shows while the menu is closed and either freecam has the 9:16 guide on or
        // PortraitHands asks for it.
        if (!Menu.Visible && ((CameraTools.Freecam && ShortsFrame.Value)
            || Portrait.DrawGuide))
            CameraTools.DrawFrame(new Color(MaskValue(FrameRed.Value), MaskValue(FrameGreen.Value),
                MaskValue(FrameBlue.Value), MaskValue(FrameOpacity.Value)));
        // The menu, the take countdown and the main-menu language button are mutually exclusive,
        // with the menu first. The wheel zoom draw is called in every case.
        if (Menu.Visible) Menu.Draw();
        else if (Automated) Menu.DrawTakeCountdown();
        else if (MainMenuLanguage.Visible && GameLanguage.OwnsButton) Menu.DrawMainMenuLanguage();
        Menu.DrawWheelZoom(Wheel);
    }

    /// <summary>
    /// Returns true only when a free camera exists after the call. Each failed precondition sets a
    /// status message and returns false.
    /// </summary>
    internal bool EnsureFreecam()
    {
        if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || ENT_Player.playerObject == null)
        {
            Status = Loc.Text("Сначала начни забег.", "Start a run first.");
            return false;
        }
        // An existing freecam is reused and only its lens settings are synced. ownsFreecam is not
        // changed.
        if (CameraTools.FreeCamera) { Lenses.SyncFreecam(); return true; }
        CommandConsole console = CommandConsole.instance;
        if (console == null)
        {
            Status = Loc.Text("Игровая камера пока недоступна.", "The game camera is not available yet.");
            return false;
        }
        if (CL_GameManager.gamemode == null || !CL_GameManager.gamemode.allowCheats)
        {
            Status = Loc.Text("В этом режиме игра запрещает фрикам и читы.",
                "The game blocks freecam and cheats in this mode.");
            return false;
        }
        // The cheat flag is read again after the command, because the game may refuse it.
        if (!CommandConsole.cheatsEnabled)
            console.ExecuteCommand("cheats true", false);
        if (!CommandConsole.cheatsEnabled)
        {
            Status = Loc.Text("Игра не разрешила включить читы для фрикама.",
                "The game did not enable the cheats required for freecam.");
            return false;
        }
        console.ExecuteCommand("freecam true", false);
        bool active = CameraTools.FreeCamera != null;
        if (active)
        {
            // Only a freecam started by this call is marked as owned.
            ownsFreecam = true;
            Lenses.SyncFreecam();
            return active;
        }
        Status = Loc.Text("Фрикам не включился. Проверь LogOutput.log.", "Freecam did not activate. Check LogOutput.log.");
        return active;
    }

    internal void ToggleFreecam()
    {
        // Wheel zoom, lens animations and takes are stopped before switching cameras in either
        // direction.
        Wheel.Clear();
        Lenses.StopAnimations();
        StopTakes();
        if (CameraTools.Freecam)
        {
            // Leaving freecam must not erase the player's remembered Cinema view.
            if (CommandConsole.instance != null) CommandConsole.instance.ExecuteCommand("freecam false", false);
            ownsFreecam = false;
            Status = Loc.Text("Управление игроком. Ракурс фрикама запомнен.",
                "Player control enabled. Freecam view remembered.");
        }
        else if (EnsureFreecam())
            Status = Loc.Text("Свободная камера включена. {0} — обратно к игроку.",
                "Free camera enabled. {0} — return to player.", FreecamKey.Value);
    }

    /// <summary>
    /// Sends all three commands regardless of current state. It reports success only if godmode and
    /// noclip both read back as on.
    /// </summary>
    internal void EnableFilmingCheats()
    {
        ENT_Player player = ENT_Player.playerObject;
        CommandConsole console = CommandConsole.instance;
        if (!CL_GameManager.IsInGame() || player == null || console == null)
        {
            Status = Loc.Text("Сначала начни забег.", "Start a run first.");
            return;
        }
        console.ExecuteCommand("cheats true", false);
        console.ExecuteCommand("godmode true", false);
        console.ExecuteCommand("noclip true", false);
        Status = player.GetGodMode() && player.noclip
            ? Loc.Text("Бессмертие и ноуклип включены. Игра отключает статистику для этого забега.",
                "Godmode and noclip enabled. The game disables statistics for this run.")
            : Loc.Text("Игра не включила все читы. Проверь доступность в этом режиме.",
                "Some cheats did not activate. Check availability in this game mode.");
    }

    internal void DisableNoclip()
    {
        ENT_Player player = ENT_Player.playerObject;
        if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || player == null)
        {
            Status = Loc.Text("Сначала начни забег.", "Start a run first.");
            return;
        }
        // Passes "false" as the command argument and then reads the flag back to report the real
        // result.
        if (player.noclip) player.Noclip(new[] { "false" });
        Status = player.noclip
            ? Loc.Text("Ноуклип не отключился.", "Noclip did not turn off.")
            : Loc.Text("Ноуклип отключён.", "Noclip disabled.");
    }

    /// <summary>
    /// Also sets BlockCameraFrame, so the key that stopped a take cannot start one in the game
    /// during the same frame.
    /// </summary>
    internal void StopTakes()
    {
        Route.Stop();
        Orbit.Stop();
        BlockCameraFrame = true;
    }

    internal void ResetCamera()
    {
        StopTakes();
        // Moves the freecam back to the player only if a freecam is active or could be started.
        if (EnsureFreecam()) FreecamMemory.ResetToPlayer();
    }

    /// <summary>
    /// Subscribed to the game's world-offset event. Stored positions are shifted by the same amount
    /// so they stay aligned with the moved world; a non-finite amount is ignored so it cannot
    /// spread NaN into them.
    /// </summary>
    void OffsetWorld(float amount)
    {
        if (!CameraMath.Finite(amount)) return;
        FreecamMemory.Offset(amount);
        Route.Offset(amount);
        Orbit.Offset(amount);
        Lights.Offset(amount);
    }

    /// <summary>
    /// Runs a frame step. On an exception it stops takes, stops lens animations and cancels the
    /// session, then shows a status and logs the error.
    /// </summary>
    internal void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex)
        {
            StopTakes();
            if (Lenses != null) Lenses.StopAnimations();
            if (Session != null) Session.Cancel(false);
            Status = Loc.Text("Действие остановлено. Подробности в LogOutput.log.",
                "Action stopped. See LogOutput.log for details.");
            Logger.LogError(ex);
        }
    }

    /// <summary>
    /// Undoes per-scene state. Key capture and takes are stopped before the path and orbit are
    /// cleared. ownsFreecam is dropped without sending any console command.
    /// </summary>
    void ResetSession()
    {
		Gloves.Reset();
        AmbientAudio.Clear();
        Blackout.Clear();
        LightingStore.Reset();
        Goo.Restore();
        Wheel.Clear();
        Lenses.Clear();
        SceneLights.Clear();
        Lights.Clear(false);
        Portrait.Clear();
        PortraitHud.Clear();
        Bindings.Cancel(false);
        StopTakes();
        Route.Clear();
        Orbit.Clear();
        CameraTools.Restore();
        FreecamMemory.Clear();
        ownsFreecam = false;
    }

    /// <summary>
    /// Clamps a colour channel to 0..1 and maps a non-finite value to 0.5. For example, 1.3 becomes
    /// 1 and NaN becomes 0.5.
    /// </summary>
    static float MaskValue(float value) => CameraMath.Finite(value) ? Mathf.Clamp01(value) : .5f;

    /// <summary>
    /// Disable and destroy both call Shutdown. After the first call, harmony is null, so a second
    /// call repeats only the null-checked cleanup at the top.
    /// </summary>
    void OnDisable() => Shutdown();
    void OnDestroy() => Shutdown();
    /// <summary>
    /// Saves the lighting store on quit, before any later teardown.
    /// </summary>
    void OnApplicationQuit()
    {
        if (LightingStore != null) LightingStore.Flush();
    }
    void Shutdown()
    {
        if (Menu != null) Menu.DisposeTheme();
        GameLanguage.Disconnect();
        if (Wheel != null) Wheel.Clear();
        if (Lenses != null) Lenses.Disconnect();
        if (LightingStore != null) LightingStore.Flush();
        if (Blackout != null) Blackout.Disconnect();
        if (AmbientAudio != null) AmbientAudio.Clear();
        if (Goo != null) Goo.Restore();
        if (Lights != null) Lights.Clear(false);
        if (SceneLights != null) SceneLights.Clear();
        if (Portrait != null) Portrait.Disconnect();
        if (PortraitHud != null) PortraitHud.Restore();
        // Everything below needs both a completed Awake and a successful OnEnable.
        if (!initialized || harmony == null) return;
        Session.Cancel(false);
        StopTakes();
        Menu.Close(true);
        CameraTools.RestoreSettings();
        // Turns freecam off only when this plugin started it and it is still active.
        if (ownsFreecam && CameraTools.Freecam && CommandConsole.instance != null)
            CommandConsole.instance.ExecuteCommand("freecam false", false);
        ResetSession();
        DarkMachineFunctions.offsetAction -= OffsetWorld;
        harmony.UnpatchSelf();
        harmony = null;
        if (Instance == this) Instance = null;
    }
}

/// <summary>
/// Changes FXManager.PreRender so its Camera.main equality test also accepts the active freecam.
/// </summary>
[HarmonyPatch(typeof(FXManager), nameof(FXManager.PreRender))]
static class FreecamLightingPatch
{
    /// <summary>
    /// The last camera and plugin logged. The switch is logged once per new freecam or plugin
    /// instance, not on every frame.
    /// </summary>
    static Camera loggedCamera;
    static CinemaPlugin loggedPlugin;

    /// <summary>
    /// Takes the same two operands as the replaced equality test. It returns true for the main
    /// camera, or for the live freecam while this plugin is active and enabled.
    /// </summary>
    internal static bool MatchesCamera(Camera camera, Camera main)
    {
        if (camera == main) return true;
        CinemaPlugin plugin = CinemaPlugin.Instance;
        if (plugin != null && plugin.isActiveAndEnabled && camera != null
            && CameraTools.Freecam && camera == CameraTools.FreeCamera)
        {
            // A private FXManager target keeps Forward+ lights coherent if the
            // game briefly exposes another main camera while freecam is active.
            if (loggedCamera != camera || loggedPlugin != plugin)
            {
                loggedCamera = camera;
                loggedPlugin = plugin;
                plugin.LogCamera("WK Cinema: native Forward+ lighting now uses the rendering freecam; renderFov="
                    + camera.fieldOfView + "; mainFov="
                    + (main == null ? "none" : main.fieldOfView.ToString()));
            }
            return true;
        }
        return false;
    }

    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        MethodInfo mainGetter = AccessTools.PropertyGetter(typeof(Camera), nameof(Camera.main));
        MethodInfo equals = AccessTools.Method(typeof(UnityEngine.Object), "op_Equality",
            new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Object) });
        MethodInfo matcher = AccessTools.Method(typeof(FreecamLightingPatch),
            nameof(MatchesCamera));
        int replacements = 0;
        // Starts at 1 so each instruction can be paired with the one before it. A match is a
        // Camera.main getter call directly followed by a UnityEngine.Object equality call, and
        // only that equality call is retargeted.
        for (int i = 1; i < code.Count; i++)
        {
            if (code[i - 1].opcode != OpCodes.Call || !Equals(code[i - 1].operand, mainGetter)
                || code[i].opcode != OpCodes.Call || !Equals(code[i].operand, equals))
                continue;
            code[i].operand = matcher;
            replacements++;
        }
        // Exactly one match is required. Any other count throws, which makes PatchAll fail in
        // OnEnable and disables the plugin.
        if (replacements != 1)
            throw new InvalidOperationException("WK Cinema: unsupported FXManager.PreRender camera gate; expected one Camera.main comparison.");
        return code;
    }
}

/// <summary>
/// Lets CinemaSceneLights adjust the lamp list while FXManager.FXLights renders, then puts the
/// adjustments back.
/// </summary>
[HarmonyPatch(typeof(FXManager), nameof(FXManager.FXLights))]
static class SceneLightRenderPatch
{
    /// <summary>
    /// Harmony fills the triple-underscore parameters from FXManager's fields of those names. The
    /// locked list is used when it is non-null. A null result from BeginRender clears the state so
    /// the finalizer does nothing.
    /// </summary>
    internal static void Prefix(out CinemaSceneLights __state, List<CL_Lamp> ___lights = null,
        List<CL_Lamp> ___lockedList = null)
    {
        CinemaPlugin plugin = CinemaPlugin.Instance;
        __state = plugin != null && plugin.isActiveAndEnabled ? plugin.SceneLights : null;
        if (__state != null && __state.BeginRender(___lockedList ?? ___lights) == null)
            __state = null;
    }

    /// <summary>
    /// Harmony runs the finalizer even when FXLights throws. Render changes are restored and the
    /// original exception, or null, is returned unchanged.
    /// </summary>
    internal static Exception Finalizer(Exception __exception, CinemaSceneLights __state)
    {
        if (__state != null) __state.RestoreRender();
        return __exception;
    }
}
