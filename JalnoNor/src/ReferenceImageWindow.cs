// The project's floating reference image: a movable, resizable window over the viewport holding one picture, which can also be projected or stamped onto the model.
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One reference picture in its own window. Position and size are in the host's panel units;
/// the picture is shown with <see cref="zoom"/> and <see cref="panX"/>/<see cref="panY"/> (fractions
/// of the window) and turned by <see cref="rotationDeg"/>. Drag the title bar to move, the corner to
/// resize, the wheel to zoom and the middle button to pan. The "Project" and "Decal" buttons make it
/// the paint source of the projection painter or of the decal stamp.
/// </summary>
public class ReferenceImageWindow : MonoBehaviour
{
    public ReferenceImageController controller;
    public UIDocument uiDocument;
    public VisualElement root;
    public VisualElement imageContent;
    public Label titleLabel;
    public Texture2D texture;

    public float posX = 40f, posY = 60f, width = 320f, height = 240f;
    public float minWidth = 120f, minHeight = 90f;
    public float rotationDeg;
    public float zoom = 1f;
    public float panX, panY;
    public bool hidden;
    public bool minimized;
    public bool tiled;
    public bool detailMode;
    public float detailThreshold = 0.5f;
    public ReferenceKeyMode keyMode = ReferenceKeyMode.Off;
    public float keyThreshold = 0.2f;
    public bool cameraRelationshipRecorded;

    private const float TitleHeight = 22f;
    private VisualElement picture;
    private Button projectButton, decalButton;
    private int dragMode;
    private Vector2 dragStart;
    private Vector4 dragFrom;

    /// <summary>Builds the window's elements under <paramref name="host"/>.</summary>
    public void Build(VisualElement host, string title)
    {
        root = new VisualElement();
        root.name = "reference-window";
        root.style.position = Position.Absolute;
        root.style.backgroundColor = new Color(0.12f, 0.12f, 0.14f, 0.96f);
        root.style.borderTopWidth = root.style.borderBottomWidth = 1f;
        root.style.borderLeftWidth = root.style.borderRightWidth = 1f;
        Color edge = new Color(1f, 1f, 1f, 0.18f);
        root.style.borderTopColor = root.style.borderBottomColor = edge;
        root.style.borderLeftColor = root.style.borderRightColor = edge;

        VisualElement bar = new VisualElement();
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.height = TitleHeight;
        bar.style.alignItems = Align.Center;
        bar.style.paddingLeft = 6f;
        titleLabel = new Label(title);
        titleLabel.style.flexGrow = 1f;
        titleLabel.style.color = new Color(0.85f, 0.85f, 0.88f, 1f);
        titleLabel.style.overflow = Overflow.Hidden;
        bar.Add(titleLabel);
        projectButton = BarButton("Project", "Paint the model through this picture (projection).", () => controller?.SetActiveOverlay(this));
        decalButton = BarButton("Decal", "Stamp this picture onto the model as a decal.", () => controller?.SetActiveDecal(this));
        bar.Add(projectButton);
        bar.Add(decalButton);
        bar.Add(BarButton("_", "Minimize", () => SetMinimized(!minimized)));
        bar.Add(BarButton("x", "Hide (it stays in the project's references)", () => controller?.HideWindow(this)));
        bar.RegisterCallback<PointerDownEvent>(e => BeginDrag(e, 1));
        root.Add(bar);

        imageContent = new VisualElement();
        imageContent.name = "reference-image-content";
        imageContent.style.flexGrow = 1f;
        imageContent.style.overflow = Overflow.Hidden;
        picture = new VisualElement();
        picture.pickingMode = PickingMode.Ignore;
        picture.style.position = Position.Absolute;
        imageContent.Add(picture);
        imageContent.RegisterCallback<WheelEvent>(OnWheel);
        imageContent.RegisterCallback<PointerDownEvent>(e => { if (e.button == 2) BeginDrag(e, 3); else controller?.Select(this); });
        root.Add(imageContent);

        VisualElement grip = new VisualElement();
        grip.style.position = Position.Absolute;
        grip.style.right = 0f;
        grip.style.bottom = 0f;
        grip.style.width = 14f;
        grip.style.height = 14f;
        grip.style.backgroundColor = edge;
        grip.RegisterCallback<PointerDownEvent>(e => BeginDrag(e, 2));
        root.Add(grip);

        root.RegisterCallback<PointerMoveEvent>(OnMove);
        root.RegisterCallback<PointerUpEvent>(OnUp);
        host.Add(root);
        RefreshPicture();
        ApplyClamp();
    }

