using System.Collections.Generic;

/// <summary>
/// One Blender material's share of a write-back: its name, the painted submesh the maps come
/// from, and the written map files by key (base_color, metallic, roughness, normal, height,
/// emission).
/// </summary>
public class BlendWriteBackPart
{
    public string material = "";
    public int positional = -1;
    public Dictionary<string, string> files = new Dictionary<string, string>();
}
