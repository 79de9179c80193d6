/*
 * Remembers one freecam pose (position, rotation, field of view) plus look angles and roll across
 * toggles of the debug camera, and hooks its toggle and per-frame update through Harmony. Validate
 * discards the saved pose whenever a different controller or a different active scene is seen.
 * When the toggle prefix sees an active camera it captures the pose, and when a toggle leaves the
 * camera active the postfix reapplies it. The update prefix freezes the camera while the plugin
 * needs the frame, and the update postfix replaces the rotation with a smoothed look step.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WhiteKnuckle.Cinema;

internal static class FreecamMemory
{
    /// <summary>
    /// Controller and scene record whose pose is held; Saved says whether Position, Rotation and
    /// Fov may be reapplied.
    /// </summary>
    internal static DebugCameraController Controller;
    internal static Vector3 Position, LookAngles;
    internal static Quaternion Rotation;
    internal static bool Saved;
    internal static float Fov = 90f, Roll;
    static int scene;

    internal static void Validate(DebugCameraController camera)
    {
        var active = SceneManager.GetActiveScene().handle;
        // A new controller or scene handle invalidates the pose and reseeds look angles from the
        // camera's current orientation, with roll taken from its z angle.
        if (Controller != camera || scene != active)
        {
            Saved = false;
            LookAngles = camera.transform.eulerAngles;
            Roll = LookAngles.z;
        }
        Controller = camera; scene = active;
    }

    internal static void Clear()
    {
        Controller = null;
        Saved = false;
        Roll = 0f;
        LookAngles = Vector3.zero;
    }

    internal static void SyncLook(Quaternion rotation)
    {
        // Stored angles are replaced only when they differ from the rotation by more than 0.01
        // degrees, so an equivalent form such as (0, 370, 0) against a yaw of 10 survives.
        if (Quaternion.Angle(Quaternion.Euler(LookAngles), rotation) > 0.01f) LookAngles = rotation.eulerAngles;
        Roll = LookAngles.z;
    }

    /// <summary>
    /// Moves the saved pose vertically; without a saved pose there is nothing to shift.
    /// </summary>
    internal static void Offset(float amount) { if (Saved) Position += Vector3.up * amount; }

    internal static void ResetToPlayer()
    {
        var player = ENT_Player.playerObject;
        if (player == null || player.cam == null)
        {
            CinemaPlugin.Instance.Status = Loc.Text("Сначала начни забег.", "Start a run first.");
            return;
        }
        // With no controller there is no camera to move, and clearing Saved stops a stale pose
        // from being reapplied later.
        if (Controller == null)
        {
            Saved = false;
            CinemaPlugin.Instance.Status = Loc.Text("При включении фрикам появится у игрока.", "Freecam will start at the player when enabled.");
            return;
        }
        Validate(Controller);
        Position = player.cam.transform.position;
        Rotation = player.cam.transform.rotation;
        Fov = player.cam.fieldOfView;
        Saved = true;
        CameraTools.ApplyPose(
            Controller.GetComponent<Camera>(),
            Position,
            Rotation,
            Fov);
        // Pending movement is cleared by reflection so the controller does not drift away from the
        // new pose.
        Traverse.Create(Controller).Field("targetMovement").SetValue(Vector3.zero);
        CinemaPlugin.Instance.Status = Loc.Text("Фрикам возвращён к игроку. Ракурс сброшен.",
            "Freecam returned to the player. Saved view reset.");
    }
}

[HarmonyPatch(typeof(DebugCameraController), nameof(DebugCameraController.ToggleActive))]
internal static class FreecamPositionPatch
{
    /// <summary>
    /// ___active is the value before ToggleActive runs.
    /// </summary>
    static void Prefix(DebugCameraController __instance, bool ___active)
    {
        FreecamMemory.Validate(__instance);
        if (___active)
        {
            FreecamMemory.Position = __instance.transform.position;
            FreecamMemory.Rotation = __instance.transform.rotation;
            FreecamMemory.Fov = __instance.GetComponent<Camera>().fieldOfView;
            FreecamMemory.Saved = true;
        }
    }

    static void Postfix(
        DebugCameraController __instance,
        bool ___active,
        ref Vector3 ___targetMovement,
        ref Vector3 ___targetRotation)
    {
        if (!___active)
        {
            if (CinemaPlugin.Instance != null) CinemaPlugin.Instance.StopTakes();
            return;
        }
        if (FreecamMemory.Saved)
            CameraTools.ApplyPose(
                __instance.GetComponent<Camera>(),
                FreecamMemory.Position,
                FreecamMemory.Rotation,
                FreecamMemory.Fov);
        FreecamMemory.SyncLook(__instance.transform.rotation);
        // Zeroed movement and a target matching LookAngles keep the controller from easing back
        // toward its old target.
        ___targetMovement = Vector3.zero;
        ___targetRotation = FreecamMemory.LookAngles;
    }
}

[HarmonyPatch(typeof(DebugCameraController), "Update")]
internal static class FreecamMenuPatch
{
    static bool Prefix(
        DebugCameraController __instance,
        bool ___active,
        ref Vector3 ___targetMovement,
        ref Vector3 ___targetRotation,
        out bool __state)
    {
        __state = false;
        var p = CinemaPlugin.Instance;
        // Without the plugin, its menu or an active camera, Update runs unchanged and __state
        // stays false, so the postfix does nothing.
        if (p == null || p.Menu == null || !___active) return true;
        FreecamMemory.Validate(__instance);
        var yield = p.BlockCameraFrame || p.HoldTake || p.Automated ||
                    CinemaShortcuts.Pressed(p.MenuKey.Value) ||
                    CinemaShortcuts.Pressed(p.RoutePlayKey.Value) ||
                    CinemaShortcuts.Pressed(p.OrbitPlayKey.Value);
        if (!yield)
        {
            __state = true;
            return true;
        }
        // Update is skipped while targets are held in place, so the camera does not jump when
        // input resumes.
        ___targetMovement = Vector3.zero;
        ___targetRotation = FreecamMemory.LookAngles;
        return false;
    }

    static void Postfix(
        DebugCameraController __instance,
        ref Vector3 ___targetRotation,
        bool __state,
        bool __runOriginal)
    {
        var p = CinemaPlugin.Instance;
        if (!__state || !__runOriginal || p == null || !CameraTools.Freecam ||
            !__instance.isActiveAndEnabled)
            return;
        // Overwrites the rotation set by Update; unscaled delta time keeps smoothing running when
        // the time scale is zero.
        __instance.transform.rotation = FreecamLook.Step(
            ref ___targetRotation,
            ref FreecamMemory.LookAngles,
            FreecamMemory.Roll,
            p.LookSmoothing.Value,
            Time.unscaledDeltaTime);
    }
}
