// Stand-in for the game's debug free camera (DebugCameraController): an object of the run's scene
// with its own Camera, inactive until ToggleActive brings it up at the player's view. While active
// its Update flies it from held keys (WASD, Space up, F down, Q for precision, LeftShift faster)
// with smoothed movement, turns it from mouse look (Input.GetAxis "Mouse X"/"Mouse Y" times
// turnSpeed) and reads Input.GetAxis("Mouse ScrollWheel") to change its speed (with Shift: its
// field of view). All Input.GetAxis reads are direct static calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DebugCameraController : MonoBehaviour
{
    bool active;
    Vector3 targetMovement;
    Vector3 targetRotation;
    float speed = 10f;
    float turnSpeed = 2f;
    float smoothMovement = 5f;

    public bool IsActive { get { return active; } }

    /// <summary>Creates the run's (inactive) free camera.</summary>
    internal static DebugCameraController Build()
    {
        var go = new GameObject("DebugCamera");
        go.SetActive(false);
        var camera = go.AddComponent<Camera>();
        camera.fieldOfView = 90f;
        camera.nearClipPlane = 0.05f;
        camera.farClipPlane = 1000f;
        camera.depth = 5f;
        return go.AddComponent<DebugCameraController>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleActive()
    {
        active = !active;
        ENT_Player player = ENT_Player.playerObject;
        if (active)
        {
            if (player != null && player.cam != null)
            {
                transform.SetPositionAndRotation(player.cam.transform.position, player.cam.transform.rotation);
                GetComponent<Camera>().fieldOfView = player.cam.fieldOfView;
            }
            targetMovement = Vector3.zero;
            targetRotation = transform.eulerAngles;
            gameObject.SetActive(true);
            GetComponent<Camera>().enabled = true;
        }
        else
        {
            targetMovement = Vector3.zero;
            gameObject.SetActive(false);
        }
        if (CL_GameManager.gMan != null) CL_GameManager.gMan.freecam = active;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!active || CommandConsole.IsConsoleVisible()) return;
        float dt = Time.unscaledDeltaTime;
        bool shift = Input.GetKey(KeyCode.LeftShift);

        float wheel = Input.GetAxis("Mouse ScrollWheel");
        if (wheel != 0f)
        {
            Camera camera = GetComponent<Camera>();
            if (shift) camera.fieldOfView = Mathf.Clamp(camera.fieldOfView - wheel * 10f, 10f, 140f);
            else speed = Mathf.Max(0f, speed + wheel * 5f);
        }

        targetRotation.y += Input.GetAxis("Mouse X") * turnSpeed;
        targetRotation.x = Mathf.Clamp(Mathf.DeltaAngle(0f, targetRotation.x) - Input.GetAxis("Mouse Y") * turnSpeed, -89f, 89f);

        Vector3 input = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) input.z += 1f;
        if (Input.GetKey(KeyCode.S)) input.z -= 1f;
        if (Input.GetKey(KeyCode.D)) input.x += 1f;
        if (Input.GetKey(KeyCode.A)) input.x -= 1f;
        if (Input.GetKey(KeyCode.Space)) input.y += 1f;
        if (Input.GetKey(KeyCode.F)) input.y -= 1f;
        float rate = speed * (shift ? 3f : 1f) * (Input.GetKey(KeyCode.Q) ? 0.2f : 1f);
        targetMovement += transform.rotation * input * rate * dt;

        // Eases toward the pending movement and rotation; smoothMovement is the easing time in
        // fiftieths of a second (0 snaps).
        float ease = smoothMovement <= 0f ? 1f : 1f - (float)Math.Exp(-dt / (smoothMovement * 0.02f));
        Vector3 step = targetMovement * ease;
        transform.position += step;
        targetMovement -= step;
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(targetRotation), ease);
    }
}
