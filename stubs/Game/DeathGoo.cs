// Stand-in for the game's hazards: the rising goo floor (DEN_DeathFloor, with its save data, a
// visual root and a humming AudioSource child), the goo walls that sweep across a level
// (DEN_Deathwall) and the manager that sets walls off when the player reaches their level
// (DEN_DeathwallManager). The goo rises in its Update and kills the player below its height.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;

    public class SaveData
    {
        public bool active;
        public float height;
    }

    public bool setCorruptionHeight = true;
    public GameObject visualRoot;
    public float riseSpeed = 0.5f;
    public AudioSource hum;
    bool active = true;

    internal static DEN_DeathFloor Build(float height)
    {
        var go = new GameObject("DeathFloor");
        go.transform.position = new Vector3(0f, height, 0f);
        var floor = go.AddComponent<DEN_DeathFloor>();
        floor.visualRoot = new GameObject("GooVisual");
        floor.visualRoot.transform.SetParent(go.transform, false);
        floor.visualRoot.AddComponent<MeshFilter>().sharedMesh = StandInMaterials.Box(new Vector3(WorldLoader.LevelWidth, 0.5f, WorldLoader.LevelWidth));
        var renderer = floor.visualRoot.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { StandInMaterials.Goo() };
        var audio = new GameObject("GooHum");
        audio.transform.SetParent(go.transform, false);
        floor.hum = audio.AddComponent<AudioSource>();
        floor.hum.loop = true;
        return floor;
    }

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (hum != null) hum.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!active || CL_GameManager.IsLoading()) return;
        transform.position += Vector3.up * (riseSpeed * Time.deltaTime);
        if (setCorruptionHeight && FXManager.fxMan != null) FXManager.fxMan.corruptionHeight = transform.position.y;
        ENT_Player player = ENT_Player.playerObject;
        if (player != null && player.transform.position.y < GetHeight()) player.Kill("goo");
    }

    public void SetActive(bool value) { active = value; }
    public bool IsActive() { return active; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight() { return transform.position.y; }

    /// <summary>The goo's state for a session save (its height corrected for the world offset).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SaveData GetSaveData()
    {
        float height = CL_GameManager.gMan != null ? CL_GameManager.gMan.GetCorrectedPosition(transform.position).y : transform.position.y;
        return new SaveData { active = active, height = height };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadDataFromSave(SaveData data)
    {
        if (data == null) return;
        active = data.active;
        float offset = CL_GameManager.gMan != null ? CL_GameManager.gMan.worldOffset : 0f;
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, data.height - offset, p.z);
    }
}

public class DEN_Deathwall : MonoBehaviour
{
    public float speed = 0.15f;
    public float travel = WorldLoader.LevelWidth - 2f;
    public bool triggered;
    public float moved;
    public M_Level level;
    public AudioSource rumble;

    internal static DEN_Deathwall Build(Transform levelTransform)
    {
        var go = new GameObject("Deathwall");
        go.transform.SetParent(levelTransform, false);
        // It starts at the far wall and sweeps back toward the level's spawn side.
        go.transform.localPosition = new Vector3(0f, WorldLoader.LevelHeight / 2f, WorldLoader.LevelWidth / 2f - 1f);
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = StandInMaterials.Box(new Vector3(WorldLoader.LevelWidth, WorldLoader.LevelHeight, 0.5f));
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { StandInMaterials.Goo() };
        var wall = go.AddComponent<DEN_Deathwall>();
        wall.level = levelTransform.GetComponent<M_Level>();
        wall.rumble = go.AddComponent<AudioSource>();
        return wall;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        DEN_DeathwallManager.walls.Add(this);
        if (level == null) level = GetComponentInParent<M_Level>(true);
    }

    void OnDestroy() { DEN_DeathwallManager.walls.Remove(this); }

    /// <summary>Sets the wall off (called by the manager).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeathwallStart()
    {
        if (triggered) return;
        triggered = true;
        if (rumble != null) rumble.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!triggered || moved >= travel || CL_GameManager.IsLoading()) return;
        float step = Mathf.Min(speed * Time.deltaTime, travel - moved);
        transform.position += transform.forward * step;
        moved += step;
        ENT_Player player = ENT_Player.playerObject;
        if (player == null) return;
        Vector3 local = transform.InverseTransformPoint(player.transform.position);
        if (Mathf.Abs(local.x) < WorldLoader.LevelWidth / 2f && Mathf.Abs(local.y) < WorldLoader.LevelHeight / 2f && local.z < 0f)
            player.Kill("goo wall");
    }
}

public class DEN_DeathwallManager : MonoBehaviour
{
    internal static readonly List<DEN_Deathwall> walls = new List<DEN_Deathwall>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        ENT_Player player = ENT_Player.playerObject;
        WorldLoader.LevelInfo here = WorldLoader.GetCurrentLevelFromBounds();
        if (player == null || here == null || CL_GameManager.IsLoading()) return;
        walls.RemoveAll(w => w == null);
        foreach (DEN_Deathwall wall in walls.ToArray())
            if (!wall.triggered && wall.isActiveAndEnabled && wall.level == here.GetLevel()) wall.OnDeathwallStart();
    }
}