    private Button BarButton(string text, string tip, System.Action onClick)
    {
        Button b = new Button(onClick) { text = text, tooltip = tip };
        b.style.height = TitleHeight - 4f;
        b.style.marginLeft = 2f;
        b.style.fontSize = 11f;
        return b;
    }

    /// <summary>Keeps at least the minimum size and the title bar inside the host, then lays the window out.</summary>
    public void ApplyClamp()
    {
        width = Mathf.Max(minWidth, width);
        height = Mathf.Max(minHeight, height);
        zoom = Mathf.Clamp(zoom, 0.05f, 40f);
        VisualElement host = root != null ? root.parent : null;
        if (host != null)
        {
            float hw = host.resolvedStyle.width, hh = host.resolvedStyle.height;
            if (!float.IsNaN(hw) && hw > 0f) posX = Mathf.Clamp(posX, 40f - width, hw - 40f);
            if (!float.IsNaN(hh) && hh > 0f) posY = Mathf.Clamp(posY, 0f, hh - TitleHeight);
        }
        Layout();
    }

    public void ApplyRelationshipState(float x, float y, float w, float h, float rotation, float newZoom, float newPanX, float newPanY)
    {
        posX = x; posY = y; width = w; height = h;
        rotationDeg = rotation;
        zoom = newZoom; panX = newPanX; panY = newPanY;
        ApplyClamp();
    }

    /// <summary>The first time the picture is painted through, the camera and window are remembered, so "restore view" has something to go back to.</summary>
    public void AutoRecordCameraRelationshipOnFirstUse()
    {
        if (cameraRelationshipRecorded) return;
        CameraRelationship rel = GetComponent<CameraRelationship>();
        OrbitCamera cam = controller != null && controller.appManager != null ? controller.appManager.orbitCamera : FindObjectOfType<OrbitCamera>();
        if (rel != null && cam != null && rel.SaveFrom(this, cam)) cameraRelationshipRecorded = true;
    }

    /// <summary>The texture painting uses: the detail preview in Detail Mode, else the picture.</summary>
    public Texture2D GetPaintTexture()
    {
        if (detailMode)
        {
            ReferenceDetailExtractor detail = GetComponent<ReferenceDetailExtractor>();
            if (detail != null && detail.previewTexture != null) return detail.previewTexture;
        }
        return texture;
    }

    /// <summary>The shown picture's centre and size in screen pixels (origin bottom-left) and its angle in degrees.</summary>
    public bool GetScreenRect(out Vector2 center, out Vector2 size, out float angle)
    {
        center = Vector2.zero;
        size = Vector2.zero;
        angle = rotationDeg;
        if (imageContent == null || imageContent.panel == null || hidden || minimized || texture == null) return false;
        Rect wb = picture.worldBound;
        if (wb.width <= 0f || wb.height <= 0f) return false;
        float scale = Screen.height / Mathf.Max(1f, imageContent.panel.visualTree.worldBound.height);
        center = new Vector2(wb.center.x * scale, Screen.height - wb.center.y * scale);
        size = new Vector2(wb.width * scale, wb.height * scale);
        return true;
    }

    /// <summary>Pins this picture as the look every AI Brush patch is asked to match.</summary>
    public void UseAsAiStyleGuide()
    {
        string error;
        bool ok = NanoBananaStyleRef.Pin(texture, out error);
        if (controller != null) controller.Report(ok ? "Pinned " + (titleLabel != null ? titleLabel.text : "the reference") + " as the AI style guide." : error);
    }

    /// <summary>
    /// Puts a saved patch back where it came from: the camera and window return to the recorded
    /// relationship and the picture becomes the projection source, so painting lays it back on.
    /// </summary>
    public void PaintPatchBack()
    {
        if (controller == null) return;
        CameraRelationship rel = GetComponent<CameraRelationship>();
        OrbitCamera cam = controller.appManager != null ? controller.appManager.orbitCamera : FindObjectOfType<OrbitCamera>();
        if (rel == null || cam == null || !rel.RestoreTo(this, cam))
        {
            controller.Report("This picture has no saved view to go back to.");
            return;
        }
        if (controller.activeOverlayWindow != this) controller.SetActiveOverlay(this);
        controller.Report("Back at the patch's view - paint over the model to lay it back on.");
    }

