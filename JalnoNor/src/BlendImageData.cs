/// <summary>
/// An Image datablock of a .blend: its name, stored path (may start with "//", relative to the
/// .blend), source (1 file, 6 tiled/UDIM...), colour space name, UDIM tile numbers, and the
/// bytes of the file when it is packed inside the .blend.
/// </summary>
public class BlendImageData
{
    public const int SourceFile = 1, SourceTiled = 6;

    public string name = "";
    public string filePath = "";
    public int source = SourceFile;
    public string colorspace = "";
    public int[] tiles = new int[0];
    /// <summary>The packed file's bytes, or null when the image lives on disk.</summary>
    public byte[] packed;
    /// <summary>Where the image was found on disk when loaded; empty until then.</summary>
    public string resolvedPath = "";
}
