using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Ink Swatch panel's face, a square with rings round a centre: the ink disk (the
/// simulation's texture), the hue dial, the colour ring, the contrast dial and the rim the
/// panel is dragged by. PartAt says which ring a point is on; ColorRingAt gives the ring's
/// colour at a point (hue round it, pale inside to full outside).
/// </summary>
public class InkSwatchView : VisualElement
{
    public const int PartNone = 0, PartContrast = 1, PartHue = 2, PartColorRing = 3, PartDisk = 5, PartRim = 6;

    public float Size = 220f;
    public float diskRadius = 64f;
    public float hueDialOuter = 74f;
    public float colorOuter = 92f;
    public float contrastOuter = 100f;

    /// <summary>Highlighted control: 0 none, 1 contrast, 2 hue, 3 colour ring, 4 rim.</summary>
    public int activeDial;
    public float contrast = 1f;
    public float hueOffset;
    public float pickMarkerAngle;
    /// <summary>Below 0 hides the pick marker.</summary>
    public float pickMarkerRadius = -1f;

    readonly VisualElement disk;

    public Vector2 Center { get { return new Vector2(Size * 0.5f, Size * 0.5f); } }

    public InkSwatchView()
    {
        name = "ink-swatch";
        AddToClassList("ink-swatch");
        style.position = Position.Absolute;
        style.width = Size;
        style.height = Size;
        disk = new VisualElement { pickingMode = PickingMode.Ignore };
        disk.style.position = Position.Absolute;
        disk.style.left = Center.x - diskRadius;
        disk.style.top = Center.y - diskRadius;
        disk.style.width = diskRadius * 2f;
        disk.style.height = diskRadius * 2f;
        Add(disk);
        generateVisualContent += Draw;
    }

    public void SetTexture(Texture2D texture)
    {
        disk.style.backgroundImage = new StyleBackground(texture);
    }

    /// <summary>Which part of the panel a local point is on.</summary>
    public int PartAt(Vector2 local)
    {
        float r = (local - Center).magnitude;
        if (r <= diskRadius) return PartDisk;
        if (r <= hueDialOuter) return PartHue;
        if (r <= colorOuter) return PartColorRing;
        if (r <= contrastOuter) return PartContrast;
        if (r <= Size * 0.5f) return PartRim;
        return PartNone;
    }

    /// <summary>The colour ring at an angle (degrees) and radius: the hue goes round, and the
    /// colour runs from pale at the inner edge to full at the outer.</summary>
    public Color ColorRingAt(float angleDeg, float radius)
    {
        float hue = Mathf.Repeat(angleDeg / 360f, 1f);
        float t = Mathf.InverseLerp(hueDialOuter, colorOuter, radius);
        Color c = Color.HSVToRGB(hue, Mathf.Lerp(0.15f, 1f, t), 1f);
        c.a = 1f;
        return c;
    }

    void Draw(MeshGenerationContext ctx)
    {
        Painter2D p = ctx.painter2D;
        Vector2 c = Center;
        const int steps = 72;
        float ringWidth = colorOuter - hueDialOuter;
        for (int i = 0; i < steps; i++)
        {
            float a0 = 360f * i / steps, a1 = 360f * (i + 1) / steps;
            p.strokeColor = ColorRingAt((a0 + a1) * 0.5f, (hueDialOuter + colorOuter) * 0.5f);
            p.lineWidth = ringWidth;
            p.BeginPath();
            p.Arc(c, (hueDialOuter + colorOuter) * 0.5f, Angle.Degrees(a0), Angle.Degrees(a1 + 0.5f));
            p.Stroke();
        }
        DrawBand(p, c, diskRadius, hueDialOuter, activeDial == 2 ? new Color(1f, 1f, 1f, 0.35f) : new Color(1f, 1f, 1f, 0.15f));
        DrawBand(p, c, colorOuter, contrastOuter, activeDial == 1 ? new Color(1f, 1f, 1f, 0.35f) : new Color(0f, 0f, 0f, 0.25f));
        DrawBand(p, c, contrastOuter, Size * 0.5f, activeDial == 4 ? new Color(0.3f, 0.3f, 0.3f, 0.9f) : new Color(0.15f, 0.15f, 0.15f, 0.85f));
        // Dial pointers: the hue dial shows its offset, the contrast dial its value (1 at the top).
        Pointer(p, c, diskRadius, hueDialOuter, hueOffset * 360f - 90f);
        Pointer(p, c, colorOuter, contrastOuter, (contrast - 1f) * 90f - 90f);
        if (pickMarkerRadius >= 0f)
        {
            Vector2 m = c + new Vector2(Mathf.Cos(pickMarkerAngle * Mathf.Deg2Rad), Mathf.Sin(pickMarkerAngle * Mathf.Deg2Rad)) * pickMarkerRadius;
            p.strokeColor = Color.white;
            p.lineWidth = 2f;
            p.BeginPath();
            p.Arc(m, 4f, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
        }
    }

    static void DrawBand(Painter2D p, Vector2 c, float inner, float outer, Color color)
    {
        p.strokeColor = color;
        p.lineWidth = outer - inner;
        p.BeginPath();
        p.Arc(c, (inner + outer) * 0.5f, Angle.Degrees(0f), Angle.Degrees(360f));
        p.Stroke();
    }

    static void Pointer(Painter2D p, Vector2 c, float inner, float outer, float angleDeg)
    {
        Vector2 d = new Vector2(Mathf.Cos(angleDeg * Mathf.Deg2Rad), Mathf.Sin(angleDeg * Mathf.Deg2Rad));
        p.strokeColor = Color.white;
        p.lineWidth = 2f;
        p.BeginPath();
        p.MoveTo(c + d * inner);
        p.LineTo(c + d * outer);
        p.Stroke();
    }
}
