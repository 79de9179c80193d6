/*
 * Builds a SavedLevelLight that names a lamp by its place in the scene hierarchy rather than by
 * object reference. Inside a tracked level, the key holds the branch id, the level name and the
 * level's corrected low bound, and the position is level-local. Otherwise the key starts with
 * "scene" and the position is corrected world space. SamePosition treats two records as one lamp
 * when their keys match and each coordinate differs by at most 0.15.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace WhiteKnuckle.Cinema;

internal static class LightingAnchor
{
    internal static SavedLevelLight Capture(CL_Lamp source)
    {
        if(source==null||WorldLoader.instance==null||CL_GameManager.gMan==null)return null;
        var level=source.GetComponentInParent<M_Level>(true);
        string anchor="scene";
        Vector3 local;
        if(level!=null)
        {
            WorldLoader.LevelInfo info=null;
            // Searches every branch's level tracker for the entry whose level is the lamp's parent
            // level.
            foreach(var branch in WorldLoader.instance.branchTracker)
            {
                if(branch==null||branch.levelTracker==null)continue;
                foreach(var candidate in branch.levelTracker)if(candidate!=null&&candidate.GetLevel()==level){info=candidate;break;}
                if(info!=null)break;
            }
            // A level that is not tracked gives null; it does not fall back to a scene anchor.
            if(info==null||info.branch==null)return null;
            float low=CL_GameManager.gMan.GetCorrectedPosition(new Vector3(0f,info.lowBounds,0f)).y;
            // Escaping keeps ':' and '/' inside names from reading as separators; the low bound is
            // rounded with invariant culture, e.g. -12.34 becomes "-12.3".
            anchor="level:"+Uri.EscapeDataString(info.branch.id??"")+":"+Uri.EscapeDataString(level.levelName??"")+":"+Math.Round(low,1).ToString("0.0",CultureInfo.InvariantCulture);
            local=level.transform.InverseTransformPoint(source.transform.position);
        }
        else local=CL_GameManager.gMan.GetCorrectedPosition(source.transform.position);
        var lamps=source.GetComponents<CL_Lamp>();
        // The index tells apart several CL_Lamp components on one object; the first gives "@0".
        int index=Array.IndexOf(lamps,source);
        string path=Path(source.transform,level==null?null:level.transform);
        if(index<0||path==null)return null;
        return new SavedLevelLight{anchor=anchor+"/"+path+"@"+index.ToString(CultureInfo.InvariantCulture),x=local.x,y=local.y,z=local.z};
    }
    /// <summary>
    /// Walks from the lamp up to root, excluding root, and builds "name[n]" segments where n counts
    /// earlier siblings with the same name, e.g. "Lamp[1]" for the second child called Lamp.
    /// Returns null if the walk reaches null before root or passes 128 steps.
    /// </summary>
    static string Path(Transform source,Transform root)
    {
        var names=new List<string>();
        int guard=0;
        for(Transform current=source;current!=root;current=current.parent)
        {
            if(current==null||++guard>128)return null;
            int sibling=0;
            if(current.parent!=null)
            {
                for(int i=0;i<current.parent.childCount;i++)
                {
                    var candidate=current.parent.GetChild(i);
                    if(candidate==current)break;
                    if(candidate.name==current.name)sibling++;
                }
            }
            else
            {
                // At the top of the scene, siblings are counted among the scene's root objects.
                foreach(var candidate in current.gameObject.scene.GetRootGameObjects())
                {
                    if(candidate.transform==current)break;
                    if(candidate.name==current.name)sibling++;
                }
            }
            names.Add(Uri.EscapeDataString(current.name)+"["+sibling.ToString(CultureInfo.InvariantCulture)+"]");
        }
        // Segments were gathered leaf first, so they are reversed to read from the root down.
        names.Reverse();
        return string.Join("/",names.ToArray());
    }
    internal static bool SamePosition(SavedLevelLight a,SavedLevelLight b)
    {
        return a!=null&&b!=null&&a.anchor==b.anchor&&Math.Abs(a.x-b.x)<=.15f&&Math.Abs(a.y-b.y)<=.15f&&Math.Abs(a.z-b.z)<=.15f;
    }
}
