/*
 * Runs the filming mod under BepInEx. Awake binds the keys and numeric settings and builds the
 * route, orbit, menu and session helpers. Only after that does OnEnable connect the shared
 * language service, apply the Harmony patches and subscribe to the game's world-offset event.
 * Update handles a level change and then reads shortcuts in a fixed order of gates. LateUpdate
 * moves the camera tools and any running take, and OnGUI draws the menu or the 9:16 guide. Each
 * per-frame step runs inside Guard, and Shutdown, reached from OnDisable or OnDestroy, undoes the
 * hooks.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema
{
    [BepInPlugin(Id, "WK Cinema", Version)]
    [DefaultExecutionOrder(950)]
    public sealed class CinemaPlugin : BaseUnityPlugin
    {
        public const string Id = "melrator.whiteknuckle.cinema";
        public const string Version = "0.2.4";
        /// <summary>
        /// Set in OnEnable and cleared in Shutdown, but only while it still points at this
        /// component.
        /// </summary>
        internal static CinemaPlugin Instance;
        internal CinemaMenu Menu;
        internal CameraRoute Route;
        internal CameraOrbit Orbit;
        internal WorldSession Session;
        internal ConfigEntry<KeyboardShortcut> MenuKey, FreecamKey, RoutePointKey, RoutePlayKey, OrbitCenterKey, OrbitPlayKey;
        internal ConfigEntry<float> RouteDuration, StartDelay, OrbitRadius, OrbitHeight, OrbitSpeed, OrbitStartAngle, LookSmoothing;
        internal ConfigEntry<bool> ShortsFrame, OrbitClockwise, OrbitLoop, HideCrosshair;
        internal LocalizedText Status;
        /// <summary>
        /// Reset to false at the start of every Update. It is set true whenever a shortcut toggles
        /// the menu, the freecam or a take, and whenever StopTakes runs.
        /// </summary>
        internal bool BlockCameraFrame;
        /// <summary>
        /// ownsFreecam is true only when EnsureFreecam itself switched freecam on, and Shutdown
        /// turns freecam off only in that case.
        /// </summary>
        bool initialized, ownsFreecam;
        Harmony harmony;
        /// <summary>
        /// Handle of the active scene. Update compares it every frame to detect a level change.
        /// </summary>
        int scene;

        /// <summary>
        /// Null-safe, so it returns false before OnEnable and after Shutdown.
        /// </summary>
        public static bool MenuOpen => Instance != null && Instance.Menu != null && Instance.Menu.Visible;
        internal bool Automated => Route.Playing || Orbit.Playing;
        /// <summary>
        /// A take should hold while any of these is true. Because &amp;&amp; binds tighter than ||,
        /// the last clause means the game manager exists and is paused.
        /// </summary>
        internal bool HoldTake => Menu.Visible || CompanionMenus.AnyOpen || !Application.isFocused || CommandConsole.IsConsoleVisible() || CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused;
        internal static Camera ViewCamera
        {
            get
            {
                // Prefers the freecam, then the player's camera, and falls back to Camera.main
                // when there is no player.
                var free = CameraTools.FreeCamera;
                if (free != null) return free;
                var player = ENT_Player.playerObject;
                return player != null && player.cam != null ? player.cam : Camera.main;
            }
        }

        void Awake()
        {
            // Forces a language poll before any LocalizedText below is formatted.
            GameLanguage.Refresh(true);
            MenuKey = Key("Menu", KeyCode.F9, Loc.Text("Меню съёмки", "Filming menu"));
            FreecamKey = Key("Freecam", KeyCode.F3, Loc.Text("Переключить игрока / свободную камеру", "Switch player / free camera"));
            RoutePointKey = Key("RouteAdd", KeyCode.F4, Loc.Text("Добавить точку маршрута", "Add a path point"));
            RoutePlayKey = Key("RoutePlay", KeyCode.F3, Loc.Text("Запустить / остановить маршрут", "Start / stop path"), KeyCode.LeftShift);
            OrbitCenterKey = Key("OrbitCenter", KeyCode.F4, Loc.Text("Центр облёта в точке под взглядом", "Set orbit center under crosshair"), KeyCode.LeftShift);
            OrbitPlayKey = Key("OrbitPlay", KeyCode.F3, Loc.Text("Запустить / остановить облёт", "Start / stop orbit"), KeyCode.LeftControl);
            // This legacy key is rebound and forced back to None on every start. The real 9:16
            // switch is the bool with the same name in the Camera section.
            Config.Bind("Controls", "ShortsGuide", new KeyboardShortcut(KeyCode.None),
                Loc.Config("Не используется: разметка 9:16 переключается в меню камеры.", "Unused: toggle the 9:16 guide in the camera menu."))
                .Value = new KeyboardShortcut(KeyCode.None);
            // Must run after the four shortcuts it rewrites are bound and before Status formats
            // MenuKey, so the status line shows the migrated keys.
            CinemaShortcuts.Migrate(Config, MenuKey, RoutePlayKey, OrbitCenterKey, OrbitPlayKey);
            // The shortcut values are stored as format arguments now. A later key change shows up
            // only once Status is reassigned.
            Status = Loc.Text("{0} — меню съёмки. {1} — игрок / фрикам.", "{0} — filming menu. {1} — player / freecam.", MenuKey.Value, FreecamKey.Value);
            RouteDuration = Number("Route", "DurationSeconds", 8f, 1f, 600f, Loc.Text("Длительность маршрута", "Path duration"));
            StartDelay = Number("Camera", "StartDelaySeconds", 2f, 0f, 10f, Loc.Text("Пауза в начальной точке перед дублем", "Delay at the starting point before a take"));
            LookSmoothing = Number("Camera", "LookSmoothingSeconds", 0f, 0f, 2f, Loc.Text("Сглаживание поворота, секунды. 0 — прямой отклик мыши.", "Look smoothing, seconds. 0 means direct mouse response."));
            OrbitRadius = Number("Orbit", "Radius", 5f, .25f, 10000f, Loc.Text("Радиус горизонтального круга", "Horizontal orbit radius"));
            OrbitHeight = Number("Orbit", "Height", 1f, -10000f, 10000f, Loc.Text("Высота камеры над центром (может быть отрицательной)", "Camera height above center (can be negative)"));
            OrbitSpeed = Number("Orbit", "SpeedDegreesPerSecond", 20f, .1f, 180f, Loc.Text("Угловая скорость, градусов в секунду", "Angular speed, degrees per second"));
            OrbitStartAngle = Number("Orbit", "StartAngle", 0f, 0f, 360f, Loc.Text("Начальный угол круга, в градусах", "Orbit start angle, degrees"));
            OrbitClockwise = Config.Bind("Orbit", "Clockwise", true, Loc.Config("По часовой стрелке, если смотреть сверху", "Clockwise when viewed from above"));
            OrbitLoop = Config.Bind("Orbit", "Loop", true, Loc.Config("Повторять круги до остановки", "Repeat orbits until stopped"));
            ShortsFrame = Config.Bind("Camera", "ShortsGuide", false, Loc.Config("Разметка 9:16 во фрикаме", "9:16 guide in freecam"));
            HideCrosshair = Config.Bind("Camera", "HideCrosshair", true, Loc.Config("Скрыть прицел во фрикаме", "Hide crosshair in freecam"));
            Route = new CameraRoute(this);
            Orbit = new CameraOrbit(this);
            Menu = new CinemaMenu(this);
            Session = new WorldSession(this);
            scene = SceneManager.GetActiveScene().handle;
            // OnEnable, Update, LateUpdate, OnGUI and Shutdown all check this flag, so none of
            // them touch a helper that is null because Awake threw.
            initialized = true;
        }

        ConfigEntry<KeyboardShortcut> Key(string name, KeyCode key, LocalizedText description, params KeyCode[] modifiers)
            => Config.Bind("Controls", name, new KeyboardShortcut(key, modifiers),
                description.Bilingual + Loc.Config(". Можно задать сочетание, например F3 + LeftShift. None отключает клавишу.", ". Shortcuts support modifiers, e.g. F3 + LeftShift. None disables a shortcut."));
        ConfigEntry<float> Number(string section, string name, float value, float min, float max, LocalizedText description)
        {
            var entry = Config.Bind(section, name, value, new ConfigDescription(description.Bilingual, new AcceptableValueRange<float>(min, max)));
            // A stored value that is not finite falls back to the default. For example, NaN in
            // DurationSeconds becomes 8.
            if (!CameraMath.Finite(entry.Value)) entry.Value = value;
            return entry;
        }

        void OnEnable()
        {
            // A non-null harmony marks the hooks as active. Shutdown nulls it, so a disable and
            // enable cycle patches again.
            if (!initialized || harmony != null) return;
            Instance = this;
            // If any step throws, the catch logs it and disables the component. Unity then calls
            // OnDisable, and Shutdown unpatches if harmony had already been assigned.
            try
            {
                // The shared language button is shown only while this component is active and
                // either the filming menu or the main-menu language view is visible.
                GameLanguage.Connect(Paths.ConfigPath, () => isActiveAndEnabled && Menu != null && (Menu.Visible || MainMenuLanguage.Visible), Logger.LogError);
                // PatchAll applies every HarmonyPatch class in this assembly, including the
                // localization and main-menu patches.
                harmony = new Harmony(Id); harmony.PatchAll(typeof(CinemaPlugin).Assembly);
                // Keeps stored camera positions aligned when the game shifts the world.
                DarkMachineFunctions.offsetAction += OffsetWorld;
                Logger.LogInfo("WK Cinema " + Version + " loaded. " + MenuKey.Value + " opens the filming menu. F5-F10 have no default Cinema actions.");
            }
            catch (Exception ex) { Logger.LogError(ex); enabled = false; }
        }

        void Update()
        {
            if (!initialized || harmony == null) return;
            // Without force, this polls at most once per real-time second.
            GameLanguage.Refresh();
            BlockCameraFrame = false;
            Guard(() =>
            {
                var current = SceneManager.GetActiveScene().handle;
                // On a new level, the menu closes and ResetSession drops all route and orbit
                // points before the new handle is stored.
                if (scene != current) { Menu.Close(false); ResetSession(); scene = current; Status = Loc.Text("Новый уровень: точки камеры очищены.", "New level: camera points cleared."); }
                Menu.Tick(); Session.Tick();
                // The menu and the session keep ticking while the window is unfocused or the
                // console is open, but no shortcut is read then.
                if (!Application.isFocused || CommandConsole.IsConsoleVisible()) return;
                // The menu key is checked before the in-game gate, so it works in the main menu
                // too.
                if (CinemaShortcuts.Pressed(MenuKey.Value))
                {
                    BlockCameraFrame = true;
                    if (Menu.Visible) Menu.Close(true);
                    else if (!CompanionMenus.AnyOpen) Menu.Open();
                    else Status = Loc.Text("Сначала закрой открытое меню другого мода.", "Close the other mod's menu first.");
                }
                // Every later shortcut needs an active, loaded run with no menu of this mod or
                // another mod open.
                if (Menu.Visible || !CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || CompanionMenus.AnyOpen) return;
                // The freecam key is read before the pause check, so it works while paused. F3,
                // Shift+F3 and Ctrl+F3 share a main key, but Pressed demands the exact modifier
                // set, so plain F3 only toggles the freecam.
                if (CinemaShortcuts.Pressed(FreecamKey.Value)) { BlockCameraFrame = true; ToggleFreecam(); }
                // Route and orbit shortcuts are ignored while the game is paused.
                if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
                // F4 adds a point and Shift+F4 sets the orbit center. Exact modifier matching
                // keeps the two apart.
                if (CinemaShortcuts.Pressed(RoutePointKey.Value)) Route.Add();
                if (CinemaShortcuts.Pressed(RoutePlayKey.Value))
                {
                    BlockCameraFrame = true;
                    if (Route.Playing) Route.Stop(); else Route.Play();
                }
                if (CinemaShortcuts.Pressed(OrbitCenterKey.Value)) Orbit.CaptureLookedAt();
                if (CinemaShortcuts.Pressed(OrbitPlayKey.Value))
                {
                    BlockCameraFrame = true;
                    if (Orbit.Playing) Orbit.Stop(); else Orbit.Play();
                }
            });
        }

        void LateUpdate()
        {
            if (!initialized || harmony == null) return;
            // CameraTools ticks every frame. Leaving or reloading a run stops both takes before
            // they can move the camera.
            Guard(() => { CameraTools.Tick(); if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) { StopTakes(); return; } Route.Tick(); Orbit.Tick(); });
        }

        /// <summary>
        /// Field initializers run when the component is constructed, so this exists before Awake.
        /// </summary>
        internal readonly CameraTools CameraTools = new CameraTools();
        void OnGUI() { if (!initialized) return;
            // The 9:16 guide is drawn only in freecam and is hidden while the menu is up.
            if (CameraTools.Freecam && ShortsFrame.Value && !Menu.Visible) CameraTools.DrawFrame();
            if (Menu.Visible) Menu.Draw();
            else if (MainMenuLanguage.Visible && GameLanguage.OwnsButton) Menu.DrawMainMenuLanguage();
        }

        /// <summary>
        /// Checks run in order: run active, freecam already on, console present, cheats allowed by
        /// the game mode, cheats on. It returns true only if a free camera exists at the end, and
        /// each failure leaves a status message.
        /// </summary>
        internal bool EnsureFreecam()
        {
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || ENT_Player.playerObject == null) { Status = Loc.Text("Сначала начни забег.", "Start a run first."); return false; }
            // A freecam that is already on is not marked as owned, so Shutdown leaves it as it
            // was.
            if (CameraTools.FreeCamera != null) return true;
            var console = CommandConsole.instance;
            if (console == null) { Status = Loc.Text("Игровая камера пока недоступна.", "The game camera is not available yet."); return false; }
            if (CL_GameManager.gamemode == null || !CL_GameManager.gamemode.allowCheats) { Status = Loc.Text("В этом режиме игра запрещает фрикам и читы.", "The game blocks freecam and cheats in this mode."); return false; }
            // Cheats are turned on only when they are off, and then checked again because the game
            // can refuse.
            if (!CommandConsole.cheatsEnabled) console.ExecuteCommand("cheats true", false);
            if (!CommandConsole.cheatsEnabled) { Status = Loc.Text("Игра не разрешила включить читы для фрикама.", "The game did not enable the cheats required for freecam."); return false; }
            console.ExecuteCommand("freecam true", false);
            var active = CameraTools.FreeCamera != null;
            if (active) ownsFreecam = true;
            else Status = Loc.Text("Фрикам не включился. Проверь LogOutput.log.", "Freecam did not activate. Check LogOutput.log.");
            return active;
        }

        internal void ToggleFreecam()
        {
            // Takes stop first so neither keeps driving the camera across the switch.
            StopTakes();
            if (CameraTools.Freecam)
            {
                // This turns freecam off whether or not this plugin switched it on, because the
                // user asked for the switch.
                if (CommandConsole.instance != null) CommandConsole.instance.ExecuteCommand("freecam false", false);
                ownsFreecam = false;
                Status = Loc.Text("Управление игроком. Ракурс фрикама запомнен.", "Player control enabled. Freecam view remembered.");
            }
            else if (EnsureFreecam()) Status = Loc.Text("Свободная камера включена. {0} — обратно к игроку.", "Free camera enabled. {0} — return to player.", FreecamKey.Value);
        }

        internal void EnableFilmingCheats()
        {
            var player = ENT_Player.playerObject; var console = CommandConsole.instance;
            if (!CL_GameManager.IsInGame() || player == null || console == null) { Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            // All three commands are sent. Success is judged afterwards by reading the player's
            // god mode and noclip state.
            console.ExecuteCommand("cheats true", false); console.ExecuteCommand("godmode true", false); console.ExecuteCommand("noclip true", false);
            Status = player.GetGodMode() && player.noclip ? Loc.Text("Бессмертие и ноуклип включены. Игра отключает статистику для этого забега.", "Godmode and noclip enabled. The game disables statistics for this run.")
                                              : Loc.Text("Игра не включила все читы. Проверь доступность в этом режиме.", "Some cheats did not activate. Check availability in this game mode.");
        }

        internal void DisableNoclip()
        {
            var player = ENT_Player.playerObject;
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || player == null) { Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            // Noclip takes console-style string arguments.
            if (player.noclip) player.Noclip(new[] { "false" });
            Status = player.noclip ? Loc.Text("Ноуклип не отключился.", "Noclip did not turn off.") : Loc.Text("Ноуклип отключён.", "Noclip disabled.");
        }

        /// <summary>
        /// Also sets BlockCameraFrame, so stopping a take counts as a camera action for the current
        /// frame.
        /// </summary>
        internal void StopTakes() { Route.Stop(); Orbit.Stop(); BlockCameraFrame = true; }

        internal void ResetCamera()
        {
            StopTakes();
            // A reset needs the freecam. If it cannot be enabled, EnsureFreecam has already set
            // the reason in Status.
            if (EnsureFreecam()) FreecamMemory.ResetToPlayer();
        }

        void OffsetWorld(float amount)
        {
            // A non-finite shift is ignored. Otherwise freecam memory, route and orbit all move by
            // the same amount and stay consistent.
            if (!CameraMath.Finite(amount)) return;
            FreecamMemory.Offset(amount);
            Route.Offset(amount);
            Orbit.Offset(amount);
        }

        internal void Guard(Action action)
        {
            // Any exception stops the takes, cancels the session, replaces the status line and is
            // logged. The frame continues instead of failing.
            try { action(); }
            catch (Exception ex) { StopTakes(); if (Session != null) Session.Cancel(false); Status = Loc.Text("Действие остановлено. Подробности в LogOutput.log.", "Action stopped. See LogOutput.log for details."); Logger.LogError(ex); }
        }

        void ResetSession()
        {
            // Shared by level change and Shutdown: clears all points, restores the camera tools
            // and forgets freecam ownership.
            StopTakes(); Route.Clear(); Orbit.Clear(); CameraTools.Restore(); FreecamMemory.Clear(); ownsFreecam = false;
        }

        void OnDisable() { Shutdown(); }
        void OnDestroy() { Shutdown(); }
        /// <summary>
        /// Disconnect always runs, and the rest runs only while the hooks are active. A second
        /// call, from OnDestroy after OnDisable, finds harmony null and stops early.
        /// </summary>
        void Shutdown()
        {
            GameLanguage.Disconnect();
            if (!initialized || harmony == null) return;
            Session.Cancel(false); StopTakes(); Menu.Close(true); CameraTools.RestoreSettings();
            // Must come before ResetSession, which clears ownsFreecam.
            if (ownsFreecam && CameraTools.Freecam && CommandConsole.instance != null) CommandConsole.instance.ExecuteCommand("freecam false", false);
            ResetSession(); DarkMachineFunctions.offsetAction -= OffsetWorld;
            harmony.UnpatchSelf(); harmony = null; if (Instance == this) Instance = null;
        }
    }
}
