// The project's manager of reference images: opens pictures into floating windows, keeps the list, and says which one is the projection or decal source.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Owns every <see cref="ReferenceImageWindow"/>. Each window lives on its own GameObject with its
/// detail extractor, background keyer and camera relationship. <see cref="activeOverlayWindow"/>
/// is the picture the projection painter paints through, <see cref="activeDecalWindow"/> the one
/// the decal stamp uses; choosing a plain paint tool releases both.
/// </summary>
public class ReferenceImageController : MonoBehaviour
{
    public AppManager appManager;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public List<ReferenceImageWindow> windows = new List<ReferenceImageWindow>();
    public ReferenceImageWindow selectedWindow;
    public ReferenceImageWindow activeOverlayWindow;
    public ReferenceImageWindow activeDecalWindow;
    public float cascadeStep = 24f;

    /// <summary>Raised when a window is added, removed, shown, hidden or its picture changes.</summary>
    public event Action OnWindowAdded;

    private VisualElement host;

    /// <summary>The full-screen layer the windows float in (picking passes through its empty parts).</summary>
    public VisualElement Host { get { return host; } }

    public void Initialize(UIDocument doc, AppManager app)
    {
        uiDocument = doc;
        appManager = app;
        if (doc == null || doc.rootVisualElement == null || host != null) return;
        host = new VisualElement();
        host.name = "reference-images-host";
        host.pickingMode = PickingMode.Ignore;
        host.style.position = Position.Absolute;
        host.style.left = 0f;
        host.style.top = 0f;
        host.style.right = 0f;
        host.style.bottom = 0f;
        doc.rootVisualElement.Add(host);
    }

    /// <summary>Asks for an image file and opens it.</summary>
    public void AddReferenceImage()
    {
        TriLibCore.SFB.ExtensionFilter[] filters =
        {
            new TriLibCore.SFB.ExtensionFilter("Images", "png", "jpg", "jpeg", "tga", "bmp", "tif", "tiff", "exr")
        };
        IList<TriLibCore.SFB.ItemWithStream> picks = NativeDialogs.OpenFilePanel("Add Reference Image", "", filters, true);
        if (picks == null) return;
        for (int i = 0; i < picks.Count; i++)
        {
            if (picks[i] != null && picks[i].HasData && !string.IsNullOrEmpty(picks[i].Name)) LoadReferenceFromFile(picks[i].Name);
        }
    }

