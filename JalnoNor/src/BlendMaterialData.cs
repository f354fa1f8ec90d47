using System.Collections.Generic;

/// <summary>
/// What a Blender material gives each paint channel: a constant, an image (with channel and
/// inversion), a procedural source, or nothing; plus notes on what could not be read.
/// </summary>
public class BlendMaterialData
{
    public string name = "";
    public bool hasPrincipled;
    public BlendChannelInput baseColor = new BlendChannelInput();
    public BlendChannelInput metallic = new BlendChannelInput();
    public BlendChannelInput roughness = new BlendChannelInput();
    public BlendChannelInput alpha = new BlendChannelInput();
    public BlendChannelInput emission = new BlendChannelInput();
    public BlendChannelInput normal = new BlendChannelInput();
    public BlendChannelInput height = new BlendChannelInput();
    public List<string> notes = new List<string>();
}
