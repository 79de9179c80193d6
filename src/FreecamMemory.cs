/*
 * Remembers the freecam's last pose across toggles. Validate drops the saved pose when the
 * controller or active scene changes. The ToggleActive patch saves the pose when the freecam turns
 * off and reapplies it when it turns on, stopping takes on deactivation. The Update patch freezes
 * the native controller while the plugin holds the camera. Otherwise it recovers speed, scales the
 * manual move and replaces the rotation with smoothed look stepping.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema;

internal static class FreecamMemory
{
    internal static DebugCameraController Controller;
    internal static Vector3 Position;
    internal static Quaternion Rotation;
    internal static bool Saved;
    internal static float Fov = 90;
    internal static float Roll;
    internal static Vector3 LookAngles;
    /// <summary>
    /// Handle of the active scene when the controller was last validated.
    /// </summary>
    private static int scene;

    internal static void Validate(DebugCameraController camera)
    {
        var current = SceneManager.GetActiveScene().handle;
        // A new controller or scene invalidates the saved pose and reseeds the look angles and
        // roll from the camera.
        if (Controller != camera || scene != current)
        {
            Saved = false;
            LookAngles = camera.transform.eulerAngles;
            Roll = LookAngles.z;
        }
        Controller = camera;
        scene = current;
    }
    internal static void Clear()
    {
        Controller = null;
        Saved = false;
        Roll = 0;
        LookAngles = Vector3.zero;
    }
    internal static void SyncLook(Quaternion rotation)
    {
        // Only replaced when the orientation really differs by more than 0.01°, so equal rotations
        // keep their stored Euler values; roll always follows LookAngles.
        if (Quaternion.Angle(Quaternion.Euler(LookAngles), rotation) > 0.01f) LookAngles = rotation.eulerAngles;
        Roll = LookAngles.z;
    }
    internal static void Offset(float amount)
    {
        // Does nothing until a pose has been saved.
        if (Saved) Position += Vector3.up * amount;
    }

    internal static void CancelLookDrift()
    {
        if (Controller) Traverse.Create(Controller).Field("targetRotation").SetValue(LookAngles);
    }

    internal static void ResetToPlayer()
    {
        var player = ENT_Player.playerObject;
        if (!player || !player.cam) { CinemaPlugin.Instance.Status = Loc.Text("Сначала начни забег.", "Start a run first."); return; }
        // Without a controller only the saved pose is dropped, so nothing stale is applied when
        // the freecam is next enabled.
        if (!Controller) { Saved = false; CinemaPlugin.Instance.Status = Loc.Text("При включении фрикам появится у игрока.", "Freecam will start at the player when enabled."); return; }
        // Validated before writing, so a pending scene change cannot clear the pose set just
        // below.
        Validate(Controller);
        Position = player.cam.transform.position;
        Rotation = player.cam.transform.rotation;
        Fov = Controller.GetComponent<Camera>().fieldOfView;
        Saved = true;
        CameraTools.ApplyPose(Controller.GetComponent<Camera>(), Position, Rotation, Fov);
        Traverse.Create(Controller).Field("targetMovement").SetValue(Vector3.zero);
        var speed = CameraTools.ReadNative("speed");
        // Speed is recovered as a resume, so an invalid or zero speed becomes 10.
        CinemaPlugin.Instance.CameraTools.RecoverSpeed(ref speed, true);
        CinemaPlugin.Instance.CameraTools.SetNative("speed", speed);
        CinemaPlugin.Instance.CameraTools.ReportFlight("reset-to-player");
        CinemaPlugin.Instance.Status = Loc.Text("Фрикам возвращён к игроку. Ракурс сброшен.", "Freecam returned to the player. Saved view reset.");
    }
}

[HarmonyPatch(typeof(DebugCameraController), "ToggleActive")]
internal static class FreecamPositionPatch
{
    static void Prefix(DebugCameraController __instance, bool ___active)
    {
        FreecamMemory.Validate(__instance);
        // The field holds the state before toggling, so true means the freecam is turning off and
        // its pose is saved.
        if (___active)
        {
            FreecamMemory.Position = __instance.transform.position;
            FreecamMemory.Rotation = __instance.transform.rotation;
            FreecamMemory.Fov = __instance.GetComponent<Camera>().fieldOfView;
            FreecamMemory.Saved = true;
        }
    }
    static void Postfix(DebugCameraController __instance, bool ___active, ref Vector3 ___targetMovement, ref Vector3 ___targetRotation, ref float ___speed)
    {
        // After toggling, false means it turned off.
        if (!___active)
        {
            if (CinemaPlugin.Instance != null) CinemaPlugin.Instance.StopTakes();
            return;
        }
        if (FreecamMemory.Saved)
            CameraTools.ApplyPose(__instance.GetComponent<Camera>(), FreecamMemory.Position, FreecamMemory.Rotation, FreecamMemory.Fov);
        FreecamMemory.SyncLook(__instance.transform.rotation);
        ___targetMovement = Vector3.zero;
        ___targetRotation = FreecamMemory.LookAngles;
        var plugin = CinemaPlugin.Instance;
        if (plugin != null)
        {
            plugin.CameraTools.RecoverSpeed(ref ___speed, true);
            plugin.CameraTools.ReportFlight("enabled");
        }
    }
}

[HarmonyPatch(typeof(DebugCameraController), "Update")]
internal static class FreecamMenuPatch
{
    /// <summary>
    /// The original Update runs, with __state true, only when nothing holds the camera: no blocked
    /// frame, held take, automation or menu, route or orbit key. Otherwise targets are frozen to
    /// the current look and the original is skipped.
    /// </summary>
    static bool Prefix(DebugCameraController __instance, bool ___active, ref Vector3 ___targetMovement, ref Vector3 ___targetRotation, ref float ___speed, out bool __state)
    {
        __state = false;
        var plugin = CinemaPlugin.Instance;
        if (plugin == null || plugin.Menu == null || !___active) return true;
        FreecamMemory.Validate(__instance);
        var held = plugin.BlockCameraFrame || plugin.HoldTake || plugin.Automated ||
                   CinemaShortcuts.Pressed(plugin.MenuKey.Value) || CinemaShortcuts.Pressed(plugin.RoutePlayKey.Value) ||
                   CinemaShortcuts.Pressed(plugin.OrbitPlayKey.Value);
        if (!held)
        {
            plugin.CameraTools.RecoverSpeed(ref ___speed, true);
            plugin.CameraTools.BeginManualMove(__instance);
            __state = true;
            return true;
        }
        ___targetMovement = Vector3.zero;
        ___targetRotation = FreecamMemory.LookAngles;
        return false;
    }
    static void Postfix(DebugCameraController __instance, ref Vector3 ___targetRotation, ref float ___speed, bool __state, bool __runOriginal)
    {
        var plugin = CinemaPlugin.Instance;
        // Acts only after a manual update that really ran with the freecam still on.
        if (!__state || !__runOriginal || plugin == null || !CameraTools.Freecam || !__instance.isActiveAndEnabled) return;
        plugin.CameraTools.RecoverSpeed(ref ___speed, false);
        plugin.CameraTools.FinishManualMove(__instance);

        // Rotation comes from FreecamLook.Step using lens look seconds or the config smoothing,
        // with unscaled delta time so time scale does not affect it.
        __instance.transform.rotation = FreecamLook.Step(ref ___targetRotation, ref FreecamMemory.LookAngles, FreecamMemory.Roll, plugin.Lenses != null ? plugin.Lenses.LookSeconds(true) : plugin.LookSmoothing.Value, Time.unscaledDeltaTime);
    }
}
