using System;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    /// <summary>
    /// One light placed by the plug-in: the lamp it drives and the values the menu edits.
    /// </summary>
    internal sealed class CinemaLight
    {
        internal int Id;
        /// <summary>
        /// Saved with the lighting profile, so a light keeps its identity across sessions.
        /// </summary>
        internal string PersistentId = Guid.NewGuid().ToString("N");
        internal GameObject Root;
        internal CL_Lamp Source;
        internal float ConeAngle;
        internal float Temperature;
        internal bool UseTemperature;
        internal Color Tint;
        internal float Yaw;
        internal float Pitch;
        /// <summary>
        /// Unity's equality makes destroyed objects compare equal to null, so this turns false
        /// once the root or the lamp is destroyed.
        /// </summary>
        internal bool Alive { get { return Root != null && Source != null; } }
        internal Vector3 Position { get { return Root.transform.position; } }
        /// <summary>
        /// SetSpotlight only changes the lamp's angle, so an angle above zero is a spotlight.
        /// </summary>
        internal bool Spotlight { get { return Source.angle > 0f; } }
    }
}
