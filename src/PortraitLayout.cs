using UnityEngine;

namespace WhiteKnuckle.Cinema;

static class PortraitLayout
{
    /// <summary>Portrait displays need horizontal anchors pulled toward the center before spacing.</summary>
    internal static Vector3 Place(Vector3 viewport,float aspect,bool centered,float spacing,float height)
    {
        // For example, aspect 1.0 gives 0.5625. At aspect 0.5625 or below, or at zero, nothing is
        // narrowed.
        float narrow=aspect>0f?Mathf.Min(1f,0.5625f/aspect):1f;
        // Spacing is a percentage. For example, x 0.9 with narrow 0.5625 and spacing 100 gives
        // 0.725.
        if(centered)viewport.x=.5f+ (viewport.x-.5f)*narrow*spacing/100f;
        viewport.y+=height/100f;
        return viewport;
    }
}
