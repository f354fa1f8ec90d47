/*
 * Combines a group's members into one mesh in a coroutine, one member per frame, so progress shows
 * and Cancel is heard. Members fill a near-square grid of atlas cells. Each member's composite
 * texture is resampled into its padded cell, its used vertices move into the model root's space,
 * and its UVs are squeezed into that cell. lastMesh and lastTexture change only on success.
 * OnFinished reports success or why the bake stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Combines a mesh group into one mesh WITHOUT re-unwrapping: each member keeps its own UV
/// layout, scaled into its own cell of a square atlas grid, and the member's painted texture
/// is copied into that cell, so the combined part looks exactly as the members did. The
/// sibling of MeshGroupExportBaker, which unwraps afresh.
/// </summary>
public class MeshGroupKeepUVBaker : MonoBehaviour
{
    public int resolution = 2048;
    /// <summary>Texels left between cells, so filtering never bleeds one member into another.</summary>
    public int padding = 4;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayeredTextureExporter layeredExporter;

    /// <summary>
    /// Set by BeginBake and cleared on every exit, so a second BeginBake while busy is refused.
    /// </summary>
    public bool isRunning;
    public float progress01;
    public string progressLabel = "";
    public event Action<bool, string> OnFinished;

    public Mesh lastMesh;
    public Texture2D lastTexture;
    public int[] polygonSizes;
    public int lastMemberCount;

    /// <summary>
    /// Checked once per member, so a cancel takes effect at the next member and discards the work
    /// so far.
    /// </summary>
    bool cancel;

    public void BeginBake(List<int> members)
    {
        if (isRunning) { Debug.LogWarning("[MeshGroupKeepUVBaker] Already running."); return; }
        if (paintEngine == null || layeredExporter == null) { Finish(false, "Baker is not wired."); return; }
        if (members == null || members.Count < 1) { Finish(false, "A combine group needs at least 1 mesh."); return; }
        GameObject root = appManager != null && appManager.modelImporter != null ? appManager.modelImporter.currentModel : null;
        if (root == null) { Finish(false, "Load a model before combining."); return; }
        cancel = false;
        isRunning = true;
        progress01 = 0f;
        // Copies the list so later changes to the caller's list cannot affect the bake.
        StartCoroutine(Bake(new List<int>(members), root));
    }

    public void Cancel()
    {
        cancel = true;
    }

    IEnumerator Bake(List<int> members, GameObject root)
    {
        Matrix4x4 worldToLocal = root.transform.worldToLocalMatrix;
        // E.g. 5 members give cols 3 and rows 2, so at 2048 each cell is 682 by 1024 texels.
        int cols = Mathf.CeilToInt(Mathf.Sqrt(members.Count));
        int rows = Mathf.CeilToInt(members.Count / (float)cols);
        int cellW = resolution / cols, cellH = resolution / rows;
        // Starts fully transparent black; unused cells and padding stay that way.
        var atlas = new Color32[resolution * resolution];
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        int merged = 0;
        for (int m = 0; m < members.Count; m++)
        {
            if (cancel) { isRunning = false; Finish(false, "Combine cancelled. Nothing changed."); yield break; }
            progressLabel = "Copying part " + (m + 1) + " of " + members.Count;
            progress01 = (float)m / members.Count;
            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(members[m]);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerMesh(pm) : null;
            // Skipped members leave no gap, because merged, not m, picks the cell.
            if (mesh == null || pm.ObjectForPainting == null) continue;
            Vector3[] mv = mesh.vertices;
            Vector2[] muv = mesh.uv;
            Vector3[] mn = mesh.normals;
            // A member without one UV per vertex is skipped.
            if (mv == null || muv == null || muv.Length != mv.Length) continue;
            int sub = Mathf.Clamp(pm.SubMesh, 0, mesh.subMeshCount - 1);
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            int[] si = mesh.GetTriangles(sub);
            if (si.Length < 3) continue;
            Texture2D tex = layeredExporter.GetSubmeshComposite(members[m], false);
            if (tex == null) continue;

            int cx = merged % cols, cy = merged / cols;
            // Inset by padding on every side, leaving 2*padding texels between neighbours; e.g.
            // cell column 1 with 682-wide cells and padding 4 starts at x 686 and is 674 wide.
            var cell = new RectInt(cx * cellW + padding, cy * cellH + padding, Mathf.Max(1, cellW - 2 * padding), Mathf.Max(1, cellH - 2 * padding));
            // Sampling at texel centres stretches the whole member texture over its cell.
            for (int y = 0; y < cell.height; y++)
                for (int x = 0; x < cell.width; x++)
                    atlas[(cell.y + y) * resolution + cell.x + x] = tex.GetPixelBilinear((x + 0.5f) / cell.width, (y + 0.5f) / cell.height);
            Destroy(tex);

            // Member local space to the root's local space, so the combined mesh fits under the
            // root with no extra transform.
            Matrix4x4 l2w = worldToLocal * pm.ObjectForPainting.transform.localToWorldMatrix;
            // The inverse-transpose keeps normals perpendicular under non-uniform scale.
            Matrix4x4 nm = l2w.inverse.transpose;
            bool hasN = mn != null && mn.Length == mv.Length;
            // Old to new vertex index, so a vertex shared by several triangles is copied once.
            var remap = new Dictionary<int, int>();
            foreach (int old in si)
            {
                int nv;
                if (!remap.TryGetValue(old, out nv))
                {
                    nv = verts.Count;
                    remap[old] = nv;
                    verts.Add(l2w.MultiplyPoint3x4(mv[old]));
                    normals.Add(hasN ? nm.MultiplyVector(mn[old]).normalized : Vector3.zero);
                    // Keeps only the fractional part, so tiled UVs land in the cell; e.g. 1.25
                    // becomes 0.25.
                    Vector2 u = new Vector2(muv[old].x - Mathf.Floor(muv[old].x), muv[old].y - Mathf.Floor(muv[old].y));
                    // Places 0..1 on the cell's texel rectangle, then divides by the resolution to
                    // get atlas UVs.
                    uvs.Add(new Vector2((cell.x + u.x * cell.width) / resolution, (cell.y + u.y * cell.height) / resolution));
                }
                indices.Add(nv);
            }
            merged++;
            yield return null;
        }
        isRunning = false;
        if (merged == 0) { Finish(false, "None of the group's parts could be read."); yield break; }

        var combined = new Mesh();
        combined.name = "Combined";
        // Switches to 32-bit indices well before the 16-bit limit.
        if (verts.Count > 65000) combined.indexFormat = IndexFormat.UInt32;
        combined.SetVertices(verts);
        combined.SetUVs(0, uvs);
        combined.SetTriangles(indices, 0);
        bool allNormals = true;
        // A zero normal marks a member without normals; then every normal is recalculated.
        foreach (Vector3 n in normals) if (n == Vector3.zero) { allNormals = false; break; }
        if (allNormals) combined.SetNormals(normals); else combined.RecalculateNormals();
        MeshTangentSanitizer.RecalculateAndSanitize(combined);
        combined.RecalculateBounds();

        var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, true);
        texture.name = "Combined";
        texture.SetPixels32(atlas);
        // Refreshes the mip chain that the texture was created with.
        texture.Apply(true);
        lastMesh = combined;
        lastTexture = texture;
        polygonSizes = null;
        lastMemberCount = merged;
        progress01 = 1f;
        Finish(true, "Combined " + merged + " part" + (merged == 1 ? "" : "s") + ", each keeping its own UVs.");
    }

    void Finish(bool ok, string message)
    {
        isRunning = false;
        if (OnFinished != null) OnFinished(ok, message);
    }
}
