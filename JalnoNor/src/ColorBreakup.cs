using System;
using UnityEngine;

/// <summary>
/// Painterly colour wiggle, applied to each dab's colour before it goes down.
///
/// Hue, saturation and value each drift along a smooth noise curve in dab space, so
/// neighbouring dabs shift together instead of jittering at random. Purity pushes the
/// saturation up or down first, and warm/cool nudges the hue toward a warm or a cool
/// tone. Alpha is never changed.
/// </summary>
public class ColorBreakup : MonoBehaviour
{
    public float hueShift = 0f;        // max hue offset, in degrees either side
    public float saturationShift = 0f; // 0 to 0.5, capped
    public float valueShift = 0f;      // 0 to 0.5, capped
    public float warmCool = 0f;        // 0 to 1: hue nudges toward warm or cool
    public float purity;               // -1 to 1: below 0 desaturates, above 0 saturates
    public float wander = 0.35f;       // 0 to 1: higher drifts more slowly from dab to dab
    public bool perStroke = true;      // true: one colour per stroke, varied only between strokes

    [Tooltip("Arcane preset: slight hue, saturation and value jitter.")]
    public float arcaneHue = 18f;
    public float arcaneSaturation = 0.05f;
    public float arcaneValue = 0.05f;

    // The far end of each slider.
    public float maxHueShift = 60f;
    public float maxSaturationShift = 0.5f;
    public float maxValueShift = 0.5f;

    [Tooltip("What the painterly preset does. It leans warm and breaks up more.")]
    public float painterlyHue = 10f;
    public float painterlySaturation = 0.1f;
    public float painterlyValue = 0.14f;
    public float painterlyWarmCool = 0.6f;
    public float painterlyWander = 0.35f;

    public float warmHueDegrees = 35f;      // orange to yellow
    public float coolHueDegrees = 225f;     // blue to violet
    public float warmCoolReach = 0.35f;     // full warmCool reaches about a third of the way there

    // Step per dab along the noise curve at full wander; at zero wander the step is 1.
    public float slowestFrequency = 0.02f;

    public int strokeSeed = 1;
    public int dabIndex;
    public Color lastBaseColor = Color.white;
    public Color lastDabColor = Color.white;

    public bool IsOn()
        => hueShift > 0.01f || saturationShift > 0.001f || valueShift > 0.001f
        || warmCool > 0.001f || Mathf.Abs(purity) > 0.001f;

    public void LoadPreferences()
    {
        // Saved values are clamped back into slider range on load, so hand-edited or older
        // preferences can't push past the caps.
        hueShift = Mathf.Clamp(UserPreferences.GetBreakupHue(hueShift),              0f, maxHueShift);
        saturationShift = Mathf.Clamp(UserPreferences.GetBreakupSaturation(saturationShift), 0f, maxSaturationShift);
        valueShift = Mathf.Clamp(UserPreferences.GetBreakupValue(valueShift),             0f, maxValueShift);
        warmCool = Mathf.Clamp01(UserPreferences.GetBreakupWarmCool(warmCool));
        wander = Mathf.Clamp01(UserPreferences.GetBreakupWander(wander));
        perStroke = UserPreferences.GetBreakupPerStroke(perStroke);
        purity = Mathf.Clamp(UserPreferences.GetBreakupPurity(purity), -1f, 1f);

        // Warm/cool saved on its own, with no other shift set, is reset and saved once.
        if (hueShift <= 0.01f && saturationShift <= 0.001f && valueShift <= 0.001f && Mathf.Abs(purity) <= 0.001f && warmCool > 0f)
        {
            warmCool = 0f;
            SavePreferences();
        }
    }

    public void SavePreferences()
    {
        UserPreferences.SaveBreakup(hueShift, saturationShift, valueShift, warmCool, wander);
        UserPreferences.SaveBreakupPerStroke(perStroke);
        UserPreferences.SaveBreakupPurity(purity);
    }

    public void SetPainterly()
    {
        hueShift = painterlyHue;
        saturationShift = painterlySaturation;
        valueShift = painterlyValue;
        warmCool = painterlyWarmCool;
        wander = painterlyWander;

        SavePreferences();
    }

    /// <summary>The original "dull the colour" tuning: slight jitter, no warm/cool shift.</summary>
    public void SetArcane()
    {
        hueShift = arcaneHue;
        saturationShift = arcaneSaturation;
        valueShift = arcaneValue;
        warmCool = 0f;
        purity = 0f;
        perStroke = true;

        SavePreferences();
    }

