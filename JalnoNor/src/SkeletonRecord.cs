using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What a skeleton run was made from, held beside the decal save so that
/// <c>Generate again</c> can repeat it.
/// </summary>
public class SkeletonRecord
{
    /// <summary>Count of the selection the run was made from.</summary>
    public int selectedCount;

    /// <summary>The paired skeletons' main and twin ids, or 0.</summary>
    public int mainId;
    public int twinId;

    /// <summary>True when the target came from a track rather than a fill selection.</summary>
    public bool fromTrack;
    /// <summary><see cref="SkeletonTrack.uid"/> of that track.</summary>
    public int trackUid;
    /// <summary>True when the target came from a drag across the part.</summary>
    public bool fromFence;

    /// <summary>
    /// Feeds the pattern's random choices; the same seed and settings repeat the same layout.
    /// </summary>
    public int seed = 1;
    public string settingsText = "";

    public List<string> partNames = new List<string>();
    // The hit triangles per part (parallel to partNames).
    public List<int[]> selectedTris = new List<int[]>();
    /// <summary>
    /// Used when fromFence is set; fenceNormals pairs with it by index.
    /// </summary>
    public List<Vector3> fencePoints = new List<Vector3>();
    public List<Vector3> fenceNormals = new List<Vector3>();
}
