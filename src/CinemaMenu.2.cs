/*
 * Draws and drives an IMGUI filming menu for the cinema plugin, with pages for the camera, a point
 * path, an orbit and the saved world location. Open pauses the game when it can and frees the
 * cursor. Tick closes the menu when the scene changes or the game is unpaused elsewhere. Close
 * puts the pause menu and cursor back as Open found them. Button clicks inside Draw only store an
 * action in pending, and the next Tick runs it through the plugin's Guard, outside the GUI pass.
 * Text fields keep their own string buffers so typing survives redraws, and revision counters from
 * the route and orbit tell the pages when to reload those buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema
{
    sealed class CinemaMenu
    {
        /// <summary>
        /// Plugin that holds the settings, status line, route, orbit and session used by every
        /// page.
        /// </summary>
        readonly CinemaPlugin p;
        /// <summary>
        /// Text-field buffers keyed by an id such as "fov" or "worldSeed". An entry is created from
        /// the live value the first time its field is drawn and is kept until removed, so clearing
        /// the dictionary makes every field reload.
        /// </summary>
        readonly Dictionary<string, string> inputs = new Dictionary<string, string>();
        /// <summary>
        /// Game manager captured at Open. Close compares it with the current manager so that a
        /// replaced manager is not unpaused or given cursor state.
        /// </summary>
        CL_GameManager manager;
        /// <summary>
        /// True only when Open itself paused the game, so Close(true) unpauses only a pause that
        /// the menu started.
        /// </summary>
        bool ownsPause;
        /// <summary>
        /// Set when Open hid the game's pause menu, so Close can show it again if the game is still
        /// paused.
        /// </summary>
        bool hidPauseMenu;
        /// <summary>
        /// Cursor state saved at Open. Close restores it only when the menu was not opened over an
        /// in-game pause.
        /// </summary>
        bool oldShowCursor;
        /// <summary>
        /// Whether Open found a running game with a manager. It decides whether Tick watches the
        /// pause state and which cursor rule Close applies.
        /// </summary>
        bool pauseContext;
        CursorLockMode oldLock;
        /// <summary>
        /// Handle of the scene that was active at Open. A different handle in Tick or Close means
        /// the scene changed under the menu.
        /// </summary>
        int scene;
        /// <summary>
        /// Selected page: 0 camera, 1 path, 2 orbit; any other value shows the world page.
        /// </summary>
        int tab;
        Vector2 scroll;
        GUIStyle label;
        GUIStyle title;
        GUIStyle button;
        GUIStyle field;
        GUIStyle heading;
        GUIStyle toggle;
        internal bool Visible { get; private set; }
        /// <summary>
        /// Action of the last button clicked during Draw, which Tick runs and clears. Only one
        /// action is kept, so a second click before the next Tick replaces the first.
        /// </summary>
        Action pending;
        /// <summary>
        /// Index of the route point being edited, or -1 when there is none. Select keeps it inside
        /// the route.
        /// </summary>
        int selected = -1;
        /// <summary>
        /// Route revision last loaded into routeFields. When it differs from p.Route.Revision, the
        /// path page reloads the point fields.
        /// </summary>
        int routeRevision = -1;
        /// <summary>
        /// Orbit revision last loaded into centerFields. When it differs, the orbit page reloads
        /// the center fields.
        /// </summary>
        int orbitRevision = -1;
        /// <summary>
        /// Edit buffers for the selected point: X, Y, Z, the three Euler angles (pitch, yaw, roll)
        /// and field of view, in that order.
        /// </summary>
        readonly string[] routeFields = new string[7];
        /// <summary>
        /// Edit buffers for the orbit center X, Y and Z.
        /// </summary>
        readonly string[] centerFields = new string[3];

        internal CinemaMenu(CinemaPlugin plugin) { p = plugin; }

        /// <summary>
        /// Does nothing while the menu is visible or a level is loading. It refuses while another
        /// mod's menu is open and writes the reason to the status line.
        /// </summary>
        internal void Open()
        {
            if (Visible || CL_GameManager.gMan != null && CL_GameManager.IsLoading()) return;
            if (CompanionMenus.AnyOpen)
            {
                p.Status = Loc.Text("Сначала закрой открытое меню другого мода.", "Close the other mod's menu first.");
                return;
            }
            // Everything saved here lets Close undo exactly what Open changed.
            manager = CL_GameManager.gMan;
            scene = SceneManager.GetActiveScene().handle;
            oldShowCursor = CL_GameManager.showCursor;
            oldLock = Cursor.lockState;
            ownsPause = false; hidPauseMenu = false;
            // Pause handling applies only inside a running game; on other screens only the cursor
            // is changed.
            pauseContext = CL_GameManager.IsInGame() && manager != null;
            if (pauseContext)
            {
                // A game that is neither paused nor allowed to pause blocks opening. Visible stays
                // false, so the fields assigned above have no effect.
                if (!manager.isPaused && !manager.canPause)
                {
                    p.Status = Loc.Text("Сейчас игра не может встать на паузу.", "The game cannot be paused right now.");
                    return;
                }
                // If the game was already paused, for example by its own pause menu, the menu
                // leaves that pause alone when it closes.
                ownsPause = !manager.isPaused;
                if (ownsPause) manager.Pause();
                // The game's pause menu is hidden so it does not sit under this one, and
                // hidPauseMenu records that it must be restored.
                if (manager.pauseMenu != null && manager.pauseMenu.activeSelf) { manager.pauseMenu.SetActive(false); hidPauseMenu = true; }
            }
            // The cursor is freed for clicking. Inputs are cleared so every field reloads current
            // values each time the menu opens.
            Cursor.lockState = CursorLockMode.None; CL_GameManager.showCursor = true; Cursor.visible = true;
            inputs.Clear(); Visible = true;
        }

        /// <summary>
        /// The deferred click runs first, even if the menu is no longer visible, because many
        /// button actions call Close(true) themselves.
        /// </summary>
        internal void Tick()
        {
            if (pending != null)
            {
                // pending is cleared before the call, so the action is never repeated on the next
                // Tick, whatever it does.
                Action action = pending; pending = null; p.Guard(action);
            }
            if (!Visible) return;
            // Closes without resuming when the scene under the menu has changed, or when something
            // else unpaused the game while the menu relied on that pause.
            if (scene != SceneManager.GetActiveScene().handle || pauseContext && manager != null && !manager.isPaused)
            {
                Close(false); return;
            }
            // Escape acts like the Close button and also resumes the game.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                p.BlockCameraFrame = true; Close(true);
            }
        }

        /// <summary>
        /// resume asks Close to unpause a pause that Open started; Close(false) leaves the game
        /// paused.
        /// </summary>
        internal void Close(bool resume)
        {
            if (!Visible) return;
            Visible = false;
            // Set on every close, whatever caused it.
            p.BlockCameraFrame = true;
            // Pause and cursor are touched only in the scene the menu opened in; after a scene
            // change they are left to the new scene.
            if (scene == SceneManager.GetActiveScene().handle)
            {
                if (pauseContext && manager != null && manager == CL_GameManager.gMan)
                {
                    // Two cases. If the menu paused the game and the close resumes, the game
                    // unpauses and the cursor is locked and hidden. If the game was paused before
                    // the menu opened, its pause menu is shown again and the cursor stays free.
                    if (ownsPause && resume && manager.isPaused) manager.UnPause();
                    else if (manager.isPaused && hidPauseMenu && manager.pauseMenu != null) manager.pauseMenu.SetActive(true);
                    CL_GameManager.showCursor = manager.isPaused;
                    Cursor.lockState = manager.isPaused ? CursorLockMode.None : CursorLockMode.Locked;
                    Cursor.visible = manager.isPaused;
                }
                else { CL_GameManager.showCursor = oldShowCursor; Cursor.lockState = oldLock; Cursor.visible = oldShowCursor; }
            }
            // Reset so a later Open starts without pause ownership.
            manager = null; ownsPause = false; hidPauseMenu = false;
        }

        /// <summary>
        /// Styles are built lazily on the first GUI call, because GUI.skin can only be used during
        /// OnGUI. label doubles as the "already built" flag.
        /// </summary>
        void Styles()
        {
            if (label != null) return;
            label = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true }; label.normal.textColor = Color.white;
            title = new GUIStyle(label) { fontSize = 27, fontStyle = FontStyle.Bold };
            heading = new GUIStyle(label) { fontSize = 21, fontStyle = FontStyle.Bold };
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, wordWrap = true, padding = new RectOffset(10, 10, 10, 10) };
            field = new GUIStyle(GUI.skin.textField) { fontSize = 20 };
            toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 18, wordWrap = true }; toggle.normal.textColor = Color.white;
        }

        /// <summary>
        /// Must be called from OnGUI while the menu is visible. It draws a fixed 960 × 780 logical
        /// panel under a scale matrix and restores the GUI matrix, depth and color even if a page
        /// throws.
        /// </summary>
        internal void Draw()
        {
            Styles();
            Matrix4x4 oldMatrix = GUI.matrix; int oldDepth = GUI.depth; Color oldColor = GUI.color;
            // The scale fits 1000 × 820 (the panel plus a margin) into the screen and is capped at
            // 1.25. At 1920 × 1080, min(1.92, 1.317) gives 1.317, which the cap brings to 1.25. At
            // 1280 × 720, min(1.28, 0.878) gives 0.878.
            float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / 1000f, Screen.height / 820f));
            // The offsets center the panel in logical, unscaled units. At 1920 × 1080 with scale
            // 1.25 the logical screen is 1536 × 864, so offsetX = 288 and offsetY = 42.
            float offsetX = (Screen.width / scale - 960f) / 2f;
            float offsetY = (Screen.height / scale - 780f) / 2f;
            // A depth of -10000 draws the menu in front of GUI that uses a higher depth.
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale); GUI.depth = -10000;
            try
            {
                // Opaque dark backdrop, drawn as the white texture tinted by GUI.color, which is
                // then reset so the controls are not tinted.
                GUI.color = new Color(0.055f, 0.068f, 0.09f, 1f); GUI.DrawTexture(new Rect(offsetX, offsetY, 960f, 780f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUILayout.BeginArea(new Rect(offsetX + 24f, offsetY + 18f, 912f, 744f));
                Row(() =>
                {
                    GUILayout.Label(Loc.Text("WK Cinema · Съёмка", "WK Cinema · Filming"), title);
                    Btn(Loc.Text("Закрыть · ", "Close · ") + p.MenuKey.Value, () => Close(true));
                    if (GameLanguage.OwnsButton && GUILayout.Button(GameLanguage.ButtonLabel, button, GUILayout.Width(78f))) GameLanguage.Toggle();
                });
                GUILayout.Label(Loc.Text("Меню ставит съёмку на паузу. Клавиши и сочетания можно менять в конфиге WKCinema через r2modman.", "The menu pauses filming. Change shortcuts in the WKCinema config through r2modman."), label);
                Row(() => { Tab(Loc.Text("Камера", "Camera"), 0); Tab(Loc.Text("Маршрут", "Path"), 1); Tab(Loc.Text("Облёт", "Orbit"), 2); Tab(Loc.Text("Мир и место", "World and location"), 3); });
                // Only the page body scrolls; the header, tabs and status line stay in place.
                GUILayout.Space(10f); scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(525f));
                if (tab == 0) CameraPage();
                else if (tab == 1) RoutePage();
                else if (tab == 2) OrbitPage();
                else SessionPage();
                GUILayout.EndScrollView();
                // Status line filled by actions and validation messages. Its fixed height keeps
                // the footer from moving.
                GUILayout.Space(8f); GUILayout.Label(p.Status, label, GUILayout.Height(65f));
                GUILayout.Label("WK Cinema 0.2.4" + Loc.Text(" · Изменения полей подтверждаются кнопкой «Применить».", " · Confirm field edits with Apply."), label);
                GUILayout.EndArea();
            }
            finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor; }
        }

        /// <summary>
        /// Highlights the active tab. Switching tabs resets the scroll position so the new page
        /// starts at the top.
        /// </summary>
        void Tab(string text, int index)
        {
            Color old = GUI.backgroundColor;
            if (tab == index) GUI.backgroundColor = new Color(0.35f, 0.8f, 1f);
            if (GUILayout.Button(text, button)) { tab = index; scroll = Vector2.zero; }
            GUI.backgroundColor = old;
        }

        /// <summary>
        /// Small language toggle for the main menu, placed at the top right with the same scale as
        /// Draw. It forces and then restores color, background, enabled state, matrix and depth, so
        /// surrounding GUI state cannot hide or grey it out.
        /// </summary>
        internal void DrawMainMenuLanguage()
        {
            Styles();
            Matrix4x4 oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            Color oldColor = GUI.color;
            Color oldBackground = GUI.backgroundColor;
            bool oldEnabled = GUI.enabled;
            float scale = Mathf.Min(1.25f, Mathf.Min(Screen.width / 1000f, Screen.height / 820f));
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            GUI.depth = -10000;
            GUI.color = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.enabled = true;
            try
            {
                // x is the logical screen width minus 278, which keeps the 260-wide box 18 units
                // from the right edge, matching y = 18 at the top.
                GUILayout.BeginArea(new Rect(Screen.width / scale - 278f, 18f, 260f, 58f));
                Row(() =>
                {
                    GUILayout.Label(Loc.Text("Язык модов", "Mod language"), label);
                    if (GUILayout.Button(GameLanguage.ButtonLabel, button, GUILayout.Width(78f), GUILayout.MinHeight(42f))) GameLanguage.Toggle();
                });
                GUILayout.EndArea();
            }
            finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.color = oldColor; GUI.backgroundColor = oldBackground; GUI.enabled = oldEnabled; }
        }

        /// <summary>
        /// The freecam tuning fields appear only while CameraTools.FreeCamera exists; the delay
        /// field is always shown.
        /// </summary>
        void CameraPage()
        {
            GUILayout.Label(CameraTools.Freecam ? Loc.Text("Сейчас: свободная камера", "Current mode: free camera") : Loc.Text("Сейчас: управление игроком", "Current mode: player control"), heading);
            Row(() => {
                // Camera switches close the menu and resume the game so the result is visible at
                // once.
                Btn((CameraTools.Freecam ? Loc.Text("Вернуться к игроку", "Return to player") : Loc.Text("Включить фрикам", "Enable freecam")) + " · " + p.FreecamKey.Value, () => { p.ToggleFreecam(); Close(true); });
                Btn(Loc.Text("Вернуть камеру к игроку", "Reset camera to player"), () => { p.ResetCamera(); Close(true); });
            });
            GUILayout.Label(Loc.Text("Положение фрикама сохраняется при переключении на игрока и обратно.", "The freecam view is remembered when switching to the player and back."), label);
            GUILayout.Label(Loc.Text("Фрикам сам включает необходимые читы. Игра отключает статистику этого забега.", "Freecam enables the required cheats automatically. The game disables statistics for this run."), label);
            Row(() => { Btn(Loc.Text("Включить читы + бессмертие + ноуклип", "Enable cheats + godmode + noclip"), p.EnableFilmingCheats); Btn(Loc.Text("Отключить ноуклип", "Disable noclip"), p.DisableNoclip); });
            // The toggles write straight to their config entries on every change.
            p.ShortsFrame.Value = GUILayout.Toggle(p.ShortsFrame.Value, Loc.Text(" Разметка Shorts 9:16", " Shorts guide 9:16"), toggle);
            p.HideCrosshair.Value = GUILayout.Toggle(p.HideCrosshair.Value, Loc.Text(" Скрыть прицел во фрикаме", " Hide crosshair in freecam"), toggle);
            Camera camera = CameraTools.FreeCamera;
            if (camera != null)
            {
                GUILayout.Space(10f); GUILayout.Label(Loc.Text("Настройка ракурса", "Camera settings"), heading);
                // LiveNumber is used for values kept on the camera or the freecam rather than in
                // plugin config, and its callbacks change them directly. A FOV change stops any
                // running take first, then keeps the current position and rotation.
                LiveNumber("fov", Loc.Text("Угол обзора, °", "Field of view, °"), camera.fieldOfView, 10f, 140f, 140f, v =>
                {
                    p.StopTakes();
                    CameraTools.ApplyPose(camera, camera.transform.position, camera.transform.rotation, v);
                });
                // Speed, turn and smoothing are read and written by name through CameraTools. Each
                // slider covers only part of the typed range: speed, for example, accepts 0.1–1000
                // when typed but slides only from 0.1 to 50.
                LiveNumber("speed", Loc.Text("Скорость свободного полёта", "Freecam movement speed"), CameraTools.ReadNative("speed"), .1f, 1000f, 50f,
                    v => p.CameraTools.SetNative("speed", v));
                LiveNumber("turn", Loc.Text("Скорость поворота", "Turn speed"), CameraTools.ReadNative("turnSpeed"), .05f, 100f, 5f,
                    v => p.CameraTools.SetNative("turnSpeed", v));
                LiveNumber("smooth", Loc.Text("Плавность перемещения", "Movement smoothing"), CameraTools.ReadNative("smoothMovement"), .01f, 10f, 5f,
                    v => p.CameraTools.SetNative("smoothMovement", v));
                // Number fields go through a config entry and stop any running take before
                // writing.
                Number("lookSmooth", Loc.Text("Сглаживание поворота, сек. (0 — выкл.)", "Look smoothing, seconds (0 = off)"), p.LookSmoothing, 0f, 2f, 2f);
            }
            Number("delay", Loc.Text("Пауза перед дублем, сек.", "Delay before take, seconds"), p.StartDelay, 0f, 10f, 5f);
            GUILayout.Label(Loc.Text("Полёт: WASD; вверх/вниз — Space/F; Q — точная подстройка. Колесо — скорость, Shift + колесо — угол обзора, Alt + колесо — скорость поворота. Разметка включается в этом меню.", "Fly: WASD; up/down: Space/F; precision: Q. Wheel: speed; Shift + wheel: field of view; Alt + wheel: turn speed. Toggle the guide in this menu."), label);
        }

        /// <summary>
        /// Edits the seed and player height that the world session applies to runs, plus saving and
        /// returning to a place.
        /// </summary>
        void SessionPage()
        {
            WorldSession w = p.Session;
            GUILayout.Label(Loc.Text("Один мир · одно место съёмки", "Same world · same filming location"), heading);
            GUILayout.Label(Loc.Text("Красный закрытый замок — закреплено. Зелёный открытый — свободно. Настройки сохраняются после выхода из игры.", "Red closed lock: fixed. Green open lock: unlocked. Settings persist after leaving the game."), label);
            GUILayout.Space(6f);
            // The seed box starts at the stored seed when the seed is locked and at the running
            // world's seed otherwise. The height box starts at the stored height when height is
            // locked or a saved place exists.
            if (!inputs.ContainsKey("worldSeed")) inputs["worldSeed"] = (w.SeedLocked.Value ? w.Seed.Value : w.CurrentSeed).ToString(CultureInfo.InvariantCulture);
            if (!inputs.ContainsKey("worldHeight")) inputs["worldHeight"] = Format(w.HeightLocked.Value || w.HasAnchor ? w.Height.Value : w.CurrentHeight);
            Row(() =>
            {
                GUILayout.Label(Loc.Text("Сид мира", "World seed"), label, GUILayout.Width(180f));
                inputs["worldSeed"] = GUILayout.TextField(inputs["worldSeed"], field, GUILayout.Width(330f));
                // The typed text is captured while drawing, so the deferred action applies exactly
                // what was shown when the button was clicked.
                string value = inputs["worldSeed"];
                // Clicking flips the lock. A locked seed is re-applied unlocked from the stored
                // value, ignoring the box; an unlocked seed is locked to the typed text.
                LockButton(w.SeedLocked.Value, w.SeedLocked.Value ? Loc.Text("Закреплён", "Fixed") : Loc.Text("Случайный", "Random"), () =>
                {
                    if (w.SeedLocked.Value) w.ApplySeed(w.Seed.Value.ToString(CultureInfo.InvariantCulture), false);
                    else w.ApplySeed(value, true);
                });
            });
            // After taking the current seed, the box is rewritten; otherwise its buffer would keep
            // showing the old text.
            Row(() => { Btn(Loc.Text("Взять текущий сид", "Use current seed"), () => { w.UseCurrentSeed(); inputs["worldSeed"] = w.Seed.Value.ToString(CultureInfo.InvariantCulture); });
                // Applying keeps the current lock state.
                string value = inputs["worldSeed"]; Btn(Loc.Text("Применить сид", "Apply seed"), () => w.ApplySeed(value, w.SeedLocked.Value)); });
            GUILayout.Label(Loc.Text("Сейчас: ", "Current: ") + w.CurrentSeed + Loc.Text(". Закрепляется стартовый сид забега. Изменение вступит в силу при новом запуске уровня.", ". Locks the run's starting seed. Changes apply on a new run."), label);
            GUILayout.Space(12f);
            Row(() =>
            {
                GUILayout.Label(Loc.Text("Высота игрока, м", "Player height, m"), label, GUILayout.Width(180f));
                inputs["worldHeight"] = GUILayout.TextField(inputs["worldHeight"], field, GUILayout.Width(330f));
                string value = inputs["worldHeight"];
                LockButton(w.HeightLocked.Value, w.HeightLocked.Value ? Loc.Text("Возврат включён", "Return enabled") : Loc.Text("Обычный старт", "Normal start"), () =>
                {
                    if (w.HeightLocked.Value) w.ApplyHeight(Format(w.Height.Value), false);
                    else w.ApplyHeight(value, true);
                });
            });
            // Does nothing unless the session reports Ready. Otherwise it copies the current
            // height into the box and applies it under the current lock state.
            Row(() => { Btn(Loc.Text("Взять текущую высоту", "Use current height"), () => { if (!w.Ready()) return; inputs["worldHeight"] = Format(w.CurrentHeight); w.ApplyHeight(inputs["worldHeight"], w.HeightLocked.Value); });
                string value = inputs["worldHeight"]; Btn(Loc.Text("Применить высоту", "Apply height"), () => w.ApplyHeight(value, w.HeightLocked.Value)); });
            GUILayout.Label(Loc.Text("Сейчас: ", "Current: ") + w.CurrentHeight.ToString("0.00") + Loc.Text(" м. ", " m. ") + w.PlaceName, label);
            // The boxes are refreshed only when Capture reports success.
            Btn(Loc.Text("Запомнить это место и закрепить оба замка", "Save this location and lock both settings"), () => { if (w.Capture(true)) { inputs["worldSeed"] = w.Seed.Value.ToString(CultureInfo.InvariantCulture); inputs["worldHeight"] = Format(w.Height.Value); } });
            GUILayout.Label(Loc.Text("Сохраняются участок мира, точная позиция и взгляд игрока. При включённом фрикаме сохраняется и его ракурс. Ручное изменение высоты выбирает новую высоту вместо точной точки.", "Saves the world section, exact player position and view. Active freecam view is saved too. Editing the height replaces the exact location with an altitude."), label);
            GUILayout.Label(Loc.Text("Возврат включает съёмочные читы, бессмертие и ноуклип, чтобы не упасть при загрузке. Поддерживается основной мир в том же режиме игры; новые забеги получают выбранные настройки.", "Returning enables filming cheats, godmode and noclip to prevent falling on load. Supports the main world in the same game mode. Settings apply to new runs."), label);
            Row(() => { Btn(Loc.Text("Вернуться сейчас", "Return now"), w.ReturnNow); Btn(Loc.Text("Перезапустить с этими настройками", "Restart with these settings"), w.Restart); });
            // Cancel is offered only while a return is in progress.
            if (w.Restoring) Btn(Loc.Text("Отменить возврат", "Cancel return"), () => w.Cancel(true));
            GUILayout.Label(Loc.Text("Случайный сид + закреплённая высота = та же высота в другом мире. Оба красных замка + сохранённое место = повторная съёмка той же локации.", "Random seed + locked height: same altitude in a different world. Both red locks + a saved location: film the same place again."), label);
        }

        /// <summary>
        /// Button with a padlock icon painted over it; the leading spaces in the label leave room
        /// for the icon. A click defers the action the same way Btn does.
        /// </summary>
        void LockButton(bool locked, string text, Action action)
        {
            Color oldBackground = GUI.backgroundColor;
            GUI.backgroundColor = locked ? new Color(1f, 0.25f, 0.25f) : new Color(0.2f, 1f, 0.4f);
            if (GUILayout.Button("      " + text, button, GUILayout.Width(300f), GUILayout.Height(46f))) pending = action;
            // Rectangle of the button just laid out, used to place the icon over it.
            Rect rect = GUILayoutUtility.GetLastRect();
            GUI.backgroundColor = oldBackground;
            // The icon is painted only in the Repaint pass, because during layout GetLastRect does
            // not hold the real position.
            if (Event.current.type != EventType.Repaint) return;
            Color oldColor = GUI.color;
            GUI.color = locked ? new Color(1f, 0.35f, 0.35f) : new Color(0.25f, 1f, 0.45f);
            float x = rect.x + 14f;
            float y = rect.y + 8f;
            // The icon is built from five rectangles: a 22 × 16 body at the bottom, two shackle
            // posts and a top bar. When locked, the 14-tall left post reaches the body so the
            // shackle looks closed; when unlocked, it is 9 tall and leaves a gap.
            GUI.DrawTexture(new Rect(x, y + 14f, 22f, 16f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, 4f, locked ? 14 : 9), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + 3f, y, 16f, 4f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + 15f, y + 3f, 4f, 14f), Texture2D.whiteTexture);
            GUI.color = new Color(0.06f, 0.07f, 0.09f);
            // Keyhole drawn in the panel's background color.
            GUI.DrawTexture(new Rect(x + 9f, y + 19f, 4f, 7f), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Loads a point into the edit buffers. The index is clamped to the route, so selecting 5
        /// in a 3-point route gives 2, and -1 with any points gives 0; an empty route gives -1.
        /// Storing the revision marks the buffers as current.
        /// </summary>
        void Select(int index)
        {
            selected = p.Route.Count == 0 ? -1 : Mathf.Clamp(index, 0, p.Route.Count - 1); routeRevision = p.Route.Revision;
            if (selected < 0) return;
            // Angles are shown as the quaternion's Euler angles, so a typed pitch of -10 comes
            // back as 350 once the point is reloaded.
            CameraMark mark = p.Route.At(selected); Vector3 angles = mark.Rotation.eulerAngles;
            float[] values = { mark.Position.x, mark.Position.y, mark.Position.z, angles.x, angles.y, angles.z, mark.Fov };
            for (int i = 0; i < values.Length; i++) routeFields[i] = Format(values[i]);
        }

        /// <summary>
        /// All seven buffers must parse as finite numbers. A single bad entry rejects the whole
        /// edit with a status message and leaves the point unchanged; no range is checked here.
        /// </summary>
        void ApplyPoint()
        {
            float[] v = new float[7];
            for (int i = 0; i < 7; i++) if (!Parse(routeFields[i], out v[i])) { p.Status = Loc.Text("Введи координаты, углы и обзор числами.", "Enter numeric coordinates, angles and field of view."); return; }
            p.Route.Edit(selected, new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]), v[6]);
        }

        void RoutePage()
        {
            // Any change in route revision, whether from this menu or elsewhere, reselects the
            // point so the index is clamped and the fields are reloaded.
            if (routeRevision != p.Route.Revision) Select(selected);
            GUILayout.Label(Loc.Text("Проезд по точкам · ", "Camera path · ") + p.Route.Count + " / 100", heading);
            GUILayout.Label(Loc.Text("Выбери ракурс, добавь точку, перелети дальше и добавь следующую. Каждая точка хранит позицию, направление взгляда и угол обзора.", "Choose a view, add a point, fly to another view and add the next. Each point stores position, rotation and field of view."), label);
            // The new point is appended and becomes the selection.
            Row(() => { Btn(Loc.Text("Добавить · ", "Add · ") + p.RoutePointKey.Value, () => { p.Route.Add(); Select(p.Route.Count - 1); });
                // Undo is greyed out when the route reports nothing to undo. GUI.enabled is
                // restored right after so the later buttons stay active.
                bool enabled = GUI.enabled; GUI.enabled = enabled && p.Route.CanUndo; Btn(Loc.Text("Отменить правку", "Undo edit"), p.Route.Undo); GUI.enabled = enabled;
                Btn(Loc.Text("Очистить маршрут", "Clear path"), p.Route.ClearEditable); });
            Number("routeTime", Loc.Text("Длительность проезда, сек.", "Path duration, seconds"), p.RouteDuration, 1f, 600f, 60f);
            Row(() => { Btn(p.Route.Playing ? Loc.Text("Повторить с начала", "Restart from beginning") : Loc.Text("Запустить · ", "Start · ") + p.RoutePlayKey.Value, p.Route.Play);
                // Pause toggles only during playback, then closes the menu so the take is visible.
                Btn(p.Route.Paused ? Loc.Text("Продолжить", "Resume") : Loc.Text("Пауза", "Pause"), () => { if (p.Route.Playing) { p.Route.Paused = !p.Route.Paused; Close(true); } });
                Btn(Loc.Text("Остановить", "Stop"), p.StopTakes); });
            // The point editor appears only while the selection is a valid index.
            if (selected >= 0 && selected < p.Route.Count)
            {
                GUILayout.Space(8f); GUILayout.Label(Loc.Text("Точка ", "Point ") + (selected + 1), heading);
                Row(() => { Field("X", routeFields, 0); Field(Loc.Text("Y (высота)", "Y (height)"), routeFields, 1); Field("Z", routeFields, 2); });
                Row(() => { Field(Loc.Text("Наклон °", "Pitch °"), routeFields, 3); Field(Loc.Text("Поворот °", "Yaw °"), routeFields, 4); Field(Loc.Text("Крен °", "Roll °"), routeFields, 5); });
                Row(() => { Field(Loc.Text("Обзор °", "FOV °"), routeFields, 6); Btn(Loc.Text("Применить", "Apply"), ApplyPoint); Btn(Loc.Text("Сбросить ввод", "Reset input"), () => Select(selected)); });
                Row(() =>
                {
                    Btn(Loc.Text("Показать этот ракурс", "Preview this point"), () => { p.Route.GoTo(selected); Close(true); });
                    Btn(Loc.Text("Заменить текущим ракурсом", "Replace with current view"), () => p.Route.ReplaceFromCamera(selected));
                });
                // The bounds are checked here so the first point cannot move earlier and the last
                // cannot move later. The selection follows the moved point.
                Row(() => { Btn(Loc.Text("Раньше", "Move earlier"), () => { if (selected > 0) { p.Route.Move(selected, -1); Select(selected - 1); } });
                    Btn(Loc.Text("Позже", "Move later"), () => { if (selected < p.Route.Count - 1) { p.Route.Move(selected, 1); Select(selected + 1); } });
                    // selected is not changed here. If the route revision changes, the next draw
                    // clamps it through Select.
                    Btn(Loc.Text("Удалить точку", "Delete point"), () => p.Route.Remove(selected)); });
            }
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("Выбери точку для редактирования", "Select a point to edit"), heading);
            // index copies i so that each button's closure selects its own point rather than the
            // final loop value.
            for (int i = 0; i < p.Route.Count; i++) { int index = i; Vector3 pos = p.Route.At(i).Position; Btn((selected == i ? "▶ " : "") + Loc.Text("Точка ", "Point ") + (i + 1) + "   X " + pos.x.ToString("0.##") + "   Y " + pos.y.ToString("0.##") + "   Z " + pos.z.ToString("0.##"), () => Select(index)); }
            GUILayout.Label(Loc.Text("Повторный запуск воспроизводит тот же путь при 60 кадрах/с. Доступна отмена 20 правок, включая очистку. Точки хранятся в текущем уровне.", "Replay follows the same path at 60 steps per second. Undo supports 20 edits, including clearing. Points last for the current level session."), label);
        }

        /// <summary>
        /// Copies the orbit center into the text buffers and marks them current. The Reset input
        /// button calls it too.
        /// </summary>
        void SyncCenter()
        {
            orbitRevision = p.Orbit.Revision; Vector3 c = p.Orbit.Center;
            centerFields[0] = Format(c.x); centerFields[1] = Format(c.y); centerFields[2] = Format(c.z);
        }

        /// <summary>
        /// All three coordinates must parse as finite numbers; otherwise a status message is shown
        /// and the center stays as it was.
        /// </summary>
        void ApplyCenter()
        {
            float x, y, z;
            if (!Parse(centerFields[0], out x) || !Parse(centerFields[1], out y) || !Parse(centerFields[2], out z))
            { p.Status = Loc.Text("Введи X, Y и Z числами.", "Enter numeric X, Y and Z coordinates."); return; }
            p.Orbit.SetCenter(new Vector3(x, y, z));
        }

        void OrbitPage()
        {
            if (orbitRevision != p.Orbit.Revision) SyncCenter();
            GUILayout.Label(Loc.Text("1. Выбери центр", "1. Choose a center"), heading);
            // inputs is cleared after the capture so every number field on the page reloads from
            // current values.
            Row(() => { Btn(Loc.Text("Объект под взглядом · ", "Surface under crosshair · ") + p.OrbitCenterKey.Value, () => { p.Orbit.CaptureLookedAt(); inputs.Clear(); });
                Btn(Loc.Text("Центр здесь, по камере", "Center at camera"), p.Orbit.CaptureHere); });
            GUILayout.Label(Loc.Text("Первый вариант выбирает точку на поверхности объекта. Второй — точную позицию камеры, в том числе внутри объекта. Центр остаётся неподвижным.", "The first option picks a surface point. The second uses the exact camera position, even inside an object. The center stays fixed."), label);
            Row(() => { Field("X", centerFields, 0); Field("Y", centerFields, 1); Field("Z", centerFields, 2); });
            Row(() => { Btn(Loc.Text("Применить центр", "Apply center"), ApplyCenter); Btn(Loc.Text("Сбросить ввод", "Reset input"), SyncCenter); });
            GUILayout.Label(p.Orbit.HasCenter ? Loc.Text("Центр задан.", "Center selected.") : Loc.Text("Центр пока не задан.", "No center selected yet."), label);
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("2. Настрой круг", "2. Configure the orbit"), heading);
            // Typed values accept the full range while the sliders cover less. Radius slides from
            // 0.25 to 50 and height from -30 to 30, although both accept up to 10000 when typed.
            Number("radius", Loc.Text("Радиус круга", "Orbit radius"), p.OrbitRadius, .25f, 10000f, 50f);
            Number("height", Loc.Text("Высота камеры над центром", "Camera height above center"), p.OrbitHeight, -10000f, 10000f, 30f, -30f);
            Number("orbitSpeed", Loc.Text("Скорость вращения, °/сек.", "Orbit speed, °/second"), p.OrbitSpeed, .1f, 180f, 90f);
            Number("startAngle", Loc.Text("Начальный угол, °", "Start angle, °"), p.OrbitStartAngle, 0f, 360f, 360f);
            // The time for a full orbit is 360 divided by the speed: 30 °/s gives 12.0 seconds.
            GUILayout.Label(Loc.Text("Полный круг: ", "Full orbit: ") + (360f / p.OrbitSpeed.Value).ToString("0.0") + Loc.Text(" сек. Камера всегда направлена в выбранный центр.", " seconds. The camera always faces the selected center."), label);
            GUILayout.Label(Loc.Text("Направление (вид сверху)", "Direction (viewed from above)"), label);
            Row(() => { OrbitDirection(true, Loc.Text("По часовой", "Clockwise")); OrbitDirection(false, Loc.Text("Против часовой", "Counterclockwise")); });
            bool loop = GUILayout.Toggle(p.OrbitLoop.Value, Loc.Text(" Крутиться непрерывно; без галочки — один круг", " Loop continuously; uncheck for one full orbit"), toggle);
            // Changing the loop setting stops any running take before the new value is stored.
            if (loop != p.OrbitLoop.Value) { p.StopTakes(); p.OrbitLoop.Value = loop; }
            Btn(Loc.Text("Взять радиус, высоту и начальный угол по камере", "Fit radius, height and start angle to camera"), () => { p.Orbit.FitToCamera(); inputs.Clear(); });
            GUILayout.Space(8f); GUILayout.Label(Loc.Text("3. Сними дубль", "3. Record a take"), heading);
            Row(() => { Btn(Loc.Text("Показать начальный ракурс", "Preview starting view"), p.Orbit.Preview);
                Btn(p.Orbit.Playing ? Loc.Text("Повторить с начала", "Restart from beginning") : Loc.Text("Запустить · ", "Start · ") + p.OrbitPlayKey.Value, p.Orbit.Play); });
            Row(() => { Btn(p.Orbit.Paused ? Loc.Text("Продолжить", "Resume") : Loc.Text("Пауза", "Pause"), () => { if(p.Orbit.Playing){ p.Orbit.Paused=!p.Orbit.Paused; Close(true);} });
                Btn(Loc.Text("Остановить облёт", "Stop orbit"), p.StopTakes); });
            GUILayout.Label(Loc.Text("Дубль начинается после заданной паузы. Изменение параметров останавливает движение; снова нажми «Запустить». Радиус считается по горизонтали, высота задаётся отдельно. Камера проходит сквозь стены.", "The take starts after the selected delay. Editing settings stops movement; press Start again. Radius is horizontal; height is separate. The camera passes through walls."), label);
        }

        /// <summary>
        /// The local selected hides the field and only marks which of the two buttons is active.
        /// Choosing the direction already in use does nothing; a real change stops any take before
        /// storing it.
        /// </summary>
        void OrbitDirection(bool clockwise, string text)
        {
            Color old = GUI.backgroundColor; bool selected = p.OrbitClockwise.Value == clockwise;
            if (selected) GUI.backgroundColor = new Color(.35f, .8f, 1f);
            Btn((selected ? "● " : "○ ") + text, () =>
            {
                if (p.OrbitClockwise.Value != clockwise) { p.StopTakes(); p.OrbitClockwise.Value = clockwise; }
            });
            GUI.backgroundColor = old;
        }

        /// <summary>
        /// Round-trip "R" format with invariant culture, so parsing the text back gives the same
        /// float.
        /// </summary>
        static string Format(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A comma becomes a point, so "1,5" reads as 1.5 in any locale. Null is treated as empty
        /// text and fails to parse, and NaN and infinity are rejected through CameraMath.Finite.
        /// </summary>
        static bool Parse(string s, out float value) { return float.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && CameraMath.Finite(value); }
        /// <summary>
        /// A null buffer is drawn as an empty field.
        /// </summary>
        void Field(string name, string[] values, int index) { GUILayout.Label(name, label, GUILayout.Width(92f)); values[index] = GUILayout.TextField(values[index] ?? "", field, GUILayout.Width(175f)); }

        /// <summary>
        /// For config-backed values: any change, typed or slid, stops running takes before the
        /// entry is written.
        /// </summary>
        void Number(string id, LocalizedText name, BepInEx.Configuration.ConfigEntry<float> setting, float min, float max, float sliderMax, float? sliderMin = null)
        {
            LiveNumber(id, name, setting.Value, min, max, sliderMax, v => { p.StopTakes(); setting.Value = v; }, sliderMin);
        }

        /// <summary>
        /// A text box with Apply plus a slider, both feeding apply. Typed values are checked
        /// against min..max; the slider covers sliderMin (or min if none is given) up to sliderMax.
        /// </summary>
        void LiveNumber(string id, LocalizedText name, float current, float min, float max, float sliderMax,
            Action<float> apply, float? sliderMin = null)
        {
            // The buffer is seeded from the live value only once. Later outside changes appear in
            // the box only after inputs is cleared or the slider moves.
            if (!inputs.ContainsKey(id)) inputs[id] = Format(current);
            Row(() =>
            {
                GUILayout.Label(name, label, GUILayout.Width(360f));
                inputs[id] = GUILayout.TextField(inputs[id], field, GUILayout.Width(140f));
                Btn(Loc.Text("Применить", "Apply"), () =>
                {
                    float value;
                    // Unparsable or out-of-range text shows the allowed range and applies nothing.
                    if (!Parse(inputs[id], out value) || value < min || value > max)
                    { p.Status = Loc.Text("Допустимые значения: {0} … {1}", "Allowed range: {0} … {1}", min, max); return; }
                    apply(value); p.Status = Loc.Text("{0}: {1}", "{0}: {1}", name, Format(value));
                });
            });
            // The slider shows the current value clamped into its range. A value outside it, such
            // as a radius of 200 against a maximum of 50, sits at the end and is not changed
            // unless the slider is dragged.
            float lowerBound = sliderMin ?? min;
            float clamped = Mathf.Clamp(current, lowerBound, sliderMax);
            float changed = GUILayout.HorizontalSlider(clamped, lowerBound, sliderMax);
            // Slider changes apply immediately during the GUI pass rather than through pending.
            // The 0.0001 threshold ignores float noise from an untouched slider, and the box is
            // rewritten to the new value.
            if (Math.Abs(changed - clamped) > .0001f) { apply(changed); inputs[id] = Format(changed); }
        }

        /// <summary>
        /// Lays out the controls drawn by action side by side in one horizontal row.
        /// </summary>
        void Row(Action action) { GUILayout.BeginHorizontal(); action(); GUILayout.EndHorizontal(); }
        /// <summary>
        /// A click stores the action for the next Tick instead of running it in the middle of the
        /// GUI pass.
        /// </summary>
        void Btn(string text, Action action) { if (GUILayout.Button(text, button, GUILayout.MinHeight(42f))) pending = action; }
    }
}