    public void TurnOff()
    {
        hueShift = 0f;
        saturationShift = 0f;
        valueShift = 0f;
        warmCool = 0f;
        purity = 0f;
        SavePreferences();
    }

    /// <summary>Call on pointer down, so each stroke starts from a fresh wander curve.</summary>
    public void BeginStroke()
    {
        // A fresh seed puts each stroke at a different place on the noise.
        strokeSeed = UnityEngine.Random.Range(1, 1073741824);
        // dabIndex restarts so the new stroke samples the noise from its own origin.
        dabIndex = 0;
    }

    public Color Apply(Color baseColor)
    {
        // Off returns the input untouched and leaves dabIndex and lastBaseColor as they were.
        if (!IsOn())
        {
            return baseColor;
        }

        lastBaseColor = baseColor;

        // Position along the noise curve: the dab counter times a step that shrinks as
        // wander grows. perStroke keeps it at zero, so the whole stroke shares one colour.
        float freq = Mathf.Pow(Mathf.Max(0.0001f, slowestFrequency), Mathf.Clamp01(wander));
        float t = perStroke ? 0f : (dabIndex * freq);
        dabIndex++;

        // Each channel is a smooth value noise in dab space, evaluated at the dab.
        // The seed slides the curve to a different starting point and decorrelates the
        // three channels so hue/sat/value don't move in lockstep.
        float h = ValueNoise(strokeSeed, t);
        // 7919 and 15887 offset the seed so each channel hashes to different cells.
        float s = ValueNoise(strokeSeed + 7919, t);
        float v = ValueNoise(strokeSeed + 15887, t);

        // Current brush settings, in hue, saturation, value
        Color.RGBToHSV(baseColor, out float hue, out float sat, out float val);

        // Purity: above zero pulls saturation toward full, below zero scales it down.
        if (purity > 0f)
        {
            sat = Mathf.Lerp(sat, 1f, purity);
        }
        else if (purity < 0f)
        {
            // purity of -1 makes this factor 0, so saturation falls fully to grey.
            sat *= 1f + purity;
        }

        float vShift  = v * valueShift;
        val = Mathf.Clamp01(val + vShift);

        sat = Mathf.Clamp01(sat + s * saturationShift);

        hue += h * hueShift / 360f;

        // The nudge toward warm or cool only applies when there is some saturation, so a
        // grey can't pick up a coloured tint.
        if (warmCool > 0.001f && sat > 0.001f)
        {
            // The sign of the value noise picks the direction, so dabs that get brighter lean warm
            // and darker ones lean cool.
            float towards = (v >= 0f ? warmHueDegrees : coolHueDegrees) / 360f;

            // The shortest way around the wheel.
            float diff = Mathf.DeltaAngle(hue * 360f, towards * 360f) / 360f;
            // Scaling by |v| makes the pull strongest where the value shift is largest; with
            // warmCool 1, reach 0.35 and |v| 1 the hue moves 35% of the way toward the target.
            hue += diff * warmCool * warmCoolReach * Mathf.Abs(v);
        }

        // Both hue shifts can push past 0 or 1, and Repeat wraps it back onto the wheel.
        hue = Mathf.Repeat(hue, 1f);
        Color colour = Color.HSVToRGB(hue, sat, val);
        colour.a = baseColor.a;
        lastDabColor = colour;
        return colour;
    }

    /// <summary>
    /// 1D smooth noise in [-1, 1]: hash at the two neighbouring integer cells, blend
    /// between them with a smoothstep. Output is C1 across the cells, so the wander
    /// curve has no kinks at the seams.
    /// </summary>
    static float ValueNoise(int seed, float x)
    {
        int i = Mathf.FloorToInt(x);
        float f = x - i;
        float w = f * f * (3f - 2f * f);
        // With a cell fraction f of 0.5, w is 0.5 and the result is the midpoint of the two
        // hashes.
        return Mathf.Lerp(Hash(seed, i), Hash(seed, i + 1), w);
    }

    static float Hash(int seed, int i)
    {
        unchecked
        {
            // Mixing of i and the seed, then an xorshift-multiply finaliser. Masking to
            // 24 bits keeps the result non-negative before scaling.
            int a = i * 374761393 + seed * 668265263;
            int b = (a ^ (int)((uint)a >> 13)) * 1274126177;
            // 0xFFFFFF divided by itself maps the 24 bits onto 0 to 1, then times 2 minus 1 gives
            // -1 to 1.
            return ((float)((uint)(b ^ (int)((uint)b >> 16)) & 0xFFFFFF) / 0xFFFFFF) * 2f - 1f;
        }
    }
}
