// Exports the painted Roblox R15 avatar's textures.

using UnityEngine;

/// <summary>Callers so far only wire its collaborators; it carries no other members until one uses them.</summary>
public class RobloxR15Exporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public TextureExporter textureExporter;
    public RobloxR15AvatarController avatar;
    public StatusBarController statusBar;
}
