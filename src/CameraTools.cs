/*
 * Hides the game's crosshair while the freecam is on and puts it back afterwards. It also keeps
 * the freecam controller's own settings (FOV, speed, turn speed, smoothing) as they were before
 * the first change, so RestoreSettings can write them back. Manual moves are scaled by the lens
 * camera scale. Poses are applied to the camera and copied into FreecamMemory. The class also
 * draws a 9:16 portrait frame mask over the screen.
 */
using HarmonyLib;
using UnityEngine;

namespace WhiteKnuckle.Cinema;

internal sealed class CameraTools
{
    /// <summary>
    /// The crosshair object this class has deactivated, or null when nothing is hidden;
    /// originalActive holds its activeSelf from before hiding.
    /// </summary>
    private GameObject hiddenCrosshair;
    private bool originalActive;
    /// <summary>
    /// Controller whose original values sit in the old* fields; TrackSettings captures only once
    /// per controller, so these reflect its state before the first change.
    /// </summary>
    private DebugCameraController settingsOwner;
    /// <summary>
    /// Set after a floor recovery caused by wheel input, so a speed held at the floor logs once
    /// rather than every frame.
    /// </summary>
    private bool speedFloorReported;
    private float oldFov;
    private float oldSpeed;
    private float oldTurn;
    private float oldSmooth;
    private Vector3 manualStart;

    internal static bool Freecam => CL_GameManager.gMan && CL_GameManager.gMan.freecam;

