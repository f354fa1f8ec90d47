using UnityEngine;

/// <summary>One UDIM tile of a surface group and what was bound to it.</summary>
public class UdimTileEntry
{
    /// <summary>
    /// The UDIM number this tile stands for, 1001 upward; slotIndex is the material slot the tile's
    /// triangles were given.
    /// </summary>
    public int udimNumber;
    public Vector2Int tileOffset;
    public int slotIndex;
    public int triangleCount;
    public Material material;
    public string textureNote = "";

    /// <summary>A one-line summary of the tile, for the conversion log.</summary>
    public string Describe()
    {
        return udimNumber + " slot " + slotIndex + " tris " + triangleCount
            + (string.IsNullOrEmpty(textureNote) ? "" : "  " + textureNote);
    }
}
