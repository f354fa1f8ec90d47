/*
 * Walks every renderer under the loaded model, inactive ones included, and lists each submesh next
 * to the paint target that covers it, counting every problem it finds. DumpToConsole calls
 * BuildReport, logs the text and posts a one-line summary to the status bar, while BuildReport
 * alone returns the text without logging it. For each submesh that has a material and triangles,
 * PositionalIndexFor finds its paint manager's position in activePaintManagers, which is the index
 * the engine's name and canvas lookups take. DisplayTexture and Id feed the comparison between the
 * canvas being painted and the texture the material shows, and a dictionary keyed by material id
 * catches one material reused by several submeshes.
 */
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Reports every submesh of every renderer on the loaded model and whether the app
/// can paint it, and whether the material on screen matches the paint target.
/// </summary>
public class ModelPaintAudit : MonoBehaviour
{
    public PaintEngine paintEngine;
    public ModelImporter modelImporter;
    public StatusBarController statusBar;

    /// <summary>
    /// Writes the report to the Console and returns the number of problems found.
    /// </summary>
    public int DumpToConsole()
    {
        string report;
        // The count comes back whether or not a status bar is attached; zero selects the all-clear
        // message.
        int problems = BuildReport(out report);
        Debug.Log(report);
        if (statusBar != null)
        {
            statusBar.SetStatus(problems == 0
                ? "Model audit: every renderable submesh has a paint target. See the Console."
                : "Model audit: " + problems + " problem(s) found - see the Console.");
        }
        return problems;
    }

    /// <summary>
    /// Builds the report and returns the number of problems found.
    /// </summary>
    public int BuildReport(out string text)
    {
        StringBuilder sb = new StringBuilder();
        int problems = 0;

        sb.AppendLine("=== MODEL PAINT AUDIT ===");

        // With no engine, importer or model, this returns zero problems, so the count alone cannot
        // tell an empty scene apart from an audit that found nothing.
        if (paintEngine == null || modelImporter == null || modelImporter.currentModel == null)
        {
            sb.AppendLine("No model loaded.");
            text = sb.ToString();
            return 0;
        }

        int paintTargetCount = paintEngine.GetSubmeshCount();
        sb.AppendLine("Paint targets: " + paintTargetCount + " (these are the meshes the app can paint)");

        Renderer[] renderers = modelImporter.currentModel.GetComponentsInChildren<Renderer>(true);
        sb.AppendLine("Renderers on the model: " + renderers.Length);
        sb.AppendLine("");

        // Material id -> first mesh seen using it, to detect shared material instances.
        var seenMaterials = new System.Collections.Generic.Dictionary<long, string>();

        for (int r = 0; r < renderers.Length; r++)
        {
            Renderer ren = renderers[r];
            if (ren == null) continue;
            // A null mesh covers both a renderer type MeshOf does not handle and a missing
            // MeshFilter or shared mesh.
            Mesh mesh = MeshOf(ren);
            Material[] materials = ren.sharedMaterials;

            sb.AppendLine("RENDERER: " + ren.gameObject.name);

            if (mesh == null)
            {
                sb.AppendLine("   no mesh - not paintable");
                sb.AppendLine("");
                continue;
            }

            sb.AppendLine("   mesh '" + mesh.name + "'" +
                          "  submeshes=" + mesh.subMeshCount +
                          "  materials=" + materials.Length);

            // Example: 3 submeshes and 2 materials give loop = 2, so only submeshes 0 and 1 are
            // listed; the one left over is reported here and counted as a single problem, however
            // many are missing.
            int loop = Mathf.Min(mesh.subMeshCount, materials.Length);
            if (mesh.subMeshCount > materials.Length)
            {
                sb.AppendLine("   *** " + (mesh.subMeshCount - materials.Length) +
                              " SUBMESH(ES) HAVE NO MATERIAL - dropped silently by " +
                              "Mathf.Min(subMeshCount, materials.Length). These can NEVER be painted.");
                problems++;
            }

            // Checked once per renderer and counted once; the submesh lines below are still
            // printed so each part's state stays visible.
            if (!paintEngine.MeshHasPaintableUVs(mesh))
            {
                sb.AppendLine("   *** NO UV0 - cannot be painted at all (renders solid gray)");
                problems++;
            }

            for (int s = 0; s < loop; s++)
            {
                Material mat = materials[s];
                string line = "   submesh " + s + ": ";

                if (mat == null)
                {
                    sb.AppendLine(line + "*** NULL MATERIAL - skipped by AttachToModel");
                    problems++;
                    continue;
                }

                int idxCount = (s < mesh.subMeshCount) ? (int)mesh.GetSubMesh(s).indexCount : 0;
                // A submesh with no indices has nothing to paint, so it is reported and not looked
                // up as a paint target.
                if (idxCount == 0)
                {
                    sb.AppendLine(line + "*** 0 TRIANGLES - skipped by AttachToModel (material '" + mat.name + "')");
                    problems++;
                    continue;
                }

                // A negative index means no active paint manager points at this object and local
                // submesh pair.
                int positionalIndex = PositionalIndexFor(ren.gameObject, s);
                if (positionalIndex < 0)
                {
                    sb.AppendLine(line + "*** NO PAINT TARGET - material '" + mat.name + "', " + idxCount +
                                  " indices. This part cannot be painted or filled.");
                    problems++;
                    continue;
                }

                string label = paintEngine.GetSubmeshDisplayName(positionalIndex);
                RenderTexture canvas = paintEngine.GetResultRenderTexture(positionalIndex);
                Texture showing = DisplayTexture(mat);

                sb.AppendLine(line + "mesh " + (positionalIndex + 1) + " '" + label + "'" +
                              "  material '" + mat.name + "' #" + UnityIds.Of(mat) +
                              "  canvas " + Id(canvas) +
                              "  shown " + Id(showing));

                // Only counted when both textures exist; if either is missing, the line above
                // shows NONE for it and no problem is added.
                if (canvas != null && showing != null && UnityIds.Of(canvas) != UnityIds.Of(showing))
                {
                    sb.AppendLine("        *** MISMATCH: the material displays a texture this mesh does not " +
                                  "paint into. Strokes land but are never shown.");
                    problems++;
                }

                long materialId = UnityIds.Of(mat);
                string earlier;
                // The first submesh to use a material is recorded, and each later one is counted.
                // Example: one material on three submeshes adds two problems, both naming the
                // first mesh.
                if (seenMaterials.TryGetValue(materialId, out earlier))
                {
                    sb.AppendLine("        *** SHARED MATERIAL INSTANCE with " + earlier +
                                  ". XDPaint resolves the renderer slot by material (GetMaterialIndex returns " +
                                  "the FIRST match), so one of these two will not display its own paint.");
                    problems++;
                }
                else
                {
                    seenMaterials[materialId] = "mesh " + (positionalIndex + 1) + " '" + label + "'";
                }
            }

            sb.AppendLine("");
        }

        sb.AppendLine(problems == 0
            ? "No problems found."
            : "PROBLEMS: " + problems + ". Lines marked *** are the ones to read.");

        text = sb.ToString();
        return problems;
    }