    internal void Tick()
    {
        var ui = CL_UIManager.instance;
        var crosshair = ui && ui.crosshairController && ui.crosshairController.crosshairRoot
            ? ui.crosshairController.crosshairRoot.gameObject
            : null;
        // Restores when freecam is off, the option is off, or the crosshair object is no longer
        // the one hidden, so a replaced crosshair gets its own original state captured.
        if (!Freecam || crosshair != hiddenCrosshair || !CinemaPlugin.Instance.HideCrosshair.Value) Restore();
        if (!Freecam || !crosshair || !CinemaPlugin.Instance.HideCrosshair.Value) return;
        // Captures the active state only on the first hide; later ticks would otherwise record the
        // already-hidden false.
        if (!hiddenCrosshair)
        {
            hiddenCrosshair = crosshair;
            originalActive = crosshair.activeSelf;
        }
        // Deactivated on every tick, so it stays hidden even if something activates it again
        // between ticks.
        crosshair.SetActive(false);
    }
    internal void Restore()
    {
        if (hiddenCrosshair) hiddenCrosshair.SetActive(originalActive);
        hiddenCrosshair = null;
    }
    internal void BeginManualMove(DebugCameraController camera)
    {
        manualStart = camera.transform.position;
    }
    /// <summary>
    /// Scales the displacement made since BeginManualMove: start (0,0,0), moved to (2,0,0), scale
    /// 0.5 gives (1,0,0); with scale 1 or no lenses the move is left as is.
    /// </summary>
    internal void FinishManualMove(DebugCameraController camera)
    {
        var plugin = CinemaPlugin.Instance;
        var scale = plugin != null && plugin.Lenses != null ? plugin.Lenses.CameraScale : 1f;
        if (scale != 1f) camera.transform.position = manualStart + (camera.transform.position - manualStart) * scale;
    }
    /// <summary>
    /// Uses the remembered controller, or else searches every DebugCameraController for one in a
    /// valid scene that is active, registering it through Validate; returns null unless its Camera
    /// is active and enabled.
    /// </summary>
    internal static Camera FreeCamera
    {
        get
        {
            if (!Freecam) return null;
            var controller = FreecamMemory.Controller;
            if (!controller)
                foreach (var found in Resources.FindObjectsOfTypeAll<DebugCameraController>())
                    if (found.gameObject.scene.IsValid() && found.isActiveAndEnabled)
                    {
                        FreecamMemory.Validate(found);
                        controller = found;
                        break;
                    }
            var camera = controller ? controller.GetComponent<Camera>() : null;
            return camera && camera.isActiveAndEnabled ? camera : null;
        }
    }
    internal void TrackSettings()
    {
        var free = FreecamMemory.Controller;
        // A repeated call for the same controller does nothing, so values changed by the plugin
        // are never captured as originals.
        if (!free || free == settingsOwner) return;
        settingsOwner = free;
        oldFov = free.GetComponent<Camera>().fieldOfView;
        oldSpeed = ReadNative("speed");
        oldTurn = ReadNative("turnSpeed");
        oldSmooth = ReadNative("smoothMovement");
    }
    internal static float ReadNative(string field)
    {
        var free = FreecamMemory.Controller;
        // Reads the controller's float field by name through Harmony's Traverse; gives 0 when
        // there is no controller.
        return free ? Traverse.Create(free).Field(field).GetValue<float>() : 0f;
    }
    internal void SetNative(string field, float value)
    {
        // Non-finite values are dropped, and originals are captured before the first write.
        if (FreecamMemory.Controller == null || !CameraMath.Finite(value)) return;
        TrackSettings();
        Traverse.Create(FreecamMemory.Controller).Field(field).SetValue(value);
    }
    /// <summary>
    /// Finite speeds of at least 0.1 are left alone. On resume, NaN, infinity or values ≤0 become
    /// 10 and other low values 0.1. Example: -1 on resume gives 10. 0.05 from wheel input gives
    /// 0.1.
    /// </summary>
    internal void RecoverSpeed(ref float speed, bool resuming)
    {
        if (CameraMath.Finite(speed) && speed >= 0.1f)
        {
            // Only a speed above the floor re-arms the log, so sitting exactly at 0.1 after wheel
            // input stays quiet.
            if (speed > 0.1f) speedFloorReported = false;
            return;
        }
        TrackSettings();
        var invalid = speed;
        speed = resuming && (!CameraMath.Finite(speed) || speed <= 0f) ? 10f : 0.1f;
        if (resuming || !speedFloorReported)
            CinemaPlugin.Instance.LogCamera("WK Cinema: recovered freecam speed " + invalid + " -> " + speed + (resuming ? " before movement/reset." : " after native wheel input."));
        // Resume recoveries always log and clear the flag; a wheel recovery sets it so repeats are
        // silent.
        speedFloorReported = !resuming;
    }
    internal void ReportFlight(string reason)
    {
        if (FreecamMemory.Controller == null) return;
        CinemaPlugin.Instance.LogCamera("WK Cinema freecam " + reason + ": speed=" + ReadNative("speed") + "; turn=" + ReadNative("turnSpeed") + "; smoothing=" + ReadNative("smoothMovement") + "; baseFov=" + FreecamMemory.Controller.GetComponent<Camera>().fieldOfView);
    }
    internal void RestoreSettings()
    {
        if (settingsOwner)
        {
            settingsOwner.GetComponent<Camera>().fieldOfView = oldFov;
            var traverse = Traverse.Create(settingsOwner);
            traverse.Field("speed").SetValue(oldSpeed);
            traverse.Field("turnSpeed").SetValue(oldTurn);
            traverse.Field("smoothMovement").SetValue(oldSmooth);
        }
        // Forgetting the owner lets the next TrackSettings capture fresh originals.
        settingsOwner = null;
    }
    internal static void ApplyPose(Camera camera, Vector3 position, Quaternion rotation, float fov)
    {
        // Called first so the controller's FOV is saved before it is overwritten below.
        CinemaPlugin.Instance.CameraTools.TrackSettings();
        camera.transform.SetPositionAndRotation(position, rotation);
        camera.fieldOfView = Mathf.Clamp(fov, 10, 140);
        FreecamMemory.SyncLook(rotation);
        var controller = FreecamMemory.Controller;
        if (controller != null)
        {
            Traverse.Create(controller).Field("targetMovement").SetValue(Vector3.zero);
            // Clears the controller's pending movement and points its rotation target at the new
            // look angles, so its own update starts from this pose.
            Traverse.Create(controller).Field("targetRotation").SetValue(FreecamMemory.LookAngles);
        }
        FreecamMemory.Position = position;
        FreecamMemory.Rotation = rotation;
        // Stores the clamped FOV, so the saved value is always within 10–140.
        FreecamMemory.Fov = camera.fieldOfView;
        FreecamMemory.Saved = true;
    }
    internal static void DrawFrame(Color? mask = null)
    {
        var height = (float)Screen.height;
        // Fits a 9:16 rectangle to the screen height and centres it: on 1920×1080, width 607.5,
        // height 1080, x 656.25, y 0, giving side bars only; a screen narrower than 9:16 gives top
        // and bottom bars instead.
        var width = Mathf.Min(Screen.width, height * 9 / 16);
        height = width * 16 / 9;
        var x = (Screen.width - width) / 2;
        var y = (Screen.height - height) / 2;
        var oldColor = GUI.color;
        var oldDepth = GUI.depth;
        var oldMatrix = GUI.matrix;
        // Identity matrix makes the rects plain screen pixels; depth -9000 puts the mask in front
        // of other IMGUI drawing.
        GUI.matrix = Matrix4x4.identity;
        GUI.depth = -9000;
        try
        {
            GUI.color = mask ?? new Color(0.25f, 0.25f, 0.25f, 0.65f);
            GUI.DrawTexture(new Rect(0, 0, x, Screen.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + width, 0, x, Screen.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, 0, width, y), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, y + height, width, y), Texture2D.whiteTexture);
        }
        finally
        {
            // GUI state is restored in finally so later GUI drawing is unaffected even if drawing
            // throws.
            GUI.color = oldColor;
            GUI.depth = oldDepth;
            GUI.matrix = oldMatrix;
        }
    }
}
