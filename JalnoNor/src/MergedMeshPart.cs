using UnityEngine;

// Tags a mesh part that was added beside the base model, so it can be
// removed again without touching the base mesh.
public class MergedMeshPart : MonoBehaviour
{
    public int positionalCount;
    public bool autoSized;
    public string sourcePath = "";

    // -1 when this part shares nothing with another part.
    public int sharedWithPositional = -1;
    public string sharedWithName = "";

    /// <summary>
    /// -1 until a positional index is assigned.
    /// </summary>
    public int firstPositional = -1;
    public float autoSizeFactor = 1f;
}
