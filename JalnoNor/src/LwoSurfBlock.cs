/// <summary>
/// One LWO2 surface BLOK as far as the colour texture needs it: the header kind (IMAP, PROC,
/// GRAD, SHDR), its ordinal, channel and enable flag, and the image map's projection, clip and
/// UV map.
/// </summary>
public class LwoSurfBlock
{
    public string headerType = "";
    public string ordinal = "";
    public string channel = "";
    public bool enabled = true;
    public int projectionMode = -1;
    public int clipIndex = -1;
    public string uvMapName = "";
}
