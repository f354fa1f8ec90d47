using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Small shared helpers.
/// </summary>
public static class PaintCsv
{
    /// <summary>
    /// Parses RFC-4180ish CSV text into rows.  Handles quoted fields, doubled quotes inside a
    /// quoted field, and embedded commas/newlines inside a quoted field.  CR is ignored and LF
    /// ends a row, so both Windows and Unix line endings are accepted.
    /// </summary>
    public static List<List<string>> Parse(string text)
    {
        List<List<string>> rows = new List<List<string>>();
        if (string.IsNullOrEmpty(text))
        {
            return rows;
        }

        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }

            // A quote outside quotes starts quoted mode even mid-field; text before it stays in
            // the field.
            if (c == '"')
            {
                inQuotes = true;
            }else if (c == ',')
            {
                row.Add(field.ToString());
                field.Length = 0;
            }else if (c == '\r')
            {
                continue;
            } else if (c == '\n')
            {
                row.Add(field.ToString());
                field.Length = 0;
                rows.Add(row);
                row = new List<string>();
            } else
            {
                field.Append(c);
            }
          
        }

        // A final row with no trailing newline.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }
}

/// <summary>
/// One reference paint as loaded from Resources/PaintDatabase/paints.csv.
///
/// The LAB triplet comes with the row, so Nearest() converts only the sample colour and
/// compares in Lab.
/// </summary>
public class PaintEntry
{
    public string id;
    public string brand;
    public string line;
    public string code;
    public string name;
    public string hex;
    public Color32 rgb;
    public float labL;
    public float labA;
    public float labB;

    /// <summary>Brand + line + code + name - the full identification of a paint.</summary>
    public string DisplayName()
    {
        if (string.IsNullOrEmpty(code))
        {
            return brand + " " + line + " " + name;
        }

        return brand + " " + line + " " + code + " " + name;
    }
}

/// <summary>
/// Weights and chroma-gap penalty used by PaintColorMatch.MatchScore.
/// </summary>
public static class PaintMatchTuning
{
    public static float LightnessWeight = 2f;
    public static float ChromaWeight = 0.6f;
    public static float HueWeight = 0.8f;
    public static float ChromaGapPenalty = 0.25f;
}


/// <summary>Pure conversion/distance maths.  All inputs are display sRGB, 0..1.</summary>
public static class PaintColorMatch
{
    /// <summary>
    /// Display sRGB (0..1) to CIE Lab with a D65 white point.
    /// </summary>
    public static void RgbToLab(Color c, out float L, out float A, out float B)
    {
        float r = Linear(c.r);
        float g = Linear(c.g);
        float b = Linear(c.b);

        float x = r * 0.4124564f + g * 0.3575761f + b * 0.1804375f;
        float y = r * 0.2126729f + g * 0.7151522f + b * 0.0721750f;
        float z = r * 0.0193339f + g * 0.1191920f + b * 0.9503041f;

        // Divides by the D65 reference white before the Lab curve.
        float fx = LabF(x / 0.95047f);
        float fy = LabF(y / 1.00000f);
        float fz = LabF(z / 1.08883f);

        L = 116f * fy - 16f;
        A = 500f * (fx - fy);
        B = 200f * (fy - fz);
    }

    static float Linear(float u)
    {
        return u <= 0.04045f ? u / 12.92f : Mathf.Pow((u + 0.055f) / 1.055f, 2.4f);
    }

    static float LabF(float t)
    {
        // Linear segment below the threshold keeps the cube-root curve finite in slope near black.
        return t > 0.008856f ? Mathf.Pow(t, 1f / 3f) : 7.787f * t + 16f / 116f;
    }

    /// <summary>Plain CIE2000 Delta E with unit weights. 0 is identical, roughly 1 is a just-noticeable difference.</summary>
    public static float DeltaE2000(float L1, float a1, float b1, float L2, float a2, float b2)
    {
        return DeltaE2000(L1, a1, b1, L2, a2, b2, 1f, 1f, 1f);
    }

