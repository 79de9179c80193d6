/*
 * Connects the plugin to game systems: it keeps six filming toggles in config, takes over the
 * mouse wheel for lens zoom, routes mouse look through lens processing, checks another mod's menus
 * and smooths free-camera rotation. CinemaFilmingOptions reapplies remembered toggles whenever the
 * player object changes and otherwise saves manual changes back to config. CinemaZoomWheel takes
 * scroll input while the zoom shortcut is held and times a fading overlay. Two Harmony transpilers
 * redirect Input.GetAxis in the free camera's and the player's Update into its static axis
 * filters. FreecamLook eases shown angles toward target angles and keeps both near the 0–360
 * range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;

namespace WhiteKnuckle.Cinema
{
    internal sealed class CinemaFilmingOptions
    {
        private readonly CinemaPlugin p;
        /// <summary>
        /// Player object the remembered options were last applied to. When it differs from the
        /// current player, Tick reapplies them.
        /// </summary>
        private ENT_Player owner;
        /// <summary>
        /// Indexed like the names array in the constructor: 0 cheats, 1 freecam, 2 godmode, 3
        /// noclip, 4 no fog, 5 infinite stamina.
        /// </summary>
        internal readonly ConfigEntry<bool>[] Remember = new ConfigEntry<bool>[6];
        internal readonly ConfigEntry<bool>[] Desired = new ConfigEntry<bool>[6];
        /// <summary>
        /// State of each option as last seen by Tick, used to detect changes made outside Set.
        /// </summary>
        private readonly bool[] observed = new bool[6];

        internal CinemaFilmingOptions(CinemaPlugin plugin)
        {
            p = plugin;
            string[] names = { "Cheats","Freecam","Godmode","Noclip","NoFog","InfiniteStamina" };
            for (int i = 0; i < names.Length; i++)
            {
                Remember[i] = p.Config.Bind("FilmingOptions", names[i]+"Remember", false,
                    Loc.Config("Автоматически применять сохранённый выбор","Automatically apply saved choice"));
                Desired[i] = p.Config.Bind("FilmingOptions", names[i]+"Enabled", false,
                    Loc.Config("Сохранённое состояние функции","Saved option state"));
            }
        }

        internal bool Current(int i)
        {
            var player = ENT_Player.playerObject;
            switch (i)
            {
                case 0: return CommandConsole.cheatsEnabled;
                case 1: return CameraTools.Freecam;
                case 2: return player != null && player.GetGodMode();
                case 3: return player != null && player.noclip;
                case 4: return FXManager.noFog;
                // Index 5, and any index outside 0–4, reads the player's infinite stamina field by
                // name through reflection.
                default:
                    return player != null &&
                        (bool)AccessTools.Field(typeof(ENT_Player), "infiniteStamina").GetValue(player);
            }
        }

        internal bool Ready
        {
            get
            {
                return CL_GameManager.IsInGame() && !CL_GameManager.IsLoading() &&
                    ENT_Player.playerObject != null && CommandConsole.instance != null;
            }
        }

        internal void Set(int i, bool on)
        {
            if (!Ready) return;
            // Every option except cheats needs cheats on and a game mode that allows them.
            if (on && i != 0)
            {
                if (CL_GameManager.gamemode == null || !CL_GameManager.gamemode.allowCheats)
                {
                    p.Status = Loc.Text("Этот режим запрещает читы.", "This mode blocks cheats.");
                    return;
                }
                // Enable the game's cheat state before game-owned code can
                // refresh Cinema from CommandConsole. Toggling Freecam first
                // lets Cinema observe the previous false state as a manual
                // change and resave the checkbox as off.
                if (!CommandConsole.cheatsEnabled) CommandConsole.instance.ExecuteCommand("cheats true", false);
                // If the console command did not turn cheats on, nothing else is attempted.
                if (!CommandConsole.cheatsEnabled) return;
            }

            var player = ENT_Player.playerObject;
            switch (i)
            {
                case 0:
                    CommandConsole.instance.ExecuteCommand("cheats " + (on ? "true" : "false"), false);
                    break;
                case 1:
                    // Freecam can only be toggled, so it is flipped only when its state differs
                    // from the request.
                    if (Current(i) != on) p.ToggleFreecam();
                    break;
                case 2:
                    player.SetGodMode(on);
                    break;
                case 3:
                    player.Noclip(new[] { on ? "true" : "false" });
                    break;
                case 4:
                    FXManager.noFog = on;
                    break;
                case 5:
                    player.InfiniteStaminaCommand(new[] { on ? "true" : "false" });
                    break;
            }
            // Desired is saved only if the option actually reached the requested state, so a
            // refused change does not overwrite the stored choice.
            if (Current(i) == on)
                Desired[i].Value = on;
        }

        internal void Tick()
        {
            // Outside play the owner is cleared, so the next ready player counts as new.
            if (!Ready) { owner = null; return; }
            if (owner != ENT_Player.playerObject)
            {
                owner = ENT_Player.playerObject;
                // Remembered choices are applied before the snapshot is taken, so the changes just
                // made are not mistaken for manual ones.
                for (int i = 0; i < 6; i++) if (Remember[i].Value) Set(i, Desired[i].Value);
                for (int i = 0; i < 6; i++) observed[i] = Current(i);
                return;
            }
            for (int i = 0; i < 6; i++)
            {
                bool now = Current(i);
                // For remembered options, any change since the last tick is saved as the new
                // choice. Other options are only tracked.
                if (Remember[i].Value && observed[i] != now) Desired[i].Value = now;
                observed[i] = now;
            }
        }
    }

    internal sealed class CinemaZoomWheel
    {
        private readonly CinemaPlugin p;
        /// <summary>
        /// Camera the last zoom applied to. Together with Freecam it ties the overlay to one camera
        /// and mode.
        /// </summary>
        private UnityEngine.Camera owner;
        private bool ownsWheelBurst;
        internal bool Freecam { get; private set; }
        private float shownAt = float.NegativeInfinity;
        /// <summary>
        /// Last frame whose scroll was used, so the wheel applies at most once per frame even if
        /// Tick runs again.
        /// </summary>
        private int handledFrame = -1;

        internal CinemaZoomWheel(CinemaPlugin plugin)
        {
            p = plugin;
        }

        private static Camera CurrentCamera
        {
            get
            {
                if (CameraTools.Freecam) return CameraTools.FreeCamera;
                var player = ENT_Player.playerObject;
                return player == null ? null : player.cam;
            }
        }

        private bool Ready
        {
            get
            {
                return p.isActiveAndEnabled && p.Lenses != null && p.Bindings != null &&
                    p.Bindings.Capturing == null && !p.HoldTake &&
                    p.Lenses.CanStartZoom(CameraTools.Freecam) && !CinemaInventory.IsOpen;
            }
        }

        internal bool OwnsScroll
        {
            get
            {
                return p.Bindings != null &&
                    CinemaShortcuts.Held(p.Bindings.ZoomWheelKey.Value) && Ready;
            }
        }

        internal void Tick()
        {
            // Switching between the player and free camera, or to another camera, drops the
            // overlay state.
            if (owner != null && (Freecam != CameraTools.Freecam || owner != CurrentCamera)) Clear();
            if (!OwnsScroll || p.BlockCameraFrame || handledFrame == Time.frameCount) return;
            float amount = UnityEngine.Input.mouseScrollDelta.y;
            // A zero or non-finite scroll does nothing and does not mark the frame as handled.
            if (!CameraMath.Finite(amount) || amount == 0f) return;
            handledFrame = Time.frameCount;
            Freecam = CameraTools.Freecam;
            owner = CurrentCamera;
            p.Lenses.ApplyWheel(Freecam, amount);
            shownAt = Time.realtimeSinceStartup;
        }

        internal static float Fade(float age)
        {
            if (!CameraMath.Finite(age) || age < 0f || age >= 2.4f) return 0f;
            if (age <= 0.8f) return 1f;
            // Alpha stays 1 up to 0.8 s, then falls along a smoothstep curve over 1.6 s to 0 at
            // 2.4 s. At age 1.6, t = 0.5 and alpha = 1 − 0.25 × 2 = 0.5.
            float t = (age - 0.8f) / 1.6f;
            return 1f - t * t * (3f - 2f * t);
        }

        internal float Alpha
        {
            get
            {
                // Hidden when the camera or mode has changed since the zoom, or when zooming is
                // not currently possible.
                if (owner == null || owner != CurrentCamera || Freecam != CameraTools.Freecam || !Ready)
                    return 0f;
                return Fade(Time.realtimeSinceStartup - shownAt);
            }
        }

        internal void Clear()
        {
            owner = null;
            shownAt = float.NegativeInfinity;
            handledFrame = -1;
        }

        internal void Show(bool freecam)
        {
            // Ignored unless the requested mode is the one in use.
            if (freecam != CameraTools.Freecam) return;
            Camera camera = CurrentCamera;
            if (camera == null) return;
            Freecam = freecam;
            owner = camera;
            shownAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Replaces Input.GetAxis inside the free camera's Update, and other axes pass through.
        /// While the zoom shortcut owns the wheel, the camera reads 0 scroll. After release it
        /// keeps reading 0 until the axis is near zero, so the end of the same scroll is not passed
        /// on. Mouse look is read through LookAxis.
        /// </summary>
        internal static float FreecamAxis(string axis)
        {
            CinemaPlugin plugin = CinemaPlugin.Instance;
            float value = LookAxis(axis, true);
            if (axis != "Mouse ScrollWheel" || plugin == null || !plugin.isActiveAndEnabled ||
                plugin.Wheel == null) return value;
            CinemaZoomWheel wheel = plugin.Wheel;
            if (wheel.OwnsScroll)
            {
                wheel.ownsWheelBurst = true;
                return 0f;
            }
            if (!wheel.ownsWheelBurst) return value;
            // The burst ends only on a finite reading near zero. A non-finite reading keeps the
            // camera at 0 scroll.
            if (CameraMath.Finite(value) && Math.Abs(value) < 0.0001f) wheel.ownsWheelBurst = false;
            return 0f;
        }

        /// <summary>
        /// Replaces Input.GetAxis inside the player's Update: mouse look goes through LookAxis.
        /// </summary>
        internal static float PlayerAxis(string axis)
        {
            return LookAxis(axis, false);
        }

        /// <summary>
        /// Mouse X and Y are read as one delta through the lens's look processing (gain; for the
        /// player also smoothing, cached per frame), so each axis gets its component. Other axes
        /// pass through.
        /// </summary>
        private static float LookAxis(string axis, bool freecam)
        {
            CinemaPlugin plugin = CinemaPlugin.Instance;
            // && binds tighter than ||, so raw input is returned for any axis other than Mouse X
            // or Mouse Y, and whenever the plugin or its lenses are unavailable.
            if (axis != "Mouse X" && axis != "Mouse Y" || plugin == null || !plugin.isActiveAndEnabled ||
                plugin.Lenses == null) return UnityEngine.Input.GetAxis(axis);
            // Both axes are read so the lens can process the whole look vector, and then only the
            // requested component is returned.
            Vector2 look = plugin.Lenses.ProcessLook(freecam,
                new Vector2(UnityEngine.Input.GetAxis("Mouse X"), UnityEngine.Input.GetAxis("Mouse Y")));
            return axis == "Mouse X" ? look.x : look.y;
        }
    }

    [HarmonyPatch(typeof(DebugCameraController), "Update")]
    internal static class FreecamZoomWheelPatch
    {
        /// <summary>
        /// Swaps each direct call to Input.GetAxis(string) for FreecamAxis (PlayerAxis in the
        /// player's Update), which takes and returns the same types.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase method)
        {
            var original = AccessTools.Method(typeof(Input), "GetAxis", new[] { typeof(string) });
            // Picks the filter from the patched method's declaring type, which lets
            // PlayerLookPatch reuse this transpiler.
            var filtered = AccessTools.Method(typeof(CinemaZoomWheel),
                method.DeclaringType == typeof(ENT_Player) ? "PlayerAxis" : "FreecamAxis");
            foreach (CodeInstruction instruction in instructions)
            {
                // Only direct calls whose operand is exactly Input.GetAxis(string) are redirected.
                // Every other instruction passes through unchanged.
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call &&
                    object.Equals(instruction.operand, original)) instruction.operand = filtered;
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(ENT_Player), "Update")]
    internal static class PlayerLookPatch
    {
        /// <summary>
        /// The player's mouse look is filtered by the same swap as the free camera's.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase method)
        {
            return FreecamZoomWheelPatch.Transpiler(instructions, method);
        }
    }

    internal static class CompanionMenus
    {
        private static bool resolved;
        private static Func<bool> mineknuckle;

        internal static bool AnyOpen
        {
            get
            {
                if (!resolved)
                {
                    // Set before the lookup, so a failed lookup is never retried and AnyOpen then
                    // always returns false.
                    resolved = true;
                    var plugin = AccessTools.TypeByName("MineKnuckle.MineKnucklePlugin");
                    var getter = plugin == null ? null : AccessTools.PropertyGetter(plugin, "AnyMenuOpen");
                    // Only a static getter returning bool is bound. Any other shape leaves the
                    // delegate null.
                    if (getter != null && getter.IsStatic && getter.ReturnType == typeof(bool))
                        mineknuckle = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
                }
                return mineknuckle != null && mineknuckle();
            }
        }
    }

    internal static class FreecamLook
    {
        internal static Quaternion Step(ref Vector3 target, ref Vector3 shown, float roll,
            float seconds, float deltaTime)
        {
            // Frame-rate independent exponential smoothing with factor = 1 − e^(−dt/seconds). With
            // seconds = 0.1 and dt = 0.016, the shown angle covers about 15% of the remaining gap
            // this frame. A negative dt gives a factor of 0, and seconds ≤ 0 snaps straight to the
            // target.
            float smoothing = seconds <= 0f ? 1f :
                (float)(1.0 - Math.Exp(-Math.Max(0f, deltaTime) / seconds));
            shown.x += (target.x - shown.x) * smoothing;
            shown.y += (target.y - shown.y) * smoothing;
            // Roll goes straight into both shown and target, with no smoothing.
            shown.z = roll;
            Rebase(ref target.x, ref shown.x);
            Rebase(ref target.y, ref shown.y);
            target.z = roll;
            return Quaternion.Euler(shown);
        }

        private static void Rebase(ref float target, ref float shown)
        {
            // Both angles shift by the same whole number of turns, so the target lands in [0, 360)
            // and the gap between the angles is unchanged. Target 370 with shown 365 becomes 10
            // and 5, and target −10 becomes 350 while shown rises by 360.
            float turn = (float)Math.Floor(target / 360f) * 360f;
            target -= turn;
            shown -= turn;
        }
    }
}
