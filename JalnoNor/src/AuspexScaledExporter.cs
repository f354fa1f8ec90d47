using System.Collections.Generic;
using System.IO;
using JalnoNor.Gltf;
using UnityEngine;

/// <summary>
/// Exports the model at its real size as measured with Auspex: the measurement gives millimetres
/// per model unit, so STL files come out in millimetres (what slicers expect) and glTF files in
/// metres. Refuses, with the step still missing, until the measurement is complete.
/// </summary>
public class AuspexScaledExporter : AuspexExporter
{
    public AuspexMeasurement measurement;
    public GlbPbrSceneExporter glbExporter;
    public PbrExporter pbrExporter;
    public StatusBarController statusBar;

    public string lastPath = "";
    public string lastError = "";

    /// <summary>True when the measurement gives the model a real-world size.</summary>
    public bool ScaleReady()
    {
        return measurement != null && measurement.ExportReady();
    }

    /// <summary>The model's measured size, e.g. "Measured: 1 unit = 42.42 mm (model 120.5 x 80 x 33.2 mm)".</summary>
    public string SizeText()
    {
        if (!ScaleReady()) return "Not measured yet.";
        float mm = measurement.MmPerUnit();
        string text = "Measured: 1 unit = " + mm.ToString("0.##") + " mm";
        GameObject root = measurement.CurrentRoot();
        if (root == null) return text;
        // Measured on the parts the writers get (root-local, so the import auto-scale is left
        // out), so the size is the written file's.
        bool any = false;
        Bounds b = new Bounds();
        foreach (GlbExportPart part in BuildParts(mm))
            foreach (Vector3 v in part.mesh.vertices)
            {
                Vector3 p = part.toRootLocal.MultiplyPoint3x4(v);
                if (any) b.Encapsulate(p); else b = new Bounds(p, Vector3.zero);
                any = true;
            }
        if (!any) return text;
        Vector3 s = b.size;
        return text + " (model " + s.x.ToString("0.#") + " x " + s.y.ToString("0.#") + " x " + s.z.ToString("0.#") + " mm)";
    }

    public void ExportStl()
    {
        float mmPerUnit;
        if (!Ready(out mmPerUnit)) return;
        var dest = NativeDialogs.SaveFilePanel("Export Measured STL", "", BaseName() + "_mm", "stl");
        if (dest == null || string.IsNullOrEmpty(dest.Name)) return;
        List<GlbExportPart> parts = BuildParts(1f);
        int tris = AuspexStlWriter.Write(dest.Name, parts, mmPerUnit);
        if (tris < 0)
        {
            lastError = AuspexStlWriter.LastError;
            Say("Measured STL failed: " + lastError);
            return;
        }
        lastPath = dest.Name;
        Say("Wrote " + Path.GetFileName(dest.Name) + ": " + tris + " triangles in millimetres (" + mmPerUnit.ToString("0.###") + " mm per unit).");
    }

    public void ExportGlb()
    {
        float mmPerUnit;
        if (!Ready(out mmPerUnit)) return;
        if (glbExporter == null) glbExporter = FindObjectOfType<GlbPbrSceneExporter>(true);
        if (glbExporter == null)
        {
            Say("Measured glTF: no glTF exporter is set up.");
            return;
        }
        var dest = NativeDialogs.SaveFilePanel("Export Measured glTF", "", BaseName() + "_real", "glb");
        if (dest == null || string.IsNullOrEmpty(dest.Name)) return;
        lastPath = dest.Name;
        glbExporter.BeginExport(BaseName(), BuildParts(mmPerUnit / 1000f), dest.Name, pbrExporter);
        Say("Exporting " + Path.GetFileName(dest.Name) + " in metres...");
    }

    bool Ready(out float mmPerUnit)
    {
        mmPerUnit = 0f;
        if (measurement == null)
        {
            Say("Measured export: no measurement is set up.");
            return false;
        }
        if (!measurement.ExportReady())
        {
            Say("Measured export: " + measurement.StepStatus());
            return false;
        }
        mmPerUnit = measurement.MmPerUnit();
        return mmPerUnit > 0f;
    }

    /// <summary>One part per submesh of every mesh under the model, relative to its root and scaled.</summary>
    List<GlbExportPart> BuildParts(float scale)
    {
        List<GlbExportPart> parts = new List<GlbExportPart>();
        GameObject root = measurement != null ? measurement.CurrentRoot() : null;
        if (root == null) return parts;
        Matrix4x4 toRoot = Matrix4x4.Scale(Vector3.one * scale) * root.transform.worldToLocalMatrix;
        foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null) continue;
            Matrix4x4 m = toRoot * mf.transform.localToWorldMatrix;
            for (int s = 0; s < mf.sharedMesh.subMeshCount; s++)
                parts.Add(GlbExportPart.FromSubmesh(mf.name + (mf.sharedMesh.subMeshCount > 1 ? "_" + s : ""), mf.sharedMesh, s, m, null));
        }
        return parts;
    }

    string BaseName()
    {
        GameObject root = measurement != null ? measurement.CurrentRoot() : null;
        return root != null ? root.name : "Model";
    }

    void Say(string message)
    {
        Debug.Log("[AuspexScaledExporter] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
