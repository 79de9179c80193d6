/*
 * Keeps separate lens and look settings for the player view and the free camera, chosen everywhere
 * by a freecam flag, and stores them as BepInEx config entries. Field of view and near-plane
 * changes are applied to each camera in the Camera.onPreCull handler, recorded in a frame list,
 * and undone in onPostRender, so the camera keeps its own values outside rendering. Setting
 * changes go through Remember, which turns autosave off and schedules one save half a second
 * later; Tick performs that save, and Clear forces it. ZoomMotion moves a zoom multiplier linearly
 * from a start to an end value, TickZoom advances it, and stopping it writes the reached value
 * back into the saved zoom. Connect must be called to hook the render callbacks, and Tick must run
 * each frame to sync the free camera, advance zooms and flush saves.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Facepunch.Steamworks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema
{
    sealed class CinemaLens
    {
        /// <summary>
        /// Look settings for the player view; FreeLook holds the same settings for the free camera.
        /// </summary>
        internal readonly CinemaLookProfile PlayerLook;
        internal readonly CinemaLookProfile FreeLook;
        /// <summary>
        /// Player-look smoothing state: lookOwner is the camera the state belongs to, lookFrame is
        /// the frame whose result is cached in lookOutput, and lookRemainder is input not yet
        /// released.
        /// </summary>
        Camera lookOwner;
        int lookFrame = -1;
        Vector2 lookRemainder, lookOutput;
        internal readonly ZoomMotion PlayerMove, FreeMove;
        /// <summary>
        /// Slider previews take priority over both a running motion and the saved zoom in
        /// CurrentZoom, are not saved, and last until ClearSliderZoom.
        /// </summary>
        float? playerSliderZoom;
        float? freeSliderZoom;
        /// <summary>
        /// Upper bounds for every zoom multiplier and zoom speed clamp in this class and in
        /// ZoomMotion.
        /// </summary>
        internal const float MaxZoom = 100f, MaxZoomSpeed = 100f;
        readonly CinemaPlugin p;
        internal readonly ConfigEntry<float> PlayerFov, PlayerZoom, FreeFov, FreeZoom, FreeScale, WheelStep;
        internal readonly ConfigEntry<bool> PlayerOverride, WheelInvert;
        /// <summary>
        /// Becomes true once FreeFov holds a value taken from the free camera; SyncFreecam only
        /// pushes FreeFov onto a new free camera when it is set.
        /// </summary>
        readonly ConfigEntry<bool> freeConfigured;
        Camera freeOwner;
        /// <summary>
        /// freeOwner and wasFree detect a new free camera instance; connected stops double
        /// subscription; dirty and saveAt schedule the deferred save.
        /// </summary>
        bool wasFree, connected, dirty;
        float saveAt;
        /// <summary>
        /// One entry per camera changed in BeforeRender, with original and applied values, kept
        /// until that camera is restored.
        /// </summary>
        readonly List<Frame> frames = new List<Frame>(3);
        internal CinemaLookProfile Look(bool freecam)
        {
            return freecam ? FreeLook : PlayerLook;
        }
        /// <summary>
        /// For the free camera the smoothing time is the plugin's shared LookSmoothing entry and no
        /// separate entry is bound. Smoothing defaults to on only for the free camera, and only
        /// when that time is positive.
        /// </summary>
        CinemaLookProfile MakeLook(bool freecam)
        {
            string section = freecam ? "FreecamLook" : "PlayerLook";
            ConfigEntry<float> seconds = freecam ? p.LookSmoothing : F(section,
                "SmoothingSeconds", 0.15f, 0f, 2f, Loc.Text("Время сглаживания поворота, секунды", "Look smoothing time, seconds"));
            return new CinemaLookProfile(F(section, "SensitivityPercent", 100f, 1f, 300f,
                Loc.Text("Чувствительность и скорость поворота, % от игровой", "Look sensitivity and turn speed, % of native")), seconds,
                p.Config.Bind(section, "ScaleWithZoom", true, Loc.Config("Снижать чувствительность пропорционально зуму", "Reduce look sensitivity in proportion to zoom")),
                p.Config.Bind(section, "SmoothEnabled", freecam && seconds.Value > 0f, Loc.Config("Включить плавный поворот", "Enable smooth turning")));
        }
        /// <summary>
        /// Sensitivity is clamped to 1–300 percent and turned into a factor, then divided by the
        /// clamped zoom when scaling is on. Example: 150 with zoom 3 gives 1.5 / 3 = 0.5. Values
        /// failing the Finite check fall back to 100 and 1.
        /// </summary>
        internal static float LookGain(float sensitivity, float zoom, bool scaleWithZoom)
        {
            if (!CameraMath.Finite(sensitivity)) sensitivity = 100f;
            if (!CameraMath.Finite(zoom)) zoom = 1f;
            return Mathf.Clamp(sensitivity, 1f, 300f) / 100f /
                (scaleWithZoom ? Mathf.Clamp(zoom, 1f, MaxZoom) : 1f);
        }
        /// <summary>
        /// Returns 0 when smoothing is off or the time fails the Finite check, and ProcessLook
        /// treats 0 as direct response.
        /// </summary>
        internal float LookSeconds(bool freecam)
        {
            CinemaLookProfile look = Look(freecam);
            if (!look.Smooth.Value || !CameraMath.Finite(look.Seconds.Value)) return 0f;
            return Mathf.Clamp(look.Seconds.Value, 0f, 2f);
        }
        /// <summary>
        /// Each look setter clears the smoothing state first, so input already scaled by the old
        /// gain is dropped instead of being released under the new settings.
        /// </summary>
        internal void SetLookSensitivity(bool freecam, float value)
        {
            if (!CameraMath.Finite(value)) return;
            ClearLookInput();
            Remember(() => Look(freecam).Sensitivity.Value = Mathf.Clamp(value, 1f, 300f));
        }
        internal void SetLookScaling(bool freecam, bool value)
        {
            ClearLookInput();
            Remember(() => Look(freecam).ScaleWithZoom.Value = value);
        }
        internal void SetLookSeconds(bool freecam, float value)
        {
            if (!CameraMath.Finite(value)) return;
            ClearLookInput();
            Remember(() => Look(freecam).Seconds.Value = Mathf.Clamp(value, 0f, 2f));
        }
        /// <summary>
        /// Turning smoothing on with a time that is not positive also sets 0.15 seconds, so that
        /// turning it on has an effect. The wheel is refreshed and a status message is set.
        /// </summary>
        internal void SetLookSmooth(bool freecam, bool value)
        {
            ClearLookInput();
            if (freecam && !p.Automated) FreecamMemory.CancelLookDrift();
            CinemaLookProfile look = Look(freecam);
            Remember(() =>
            {
                if (value && (!CameraMath.Finite(look.Seconds.Value) || look.Seconds.Value <= 0f))
                    look.Seconds.Value = 0.15f;
                look.Smooth.Value = value;
            });
            if (p.Wheel != null) p.Wheel.Show(freecam);
            p.Status = value
                ? Loc.Text("Плавный поворот включён.", "Smooth turning enabled.")
                : Loc.Text("Сглаживание выключено. Прямой отклик мыши.", "Smoothing disabled. Direct mouse response.");
        }
        /// <summary>
        /// Acts only when the active mode could start a zoom, which means a loaded run and, for the
        /// player view, a closed inventory.
        /// </summary>
        internal void ToggleActiveSmoothing()
        {
            bool freecam = CameraTools.Freecam;
            if (CanStartZoom(freecam)) SetLookSmooth(freecam, !Look(freecam).Smooth.Value);
        }
        internal void ClearLookInput()
        {
            lookOwner = null;
            lookFrame = -1;
            lookRemainder = lookOutput = Vector2.zero;
        }
        /// <summary>
        /// Drops player smoothing state whenever the player view is not the one being used this
        /// frame: free camera active, take held, inventory open, no player, or a different camera.
        /// </summary>
        internal void MaintainLookInput()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (CameraTools.Freecam || p.HoldTake || CinemaInventory.IsOpen ||
                player == null || lookOwner != player.cam) ClearLookInput();
        }
        /// <summary>
        /// Input that fails the Finite check returns zero. When the lens does not apply, the raw
        /// input is returned unscaled. The free camera gets the scaled value directly with no
        /// smoothing here, and the player view gets exponential smoothing.
        /// </summary>
        internal Vector2 ProcessLook(bool freecam, Vector2 raw)
        {
            if (!CameraMath.Finite(raw.x) || !CameraMath.Finite(raw.y))
            {
                ClearLookInput();
                return Vector2.zero;
            }
            if (p.HoldTake || !CanStartZoom(freecam) || CinemaInventory.IsOpen)
            {
                ClearLookInput();
                return raw;
            }
            CinemaLookProfile look = Look(freecam);
            Vector2 target = raw * LookGain(look.Sensitivity.Value, CurrentZoom(freecam), look.ScaleWithZoom.Value);
            if (freecam) return target;
            Camera owner = ModeCamera(false);
            // A changed camera or a skipped frame starts smoothing fresh, so input held from an
            // earlier stretch is not released later.
            if (lookOwner != owner || lookFrame < Time.frameCount - 1) ClearLookInput();
            // Further calls in the same frame get the cached result, so a second caller does not
            // add input twice or use up the remainder twice.
            if (lookFrame == Time.frameCount) return lookOutput;
            lookOwner = owner;
            lookFrame = Time.frameCount;
            float seconds = LookSeconds(false), delta = Time.unscaledDeltaTime;
            if (seconds <= 0f)
            {
                lookRemainder = Vector2.zero;
                return lookOutput = target;
            }
            // With a zero or invalid frame time nothing can be released, so pending input is
            // dropped and this frame moves by zero.
            if (!CameraMath.Finite(delta) || delta <= 0f)
            {
                lookRemainder = Vector2.zero;
                return lookOutput = Vector2.zero;
            }
            lookRemainder += target;
            // Share of pending input released this frame. Example: delta 1/60 with 0.15 s gives 1
            // − e^(−0.111) ≈ 0.105, so about 10.5% is output and the rest stays in lookRemainder.
            // Over time the total output equals the total input.
            float tau = 1f - (float)Math.Exp(-delta / seconds);
            lookOutput = lookRemainder * tau;
            lookRemainder -= lookOutput;
            return lookOutput;
        }
        internal ZoomMotion Move(bool freecam)
        {
            return freecam ? FreeMove : PlayerMove;
        }
        internal void PreviewSliderZoom(bool freecam, float value)
        {
            if (!CameraMath.Finite(value)) return;
            if (freecam) freeSliderZoom = Mathf.Clamp(value, 1f, MaxZoom);
            else playerSliderZoom = Mathf.Clamp(value, 1f, MaxZoom);
        }
        /// <summary>
        /// Restoring the frames makes the next render work from the cameras' real values again.
        /// </summary>
        internal void ClearSliderZoom()
        {
            playerSliderZoom = freeSliderZoom = null;
            Restore();
        }
        /// <summary>
        /// Priority order: slider preview, then the value of a running motion for that mode, then
        /// the saved zoom entry.
        /// </summary>
        internal float CurrentZoom(bool freecam)
        {
            float? preview = freecam ? freeSliderZoom : playerSliderZoom;
            if (preview.HasValue) return preview.Value;
            ZoomMotion motion = Move(freecam);
            return motion.Playing ? motion.Value : (freecam ? FreeZoom.Value : PlayerZoom.Value);
        }
        ZoomMotion MakeMove(string section)
        {
            return new ZoomMotion(
                F(section, "ZoomStart", 1f, 1f, MaxZoom,
                    Loc.Text("Начальный зум динамического перехода, ×", "Dynamic zoom start multiplier")),
                F(section, "ZoomEnd", 2f, 1f, MaxZoom,
                    Loc.Text("Конечный зум динамического перехода, ×", "Dynamic zoom end multiplier")),
                F(section, "ZoomSpeed", 0.5f, 0.05f, MaxZoomSpeed,
                    Loc.Text("Скорость зума, кратность в секунду", "Zoom speed, multiplier per second")));
        }
        /// <summary>
        /// Only entries that belong to this mode's motion are accepted. Speed is clamped to
        /// 0.05–MaxZoomSpeed and start or end to 1–MaxZoom. A running zoom is stopped first, so its
        /// reached value is saved before the setting changes.
        /// </summary>
        internal void SetMoveSetting(bool freecam, ConfigEntry<float> setting, float value)
        {
            if (!CameraMath.Finite(value)) return;
            ZoomMotion move = Move(freecam);
            if (setting != move.Start && setting != move.End && setting != move.Speed) return;
            StopZoom(freecam);
            Remember(() => setting.Value = Mathf.Clamp(value, setting == move.Speed ? 0.05f : 1f,
                setting == move.Speed ? MaxZoomSpeed : MaxZoom));
        }
        static Camera ModeCamera(bool freecam)
        {
            if (freecam) return CameraTools.FreeCamera;
            ENT_Player player = ENT_Player.playerObject;
            return player == null ? null : player.cam;
        }
        /// <summary>
        /// A zoom may start only in a loaded run, when the requested mode is the active one and has
        /// a camera, and, for the player view, when the inventory is closed.
        /// </summary>
        internal bool CanStartZoom(bool freecam)
        {
            return CL_GameManager.IsInGame() && !CL_GameManager.IsLoading() &&
                CameraTools.Freecam == freecam && ModeCamera(freecam) != null &&
                (freecam || !CinemaInventory.IsOpen);
        }
        /// <summary>
        /// Undoes render changes and stops both motions before beginning. Advance(0) returns true
        /// when start equals end, because the span is zero, so that zoom stops and saves at once.
        /// The status message shows the raw config values and Duration.
        /// </summary>
        internal bool StartZoom(bool freecam)
        {
            if (!CanStartZoom(freecam))
            {
                p.Status = Loc.Text("Для запуска зума нужен выбранный вид в загруженном забеге. Закрой инвентарь.",
                    "To start zoom, use the selected view in a loaded run. Close the inventory.");
                return false;
            }
            Restore();
            StopAnimations();
            ZoomMotion motion = Move(freecam);
            motion.Begin(ModeCamera(freecam));
            // TickZoom does nothing while this plugin flag is set.
            p.BlockCameraFrame = true;
            if (motion.Advance(0f)) StopZoom(freecam);
            p.Status = Loc.Text("Зум: ×{0:0.##} → ×{1:0.##}, {2:0.##} с. Повторное нажатие останавливает на текущем значении.",
                "Zoom: ×{0:0.##} → ×{1:0.##}, {2:0.##} s. Press again to stop at the current value.", motion.Start.Value, motion.End.Value, motion.Duration);
            return true;
        }
        /// <summary>
        /// The reached value is read before Playing is cleared, because afterwards CurrentZoom
        /// would give the saved zoom. It is then written into that saved zoom, so the view stays
        /// where the motion stopped.
        /// </summary>
        internal void StopZoom(bool freecam)
        {
            ZoomMotion motion = Move(freecam);
            if (!motion.Playing) return;
            float value = motion.Value;
            motion.Playing = false;
            motion.Owner = null;
            Remember(() =>
            {
                if (freecam) FreeZoom.Value = value;
                else PlayerZoom.Value = value;
            });
        }
        internal void StopAnimations()
        {
            StopZoom(false);
            StopZoom(true);
        }
        internal void ToggleZoom()
        {
            bool freecam = CameraTools.Freecam;
            if (Move(freecam).Playing)
            {
                StopZoom(freecam);
                p.Status = Loc.Text("Зум остановлен на ×{0:0.##}.", "Zoom stopped at ×{0:0.##}.", CurrentZoom(freecam));
            }
            else StartZoom(freecam);
        }
        /// <summary>
        /// Sets the saved zoom to the motion's start value, which also stops a running motion in
        /// that mode.
        /// </summary>
        internal void PreviewZoom(bool freecam)
        {
            if (freecam) SetFreeZoom(FreeMove.Start.Value);
            else SetPlayerZoom(PlayerMove.Start.Value);
        }
        /// <summary>
        /// Both owners are checked before advancing, so a motion left in the inactive mode is
        /// stopped. Only the active mode advances, and not while a take is held, the frame is
        /// blocked, the player inventory is open, or a route or orbit is paused or still in its
        /// delay. Automated runs use a fixed 1/60 s step.
        /// </summary>
        void TickZoom()
        {
            CheckOwner(false);
            CheckOwner(true);
            bool freecam = CameraTools.Freecam;
            ZoomMotion motion = Move(freecam);
            if (!motion.Playing || p.HoldTake || p.BlockCameraFrame ||
                (!freecam && CinemaInventory.IsOpen)) return;
            if (p.Route.Playing && (p.Route.Paused || p.Route.DelayRemaining > 0) ||
                p.Orbit.Playing && (p.Orbit.Paused || p.Orbit.DelayRemaining > 0)) return;
            float seconds = p.Automated ? 1f / 60f : Time.unscaledDeltaTime;
            if (motion.Advance(seconds)) StopZoom(freecam);
        }
        /// <summary>
        /// Stops a motion when its mode is no longer active or its camera has been replaced or
        /// lost. StopZoom returns at once if the motion is not playing.
        /// </summary>
        void CheckOwner(bool freecam)
        {
            ZoomMotion motion = Move(freecam);
            if (!motion.Playing || CameraTools.Freecam != freecam || motion.Owner == null ||
                motion.Owner != ModeCamera(freecam)) StopZoom(freecam);
        }
        // A malformed saved value restores a finite default instead of generating NaN fields.
        internal CinemaLens(CinemaPlugin plugin)
        {
            // PlayerLook and FreeLook are built last, after the entries they sit beside.
            p = plugin;
            PlayerOverride = p.Config.Bind("PlayerLens", "OverrideFov", false, Loc.Config("Свой угол обзора игрока вместо игрового", "Override the player's native field of view"));
            PlayerFov = F("PlayerLens", "BaseFov", 90f, 10f, 140f, Loc.Text("Базовый FOV игрока, градусы", "Player base FOV, degrees"));
            PlayerZoom = F("PlayerLens", "Zoom", 1f, 1f, MaxZoom, Loc.Text("Зум игрока по центру кадра, кратность", "Player centered zoom multiplier"));
            FreeFov = F("FreecamLens", "BaseFov", 90f, 10f, 140f, Loc.Text("Базовый FOV фрикама, градусы", "Freecam base FOV, degrees"));
            FreeZoom = F("FreecamLens", "Zoom", 1f, 1f, MaxZoom, Loc.Text("Зум фрикама по центру кадра, кратность", "Freecam centered zoom multiplier"));
            FreeScale = F("Camera", "Scale", 1f, 0.001f, 100f,
                Loc.Text("Масштаб фрикама: шаг полёта и съёмка вблизи. 1 — обычный размер", "Freecam scale: movement steps and close-up clearance. 1 is normal size"));
            freeConfigured = p.Config.Bind("FreecamLens", "Configured", false, Loc.Config("Сохранён отдельный FOV фрикама", "A separate freecam FOV has been saved"));
            PlayerMove = MakeMove("PlayerLens");
            FreeMove = MakeMove("FreecamLens");
            WheelStep = F("ZoomWheel", "Step", 0.25f, 0.01f, 1f, Loc.Text("Изменение зума за деление колёсика, ×", "Zoom multiplier change per wheel notch"));
            WheelInvert = p.Config.Bind("ZoomWheel", "Invert", true, Loc.Config("Инвертировать колёсико зума для игрока и фрикама. Вкл.: от себя — приблизить, к себе — отдалить. Выкл.: наоборот.", "Invert zoom wheel for player and freecam. On: away zooms in, toward you zooms out. Off: reverse direction."));
            PlayerLook = MakeLook(false);
            FreeLook = MakeLook(true);
        }
        /// <summary>
        /// Binds a float entry whose description carries the min–max range and the text's Bilingual
        /// string.
        /// </summary>
        ConfigEntry<float> F(string section, string key, float value, float min, float max, LocalizedText text)
        {
            ConfigEntry<float> entry = p.Config.Bind(section, key, value, new ConfigDescription(text.Bilingual, new AcceptableValueRange<float>(min, max)));
            if (!CameraMath.Finite(entry.Value)) entry.Value = value;
            return entry;
        }
        /// <summary>
        /// Divides the tangent of half the field of view by the zoom. Example: 90° at zoom 2 gives
        /// tan 45° = 1, then 0.5, atan ≈ 26.57°, so the result is 53.13°. The input is clamped to
        /// 1–179° and zoom to 1–MaxZoom, and the result to 0.01–179°.
        /// </summary>
        internal static float Effective(float fov, float zoom)
        {
            if (!CameraMath.Finite(fov)) fov = 90f;
            if (!CameraMath.Finite(zoom)) zoom = 1f;
            double half = Math.Atan(Math.Tan(Mathf.Clamp(fov, 1f, 179f) * Math.PI / 360.0) / Mathf.Clamp(zoom, 1f, MaxZoom));
            return Mathf.Clamp((float)(half * 360.0 / Math.PI), 0.01f, 179f);
        }
        /// <summary>
        /// Native player field of view unless the override is on or there is no player camera; then
        /// the configured value is used.
        /// </summary>
        internal float PlayerBase
        {
            get
            {
                ENT_Player player = ENT_Player.playerObject;
                return !PlayerOverride.Value && player != null && player.cam != null ? BaseOf(player.cam) : PlayerFov.Value;
            }
        }
        internal float FreeBase
        {
            get
            {
                Camera camera = CameraTools.FreeCamera;
                return camera == null ? FreeFov.Value : BaseOf(camera);
            }
        }
        /// <summary>
        /// While a camera is inside a render, its fieldOfView holds the adjusted value, so the
        /// recorded original is returned in that case.
        /// </summary>
        float BaseOf(Camera camera)
        {
            foreach (Frame frame in frames) if (frame.Camera == camera) return frame.Original;
            return camera.fieldOfView;
        }
        /// <summary>
        /// Autosave is turned off during the change and its old setting is put back even if the
        /// change throws. Each call pushes the save half a second further away, so a run of slider
        /// changes ends in one save.
        /// </summary>
        void Remember(Action change)
        {
            bool save = p.Config.SaveOnConfigSet;
            p.Config.SaveOnConfigSet = false;
            try
            {
                change();
                dirty = true;
                saveAt = Time.realtimeSinceStartup + 0.5f;
            }
            finally { p.Config.SaveOnConfigSet = save; }
        }
        internal void Flush()
        {
            if (dirty) { p.Config.Save(); dirty = false; }
        }
        /// <summary>
        /// Setting a player field of view also turns the override on, so the value takes effect.
        /// </summary>
        internal void SetPlayerFov(float value)
        {
            if (!CameraMath.Finite(value)) return;
            StopZoom(false);
            Remember(() => { PlayerFov.Value = Mathf.Clamp(value, 10f, 140f); PlayerOverride.Value = true; });
        }
        internal void SetPlayerOverride(bool value)
        {
            StopZoom(false);
            Remember(() => PlayerOverride.Value = value);
        }
        internal void SetPlayerZoom(float value)
        {
            if (!CameraMath.Finite(value)) return;
            StopZoom(false);
            Remember(() => PlayerZoom.Value = Mathf.Clamp(value, 1f, MaxZoom));
        }
        internal void ResetPlayer()
        {
            StopZoom(false);
            Restore();
            Remember(() => { PlayerOverride.Value = false; PlayerFov.Value = 90f; PlayerZoom.Value = 1f; });
        }
        /// <summary>
        /// Takes are stopped and the render frames restored before the camera is written, so the
        /// new value replaces the camera's real field of view. Setting freeOwner and wasFree keeps
        /// SyncFreecam from treating this camera as new.
        /// </summary>
        internal void SetFreeFov(float value)
        {
            if (!CameraMath.Finite(value)) return;
            StopZoom(true);
            p.StopTakes();
            Restore();
            value = Mathf.Clamp(value, 10f, 140f);
            Remember(() => { FreeFov.Value = value; freeConfigured.Value = true; });
            Camera camera = CameraTools.FreeCamera;
            if (camera != null)
            {
                p.CameraTools.TrackSettings();
                camera.fieldOfView = value;
                FreecamMemory.Fov = value;
                freeOwner = camera;
                wasFree = true;
            }
        }
        internal void SetFreeZoom(float value)
        {
            if (!CameraMath.Finite(value)) return;
            StopZoom(true);
            p.StopTakes();
            Remember(() => FreeZoom.Value = Mathf.Clamp(value, 1f, MaxZoom));
        }
        internal void SetWheelStep(float value)
        {
            if (CameraMath.Finite(value)) Remember(() => WheelStep.Value = Mathf.Clamp(value, 0.01f, 1f));
        }
        internal void SetWheelInvert(bool value)
        {
            Remember(() => WheelInvert.Value = value);
        }
        /// <summary>
        /// Falls back to 1 when the saved scale fails the Finite check.
        /// </summary>
        internal float CameraScale
        {
            get
            {
                return CameraMath.Finite(FreeScale.Value) ? Mathf.Clamp(FreeScale.Value, 0.001f, 100f) : 1f;
            }
        }
        internal void SetCameraScale(float value)
        {
            if (!CameraMath.Finite(value)) return;
            Restore();
            Remember(() => FreeScale.Value = Mathf.Clamp(value, 0.001f, 100f));
        }
        /// <summary>
        /// Near is returned unchanged when inputs are invalid or the scale is 1. Otherwise it
        /// becomes near × scale, kept between 0.00001 and half of far. Example: 0.1 with scale 0.01
        /// gives 0.001; with scale 100 it gives 10, under 500 for a far plane of 1000.
        /// </summary>
        internal static float ScaledNear(float near, float far, float scale)
        {
            if (!CameraMath.Finite(near) || !CameraMath.Finite(far) || near <= 0f || far <= near || scale == 1f) return near;
            return (float)Math.Max(0.00001, Math.Min(far * 0.5, near * scale));
        }
        /// <summary>
        /// The new value starts from the current zoom before StopZoom, so a running motion's value
        /// is the base. Example: zoom 2, scroll 1, step 0.25 gives 2.25 with invert on and 1.75
        /// with it off. The entry is written only if it changes, so nothing is marked for saving
        /// otherwise.
        /// </summary>
        internal void ApplyWheel(bool freecam, float scroll)
        {
            if (!CameraMath.Finite(scroll) || scroll == 0f) return;
            float step = CameraMath.Finite(WheelStep.Value) ? Mathf.Clamp(WheelStep.Value, 0.01f, 1f) : 0.25f;
            float value = Mathf.Clamp(CurrentZoom(freecam) + scroll * step *
                (WheelInvert.Value ? 1f : -1f), 1f, MaxZoom);
            StopZoom(freecam); Restore();
            ConfigEntry<float> entry = freecam ? FreeZoom : PlayerZoom;
            if (Math.Abs(entry.Value - value) > 0.000001f) Remember(() => entry.Value = value);
        }
        /// <summary>
        /// SetFreeFov(90) also marks the free field of view as configured.
        /// </summary>
        internal void ResetFree()
        {
            SetFreeFov(90f);
            Remember(() => FreeZoom.Value = 1f);
        }
        /// <summary>
        /// Resets only the zoom multiplier; the base field of view stays. Smoothing state and
        /// free-camera look drift are cleared as well.
        /// </summary>
        internal void ResetZoom(bool freecam)
        {
            StopZoom(freecam); Restore(); ClearLookInput();
            Remember(() => { if (freecam) FreeZoom.Value = 1f; else PlayerZoom.Value = 1f; });
            if (freecam && !p.Automated) FreecamMemory.CancelLookDrift();
            if (p.Wheel != null) p.Wheel.Show(freecam);
            p.Status = freecam
                ? Loc.Text("Зум фрикама: ×1. FOV сохранён.", "Freecam zoom: ×1. FOV retained.")
                : Loc.Text("Зум игрока: ×1. FOV сохранён.", "Player zoom: ×1. FOV retained.");
        }
        internal void ResetActiveZoom()
        {
            bool freecam = CameraTools.Freecam;
            if (CanStartZoom(freecam)) ResetZoom(freecam);
        }
        /// <summary>
        /// When a new free camera appears, its settings are tracked and the saved field of view is
        /// applied to it, if configured and not automated. After that, its current field of view,
        /// clamped to 10–140, is read back and saved, so changes made elsewhere persist. The save
        /// happens only when the value differs or was never configured.
        /// </summary>
        internal void SyncFreecam()
        {
            Camera camera = CameraTools.FreeCamera;
            if (camera == null) { wasFree = false; return; }
            if (!wasFree || freeOwner != camera)
            {
                freeOwner = camera; wasFree = true;
                p.CameraTools.TrackSettings();
                if (freeConfigured.Value && !p.Automated) camera.fieldOfView = FreeFov.Value;
            }
            if (p.Automated) return;
            float fov = camera.fieldOfView;
            if (!CameraMath.Finite(fov)) return;
            fov = Mathf.Clamp(fov, 10f, 140f);
            camera.fieldOfView = fov;
            if (!freeConfigured.Value || Math.Abs(FreeFov.Value - fov) > 0.0001f)
                Remember(() => { FreeFov.Value = fov; freeConfigured.Value = true; });
            FreecamMemory.Fov = fov;
        }
        /// <summary>
        /// Outside a loaded run all temporary state is cleared and pending changes are saved.
        /// </summary>
        internal void Tick()
        {
            if (!CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) { Clear(); return; }
            SyncFreecam();
            TickZoom();
            MaintainLookInput();
            if (dirty && Time.realtimeSinceStartup >= saveAt) Flush();
        }
        /// <summary>
        /// Subscribes only once. Disconnect removes both handlers and clears state.
        /// </summary>
        internal void Connect()
        {
            if (connected) return;
            connected = true;
            Camera.onPreCull += BeforeRender;
            Camera.onPostRender += AfterRender;
        }
        internal void Disconnect()
        {
            if (connected) { Camera.onPreCull -= BeforeRender; Camera.onPostRender -= AfterRender; connected = false; }
            Clear();
        }
        /// <summary>
        /// Gives the field of view BeforeRender would apply to this camera. The free zoom is used
        /// only for the active free camera, and the player override applies to every other camera.
        /// </summary>
        internal float ProjectionFov(Camera camera)
        {
            if (camera == null) return 90f;
            bool free = CameraTools.Freecam && camera == CameraTools.FreeCamera;
            return Effective(!free && PlayerOverride.Value ? PlayerFov.Value : BaseOf(camera), CurrentZoom(free));
        }
        /// <summary>
        /// Leftover changes for this camera are undone first, so adjustments never stack. The free
        /// camera also gets a scaled near plane. The player camera and inventory camera change only
        /// when the inventory is closed.
        /// </summary>
        internal void BeforeRender(Camera camera)
        {
            Restore(camera);
            if (camera == null || !CL_GameManager.IsInGame() || CL_GameManager.IsLoading()) return;
            float original = camera.fieldOfView;
            float originalNear = camera.nearClipPlane;
            float nearValue = originalNear, fov, zoom;
            if (CameraTools.Freecam)
            {
                if (camera != CameraTools.FreeCamera) return;
                fov = original; zoom = CurrentZoom(true);
                nearValue = ScaledNear(originalNear, camera.farClipPlane, CameraScale);
            }
            else
            {
                ENT_Player player = ENT_Player.playerObject;
                if (player == null || CinemaInventory.IsOpen || (camera != player.cam && camera != player.inventoryCam)) return;
                fov = PlayerOverride.Value ? PlayerFov.Value : original;
                zoom = CurrentZoom(false);
            }
            float adjusted = Effective(fov, zoom);
            // Nothing is recorded or written when neither value would change.
            if (Math.Abs(adjusted - original) < 0.0001f && Math.Abs(nearValue - originalNear) < 0.0000001f) return;
            frames.Add(new Frame { Camera = camera, Original = original, Applied = adjusted,
                OriginalNear = originalNear, AppliedNear = nearValue });
            camera.fieldOfView = adjusted;
            camera.nearClipPlane = nearValue;
        }
        internal void AfterRender(Camera camera) { Restore(camera); }
        /// <summary>
        /// Goes backwards so RemoveAt does not shift entries not yet visited.
        /// </summary>
        void Restore(Camera camera)
        {
            for (int i = frames.Count - 1; i >= 0; i--) if (frames[i].Camera == camera) { RestoreFrame(frames[i]); frames.RemoveAt(i); }
        }
        /// <summary>
        /// Each value is restored only if the camera still holds the applied value, so a change
        /// made by other code during the render is kept.
        /// </summary>
        static void RestoreFrame(Frame frame)
        {
            if (frame.Camera != null && Math.Abs(frame.Camera.fieldOfView - frame.Applied) < 0.0001f) frame.Camera.fieldOfView = frame.Original;
            if (frame.Camera != null && Math.Abs(frame.Camera.nearClipPlane - frame.AppliedNear) < 0.0000001f)
                frame.Camera.nearClipPlane = frame.OriginalNear;
        }
        internal void Restore()
        {
            foreach (Frame frame in frames) RestoreFrame(frame);
            frames.Clear();
        }
        /// <summary>
        /// Previews, motions, render changes and look state are all dropped, and pending settings
        /// are saved.
        /// </summary>
        internal void Clear() { ClearSliderZoom(); StopAnimations(); Restore(); ClearLookInput(); freeOwner = null; wasFree = false; Flush(); }

        struct Frame { internal Camera Camera; internal float Original, Applied, OriginalNear, AppliedNear; }
    }

    /// <summary>
    /// Moves a zoom multiplier at a constant rate in multiplier units per second. Start, End and
    /// Speed are read into a clamped snapshot when the motion begins.
    /// </summary>
    sealed class ZoomMotion
    {
        internal readonly ConfigEntry<float> Start, End, Speed;
        internal bool Playing;
        internal float Value;
        internal Camera Owner;
        float from, to, rate;
        double elapsed;
        internal ZoomMotion(ConfigEntry<float> start, ConfigEntry<float> end, ConfigEntry<float> speed)
        {
            Start = start; End = end; Speed = speed;
        }
        /// <summary>
        /// Uses the raw config values. Example: 1 → 2 at 0.5 per second takes 2 seconds.
        /// </summary>
        internal double Duration { get { return Math.Abs((double)End.Value - Start.Value) / Speed.Value; } }
        /// <summary>
        /// Time left from the snapshot values, never below zero, and 0 when not playing.
        /// </summary>
        internal double Remaining { get { return Playing ? Math.Max(0, Math.Abs((double)to - from) / rate - elapsed) : 0; } }
        /// <summary>
        /// Non-finite values become 1, 2 and 0.5. Because of the snapshot, editing the entries
        /// during a motion does not change it.
        /// </summary>
        internal void Begin(Camera owner)
        {
            from = Safe(Start.Value, 1f, 1f, CinemaLens.MaxZoom);
            to = Safe(End.Value, 2f, 1f, CinemaLens.MaxZoom);
            rate = Safe(Speed.Value, 0.5f, 0.05f, CinemaLens.MaxZoomSpeed);
            Owner = owner; Value = from; elapsed = 0; Playing = true;
        }
        static float Safe(float value, float fallback, float min, float max)
        {
            return CameraMath.Finite(value) ? Mathf.Clamp(value, min, max) : fallback;
        }
        /// <summary>
        /// Elapsed time grows with each call, and the distance moved is capped at the span.
        /// Example: 1 → 2 at rate 0.5 after 1 s gives 1.5; at 2 s it gives 2 and returns true. When
        /// to is below from, the sign makes the value fall. Negative or invalid steps are ignored.
        /// </summary>
        internal bool Advance(float seconds)
        {
            if (!Playing || !CameraMath.Finite(seconds) || seconds < 0f) return false;
            elapsed += seconds;
            double span = Math.Abs((double)to - from), moved = Math.Min(span, elapsed * rate);
            Value = moved >= span ? to : (float)(from + Math.Sign(to - from) * moved);
            return moved >= span;
        }
    }
}
