using UnityEngine;

/// <summary>
/// Placed on an instance's generated GameObject, carrying what the Blender
/// Objects list needs: the modifiers that built the mesh, and the scalar values
/// of the Principled inputs that were NOT given a texture.
/// </summary>
public class BlendObjectMarker : MonoBehaviour
{
    public bool viaBlender;

    /// <summary>
    /// Arrays below are indexed by submesh, not by material order.
    /// </summary>
    public bool blenderHidden;

    public string objectName = "";
    public string meshName = "";
    public string collectionPath = "";
    public string instancedBy = "";

    public string sourceBlendPath = "";
    public string[] modifierNames = new string[0];

    public bool startHiddenApplied;

    public string hiddenReason = "";

    // Per submesh, parallel to the renderer's materials.
    public string[] materialNames = new string[0];
    /// <summary>
    /// NaN marks an input that has no scalar to apply.
    /// </summary>
    public float[] metallicScalar = new float[0];
    public float[] roughnessScalar = new float[0];

    public bool scalarsApplied;

    /// <summary>The material a submesh uses, as Blender names it. Renderers bind materials by
    /// slot. A sparse file can leave a material index out, which re-indexes the slots after
    /// it. Reading by position would paint a texture on the wrong material.</summary>
    public string MaterialFor(int submesh)
    {
        // An out-of-range submesh gives "", which no Blender material name is expected to match.
        if (submesh < 0 || submesh >= materialNames.Length) return "";
        return materialNames[submesh];
    }
}
