/*
 * Draws an outline around the selected region of the painted meshes as a UI Toolkit element laid
 * over the scene view. Initialize must run first: until it creates outlineElement, LateUpdate does
 * nothing. Each LateUpdate checks Wanted, fits the element to the camera's pixel rect, and
 * re-renders only when NeedsRender sees a change or the forced-refresh count runs out. Render
 * draws every visible paint manager's posed mesh into maskRT, sampling that part's selection
 * texture, then blits maskRT through an edge shader into outlineRT, which is the element's
 * background image. Hide resets lastPickVersion so the next show renders again.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SelectionOutline : MonoBehaviour
{
    public SelectionMask selectionMask;
    public SelectionTool tool;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public UIDocument uiDocument;

    public bool showOutline = true;

    public Color lineColor = new Color(0.45f, 0.95f, 0.5f, 1f);

    public Color haloColor = new Color(0f, 0f, 0f, 0.75f);

    public float lineWidthPx = 1f;

    public float haloWidthPx = 1f;

    /// <summary>
    /// Upper bound on frames between renders even when nothing has changed; NeedsRender forces a
    /// render once framesSinceRender reaches it.
    /// </summary>
    public int forceRefreshFrames = 20;

    public RenderTexture maskRT;

    public RenderTexture outlineRT;

    public VisualElement outlineElement;

    public bool isShowing;

    public int lastDrawnParts;

    public Rect lastPlacement;

    /// <summary>
    /// Starts at -1, and Hide sets it back to -1, so the first NeedsRender after showing differs
    /// from the mask's pickVersion and triggers a render.
    /// </summary>
    int lastPickVersion = -1;

    int lastBakeCount = -1;

    Matrix4x4 lastVP;

    int framesSinceRender;

    public Material maskMaterial;

    public Material edgeMaterial;

    /// <summary>
    /// Builds the overlay element inside the scene layer, stretched to all four edges and hidden;
    /// PlaceElement later swaps the stretch for an explicit rect. If the document or scene layer is
    /// missing, outlineElement stays null.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement sceneHost = ViewportLayers.SceneLayer(doc.rootVisualElement);
        if (sceneHost == null) return;

        outlineElement = new VisualElement();
        outlineElement.name = "selection-outline";
        outlineElement.pickingMode = PickingMode.Ignore;
        outlineElement.style.position = Position.Absolute;
        outlineElement.style.left = 0f;
        outlineElement.style.top = 0f;
        outlineElement.style.right = 0f;
        outlineElement.style.bottom = 0f;
        outlineElement.style.display = DisplayStyle.None;
        sceneHost.Add(outlineElement);
    }

    /// <summary>
    /// The outline shows only while painting, with a baked selection, and while the selection tool
    /// is not active; SelectionPickOverlay covers the tool-active case.
    /// </summary>
    public bool Wanted()
    {
        if (!showOutline) return false;
        if (selectionMask == null || tool == null || paintEngine == null) return false;
        if (tool.toolActive) return false;
        if (!paintEngine.isPainting) return false;
        return selectionMask.HasSelection && selectionMask.baked;
    }

    void LateUpdate()
    {
        if (outlineElement == null) return;
        if (!Wanted()) { Hide(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        // Missing shaders make EnsureMaterials fail, and the outline stays hidden rather than
        // drawing with null materials.
        if (viewCamera == null || !EnsureMaterials()) { Hide(); return; }

        PlaceElement();
        if (NeedsRender())
        {
            Render();
            outlineElement.MarkDirtyRepaint();
        }
        if (!isShowing)
        {
            outlineElement.style.display = DisplayStyle.Flex;
            isShowing = true;
        }
    }

    /// <summary>
    /// Converts the camera's pixel rect, whose origin is bottom-left in screen pixels, into panel
    /// coordinates local to the host. For example, with a 1920x1080 screen, a 960x540 panel (scale
    /// 2) and pixelRect (100, 0, 1800, 1080), the top-left is panel origin + (50, 0) and the size
    /// is 900x540.
    /// </summary>
    public void PlaceElement()
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null || viewCamera == null) return;
        VisualElement host = outlineElement.parent;
        if (host == null) return;
        Rect worldBounds = uiDocument.rootVisualElement.worldBound;
        if (worldBounds.width <= 0f || worldBounds.height <= 0f) return;
        float scaleX = Screen.width / worldBounds.width;
        float scaleY = Screen.height / worldBounds.height;
        Rect pixel = viewCamera.pixelRect;
        Vector2 panelTopLeft = new Vector2(
            worldBounds.x + pixel.x / scaleX,
            worldBounds.y + (Screen.height - pixel.yMax) / scaleY);
        Vector2 localTopLeft = host.WorldToLocal(panelTopLeft);
        // Subtracts the host's borders, because absolute positions are measured inside the border.
        float x = localTopLeft.x - host.resolvedStyle.borderLeftWidth;
        float y = localTopLeft.y - host.resolvedStyle.borderTopWidth;
        float w = pixel.width / scaleX;
        float h = pixel.height / scaleY;
        Rect next = new Rect(x, y, w, h);
        // Skips the style writes when every edge moved under 0.1 units. Because lastPlacement
        // starts as a zero rect, a rect within 0.1 of zero on the first call leaves the stretched
        // layout from Initialize in place.
        if (Mathf.Abs(next.x - lastPlacement.x) < 0.1f
            && Mathf.Abs(next.y - lastPlacement.y) < 0.1f
            && Mathf.Abs(next.width - lastPlacement.width) < 0.1f
            && Mathf.Abs(next.height - lastPlacement.height) < 0.1f) return;
        lastPlacement = next;
        // Clears the right and bottom stretch from Initialize so that width and height take
        // effect.
        outlineElement.style.right = StyleKeyword.Auto;
        outlineElement.style.bottom = StyleKeyword.Auto;
        outlineElement.style.left = x;
        outlineElement.style.top = y;
        outlineElement.style.width = w;
        outlineElement.style.height = h;
    }

    public void Hide()
    {
        // Writes the display style only on a visible-to-hidden change, so repeated Hide calls each
        // frame cost nothing.
        if (outlineElement != null && isShowing)
            outlineElement.style.display = DisplayStyle.None;
        isShowing = false;
        lastPickVersion = -1;
    }

    /// <summary>
    /// Each material is found first in Resources, then by shader name. Both are created once and
    /// kept until OnDestroy.
    /// </summary>
    bool EnsureMaterials()
    {
        if (maskMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("Shaders/SelectionOutlineMask");
            if (shader == null) shader = Shader.Find("Hidden/SMP/SelectionOutlineMask");
            if (shader == null) return false;
            maskMaterial = new Material(shader);
            maskMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        if (edgeMaterial == null)
        {
            Shader shader = Resources.Load<Shader>("Shaders/RefOutlineEdge");
            if (shader == null) shader = Shader.Find("Hidden/SMP/RefOutlineEdge");
            if (shader == null) return false;
            edgeMaterial = new Material(shader);
            edgeMaterial.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    bool NeedsRender()
    {
        // This size calculation must match Render's exactly, or sizeChanged would hold on every
        // frame.
        Rect pixel = viewCamera.pixelRect;
        int w = Mathf.Clamp(Mathf.CeilToInt(pixel.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(pixel.height), 8, 8192);
        bool sizeChanged = maskRT == null || maskRT.width != w || maskRT.height != h;
        // Change detection uses the plain view-projection; Render builds its own GPU-adjusted
        // matrix.
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        framesSinceRender++;
        bool changed = sizeChanged
            || vp != lastVP
            || selectionMask.pickVersion != lastPickVersion
            || selectionMask.bakeCount != lastBakeCount
            || framesSinceRender >= forceRefreshFrames;
        if (!changed) return false;
        lastVP = vp;
        lastPickVersion = selectionMask.pickVersion;
        lastBakeCount = selectionMask.bakeCount;
        framesSinceRender = 0;
        return true;
    }

    /// <summary>
    /// Reuses rt when its size already matches. Otherwise it releases and destroys the old texture,
    /// then makes a linear ARGB32 one. If Create fails, rt is left null and the result is false, so
    /// Render stops.
    /// </summary>
    bool EnsureRT(ref RenderTexture rt, int w, int h, int depth, string name)
    {
        if (rt != null && rt.width == w && rt.height == h) return true;
        if (rt != null)
        {
            rt.Release();
            Destroy(rt);
        }
        rt = new RenderTexture(w, h, depth, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        rt.name = name;
        rt.filterMode = FilterMode.Bilinear;
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.useMipMap = false;
        if (!rt.Create())
        {
            Destroy(rt);
            rt = null;
            return false;
        }
        return true;
    }

    public void Render()
    {
        Rect pixel = viewCamera.pixelRect;
        int w = Mathf.Clamp(Mathf.CeilToInt(pixel.width), 8, 8192);
        int h = Mathf.Clamp(Mathf.CeilToInt(pixel.height), 8, 8192);

        // The mask gets a 24-bit depth buffer for the mesh pass; the outline target is only
        // blitted into, so it needs none.
        if (!EnsureRT(ref maskRT, w, h, 24, "SelectionOutline.Mask")) return;
        // Checked before EnsureRT replaces outlineRT, so the background image is rebound only when
        // a new texture was made.
        bool hadOutline = outlineRT != null && outlineRT.width == w && outlineRT.height == h;
        if (!EnsureRT(ref outlineRT, w, h, 0, "SelectionOutline.Line")) return;
        if (!hadOutline)
            outlineElement.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(outlineRT));

        // Passing true adjusts the projection for rendering into a render texture on platforms
        // that flip it.
        Matrix4x4 proj = GL.GetGPUProjectionMatrix(viewCamera.projectionMatrix, true);
        Matrix4x4 vp = proj * viewCamera.worldToCameraMatrix;
        // The previous active target is restored after the mask pass.
        RenderTexture prev = RenderTexture.active;

        RenderTexture.active = maskRT;
        GL.Clear(true, true, Color.clear);
        int drawn = 0;
        LayerManager lm = selectionMask.layerManager;
        int n = paintEngine.activePaintManagers.Count;
        for (int i = 0; i < n; i++)
        {
            var pm = paintEngine.activePaintManagers[i];
            if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
            // Index i serves as the position for both the layer manager's hidden check and
            // insideRTs, so both lists are expected to follow activePaintManagers' order.
            if (lm != null && lm.IsPositionalSubmeshHidden(i)) continue;
            var r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r != null && (!r.enabled || !r.gameObject.activeInHierarchy)) continue;
            Mesh m = PaintEngine.GetPaintManagerPosedMesh(pm);
            if (m == null) continue;
            // Parts with no selection texture are still drawn, but they sample black.
            RenderTexture inside = i < selectionMask.insideRTs.Count ? selectionMask.insideRTs[i] : null;
            maskMaterial.SetTexture("_Sel", inside != null ? (Texture)inside : (Texture)Texture2D.blackTexture);
            maskMaterial.SetMatrix("_OutlineMVP", vp * pm.ObjectForPainting.transform.localToWorldMatrix);
            maskMaterial.SetPass(0);
            // Keeps the submesh index in range: SubMesh 3 on a two-submesh mesh draws submesh 1,
            // and a negative value draws 0.
            int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, m.subMeshCount - 1));
            // Identity is passed because the full transform already goes to the shader through
            // _OutlineMVP.
            Graphics.DrawMeshNow(m, Matrix4x4.identity, sub);
            drawn++;
        }

        lastDrawnParts = drawn;
        RenderTexture.active = prev;

        // The colour from the inspector is replaced on every render by the shared tint's
        // paintLine.
        lineColor = ToolGroupTints.Get().paintLine;

        edgeMaterial.SetColor("_LineColor", lineColor);
        edgeMaterial.SetColor("_HaloColor", haloColor);
        edgeMaterial.SetFloat("_LineWidth", lineWidthPx);
        edgeMaterial.SetFloat("_HaloWidth", haloWidthPx);
        Graphics.Blit(maskRT, outlineRT, edgeMaterial);
    }

    /// <summary>
    /// Removes the element and frees the textures and the materials created at runtime.
    /// </summary>
    void OnDestroy()
    {
        if (outlineElement != null) outlineElement.RemoveFromHierarchy();
        if (maskRT != null) { maskRT.Release(); Destroy(maskRT); }
        if (outlineRT != null) { outlineRT.Release(); Destroy(outlineRT); }
        if (maskMaterial != null) Destroy(maskMaterial);
        if (edgeMaterial != null) Destroy(edgeMaterial);
    }
}