    public ReferenceImageWindow LoadReferenceFromFile(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            Say("Reference image not found: " + path);
            return null;
        }
        Texture2D tex = ImageFileLoader.Load(path, false, false);
        if (tex == null)
        {
            Say("Could not read " + Path.GetFileName(path) + ": " + ImageFileLoader.LastError);
            return null;
        }
        tex.name = Path.GetFileNameWithoutExtension(path);
        return AddReferenceFromTexture(tex, tex.name);
    }

    /// <summary>Opens a window on <paramref name="tex"/> (the window owns it from now on).</summary>
    public ReferenceImageWindow AddReferenceFromTexture(Texture2D tex, string title)
    {
        if (tex == null) return null;
        if (host == null) Initialize(uiDocument != null ? uiDocument : FindObjectOfType<UIDocument>(), appManager);
        if (host == null) return null;
        GameObject go = new GameObject("Reference " + (string.IsNullOrEmpty(title) ? (windows.Count + 1).ToString() : title));
        go.transform.SetParent(transform, false);
        ReferenceImageWindow win = go.AddComponent<ReferenceImageWindow>();
        win.controller = this;
        win.uiDocument = uiDocument;
        win.texture = tex;
        go.AddComponent<ReferenceDetailExtractor>().window = win;
        go.AddComponent<ReferenceBackgroundKeyer>().window = win;
        go.AddComponent<CameraRelationship>();
        float offset = (windows.Count % 8) * cascadeStep;
        win.posX = 40f + offset;
        win.posY = 60f + offset;
        float aspect = tex.width / Mathf.Max(1f, (float)tex.height);
        win.width = aspect >= 1f ? 320f : Mathf.Max(win.minWidth, 240f * aspect);
        win.height = (aspect >= 1f ? 320f / aspect : 240f) + 22f;
        win.Build(host, string.IsNullOrEmpty(title) ? "Reference " + (windows.Count + 1) : title);
        windows.Add(win);
        Select(win);
        NotifyChanged();
        return win;
    }

    /// <summary>Centres a window on a point of the host (panel units), kept inside the host.</summary>
    public void PlaceWindowAtPanelPoint(ReferenceImageWindow win, Vector2 panelPos)
    {
        if (win == null) return;
        Vector2 local = host != null ? host.WorldToLocal(panelPos) : panelPos;
        win.posX = local.x - win.width * 0.5f;
        win.posY = local.y - win.height * 0.5f;
        win.ApplyClamp();
    }

    public void Select(ReferenceImageWindow win)
    {
        selectedWindow = win;
        if (win != null && win.root != null) win.root.BringToFront();
    }

    public void ShowWindow(ReferenceImageWindow win)
    {
        if (win == null || !windows.Contains(win)) return;
        win.SetHidden(false);
        win.SetMinimized(false);
        Select(win);
        NotifyChanged();
    }

    public void HideWindow(ReferenceImageWindow win)
    {
        if (win == null) return;
        win.SetHidden(true);
        if (activeOverlayWindow == win) activeOverlayWindow = null;
        if (activeDecalWindow == win) activeDecalWindow = null;
        if (selectedWindow == win) selectedWindow = null;
        RefreshButtons();
        NotifyChanged();
    }

    /// <summary>Removes a window for good and frees its picture.</summary>
    public void CloseWindow(ReferenceImageWindow win)
    {
        if (win == null || !windows.Remove(win)) return;
        if (activeOverlayWindow == win) activeOverlayWindow = null;
        if (activeDecalWindow == win) activeDecalWindow = null;
        if (selectedWindow == win) selectedWindow = null;
        if (win.texture != null) Destroy(win.texture);
        Destroy(win.gameObject);
        RefreshButtons();
        NotifyChanged();
    }

    /// <summary>Makes a window the projection source (clicking the active one again turns it off).</summary>
    public void SetActiveOverlay(ReferenceImageWindow win)
    {
        activeOverlayWindow = activeOverlayWindow == win ? null : win;
        if (activeOverlayWindow != null) activeDecalWindow = null;
        RefreshButtons();
        Say(activeOverlayWindow != null ? "Painting through " + Title(win) + "." : "Reference projection off.");
    }

    public void SetActiveDecal(ReferenceImageWindow win)
    {
        activeDecalWindow = activeDecalWindow == win ? null : win;
        if (activeDecalWindow != null) activeOverlayWindow = null;
        RefreshButtons();
        Say(activeDecalWindow != null ? "Click the model to stamp " + Title(win) + "." : "Reference decal off.");
    }

    public void ClearActiveOverlay()
    {
        if (activeOverlayWindow == null) return;
        activeOverlayWindow = null;
        RefreshButtons();
    }

    /// <summary>A plain paint tool was chosen: no reference stays the paint source.</summary>
    public void ReleaseReferenceForManualPaint()
    {
        if (activeOverlayWindow == null && activeDecalWindow == null) return;
        activeOverlayWindow = null;
        activeDecalWindow = null;
        RefreshButtons();
    }

    public void NotifyChanged()
    {
        if (OnWindowAdded != null) OnWindowAdded();
    }

    private void RefreshButtons()
    {
        for (int i = 0; i < windows.Count; i++) if (windows[i] != null) windows[i].RefreshButtons();
    }

    private static string Title(ReferenceImageWindow win)
    {
        return win != null && win.titleLabel != null ? win.titleLabel.text : "the reference";
    }

    public void Report(string message)
    {
        Say(message);
    }

    private void Say(string message)
    {
        if (statusBar == null) statusBar = FindObjectOfType<StatusBarController>();
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
