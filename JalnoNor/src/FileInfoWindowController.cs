/*
 * Builds a report window for the currently loaded model file. It shows the file name, path and
 * size, the PBR channel layout, and each distinct captured texture with its roles and color flag.
 * It then lists, per material, which maps came from the file and which were seeded into paint
 * channels, followed by FBX texture-node lines when a matching record exists. Initialize must run
 * first, since it resolves the UI elements, adds the close button and registers the pointer,
 * geometry and key callbacks; before that, SetOpen only records the flag. Opening always calls
 * Rebuild, which clears the scroll view and recomputes every line from the importer, capture,
 * seeder and paint engine references. Drag handlers and centering share position state, and once
 * the user drags, userMoved stops all later automatic centering.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// FILE INFO WINDOW — the answer to "what did this import actually bring me?"
///
/// THIS WINDOW READS THE LIVE REFERENCES. It does not parse logs, and it owns no new
/// state: every line is computed from what is on the model right now —
///   · ImportedPbrMapCapture.captured — every material the importer gave us, with
///     the dimensions and color space of each map, plus the layout it read them in;
///   · ImportedPbrChannelSeeder — whether those maps were written into the paint
///     channels, and which ones.
/// So the window cannot drift from the model.
///
/// SHOWS MAPS AND NORMALS TOO, and SAYS SO EXPLICITLY when a slot was not in the
/// file, naming exactly what the importer did NOT deliver.
/// </summary>
public class FileInfoWindowController : MonoBehaviour
{
    [Header("Wired in the Inspector — both on the scene SceneManager.")]
    public ModelImporter modelImporter;
    public ImportedPbrMapCapture capture;
    public ImportedPbrChannelSeeder seeder;

    [Header("Wired in the Inspector.")]
    public PaintEngine paintEngine;
    public FbxTextureNodeCapture fbxNodes;

    /// <summary>
    /// Falls back to the document root when no element carries the "app" class. Escape handling is
    /// registered here with TrickleDown, so the key is seen before child elements handle it.
    /// </summary>
    VisualElement appRoot;   // resolved at Initialize — key handling is registered here
    VisualElement window;
    VisualElement header;
    Button closeBtn;
    ScrollView scroll;
    bool open;
    bool dragging;
    bool userMoved;
    bool wantCenter;
    /// <summary>
    /// -1 means no drag is in progress; only pointer events with this id move or end a drag, so a
    /// second pointer cannot take it over.
    /// </summary>
    int dragPointerId = -1;

    public void Initialize(UIDocument doc)
    {
        VisualElement root = doc.rootVisualElement;
        // A null name with the "app" class returns the first element carrying that class, or null,
        // which the ?? replaces with root.
        appRoot = root.Q<VisualElement>(null, "app") ?? root;
        // Scope by this window's own element names.
        window = root.Q<VisualElement>("file-info-window");
        header = root.Q<VisualElement>("file-info-header");
        scroll = root.Q<ScrollView>("file-info-scroll");

        // Inserted at index 0 so it comes first in the header; OnHeaderDown uses IsWithin on this
        // button so pressing it never starts a drag.
        closeBtn = WindowChromeButtons.CreateCloseButton(null, "Close the File Info window");
        if (header != null) header.Insert(0, closeBtn);
        if (closeBtn != null) closeBtn.clicked += () => SetOpen(false);

        if (header != null)
        {
            header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
            header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
            header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        }
        if (window != null) window.RegisterCallback<GeometryChangedEvent>(OnWindowGeometryChanged);
        if (appRoot != null) appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        // The window starts hidden, and the report is not built until the first open.
        SetOpen(false);
    }

    public void Toggle() { SetOpen(!open); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        // Rebuild runs on every open, so the report reflects the current state each time.
        // Centering is requested only until the user has dragged; if layout is not resolved yet,
        // wantCenter stays true and the GeometryChanged callback finishes the job.
        if (open) { Rebuild(); if (!userMoved) { wantCenter = true; CenterWindow(); } }
    }

    public void Open() { SetOpen(true); }

    /// <summary>Recompute the whole report from the live references.</summary>
    public void Rebuild()
    {
        if (scroll == null) return;
        scroll.Clear();

        // A missing importer or empty path ends the report after a single line, skipping every
        // other section including the FBX nodes.
        string path = modelImporter != null ? modelImporter.currentFilePath : "";
        if (string.IsNullOrEmpty(path))
        {
            AddLine("No model file is loaded.", "file-info-line");
            return;
        }

        // FILE
        AddLine("FILE", "file-info-headline");
        AddLine(Path.GetFileName(path), "file-info-line");
        AddLine(path, "file-info-dim");
        // The try covers only the size line; any exception from FileInfo drops that line and the
        // report continues.
        try
        {
            FileInfo info = new FileInfo(path);
            // Divides by 1048576 bytes per MB, e.g. a 3,145,728-byte file shows "3.00 MB on disk".
            if (info.Exists) AddLine((info.Length / 1048576f).ToString("0.00") + " MB on disk", "file-info-dim");
        }
        catch (System.Exception) { }

        // Without a capture component the layout defaults to Unity, so the Unity layout sentence
        // is shown.
        PbrMapLayout layout = capture != null ? capture.LayoutForCurrentImport() : PbrMapLayout.Unity;
        AddLine(layout == PbrMapLayout.Gltf
            ? "Read in glTF channel layout (roughness in G, metallic in B)."
            : "Read in Unity channel layout (metallic in R, smoothness in A).", "file-info-dim");

        // TEXTURES — every distinct texture the importer delivered, named as delivered.
        List<ImportedPbrMapSet> captured = capture != null ? capture.captured : null;
        AddLine("TEXTURES", "file-info-headline");
        // textures keeps first-seen order while roles accumulates each texture's role list, so a
        // texture shared across materials is listed once.
        List<Texture> textures = new List<Texture>();
        Dictionary<Texture, string> roles = new Dictionary<Texture, string>();
        if (captured != null)
        {
            for (int i = 0; i < captured.Count; i++)
            {
                ImportedPbrMapSet s = captured[i];
                if (s == null) continue;
                Note(textures, roles, s.baseColorMap, "Base Color");
                Note(textures, roles, s.metallicRoughnessMap, "Metal/Rough");
                Note(textures, roles, s.normalMap, "Normal");
                Note(textures, roles, s.occlusionMap, "Occlusion");
            }
        }
        if (textures.Count == 0)
        {
            AddLine("The importer delivered NO textures from this file.", "file-info-line");
        }
        else
        {
            AddLine(textures.Count + " texture(s) delivered by the importer:", "file-info-line");
            for (int i = 0; i < textures.Count; i++)
            {
                // roles[t] always exists here because Note adds each texture to both collections
                // together.
                Texture t = textures[i];
                string nm = string.IsNullOrEmpty(t.name) ? "(unnamed)" : t.name;
                AddLine("  " + nm + "  -  " + t.width + "x" + t.height + "  -  " + roles[t] +
                        (PbrMapRepacker.IsSrgb(t) ? "  -  flagged sRGB" : "  -  linear"), "file-info-dim");
            }
        }

        // MATERIALS
        AddLine("MATERIALS", "file-info-headline");
        // With no captured sets, the per-material breakdown is replaced by one explanatory line,
        // but the FBX node section still runs before returning.
        if (captured == null || captured.Count == 0)
        {
            AddLine("No material carried any texture. Everything on screen - metallic, roughness, " +
                    "normals - is JalnoNor's own values, not the file's.", "file-info-line");
            AddFbxNodeSection(path);
            return;
        }
        for (int i = 0; i < captured.Count; i++)
        {
            ImportedPbrMapSet s = captured[i];
            if (s == null) continue;
            // A destroyed renderer prints "(gone)"; slots are shown 1-based, so subMesh 0 prints
            // "slot 1".
            string head = (s.renderer != null ? s.renderer.gameObject.name : "(gone)") +
                          "  slot " + (s.subMesh + 1);
            AddLine(head, "file-info-line");
            AddLine("  Base color: " + Describe(s.baseColorMap, null), "file-info-dim");

            // Placeholder maps count as absent, and the metallic and roughness factors are printed
            // only when the map is real.
            if (IsRealMap(s.metallicRoughnessMap))
                AddLine("  Metal/Rough: FROM FILE - " + Describe(s.metallicRoughnessMap, null) +
                        "  (metallic factor " + s.metallicFactor.ToString("0.00") + ", roughness factor " + s.roughnessFactor.ToString("0.00") + ")", "file-info-dim");
            else
                AddLine("  Metal/Rough: NOT IN FILE - JalnoNor's values.", "file-info-dim");

            AddLine("  Normal: " + (IsRealMap(s.normalMap)
                ? "FROM FILE - " + Describe(s.normalMap, null) + "  (strength " + s.normalScale.ToString("0.00") + ")"
                : NotInFile(s.normalMap)), "file-info-dim");
            AddLine("  Occlusion: " + (IsRealMap(s.occlusionMap) ? "FROM FILE - " + Describe(s.occlusionMap, null) : NotInFile(s.occlusionMap)), "file-info-dim");

            AddLine("  " + SeedReport(s), "file-info-dim");
        }
        AddLine("Materials that carried no textures at all are not listed.", "file-info-dim");
        AddFbxNodeSection(path);
    }

    /// <summary>
    /// THE FBX TEXTURE NODES WRITTEN INTO THIS FILE, when FbxTextureNodeCapture has
    /// read them. Additive only — the material breakdown above is untouched, and
    /// this section renders NOTHING when no record matches.
    /// </summary>
    void AddFbxNodeSection(string path)
    {
        // Renders nothing unless a record matches this exact path and there is at least one line
        // or a capture error to show.
        if (fbxNodes == null || !fbxNodes.HasRecordFor(path)) return;
        if (fbxNodes.lines.Count == 0 && string.IsNullOrEmpty(fbxNodes.captureError)) return;
        AddLine("____________________________________", "file-info-dim");
        AddLine("3DS Max Additional Settings", "file-info-headline");
        AddLine("---------------------------------------------------", "file-info-dim");
        if (!string.IsNullOrEmpty(fbxNodes.writtenBy))
            AddLine("Written by: " + fbxNodes.writtenBy, "file-info-dim");
        // The dropped count decides which summary sentence appears; with zero dropped lines it
        // states that every entry is read.
        AddLine(fbxNodes.textureCount + " texture node(s), " + fbxNodes.videoCount + " video node(s). " +
                (fbxNodes.droppedCount > 0
                    ? fbxNodes.droppedCount + " line(s) marked (dropped on import) are not read by the importer."
                    : "The importer reads every entry."), "file-info-dim");
        if (!string.IsNullOrEmpty(fbxNodes.captureError))
            AddLine("Some nodes could not be read: " + fbxNodes.captureError.Trim(), "file-info-line");
        for (int i = 0; i < fbxNodes.lines.Count; i++)
        {
            // lineDepths and lineDropped run parallel to lines; when either is shorter, missing
            // entries default to depth 0 and not dropped.
            int depth = i < fbxNodes.lineDepths.Count ? fbxNodes.lineDepths[i] : 0;
            bool dropped = i < fbxNodes.lineDropped.Count && fbxNodes.lineDropped[i];
            Label label = new Label(fbxNodes.lines[i] +
                (dropped ? "   (dropped on import)" : ""));
            label.AddToClassList(depth == 0 ? "file-info-line" : "file-info-dim");
            // Depth 0 lines act as group headers with extra top margin; indentation is 14 px per
            // level, e.g. depth 2 indents 28 px.
            if (depth == 0) label.style.marginTop = 6;
            label.style.paddingLeft = depth * 14;
            if (dropped) label.AddToClassList("file-info-dropped");
            label.pickingMode = PickingMode.Ignore;
            scroll.Add(label);
        }
    }

    /// <summary>
    /// Skips null textures, adds a new texture to the ordered list, and appends a role only when
    /// not already present. For example, one texture used as Base Color by two materials and as
    /// Normal by a third ends as "Base Color, Normal".
    /// </summary>
    static void Note(List<Texture> distinct, Dictionary<Texture, string> roles, Texture t, string role)
    {
        if (t == null) return;
        string existing;
        if (roles.TryGetValue(t, out existing))
        {
            if (!existing.Contains(role)) roles[t] = existing + ", " + role;
        }
        else
        {
            distinct.Add(t);
            roles[t] = role;
        }
    }

    /// <summary>True when the set holds a genuinely delivered map, not a placeholder
    /// and not absent.</summary>
    static bool IsRealMap(Texture t)
    {
        return t != null && !NormalMapLayoutProbe.IsPlaceholder(t);
    }

    static string NotInFile(Texture placeholder)
    {
        return placeholder == null
            ? "NOT IN FILE."
            : "NOT IN FILE (importer stand-in " + Describe(placeholder, null) + ", ignored).";
    }

    /// <summary>A set with no real map of any kind — nothing for the seeder to write.</summary>
    static bool HasAnyRealMap(ImportedPbrMapSet s)
    {
        // Base color is not considered, so a set with only a base color map reports nothing to
        // seed. roughnessMap counts here although no report line displays it.
        return IsRealMap(s.metallicRoughnessMap) || IsRealMap(s.roughnessMap) ||
               IsRealMap(s.occlusionMap) || IsRealMap(s.normalMap);
    }

    static string Describe(Texture t, string noneText)
    {
        // noneText overrides the "none." text; every caller here passes null.
        if (t == null) return noneText != null ? noneText : "none.";
        string nm = string.IsNullOrEmpty(t.name) ? "(unnamed)" : t.name;
        return "'" + nm + "' " + t.width + "x" + t.height;
    }

    /// <summary>Where this material's maps are going in the paint channels.</summary>
    string SeedReport(ImportedPbrMapSet s)
    {
        // Checks run in order: no real map, then missing seeder or paint engine, then the seeded
        // mask. So a map-less set reports nothing to seed even when references are unwired.
        if (!HasAnyRealMap(s)) return "Nothing to seed - no metal, roughness, occlusion or normal map in the file.";
        if (seeder == null || paintEngine == null) return "Captured; seeding state unknown.";
        PaintManager pm = FindAlbedoPm(s);
        // The mask is a bit set decoded below: 2 Normal, 4 Metallic, 8 Rough, 16 AO, 64 Emissive.
        // For example, mask 12 lists "Metallic, Rough". A zero mask means nothing was seeded, and
        // seedEnabled picks which reason is shown.
        int mask = seeder.SeededMaskFor(pm);
        if (mask == 0) return "Captured but NOT seeded into paint channels" +
                              (seeder.seedEnabled ? " (attach pending or refused)." : " (Import PBR Maps is off).");
        List<string> got = new List<string>();
        if ((mask & 4) != 0) got.Add("Metallic");
        if ((mask & 8) != 0) got.Add("Rough");
        if ((mask & 16) != 0) got.Add("AO");
        if ((mask & 2) != 0) got.Add("Normal");
        if ((mask & 64) != 0) got.Add("Emissive");
        return "Seeded into paint channels: " + string.Join(", ", got.ToArray()) + ". Turn PBR Display on to see them.";
    }

    /// <summary>
    /// Matches an active paint manager by both submesh index and the Renderer on its painted
    /// object. It returns null when none matches, and that null goes straight to SeededMaskFor.
    /// </summary>
    PaintManager FindAlbedoPm(ImportedPbrMapSet s)
    {
        if (paintEngine == null || s == null || s.renderer == null) return null;
        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager pm = pms[i];
            if (pm == null || pm.ObjectForPainting == null) continue;
            if (pm.SubMesh != s.subMesh) continue;
            if (pm.ObjectForPainting.GetComponent<Renderer>() != s.renderer) continue;
            return pm;
        }
        return null;
    }

    void AddLine(string text, string className)
    {
        Label l = new Label(text);
        l.AddToClassList(className);
        l.pickingMode = PickingMode.Ignore;   // text is not a control — let clicks reach the scene
        if (scroll != null) scroll.Add(l);
    }

    void CenterWindow()
    {
        // Before the first layout pass, sizes are NaN or near zero; returning early keeps
        // wantCenter set so OnWindowGeometryChanged retries. A 400-wide window in a 1200-wide
        // parent gets left 400, and a window larger than its parent is pinned at 0.
        if (window == null || userMoved || !wantCenter) return;
        VisualElement parent = window.parent;
        if (parent == null) return;
        float width = window.layout.width;
        float height = window.layout.height;
        float parentWidth = parent.contentRect.width;
        float parentHeight = parent.contentRect.height;
        if (float.IsNaN(width) || float.IsNaN(height) || width <= 1f || height <= 1f ||
            parentWidth <= 1f || parentHeight <= 1f) return;
        window.style.left = Mathf.Max(0f, (parentWidth - width) * 0.5f);
        window.style.top = Mathf.Max(0f, (parentHeight - height) * 0.5f);
        wantCenter = false;
    }

    void OnWindowGeometryChanged(GeometryChangedEvent evt)
    {
        if (wantCenter) CenterWindow();
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        // Presses on the close button or its children are ignored, so the click still reaches the
        // button.
        if (IsWithin(evt.target as VisualElement, closeBtn)) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events on the header even when the pointer
        // leaves it mid-drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        Vector2 delta = evt.deltaPosition;
        MoveWindowBy(delta.x, delta.y);
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        dragPointerId = -1;
        if (header.HasPointerCapture(evt.pointerId)) header.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void MoveWindowBy(float dx, float dy)
    {
        if (window == null) return;
        // Any drag permanently disables auto-centering for later opens.
        userMoved = true;
        float left = window.resolvedStyle.left;
        float top = window.resolvedStyle.top;
        // resolvedStyle can be NaN before styles resolve, so the current layout position is used
        // instead.
        if (float.IsNaN(left)) left = window.layout.x;
        if (float.IsNaN(top)) top = window.layout.y;
        left += dx;
        top += dy;
        VisualElement parent = window.parent;
        if (parent != null)
        {
            // Keeps the window inside its parent; when the window is larger than the parent, the
            // max is 0 and it pins to the top-left.
            float maxLeft = Mathf.Max(0f, parent.contentRect.width - window.layout.width);
            float maxTop = Mathf.Max(0f, parent.contentRect.height - window.layout.height);
            left = Mathf.Clamp(left, 0f, maxLeft);
            top = Mathf.Clamp(top, 0f, maxTop);
        }
        window.style.left = left;
        window.style.top = top;
    }

    void OnRootKeyDown(KeyDownEvent evt)
    {
        // Escape is consumed only while the window is open, so other handlers still receive it
        // when closed.
        if (open && evt.keyCode == KeyCode.Escape)
        {
            SetOpen(false);
            evt.StopPropagation();
        }
    }

    /// <summary>
    /// Walks the parent chain from node, so it is true when node is the ancestor itself or any
    /// descendant of it.
    /// </summary>
    static bool IsWithin(VisualElement node, VisualElement ancestor)
    {
        if (ancestor == null) return false;
        while (node != null)
        {
            if (node == ancestor) return true;
            node = node.parent;
        }
        return false;
    }
}
