using System.Collections.Generic;

/// <summary>
/// One object of the .blend's scene as the importer needs it: names, where it sits in the
/// collections, whether it is hidden and why, its modifiers, the document index of its mesh
/// (-1 for none), the document material index of each material slot (-1 for an empty slot) and
/// its world matrix in Blender space (column-major 4 x 4).
/// </summary>
public class BlendObjectData
{
    public string name = "";
    public string dataName = "";
    public string collectionPath = "";
    /// <summary>The object whose collection instance placed this one; empty when placed directly.</summary>
    public string instancedBy = "";
    public bool hidden;
    public string hiddenReason = "";
    public List<BlendModifierData> modifiers = new List<BlendModifierData>();
    public int meshIndex = -1;
    public int[] slotMaterials = new int[0];
    public double[] world = Identity();

    public static double[] Identity()
    {
        return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    }
}
