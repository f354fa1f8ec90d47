using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using JalnoNor.Export;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Writes notes.js: the scene's notes for the web viewer, as plain text.
///
/// Anchors and the camera view are mapped into the exported glTF space with the same root-local prefix the
/// model export uses, so they match the file.
/// </summary>
public static class WebExportNotesFile
{
    public const string FileName = "notes.js";

    /// <summary>The whole file text for the session. count receives how many notes were written, so the
    /// caller knows whether there is anything to ship.</summary>
    public static string Build(NotesStore store, NotesController controller, AppManager app, MeasureState measure,
                               bool withAnchors, out int count)
    {
        count = 0;
        List<NoteData> items = store != null ? store.items : null;
        Transform root = controller != null ? controller.ModelRoot() : null;
        // Without a model root no anchor can be mapped, so the identity prefix only fills the
        // slot.
        Matrix4x4 prefix = root != null
            ? ExportTransformChoice.RootLocalPrefix(app, root, measure, false, false)
            : Matrix4x4.identity;
        // The overlay size the positions were recorded in; positions are written as fractions of it.
        float ow, oh;
        OverlaySize(controller, out ow, out oh);

        var sb = new StringBuilder();
        sb.Append("// Written by JalnoNor: the scene's Notes. Plain text - safe to edit.\n");
        sb.Append("window.JALNONOR_NOTES = {\n");

        // The camera view is written only when there are notes to show it with and anchors can be
        // mapped.
        bool any = items != null && items.Count > 0;
        sb.Append("  view: ");
        if (any && withAnchors && root != null) AppendView(sb, controller, root, prefix);
        else sb.Append("null");
        sb.Append(",\n");

        sb.Append("  notes: [");
        if (any)
        {
            for (int i = 0; i < items.Count; i++)
            {
                NoteData n = items[i];
                // Null entries are skipped, and count tracks only written notes, so commas and the
                // closing newline follow real entries.
                if (n == null) continue;
                sb.Append(count == 0 ? "\n" : ",\n");
                AppendNote(sb, n, withAnchors && root != null, prefix, ow, oh);
                count++;
            }
            // An empty or all-null list stays as "[]" on one line.
            if (count > 0) sb.Append("\n  ");
        }
        sb.Append("]\n};\n");
        return sb.ToString();
    }

    /// <summary>Writes the notes file into the export folder.</summary>
    public static void Write(string folder, string text)
    {
        // Empty text still leaves a valid file with an empty notes list, so the page never finds
        // notes.js missing or broken.
        if (string.IsNullOrEmpty(text))
            text = "window.JALNONOR_NOTES = { view: null, notes: [] };\n";
        // UTF-8 without a BOM, like the other export files.
        File.WriteAllText(Path.Combine(folder, FileName), text, new UTF8Encoding(false));
    }

    /// <summary>Root-local -> export (glTF) space: the prefix the file was written with, then the same
    /// axis change the .glb writer applies to every point.</summary>
    public static Vector3 ToGlb(Matrix4x4 prefix, Vector3 rootLocal)
    {
        // MultiplyPoint applies the prefix's translation too, unlike the direction mapping used
        // for lights.
        Vector3 rel = prefix.MultiplyPoint(rootLocal);
        return new Vector3(-rel.x, rel.y, rel.z);
    }

    private static void AppendNote(StringBuilder sb, NoteData n, bool anchored,
                                   Matrix4x4 prefix, float ow, float oh)
    {
        // An open note wins; a collapsed one is minimized if it shows its marker, otherwise
        // closed.
        string state = !n.collapsed ? "open" : (n.showMarker ? "minimized" : "closed");
        bool hasAnchor = anchored && n.hasPointer;
        // A minimized note needs an aimed anchor to show anything; without one it is written as closed.
        if (state == "minimized" && (!hasAnchor || !n.pointerAimed)) state = "closed";
        sb.Append("    { id: ").Append(n.id);
        sb.Append(", title: ").Append(WebExportSceneFile.Quote(n.DisplayTitle()));
        sb.Append(",\n      body: ").Append(WebExportSceneFile.Quote(n.body ?? ""));
        // Font size is held to 9 to 32 in the file whatever the note says.
        sb.Append(",\n      fontSize: ").Append(F(Mathf.Clamp(n.fontSize, 9f, 32f)));
        sb.Append(", color: ").Append(WebExportSceneFile.Quote(n.hasColor ? "#" + ColorUtility.ToHtmlStringRGB(n.color) : ""));
        sb.Append(", state: ").Append(WebExportSceneFile.Quote(state));
        sb.Append(",\n      anchor: ");
        if (hasAnchor) AppendVec(sb, ToGlb(prefix, n.anchorLocal));
        else sb.Append("null");
        // Position becomes a fraction of the overlay, clamped to 0 to 1; a note at x 480 in a
        // 960-wide overlay is written as 0.5.
        sb.Append(", x: ").Append(F(Mathf.Clamp01(n.windowX / ow)));
        sb.Append(", y: ").Append(F(Mathf.Clamp01(n.windowY / oh)));
        // Width and height are written as they are, not as fractions.
        sb.Append(", w: ").Append(F(n.windowW));
        sb.Append(", h: ").Append(F(n.windowH));
        sb.Append(" }");
    }

    private static void AppendView(StringBuilder sb, NotesController controller, Transform root, Matrix4x4 prefix)
    {
        Camera cam = controller.ResolveCamera();
        OrbitCamera orbit = controller.orbitCamera;
        Vector3 pivot;
        // Only a perspective camera with an orbit pivot gives a view; anything else writes null.
        if (cam == null || cam.orthographic || orbit == null || !orbit.TryGetPivotWorldPosition(out pivot))
        { sb.Append("null"); return; }
        Vector3 pos = ToGlb(prefix, root.InverseTransformPoint(cam.transform.position));
        Vector3 tgt = ToGlb(prefix, root.InverseTransformPoint(pivot));
        if ((pos - tgt).sqrMagnitude < 1e-12f) { sb.Append("null"); return; }   // camera on its target: nothing to relay
        sb.Append("{ position: "); AppendVec(sb, pos);
        sb.Append(", target: "); AppendVec(sb, tgt);
        sb.Append(", fov: ").Append(F(cam.fieldOfView)).Append(" }");
    }

    private static void OverlaySize(NotesController controller, out float w, out float h)
    {
        // The screen size is the fallback when there is no overlay host or its layout is not yet
        // resolved.
        w = Screen.width; h = Screen.height;
        VisualElement host = controller != null ? controller.OverlayHost() : null;
        if (host == null) return;
        Rect r = host.layout;
        // A NaN or near-zero layout size means the element has not been laid out, so the screen
        // value is kept; this also keeps the fraction divisors away from zero.
        if (!float.IsNaN(r.width) && r.width > 1f) w = r.width;
        if (!float.IsNaN(r.height) && r.height > 1f) h = r.height;
    }

    private static void AppendVec(StringBuilder sb, Vector3 v)
    {
        sb.Append('[').Append(F(v.x)).Append(", ").Append(F(v.y)).Append(", ").Append(F(v.z)).Append(']');
    }

    private static string F(float f)
    {
        // NaN and infinity have no literal in the file, so they are written as 0.
        if (float.IsNaN(f) || float.IsInfinity(f)) f = 0f;
        return f.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
