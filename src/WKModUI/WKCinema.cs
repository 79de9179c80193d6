/*
 * Shares one RU/ENG language choice among independently loaded mods, and drives a freecam for
 * cinematic takes. Language state lives in a dictionary stored in the AppDomain under a protocol
 * key. The first mod to connect creates it from its own config reader and writer, and every later
 * mod registers callbacks into it. The cinema half blacks out lighting through shader globals and
 * per-material property rules. It also moves the freecam each tick along an orbit around a saved
 * center, or along a Catmull-Rom path through recorded marks, with shared interpolation in
 * CameraMath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Facepunch.Steamworks;
using WhiteKnuckle;

namespace WKModUI {
    // Cooperative language authority for all independently installed WK mods.
    internal static class SharedLanguage {
        /// <summary>
        /// The string is the AppDomain data slot name, so every mod that uses the same constant
        /// reads and writes the same state dictionary.
        /// </summary>
        internal const string Protocol = "melrator.whiteknuckle.shared-language.v1";

        /// <summary>
        /// Null until the first Connect. The "as" cast also gives null when the slot holds some
        /// other type.
        /// </summary>
        private static Dictionary<string, object> State {
            get { return AppDomain.CurrentDomain.GetData(Protocol) as Dictionary<string, object>; }
        }

        /// <summary>
        /// Ordinal sorted by client id, so the first id in that order decides the automatic
        /// language and button ownership. Each entry is [0] apply callback, [1] visibility check,
        /// [2] normalized automatic language, [3] error callback.
        /// </summary>
        private static SortedDictionary<string, object[]> Clients(Dictionary<string, object> state) {
            return (SortedDictionary<string, object[]>)state["clients"];
        }

        /// <summary>
        /// Collapses any input to "ru" or "en". For example, " RU_ru " becomes "ru-ru" and then
        /// "ru"; null becomes "" and then "en".
        /// </summary>
        internal static string Normalize(string language) {
            language = (language ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            return language == "ru" || language == "russian" || language == "русский" ||
                language.StartsWith("ru-", StringComparison.Ordinal) ? "ru" : "en";
        }

        /// <summary>
        /// Only the exact lowercase values survive; "RU" or "" become "auto", because the stored
        /// setting is not normalized first.
        /// </summary>
        private static string Choice(string value) {
            return value == "ru" || value == "en" ? value : "auto";
        }

        /// <summary>
        /// The settings array is read only by the first caller, which creates the state. Its layout
        /// is [0] whether the config existed, [1] a string reader and [2] a string writer, matching
        /// SharedLanguageConfig.Open.
        /// </summary>
        internal static void Connect(string id, Action<string> apply, Func<bool> visible, string automatic,
            string legacy, Func<object[]> settings, Action<Exception> error) {
            Dictionary<string, object> state = State;
            if (state == null) {
                object[] opening = settings();
                // allowLegacy is true only when the shared config file was just created, so a
                // per-mod legacy value can seed it once.
                state = new Dictionary<string, object>(StringComparer.Ordinal) {
                    { "clients", new SortedDictionary<string, object[]>(StringComparer.Ordinal) },
                    { "read", opening[1] }, { "write", opening[2] },
                    { "choice", Choice(((Func<string>)opening[1])()) },
                    { "allowLegacy", !(bool)opening[0] }, { "resolved", "en" }
                };
                AppDomain.CurrentDomain.SetData(Protocol, state);
            }
            // Connecting again with an existing id replaces that client's callbacks and automatic
            // language.
            Clients(state)[id] = new object[] { apply, visible, Normalize(automatic), error };
            // SetChoice clears allowLegacy, so only the first client that connects with a legacy
            // "ru" or "en" migrates it into the shared setting.
            if ((bool)state["allowLegacy"] && (legacy == "ru" || legacy == "en")) SetChoice(legacy);
            // Refresh calls clients only when the resolved language changes, so the new client is
            // applied explicitly to receive the current language.
            Refresh(state); Apply(Clients(state)[id], (string)state["resolved"]);
        }

        internal static void Disconnect(string id) {
            Dictionary<string, object> state = State;
            if (state == null) return;
            // Removing the first client by id can change the automatic language when the choice is
            // "auto".
            Clients(state).Remove(id); Refresh(state);
        }

        /// <summary>
        /// Unknown ids and a missing state are ignored. The stored choice is also read again, so a
        /// value changed through the reader's source takes effect here.
        /// </summary>
        internal static void Automatic(string id, string language) {
            Dictionary<string, object> state = State; object[] client;
            if (state == null || !Clients(state).TryGetValue(id, out client)) return;
            client[2] = Normalize(language);
            state["choice"] = Choice(((Func<string>)state["read"])());
            Refresh(state);
        }

        /// <summary>
        /// Reads "en" before any mod has connected.
        /// </summary>
        internal static string Current { get { Dictionary<string, object> state = State; return state != null ? (string)state["resolved"] : "en"; } }
        internal static string Label { get { return Current == "ru" ? "RU" : "ENG"; } }
        /// <summary>
        /// Toggles only between the explicit values and never back to "auto". An "auto" that
        /// resolved to "ru" becomes "en".
        /// </summary>
        internal static void Toggle() { SetChoice(Current == "ru" ? "en" : "ru"); }

        /// <summary>
        /// Rejects bad values before checking the state, so an invalid argument throws even when
        /// nothing is connected.
        /// </summary>
        internal static void SetChoice(string choice) {
            if (choice != "auto" && choice != "ru" && choice != "en")
                throw new ArgumentException("Expected auto, ru or en.", "choice");
            Dictionary<string, object> state = State;
            if (state == null) return;
            state["allowLegacy"] = false;
            state["choice"] = choice;
            // When the write fails, every client hears about the exception, yet the in-memory
            // choice still applies below.
            try { ((Action<string>)state["write"])(choice); }
            catch (Exception ex) {
                foreach (object[] client in Clients(state).Values) Report(client, ex);
            }
            Refresh(state);
        }

        /// <summary>
        /// Owner is the first client in id order whose visibility check returns true. A check that
        /// throws counts as hidden. For example, with "a" hidden and "b" and "c" visible, only "b"
        /// gets true.
        /// </summary>
        internal static bool OwnsButton(string id) {
            Dictionary<string, object> state = State; if (state == null) return false;
            foreach (KeyValuePair<string, object[]> pair in Clients(state)) {
                bool visible = false;
                try { visible = ((Func<bool>)pair.Value[1])(); } catch (Exception ex) { Report(pair.Value, ex); }
                if (visible) return pair.Key == id;
            }
            return false;
        }

        /// <summary>
        /// "auto" resolves to the automatic language of the first client by id, or to "en" with no
        /// clients. Explicit choices resolve to themselves.
        /// </summary>
        private static void Refresh(Dictionary<string, object> state) {
            string choice = (string)state["choice"], resolved = choice == "auto" ? "en" : choice;
            if (choice == "auto") foreach (object[] client in Clients(state).Values) { resolved = (string)client[2]; break; }
            if ((string)state["resolved"] == resolved) return;
            state["resolved"] = resolved;
            // Iterates over a copy, so an apply callback that connects or disconnects a client
            // does not break this loop.
            foreach (object[] client in new List<object[]>(Clients(state).Values)) Apply(client, resolved);
        }

        private static void Apply(object[] client, string language) {
            // A failing apply callback is reported to that client only and does not stop the
            // others.
            try { ((Action<string>)client[0])(language); } catch (Exception ex) { Report(client, ex); }
        }

        private static void Report(object[] client, Exception exception) {
            Action<Exception> action = client[3] as Action<Exception>;
            // Clients without an error callback are skipped, and exceptions thrown by the callback
            // itself are swallowed.
            if (action != null) try { action(exception); } catch (Exception) { }
        }
    }

    // Optional UTF-8 companion configuration shared by all connected mods.
    internal static class SharedLanguageConfig {
        internal const string Filename = "melrator.whiteknuckle.shared-language.cfg";

        /// <summary>
        /// Returns the three-element settings array that SharedLanguage.Connect expects: whether
        /// the file existed before, a getter for the bound value, and a setter that saves at once.
        /// </summary>
        internal static object[] Open(string directory) {
            string path = Path.Combine(directory, Filename);
            bool existed = File.Exists(path);
            // SaveOnConfigSet is off, so values reach disk only through the explicit Save calls
            // below.
            ConfigFile file = new ConfigFile(path, false) { SaveOnConfigSet = false };
            ConfigEntry<string> choice = file.Bind("General", "Language", "auto", new ConfigDescription(
                "Language for all compatible Zalteren WK mods. RU/ENG switches every connected mod. auto follows the game; ru = Russian; en = English. / Язык всех совместимых WK-модов Dalratia. RU/ENG переключает все подключённые моды. auto = язык игры; ru = русский; en = английский.",
                new AcceptableValueList<string>("auto", "ru", "en")));
            // A freshly created file is written immediately, so the default "auto" entry appears
            // on disk.
            if (!existed) file.Save();
            return new object[] { existed, (Func<string>)(() => choice.Value), (Action<string>)(value => { choice.Value = value; file.Save(); }) };
        }
    }
}

namespace WhiteKnuckle.Cinema
{
    // Saves and zeroes the lighting and fog shader globals. Restore only puts back values
    // that are still zeroed, so externally changed global lighting remains intact.
    internal sealed class BlackoutGlobals
    {
        /// <summary>
        /// Names of the saved globals. The floats and colors arrays hold their original values at
        /// the same indices.
        /// </summary>
        static readonly string[] Floats = { "_LIGHTMAPMULT", "_LIGHTOFFSET", "_FULLBRIGHT" };
        static readonly string[] Colors = { "_WORLDMIN", "_FOGCOLORTOP", "_FOGCOLORBOTTOM" };
        readonly float[] floats = new float[Floats.Length];
        readonly Color[] colors = new Color[Colors.Length];
        /// <summary>
        /// saved makes Apply run once per Restore. A second Apply would otherwise capture the
        /// zeroed values as originals.
        /// </summary>
        int dither; Vector4 fog; bool saved;

        internal void Apply()
        {
            if (saved) return;
            for (int i = 0; i < floats.Length; i++) floats[i] = Shader.GetGlobalFloat(Floats[i]);
            for (int i = 0; i < colors.Length; i++) colors[i] = Shader.GetGlobalColor(Colors[i]);
            // The originals are captured before any global is zeroed.
            dither = Shader.GetGlobalInt("_DITHERMINIMUM"); fog = Shader.GetGlobalVector("_FOG"); saved = true;
            for (int i = 0; i < floats.Length; i++) Shader.SetGlobalFloat(Floats[i], 0);
            for (int i = 0; i < colors.Length; i++) Shader.SetGlobalColor(Colors[i], Color.black);
            Shader.SetGlobalInt("_DITHERMINIMUM", 0);
            // Only the fog color channels are cleared; w keeps its saved value.
            Shader.SetGlobalVector("_FOG", new Vector4(0, 0, 0, fog.w));
        }

        /// <summary>
        /// Each global is put back only if it still equals its blackout value. For example, if
        /// _LIGHTMAPMULT was saved as 1.2 and something else set it to 0.8 meanwhile, 0.8 stays.
        /// </summary>
        internal void Restore()
        {
            if (!saved) return;
            for (int i = 0; i < floats.Length; i++) if (Shader.GetGlobalFloat(Floats[i]) == 0) Shader.SetGlobalFloat(Floats[i], floats[i]);
            for (int i = 0; i < colors.Length; i++) if (Shader.GetGlobalColor(Colors[i]) == Color.black) Shader.SetGlobalColor(Colors[i], colors[i]);
            if (Shader.GetGlobalInt("_DITHERMINIMUM") == 0) Shader.SetGlobalInt("_DITHERMINIMUM", dither);
            // The comparison uses the saved w, so a fog vector whose w changed elsewhere is left
            // alone.
            if (Shader.GetGlobalVector("_FOG") == new Vector4(0, 0, 0, fog.w)) Shader.SetGlobalVector("_FOG", fog);
            saved = false;
        }
    }

    // Per-shader rules that black out emissive, glossy and tint properties.
    // Texture properties are excluded.
    internal sealed class BlackoutMaterialRule
    {
        /// <summary>
        /// Property ID from Shader.PropertyToID, used directly in block lookups.
        /// </summary>
        internal int Id;
        internal ShaderPropertyType Type;
        /// <summary>
        /// Written for Float and Range properties only: 0 for the Zero set, 1 for _Shading.
        /// </summary>
        internal float Value;
        /// <summary>
        /// True for tint colors, whose alpha is kept so transparency survives the blackout.
        /// </summary>
        internal bool PreserveAlpha;

        /// <summary>
        /// Exact, case-sensitive property names that are forced to zero wherever a shader declares
        /// them.
        /// </summary>
        static readonly HashSet<string> Zero = new HashSet<string>(StringComparer.Ordinal) {
            "_Emission",
            "_EmissionMultiplier", "_EmissionMult", "_EmissionColor",
            "_Emissive", "_EmissiveColor", "_EmissiveAmount", "_BaseEmissive",
            "_FresnelGlow", "_Shimmer", "_ShimmerOver", "_ShimmerColor",
            "_Bright", "_Brightness", "_StaminaTextureEmissive",
            "_ReflectStrength", "_Glossiness", "_Metallic", "_OverlayAddAmount",
            "_EmissiveIgnoreLightmap", "_EmissiveIgnoreNegative"
        };

        /// <summary>
        /// Shaders whose name contains "UI/" or "TextMesh" get no rules. Tint colors are blacked
        /// out only on shaders whose name marks them as unlit, beam or transparent effects.
        /// </summary>
        internal static BlackoutMaterialRule[] For(Shader shader)
        {
            List<BlackoutMaterialRule> rules = new List<BlackoutMaterialRule>();
            string name = shader.name;
            if (name.IndexOf("UI/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("TextMesh", StringComparison.OrdinalIgnoreCase) >= 0)
                return rules.ToArray();
            bool textured = name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("SHDR_Beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Transparent Effects", StringComparison.OrdinalIgnoreCase) >= 0;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string property = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                bool tint = textured && (property == "_Color" || property == "_TintColor" || property == "_BaseColor");
                bool shading = property == "_Shading";
                // Texture properties are skipped even when their name is in the set.
                if ((Zero.Contains(property) || tint || shading) && type != ShaderPropertyType.Texture)
                    rules.Add(new BlackoutMaterialRule { Id = Shader.PropertyToID(property), Type = type, Value = shading ? 1 : 0, PreserveAlpha = tint });
            }
            return rules.ToArray();
        }

        /// <summary>
        /// Writes into the property block, not the material. Types other than color, vector, float
        /// and range are left untouched.
        /// </summary>
        internal void Apply(MaterialPropertyBlock block, Material material)
        {
            if (Type == ShaderPropertyType.Color || Type == ShaderPropertyType.Vector)
            {
                // An existing block override wins over the material value, so alpha survives when
                // the rule is applied to a block that was already set.
                Color current = block.HasProperty(Id) ? block.GetColor(Id) : material.GetColor(Id);
                // Vector properties are also written as colors, giving (0,0,0,0), or (0,0,0,a) for
                // tints.
                block.SetColor(Id, new Color(0, 0, 0, PreserveAlpha ? current.a : 0));
            }
            else if (Type == ShaderPropertyType.Float || Type == ShaderPropertyType.Range)
                block.SetFloat(Id, Value);
        }
    }

    /// <summary>Pure motion and interpolation, isolated without Unity scene state.</summary>
    internal static class CameraMath
    {
        internal static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
        internal static double Clamp(double v, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, v));
        }
        /// <summary>
        /// Smoothstep with zero slope at both ends. For example, 0.25 maps to 0.15625 and 0.5 stays
        /// 0.5.
        /// </summary>
        internal static double Smooth(double t)
        {
            t = Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }
        /// <summary>
        /// A frame count of zero or less is treated as 1, so it never divides by zero. For example,
        /// frame 3 of 6 gives 0.5.
        /// </summary>
        internal static double Progress(int frame, int frames)
        {
            return Clamp(frame / (double)Math.Max(1, frames), 0, 1);
        }
        /// <summary>
        /// Uniform Catmull-Rom between b and c, with a and d as neighbours. It returns b at t = 0
        /// and c at t = 1.
        /// </summary>
        internal static double Curve(double a, double b, double c, double d, double t)
        {
            return 0.5 * (2 * b + (-a + c) * t +
                (2 * a - 5 * b + 4 * c - d) * t * t +
                (-a + 3 * b - 3 * c + d) * t * t * t);
        }
        /// <summary>
        /// Degrees. Clockwise adds: start 350, speed 20, 1 second gives 370 and then 10;
        /// counter-clockwise gives 330.
        /// </summary>
        internal static double Angle(double start, double speed, double seconds, bool clockwise)
        {
            return Wrap(start + speed * seconds * (clockwise ? 1 : -1));
        }
        internal static double Wrap(double angle)
        {
            // Keeps results in [0,360) for negative input too. For example, -750 gives -30 and
            // then 330.
            return ((angle % 360) + 360) % 360;
        }
        /// <summary>
        /// Angle 0 puts the point on +z of the center and 90 on +x. Radii below 0.25 throw, which
        /// is the same minimum that FitToCamera clamps to.
        /// </summary>
        internal static void Orbit(double radius, double height, double angle, out double x, out double y, out double z)
        {
            if (!Finite(radius) || radius < 0.25 || !Finite(height) || !Finite(angle))
                throw new ArgumentOutOfRangeException("radius", "Invalid orbit coordinates");
            double radians = Wrap(angle) * Math.PI / 180.0;
            x = radius * Math.Sin(radians);
            y = height;
            z = radius * Math.Cos(radians);
        }
    }

    /// <summary>Orbits a freecam around a point already present in this scene.</summary>
    internal sealed class CameraOrbit
    {
        readonly CinemaPlugin p;
        Camera camera;
        /// <summary>
        /// A snapshot of the config taken in Prepare, so edits during playback do not change the
        /// running take.
        /// </summary>
        double radius, height, speed, start;
        bool clockwise, loop; float fov;
        readonly TakeClock clock = new TakeClock();

        internal bool Paused;
        internal CameraOrbit(CinemaPlugin plugin) { p = plugin; }
        internal bool HasCenter { get; private set; }
        internal Vector3 Center { get; private set; }
        /// <summary>
        /// Incremented on every center change, including Clear and Offset.
        /// </summary>
        internal int Revision { get; private set; }
        internal bool Playing { get; private set; }
        internal double DelayRemaining { get { return clock.DelayRemaining; } }

        internal void SetCenter(Vector3 point)
        {
            // Invalid input only sets a status message; the center and any running take stay as
            // they are.
            if (!CameraRoute.ValidPosition(point))
            {
                p.Status = Loc.Text("Центр должен иметь конечные координаты в пределах ±1000000.",
                    "Center coordinates must be finite and within ±1000000."); return;
            }
            p.StopTakes(); Center = point; HasCenter = true; Revision++;
            p.Status = Loc.Text("Центр облёта сохранён. Настрой радиус и скорость, затем запускай.",
                "Orbit center saved. Set the radius and speed, then start.");
        }

        internal void CaptureHere()
        {
            Camera view = CinemaPlugin.ViewCamera;
            if (!CL_GameManager.IsInGame() || view == null) { p.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            SetCenter(view.transform.position);
        }

        /// <summary>
        /// RaycastAll returns hits in no set order, so the nearest one is picked by hand. Hits on
        /// the local player's own hierarchy are skipped so its colliders do not become the center.
        /// </summary>
        internal void CaptureLookedAt()
        {
            Camera view = CinemaPlugin.ViewCamera;
            if (!CL_GameManager.IsInGame() || view == null) { p.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
            RaycastHit[] hits = Physics.RaycastAll(view.transform.position, view.transform.forward, 10000.0f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit? hit = null; ENT_Player local = ENT_Player.playerObject;
            foreach (RaycastHit candidate in hits)
            {
                if (local != null && candidate.transform != null && candidate.transform.IsChildOf(local.transform))
                    continue;
                if (hit == null || candidate.distance < hit.Value.distance) hit = candidate;
            }
            if (hit == null)
            {
                p.Status = Loc.Text("Под взглядом нет поверхности. Подлети к центру и выбери «Центр здесь» или введи XYZ.",
                    "No surface under the crosshair. Fly to the center and choose 'Center at camera', or enter XYZ.");
                return;
            }
            SetCenter(hit.Value.point);
            // Radius, height and start angle are taken from the current view, so the orbit starts
            // where the camera already is.
            FitToCamera();
            // Replaces the message that SetCenter just wrote.
            p.Status = Loc.Text("Центр выбран на поверхности объекта под взглядом. Его можно уточнить по XYZ.",
                "Center placed on the surface under the crosshair. Adjust its XYZ coordinates if needed.");
        }

        /// <summary>
        /// Atan2(x, z) matches Orbit's sin/cos layout. For example, offset (3,2,4) gives radius 5,
        /// height 2 and angle 36.87°, and Orbit turns these back into (3,2,4).
        /// </summary>
        internal void FitToCamera()
        {
            Camera view = CinemaPlugin.ViewCamera;
            if (!HasCenter || view == null) { p.Status = Loc.Text("Сначала выбери центр облёта.", "Choose an orbit center first."); return; }
            p.StopTakes();
            Vector3 offset = view.transform.position - Center;
            float horizontal = Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
            p.OrbitRadius.Value = Mathf.Clamp(horizontal, 0.25f, 10000.0f);
            p.OrbitHeight.Value = Mathf.Clamp(offset.y, -10000.0f, 10000.0f);
            // Straight above or below the center the direction is undefined, so the previous start
            // angle is kept, while the radius is still clamped to 0.25.
            if (horizontal >= 0.25f)
                p.OrbitStartAngle.Value = (float)CameraMath.Wrap(Math.Atan2(offset.x, offset.z) * 180.0 / Math.PI);
            p.Status = Loc.Text("Радиус, высота и начальная сторона взяты по текущей камере.",
                "Radius, height and start angle copied from the current camera view.");
        }


        /// <summary>
        /// Stops other takes before taking the freecam and copying settings, so two takes never
        /// drive the camera at once.
        /// </summary>
        bool Prepare()
        {
            if (!HasCenter) { p.Status = Loc.Text("Сначала выбери центр облёта.", "Choose an orbit center first."); return false; }
            if (!p.EnsureFreecam()) return false;
            p.StopTakes(); camera = CameraTools.FreeCamera;
            radius = p.OrbitRadius.Value; height = p.OrbitHeight.Value; speed = p.OrbitSpeed.Value;
            start = p.OrbitStartAngle.Value; clockwise = p.OrbitClockwise.Value; loop = p.OrbitLoop.Value;
            fov = camera.fieldOfView;
            return true;
        }

        internal void Preview()
        {
            if (!Prepare()) return;
            // Poses the camera at angle 0 of the orbit without setting Playing, so Tick leaves it
            // alone.
            Apply(0); camera = null; p.Menu.Close(true);
            p.Status = Loc.Text("Камера в начале круга. {0} — запустить облёт.", "Camera at the orbit start. {0} — start orbit.", p.OrbitPlayKey.Value);
        }

        internal void Play()
        {
            if (!Prepare()) return;
            clock.Start(p.StartDelay.Value); Playing = true; Paused = false; Apply(0);
            p.Menu.Close(true);
            p.Status = Loc.Text("Облёт запущен. Камера смотрит в центр. {0} — остановить.",
                "Orbit started. The camera faces the center. {0} — stop.", p.OrbitPlayKey.Value);
        }

        internal void Tick()
        {
            if (!Playing) return;
            // Playback ends when the freecam is gone or has been replaced since Play.
            if (camera == null || camera != CameraTools.FreeCamera) { Stop(); return; }
            clock.Maintain();
            // A hold or pause returns before both Apply and clock.Advance.
            if (p.HoldTake || Paused) return;
            double seconds = clock.Seconds;
            // Without loop, time is capped at one full turn. For example, 30°/s gives 12 seconds,
            // ending exactly at the start angle.
            if (!loop) seconds = Math.Min(seconds, 360.0 / speed);
            Apply(seconds);
            if (!loop && seconds >= 360.0 / speed)
            {
                Stop(); p.Status = Loc.Text("Полный круг завершён. Камера осталась в начальном ракурсе.",
                    "Full orbit complete. The camera is at the starting view."); return;
            }
            clock.Advance();
        }

        void Apply(double seconds)
        {
            double x, y, z;
            CameraMath.Orbit(radius, height, CameraMath.Angle(start, speed, seconds, clockwise), out x, out y, out z);
            Vector3 offset = new Vector3((float)x, (float)y, (float)z);
            // Looking along minus the offset keeps the camera facing the center, at the field of
            // view captured in Prepare.
            CameraTools.ApplyPose(camera, Center + offset, Quaternion.LookRotation(-offset, Vector3.up), fov);
        }

        internal void Stop() { Playing = false; Paused = false; clock.Stop(); camera = null; }
        internal void Clear() { Stop(); HasCenter = false; Revision++; }
        internal void Offset(float amount)
        {
            // Moves only the center vertically; the radius and height settings stay as they are.
            if (HasCenter) { Center += Vector3.up * amount; Revision++; }
        }

    }

    /// <summary>Camera points in scene coordinates.</summary>
    internal sealed class CameraRoute
    {
        readonly CinemaPlugin p;
        /// <summary>
        /// Undo snapshots hold whole copies of the mark list, at most 20, with the oldest dropped
        /// first.
        /// </summary>
        readonly List<CameraMark> marks = new List<CameraMark>();
        readonly List<CameraMark[]> history = new List<CameraMark[]>();
        Camera camera; float duration;
        readonly TakeClock clock = new TakeClock();

        internal bool Paused;
        internal CameraRoute(CinemaPlugin plugin) { p = plugin; }
        internal bool Playing { get; private set; }
        internal double DelayRemaining { get { return clock.DelayRemaining; } }
        internal int Revision { get; private set; }
        internal int Count { get { return marks.Count; } }
        internal bool CanUndo { get { return history.Count > 0; } }
        /// <summary>
        /// Seconds divided by the duration, where durations below 1 count as 1. For example, 3 s of
        /// a 12 s path gives 0.25.
        /// </summary>
        internal double Progress { get { return CameraMath.Clamp(clock.Seconds / Math.Max(1, duration), 0, 1); } }
        bool Valid(int i) { return i >= 0 && i < marks.Count; }
        internal CameraMark At(int i) { return marks[i]; }

        /// <summary>
        /// Every edit stops running takes and snapshots the marks before changing them, which keeps
        /// Undo a single step per edit.
        /// </summary>
        void Remember()
        {
            p.StopTakes();
            if (history.Count == 20) history.RemoveAt(0);
            history.Add(marks.ToArray()); Revision++;
        }

        internal void Add()
        {
            // The 100-point cap is checked before the freecam is required.
            if (marks.Count >= 100) { p.Status = Loc.Text("Максимум 100 точек в маршруте.", "A path can contain up to 100 points."); return; }
            if (!p.EnsureFreecam()) return;
            Camera cam = CameraTools.FreeCamera;
            Remember();
            marks.Add(new CameraMark { Position = cam.transform.position, Rotation = cam.transform.rotation, Fov = cam.fieldOfView });
            p.Status = Loc.Text("Точка {0} добавлена: координаты, взгляд и угол обзора.", "Point {0} added: position, rotation and field of view.", Count);
        }
        /// <summary>
        /// Restores the newest snapshot only. There is no redo, and the undone state is not kept.
        /// </summary>
        internal void Undo()
        {
            if (!CanUndo) return;
            p.StopTakes();
            CameraMark[] previous = history[history.Count - 1];
            history.RemoveAt(history.Count - 1);
            marks.Clear(); marks.AddRange(previous); Revision++;
            p.Status = Loc.Text("Последнее изменение маршрута отменено.", "Last path edit undone.");
        }
        internal void Remove(int i)
        {
            if (!Valid(i)) return;
            Remember(); marks.RemoveAt(i);
            p.Status = Loc.Text("Точка удалена. Можно отменить.", "Point deleted. You can undo this change.");
        }
        /// <summary>
        /// direction is normally -1 or +1 for a swap with a neighbour. Moves past either end are
        /// ignored without a snapshot.
        /// </summary>
        internal void Move(int i, int direction)
        {
            int j = i + direction;
            if (!Valid(i) || !Valid(j)) return;
            Remember(); CameraMark mark = marks[i]; marks[i] = marks[j]; marks[j] = mark;
            p.Status = Loc.Text("Порядок точек изменён.", "Point order changed.");
        }
        /// <summary>
        /// Also used for Euler angles in Edit, so angles share the same ±1000000 bound.
        /// </summary>
        internal static bool ValidPosition(Vector3 pos)
        {
            return CameraMath.Finite(pos.x) && CameraMath.Finite(pos.y) && CameraMath.Finite(pos.z) &&
                Math.Abs(pos.x) <= 1000000.0d && Math.Abs(pos.y) <= 1000000.0d && Math.Abs(pos.z) <= 1000000.0d;
        }
        internal void Edit(int i, Vector3 position, Vector3 angles, float fov)
        {
            if (!Valid(i)) return;
            if (!ValidPosition(position) || !ValidPosition(angles) || !CameraMath.Finite(fov) || fov < 10 || fov > 140)
            { p.Status = Loc.Text("Проверь координаты и углы. Угол обзора: от 10 до 140°.", "Check the coordinates and angles. Field of view must be 10–140°."); return; }
            Remember();
            // angles are Euler degrees, converted through Quaternion.Euler.
            marks[i] = new CameraMark { Position = position, Rotation = Quaternion.Euler(angles), Fov = fov };
            p.Status = Loc.Text("Точка {0} сохранена.", "Point {0} saved.", i + 1);
        }
        internal void ReplaceFromCamera(int i)
        {
            if (!Valid(i) || !p.EnsureFreecam()) return;
            Camera cam = CameraTools.FreeCamera; Remember();
            marks[i] = new CameraMark { Position = cam.transform.position, Rotation = cam.transform.rotation, Fov = cam.fieldOfView };
            p.Status = Loc.Text("Точка {0} заменена текущим ракурсом.", "Point {0} replaced with the current view.", i + 1);
        }
        internal void GoTo(int i)
        {
            if (!Valid(i) || !p.EnsureFreecam()) return;
            p.StopTakes();
            CameraMark m = marks[i];
            CameraTools.ApplyPose(CameraTools.FreeCamera, m.Position, m.Rotation, m.Fov);
            p.Status = Loc.Text("Камера в точке {0}. Закрой меню для уточнения ракурса.", "Camera at point {0}. Close the menu to adjust the view.", i + 1);
        }
        /// <summary>
        /// Unlike Clear, this keeps history, so the clearing can be undone. An empty path is left
        /// without a snapshot.
        /// </summary>
        internal void ClearEditable()
        {
            if (marks.Count == 0) return;
            Remember(); marks.Clear();
            p.Status = Loc.Text("Маршрут очищен. Очистку можно отменить.", "Path cleared. You can undo this change.");
        }
        /// <summary>
        /// Clears the undo history as well, so it cannot be undone.
        /// </summary>
        internal void Clear() { Stop(); marks.Clear(); history.Clear(); Revision++; }

        internal void Play()
        {
            // At least two marks are required because Apply always reads marks[first + 1].
            if (marks.Count < 2) { p.Status = Loc.Text("Для маршрута нужны хотя бы две точки.", "A path needs at least two points."); return; }
            if (!p.EnsureFreecam()) return;
            p.StopTakes(); camera = CameraTools.FreeCamera; duration = p.RouteDuration.Value;
            clock.Start(p.StartDelay.Value); Playing = true; Paused = false; Apply(0);
            p.Menu.Close(true);
            p.Status = Loc.Text("Проезд запущен. {0} — остановить.", "Path started. {0} — stop.", p.RoutePlayKey.Value);
        }

        internal void Tick()
        {
            if (!Playing) return;
            if (camera == null || camera != CameraTools.FreeCamera) { Stop(); return; }
            clock.Maintain();
            if (p.HoldTake || Paused) return;
            double progress = Progress;
            Apply(progress);
            // The pose at progress 1 is applied before stopping, so the camera rests exactly on
            // the last mark.
            if (progress >= 1.0d)
            {
                Stop(); p.Status = Loc.Text("Проезд завершён. Повтор запускается с той же точки.",
                    "Path complete. Replaying starts from the same point."); return;
            }
            clock.Advance();
        }

        /// <summary>
        /// With 4 marks and progress 0.5, distance = 1.5, first = 1, t = 0.5, and the curve runs
        /// through marks 0 to 3. At progress 1, distance = 3 is clamped to first = 2 with t = 1,
        /// which lands on the last mark.
        /// </summary>
        void Apply(double progress)
        {
            double distance = CameraMath.Smooth(progress) * (Count - 1);
            int first = Math.Min(Count - 2, (int)distance);
            float t = (float)(distance - first);
            // At either end the edge mark is reused as its own missing neighbour.
            CameraMark a = marks[Math.Max(0, first - 1)], b = marks[first], c = marks[first + 1], d = marks[Math.Min(Count - 1, first + 2)];
            Vector3 position = new Vector3(
                (float)CameraMath.Curve(a.Position.x, b.Position.x, c.Position.x, d.Position.x, t),
                (float)CameraMath.Curve(a.Position.y, b.Position.y, c.Position.y, d.Position.y, t),
                (float)CameraMath.Curve(a.Position.z, b.Position.z, c.Position.z, d.Position.z, t));
            // Only position follows the spline. Rotation and field of view blend linearly between
            // the two surrounding marks.
            CameraTools.ApplyPose(camera, position, Quaternion.Slerp(b.Rotation, c.Rotation, t), Mathf.Lerp(b.Fov, c.Fov, t));
        }
        internal void Stop() { Playing = false; Paused = false; clock.Stop(); camera = null; }
        internal void Offset(float amount)
        {
            Revision++;
            // Undo snapshots are shifted too, so undoing after an offset keeps the new height.
            foreach (CameraMark[] stored in history) for (int i = 0; i < stored.Length; i++) { CameraMark m = stored[i]; m.Position.y += amount; stored[i] = m; }
            for (int i = 0; i < Count; i++) { CameraMark m = marks[i]; m.Position.y += amount; marks[i] = m; }
        }
    }
}
