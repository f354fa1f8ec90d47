/// <summary>A modifier on a Blender object: its name, type number and whether it runs in the viewport.</summary>
public class BlendModifierData
{
    /// <summary>eModifierMode_Realtime in ModifierData.mode.</summary>
    public const int ModeRealtime = 1;

    public string name = "";
    public int type;
    public bool enabledInViewport;
}