    public void OnTexturePixelsChanged()
    {
        ReferenceDetailExtractor detail = GetComponent<ReferenceDetailExtractor>();
        if (detail != null) detail.InvalidateSource();
        RefreshPicture();
        if (controller != null) controller.NotifyChanged();
    }

    public void OnDetailPreviewRebuilt()
    {
        RefreshPicture();
    }

    public void SetMinimized(bool on)
    {
        minimized = on;
        Layout();
    }

    public void SetHidden(bool on)
    {
        hidden = on;
        if (root != null) root.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
    }

    public void RefreshButtons()
    {
        if (controller == null) return;
        if (projectButton != null) projectButton.style.unityFontStyleAndWeight = controller.activeOverlayWindow == this ? FontStyle.Bold : FontStyle.Normal;
        if (decalButton != null) decalButton.style.unityFontStyleAndWeight = controller.activeDecalWindow == this ? FontStyle.Bold : FontStyle.Normal;
    }

    private void RefreshPicture()
    {
        if (picture == null) return;
        Texture2D shown = GetPaintTexture();
        picture.style.backgroundImage = shown != null ? new StyleBackground(shown) : new StyleBackground(StyleKeyword.None);
        Layout();
    }

    private void Layout()
    {
        if (root == null) return;
        root.style.left = posX;
        root.style.top = posY;
        root.style.width = width;
        root.style.height = minimized ? TitleHeight + 2f : height;
        if (imageContent != null) imageContent.style.display = minimized ? DisplayStyle.None : DisplayStyle.Flex;
        if (picture == null || texture == null) return;
        // The picture fits the content area at zoom 1, keeping its aspect, then zooms and pans.
        float cw = width, ch = Mathf.Max(1f, height - TitleHeight);
        float aspect = texture.width / Mathf.Max(1f, (float)texture.height);
        float fw = cw, fh = cw / aspect;
        if (fh > ch) { fh = ch; fw = ch * aspect; }
        fw *= zoom; fh *= zoom;
        picture.style.width = fw;
        picture.style.height = fh;
        picture.style.left = (cw - fw) * 0.5f + panX * cw;
        picture.style.top = (ch - fh) * 0.5f + panY * ch;
        picture.style.rotate = new StyleRotate(new Rotate(new Angle(rotationDeg, AngleUnit.Degree)));
    }

    private void BeginDrag(PointerDownEvent e, int mode)
    {
        if (mode != 3 && e.button != 0) return;
        dragMode = mode;
        dragStart = e.position;
        dragFrom = mode == 3 ? new Vector4(panX, panY, 0f, 0f) : new Vector4(posX, posY, width, height);
        root.CapturePointer(e.pointerId);
        if (controller != null) controller.Select(this);
        e.StopPropagation();
    }

    private void OnMove(PointerMoveEvent e)
    {
        if (dragMode == 0) return;
        Vector2 d = (Vector2)e.position - dragStart;
        if (dragMode == 1) { posX = dragFrom.x + d.x; posY = dragFrom.y + d.y; }
        else if (dragMode == 2) { width = dragFrom.z + d.x; height = dragFrom.w + d.y; }
        else { panX = dragFrom.x + d.x / Mathf.Max(1f, width); panY = dragFrom.y + d.y / Mathf.Max(1f, height); }
        ApplyClamp();
        e.StopPropagation();
    }

    private void OnUp(PointerUpEvent e)
    {
        if (dragMode == 0) return;
        dragMode = 0;
        if (root.HasPointerCapture(e.pointerId)) root.ReleasePointer(e.pointerId);
        e.StopPropagation();
    }

    private void OnWheel(WheelEvent e)
    {
        zoom *= e.delta.y < 0f ? 1.1f : 1f / 1.1f;
        ApplyClamp();
        e.StopPropagation();
    }

    private void OnDestroy()
    {
        if (root != null && root.parent != null) root.parent.Remove(root);
    }
}
