/*
 * Watches for Ctrl/Cmd+V each frame and turns a clipboard image into a reference window.
 * TryPasteImage is a chain of guards. The photo drop zone or the clipboard starter may take a
 * manual paste first. Otherwise the PNG bytes are read, written to the image cache and loaded from
 * that file as a reference window, and any failure logs and returns null. PlacePasted then sizes
 * the window to fit pasteBox with its aspect ratio kept. It centres the window on the cursor, or
 * cascades it from the top-left corner, and clamps it inside the host with a margin.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Ctrl/Cmd+V pastes a clipboard image as a reference window: the image is written to the image
/// cache, loaded as a reference, sized to fit a box and placed under the cursor (or cascaded from
/// a corner when pasted automatically while the app is not focused).
/// </summary>
public class PasteImageController : MonoBehaviour
{
    public ReferenceImageController referenceImages;
    public ImageCacheManager imageCache;
    public UIDocument uiDocument;
    public ClipboardStarterController clipboardStarter;
    public PhotoMeshDropZone photoMeshDropZone;

    public bool pasteEnabled = true;
    /// <summary>
    /// The largest width or height a pasted window starts at. Smaller images keep their own size.
    /// </summary>
    public float pasteBox = 300f;
    public float pasteEdgeMargin = 10f;
    public bool placeInCornerWhenUnfocused = true;
    public float pasteCornerCascade = 24f;

    /// <summary>
    /// Incremented on each corner placement and wrapped every 8 pastes.
    /// </summary>
    private int cornerCascadeIndex;
    private bool loggedVersion;

    private void Update()
    {
        if (!pasteEnabled) return;
        if (CWMenuBarShortcutGate.SuppressMenuOwnedShortcuts) return;
        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        // Acting only on the frame V goes down means a held key pastes once.
        if (!kb.vKey.wasPressedThisFrame) return;
        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        if (!ctrl && !cmd) return;
        // Walking up from the focused element lets text fields keep their own paste.
        if (IsTextInputFocused()) return;
        if (EditCommandRouter.ClaimsPaste()) return;
        TryPasteImage();
    }

    public ReferenceImageWindow TryPasteImage()
    {
        // The keyboard path is never automated, so the drop zone and the clipboard starter get
        // first claim.
        return TryPasteImage(false);
    }

    public ReferenceImageWindow TryPasteImage(bool automated)
    {
        if (referenceImages == null)
        {
            Debug.LogWarning("[PasteImageController] No ReferenceImageController wired.");
            return null;
        }
        if (!CWClipboardBridge.HasImage())
        {
            Debug.Log("[PasteImageController] Clipboard has no image to paste.");
            return null;
        }
        // A null return here means another handler consumed the clipboard, not that an error
        // occurred.
        if (!automated && photoMeshDropZone != null && photoMeshDropZone.IsArmed() && photoMeshDropZone.TakeClipboard())
            return null;
        // The clipboard starter is tried only while the scene has no model yet.
        if (!automated && clipboardStarter != null && !clipboardStarter.SceneHasModel() && clipboardStarter.TryStartFromClipboard())
            return null;

        byte[] png;
        if (!CWClipboardBridge.TryGetImagePng(out png))
        {
            Debug.Log("[PasteImageController] Could not read a clipboard image (native plugin missing or decode failed).");
            return null;
        }
        if (!loggedVersion)
        {
            loggedVersion = true;
            Debug.Log("[PasteImageController] Clipboard backend: " + CWClipboardBridge.GetVersion());
        }
        if (imageCache == null)
        {
            Debug.LogWarning("[PasteImageController] No ImageCacheManager wired; cannot persist the pasted image.");
            return null;
        }
        // The reference is loaded from the cached file rather than from the bytes, so the image
        // has a path on disk.
        string path = imageCache.SaveBytes(png, "png");
        if (string.IsNullOrEmpty(path))
        {
            Debug.LogWarning("[PasteImageController] Failed to write the pasted image to the cache.");
            return null;
        }
        ReferenceImageWindow win = referenceImages.LoadReferenceFromFile(path);
        if (win == null)
        {
            Debug.LogWarning("[PasteImageController] Failed to create a reference window from the pasted image.");
            return null;
        }
        PlacePasted(win, automated);
        Debug.Log("[PasteImageController] Pasted clipboard image as a reference (cached at " + path + ").");
        return win;
    }

    private void PlacePasted(ReferenceImageWindow win, bool automated)
    {
        IPanel panel = uiDocument != null && uiDocument.rootVisualElement != null ? uiDocument.rootVisualElement.panel : null;
        VisualElement host = referenceImages.Host;
        // Returning here skips SizePasted too, so the window keeps the size and position
        // LoadReferenceFromFile gave it.
        if (panel == null || host == null || win.texture == null) return;

        SizePasted(win);
        // A floor of 1 guards against a host whose layout has not been resolved to a size yet.
        float hostW = Mathf.Max(1f, host.resolvedStyle.width);
        float hostH = Mathf.Max(1f, host.resolvedStyle.height);

        // The corner is used only for automated pastes, with the option on and the app unfocused.
        bool toCorner = automated && placeInCornerWhenUnfocused && !Application.isFocused;
        if (!toCorner)
        {
            Vector2 screen = GetCursorScreenPosition();
            // Input System screen Y grows upward, while panel coordinates grow downward, hence the
            // flip.
            Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            Rect hostRect = host.worldBound;
            float localX = panelPos.x - hostRect.x;
            float localY = panelPos.y - hostRect.y;
            // Subtracting half the size centres the window on the cursor.
            win.posX = ClampWithMargin(localX - win.width * 0.5f, win.width, hostW, pasteEdgeMargin);
            win.posY = ClampWithMargin(localY - win.height * 0.5f, win.height, hostH, pasteEdgeMargin);
        }
        else
        {
            // With a cascade of 24, successive offsets are 0, 24, … 168, and the ninth paste
            // returns to 0.
            float offset = pasteCornerCascade * (cornerCascadeIndex++ % 8);
            win.posX = ClampWithMargin(pasteEdgeMargin + offset, win.width, hostW, pasteEdgeMargin);
            win.posY = ClampWithMargin(pasteEdgeMargin + offset, win.height, hostH, pasteEdgeMargin);
        }
        win.ApplyClamp();
    }

    private void SizePasted(ReferenceImageWindow win)
    {
        // The floor of 1 keeps the divisions below away from zero.
        int texW = Mathf.Max(1, win.texture.width);
        int texH = Mathf.Max(1, win.texture.height);
        float w = texW;
        float h = texH;
        // Only downscaling happens. For example, 1200×600 with a box of 300 gives a scale of
        // min(0.25, 0.5) = 0.25, so the window is 300×150.
        if (texW > pasteBox || texH > pasteBox)
        {
            float scale = Mathf.Min(pasteBox / texW, pasteBox / texH);
            w = texW * scale;
            h = texH * scale;
        }
        win.width = w;
        win.height = h;
        // The minimum size is lowered where needed so it never exceeds the pasted size.
        win.minWidth = Mathf.Min(win.minWidth, w);
        win.minHeight = Mathf.Min(win.minHeight, h);
    }

    private float ClampWithMargin(float pos, float size, float host, float margin)
    {
        float min = margin;
        float max = host - size - margin;
        // If the window cannot fit with margins, it is centred instead. For example, host 200,
        // size 300 and margin 10 give max = −110, so the result is −50.
        if (max < min) return (host - size) * 0.5f;
        return Mathf.Clamp(pos, min, max);
    }

    private bool IsTextInputFocused()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        FocusController fc = uiDocument.rootVisualElement.focusController;
        if (fc == null) return false;
        for (VisualElement e = fc.focusedElement as VisualElement; e != null; e = e.parent)
            if (e is TextField) return true;
        return false;
    }

    private Vector2 GetCursorScreenPosition()
    {
        // Mouse is tried first, then any pointer, and finally the screen centre.
        if (Mouse.current != null) return Mouse.current.position.ReadValue();
        if (Pointer.current != null) return Pointer.current.position.ReadValue();
        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }
}
