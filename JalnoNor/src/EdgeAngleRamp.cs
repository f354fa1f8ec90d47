using UnityEngine;

/// <summary>
/// The colour ramp of the edge angle bake, by the angle between the two faces measured on the
/// outside of the model: black for faces folded shut (0), deep blue at 90 (inside corner), green at
/// 180 (flat), yellow at 270 (outside corner, a cube's edge) and red at 360 (a knife-thin fin).
/// </summary>
public static class EdgeAngleRamp
{
    public static readonly Color Black = new Color(0f, 0f, 0f, 1f);
    public static readonly Color DeepBlue = new Color(0.05f, 0.12f, 0.75f, 1f);
    public static readonly Color Green = new Color(0.1f, 0.75f, 0.2f, 1f);
    public static readonly Color Yellow = new Color(0.98f, 0.85f, 0.1f, 1f);
    public static readonly Color Red = new Color(0.9f, 0.1f, 0.08f, 1f);

    /// <summary>The ramp's colour at an angle, blended between the five stops.</summary>
    public static Color Evaluate(float angleDegrees)
    {
        float a = Mathf.Clamp(angleDegrees, 0f, 360f) / 90f;
        int i = Mathf.Min(3, Mathf.FloorToInt(a));
        Color[] stops = { Black, DeepBlue, Green, Yellow, Red };
        return Color.Lerp(stops[i], stops[i + 1], a - i);
    }

    /// <summary>The colour band an angle falls in and what it means, e.g. "green, flat".</summary>
    public static string Describe(float angleDegrees)
    {
        float a = Mathf.Clamp(angleDegrees, 0f, 360f);
        if (a < 45f) return "black, sealed fold";
        if (a < 135f) return "blue, inside corner";
        if (a < 225f) return "green, flat";
        if (a < 315f) return "yellow, outside corner";
        return "red, knife edge";
    }
}
