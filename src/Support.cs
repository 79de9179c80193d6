/*
 * Saves a filming spot in BepInEx config: seed, corrected height, the level it was in, the player
 * pose relative to that level and, if present, the free camera pose. On a new run it forces the
 * saved seed and keeps extending world generation until the saved height is loaded, then teleports
 * there. Harmony patches on WorldLoader.Initialize and GenerateLevels drive BeforeInitialize,
 * BeforeGeneration and AfterInitialize in that order. AfterInitialize or ReturnNow arms a restore,
 * and repeated Tick calls advance it. Parsing and matching rules sit in the stateless
 * WorldSessionRules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using WhiteKnuckle.Cinema;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema
{
    /// <summary>
    /// Holds the per-world restore state machine. Its config entries persist across game sessions,
    /// while the private fields below live only for one loader.
    /// </summary>
    internal sealed class WorldSession
    {
        private readonly CinemaPlugin p;
        internal readonly ConfigEntry<bool> SeedLocked;
        internal readonly ConfigEntry<bool> HeightLocked;
        internal readonly ConfigEntry<int> Seed;
        internal readonly ConfigEntry<float> Height;
        private readonly ConfigEntry<bool> anchorValid, cameraSaved;
        private readonly ConfigEntry<int> anchorSeed;
        private readonly ConfigEntry<string> anchorScene, anchorMode, anchorBranch, anchorLevel;
        private readonly ConfigEntry<float> anchorLow, localX, localY, localZ, yaw, pitch, roll,
            cameraX, cameraY, cameraZ, cameraPitch, cameraYaw, cameraRoll, cameraFov;
        /// <summary>
        /// world is the loader a restore belongs to; seedPending is the loader still waiting for
        /// its seed in BeforeGeneration.
        /// </summary>
        private WorldLoader world, seedPending;
        /// <summary>
        /// freshRun marks an Initialize that starts a new run rather than a loaded save; exact
        /// picks the saved level-local pose over a plain height-only placement.
        /// </summary>
        private bool freshRun, restorePending, prepared, exact;
        /// <summary>
        /// stableFrames counts consecutive undisturbed ready frames; chunks counts generation
        /// continuations started by Tick.
        /// </summary>
        private int stableFrames, chunks;
        /// <summary>
        /// started anchors the 180 second timeout; waitUntil delays the next check after a
        /// continuation.
        /// </summary>
        private float started, waitUntil;

        internal bool Restoring { get { return restorePending; } }
        internal bool HasAnchor { get { return anchorValid.Value; } }
        /// <summary>
        /// Falls back to the configured seed while no loader exists.
        /// </summary>
        internal int CurrentSeed { get { return WorldLoader.instance != null ? WorldLoader.instance.startingSeed : Seed.Value; } }
        internal float CurrentHeight { get { return CL_GameManager.gMan != null ? CL_GameManager.gMan.GetPlayerCorrectedHeight() : 0f; } }
        internal string PlaceName { get { return !anchorValid.Value ? Loc.Text("Только высота — место ещё не сохранено", "Height only — no saved location yet") : anchorLevel.Value; } }

        internal WorldSession(CinemaPlugin plugin)
        {
            p = plugin;
            SeedLocked = p.Config.Bind("World", "SeedLocked", false, Loc.Config("Красный закрытый замок: повторять сид нового забега. Зелёный открытый: случайный мир.", "Red closed lock: reuse the seed for new runs. Green open lock: random world."));
            Seed = p.Config.Bind("World", "Seed", 0, Loc.Config("Стартовый сид. -1 зарезервирован игрой и не поддерживается; 0 — допустимый фиксированный сид.", "Starting seed. -1 is reserved by the game; 0 is a valid fixed seed."));
            HeightLocked = p.Config.Bind("World", "HeightLocked", false, Loc.Config("Возвращаться к высоте/точке съёмки при начале нового забега. Включает съёмочные читы и ноуклип.", "Return to the filming height/location on a new run. Enables filming cheats and noclip."));
            Height = F("World", "Height");
            anchorValid = B("HasAnchor"); cameraSaved = B("CameraSaved");
            anchorSeed = p.Config.Bind("Shot", "Seed", 0, Loc.Config("Сид сохранённого места.", "Seed of the saved location."));
            anchorScene = S("Scene"); anchorMode = S("Mode"); anchorBranch = S("Branch"); anchorLevel = S("Level");
            anchorLow = F("Shot", "LevelEntranceHeight");
            localX = F("Shot", "LocalX"); localY = F("Shot", "LocalY"); localZ = F("Shot", "LocalZ");
            yaw = F("Shot", "Yaw"); pitch = F("Shot", "Pitch"); roll = F("Shot", "Roll");
            cameraX = F("Shot", "CameraX"); cameraY = F("Shot", "CameraHeight"); cameraZ = F("Shot", "CameraZ");
            cameraPitch = F("Shot", "CameraPitch"); cameraYaw = F("Shot", "CameraYaw"); cameraRoll = F("Shot", "CameraRoll");
            cameraFov = F("Shot", "CameraFov", 90f);
            // A stored -1 cannot be locked, so the lock is switched off at load and the user is
            // told.
            if (Seed.Value == -1)
            {
                SeedLocked.Value = false;
                p.Status = Loc.Text("Сид -1 служебный: фиксация отключена. Введи другой сид.", "Seed -1 is reserved: lock disabled. Enter another seed.");
            }
            // A height outside the valid range read from config also disables automatic return.
            if (!WorldSessionRules.ValidHeight(Height.Value))
            {
                HeightLocked.Value = false;
                p.Status = Loc.Text("Некорректная высота: автоматический возврат отключён.", "Invalid height: automatic return disabled.");
            }
        }
        /// <summary>
        /// Binds a float in the given section, defaulting to 0 unless a value is passed, as with
        /// the field of view of 90.
        /// </summary>
        private ConfigEntry<float> F(string section, string key, float value = 0f) { return p.Config.Bind(section, key, value, Loc.Config("Параметр сохранённой точки съёмки.", "Saved filming location parameter.")); }
        private ConfigEntry<bool> B(string key) { return p.Config.Bind("Shot", key, false, Loc.Config("Данные сохранённой точки.", "Saved location data.")); }
        private ConfigEntry<string> S(string key) { return p.Config.Bind("Shot", key, "", Loc.Config("Данные сохранённой точки.", "Saved location data.")); }
        /// <summary>
        /// Builds a key from mode name, leaderboard affix and hardmode flag. It is compared with
        /// the saved mode string, and with no gamemode it returns an empty string.
        /// </summary>
        private static string Mode()
        {
            M_Gamemode g = CL_GameManager.GetBaseGamemode();
            return g != null ? g.GetGamemodeName(true) + "|" + g.GetLeaderboardSettingAffix() + "|" + CL_GameManager.IsHardmode() : "";
        }
        private void Save() { p.Config.Save(); }
        /// <summary>
        /// Cancels any running restore before changing the seed. An unlocked seed is still stored
        /// so it can be locked later.
        /// </summary>
        internal bool ApplySeed(string text, bool locked)
        {
            int value;
            if (!WorldSessionRules.TrySeed(text, out value))
            {
                p.Status = Loc.Text("Сид — целое 32-битное число. Значение -1 зарезервировано игрой.", "The seed must be a 32-bit integer. -1 is reserved by the game."); return false;
            }
            Cancel(false); Seed.Value = value; SeedLocked.Value = locked; Save();
            p.Status = locked ? Loc.Text("Сид закреплён: {0}. Применится при новом забеге.", "Seed locked: {0}. Applies on a new run.", value) : Loc.Text("Случайный сид при каждом новом забеге. Введённое число сохранено.", "Random seed for each new run. The entered number is retained.");
            return true;
        }
        /// <summary>
        /// Copies the running world's seed and keeps the current lock state.
        /// </summary>
        internal void UseCurrentSeed() { if (Ready()) ApplySeed(CurrentSeed.ToString(CultureInfo.InvariantCulture), SeedLocked.Value); }
        internal bool ApplyHeight(string text, bool locked)
        {
            float value;
            if (!WorldSessionRules.TryHeight(text, out value))
            {
                p.Status = Loc.Text("Высота: от -1000 до 1000000 м, без NaN и бесконечности.", "Height must be between -1000 and 1000000 m, with no NaN or infinity."); return false;
            }
            Cancel(false);
            // Moving the height more than 0.05 m invalidates the saved place and camera, which
            // describe another spot; 120.00 to 120.04 keeps them, 120 to 121 clears them.
            if (!WorldSessionRules.SameHeight(Height.Value, value))
            {
                anchorValid.Value = false;
                cameraSaved.Value = false;
            }
            Height.Value = value; HeightLocked.Value = locked;
            // If the player already stands at the locked height, the spot is captured immediately
            // so an exact restore is possible.
            if (locked && Ready() && WorldSessionRules.SameHeight(CurrentHeight, value)) Capture(false);
            Save();
            p.Status = locked ? Loc.Text("Высота закреплена. Возврат при новом забеге; для точного места закрепи также сид.", "Height locked. Return on a new run; also lock the seed to reuse an exact location.") : Loc.Text("Автовозврат выключен. Высота и сохранённое место оставлены.", "Automatic return disabled. Height and saved location retained.");
            return true;
        }
        /// <summary>
        /// True only once a loader and game manager exist, the world is initialized and loaded, no
        /// load is in progress and the player exists.
        /// </summary>
        internal bool Ready() { return WorldLoader.instance != null && CL_GameManager.gMan != null && WorldLoader.initialized && WorldLoader.isLoaded && !CL_GameManager.IsLoading() && ENT_Player.playerObject != null; }
        /// <summary>
        /// lockBoth also locks the current seed and height so the next run returns here exactly.
        /// </summary>
        internal bool Capture(bool lockBoth)
        {
            if (!Ready()) { p.Status = Loc.Text("Дождись загрузки забега, затем запомни место.", "Wait for the run to load, then save the location."); return false; }
            WorldLoader w = WorldLoader.instance;
            WorldLoader.LevelInfo info = WorldLoader.GetCurrentLevelFromBounds();
            ENT_Player pl = ENT_Player.playerObject;
            if (info == null || info.GetLevel() == null || info.branch == null) { p.Status = Loc.Text("Не удалось определить участок мира под игроком.", "Could not identify the player's world section."); return false; }
            // Only the root branch can be restored, because Tick searches only the loader's
            // current branch for a target.
            if (info.branch.id != "branch-root") { p.Status = Loc.Text("Автовозврат пока поддерживает основной мир. В отдельной боковой ветке место не сохранено.", "Automatic return currently supports the main world. Location was not saved in this side branch."); return false; }
            // Storing the position in the level's local space lets RestoreAt rebuild it with
            // TransformPoint wherever the level is placed.
            Vector3 local = info.GetLevel().transform.InverseTransformPoint(pl.transform.position);
            if (!CameraRoute.ValidPosition(local) || !WorldSessionRules.ValidHeight(CurrentHeight)) { p.Status = Loc.Text("Положение за пределами поддерживаемого диапазона.", "Position is outside the supported range."); return false; }
            Cancel(false);
            // Autosave is paused so every field is written by one Save call; the finally block
            // restores the flag even if a step throws.
            bool saveOnSet = p.Config.SaveOnConfigSet; p.Config.SaveOnConfigSet = false;
            try
            {
                // anchorValid is cleared first and set true only after every field is written, so
                // a throw midway leaves no valid half-written anchor.
                anchorValid.Value = false; Height.Value = CurrentHeight;
                anchorSeed.Value = w.startingSeed; anchorScene.Value = SceneManager.GetActiveScene().name; anchorMode.Value = Mode();
                // anchorLow holds the level's corrected low bound, which Tick uses to tell apart
                // levels with the same name.
                anchorBranch.Value = info.branch.id; anchorLevel.Value = info.GetLevel().levelName; anchorLow.Value = CorrectedY(info.lowBounds);
                localX.Value = local.x; localY.Value = local.y; localZ.Value = local.z;
                Vector3 r = pl.GetCurrentPlayerRotation(); yaw.Value = r.y; pitch.Value = r.x; roll.Value = r.z;
                Camera c = CameraTools.FreeCamera; cameraSaved.Value = c != null;
                if (c != null)
                {
                    // The camera is stored in corrected coordinates; RestoreAt converts its Y back
                    // by subtracting CorrectedY(0).
                    Vector3 fp = CL_GameManager.gMan.GetCorrectedPosition(c.transform.position);
                    Vector3 fr = c.transform.rotation.eulerAngles;
                    cameraX.Value = fp.x; cameraY.Value = fp.y; cameraZ.Value = fp.z;
                    cameraPitch.Value = fr.x; cameraYaw.Value = fr.y; cameraRoll.Value = fr.z; cameraFov.Value = c.fieldOfView;
                }
                anchorValid.Value = true;
                if (lockBoth) { Seed.Value = w.startingSeed; SeedLocked.Value = true; HeightLocked.Value = true; }
                Save();
            }
            finally { p.Config.SaveOnConfigSet = saveOnSet; }
            p.Status = Loc.Text("Место сохранено: {0}, {1:0.0} м; сид {2}.", "Location saved: {0}, {1:0.0} m; seed {2}.", anchorLevel.Value, Height.Value, anchorSeed.Value);
            return true;
        }

        /// <summary>
        /// Runs in the Initialize prefix. Any older restore is cancelled, and freshRun excludes
        /// session-save loads, debug worlds and inactive loaders.
        /// </summary>
        internal void BeforeInitialize(WorldLoader loader)
        {
            Cancel(false);
            world = loader;
            seedPending = null;
            freshRun = !CL_SaveManager.loadSessionSaveOnLoad && !loader.isDebugWorld && loader.active && loader.gameObject.activeSelf;
            if (!freshRun) return;
            // An unlocked run passes "0" as the preset. A locked seed of 0 is sent as "1" instead,
            // and the real value is written later in BeforeGeneration.
            WorldLoader.SetPresetSeed(SeedLocked.Value ? (Seed.Value == 0 ? "1" : Seed.Value.ToString(CultureInfo.InvariantCulture)) : "0");
            loader.seed = 0;
            // Marks this loader so only its first GenerateLevels call receives the locked seed.
            if (SeedLocked.Value) seedPending = loader;
        }
        /// <summary>
        /// Runs in the GenerateLevels prefix. Clearing seedPending means later calls, including
        /// Tick's continuations, leave the seed alone.
        /// </summary>
        internal void BeforeGeneration(WorldLoader loader)
        {
            if (loader != seedPending) return;
            seedPending = null;
            loader.seed = Seed.Value;
            loader.startingSeed = Seed.Value;
            WorldLoader.customSeed = true;
        }
        /// <summary>
        /// Runs in the Initialize postfix and ignores loaders other than the one seen in
        /// BeforeInitialize.
        /// </summary>
        internal void AfterInitialize(WorldLoader loader)
        {
            if (loader != world) return;
            // customSeed is set again after Initialize so the locked seed stays flagged as custom.
            if (freshRun && SeedLocked.Value) WorldLoader.customSeed = true;
            if (!freshRun)
            {
                if (HeightLocked.Value) p.Status = Loc.Text("Продолжение игрового сохранения: его мир сохранён. Для съёмочной точки начни новый забег.", "Continuing a saved game preserves its world. Start a new run to use the filming location.");
                return;
            }
            if (HeightLocked.Value) BeginRestore();
        }
        /// <summary>
        /// Manual restore inside the current world; with a locked seed it refuses a world built
        /// from a different seed.
        /// </summary>
        internal void ReturnNow()
        {
            if (!Ready()) { p.Status = Loc.Text("Сначала дождись загрузки мира.", "Wait for the world to load first."); return; }
            if (SeedLocked.Value && CurrentSeed != Seed.Value) { p.Status = Loc.Text("Сид текущего мира отличается. Нажми «Перезапустить с этими настройками».", "The current world seed differs. Choose 'Restart with these settings'."); return; }
            world = WorldLoader.instance; BeginRestore(); p.Menu.Close(true);
        }
        /// <summary>
        /// An invalid height leaves restorePending false, so Tick does nothing. Setting waitUntil
        /// to started means no initial delay.
        /// </summary>
        private void BeginRestore()
        {
            restorePending = WorldSessionRules.ValidHeight(Height.Value);
            prepared = false; stableFrames = chunks = 0; started = Time.realtimeSinceStartup; waitUntil = started;
        }
        /// <summary>
        /// chunks is not cleared here; BeginRestore resets it for the next attempt.
        /// </summary>
        internal void Cancel(bool announce = true)
        {
            restorePending = false; prepared = false; stableFrames = 0;
            if (announce) p.Status = Loc.Text("Автовозврат остановлен. Текущая загрузка мира завершится штатно.", "Automatic return stopped. The current world load will finish normally.");
        }
        /// <summary>
        /// Stops takes and closes the menu before reloading the scene, which starts a new run
        /// through the patches.
        /// </summary>
        internal void Restart()
        {
            if (!Ready()) { p.Status = Loc.Text("Перезапуск доступен после загрузки забега.", "Restart is available after the run loads."); return; }
            Cancel(false); p.StopTakes(); p.Menu.Close(true); CL_GameManager.gMan.RestartScene();
        }
        /// <summary>
        /// Maps a world Y to the game's corrected height, with X and Z fixed at zero.
        /// </summary>
        private static float CorrectedY(float y) { return CL_GameManager.gMan.GetCorrectedPosition(new Vector3(0f, y, 0f)).y; }
        /// <summary>
        /// Each call either waits, fails, restores, or starts one more generation chunk. It gives
        /// up after 180 s of real time or 64 chunks.
        /// </summary>
        internal void Tick()
        {
            if (!restorePending) return;
            // A replaced or destroyed loader ends the restore silently.
            if (world == null || world != WorldLoader.instance) { Cancel(false); return; }
            if (Time.realtimeSinceStartup - started > 180f) { Fail(Loc.Text("Не удалось дождаться точки за 180 секунд. Автовозврат остановлен.", "The location did not become available within 180 seconds. Automatic return stopped.")); return; }
            // Any menu, pause, console, lost focus or unready frame resets the counter, so three
            // undisturbed frames in a row are needed.
            if (!Ready() || p.Menu.Visible || CL_GameManager.gMan.isPaused || CommandConsole.IsConsoleVisible() || !Application.isFocused) { stableFrames = 0; return; }
            if (++stableFrames < 3 || Time.realtimeSinceStartup < waitUntil) return;
            WorldLoader.BranchInfo branch = world.currentBranch;
            if (branch == null || branch.levelTracker == null || branch.levelTracker.Count == 0) return;
            // Decided once per restore: whether the anchor can be used, then cheats on and freecam
            // off before teleporting.
            if (!prepared)
            {
                prepared = true;
                exact = WorldSessionRules.CanUseAnchor(anchorValid.Value, SeedLocked.Value, anchorSeed.Value, CurrentSeed, anchorScene.Value, SceneManager.GetActiveScene().name, anchorMode.Value, Mode(), anchorBranch.Value, world.currentBranch.id);
                // Matching seed with a differing scene, mode or branch fails rather than silently
                // falling back to height-only placement.
                if (anchorValid.Value && SeedLocked.Value && anchorSeed.Value == CurrentSeed && !exact)
                {
                    Fail(Loc.Text("Режим, сцена или ветка отличаются от сохранённого места. Выбери исходный режим или задай новую высоту.", "The mode, scene or branch differs from the saved location. Select the original mode or set a new height.")); return;
                }
                p.StopTakes(); p.EnableFilmingCheats(); if (CameraTools.Freecam) p.ToggleFreecam();
            }
            WorldLoader.LevelInfo target = null;
            float high = float.NegativeInfinity, low = float.PositiveInfinity;
            // low and high track the corrected extent of all loaded levels and feed the failure
            // checks below.
            foreach (WorldLoader.LevelInfo info in branch.levelTracker)
            {
                M_Level level = info.GetLevel();
                if (level == null) continue;
                float a = CorrectedY(info.lowBounds), b = CorrectedY(info.highBounds);
                high = Mathf.Max(high, Mathf.Max(a, b)); low = Mathf.Min(low, Mathf.Min(a, b));
                // Exact mode matches level name and a low bound within 0.5 m, and the last match
                // wins. Height-only takes the first level whose bounds contain the height within
                // 0.1 m.
                if (exact) { if (level.levelName == anchorLevel.Value && Mathf.Abs(a - anchorLow.Value) < 0.5f) target = info; }
                else if (target == null && WorldSessionRules.Inside(Height.Value, a, b)) target = info;
            }
            if (target != null) { RestoreAt(target); return; }
            // The target is more than 0.1 m below everything loaded, so extending upward cannot
            // reach it.
            if (Height.Value < low - 0.1f) { Fail(Loc.Text("Нужный участок уже выгружен или высота ниже мира. Перезапусти забег с этими настройками.", "The section has unloaded or the height is below the world. Restart with these settings.")); return; }
            // Something loaded already reaches over 5 m above the target, yet no level matched;
            // with target 200 and high 210 this fails.
            if (high > Height.Value + 5f) { Fail(Loc.Text("Сохранённый участок не совпал с миром. Проверь сид, режим и версию игры; место не подменено.", "The saved section does not match this world. Check the seed, mode and game version. No substitute location was used.")); return; }
            if (++chunks > 64) { Fail(Loc.Text("Достигнут предел 64 догрузок. Уменьши высоту и повтори.", "Reached the limit of 64 world continuations. Lower the height and try again.")); return; }
            M_Level last = branch.levelTracker[branch.levelTracker.Count - 1].GetLevel();
            // Generation cannot go on past a level flagged as last.
            if (last == null || last.IsLastLevel()) { Fail(Loc.Text("Достигнут конец этого мира. Заданная высота недоступна.", "Reached the end of this world. The requested height is unavailable.")); return; }
            // The player is moved to the newest level's spawn, that level continues generating,
            // and the loader's GenerateLevels coroutine is invoked by reflection with seedOffset 1
            // to append levels after it.
            ENT_Player.playerObject.Teleport(last.GetSpawnPosition(), last.transform.rotation, false);
            last.ContinueGeneration();
            WorldLoader.GenerationParameters gp = new WorldLoader.GenerationParameters();
            gp.lastRegion = last.region; gp.seedOffset = 1;
            IEnumerator generation = (IEnumerator)AccessTools.Method(typeof(WorldLoader), "GenerateLevels", new Type[] { typeof(WorldLoader.BranchInfo), typeof(WorldLoader.GenerationParameters) }).Invoke(world, new object[] { branch, gp });
            world.StartCoroutine(generation);
            // Resets the frame counter and waits 0.15 s so the new levels can appear before the
            // next scan.
            stableFrames = 0; waitUntil = Time.realtimeSinceStartup + 0.15f;
            p.Status = Loc.Text("Загружаю участок до {0:0.0} м…", "Loading the section up to {0:0.0} m…", Height.Value);
        }
        /// <summary>
        /// Exact mode rebuilds the saved level-local point. Height-only uses the spawn's X and Z
        /// and turns the corrected height into world Y.
        /// </summary>
        private void RestoreAt(WorldLoader.LevelInfo info)
        {
            M_Level level = info.GetLevel(); ENT_Player pl = ENT_Player.playerObject;
            Vector3 pos;
            if (exact) pos = level.transform.TransformPoint(new Vector3(localX.Value, localY.Value, localZ.Value));
            else { pos = level.GetSpawnPosition(); pos.y = Height.Value - CorrectedY(0f); }
            if (!CameraRoute.ValidPosition(pos)) { Fail(Loc.Text("Сохранённые координаты повреждены. Запомни место заново.", "Saved coordinates are invalid. Save the location again.")); return; }
            // The level is activated and made the current branch level before the teleport.
            level.gameObject.SetActive(true); world.ChangeToLevelBranch(level);
            // The teleport uses only yaw; SetPlayerRotation then applies the full saved pitch, yaw
            // and roll.
            Quaternion rotation = exact ? Quaternion.Euler(0f, yaw.Value, 0f) : level.transform.rotation;
            pl.Teleport(pos, rotation, false);
            if (exact) pl.SetPlayerRotation(new Vector3(pitch.Value, yaw.Value, roll.Value));
            pl.ResetCameraInterpolation();
            // The camera pose is applied only for an exact restore with a saved camera, and only
            // if freecam can be turned on.
            if (exact && cameraSaved.Value && p.EnsureFreecam())
            {
                Vector3 fp = new Vector3(cameraX.Value, cameraY.Value - CorrectedY(0f), cameraZ.Value);
                if (CameraRoute.ValidPosition(fp)) CameraTools.ApplyPose(CameraTools.FreeCamera, fp, Quaternion.Euler(cameraPitch.Value, cameraYaw.Value, cameraRoll.Value), cameraFov.Value);
            }
            // Success ends the restore the same way a failure does.
            Cancel(false);
            p.Status = exact ? Loc.Text("Возврат в сохранённое место выполнен. Сид {0}.", "Returned to the saved location. Seed {0}.", CurrentSeed) : Loc.Text("Высота {0:0.0} м. Сохрани точное место, если этот ракурс подходит.", "Height {0:0.0} m. Save this exact location if the view is suitable.", Height.Value);
        }
        /// <summary>
        /// Stops the restore and reports why.
        /// </summary>
        private void Fail(LocalizedText message) { Cancel(false); p.Status = message; }
    }
    [HarmonyPatch(typeof(WorldLoader), "Initialize")]
    internal static class WorldSessionInitializePatch
    {
        /// <summary>
        /// Both hooks go through Guard and do nothing while no plugin instance exists.
        /// </summary>
        private static void Prefix(WorldLoader __instance) { CinemaPlugin p = CinemaPlugin.Instance; if (p != null) p.Guard(delegate { p.Session.BeforeInitialize(__instance); }); }
        private static void Postfix(WorldLoader __instance) { CinemaPlugin p = CinemaPlugin.Instance; if (p != null) p.Guard(delegate { p.Session.AfterInitialize(__instance); }); }
    }
    [HarmonyPatch(typeof(WorldLoader), "GenerateLevels")]
    internal static class WorldSessionGenerationPatch
    {
        /// <summary>
        /// Also fires for Tick's reflective GenerateLevels calls, which BeforeGeneration ignores
        /// once seedPending is cleared.
        /// </summary>
        private static void Prefix(WorldLoader __instance) { CinemaPlugin p = CinemaPlugin.Instance; if (p != null) p.Guard(delegate { p.Session.BeforeGeneration(__instance); }); }
    }
    internal static class WorldSessionRules
    {
        internal const float MinHeight = -1000f, MaxHeight = 1000000f;
        internal static bool TrySeed(string text, out int seed)
        {
            // Accepts surrounding whitespace and a sign; overflow and -1 both return false.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seed) && seed != -1;
        }
        internal static bool TryHeight(string text, out float height)
        {
            // A comma becomes a dot so "12,5" parses as 12.5; null becomes empty text and fails.
            return float.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out height) && ValidHeight(height);
        }
        internal static bool ValidHeight(float height) { return !float.IsNaN(height) && !float.IsInfinity(height) && height >= MinHeight && height <= MaxHeight; }
        /// <summary>
        /// Heights within 0.05 m count as the same.
        /// </summary>
        internal static bool SameHeight(float a, float b) { return Math.Abs(a - b) <= 0.05f; }
        /// <summary>
        /// Bound order does not matter, and a 0.1 m margin applies on both ends.
        /// </summary>
        internal static bool Inside(float height, float low, float high) { return height >= Math.Min(low, high) - 0.1f && height <= Math.Max(low, high) + 0.1f; }
        /// <summary>
        /// Requires a valid anchor, a locked seed and the same seed, scene, mode and branch.
        /// </summary>
        internal static bool CanUseAnchor(bool hasAnchor, bool locked, int anchorSeed, int runSeed, string savedScene, string scene, string savedMode, string mode, string savedBranch, string branch)
        {
            return hasAnchor && locked && anchorSeed == runSeed && savedScene == scene && savedMode == mode && savedBranch == branch;
        }
    }

    internal struct CameraMark { internal Vector3 Position; internal Quaternion Rotation; internal float Fov; }
}
