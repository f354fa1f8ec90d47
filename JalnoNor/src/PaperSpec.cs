// A printer paper size for the Head Jar print sheet.

using System.Collections.Generic;

/// <summary>
/// A sheet of printer paper in millimetres, with the margin a printer usually cannot reach.
/// Default and All hand out fresh copies, so editing the picked paper never changes the list.
/// </summary>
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

    public PaperSpec Copy()
    {
        return new PaperSpec(name, widthMm, heightMm, marginMm);
    }

    private static readonly PaperSpec[] papers =
    {
        new PaperSpec("US Letter (8.5 x 11 in)", 215.9f, 279.4f, 6.35f),
        new PaperSpec("A4 (210 x 297 mm)", 210f, 297f, 6f),
        new PaperSpec("US Legal (8.5 x 14 in)", 215.9f, 355.6f, 6.35f),
        new PaperSpec("Tabloid (11 x 17 in)", 279.4f, 431.8f, 6.35f),
        new PaperSpec("A3 (297 x 420 mm)", 297f, 420f, 6f),
    };

    public static PaperSpec Default()
    {
        return papers[0].Copy();
    }

    public static List<PaperSpec> All()
    {
        List<PaperSpec> list = new List<PaperSpec>(papers.Length);
        for (int i = 0; i < papers.Length; i++) list.Add(papers[i].Copy());
        return list;
    }
}
