using UnityEngine;

/// <summary>
/// One renderer material slot of an imported model with the material name the file gave it.
/// </summary>
public class ImportedMaterialSlot
{
    public Renderer renderer;
    /// <summary>The renderer's path below the model root, for finding it again after a reload.</summary>
    public string rendererPath = "";
    public int slotIndex;
    /// <summary>The name as the file wrote it.</summary>
    public string sourceName = "";
    /// <summary>The name with Unity's suffixes and take indices removed.</summary>
    public string cleanName = "";
    /// <summary>The Unity material's name at import, before any rename.</summary>
    public string originalUnityName = "";
}
