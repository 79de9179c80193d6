/*
 * Bundles four BepInEx configuration entries, two numbers and two switches, so callers can pass
 * them around as a single read-only object.
 */
using BepInEx.Configuration;

namespace WhiteKnuckle.Cinema
{
    internal sealed class CinemaLookProfile
    {
        internal readonly ConfigEntry<float> Sensitivity, Seconds;
        internal readonly ConfigEntry<bool> ScaleWithZoom, Smooth;

        internal CinemaLookProfile(ConfigEntry<float> sensitivity, ConfigEntry<float> seconds, ConfigEntry<bool> scaleWithZoom, ConfigEntry<bool> smooth)
        {
            Sensitivity = sensitivity;
            Seconds = seconds;
            ScaleWithZoom = scaleWithZoom;
            Smooth = smooth;
        }
    }
}
