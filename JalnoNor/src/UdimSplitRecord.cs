using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>What a UDIM split did to a model: the original and split meshes, the surfaces that were split and their tiles, and what the split created.</summary>
public class UdimSplitRecord : MonoBehaviour
{
    public int tileCount;
    public int surfaceCount;
    public int straddlingTriangles;
    public int duplicatedVertices;
    public List<UdimSurfaceGroup> groups = new List<UdimSurfaceGroup>();
    public List<Mesh> originalMeshes = new List<Mesh>();
    public List<Mesh> splitMeshes    = new List<Mesh>();
    public List<Mesh>     createdMeshes    = new List<Mesh>();
    public List<Material> createdMaterials = new List<Material>();
    public List<Texture2D> createdTextures = new List<Texture2D>();
    public string statusLine = "";
    public string sourceFilePath = "";

    /// <summary>The original mesh of a split one, or null for a mesh the record did not split.</summary>
    public Mesh OriginalOf(Mesh split)
    {
        // splitMeshes and originalMeshes are parallel lists, and index i pairs a split mesh with
        // its original.
        for (int i = 0; i < splitMeshes.Count; i++) if (splitMeshes[i] == split) return originalMeshes[i];
        return null;
    }

    /// <summary>The group of a renderer's original submesh, or null when that submesh was not split.</summary>
    public UdimSurfaceGroup GroupFor(Renderer renderer, int originalSubmesh)
    {
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].renderer == renderer && groups[i].originalSubmeshIndex == originalSubmesh) return groups[i];
        return null;
    }

    /// <summary>A surface's tile submeshes in the split mesh: the first slot and the count, one per tile it touches (one when the surface was not split); false when the renderer's mesh is not this record's split.</summary>
    public bool SlotLayout(Renderer renderer, out int[] firstSlot, out int[] slotCount)
    {
        firstSlot = null;
        slotCount = null;
        Mesh    split    = MeshOf(renderer);
        Mesh    original = OriginalOf(split);
        if (original == null) return false;
        int count = original.subMeshCount;
        firstSlot = new int[count];
        slotCount = new int[count];
        // Slots follow original submesh order. With submesh 0 over 3 tiles and submesh 1 not
        // split, firstSlot is {0, 3} and slotCount is {3, 1}.
        int next = 0;
        for (int s = 0; s < count; s++)
        {
            UdimSurfaceGroup group = GroupFor(renderer, s);
            firstSlot[s] = next;
            slotCount[s] = group != null ? group.tiles.Count : 1;
            next += slotCount[s];
        }
        return true;
    }

    public static Mesh MeshOf(Renderer r)
    {
        if (r == null) return null;
        if (r is SkinnedMeshRenderer smr) return smr.sharedMesh;
        MeshFilter mf = r.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    /// <summary>The renderers carrying a split mesh, in group order.</summary>
    public List<Renderer> SplitRenderers()
    {
        List<Renderer> result = new List<Renderer>();
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].renderer != null && !result.Contains(groups[i].renderer)) result.Add(groups[i].renderer);
        return result;
    }

    /// <summary>The tile a split's sub-mesh belongs to, or null.</summary>
    public UdimTileEntry TileFor(Renderer renderer, int slot)
    {
        for (int i = 0; i < groups.Count; i++)
        {
            if (groups[i].renderer != renderer) continue;
            for (int t = 0; t < groups[i].tiles.Count; t++)
                if (groups[i].tiles[t].slotIndex == slot) return groups[i].tiles[t];
        }
        return null;
    }

    public string Dump()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("[UdimSplitRecord] ").Append(sourceFilePath).Append('\n');
        sb.Append("  ").Append(statusLine).Append('\n');
        sb.Append("  surfaces ").Append(surfaceCount).Append(", tiles ").Append(tileCount)
          .Append(", straddling tris ").Append(straddlingTriangles)
          .Append(", duplicated verts ").Append(duplicatedVertices).Append('\n');
        for (int i = 0; i < groups.Count; i++) sb.Append("  ").Append(groups[i].Describe()).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// The created assets belong to the record, so destroying the record also frees them.
    /// </summary>
    private void OnDestroy() { ReleaseCreated(); }

    // Destroy the meshes, materials and textures the split created.
    public void ReleaseCreated()
    {
        // Textures are destroyed before materials and meshes, and every list is cleared, so a
        // second call does nothing.
        for (int i = 0; i < createdTextures.Count; i++) if (createdTextures[i] != null) Destroy(createdTextures[i]);
        for (int i = 0; i < createdMaterials.Count; i++) if (createdMaterials[i] != null) Destroy(createdMaterials[i]);
        for (int i = 0; i < createdMeshes.Count; i++) if (createdMeshes[i] != null) Destroy(createdMeshes[i]);
        createdTextures.Clear();
        createdMaterials.Clear();
        createdMeshes.Clear();
    }
}

/// <summary>Analyze's verdict for one original submesh: whether it is split, the tile of each triangle, and which tiles it touches with how many triangles each.</summary>
public class UdimSubmeshPlan
{
    public int    originalIndex;
    public bool   isUdim;
    public int[]  triangleTile;        // per source triangle
    public int    triangleCount;
    public int    straddlingTriangles;
    public string reason = "";
    public List<int> udims = new List<int>();
    public List<int> triangleCounts = new List<int>();

    public int[] polygonSizes;                       // source N-gon sizes, null without them

    // filled by UdimMeshSplitter.Split: the plan's first submesh in the split mesh and its N-gons per tile
    public int       firstNewSubmesh;
    /// <summary>
    /// The list holds one entry per tile in the order of udims, matching the tile submeshes that
    /// start at firstNewSubmesh.
    /// </summary>
    public List<int[]> tilePolygonSizes;             // per tile's N-gons, null without source

    public int NewSubmeshCount() { return isUdim ? udims.Count : 1; }
}

/// <summary>One original surface of a split model and the tiles it was split into.</summary>
public class UdimSurfaceGroup
{
    public Renderer    renderer;
    public int         originalSubmeshIndex;
    public Material    originalMaterial;
    public string      rendererPath = "";
    public string      originalMaterialName = "";
    public string      exportName = "";
    public List<UdimTileEntry> tiles = new List<UdimTileEntry>();
    public int         straddlingTriangles;

    // The N-gon counts of this surface's original submesh, or null when they are not known.
    public int[]       originalPolygonSizes;

    public string TileRange()
    {
        if (tiles.Count == 0) return "";
        if (tiles.Count == 1) return tiles[0].udimNumber.ToString();
        // The range uses the first and last tiles in list order, so it reads low to high only when
        // the tiles were stored sorted.
        return tiles[0].udimNumber + "-" + tiles[tiles.Count - 1].udimNumber;
    }

    public string Describe()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("'").Append(originalMaterialName).Append("' (")
          .Append(string.IsNullOrEmpty(rendererPath) ? "(root)" : rendererPath)
          .Append(" submesh ").Append(originalSubmeshIndex).Append("): ")
          .Append(tiles.Count).Append(" tile(s) ").Append(TileRange());
        if (straddlingTriangles > 0) sb.Append(", ").Append(straddlingTriangles).Append(" straddling tri(s)");
        for (int i = 0; i < tiles.Count; i++) sb.Append("\n    ").Append(tiles[i].Describe());
        return sb.ToString();
    }
}
