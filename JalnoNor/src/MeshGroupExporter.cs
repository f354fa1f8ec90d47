/*
 * Writes each mesh group as its own OBJ. For every member index it gathers the paint manager's
 * mesh, clamped submesh, world matrix, display name and a 1024x1024 read of the active layer, then
 * passes them to MeshGroupObjWriter. Afterwards it destroys the temporary textures. Failures are
 * collected per group, and one Finish call reports the result to the status bar and to OnFinished
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Exports mesh groups, one OBJ per group holding its parts with the active layer's paint as their albedo, and
/// says how it went through OnFinished. Also the file-name rule exports share.
/// </summary>
public class MeshGroupExporter : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public StatusBarController statusBar;

    /// <summary>(ok, message) after an export ends.</summary>
    public event Action<bool, string> OnFinished;

    static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    /// <summary>A name safe as a file name on every system: invalid characters become '_',
    /// runs of them collapse, dots and spaces are trimmed; the fallback when nothing is left.</summary>
    public static string SanitizeFileName(string name, string fallback)
    {
        if (string.IsNullOrEmpty(name)) return fallback;
        var sb = new StringBuilder(name.Length);
        bool lastUnderscore = false;
        foreach (char c in name)
        {
            // Rejects control characters, the platform's invalid characters, and the characters
            // Windows forbids, so a name made on one system stays valid on another.
            bool bad = c < ' ' || Array.IndexOf(Invalid, c) >= 0 || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|';
            if (bad)
            {
                // A run of bad characters, or one after '_', yields a single '_'; e.g. "a<>b"
                // becomes "a_b".
                if (!lastUnderscore) sb.Append('_');
                lastUnderscore = true;
                continue;
            }
            sb.Append(c);
            lastUnderscore = c == '_';
        }
        // E.g. "  x. " gives "x"; "???" becomes "_", is trimmed to nothing, and gives the
        // fallback.
        string s = sb.ToString().Trim(' ', '.', '_');
        if (s.Length > 120) s = s.Substring(0, 120);
        return s.Length > 0 ? s : fallback;
    }

    /// <summary>Writes every non-empty group into the folder; returns the files written.</summary>
    public int Export(List<MeshGroupData> groups, string folder)
    {
        int written = 0;
        string message;
        bool ok = true;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
        if (layerManager == null) layerManager = FindObjectOfType<LayerManager>(true);
        // Also reported through Finish, so listeners hear about the early stop.
        if (groups == null || paintEngine == null || string.IsNullOrEmpty(folder))
        {
            Finish(false, "Nothing to export.");
            return 0;
        }
        var failures = new List<string>();
        foreach (MeshGroupData g in groups)
        {
            // Empty groups write no file and count as no failure.
            if (g == null || g.members.Count == 0) continue;
            var parts = new List<MeshGroupObjWriter.Part>();
            foreach (int m in g.members)
            {
                PaintManager pm = paintEngine.GetPaintManagerByIndex(m);
                Mesh mesh = pm != null ? PaintEngine.GetPaintManagerMesh(pm) : null;
                if (mesh == null || pm.ObjectForPainting == null) continue;
                // The submesh is clamped into the mesh's range before it reaches the writer's
                // submesh check.
                parts.Add(new MeshGroupObjWriter.Part
                {
                    mesh = mesh,
                    submesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1)),
                    matrix = pm.ObjectForPainting.transform.localToWorldMatrix,
                    materialName = paintEngine.GetSubmeshDisplayName(m),
                    albedo = ActiveLayerImage(m)
                });
            }
            if (parts.Count == 0) continue;
            // File name from the group name, or "Group" plus id + 1 when that sanitizes to
            // nothing; groups with the same name write to the same path.
            string path = Path.Combine(folder, SanitizeFileName(g.name, "Group" + (g.id + 1)) + ".obj");
            if (MeshGroupObjWriter.Write(parts, path)) written++;
            else { ok = false; failures.Add(g.name + " (" + MeshGroupObjWriter.lastError + ")"); }
            // The albedo textures are fresh reads, destroyed after the write whether it succeeded
            // or not.
            foreach (var p in parts) if (p.albedo != null) Destroy(p.albedo);
        }
        message = written == 0 && failures.Count == 0 ? "No group has any parts to export."
            : "Exported " + written + " group" + (written == 1 ? "" : "s") + " to " + folder
              + (failures.Count > 0 ? ". Failed: " + string.Join(", ", failures.ToArray()) : ".");
        // Success needs every attempted group written and at least one file.
        Finish(ok && written > 0, message);
        return written;
    }

    Texture2D ActiveLayerImage(int part)
    {
        if (layerManager == null || layerManager.GetLayerCount() == 0) return null;
        int top = layerManager.GetActiveLayerIndex();
        // Reads the active layer, or layer 0 when the index is negative, for this part at
        // 1024x1024.
        return layerManager.ReadLayerTexture(Mathf.Max(0, top), part, 1024, 1024);
    }

    void Finish(bool ok, string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        if (OnFinished != null) OnFinished(ok, message);
    }
}
