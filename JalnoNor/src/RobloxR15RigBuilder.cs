// The project's builder of a Roblox R15 avatar: fifteen parts under one root, each its own paintable mesh.
using UnityEngine;

/// <summary>
/// Builds the R15 body from <see cref="RobloxR15Map"/>'s stud sizes and centres scaled by
/// <see cref="studSize"/>. Every part is a child of the root at the origin with its vertices
/// already in rig space, so clips can turn a part about any joint. Limbs and torso are boxes
/// unwrapped as a 4x3 cross; the head comes from <see cref="headBuilder"/> when set.
/// </summary>
public class RobloxR15RigBuilder : MonoBehaviour
{
    public float studSize = 0.28f;
    public string rootName = "RobloxR15Avatar";
    public RobloxDynamicHeadBuilder headBuilder;

    public Vector3 PartCenter(RobloxR15Map.Part part)
    {
        return RobloxR15Map.PartCenterStuds(part) * studSize;
    }

    public GameObject BuildRig()
    {
        GameObject root = new GameObject(rootName);
        foreach (RobloxR15Map.Part part in RobloxR15Map.AllParts)
        {
            string partName = RobloxR15Map.PartName(part);
            GameObject go;
            if (part == RobloxR15Map.Part.Head && headBuilder != null)
            {
                go = headBuilder.BuildHeadObject(PartCenter(part));
                go.name = partName;
            }
            else
            {
                go = new GameObject(partName);
                Mesh mesh = RobloxRigBuilder.BuildBox(RobloxR15Map.PartSizeStuds(part) * studSize);
                Vector3 c = PartCenter(part);
                Vector3[] v = mesh.vertices;
                for (int i = 0; i < v.Length; i++) v[i] += c;
                mesh.vertices = v;
                mesh.RecalculateBounds();
                mesh.name = partName;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = partName };
            }
            go.transform.SetParent(root.transform, false);
        }
        return root;
    }
}
