/*
 * Drives two scripted takes on the game's free camera: an orbit that circles a saved center while
 * facing it, and a route that flies a Catmull-Rom spline through up to 100 recorded marks.
 * CameraMath holds the pure numeric helpers that both takes use. CameraOrbit and CameraRoute each
 * copy their settings when a take starts. On every Tick they read a TakeClock and push a pose
 * through CameraTools.ApplyPose. ApplyPose writes that pose to the camera, to FreecamMemory and to
 * the controller's target fields. CameraTools also hides the crosshair while freecam is on,
 * records and restores the controller's native settings, and draws a 9:16 framing overlay.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WKModUI;

namespace WhiteKnuckle.Cinema
{
    internal static class CameraMath
    {
        internal static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        internal static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }
        /// <summary>
        /// Smoothstep 3t²−2t³ on a clamped t, so motion eases in and out. For example, t = 0.25
        /// gives 0.0625 × 2.5 = 0.15625.
        /// </summary>
        internal static double Smooth(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
        /// <summary>
        /// A frame count of zero is treated as one so the division stays defined. For example,
        /// frame 30 of 60 gives 0.5, and frames past the end clamp to 1.
        /// </summary>
        internal static double Progress(int frame, int frames) { return Clamp((double)frame / Math.Max(1, frames), 0, 1); }
        // Catmull-Rom interpolation between b and c.
        internal static double Curve(double a, double b, double c, double d, double t)
        {
            // Returns b at t = 0 and c at t = 1, so consecutive segments meet exactly at the
            // marks. a and d only shape the tangents.
            return 0.5 * ((2 * b) + (-a + c) * t +
                (2 * a - 5 * b + 4 * c - d) * t * t +
                (-a + 3 * b - 3 * c + d) * t * t * t);
        }
        /// <summary>
        /// Clockwise adds the swept angle and the other direction subtracts it. For example, start
        /// 90, speed 30°/s, 2 s, counterclockwise: 90 − 60 = 30.
        /// </summary>
        internal static double Angle(double start, double speed, double seconds, bool clockwise)
        { return Wrap(start + speed * seconds * (clockwise ? 1 : -1)); }
        /// <summary>
        /// C# % keeps the dividend's sign, so the extra +360 is needed. For example, −30 % 360 =
        /// −30, then +360 = 330, then % 360 = 330.
        /// </summary>
        internal static double Wrap(double angle) { return ((angle % 360) + 360) % 360; }
        internal static void Orbit(double radius, double height, double angle, out double x, out double y, out double z)
        {
            // Radii below 0.25 are rejected as well as non-finite input. FitToCamera clamps the
            // radius to the same floor.
            if (!Finite(radius) || radius < 0.25 || !Finite(height) || !Finite(angle))
                throw new ArgumentOutOfRangeException("radius", "Invalid orbit coordinates");
            var radians = Wrap(angle) * Math.PI / 180.0;
            // Angle 0 puts the camera on the +Z side of the center and 90 puts it on +X.
            // FitToCamera's Atan2(x, z) inverts this mapping.
            x = radius * Math.Sin(radians); y = height; z = radius * Math.Cos(radians);
        }
    }

    internal sealed class CameraOrbit
    {
        private readonly CinemaPlugin p;
        private Camera camera;
        /// <summary>
        /// Copies of the config values, taken by Prepare. A running orbit reads only these, so
        /// config edits take effect on the next Preview or Play.
        /// </summary>
        private double radius, height, speed, start;
        private bool clockwise, loop;
        private float fov;
        internal bool HasCenter { get; private set; }
        internal Vector3 Center { get; private set; }
        /// <summary>
        /// Incremented whenever the center is set, cleared or shifted.
        /// </summary>
        internal int Revision { get; private set; }
        internal bool Playing { get; private set; }
        /// <summary>
        /// While true, Tick keeps maintaining the clock but neither moves the camera nor advances
        /// time.
        /// </summary>
        internal bool Paused;
        private readonly TakeClock clock = new TakeClock();
        internal CameraOrbit(CinemaPlugin plugin) { p = plugin; }
        internal void SetCenter(Vector3 point)
        {
            if (!CameraRoute.ValidPosition(point)) { p.Status = Loc.Text("Центр должен иметь конечные координаты в пределах ±1000000.", "Center coordinates must be finite and within ±1000000."); return; }
            // Any running take is stopped before the center moves, so it never continues around a
            // stale point.
            p.StopTakes();
            Center = point; HasCenter = true; Revision++;
            p.Status = Loc.Text("Центр облёта сохранён. Настрой радиус и скорость, затем запускай.", "Orbit center saved. Set the radius and speed, then start.");
        }
        internal void CaptureHere()
        {
            var view = CinemaPlugin.ViewCamera;
            if (!CL_GameManager.IsInGame() || view == null) { p.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            SetCenter(view.transform.position);
        }
        internal void CaptureLookedAt()
        {
            var view = CinemaPlugin.ViewCamera;
            if (!CL_GameManager.IsInGame() || view == null) { p.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            var transform = view.transform;
            // Casts up to 10000 units on every layer and ignores triggers. RaycastAll returns hits
            // in no guaranteed order, so the loop picks the nearest hit that is not part of the
            // player's own hierarchy.
            var hits = Physics.RaycastAll(transform.position, transform.forward, 10000f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit? ground = null;
            var player = ENT_Player.playerObject;
            foreach (var hit in hits)
            {
                if (player != null && hit.transform != null && hit.transform.IsChildOf(player.transform)) continue;
                if (!ground.HasValue || hit.distance < ground.Value.distance) ground = hit;
            }
            if (!ground.HasValue) { p.Status = Loc.Text("Под взглядом нет поверхности. Подлети к центру и выбери «Центр здесь» или введи XYZ.", "No surface under the crosshair. Fly to the center and choose 'Center at camera', or enter XYZ."); return; }
            SetCenter(ground.Value.point);
            // The radius, height and start angle are then derived from the current view. The final
            // status line below replaces the one FitToCamera sets.
            FitToCamera();
            p.Status = Loc.Text("Центр выбран на поверхности объекта под взглядом. Его можно уточнить по XYZ.", "Center placed on the surface under the crosshair. Adjust its XYZ coordinates if needed.");
        }
        internal void FitToCamera()
        {
            var view = CinemaPlugin.ViewCamera;
            if (!HasCenter || view == null) { p.Status = Loc.Text("Сначала выбери центр облёта.", "Choose an orbit center first."); return; }
            p.StopTakes();
            var offset = view.transform.position - Center;
            // Only the horizontal XZ distance counts as the radius. The vertical difference
            // becomes the height.
            float currentRadius = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
            p.OrbitRadius.Value = Mathf.Clamp(currentRadius, 0.25f, 10000f);
            p.OrbitHeight.Value = Mathf.Clamp(offset.y, -10000f, 10000f);
            // Below the minimum radius the camera is almost above the center and the direction is
            // unreliable, so the previous start angle is kept.
            if (currentRadius >= 0.25f)
            p.OrbitStartAngle.Value = (float)CameraMath.Wrap(Math.Atan2(offset.x, offset.z) * 180.0 / Math.PI);
            p.Status = Loc.Text("Радиус, высота и начальная сторона взяты по текущей камере.", "Radius, height and start angle copied from the current camera view.");
        }
        /// <summary>
        /// Fails without a center or a usable freecam. Otherwise it stops other takes and snapshots
        /// the config. The field of view is read from the camera once and held for the whole orbit.
        /// </summary>
        private bool Prepare()
        {
            if (!HasCenter) { p.Status = Loc.Text("Сначала выбери центр облёта.", "Choose an orbit center first."); return false; }
            if (!p.EnsureFreecam()) return false;
            p.StopTakes();
            camera = CameraTools.FreeCamera;
            radius = p.OrbitRadius.Value; height = p.OrbitHeight.Value; speed = p.OrbitSpeed.Value;
            start = p.OrbitStartAngle.Value; clockwise = p.OrbitClockwise.Value; loop = p.OrbitLoop.Value;
            fov = camera.fieldOfView;
            return true;
        }
        internal void Preview()
        {
            if (!Prepare()) return;
            // Sets only the start pose. No take is running, so the camera reference is dropped
            // right away.
            Apply(0); camera = null; p.Menu.Close(true);
            p.Status = Loc.Text("Камера в начале круга. {0} — запустить облёт.", "Camera at the orbit start. {0} — start orbit.", p.OrbitPlayKey.Value);
        }
        internal void Play()
        {
            if (!Prepare()) return;
            // Apply(0) places the camera at the start pose at once, before the first Tick.
            clock.Start(p.StartDelay.Value); Playing = true; Paused = false; Apply(0);
            p.Menu.Close(true); p.Status = Loc.Text("Облёт запущен. Камера смотрит в центр. {0} — остановить.", "Orbit started. The camera faces the center. {0} — stop.", p.OrbitPlayKey.Value);
        }
        internal void Tick()
        {
            if (!Playing) return;
            // Stops if freecam was turned off or a different camera became the free camera.
            // FreeCamera returns null in both cases.
            if (camera == null || camera != CameraTools.FreeCamera) { Stop(); return; }
            clock.Maintain();
            if (p.HoldTake || Paused) return;
            double seconds = clock.Seconds;
            // A single pass is capped at the time of one revolution. For example, speed 30°/s
            // gives 12 s.
            if (!loop) seconds = Math.Min(seconds, 360.0 / speed);
            Apply(seconds);
            // At that moment the angle is start ± 360, which Wrap maps back to start, so the
            // camera ends on its starting view.
            if (!loop && seconds >= 360.0 / speed) { Stop(); p.Status = Loc.Text("Полный круг завершён. Камера осталась в начальном ракурсе.", "Full orbit complete. The camera is at the starting view."); return; }
            clock.Advance();
        }
        private void Apply(double seconds)
        {
            double x, y, z;
            CameraMath.Orbit(radius, height, CameraMath.Angle(start, speed, seconds, clockwise), out x, out y, out z);
            var offset = new Vector3((float)x, (float)y, (float)z);
            // LookRotation(-offset) points from the camera toward the center, with world up
            // keeping the horizon level.
            CameraTools.ApplyPose(camera, Center + offset, Quaternion.LookRotation(-offset, Vector3.up), fov);
        }
        internal void Stop() { Playing = false; Paused = false; clock.Stop(); camera = null; }
        /// <summary>
        /// The old Center value stays stored, but HasCenter hides it until a new one is set.
        /// </summary>
        internal void Clear() { Stop(); HasCenter = false; Revision++; }
        /// <summary>
        /// Moves the center vertically by the given amount. It does nothing when no center is set.
        /// </summary>
        internal void Offset(float amount) { if (HasCenter) { Center += Vector3.up * amount; Revision++; } }
    }

    // Every path edit stores an undo snapshot; up to 20 are kept.
    internal sealed class CameraRoute
    {
        private readonly CinemaPlugin p;
        private readonly List<CameraMark> marks = new List<CameraMark>();
        /// <summary>
        /// Each entry is a full copy of the marks list as it was before one edit.
        /// </summary>
        private readonly List<CameraMark[]> history = new List<CameraMark[]>();
        private readonly TakeClock clock = new TakeClock();
        private Camera camera;
        private float duration;
        internal bool Playing { get; private set; }
        internal bool Paused;
        internal int Count { get { return marks.Count; } }
        internal bool CanUndo { get { return history.Count > 0; } }
        internal int Revision { get; private set; }
        /// <summary>
        /// Elapsed seconds divided by the take length, with the divisor kept at least 1. For
        /// example, an 8 s route at 2 s gives 0.25.
        /// </summary>
        internal double Progress { get { return CameraMath.Clamp(clock.Seconds / Math.Max(1, duration), 0, 1); } }
        internal CameraRoute(CinemaPlugin plugin) { p = plugin; }
        private bool Valid(int i) { return i >= 0 && i < marks.Count; }
        internal CameraMark At(int i) { return marks[i]; }
        /// <summary>
        /// Must run before the list is changed, because the snapshot is what Undo restores. It also
        /// stops any take so playback never reads a list in the middle of an edit. At 20 snapshots
        /// the oldest is dropped.
        /// </summary>
        private void Remember()
        {
            p.StopTakes();
            if (history.Count == 20) history.RemoveAt(0);
            history.Add(marks.ToArray()); Revision++;
        }
        internal void Add()
        {
            if (marks.Count >= 100) { p.Status = Loc.Text("Максимум 100 точек в маршруте.", "A path can contain up to 100 points."); return; }
            if (!p.EnsureFreecam()) return;
            var view = CameraTools.FreeCamera;
            Remember();
            marks.Add(new CameraMark { Position = view.transform.position, Rotation = view.transform.rotation, Fov = view.fieldOfView });
            p.Status = Loc.Text("Точка {0} добавлена: координаты, взгляд и угол обзора.", "Point {0} added: position, rotation and field of view.", Count);
        }
        internal void Undo()
        {
            if (!CanUndo) return;
            p.StopTakes();
            // Undo is not recorded itself, so repeated calls walk back through older snapshots
            // until the history is empty.
            var previous = history[history.Count - 1]; history.RemoveAt(history.Count - 1);
            marks.Clear(); marks.AddRange(previous); Revision++;
            p.Status = Loc.Text("Последнее изменение маршрута отменено.", "Last path edit undone.");
        }
        internal void Remove(int i)
        { if (!Valid(i)) return; Remember(); marks.RemoveAt(i); p.Status = Loc.Text("Точка удалена. Можно отменить.", "Point deleted. You can undo this change."); }
        internal void Move(int i, int direction)
        {
            // Expects a direction of ±1 and swaps the mark with its neighbour. At either end of
            // the list nothing happens and no snapshot is stored.
            int next = i + direction; if (!Valid(i) || !Valid(next)) return;
            Remember(); var mark = marks[i]; marks[i] = marks[next]; marks[next] = mark;
            p.Status = Loc.Text("Порядок точек изменён.", "Point order changed.");
        }
        /// <summary>
        /// Also used for Euler angles in Edit and for the orbit center, so both share the ±1000000
        /// bound.
        /// </summary>
        internal static bool ValidPosition(Vector3 pos) { return CameraMath.Finite(pos.x) && CameraMath.Finite(pos.y) && CameraMath.Finite(pos.z) && Math.Abs(pos.x) <= 1000000 && Math.Abs(pos.y) <= 1000000 && Math.Abs(pos.z) <= 1000000; }
        internal void Edit(int i, Vector3 position, Vector3 angles, float fov)
        {
            if (!Valid(i)) return;
            if (!ValidPosition(position) || !ValidPosition(angles) || !CameraMath.Finite(fov) || fov < 10 || fov > 140)
            { p.Status = Loc.Text("Проверь координаты и углы. Угол обзора: от 10 до 140°.", "Check the coordinates and angles. Field of view must be 10–140°."); return; }
            Remember(); marks[i] = new CameraMark { Position = position, Rotation = Quaternion.Euler(angles), Fov = fov };
            p.Status = Loc.Text("Точка {0} сохранена.", "Point {0} saved.", i + 1);
        }
        internal void ReplaceFromCamera(int i)
        {
            if (!Valid(i) || !p.EnsureFreecam()) return; var view = CameraTools.FreeCamera;
            Remember(); marks[i] = new CameraMark { Position = view.transform.position, Rotation = view.transform.rotation, Fov = view.fieldOfView };
            p.Status = Loc.Text("Точка {0} заменена текущим ракурсом.", "Point {0} replaced with the current view.", i + 1);
        }
        internal void GoTo(int i)
        {
            if (!Valid(i) || !p.EnsureFreecam()) return; p.StopTakes();
            var mark = marks[i]; CameraTools.ApplyPose(CameraTools.FreeCamera, mark.Position, mark.Rotation, mark.Fov);
            p.Status = Loc.Text("Камера в точке {0}. Закрой меню для уточнения ракурса.", "Camera at point {0}. Close the menu to adjust the view.", i + 1);
        }
        // Clearing is also undoable.
        internal void ClearEditable()
        { if (marks.Count == 0) return; Remember(); marks.Clear(); p.Status = Loc.Text("Маршрут очищен. Очистку можно отменить.", "Path cleared. You can undo this change."); }
        /// <summary>
        /// Unlike ClearEditable this also drops the history, so it cannot be undone.
        /// </summary>
        internal void Clear() { Stop(); marks.Clear(); history.Clear(); Revision++; }
        internal void Play()
        {
            // At least two marks are required because Apply always reads marks[first + 1].
            if (marks.Count < 2) { p.Status = Loc.Text("Для маршрута нужны хотя бы две точки.", "A path needs at least two points."); return; }
            if (!p.EnsureFreecam()) return;
            p.StopTakes(); camera = CameraTools.FreeCamera; duration = p.RouteDuration.Value;
            clock.Start(p.StartDelay.Value); Playing = true; Paused = false; Apply(0);
            p.Menu.Close(true); p.Status = Loc.Text("Проезд запущен. {0} — остановить.", "Path started. {0} — stop.", p.RoutePlayKey.Value);
        }
        internal void Tick()
        {
            if (!Playing) return;
            if (camera == null || camera != CameraTools.FreeCamera) { Stop(); return; }
            clock.Maintain();
            if (p.HoldTake || Paused) return;
            // At progress 1, Apply lands exactly on the last mark before the take stops.
            double value = Progress; Apply(value);
            if (value >= 1) { Stop(); p.Status = Loc.Text("Проезд завершён. Повтор запускается с той же точки.", "Path complete. Replaying starts from the same point."); return; }
            clock.Advance();
        }
        private void Apply(double progress)
        {
            // The easing is applied once across the whole route, not per segment. For example,
            // with 4 marks and progress 0.5: Smooth gives 0.5, spline = 1.5, first = 1, local =
            // 0.5, and a–d are marks 0–3.
            double spline = CameraMath.Smooth(progress) * (Count - 1);
            // At progress 1 the spline value is Count − 1. The clamp keeps first at Count − 2 with
            // local = 1, which returns the last mark instead of indexing past the end.
            int first = Math.Min(Count - 2, (int)spline);
            float local = (float)(spline - first);
            // At the ends the outer control points repeat the nearest mark. For example, first = 0
            // uses mark 0 for both a and b.
            var a = marks[Math.Max(0, first - 1)]; var b = marks[first]; var c = marks[first + 1]; var d = marks[Math.Min(Count - 1, first + 2)];
            var position = new Vector3(
                (float)CameraMath.Curve(a.Position.x, b.Position.x, c.Position.x, d.Position.x, local),
                (float)CameraMath.Curve(a.Position.y, b.Position.y, c.Position.y, d.Position.y, local),
                (float)CameraMath.Curve(a.Position.z, b.Position.z, c.Position.z, d.Position.z, local));
            // Rotation and field of view blend only between b and c, along the same local
            // parameter as the position.
            CameraTools.ApplyPose(camera, position, Quaternion.Slerp(b.Rotation, c.Rotation, local), Mathf.Lerp(b.Fov, c.Fov, local));
        }
        internal void Stop() { Playing = false; Paused = false; clock.Stop(); camera = null; }
        /// <summary>
        /// Shifts every mark and every undo snapshot by the same height, so undoing after an offset
        /// stays at the shifted height. The offset itself stores no snapshot and cannot be undone.
        /// </summary>
        internal void Offset(float amount)
        {
            Revision++;
            foreach (var old in history)
                for (int i = 0; i < old.Length; i++) { var mark = old[i]; mark.Position.y += amount; old[i] = mark; }
            for (int i = 0; i < Count; i++) { var mark = marks[i]; mark.Position.y += amount; marks[i] = mark; }
        }
    }

    internal sealed class CameraTools
    {
        private GameObject hiddenCrosshair;
        private bool originalActive;
        private DebugCameraController settingsOwner;
        // Original native settings are restored with the borrowed freecam ownership.
        private float oldFov, oldSpeed, oldTurn, oldSmooth;
        internal static bool Freecam { get { return CL_GameManager.gMan != null && CL_GameManager.gMan.freecam; } }
        /// <summary>
        /// Restores the crosshair when freecam is off, the option is off, or the crosshair object
        /// changed. It then hides the current crosshair. The original active state is captured only
        /// on the first hide, so later ticks do not record the already hidden false state.
        /// </summary>
        internal void Tick()
        {
            var ui = CL_UIManager.instance;
            var crosshair = ui != null && ui.crosshairController != null && ui.crosshairController.crosshairRoot != null ? ui.crosshairController.crosshairRoot.gameObject : null;
            if (!Freecam || crosshair != hiddenCrosshair || !CinemaPlugin.Instance.HideCrosshair.Value) Restore();
            if (!Freecam || crosshair == null || !CinemaPlugin.Instance.HideCrosshair.Value) return;
            if (hiddenCrosshair == null) { hiddenCrosshair = crosshair; originalActive = crosshair.activeSelf; }
            crosshair.SetActive(false);
        }
        internal void Restore()
        {
            if (hiddenCrosshair != null) hiddenCrosshair.SetActive(originalActive);
            hiddenCrosshair = null;
        }
        // Finds the active freecam camera and remembers its controller.
        internal static Camera FreeCamera
        {
            get
            {
                // Uses the remembered controller when there is one. Otherwise it scans every
                // loaded DebugCameraController, including inactive objects and assets, and takes
                // the first one that is in a valid scene and active. The result is null unless
                // that controller's camera is active and enabled.
                if (!Freecam) return null;
                var controller = FreecamMemory.Controller;
                if (controller == null)
                    foreach (var candidate in Resources.FindObjectsOfTypeAll<DebugCameraController>())
                        if (candidate.gameObject.scene.IsValid() && candidate.isActiveAndEnabled) { FreecamMemory.Validate(candidate); controller = candidate; break; }
                var camera = controller != null ? controller.GetComponent<Camera>() : null;
                return camera != null && camera.isActiveAndEnabled ? camera : null;
            }
        }
        /// <summary>
        /// Captures the field of view and native values once per controller. When the controller
        /// changes, it captures them again for the new one.
        /// </summary>
        internal void TrackSettings()
        {
            var controller = FreecamMemory.Controller;
            if (controller == null || controller == settingsOwner) return;
            settingsOwner = controller;
            oldFov = controller.GetComponent<Camera>().fieldOfView;
            oldSpeed = ReadNative("speed"); oldTurn = ReadNative("turnSpeed"); oldSmooth = ReadNative("smoothMovement");
        }
        internal static float ReadNative(string field)
        { var controller = FreecamMemory.Controller; return controller == null ? 0f : Traverse.Create(controller).Field(field).GetValue<float>(); }
        internal void SetNative(string field, float value)
        {
            if (FreecamMemory.Controller == null || !CameraMath.Finite(value)) return;
            // Tracking runs before the first write, so the stored originals are the values from
            // before any change.
            TrackSettings();
            Traverse.Create(FreecamMemory.Controller).Field(field).SetValue(value);
        }
        internal void RestoreSettings()
        {
            // Writes the captured values back and then releases ownership, so the next change
            // captures fresh originals.
            if (settingsOwner != null)
            {
                settingsOwner.GetComponent<Camera>().fieldOfView = oldFov;
                var t = Traverse.Create(settingsOwner);
                t.Field("speed").SetValue(oldSpeed); t.Field("turnSpeed").SetValue(oldTurn); t.Field("smoothMovement").SetValue(oldSmooth);
            }
            settingsOwner = null;
        }
        internal static void ApplyPose(Camera camera, Vector3 position, Quaternion rotation, float fov)
        {
            // Tracking first means the controller's original field of view is saved before it is
            // overwritten.
            CinemaPlugin.Instance.CameraTools.TrackSettings();
            camera.transform.SetPositionAndRotation(position, rotation);
            camera.fieldOfView = Mathf.Clamp(fov, 10f, 140f);
            FreecamMemory.SyncLook(rotation);
            var controller = FreecamMemory.Controller;
            if (controller != null)
            {
                var t = Traverse.Create(controller);
                // The controller's pending movement is cleared and its target rotation set to the
                // synced look angles, so its targets match the pose just applied.
                t.Field("targetMovement").SetValue(Vector3.zero);
                t.Field("targetRotation").SetValue(FreecamMemory.LookAngles);
            }
            // The clamped field of view is stored, not the requested one.
            FreecamMemory.Position = position; FreecamMemory.Rotation = rotation; FreecamMemory.Fov = camera.fieldOfView; FreecamMemory.Saved = true;
        }
        // Shades the screen outside a centered 9:16 frame and outlines the frame.
        internal static void DrawFrame()
        {
            // Uses full height unless the screen is too narrow for it. For example, 1920×1080
            // gives w = 607.5, h = 1080, left = 656.25, top = 0. A 1000×2000 screen gives w =
            // 1000, h ≈ 1777.8, top ≈ 111.1.
            float h = Screen.height, w = Mathf.Min(Screen.width, h * 9f / 16f); h = w * 16f / 9f;
            float left = (Screen.width - w) / 2f, top = (Screen.height - h) / 2f;
            var oldColor = GUI.color; var oldDepth = GUI.depth; var oldMatrix = GUI.matrix;
            // An identity matrix draws in raw screen pixels, ignoring any GUI scaling. A depth of
            // −9000 draws in front of GUI with higher depth.
            GUI.matrix = Matrix4x4.identity;
            GUI.depth = -9000;
            try
            {
                GUI.color = new Color(0, 0, 0, 0.55f);
                GUI.DrawTexture(new Rect(0, 0, left, Screen.height), Texture2D.whiteTexture);
                // Because the frame is centered, the right band has the same width as the left
                // one.
                GUI.DrawTexture(new Rect(left + w, 0, left, Screen.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left, 0, w, top), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left, top + h, w, top), Texture2D.whiteTexture);
                GUI.color = new Color(0.6f, 0.95f, 1f, 0.9f);
                // The 2-pixel outline sits inside the frame edges.
                GUI.DrawTexture(new Rect(left, top, 2, h), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left + w - 2, top, 2, h), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left, top, w, 2), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left, top + h - 2, w, 2), Texture2D.whiteTexture);
            }
            finally { GUI.color = oldColor; GUI.depth = oldDepth; GUI.matrix = oldMatrix; }
        }
    }
}
