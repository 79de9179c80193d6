// Stand-in for the game's world generator (WorldLoader) and its level pieces (M_Level). A run is a
// root branch "branch-root" of named levels stacked upward. The seed comes from the preset seed
// ("0" means a random world); level names, regions, turns and lamp colours are picked from it
// with System.Random, so the same seed builds the same world. GenerateLevels adds levels over a
// few frames (a coroutine); each level has bounds, a spawn point, box colliders for its floor and
// walls, renderers whose materials use shaders with typed properties, a Light and one or two
// lamps. The last level of a world ends it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class WorldLoader : MonoBehaviour
{
    public const float LevelHeight = 30f, LevelWidth = 20f;
    public const int InitialLevels = 3, LevelsPerContinuation = 2;
    /// <summary>How many levels a world has; the last one ends it (the host may set a longer world).</summary>
    public static int MaxLevels = 12;

    static readonly string[][] RegionLevels =
    {
        new[] { "M1_Intro_Silos", "M1_Pipeworks", "M1_Catwalks", "M1_Storage" },
        new[] { "M2_Habitation", "M2_Canteen", "M2_Dormitory", "M2_Laundry" },
        new[] { "M3_Machinery", "M3_Turbines", "M3_Furnace", "M3_Pistons" },
        new[] { "M4_Observatory", "M4_Antenna", "M4_Summit" },
    };
    static readonly string[] Regions = { "Silos", "Habitation", "Machinery", "Summit" };

    public static WorldLoader instance;
    public static bool initialized, isLoaded, customSeed;
    static string presetSeed = "0";

    public int startingSeed;
    public int seed;
    public bool isDebugWorld;
    public bool active = true;
    public BranchInfo currentBranch;
    public List<BranchInfo> branchTracker = new List<BranchInfo>();
    public Transform levelRoot;
    int generating;

    public class LevelInfo
    {
        public M_Level level;
        public BranchInfo branch;
        public float lowBounds, highBounds;
        public M_Level GetLevel() { return level; }
    }

    public class BranchInfo
    {
        public string id;
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
    }

    public class GenerationParameters
    {
        public string lastRegion;
        public int seedOffset;
        public GenerationParameters() { }
    }

    public static void SetPresetSeed(string value) { presetSeed = string.IsNullOrEmpty(value) ? "0" : value.Trim(); }

    internal static void ResetStatics()
    {
        instance = null; initialized = isLoaded = customSeed = false; presetSeed = "0"; MaxLevels = 12;
    }

    void Awake() { instance = this; }
    void OnDestroy()
    {
        if (instance != this) return;
        instance = null; initialized = false; isLoaded = false;
    }

    /// <summary>Reads the preset seed and starts generating the root branch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        instance = this;
        isLoaded = false;
        int parsed;
        if (presetSeed != "0" && int.TryParse(presetSeed, out parsed))
        {
            seed = parsed; customSeed = true;
        }
        else
        {
            seed = new System.Random().Next(1, int.MaxValue); customSeed = false;
        }
        startingSeed = seed;
        if (levelRoot == null) levelRoot = new GameObject("World").transform;
        var root = new BranchInfo { id = "branch-root" };
        branchTracker.Clear();
        branchTracker.Add(root);
        currentBranch = root;
        initialized = true;
        ApplyEnvironment();
        StartCoroutine(GenerateLevels(root, new GenerationParameters()));
    }

    /// <summary>The run's baked lighting: ambient colours and one lightmap set.</summary>
    static void ApplyEnvironment()
    {
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.22f, 0.24f, 0.28f, 1f);
        RenderSettings.ambientEquatorColor = new Color(0.12f, 0.12f, 0.13f, 1f);
        RenderSettings.ambientGroundColor = new Color(0.05f, 0.04f, 0.04f, 1f);
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = 0.5f;
        LightmapSettings.lightmaps = new[]
        {
            new LightmapData { lightmapColor = StandInMaterials.Flat("Lightmap-0_comp_light", new Color(0.6f, 0.55f, 0.5f, 1f)),
                lightmapDir = StandInMaterials.Flat("Lightmap-0_comp_dir", new Color(0.5f, 0.5f, 1f, 1f)), shadowMask = Texture2D.whiteTexture },
        };
    }

    static int StableHash(string text)
    {
        int h = 17;
        foreach (char c in text ?? "") h = unchecked(h * 31 + c);
        return h & 0xFFFF;
    }

    /// <summary>Adds levels on top of the branch, one a frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator GenerateLevels(BranchInfo branch, GenerationParameters parameters)
    {
        generating++;
        try
        {
            int count = branch.levelTracker.Count == 0 ? InitialLevels : LevelsPerContinuation;
            var random = new System.Random(unchecked(seed * 7919 + parameters.seedOffset * 104729 + branch.levelTracker.Count * 31 + StableHash(branch.id)));
            string region = parameters.lastRegion;
            for (int i = 0; i < count; i++)
            {
                int index = branch.levelTracker.Count;
                if (index >= MaxLevels) break;
                LevelInfo below = index == 0 ? null : branch.levelTracker[index - 1];
                if (below != null && below.GetLevel() != null && below.GetLevel().IsLastLevel()) break;
                int regionIndex = Math.Min(index / 3, Regions.Length - 1);
                region = Regions[regionIndex];
                string[] names = RegionLevels[regionIndex];
                string name = names[random.Next(names.Length)];
                // A level never repeats the one right below it.
                if (below != null && below.GetLevel() != null && below.GetLevel().levelName == name)
                    name = names[(Array.IndexOf(names, name) + 1 + random.Next(names.Length - 1)) % names.Length];
                float low = below == null ? 0f : below.highBounds;
                M_Level level = BuildLevel(name, region, low, random, index == MaxLevels - 1);
                branch.levelTracker.Add(new LevelInfo { level = level, branch = branch, lowBounds = low, highBounds = low + LevelHeight });
                yield return null;
            }
        }
        finally
        {
            generating--;
            if (generating == 0) isLoaded = true;
        }
    }

    M_Level BuildLevel(string name, string region, float low, System.Random random, bool last)
    {
        var go = new GameObject(name);
        go.transform.SetParent(levelRoot, false);
        go.transform.position = new Vector3(0f, low, 0f);
        go.transform.rotation = Quaternion.Euler(0f, 90f * random.Next(4), 0f);
        var level = go.AddComponent<M_Level>();
        level.levelName = name;
        level.region = region;
        level.isLast = last;

        float half = LevelWidth / 2f;
        Material wall = StandInMaterials.Level(region, random);
        Block(go.transform, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(LevelWidth, 1f, LevelWidth), wall);
        Block(go.transform, "Wall_N", new Vector3(0f, LevelHeight / 2f, half), new Vector3(LevelWidth, LevelHeight, 1f), wall);
        Block(go.transform, "Wall_S", new Vector3(0f, LevelHeight / 2f, -half), new Vector3(LevelWidth, LevelHeight, 1f), wall);
        Block(go.transform, "Wall_E", new Vector3(half, LevelHeight / 2f, 0f), new Vector3(1f, LevelHeight, LevelWidth), wall);
        Block(go.transform, "Wall_W", new Vector3(-half, LevelHeight / 2f, 0f), new Vector3(1f, LevelHeight, LevelWidth), wall);
        // A ledge to climb over and a glowing strip.
        level.ledge = Block(go.transform, "Ledge", new Vector3(0f, LevelHeight * 0.5f, half - 2f), new Vector3(6f, 0.5f, 3f), wall).GetComponent<BoxCollider>();
        var strip = Block(go.transform, "GlowStrip", new Vector3(-half + 0.6f, LevelHeight * 0.7f, 0f), new Vector3(0.2f, 0.2f, 8f), StandInMaterials.Glow(random));
        strip.GetComponent<BoxCollider>().enabled = false;

        var spawn = new GameObject("Spawn");
        spawn.transform.SetParent(go.transform, false);
        spawn.transform.localPosition = new Vector3(0f, 0.05f, -half + 3f);
        level.spawnPoint = spawn.transform;

        var fill = new GameObject("FillLight");
        fill.transform.SetParent(go.transform, false);
        fill.transform.localPosition = new Vector3(0f, LevelHeight - 2f, 0f);
        fill.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        var light = fill.AddComponent<Light>();
        light.type = LightType.Spot;
        light.spotAngle = 100f;
        light.range = LevelHeight + 5f;
        light.intensity = 0.6f;
        light.color = new Color(0.8f, 0.85f, 1f, 1f);

        int lamps = 1 + random.Next(2);
        for (int i = 0; i < lamps; i++)
        {
            var lampObject = new GameObject(i == 0 ? "Lamp_Wall" : "Lamp_Ceiling");
            lampObject.transform.SetParent(go.transform, false);
            lampObject.transform.localPosition = new Vector3(i == 0 ? -5f : 5f, 4f + 10f * i + random.Next(6), half - 1.5f);
            lampObject.transform.localRotation = Quaternion.Euler(40f, 180f, 0f);
            var lamp = lampObject.AddComponent<CL_Lamp>();
            lamp.intensity = 1f + (float)random.NextDouble() * 2f;
            lamp.range = lamp.curRange = 8f + random.Next(8);
            lamp.angle = random.Next(3) == 0 ? 60f : 0f;
            lamp.anim = random.Next(4) == 0 ? CL_Lamp.Animations.Flicker : CL_Lamp.Animations.None;
            lamp.SetColor(Color.HSVToRGB((float)random.NextDouble() * 0.15f, 0.3f + (float)random.NextDouble() * 0.4f, 1f));
        }

        // Every other level has a goo wall that sweeps across it.
        if (random.Next(2) == 0 || low == 0f) DEN_Deathwall.Build(go.transform);
        return level;
    }

    static GameObject Block(Transform parent, string name, Vector3 local, Vector3 size, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<MeshFilter>().sharedMesh = StandInMaterials.Box(size);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { material };
        return go;
    }

    /// <summary>Once the player is in the branch's top level, the world generates on past it.</summary>
    void Update()
    {
        if (!isLoaded || generating > 0 || currentBranch == null || currentBranch.levelTracker.Count == 0 || CL_GameManager.IsLoading()) return;
        ENT_Player player = ENT_Player.playerObject;
        LevelInfo top = currentBranch.levelTracker[currentBranch.levelTracker.Count - 1];
        M_Level last = top.GetLevel();
        if (player == null || last == null || last.IsLastLevel() || player.transform.position.y < top.lowBounds) return;
        last.ContinueGeneration();
        StartCoroutine(GenerateLevels(currentBranch, new GenerationParameters { lastRegion = last.region, seedOffset = 1 }));
    }

    /// <summary>The level whose bounds hold the player's height (searching the current branch).</summary>
    public static LevelInfo GetCurrentLevelFromBounds()
    {
        if (instance == null || ENT_Player.playerObject == null) return null;
        float y = ENT_Player.playerObject.transform.position.y;
        var branches = new List<BranchInfo>();
        if (instance.currentBranch != null) branches.Add(instance.currentBranch);
        foreach (BranchInfo b in instance.branchTracker) if (b != instance.currentBranch) branches.Add(b);
        foreach (BranchInfo b in branches)
            foreach (LevelInfo info in b.levelTracker)
                if (info.GetLevel() != null && y >= info.lowBounds && y < info.highBounds) return info;
        return null;
    }

    /// <summary>Makes the branch holding the level current and wakes the level.</summary>
    public void ChangeToLevelBranch(M_Level level)
    {
        foreach (BranchInfo b in branchTracker)
            foreach (LevelInfo info in b.levelTracker)
                if (info.GetLevel() == level)
                {
                    currentBranch = b;
                    if (!level.gameObject.activeSelf) level.gameObject.SetActive(true);
                    return;
                }
    }

    /// <summary>The world was moved vertically by amount: the tracked bounds follow.</summary>
    internal void OffsetBounds(float amount)
    {
        foreach (BranchInfo b in branchTracker)
            foreach (LevelInfo info in b.levelTracker) { info.lowBounds += amount; info.highBounds += amount; }
    }
}

