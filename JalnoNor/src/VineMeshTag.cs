using UnityEngine;

/// <summary>Tag on a vine's mesh builder child, pointing at the vine's path data.</summary>
public class VineMeshTag : MonoBehaviour
{
    /// <summary>The vine's path data.</summary>
    public VinePathData data;
}
