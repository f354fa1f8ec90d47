using System;
using UnityEngine;

/// <summary>
/// Turns a multi-material OBJ the app has just written (ObjMultiMaterialWriter: one "usemtl" part
/// per material, n-gons kept whole) back into a paintable model: one mesh with a submesh and a
/// material per part, its collider, and the source polygon sizes, read through FastObjImporter
/// with the importer's base material.
/// </summary>
public static class ProjectMultiMaterialModelBuilder
{
    /// <summary>The rebuilt model named baseName, or null when the file cannot be read. rightHandedObj undoes the x mirror the writer applied.</summary>
    public static GameObject Build(string objPath, string baseName, bool rightHandedObj)
    {
        ModelImporter importer = UnityEngine.Object.FindObjectOfType<ModelImporter>(true);
        Material baseMaterial = importer != null ? importer.fastObjMaterial : null;
        FastObjImporter.AxisConversion axis = rightHandedObj ? FastObjImporter.AxisConversion.FlipX : FastObjImporter.AxisConversion.YUp;
        GameObject root;
        try
        {
            root = FastObjImporter.Load(objPath, baseMaterial, true, axis, false);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ProjectMultiMaterialModelBuilder] Could not read '" + objPath + "': " + e.Message);
            return null;
        }
        if (root == null) return null;
        if (!string.IsNullOrEmpty(baseName))
        {
            root.name = baseName;
            MeshFilter mf = root.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) mf.sharedMesh.name = baseName;
        }
        return root;
    }
}