public class M_Level : MonoBehaviour
{
    public string levelName;
    public string region;
    public Transform spawnPoint;
    /// <summary>The ledge that closes the level's top until generation continues past it.</summary>
    public BoxCollider ledge;
    internal bool isLast;
    /// <summary>Set once the level has let generation continue past it (its exit opened).</summary>
    public bool continued;

    public bool IsLastLevel() { return isLast; }

    public Vector3 GetSpawnPosition() { return spawnPoint != null ? spawnPoint.position : transform.position; }

    /// <summary>Opens the way on: the level's ledge stops blocking and generation may go past it.</summary>
    public void ContinueGeneration()
    {
        continued = true;
        if (ledge != null) ledge.enabled = false;
    }
}

/// <summary>The stand-in world's shaders (with typed properties), materials, textures and box meshes.</summary>
internal static class StandInMaterials
{
    static Shader levelShader, glowShader, gooShader;
    static readonly Dictionary<Vector3, Mesh> boxes = new Dictionary<Vector3, Mesh>();

    static Shader LevelShader()
    {
        if (levelShader == null)
            levelShader = Shader.Create("WK/Level Lit", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_EmissionColor", ShaderPropertyType.Color), ("_Emission", ShaderPropertyType.Float), ("_Glossiness", ShaderPropertyType.Range),
                ("_Shading", ShaderPropertyType.Float), ("_LightmapInfluence", ShaderPropertyType.Float));
        return levelShader;
    }

