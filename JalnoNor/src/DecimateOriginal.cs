using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

/// <summary>
/// A model part as it was before its first PolyShave stroke: a frozen, hidden copy of its mesh,
/// plus paint captured from it. DecimateOriginalStore creates and owns these.
/// </summary>
public class DecimateOriginal : MonoBehaviour
{
    public GameObject sourceObject;
    public string sourceName = "";
    // Where the part's mesh came from.
    public Mesh sourceMesh;   // the live mesh the part used before the first stroke
    public Mesh copy;         // our frozen instance
    public int subCount;
    public int[] subTriStart; //  first triangle index of each submesh, prefix sums
    public int triangleCount;

    // Captured paint: color, plus textures per paint channel. capturedChannelCount is how many
    // channel slots are filled.
    public bool captured;
    public Texture2D[] albedo;
    public System.Collections.Generic.Dictionary<PaintChannel, Texture2D[]> channels
        = new System.Collections.Generic.Dictionary<PaintChannel, Texture2D[]>();
    public int capturedChannelCount;

    public int SubmeshOfTriangle(int tri)
    {
        // With no built table, or a negative index, everything counts as submesh 0.
        if (subTriStart == null || tri < 0) return 0;
        // Walks from the last submesh down, so the first start at or below tri is the owner; with
        // starts 0, 100, 250, triangle 120 is in submesh 1.
        for (int s = subCount - 1; s >= 0; s--)
            if (tri >= subTriStart[s]) return s;
        return 0;
    }

        public void Build(MeshFilter mf)
    {
        sourceObject = mf.gameObject;
        sourceName = mf.gameObject.name;
        sourceMesh = mf.sharedMesh;
        // A separate instance, so later edits to the live mesh leave this copy unchanged.
        copy = Instantiate(mf.sharedMesh);
        copy.name = mf.sharedMesh.name + "_DecimateOriginal";
        subCount = copy.subMeshCount;
        subTriStart = new int[subCount];
        int acc = 0;
        for (int s = 0; s < subCount; s++)
        {
            subTriStart[s] = acc;
            // Index counts are per submesh; dividing by 3 gives triangles, so counts 300 and 450
            // give starts 0 and 100 and triangleCount 250.
            acc += (int)(copy.GetIndexCount(s) / 3u);
        }
        triangleCount = acc;
        // Unparented so it survives the part's hierarchy being edited or destroyed; lossyScale
        // keeps the world size it had under its old parents.
        transform.SetParent(null, false);
        transform.position = mf.transform.position;
        transform.rotation = mf.transform.rotation;
        transform.localScale = mf.transform.lossyScale;
        MeshFilter own = gameObject.GetComponent<MeshFilter>();
        if (own == null) own = gameObject.AddComponent<MeshFilter>();
        own.sharedMesh = copy;
        // Hidden at once; it is kept only as data, never shown.
        gameObject.SetActive(false);
    }

    /// <summary>Give back the captured bitmaps and zero the flag.</summary>
    public void ReleaseCaptured()
    {
        if (albedo != null)
            for (int i = 0; i < albedo.Length; i++)
                if (albedo[i] != null) Destroy(albedo[i]);
        albedo = null;
        foreach (var kv in channels)
            if (kv.Value != null)
                for (int i = 0; i < kv.Value.Length; i++)
                    if (kv.Value[i] != null) Destroy(kv.Value[i]);
        // The dictionary is emptied so the same DecimateOriginal can capture again later.
        channels.Clear();
        capturedChannelCount = 0;
        captured = false;
    }

    void OnDestroy()
    {
        ReleaseCaptured();
        // The copy belongs to this object, so it is destroyed with it.
        if (copy != null) Destroy(copy);
    }
}
