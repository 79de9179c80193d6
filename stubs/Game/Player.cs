// Stand-in for the game's player (ENT_Player) and its two hands (ENT_Player.Hand): a body that
// turns from mouse look (Input.GetAxis "Mouse X"/"Mouse Y", read once each per frame), walks on
// WASD and climbs on Space (stamina), with noclip flight, godmode, infinite stamina, teleport and
// turning; a main camera (tagged, FOV 90) at eye height with an inventory and an overlay camera,
// and two hands with sprite models and accessory bases on the overlay layer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ENT_Player : MonoBehaviour
{
    public const int HandsLayer = 8, InventoryLayer = 9;

    public static ENT_Player playerObject;

    public Camera cam, inventoryCam, overlayCam;
    public Hand[] hands;
    public bool noclip;
    public bool dead;
    public string deathCause;
    public float stamina = 100f, maxStamina = 100f;
    public float lookSensitivity = 2f, moveSpeed = 4f, climbSpeed = 3f, noclipSpeed = 8f;
    public Vector3 eyeOffset = new Vector3(0f, 1.6f, 0f);

    bool godmode;
    bool infiniteStamina;
    float yaw, pitch, roll;
    Vector3 velocity;
    Vector3 camLocal;

    [Serializable]
    public class Hand
    {
        public int id;
        public Transform handModel;
        public Transform accessoryBase;
        public SpriteRenderer handSprite;
        /// <summary>The inventory slot this hand draws its held item from (null: empty hand).</summary>
        public object inventoryHand;
        public HandItem heldItem;
        public List<Cosmetic_HandItem> currentCosmetics = new List<Cosmetic_HandItem>();
        /// <summary>True while the hand grips the wall (climbing).</summary>
        public bool holding;

        public bool IsHolding() { return holding; }
        public HandItem GetHandItem() { return heldItem; }
    }

    /// <summary>Creates the player, its cameras and hands, standing at position facing rotation.</summary>
    internal static ENT_Player Spawn(Vector3 position, Quaternion rotation)
    {
        var body = new GameObject("Player");
        var collider = body.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.8f, 1.8f, 0.8f);
        var head = new GameObject("Head");
        head.transform.SetParent(body.transform, false);
        var headCollider = head.AddComponent<BoxCollider>();
        headCollider.size = new Vector3(0.5f, 0.5f, 0.5f);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);

        var player = body.AddComponent<ENT_Player>();
        player.cam = MakeCamera("Main Camera", body.transform, 90f, ~((1 << HandsLayer) | (1 << InventoryLayer)), 0f);
        player.cam.tag = "MainCamera";
        player.cam.transform.localPosition = player.eyeOffset;
        player.inventoryCam = MakeCamera("Inventory Camera", player.cam.transform, 60f, 1 << InventoryLayer, 1f);
        player.overlayCam = MakeCamera("Overlay Camera", player.cam.transform, 60f, 1 << HandsLayer, 2f);
        player.camLocal = player.eyeOffset;
        player.hands = new[] { MakeHand(player, 0), MakeHand(player, 1) };
        player.Teleport(position, rotation, false);
        playerObject = player;
        return player;
    }

    static Camera MakeCamera(string name, Transform parent, float fov, int mask, float depth)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var c = go.AddComponent<Camera>();
        c.fieldOfView = fov;
        c.nearClipPlane = 0.05f;
        c.farClipPlane = 1000f;
        c.cullingMask = mask;
        c.depth = depth;
        return c;
    }

    static Hand MakeHand(ENT_Player player, int id)
    {
        float side = id == 0 ? -1f : 1f;
        string suffix = id == 0 ? "_L" : "_R";
        var hand = new Hand { id = id };
        var model = new GameObject("HandModel" + suffix);
        model.layer = HandsLayer;
        model.transform.SetParent(player.overlayCam.transform, false);
        model.transform.localPosition = new Vector3(0.35f * side, -0.3f, 0.6f);
        model.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
        hand.handSprite = model.AddComponent<SpriteRenderer>();
        hand.handSprite.sprite = HandSprite();
        hand.handSprite.flipX = id == 1;
        hand.handModel = model.transform;
        var accessory = new GameObject("AccessoryBase" + suffix);
        accessory.layer = HandsLayer;
        accessory.transform.SetParent(player.overlayCam.transform, false);
        accessory.transform.localPosition = new Vector3(0.35f * side, -0.42f, 0.62f);
        accessory.transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
        var strap = accessory.AddComponent<SpriteRenderer>();
        strap.sprite = HandSprite();
        hand.accessoryBase = accessory.transform;
        return hand;
    }

    static Sprite handSprite;
    static Sprite HandSprite()
    {
        if (handSprite != null) return handSprite;
        var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        var pixels = new Color[16 * 16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.9f, 0.75f, 0.6f, 1f);
        texture.SetPixels(pixels);
        texture.Apply();
        handSprite = Sprite.Create(texture, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16f);
        handSprite.name = "hand_base";
        return handSprite;
    }

    void Awake() { playerObject = this; }
    void OnDestroy() { if (playerObject == this) playerObject = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        CL_GameManager gm = CL_GameManager.gMan;
        if (dead || gm == null || CL_GameManager.IsLoading() || gm.isPaused || gm.freecam || CommandConsole.IsConsoleVisible())
        {
            SetHolding(false);
            return;
        }
        float dt = Time.deltaTime;
        // Mouse look: yaw turns the body, pitch turns the camera.
        float lookX = Input.GetAxis("Mouse X");
        float lookY = Input.GetAxis("Mouse Y");
        yaw = Mathf.Repeat(yaw + lookX * lookSensitivity, 360f);
        pitch = Mathf.Clamp(pitch - lookY * lookSensitivity, -89f, 89f);
        ApplyRotation();

        Vector3 input = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) input.z += 1f;
        if (Input.GetKey(KeyCode.S)) input.z -= 1f;
        if (Input.GetKey(KeyCode.D)) input.x += 1f;
        if (Input.GetKey(KeyCode.A)) input.x -= 1f;
        bool up = Input.GetKey(KeyCode.Space);
        if (noclip)
        {
            if (up) input.y += 1f;
            if (Input.GetKey(KeyCode.LeftControl)) input.y -= 1f;
            velocity = (cam.transform.rotation * new Vector3(input.x, 0f, input.z) + Vector3.up * input.y) * noclipSpeed;
            SetHolding(false);
        }
        else
        {
            velocity = transform.rotation * new Vector3(input.x, 0f, input.z) * moveSpeed;
            bool climbing = up && (infiniteStamina || stamina > 0f);
            if (climbing)
            {
                velocity.y = climbSpeed;
                if (!infiniteStamina) stamina = Mathf.Max(0f, stamina - 20f * dt);
            }
            else stamina = Mathf.Min(maxStamina, stamina + 10f * dt);
            SetHolding(climbing);
        }
        transform.position += velocity * dt;
        // The camera eases back to eye height (it lags behind while climbing).
        camLocal = Vector3.Lerp(camLocal, eyeOffset + (velocity.y > 0f && !noclip ? Vector3.down * 0.1f : Vector3.zero), Mathf.Clamp01(dt * 10f));
        cam.transform.localPosition = camLocal;
    }

    void SetHolding(bool value)
    {
        if (hands == null) return;
        foreach (Hand h in hands) if (h != null) h.holding = value;
    }

    void ApplyRotation()
    {
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (cam != null) cam.transform.localRotation = Quaternion.Euler(pitch, 0f, roll);
    }

    public bool GetGodMode() { return godmode; }
    public void SetGodMode(bool value) { godmode = value; }

    public void Noclip(string[] args)
    {
        noclip = ParseSwitch(args, noclip);
        velocity = Vector3.zero;
        if (CommandConsole.instance != null) CommandConsole.instance.Log("Noclip " + (noclip ? "enabled" : "disabled"));
    }

    public void InfiniteStaminaCommand(string[] args)
    {
        infiniteStamina = ParseSwitch(args, infiniteStamina);
        if (infiniteStamina) stamina = maxStamina;
        if (CommandConsole.instance != null) CommandConsole.instance.Log("Infinite stamina " + (infiniteStamina ? "enabled" : "disabled"));
    }

    /// <summary>"true"/"false"/"1"/"0"/"on"/"off"; no argument toggles.</summary>
    internal static bool ParseSwitch(string[] args, bool current)
    {
        if (args == null || args.Length == 0 || string.IsNullOrEmpty(args[0])) return !current;
        string a = args[0].Trim().ToLowerInvariant();
        if (a == "true" || a == "1" || a == "on") return true;
        if (a == "false" || a == "0" || a == "off") return false;
        return current;
    }

    public void Teleport(Vector3 position, Quaternion rotation, bool keepVelocity)
    {
        transform.position = position;
        yaw = Mathf.Repeat(rotation.eulerAngles.y, 360f);
        ApplyRotation();
        if (!keepVelocity) velocity = Vector3.zero;
    }

    public void SetPlayerRotation(Vector3 euler)
    {
        float x = euler.x > 180f ? euler.x - 360f : euler.x;
        pitch = Mathf.Clamp(x, -89f, 89f);
        yaw = Mathf.Repeat(euler.y, 360f);
        roll = euler.z;
        ApplyRotation();
    }

    public Vector3 GetCurrentPlayerRotation() { return new Vector3(pitch, yaw, roll); }

    /// <summary>Snaps the camera to where it belongs, dropping its easing.</summary>
    public void ResetCameraInterpolation()
    {
        camLocal = eyeOffset;
        if (cam != null) cam.transform.localPosition = camLocal;
        ApplyRotation();
    }

    /// <summary>Kills the player unless godmode is on.</summary>
    public void Kill(string cause)
    {
        if (dead || godmode) return;
        dead = true;
        deathCause = cause;
        Debug.Log("Player died: " + cause);
    }
}