    /// <summary>
    /// Skinned renderers hold their mesh directly; any other renderer needs a MeshFilter on the
    /// same object, otherwise null is returned.
    /// </summary>
    public Mesh MeshOf(Renderer ren)
    {
        SkinnedMeshRenderer smr = ren as SkinnedMeshRenderer;
        if (smr != null) return smr.sharedMesh;
        MeshFilter filter = ren.GetComponent<MeshFilter>();
        return filter != null ? filter.sharedMesh : null;
    }

    /// <summary>
    /// A linear search that skips null entries and returns the first match. The result is a
    /// position in the list, so it only stays valid while activePaintManagers keeps the same order.
    /// </summary>
    public int PositionalIndexFor(GameObject go, int localSubmesh)
    {
        if (paintEngine == null || paintEngine.activePaintManagers == null) return -1;
        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            if (pm.ObjectForPainting == go && pm.SubMesh == localSubmesh) return i;
        }
        return -1;
    }

    /// <summary>
    /// _BaseMap wins only when it holds a texture. An empty _BaseMap falls through to _MainTex, and
    /// null comes back when neither property exists.
    /// </summary>
    public Texture DisplayTexture(Material mat)
    {
        if (mat == null) return null;
        if (mat.HasProperty("_BaseMap"))
        {
            Texture t = mat.GetTexture("_BaseMap");
            if (t != null) return t;
        }
        if (mat.HasProperty("_MainTex")) return mat.GetTexture("_MainTex");
        return null;
    }

    /// <summary>
    /// Null objects print as NONE, so missing textures still give a readable report line.
    /// </summary>
    public string Id(Object o)
    {
        return o == null ? "NONE" : "'" + o.name + "' #" + UnityIds.Of(o);
    }
}
