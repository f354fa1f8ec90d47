// The project's printer paper sizes for the head-jar wrap sheet.
using System.Collections.Generic;

/// <summary>A sheet of printer paper: its name, portrait size in millimetres and the margin printers keep clear.</summary>
public class PaperSpec
{
    public string name;
    public float widthMm;
    public float heightMm;
    public float marginMm;

    public PaperSpec(string name, float widthMm, float heightMm, float marginMm)
    {
        this.name = name;
        this.widthMm = widthMm;
        this.heightMm = heightMm;
        this.marginMm = marginMm;
    }

    public float PrintableWidthMm { get { return widthMm - 2f * marginMm; } }
    public float PrintableHeightMm { get { return heightMm - 2f * marginMm; } }

    /// <summary>Pixels across the sheet at <paramref name="dpi"/>.</summary>
    public int PixelsWide(int dpi) { return (int)(widthMm / 25.4f * dpi + 0.5f); }
    public int PixelsHigh(int dpi) { return (int)(heightMm / 25.4f * dpi + 0.5f); }

    public static List<PaperSpec> All()
    {
        return new List<PaperSpec>
        {
            new PaperSpec("A4", 210f, 297f, 5f),
            new PaperSpec("US Letter", 215.9f, 279.4f, 6.35f),
            new PaperSpec("A3", 297f, 420f, 5f),
            new PaperSpec("US Legal", 215.9f, 355.6f, 6.35f),
            new PaperSpec("Tabloid", 279.4f, 431.8f, 6.35f),
            new PaperSpec("A5", 148f, 210f, 5f)
        };
    }

    public static PaperSpec Default()
    {
        return All()[0];
    }
}
