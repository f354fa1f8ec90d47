/// <summary>
/// A surface as the LWO2 encoder writes it: its name, the 1-based CLIP of its colour image
/// (0 for none), and an optional captured Space Metal look.
/// </summary>
public class LwoSurfaceData
{
    public string name = "";
    public int clipIndex;
    public JalnoNor.SpaceMetal.SpaceMetalLightwaveLook spaceMetal;
}