    /// <summary>
    /// CIE2000 Delta E with the lightness/chroma/hue terms scaled independently by the
    /// parametric factors kL/kC/kH.
    /// </summary>
    public static float DeltaE2000(float L1, float a1, float b1, float L2, float a2, float b2,
                                   float kL, float kC, float kH)
    {
        float c1 = Mathf.Sqrt(a1 * a1 + b1 * b1);
        float c2 = Mathf.Sqrt(a2 * a2 + b2 * b2);
        float cBar = 0.5f * (c1 + c2);
        float cBar7 = Mathf.Pow(cBar, 7f);
        // The 25^7 constant is written as a product to stay in float arithmetic.
        float g = 0.5f * (1f - Mathf.Sqrt(cBar7 / (cBar7 + 25f * 25f * 25f * 25f * 25f * 25f * 25f)));

        float a1p = a1 * (1f + g);
        float a2p = a2 * (1f + g);

        float c1p = Mathf.Sqrt(a1p * a1p + b1 * b1);
        float c2p = Mathf.Sqrt(a2p * a2p + b2 * b2);

        float h1p = Mathf.Atan2(b1, a1p) * Mathf.Rad2Deg;
        if (h1p < 0f) h1p += 360f;

        float h2p = Mathf.Atan2(b2, a2p) * Mathf.Rad2Deg;
        if (h2p < 0f) h2p += 360f;

        float dLp = L2 - L1;
        float dCp = c2p - c1p;

        float dhp;
        // With either chroma zero, hue is undefined, so the hue difference is forced to 0 and hBar
        // is the plain sum.
        if (c1p * c2p == 0f)
        {
            dhp = 0f;
        }
        else
        {
            dhp = h2p - h1p;
            if (dhp > 180f) dhp -= 360f;
            else if (dhp < -180f) dhp += 360f;
        }

        float dHp = 2f * Mathf.Sqrt(c1p * c2p) * Mathf.Sin(dhp * 0.5f * Mathf.Deg2Rad);

        float lBar = (L1 + L2) * 0.5f;
        float cBarP = (c1p + c2p) * 0.5f;

        float hBar;
        if (c1p * c2p == 0f)
        {
            hBar = h1p + h2p;
        }
        else
        {
            hBar = (h1p + h2p) * 0.5f;
            // Averages hues across the 0/360 wrap, e.g. 350 and 10 give 0 rather than 180.
            if (Mathf.Abs(h1p - h2p) > 180f)
            {
                hBar += hBar < 180f ? 180f : -180f;
            }
        }

        float t = 1f
            - 0.17f * Mathf.Cos((hBar - 30f) * Mathf.Deg2Rad)
            + 0.24f * Mathf.Cos(2f * hBar * Mathf.Deg2Rad)
            + 0.32f * Mathf.Cos((3f * hBar + 6f) * Mathf.Deg2Rad)
            - 0.20f * Mathf.Cos((4f * hBar - 63f) * Mathf.Deg2Rad);

        float lm = (lBar - 50f) * (lBar - 50f);
        float sL = 1f + 0.015f * lm / Mathf.Sqrt(20f + lm);
        float sC = 1f + 0.045f * cBarP;
        float sH = 1f + 0.015f * cBarP * t;

        float dTheta = 30f * Mathf.Exp(-((hBar - 275f) / 25f) * ((hBar - 275f) / 25f));
        float cBarP7 = Mathf.Pow(cBarP, 7f);
        float rC = 2f * Mathf.Sqrt(cBarP7 / (cBarP7 + 25f * 25f * 25f * 25f * 25f * 25f * 25f));
        float rT = -rC * Mathf.Sin(2f * dTheta * Mathf.Deg2Rad);

        float termL = dLp / (sL * kL);
        float termC = dCp / (sC * kC);
        float termH = dHp / (sH * kH);

        return Mathf.Sqrt(termL * termL + termC * termC + termH * termH + rT * termC * termH);
    }

    /// <summary>
    /// The paint-match score: CIE2000 Delta E with the lightness/chroma/hue factors read
    /// from PaintMatchTuning, plus a penalty on the absolute chroma difference.
    /// </summary>
    public static float MatchScore(float L1, float a1, float b1, float L2, float a2, float b2)
    {
        // Larger tuning weights divide their term, so LightnessWeight 2 halves the lightness
        // influence.
        float d = DeltaE2000(L1, a1, b1, L2, a2, b2,
                             PaintMatchTuning.LightnessWeight,
                             PaintMatchTuning.ChromaWeight,
                             PaintMatchTuning.HueWeight);
        float c1 = Mathf.Sqrt(a1 * a1 + b1 * b1);
        float c2 = Mathf.Sqrt(a2 * a2 + b2 * b2);
        // Example: chromas 40 and 20 add 0.25 x 20 = 5 to the score.
        return d + PaintMatchTuning.ChromaGapPenalty * Mathf.Abs(c1 - c2);
    }
}