    static Shader GlowShader()
    {
        if (glowShader == null)
            glowShader = Shader.Create("WK/Unlit Glow", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_Bright", ShaderPropertyType.Float), ("_FresnelGlow", ShaderPropertyType.Float));
        return glowShader;
    }

    static Shader GooShader()
    {
        if (gooShader == null)
            gooShader = Shader.Create("WK/Transparent Effects/Goo", ("_MainTex", ShaderPropertyType.Texture), ("_TintColor", ShaderPropertyType.Color),
                ("_Shimmer", ShaderPropertyType.Float), ("_ShimmerColor", ShaderPropertyType.Color), ("_EmissiveColor", ShaderPropertyType.Color));
        return gooShader;
    }

    internal static Texture2D Flat(string name, Color color)
    {
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
        var pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    internal static Material Level(string region, System.Random random)
    {
        float hue = (float)random.NextDouble();
        var m = new Material(LevelShader()) { name = "MAT_" + region };
        m.SetTexture("_MainTex", Flat("TEX_" + region, Color.HSVToRGB(hue, 0.15f, 0.5f)));
        m.SetColor("_Color", Color.HSVToRGB(hue, 0.2f, 0.9f));
        m.SetColor("_EmissionColor", Color.HSVToRGB(hue, 0.6f, 0.3f));
        m.SetFloat("_Emission", 0.2f);
        m.SetFloat("_Glossiness", 0.3f);
        m.SetFloat("_Shading", 0f);
        m.SetFloat("_LightmapInfluence", 1f);
        return m;
    }

    internal static Material Glow(System.Random random)
    {
        var m = new Material(GlowShader()) { name = "MAT_GlowStrip" };
        m.SetColor("_Color", Color.HSVToRGB((float)random.NextDouble(), 0.8f, 1f));
        m.SetFloat("_Bright", 2f);
        m.SetFloat("_FresnelGlow", 0.5f);
        return m;
    }

    internal static Material Goo()
    {
        var m = new Material(GooShader()) { name = "MAT_Goo" };
        m.SetColor("_TintColor", new Color(0.1f, 0.02f, 0.05f, 0.9f));
        m.SetFloat("_Shimmer", 0.6f);
        m.SetColor("_ShimmerColor", new Color(0.9f, 0.2f, 0.3f, 1f));
        m.SetColor("_EmissiveColor", new Color(0.4f, 0.05f, 0.1f, 1f));
        return m;
    }

    /// <summary>A box mesh of that size centred on its origin (shared per size).</summary>
    internal static Mesh Box(Vector3 size)
    {
        Mesh mesh;
        if (boxes.TryGetValue(size, out mesh) && mesh != null) return mesh;
        mesh = new Mesh { name = "Box" };
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = new Vector3((i & 1) == 0 ? -size.x : size.x, (i & 2) == 0 ? -size.y : size.y, (i & 4) == 0 ? -size.z : size.z) * 0.5f;
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        boxes[size] = mesh;
        return mesh;
    }
}
