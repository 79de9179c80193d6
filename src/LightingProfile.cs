/*
 * Defines the per-world lighting profile: cinema lights, level-light overrides and a blackout
 * flag, stored as JSON through Unity's JsonUtility. Validate requires schema 1, the expected world
 * string, count limits, in-range values and unique ids and anchors, and throws
 * InvalidDataException otherwise. Read and Write both call it, so bad data is neither loaded nor
 * saved. Each profile file is named after the SHA-256 of the world string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace WhiteKnuckle.Cinema;

[Serializable]
internal sealed class LightingProfile
{
    public int schema=1;
    public string world="";
    public bool blackout;
    public List<SavedCinemaLight> cinema=new List<SavedCinemaLight>();
    public List<SavedLevelLight> level=new List<SavedLevelLight>();

    internal void Validate(string expected)
    {
        // Caps: cinema lights at CinemaLights.Maximum, level lights at 4096.
        if(schema!=1||world!=expected||cinema==null||level==null||cinema.Count>CinemaLights.Maximum||level.Count>4096)
            throw new InvalidDataException("Unsupported or mismatched lighting profile.");
        // Ordinal comparison, so ids differing only in case count as distinct.
        var ids=new HashSet<string>(StringComparer.Ordinal);
        foreach(var light in cinema)
        {
            if(light==null||!light.Valid()||!ids.Add(light.id))throw new InvalidDataException("Invalid Cinema light record.");
        }
        // The set is reused for anchors, so an anchor may equal a cinema id.
        ids.Clear();
        foreach(var light in level)
        {
            if(light==null||!light.Valid()||!ids.Add(light.anchor))throw new InvalidDataException("Invalid level light record.");
        }
    }
    internal static bool Number(float n,float min,float max)
    {
        // Bounds are inclusive; NaN and infinities always fail.
        return !float.IsNaN(n)&&!float.IsInfinity(n)&&n>=min&&n<=max;
    }
    internal static bool Position(float x,float y,float z)
    {
        return Number(x,-1e8f,1e8f)&&Number(y,-1e8f,1e8f)&&Number(z,-1e8f,1e8f);
    }
    internal static string FileName(string world)
    {
        using(SHA256 sha=SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(world))).Replace("-","").ToLowerInvariant()+".json";
    }
    internal static LightingProfile Read(string file,string world)
    {
        // A missing file gives an empty profile for this world rather than an error.
        if(!File.Exists(file))return new LightingProfile{world=world};
        // The size is checked before reading; the limit is 4 MiB.
        if(new FileInfo(file).Length>4L*1024*1024)throw new InvalidDataException("Lighting profile is too large.");
        var loaded=JsonUtility.FromJson<LightingProfile>(File.ReadAllText(file,Encoding.UTF8));
        if(loaded==null)throw new InvalidDataException("Empty lighting profile.");
        loaded.Validate(world);
        return loaded;
    }
    internal void Write(string file)
    {
        Validate(world);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string temp=file+".tmp";
        File.WriteAllText(temp,JsonUtility.ToJson(this,true),new UTF8Encoding(false));
        // Re-reading the temp file makes a profile that fails to load again throw before the real
        // file is touched.
        Read(temp,world);
        // File.Replace keeps the previous profile as a ".bak" copy.
        if(File.Exists(file))File.Replace(temp,file,file+".bak");
        else File.Move(temp,file);
    }
}

[Serializable]
internal sealed class SavedCinemaLight
{
    public string id="";
    public float x,y,z,yaw,pitch,roll,intensity=2f,range=12f;
    public float red=1f,green=1f,blue=1f,angle=45f;
    public bool spot,useTemperature;
    public float temperature=6500f;
    public bool enabled=true;
    internal bool Valid()
    {
        Guid parsed;
        // The id must be a GUID in "N" form, 32 hex digits with no hyphens; rotation angles get
        // the same ±1e8 bound as coordinates.
        return Guid.TryParseExact(id,"N",out parsed)&&
            LightingProfile.Position(x,y,z)&&LightingProfile.Position(yaw,pitch,roll)&&
            LightingProfile.Number(intensity,0f,20f)&&LightingProfile.Number(range,.01f,100f)&&
            LightingProfile.Number(red,0,1)&&LightingProfile.Number(green,0,1)&&
            LightingProfile.Number(blue,0,1)&&LightingProfile.Number(angle,1,120)&&
            LightingProfile.Number(temperature,1500,12000);
    }
}

[Serializable]
internal sealed class SavedLevelLight
{
    public string anchor="";
    public float x,y,z,brightness=100f;
    public bool enabled=true,allowInBlackout;
    /// <summary>
    /// The anchor must be non-empty and at most 8192 characters; brightness ranges from 0 to 200.
    /// </summary>
    internal bool Valid(){return !string.IsNullOrEmpty(anchor)&&anchor.Length<=8192&&LightingProfile.Position(x,y,z)&&LightingProfile.Number(brightness,0f,200f);}
}
