/*
 * Builds the footer band of the export window, holding a summary line and the Export button, and
 * fills the summary from the planned file list. Build lays out the band and passes the caller's
 * onExport action straight to the button. Refresh does nothing until Build has set summary and
 * owner, then takes its text from Describe. Describe picks one of three cases (icon export,
 * nothing to write, mesh plus optional textures) and takes file counts from CountWithExtension.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

using JalnoNor.Export;

//The fixed bar at the foot of the Export window: what the click will write, and the button that writes it.

public class ExportWindowFooter
{
    public ExportWindow owner;

    public VisualElement root;
    public Label summary;
    public Button exportBtn;

    /// <summary>
    /// Colours are written as 0-255 channel values divided by 255.
    /// </summary>
    public Color bandColor = new Color(26f / 255f, 30f / 255f, 38f / 255f);
    public Color lineColor = new Color(44f / 255f, 50f / 255f, 62f / 255f);

    public void Build(VisualElement parent, ExportWindow win, Action onExport)
    {
        owner = win;
        root = new VisualElement();
        root.name = "export-window-footer";
        root.style.flexDirection = FlexDirection.Row;
        root.style.justifyContent = Justify.SpaceBetween;
        root.style.alignItems = Align.Center;
        //Negative margins undo the window's 14px content padding so the band reaches the window edges.
        root.style.flexShrink = 0f;
        root.style.marginLeft = -14f;
        root.style.marginRight = -14f;
        root.style.marginBottom = -14f;
        root.style.marginTop = 8f;
        // Padding equal to the cancelled margin puts the label and button back at the content
        // inset.
        root.style.paddingLeft = 14f;
        root.style.paddingRight = 14f;
        root.style.paddingTop = 10f;
        root.style.paddingBottom = 12f;
        root.style.backgroundColor = bandColor;
        root.style.borderTopWidth = 1f;
        root.style.borderTopColor = lineColor;
        root.style.borderBottomLeftRadius = 8f;
        root.style.borderBottomRightRadius = 8f;

        summary = new Label("");
        summary.style.fontSize = 11f;
        summary.style.color = win.textColor;
        summary.style.flexShrink = 1f;
        summary.style.flexGrow = 1f;
        summary.style.whiteSpace = WhiteSpace.Normal;
        summary.style.marginRight = 10f;
        summary.style.unityTextAlign = TextAnchor.MiddleLeft;
        root.Add(summary);

        exportBtn = new Button(onExport);
        exportBtn.text = "Export...";
        exportBtn.AddToClassList("mesh-btn-row");
        exportBtn.AddToClassList("mesh-btn-green");
        exportBtn.style.flexShrink = 0f;
        exportBtn.tooltip = "Write the files listed above.";
        root.Add(exportBtn);

        parent.Add(root);
    }

    /// <summary>
    /// Returns quietly before Build has run; the text comes entirely from Describe.
    /// </summary>
    public void Refresh(List<string> files, bool haveDest)
    {
        if (summary == null || owner == null)
        {
            return;
        }

        summary.text = Describe(owner, files);
    }

    //The one-line summary of what the plan writes.
    public static string Describe(ExportWindow win, List<string> files)
    {
        ExportPlan plan = win.plan;

        if (win.IconActive())
        {
            int iconFiles = CountWithExtension(files, "png");
            // Icon export always reports zero meshes and counts only .png names, e.g. a list
            // holding "icon.png" gives "Exporting 0 meshes. Also, 1 PNG file."
            return "Exporting 0 meshes. Also, " + iconFiles + " " + (iconFiles == 1 ? "PNG file." : "PNG files.");
        }

        if (!plan.WritesAnything())
        {
            return "Nothing selected to write.";
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        MeshExportFormat format = plan.meshFormat;
        // The mesh count depends on the format alone, never on the file list: 0 for None,
        // otherwise 1.
        if (format == MeshExportFormat.None)
        {
            sb.Append("Exporting 0 meshes.");
        }
        else
        {
            sb.Append("Exporting 1 ").Append(ExportPlan.MeshLabel(format)).Append(" mesh.");
        }

        //File counts, taken off the file list.
        if (plan.exportTextures)
        {
            string ext = TextureFileFormats.Extension(plan.format);
            // Only files with the plan's texture extension count; with none, no "Also" clause is
            // added. E.g. "a.obj", "a_albedo.png" and "a_normal.png" with a png format give "Also,
            // 2 ... files."
            int textureFiles = CountWithExtension(files, ext);

            if (textureFiles > 0)
            {
                sb.Append(" Also, ").Append(textureFiles).Append(" ").Append(TextureFileFormats.Label(plan.format)).Append(textureFiles == 1 ? " file." : " files.");
            }
        }

        return sb.ToString();
    }

    //Counts the files that carry one extension.
    public static int CountWithExtension(List<string> files, string ext)
    {
        if (files == null)
        {
            return 0;
        }

        // Both sides are lowercased and a dot is prepended, so "obj" matches "Rock.OBJ" but not
        // "x.fobj"; null entries are skipped.
        string suffix = "." + ext.ToLowerInvariant();
        int count = 0;

        for (int i = 0; i < files.Count; i++)
        {
            if (files[i] != null && files[i].ToLowerInvariant().EndsWith(suffix))
            {
                count++;
            }
        }

        return count;
    }
}
