/*
 * Persists per-world lighting edits and manages up to 16 movable lights built from the game's
 * CL_Lamp component. CinemaLightingStore subscribes to change events from the plugin's Lights and
 * SceneLights objects, copies each edit into a LightingProfile, and writes it to a file under the
 * BepInEx config folder half a second after the last change. Its Tick must run every frame: it
 * resets on leaving a run, and once the world is loaded and location restore finishes it loads the
 * profile named by a world key and restores blackout and placed lights; every two seconds it
 * rebinds saved level-light overrides to lamps in newly loaded sections. CinemaLights creates,
 * edits, purges and deletes the placed lights, and keeps the last used settings in the Lighting
 * config section as defaults for new lights.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace WhiteKnuckle.Cinema
{
    /// <summary>
    /// Holds the profile for the current world. Ready is false until a profile loads and stays
    /// false after any read or write error, and the constructor wires it into Lights.CanEdit, so an
    /// error also blocks editing.
    /// </summary>
    internal sealed class CinemaLightingStore
    {
        private readonly CinemaPlugin p;
        private LightingProfile profile;
        /// <summary>
        /// WorldLoader instance the profile was loaded for; a different instance forces a reload.
        /// </summary>
        private WorldLoader owner;
        private string file;
        /// <summary>
        /// dirty marks unsaved profile edits, failed latches after an error until Reset, and
        /// applying suppresses capture while restoring or clearing, so restored state is not
        /// written back as edits.
        /// </summary>
        private bool dirty, failed, applying;
        /// <summary>
        /// saveAt is the debounce deadline for the next write; scanAt is when Rebind runs next.
        /// </summary>
        private float saveAt, scanAt;
        /// <summary>
        /// Maps a level-light anchor to the lamp its override was last applied to, so Rebind can
        /// skip overrides that are still in place.
        /// </summary>
        private readonly Dictionary<string, CL_Lamp> bound = new Dictionary<string, CL_Lamp>(StringComparer.Ordinal);
        /// <summary>
        /// Number of saved level overrides whose lamp was not found in the last Rebind pass, for
        /// example because its section is not loaded yet.
        /// </summary>
        internal int PendingCount { get; private set; }
        internal bool Ready { get { return profile != null && !failed; } }
        /// <summary>
        /// Status text chosen in priority order: an error outranks not ready, a clean profile
        /// reports the pending count, and unsaved edits show the saving message.
        /// </summary>
        internal LocalizedText State
        {
            get
            {
                if (failed) return Loc.Text("Не удалось прочитать/сохранить профиль света. Файл сохранён для восстановления; см. LogOutput.log.", "Could not read/save the lighting profile. The existing file is preserved; see LogOutput.log.");
                if (!Ready) return Loc.Text("Сохранение света будет доступно после загрузки мира и возврата на место.", "Lighting saves become available after the world loads and location restore finishes.");
                if (!dirty) return Loc.Text("Свет сохранён автоматически. Ожидают загрузки участка: {0}.", "Lighting saved automatically. Waiting for a level section: {0}.", PendingCount);
                return Loc.Text("Сохраняю освещение…", "Saving lighting…");
            }
        }

        /// <summary>
        /// Gates light editing on Ready and subscribes to every edit event; the handlers ignore
        /// events until a profile is loaded.
        /// </summary>
        internal CinemaLightingStore(CinemaPlugin plugin)
        {
            p = plugin;
            p.Lights.CanEdit = () => Ready;
            p.Lights.Changed += CaptureCinema;
            p.SceneLights.Changed += CaptureLevel;
            p.SceneLights.AllReset += ResetLevel;
            p.SceneLights.BlackoutChanged += CaptureBlackout;
        }
        /// <summary>
        /// Builds the profile identity from the game version, the module id of the game assembly,
        /// scene name, gamemode name and leaderboard affix, hard mode flag and starting seed, so a
        /// change in any of these starts a separate profile. Invariant culture keeps the seed text
        /// the same across locales.
        /// </summary>
        private static string WorldKey()
        {
            M_Gamemode mode = CL_GameManager.GetBaseGamemode();
            return Application.version + "|" + typeof(CL_Lamp).Assembly.ManifestModule.ModuleVersionId.ToString("N") + "|" + SceneManager.GetActiveScene().name + "|" + (mode == null ? "" : mode.GetGamemodeName(true) + "|" + mode.GetLeaderboardSettingAffix()) + "|" + CL_GameManager.IsHardmode() + "|" + WorldLoader.instance.startingSeed.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Debounces saving: each change pushes the write deadline to half a second from now, so a
        /// slider drag writes once after it stops.
        /// </summary>
        private void Changed() { dirty = true; saveAt = Time.realtimeSinceStartup + .5f; }
        private void CaptureCinema()
        {
            if (applying || !Ready) return;
            profile.cinema = p.Lights.Capture(); Changed();
        }
        private void CaptureLevel(CinemaSceneLight light)
        {
            // Null or dead lights are ignored, as are events raised during restore.
            if (applying || !Ready || light == null || !light.Alive) return;
            SavedLevelLight data = LightingAnchor.Capture(light.Source);
            // A null capture means the lamp has no anchor in a loaded section, so nothing is
            // stored and the status warns that the edit will not persist.
            if (data == null) { p.Status = Loc.Text("Этот свет пока не привязан к загруженному участку. Изменение временное; повтори после загрузки.", "This light has no loaded section anchor yet. The change is temporary; retry after loading."); return; }
            // Removing any entry with the same anchor first keeps one entry per anchor for edits
            // made here. A light back at its defaults (Changed false) is dropped from both the
            // profile and the bindings.
            profile.level.RemoveAll(x => x.anchor == data.anchor);
            if (light.Changed) { data.allowInBlackout = light.AllowInBlackout; data.enabled = light.Enabled; data.brightness = light.Brightness; profile.level.Add(data); bound[data.anchor] = light.Source; }
            else bound.Remove(data.anchor);
            Changed();
        }
        private void CaptureBlackout() { if (!applying && Ready) { profile.blackout = p.SceneLights.Blackout; Changed(); } }
        /// <summary>
        /// A global reset discards every saved level override and binding.
        /// </summary>
        private void ResetLevel() { if (!applying && Ready) { profile.level.Clear(); bound.Clear(); PendingCount = 0; Changed(); } }
        /// <summary>
        /// Leaving the game or entering a load tears the profile down. Otherwise nothing happens
        /// until the world is initialized and loaded, FX is up and the session has finished
        /// restoring its location.
        /// </summary>
        internal void Tick()
        {
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading() || WorldLoader.instance == null) { if (owner != null || profile != null) Reset(); return; }
            if (!WorldLoader.initialized || !WorldLoader.isLoaded || p.Session.Restoring || FXManager.fxMan == null) return;
            string key = WorldKey();
            // Reload when the WorldLoader instance is new or the world key no longer matches, for
            // example a different seed or mode under the same loader.
            if (owner != WorldLoader.instance || profile != null && profile.world != key)
            {
                // Reset saves pending edits for the old world before the new file path is chosen.
                Reset(); owner = WorldLoader.instance;
                file = Path.Combine(Paths.ConfigPath, "WKCinema", "lighting", LightingProfile.FileName(key));
                try
                {
                    // applying is set before restoring so the blackout and light restores do not
                    // re-enter the capture handlers. The finally block clears it even if Read or a
                    // restore throws, and the catch latches failed.
                    profile = LightingProfile.Read(file, key); applying = true;
                    p.SceneLights.RestoreBlackout(profile.blackout);
                    foreach (SavedCinemaLight light in profile.cinema) p.Lights.RestoreSaved(light);
                    p.LogLighting("Lighting profile loaded: " + profile.cinema.Count + " Cinema lights, " + profile.level.Count + " level overrides.");
                }
                catch (Exception ex) { Fail(ex); }
                finally { applying = false; }
                // Zeroing scanAt makes the first Rebind run on this same tick.
                scanAt = 0;
            }
            if (!Ready) return;
            if (dirty && Time.realtimeSinceStartup >= saveAt) Save(false);
            // Rescans every two seconds of real time, unaffected by time scale, to catch sections
            // that loaded since the last pass.
            if (Time.realtimeSinceStartup >= scanAt) { scanAt = Time.realtimeSinceStartup + 2f; Rebind(); }
        }
        /// <summary>
        /// Collects saved overrides whose bound lamp is missing, destroyed or no longer overridden.
        /// It then scans all CL_Lamp objects, inactive ones included, and applies each pending
        /// override to an eligible lamp whose anchor and position both match. Matched anchors leave
        /// pending, so each override binds to one lamp per pass, and whatever remains becomes
        /// PendingCount. Example: 5 overrides, 3 still bound and 1 matched now gives PendingCount
        /// 1.
        /// </summary>
        private void Rebind()
        {
            PendingCount = 0;
            Dictionary<string, SavedLevelLight> pending = new Dictionary<string, SavedLevelLight>(StringComparer.Ordinal);
            foreach (SavedLevelLight light in profile.level)
            {
                // This local shadows the bound field, which is reached as this.bound.
                CL_Lamp bound;
                if (!this.bound.TryGetValue(light.anchor, out bound) || bound == null || !p.SceneLights.HasOverride(bound)) pending.Add(light.anchor, light);
            }
            // Skips the scene-wide search when everything is already bound.
            if (pending.Count == 0) return;
            foreach (CL_Lamp lamp in UnityEngine.Object.FindObjectsByType<CL_Lamp>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!p.SceneLights.Eligible(lamp)) continue;
                SavedLevelLight key = LightingAnchor.Capture(lamp), light; if (key == null || !pending.TryGetValue(key.anchor, out light) || !LightingAnchor.SamePosition(light, key)) continue;
                p.SceneLights.RestoreOverride(lamp, light.enabled, light.brightness, light.allowInBlackout); this.bound[light.anchor] = lamp; pending.Remove(light.anchor);
            }
            PendingCount = pending.Count;
        }
        internal void SaveNow() { Save(true); }
        /// <summary>
        /// announce is true for a manual save: it writes even without changes and always reports to
        /// the status line. Automatic saves write only when dirty and stay quiet.
        /// </summary>
        private void Save(bool announce)
        {
            if (!Ready) { if (announce) p.Status = State; return; }
            try { if (dirty || announce) profile.Write(file); dirty = false; if (announce) p.Status = Loc.Text("Расстановка и изменения света сохранены для этого сида и режима.", "Placed lights and level overrides saved for this seed and mode."); }
            catch (Exception ex) { Fail(ex); }
        }
        /// <summary>
        /// Setting failed makes Ready false, which stops capturing, saving and editing until Reset
        /// clears it on the next world change or exit.
        /// </summary>
        private void Fail(Exception ex) { failed = true; p.Status = State; p.LogLighting("Lighting profile error (existing file left intact): " + ex); }
        /// <summary>
        /// Saves outstanding edits first, then removes placed lights and scene overrides with
        /// applying set, so their events are not captured into the profile about to be dropped.
        /// </summary>
        internal void Reset()
        {
            if (dirty) Save(false); applying = true;
            try { p.Lights.Clear(false); p.SceneLights.Clear(); } finally { applying = false; }
            profile = null; owner = null; file = null; dirty = failed = false; PendingCount = 0; bound.Clear();
        }
        internal void Flush() { if (dirty) Save(false); }
    }

    // ============================== CINEMA LIGHTS ==============================
    /// <summary>Custom movable Cinema lights, up to 16 at a time.</summary>
    internal sealed class CinemaLights
    {
        /// <summary>
        /// Cap on placed lights, checked by Add, CopySource and RestoreSaved.
        /// </summary>
        internal const int Maximum = 16;
        private readonly CinemaPlugin p;
        /// <summary>
        /// Last used settings for new lights, stored in the Lighting config section; the setters
        /// below write back to them through Remember.
        /// </summary>
        private readonly ConfigEntry<float> intensity, range, red, green, blue, spotAngle, temperature;
        private readonly ConfigEntry<bool> useTemperature;
        /// <summary>
        /// Optional gate set by the store; when it returns false, adding, copying and enabling all
        /// are refused.
        /// </summary>
        internal Func<bool> CanEdit;
        /// <summary>
        /// Config-save debounce, kept separately from the profile's.
        /// </summary>
        private bool dirty;
        private float saveAt;

        /// <summary>
        /// Snapshots the live lights for the profile. Positions go through GetCorrectedPosition and
        /// are mapped back in RestoreSaved, and rotation is stored as Euler pitch, yaw and roll.
        /// </summary>
        internal List<SavedCinemaLight> Capture()
        {
            List<SavedCinemaLight> result = new List<SavedCinemaLight>();
            foreach (CinemaLight l in lights)
            {
                if (!l.Alive) continue;
                Vector3 position = CL_GameManager.gMan.GetCorrectedPosition(l.Position), rotation = l.Root.transform.rotation.eulerAngles;
                result.Add(new SavedCinemaLight { id = l.PersistentId, x = position.x, y = position.y, z = position.z, yaw = rotation.y, pitch = rotation.x, roll = rotation.z, intensity = l.Source.intensity, range = l.Source.range, red = l.Tint.r, green = l.Tint.g, blue = l.Tint.b, angle = l.ConeAngle, temperature = l.Temperature, useTemperature = l.UseTemperature, enabled = l.Source.enabled, spot = l.Spotlight });
            }
            return result;
        }
        /// <summary>
        /// Creates a placed light from a game lamp's pose and settings, clamped into the editor's
        /// ranges. A lamp angle of 0 yields a point light and anything above yields a spotlight;
        /// temperature mode is off with 6500 K kept. The slot check comes first because
        /// RestoreSaved returns silently when full.
        /// </summary>
        internal bool CopySource(CL_Lamp source)
        {
            if (source == null || CanEdit != null && !CanEdit() || FXManager.fxMan == null || lights.Count >= Maximum) { p.Status = Loc.Text("Сначала загрузи мир и освободи место среди {0} источников Cinema.", "Load the world and free a slot among the {0} Cinema lights first.", Maximum); return false; }
            Vector3 position = CL_GameManager.gMan.GetCorrectedPosition(source.transform.position), euler = source.transform.rotation.eulerAngles;
            SavedCinemaLight data = new SavedCinemaLight { id = Guid.NewGuid().ToString("N"), x = position.x, y = position.y, z = position.z, yaw = euler.y, pitch = euler.x, roll = euler.z, enabled = true, intensity = Mathf.Clamp(source.intensity, .1f, 20), range = Mathf.Clamp(source.range, .01f, 100), red = Mathf.Clamp01(source.color.r), green = Mathf.Clamp01(source.color.g), blue = Mathf.Clamp01(source.color.b), spot = source.angle > 0, angle = Mathf.Clamp(source.angle, 1, 120), temperature = 6500 };
            if (!data.Valid()) return false;
            RestoreSaved(data); NotifyChanged(); p.Status = Loc.Text("Свет Cinema создан в точке выбранного источника. Его можно настраивать независимо от игры.", "A Cinema light was created at the selected source. You can adjust it independently of the game."); return true;
        }

        /// <summary>
        /// Rebuilds one light from saved data. Invalid data, an id already held by a live light, or
        /// a full list is skipped without notice. The new light becomes selected and Changed is not
        /// raised, so loading a profile does not mark it edited. On failure the half-built object
        /// is destroyed and the exception passes to the caller.
        /// </summary>
        internal void RestoreSaved(SavedCinemaLight data)
        {
            if (!data.Valid() || lights.Exists(x => x.PersistentId == data.id && x.Alive) || lights.Count >= Maximum) return;
            GameObject root = null;
            try
            {
                // Built inactive and marked DontSave, so the lamp is fully configured before it
                // activates and the object is kept out of scene saves.
                root = new GameObject("WKCinema Light " + nextId); root.SetActive(false);
                root.hideFlags = HideFlags.DontSave;
                // Reverses the correction from Capture by subtracting the corrected height of the
                // origin: if that height is 100 and the saved y is 103, the light sits at y 3.
                float ground = CL_GameManager.gMan.GetCorrectedPosition(Vector3.zero).y;
                root.transform.position = new Vector3(data.x, data.y - ground, data.z);
                root.transform.rotation = Quaternion.Euler(data.pitch, data.yaw, data.roll);
                CL_Lamp cinema = root.AddComponent<CL_Lamp>();
                // An angle of 0 marks a point light; the saved cone angle is kept in ConeAngle
                // either way.
                cinema.lampActive = true; cinema.angle = data.spot ? data.angle : 0f; cinema.anim = CL_Lamp.Animations.None;
                cinema.isEffector = false; cinema.corruptionIntensity = 0; cinema.bypassLightmap = 1; cinema.prioritizeOnEnable = true;
                cinema.intensity = data.intensity; cinema.range = cinema.curRange = data.range; Color tintValue = new Color(data.red, data.green, data.blue, 1);
                cinema.SetColor(data.useTemperature ? TemperatureColor(data.temperature) : tintValue); cinema.InstantFade(1); cinema.enabled = data.enabled;
                root.SetActive(true);
                CinemaLight light = new CinemaLight { Id = nextId++, PersistentId = data.id, Root = root, Source = cinema, ConeAngle = data.angle, Temperature = data.temperature, UseTemperature = data.useTemperature, Tint = tintValue };
                CaptureAngles(light); lights.Add(light); selectedId = light.Id;
            }
            catch { if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); } throw; }
        }
        /// <summary>
        /// Derives Yaw and Pitch from the forward vector. Pitch is minus the arcsine of its y, so
        /// looking straight down (y = -1) gives 90; yaw is atan2(x, z) shifted into 0–360, so
        /// forward (-1, 0, 0) gives -90 + 360 = 270. Clamping y keeps Asin in range when rounding
        /// lands just past ±1.
        /// </summary>
        private static void CaptureAngles(CinemaLight light)
        {
            Vector3 f = light.Root.transform.forward; light.Pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1, 1)) * 180 / Math.PI); light.Yaw = (float)((Math.Atan2(f.x, f.z) * 180 / Math.PI + 360) % 360);
        }
        /// <summary>
        /// Toggling uses the remembered ConeAngle, so turning a spotlight off and on again restores
        /// its beam.
        /// </summary>
        internal void SetSpotlight(CinemaLight light, bool value) { if (Owns(light)) { light.Source.angle = value ? light.ConeAngle : 0; NotifyChanged(); } }
        /// <summary>
        /// Clamps to 1–120 degrees; a point light only stores the new angle for when it becomes a
        /// spotlight again.
        /// </summary>
        internal void SetAngle(CinemaLight light, float value)
        {
            if (!Owns(light) || !CameraMath.Finite(value)) return; bool wasSpot = light.Spotlight; light.ConeAngle = Mathf.Clamp(value, 1, 120);
            if (wasSpot) light.Source.angle = light.ConeAngle; Remember(() => spotAngle.Value = light.ConeAngle);
        }
        internal void SetDirection(CinemaLight light, float yaw, float pitch)
        {
            if (!Owns(light) || !CameraMath.Finite(yaw) || !CameraMath.Finite(pitch)) return;
            // Yaw is wrapped into 0–360, so -30 becomes 330 and 725 becomes 5; roll is reset to 0.
            light.Yaw = (yaw % 360 + 360) % 360; light.Pitch = Mathf.Clamp(pitch, -90, 90); light.Root.transform.rotation = Quaternion.Euler(light.Pitch, light.Yaw, 0); NotifyChanged();
        }
        internal void AimAlongView(CinemaLight light)
        {
            Vector3 position; Quaternion rotation; if (!Owns(light) || !CurrentPose(out position, out rotation)) return;
            light.Root.transform.rotation = rotation; CaptureAngles(light); NotifyChanged();
            p.Status = Loc.Text("Софит №{0} направлен по текущему взгляду.", "Spotlight #{0} aimed along the current view.", light.Id);
        }
        /// <summary>
        /// Non-finite input falls back to 6500 K, and the value is clamped to 1500–12000 K before
        /// Unity's conversion.
        /// </summary>
        internal static Color TemperatureColor(float kelvin)
        {
            if (!CameraMath.Finite(kelvin)) kelvin = 6500;
            return Mathf.CorrelatedColorTemperatureToRGB(Mathf.Clamp(kelvin, 1500, 12000));
        }
        /// <summary>
        /// Switching modes reapplies the stored temperature or the stored tint, so neither value is
        /// lost.
        /// </summary>
        internal void SetTemperatureMode(CinemaLight light, bool value)
        {
            if (!Owns(light)) return; light.UseTemperature = value; light.Source.SetColor(value ? TemperatureColor(light.Temperature) : light.Tint); Remember(() => useTemperature.Value = value);
        }
        internal void SetTemperature(CinemaLight light, float value)
        {
            // Setting a temperature also switches the light into temperature mode.
            if (!Owns(light) || !CameraMath.Finite(value)) return; light.Temperature = Mathf.Clamp(value, 1500, 12000); light.UseTemperature = true; light.Source.SetColor(TemperatureColor(light.Temperature)); Remember(() => { temperature.Value = light.Temperature; useTemperature.Value = true; });
        }

        internal event Action Changed;
        private void NotifyChanged() { if (Changed != null) Changed(); }
        internal IReadOnlyList<CinemaLight> Items { get { return lights; } }
        /// <summary>
        /// The selected light, or null when its id is gone or its object is dead.
        /// </summary>
        internal CinemaLight Selected { get { return lights.Find(x => x.Id == selectedId && x.Alive); } }
        internal bool ContainsSource(CL_Lamp source) { return lights.Exists(x => x.Source == source); }
        private readonly List<CinemaLight> lights = new List<CinemaLight>();
        /// <summary>
        /// Display ids start at 1 and are never reused; -1 means nothing is selected.
        /// </summary>
        private int nextId = 1, selectedId = -1;
        internal CinemaLights(CinemaPlugin plugin)
        {
            p = plugin;
            intensity = F("Intensity", 2, 0, 20, Loc.Text("Яркость нового источника света", "New light intensity"));
            range = F("Range", 12, .01f, 100, Loc.Text("Дальность нового источника света, м", "New light range, m"));
            red = F("Red", 1, 0, 1, Loc.Text("Красный канал нового света, 0–1", "New light red channel, 0–1"));
            green = F("Green", 1, 0, 1, Loc.Text("Зелёный канал нового света, 0–1", "New light green channel, 0–1"));
            blue = F("Blue", 1, 0, 1, Loc.Text("Синий канал нового света, 0–1", "New light blue channel, 0–1"));
            spotAngle = F("SpotAngle", 45, 1, 120, Loc.Text("Угол луча нового софита, градусы", "New spotlight beam angle, degrees"));
            temperature = F("TemperatureKelvin", 6500, 1500, 12000, Loc.Text("Цветовая температура нового света, K", "New light color temperature, K"));
            useTemperature = p.Config.Bind("Lighting", "UseTemperature", false, Loc.Config("Использовать цветовую температуру вместо RGB", "Use color temperature instead of RGB"));
        }
        /// <summary>
        /// Binds a float with an acceptable range; a stored non-finite value is reset to the
        /// default.
        /// </summary>
        private ConfigEntry<float> F(string name, float value, float min, float max, LocalizedText text)
        { var entry = p.Config.Bind("Lighting", name, value, new ConfigDescription(text.Bilingual, new AcceptableValueRange<float>(min, max))); if (!CameraMath.Finite(entry.Value)) entry.Value = value; return entry; }

        private static bool Finite(Vector3 v) { return CameraMath.Finite(v.x) && CameraMath.Finite(v.y) && CameraMath.Finite(v.z); }
        /// <summary>
        /// Uses the free camera when it is on, otherwise the player camera. It fails with a status
        /// message outside a run or when the camera pose has non-finite values.
        /// </summary>
        private bool CurrentPose(out Vector3 position, out Quaternion rotation)
        {
            position = default(Vector3); rotation = Quaternion.identity;
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) { p.Status = Loc.Text("Начни забег, чтобы поставить свет.", "Start a run to place a light."); return false; }
            ENT_Player player = ENT_Player.playerObject; Camera camera = CameraTools.Freecam ? CameraTools.FreeCamera : (player == null ? null : player.cam);
            if (camera == null || !Finite(camera.transform.position) || !Finite(camera.transform.forward)) { p.Status = Loc.Text("Текущая камера пока недоступна.", "The current camera is not available yet."); return false; }
            position = camera.transform.position; rotation = camera.transform.rotation; return true;
        }

        internal void AddHere()
        {
            Add(false);
        }
        internal void AddSpotHere()
        {
            Add(true);
        }
        /// <summary>
        /// Places a new light at the camera pose using the remembered defaults. Tick runs first to
        /// purge dead lights so the slot count is current. Unlike RestoreSaved, this raises Changed
        /// so the store captures the new light.
        /// </summary>
        private void Add(bool spot)
        {
            if (CanEdit != null && !CanEdit()) { p.Status = Loc.Text("Дождись загрузки мира и профиля света.", "Wait for the world and lighting profile to load."); return; }
            Tick();
            Vector3 position; Quaternion rotation;
            if (!CurrentPose(out position, out rotation)) return;
            if (FXManager.fxMan == null) { p.Status = Loc.Text("Освещение уровня ещё не готово. Попробуй после загрузки.", "Level lighting is not ready yet. Try again after loading."); return; }
            if (lights.Count >= Maximum) { p.Status = Loc.Text("Можно поставить до {0} источников. Удали ненужный свет.", "You can place up to {0} lights. Remove an unused light first.", Maximum); return; }
            GameObject root = null;
            try
            {
                root = new GameObject("WKCinema Light " + nextId);
                root.SetActive(false);
                root.hideFlags = HideFlags.DontSave;
                root.transform.position = position;
                root.transform.rotation = rotation;
                CL_Lamp cinemaLight = root.AddComponent<CL_Lamp>();
                cinemaLight.lampActive = true;
                cinemaLight.angle = spot ? spotAngle.Value : 0f;
                cinemaLight.anim = CL_Lamp.Animations.None;
                cinemaLight.isEffector = false;
                cinemaLight.corruptionIntensity = 0f;
                cinemaLight.bypassLightmap = 1f;
                cinemaLight.prioritizeOnEnable = true;
                cinemaLight.intensity = intensity.Value;
                cinemaLight.range = cinemaLight.curRange = range.Value;
                Color tint = new Color(red.Value, green.Value, blue.Value, 1f);
                cinemaLight.SetColor(useTemperature.Value ? TemperatureColor(temperature.Value) : tint);
                cinemaLight.InstantFade(1f);
                cinemaLight.enabled = true;
                root.SetActive(true);
                CinemaLight light = new CinemaLight { Id = nextId++, Root = root, Source = cinemaLight, ConeAngle = spotAngle.Value, Temperature = temperature.Value, UseTemperature = useTemperature.Value, Tint = tint };
                CaptureAngles(light); lights.Add(light); selectedId = light.Id; NotifyChanged();
                p.LogLighting("Light #" + light.Id + " created via CL_Lamp/FXManager; intensity=" + cinemaLight.intensity.ToString(CultureInfo.InvariantCulture) + "; range=" + cinemaLight.range.ToString(CultureInfo.InvariantCulture) + "; color=" + Hex(cinemaLight.color) + "; spot=" + spot + "; angle=" + cinemaLight.angle);
                p.Status = spot ? Loc.Text("Софит №{0} установлен здесь и направлен по взгляду.", "Spotlight #{0} placed here and aimed along your view.", light.Id) : Loc.Text("Свет №{0} установлен здесь и останется на месте.", "Light #{0} placed here; it will stay in place.", light.Id);
            }
            catch { if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); } throw; }
        }
        /// <summary>
        /// Ids that are unknown or belong to dead lights are ignored.
        /// </summary>
        internal void Select(int id) { if (lights.Exists(x => x.Id == id && x.Alive)) selectedId = id; }
        /// <summary>
        /// Guards every setter against lights that are null, dead or not in this list.
        /// </summary>
        private bool Owns(CinemaLight light) { return light != null && light.Alive && lights.Contains(light); }
        internal void MoveHere(CinemaLight light)
        { Vector3 position; Quaternion rotation; if (!Owns(light) || !CurrentPose(out position, out rotation)) return; light.Root.transform.position = position; NotifyChanged(); p.Status = Loc.Text("Свет №{0} перенесён в текущую позицию.", "Light #{0} moved to the current position.", light.Id); }
        internal void SetEnabled(CinemaLight light, bool value) { if (Owns(light) && light.Source.enabled != value) { light.Source.enabled = value; NotifyChanged(); } }
        /// <summary>
        /// Only disabled live lights are switched on, and Changed fires only when at least one was.
        /// </summary>
        internal void EnableAll()
        { if (CanEdit != null && !CanEdit()) return; bool changed = false; foreach (CinemaLight l in lights) if (l.Alive && !l.Source.enabled) { l.Source.enabled = true; changed = true; } if (changed) NotifyChanged(); p.Status = Loc.Text("Источники Cinema включены; их яркость и расстановка сохранены.", "Cinema lights enabled; intensity and placement are retained."); }
        internal void SetPosition(CinemaLight light, Vector3 position)
        {
            if (!Owns(light) || !Finite(position)) return; light.Root.transform.position = position; NotifyChanged();
        }
        internal void SetIntensity(CinemaLight light, float value)
        {
            if (!Owns(light) || !CameraMath.Finite(value)) return; value = Mathf.Clamp(value, 0, 20); light.Source.intensity = value; Remember(() => intensity.Value = value);
        }
        internal void SetRange(CinemaLight light, float value)
        {
            // range and curRange are set together, as at creation.
            if (!Owns(light) || !CameraMath.Finite(value)) return; value = Mathf.Clamp(value, .01f, 100); light.Source.range = light.Source.curRange = value; Remember(() => range.Value = value);
        }
        internal void SetColor(CinemaLight light, Color value)
        {
            if (!Owns(light) || !CameraMath.Finite(value.r) || !CameraMath.Finite(value.g) || !CameraMath.Finite(value.b)) return;
            value = new Color(Mathf.Clamp01(value.r), Mathf.Clamp01(value.g), Mathf.Clamp01(value.b), 1);
            light.Tint = value; light.UseTemperature = false; light.Source.SetColor(value);
            Remember(() => { red.Value = value.r; green.Value = value.g; blue.Value = value.b; useTemperature.Value = false; });
        }
        /// <summary>
        /// Applies config updates with SaveOnConfigSet off and restores the previous setting even
        /// if the update throws, so dragging a control does not write the config file on every
        /// step. The write happens in Tick half a second later via Flush. Changed still fires so
        /// the profile captures the edit.
        /// </summary>
        private void Remember(Action change)
        {
            bool previous = p.Config.SaveOnConfigSet;
            p.Config.SaveOnConfigSet = false;
            try { change(); dirty = true; saveAt = Time.realtimeSinceStartup + .5f; }
            finally { p.Config.SaveOnConfigSet = previous; }
            NotifyChanged();
        }
        internal void Flush()
        {
            if (dirty) { p.Config.Save(); dirty = false; }
        }
        /// <summary>
        /// Outside the game every light is removed. Dead lights are purged from the back so
        /// RemoveAt does not skip entries, and a lost selection moves to the first remaining light.
        /// </summary>
        internal void Tick()
        {
            if (!CL_GameManager.IsInGame()) { Clear(); return; }
            for (int i = lights.Count - 1; i >= 0; i--) if (!lights[i].Alive) { Destroy(lights[i]); lights.RemoveAt(i); }
            if (Selected == null) selectedId = lights.Count == 0 ? -1 : lights[0].Id;
            if (dirty && Time.realtimeSinceStartup >= saveAt) Flush();
        }
        /// <summary>
        /// Disables the lamp before deactivating and destroying its object.
        /// </summary>
        private static void Destroy(CinemaLight light)
        {
            if (light.Source != null) light.Source.enabled = false;
            if (light.Root != null) { light.Root.SetActive(false); UnityEngine.Object.Destroy(light.Root); }
        }
        /// <summary>
        /// The Tick afterwards picks a new selection if the deleted light was selected.
        /// </summary>
        internal void Delete(CinemaLight light)
        { if (light == null || !lights.Remove(light)) return; Destroy(light); Tick(); NotifyChanged(); p.Status = Loc.Text("Свет №{0} удалён.", "Light #{0} removed.", light.Id); }
        /// <summary>
        /// Also flushes pending config changes. Changed and the status message are raised only on
        /// announce, so the store's Reset clears without touching the profile.
        /// </summary>
        internal void Clear(bool announce = false)
        {
            foreach (CinemaLight l in lights) Destroy(l);
            lights.Clear(); selectedId = -1; Flush();
            if (announce) NotifyChanged();
            if (announce) p.Status = Loc.Text("Все источники света Cinema удалены.", "All Cinema lights removed.");
        }

        /// <summary>
        /// Shifts every live light vertically by the same amount, without raising Changed.
        /// </summary>
        internal void Offset(float amount)
        {
            if (!CameraMath.Finite(amount)) return;
            foreach (CinemaLight l in lights) if (l.Alive) l.Root.transform.position += Vector3.up * amount;
        }
        /// <summary>
        /// Parses six hex digits with an optional leading #. For example, #FF8000 gives red 1,
        /// green 128/255 ≈ 0.5 and blue 0; other lengths fail and leave white.
        /// </summary>
        internal static bool TryColor(string text, out Color value)
        {
            value = Color.white; text = (text ?? "").Trim(); if (text.StartsWith("#", StringComparison.Ordinal)) text = text.Substring(1);
            uint hex; if (text.Length != 6 || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex)) return false;
            value = new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f, 1f); return true;
        }
        /// <summary>
        /// Counterpart of TryColor: clamps each channel and writes two uppercase hex digits per
        /// channel, so (1, 0, 0) gives #FF0000.
        /// </summary>
        internal static string Hex(Color value) { return "#" + Mathf.RoundToInt(Mathf.Clamp01(value.r) * 255).ToString("X2", CultureInfo.InvariantCulture) + Mathf.RoundToInt(Mathf.Clamp01(value.g) * 255).ToString("X2", CultureInfo.InvariantCulture) + Mathf.RoundToInt(Mathf.Clamp01(value.b) * 255).ToString("X2", CultureInfo.InvariantCulture); }
    }
}
