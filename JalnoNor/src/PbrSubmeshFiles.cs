// The project's list of the PBR file names planned for one part of an export.
using JalnoNor.PBR;

/// <summary>
/// The files one part writes (names only; null where that map is not written). positional is the
/// part's index, -1 for generated extras such as snow or dust.
/// </summary>
public class PbrSubmeshFiles
{
    public int positional = -1;
    public string baseColor;
    public string normal;
    public string metallic;
    public string roughness;
    public string ao;
    public string height;
    public string emissive;
    public string opacity;

    /// <summary>Records the file for a channel (Albedo sets the base colour).</summary>
    public void Set(PaintChannel channel, string file)
    {
        switch (channel)
        {
            case PaintChannel.Albedo: baseColor = file; break;
            case PaintChannel.Normal: normal = file; break;
            case PaintChannel.Metallic: metallic = file; break;
            case PaintChannel.Rough: roughness = file; break;
            case PaintChannel.AO: ao = file; break;
            case PaintChannel.Height: height = file; break;
            case PaintChannel.Emissive: emissive = file; break;
            case PaintChannel.Opacity: opacity = file; break;
        }
    }
}
