using UnityEngine;

/// <summary>
/// Kept on an LWO part that was smoothed at import: the unsmoothed cage (what the file holds)
/// beside the smoothed mesh on display, with a checksum of the smoothed mesh as imported, so
/// an export can write the cage back when the display mesh was not edited.
/// </summary>
public class LwoSubpatchCage : MonoBehaviour
{
    public Mesh cageMesh;
    public Mesh smoothMesh;
    public uint smoothChecksum;
    public int level;
    public bool everyPolygon;

    /// <summary>FNV-1a over the vertex positions and every submesh's indices; equal meshes
    /// give equal sums, and any moved vertex or changed triangle changes it.</summary>
    public static uint Checksum(Mesh mesh)
    {
        if (mesh == null) return 0;
        uint h = 2166136261;
        Vector3[] v = mesh.vertices;
        for (int i = 0; i < v.Length; i++)
        {
            h = Mix(h, System.BitConverter.ToInt32(System.BitConverter.GetBytes(v[i].x), 0));
            h = Mix(h, System.BitConverter.ToInt32(System.BitConverter.GetBytes(v[i].y), 0));
            h = Mix(h, System.BitConverter.ToInt32(System.BitConverter.GetBytes(v[i].z), 0));
        }
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            h = Mix(h, -1 - s);
            int[] t = mesh.GetIndices(s);
            for (int i = 0; i < t.Length; i++) h = Mix(h, t[i]);
        }
        return h;
    }

    static uint Mix(uint h, int value)
    {
        for (int b = 0; b < 4; b++)
        {
            h ^= (uint)((value >> (8 * b)) & 0xff);
            h *= 16777619;
        }
        return h;
    }
}
