// Stand-in for the game's effects manager (FXManager) and its lamps (CL_Lamp). Lamps register
// with the manager while enabled. Before the main camera renders (Camera.onPreCull -> PreRender,
// gated by one `cam == Camera.main` test) the manager applies every registered lamp to a Unity
// Light on the lamp (FXLights) and runs its effect pass (FXRender: fog, corruption height and
// the lighting shader globals). FXRender also runs every frame in LateUpdate.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FXManager : MonoBehaviour
{
    public static FXManager fxMan;
    public static bool noFog;

    public float corruptionHeight = -100000f;
    public List<CL_Lamp> lights = new List<CL_Lamp>();
    /// <summary>When set, only these lamps are rendered (e.g. a scripted scene holds the lights).</summary>
    public List<CL_Lamp> lockedList;

    public Color fogColorTop = new Color(0.16f, 0.18f, 0.22f, 1f);
    public Color fogColorBottom = new Color(0.05f, 0.04f, 0.04f, 1f);
    public Color worldMin = new Color(0.02f, 0.02f, 0.025f, 1f);
    public float fogStart = 8f, fogEnd = 70f, fogDensity = 0.6f;
    public float lightmapMultiplier = 1f, lightOffset = 0.05f;
    public int ditherMinimum = 2;
    bool subscribed;

    void Awake()
    {
        fxMan = this;
        // Lamps that were enabled before the manager existed.
        foreach (CL_Lamp lamp in FindObjectsByType<CL_Lamp>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            if (lamp.isActiveAndEnabled) Register(lamp);
    }

    void OnEnable()
    {
        if (!subscribed) { Camera.onPreCull += PreRender; subscribed = true; }
    }

    void OnDisable()
    {
        if (subscribed) { Camera.onPreCull -= PreRender; subscribed = false; }
    }

    void OnDestroy()
    {
        OnDisable();
        if (fxMan == this) fxMan = null;
    }

    internal void Register(CL_Lamp lamp)
    {
        if (lamp == null || lights.Contains(lamp)) return;
        if (lamp.prioritizeOnEnable) lights.Insert(0, lamp); else lights.Add(lamp);
    }

    internal void Unregister(CL_Lamp lamp) { lights.Remove(lamp); }

    void LateUpdate()
    {
        lights.RemoveAll(l => l == null);
        FXRender();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PreRender(Camera cam)
    {
        if (cam == Camera.main)
        {
            FXLights();
            FXRender();
        }
    }

    /// <summary>Drives each registered lamp's Light from the lamp's state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FXLights()
    {
        List<CL_Lamp> list = lockedList ?? lights;
        for (int i = 0; i < list.Count; i++)
        {
            CL_Lamp lamp = list[i];
            if (lamp != null) lamp.ApplyToLight();
        }
    }

    /// <summary>The effect pass: writes fog, corruption and lighting globals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FXRender()
    {
        Shader.SetGlobalVector("_FOG", noFog ? new Vector4(0f, 0f, 0f, 0f) : new Vector4(fogStart, fogEnd, fogDensity, 1f));
        Shader.SetGlobalColor("_FOGCOLORTOP", fogColorTop);
        Shader.SetGlobalColor("_FOGCOLORBOTTOM", fogColorBottom);
        Shader.SetGlobalColor("_WORLDMIN", worldMin);
        Shader.SetGlobalFloat("_LIGHTMAPMULT", lightmapMultiplier);
        Shader.SetGlobalFloat("_LIGHTOFFSET", lightOffset);
        Shader.SetGlobalFloat("_FULLBRIGHT", 0f);
        Shader.SetGlobalInt("_DITHERMINIMUM", ditherMinimum);
        Shader.SetGlobalFloat("_CORRUPTIONHEIGHT", corruptionHeight);
    }
}

public class CL_Lamp : MonoBehaviour
{
    public enum Animations { None, Flicker, Pulse, Strobe }

    public float intensity = 1f;
    public float range = 10f;
    public float curRange = 10f;
    /// <summary>Spot cone angle; 0 makes a point light.</summary>
    public float angle;
    /// <summary>1 = lit in real time over the baked lightmap.</summary>
    public float bypassLightmap;
    public float corruptionIntensity = 1f;
    public bool lampActive = true;
    public bool isEffector;
    public bool prioritizeOnEnable;
    public Animations anim = Animations.None;
    public Color color = Color.white;

    float fade = 1f;
    float seed;

    public void SetColor(Color value) { color = value; }

    /// <summary>Sets the fade level at once (no easing).</summary>
    public void InstantFade(float value) { fade = Mathf.Clamp01(value); }


    void OnEnable()
    {
        seed = (GetInstanceID() & 1023) * 0.37f;
        if (FXManager.fxMan != null) FXManager.fxMan.Register(this);
    }

    void OnDisable()
    {
        if (FXManager.fxMan != null) FXManager.fxMan.Unregister(this);
        Light light = GetComponent<Light>();
        if (light != null) light.enabled = false;
    }

    void Update()
    {
        curRange = Mathf.MoveTowards(curRange, range, Time.deltaTime * range);
    }

    float AnimationLevel()
    {
        float t = Time.time + seed;
        switch (anim)
        {
            case Animations.Flicker: return Mathf.Sin(t * 23f) * Mathf.Sin(t * 7f) > 0.8f ? 0.3f : 1f;
            case Animations.Pulse: return 0.6f + 0.4f * Mathf.Sin(t * 2f);
            case Animations.Strobe: return Mathf.Repeat(t, 0.5f) < 0.25f ? 1f : 0f;
            default: return 1f;
        }
    }

    /// <summary>Writes the lamp's state to its Unity Light (added on first use).</summary>
    internal void ApplyToLight()
    {
        Light light = GetComponent<Light>();
        if (light == null) light = gameObject.AddComponent<Light>();
        float level = intensity * fade * AnimationLevel();
        light.enabled = enabled && lampActive && level > 0f;
        light.intensity = level;
        light.color = color;
        light.range = curRange;
        light.type = angle > 0f ? LightType.Spot : LightType.Point;
        if (angle > 0f) light.spotAngle = angle;
    }
}
