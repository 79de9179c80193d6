/*
 * Advances a smoothed freecam look. Pitch and yaw ease toward the target, roll is set directly,
 * and both angle sets shift together by whole turns.
 */
using System;
using UnityEngine;

namespace WhiteKnuckle.Cinema
{
    internal static class FreecamLook
    {
        internal static Quaternion Step(ref Vector3 target, ref Vector3 shown, float roll, float seconds, float deltaTime)
        {
            // blend = 1 − e^(−dt/seconds). With seconds 0.1 and dt 0.1 about 63% of the gap
            // closes. Seconds ≤ 0 snaps at once.
            float blend = seconds <= 0f ? 1f : (float)(1.0 - Math.Exp(-Math.Max(0f, deltaTime) / seconds));
            shown.x += (target.x - shown.x) * blend; shown.y += (target.y - shown.y) * blend; shown.z = roll;
            Rebase(ref target.x, ref shown.x);
            Rebase(ref target.y, ref shown.y);
            target.z = roll;
            return Quaternion.Euler(shown);
        }
        static void Rebase(ref float target, ref float shown)
        {
            // Both values shift by the same multiple of 360, so the gap survives: target 370 and
            // shown 355 become 10 and −5.
            float turns = (float)Math.Floor(target / 360f) * 360f;
            target -= turns; shown -= turns;
        }
    }
}
