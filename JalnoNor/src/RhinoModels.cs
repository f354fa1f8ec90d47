using System.Collections.Generic;
using UnityEngine;

// The pieces a .3dm reads into: layers, materials, objects (which carry their meshes).

public class RhinoLayer
{
    /// <summary>
    /// -1 means the file gave no index for this layer.
    /// </summary>
    public int index = -1;
    public string name = "";
    public Color color = Color.white;
    /// <summary>
    /// -1 means the layer names no material.
    /// </summary>
    public int materialIndex = -1;
    public bool visible = true;
}

public class RhinoMaterial
{
    public int index = -1;
    public string name = "";
    public Color diffuse = Color.white;

    // File paths of textures the material references. Recorded only.
    public List<string> textureFiles = new List<string>();
}

// An ON_Mesh as read.
public class RhinoMeshData
{
    public List<Vector3> vertices = new List<Vector3>();
    /// <summary>
    /// Normals and UVs count only when their count matches the vertex count; see HasNormals and
    /// HasUvs.
    /// </summary>
    public List<Vector3> normals = new List<Vector3>();   // empty when the file carries none
    public List<Vector2> uvs = new List<Vector2>();       // empty when the file carries none

    // 4 vertex indexes per face; a quad whose c == d is a triangle.
    public List<int[]> faces = new List<int[]>();

    // Byte position in the file where the ON_Mesh payload starts.
    public int sourceOffset;

    /// <summary>
    /// A partial or mismatched UV array is treated as none, so callers never index past the vertex
    /// list.
    /// </summary>
    public bool HasUvs()
    {
        return uvs.Count == vertices.Count && vertices.Count > 0;
    }

    public bool HasNormals()
    {
        return normals.Count == vertices.Count && vertices.Count > 0;
    }

    // True when face i is a triangle (c == d).
    public bool IsTriangle(int face)
    {
        // Faces are always 4 entries as read, so index 3 exists even for triangles.
        int[] f = faces[face];
        return f[2] == f[3];
    }
}

// Geometry and metadata of one object. meshes holds what was readable.
public class RhinoObject
{
    /// <summary>
    /// Bit flags of the object type record; KindName tests them in this order, so an object with
    /// several bits takes the first match.
    /// </summary>
    const uint ObjTypePoint = 0x1;
    const uint ObjTypePointSet = 0x2;
    const uint ObjTypeCurve = 0x4;
    const uint ObjTypeSurface = 0x8;
    const uint ObjTypeLight = 0x100;
    const uint ObjTypeAnnotation = 0x200;
    const uint ObjTypeInstanceReference = 0x1000;
    const uint ObjTypeTextDot = 0x2000;
    const uint ObjTypeHatch = 0x10000;

    public string classId = "";
    public string name = "";
    public uint objectType;
    public int layerIndex = -1;
    public int materialIndex = -1;
    /// <summary>
    /// Kept as read from the attributes record; nothing here interprets it.
    /// </summary>
    public int materialSource;
    public bool visible = true;
    public int mode;                      // 1 hidden, 3 block definition
    public List<RhinoMeshData> meshes = new List<RhinoMeshData>();

    // True for any of the Brep payload classes.
    public bool IsBrep()
    {
        // Several class IDs count as Breps; any of them gets the render-mesh hint when no mesh was
        // found.
        return classId == RhinoArchive.BrepClassIdString || classId == "f06fc243-a32a-4608-9dd8-a7d2c4ce2a36"
            || classId == "2d4cfedb-3e2a-11d4-800e-0010830122f0" || classId == "0705fdef-3e2a-11d4-800e-0010830122f0";
    }

    public bool IsMesh()
    {
        return classId == RhinoArchive.MeshClassIdString;
    }

    public bool IsExtrusion()
    {
        return classId == RhinoArchive.ExtrusionClassIdString;
    }

    public bool IsSubD()
    {
        return classId == RhinoArchive.SubDClassIdString;
    }

    // Mode 3 = block (instance definition).
    public bool IsBlockDefinition()
    {
        return mode == 3;
    }

    // Type bit 0x1000: an instance reference (block insert).
    public bool IsInstanceReference()
    {
        return (objectType & ObjTypeInstanceReference) != 0;
    }

    public string KindName()
    {
        // Class ID checks come before type bits, so a Brep is named polysurface even when its
        // surface bit is set.
        if (IsMesh())
        {
            return "mesh";
        }
        if (IsBrep())
        {
            return "polysurface";
        }
        if (IsExtrusion())
        {
            return "extrusion";
        }
        if (IsSubD())
        {
            return "SubD";
        }
        if (IsInstanceReference())
        {
            return "block instance";
        }
        if ((objectType & ObjTypePoint) != 0)
        {
            return "point";
        }
        if ((objectType & ObjTypePointSet) != 0)
        {
            return "point cloud";
        }
        if ((objectType & ObjTypeCurve) != 0)
        {
            return "curve";
        }
        if ((objectType & ObjTypeSurface) != 0)
        {
            return "surface";
        }
        if ((objectType & ObjTypeLight) != 0)
        {
            return "light";
        }
        if ((objectType & ObjTypeAnnotation) != 0)
        {
            return "annotation";
        }
        if ((objectType & ObjTypeTextDot) != 0)
        {
            return "text dot";
        }
        if ((objectType & ObjTypeHatch) != 0)
        {
            return "hatch";
        }
        return "other";
    }
}
