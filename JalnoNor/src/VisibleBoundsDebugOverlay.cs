using UnityEngine;

/// <summary>
/// Debug overlay that draws the orbit target's bounds as line-renderer boxes:
///   1. the VISIBLE box - VisibleModelBounds.TryCompute (enabled, active
///      renderers; hidden submeshes skipped), with a centre cross;
///   2. the ALL-GEOMETRY box - every renderer's world bounds, shown only when it
///      differs from the visible box.
///
/// COORDINATE SPACE: the bounds are captured once in world space and stored as
/// corners in the anchor's (the displayed model's) local space. Lines are
/// re-projected from the anchor every frame, so rotation / scale / translation
/// of the model ride along without a recapture.
///
/// RECAPTURE TRIGGERS: a capture runs when the box is switched on, when the
/// anchor or the orbit target Transform changes, and on demand (RecaptureBounds).
///
/// Screen readouts (per-axis sizes and the pivot) are drawn with IMGUI through
/// an OnGuiRelay that exists only while both the box and the readout are on.
/// </summary>
public class VisibleBoundsDebugOverlay : MonoBehaviour
{
    // --- configuration ---

    public OrbitCamera orbitCamera;

    /// <summary>Master switch for the bounds box.</summary>
    public bool showBox = false;

    /// <summary>Screen-space per-axis size labels plus a pivot readout.</summary>
    public bool showReadout = true;

    /// <summary>Color of the visible box lines and its labels.</summary>
    public Color boxColor = new Color(0.0f, 1f, 0.35f, 1f);

    /// <summary>Color of the visible box's center-axis cross.</summary>
    public Color centerColor = new Color(1f, 0.25f, 0.1f, 1f);

    /// <summary>Draw the all-geometry box (only when it differs from the visible box).</summary>
    public bool showAllGeometryBox = true;
    public Color allGeometryColor = new Color(0.7f, 0.7f, 0.7f, 1f);

    /// <summary>Line width as a fraction of the box's extent magnitude.</summary>
    public float widthFraction = 0.004f;

    /// <summary>Center cross arm length as a fraction of the visible box's extent magnitude.</summary>
    public float centerCrossFraction = 0.15f;

    /// <summary>Screen-pixel offset of each size label outward from its edge midpoint.</summary>
    public float labelOffset = 22f;
    public int labelFontSize = 12;

    /// <summary>Show sizes in millimetres instead of raw on-screen units.</summary>
    public bool showRealSize = true;

    /// <summary>Which size source the last millimetre conversion used:
    /// "measured" or "imported".</summary>
    public string lastSizeSource = "";

    /// <summary>Millimetres per on-screen unit from the last conversion.</summary>
    public float lastMmPerUnit = 1000f;

    // --- runtime state ---

    public GameObject linesRoot;
    public LineRenderer visibleBoxLine;
    public LineRenderer allBoxLine;
    public LineRenderer centerLineX;
    public LineRenderer centerLineY;
    public LineRenderer centerLineZ;

    public OnGuiRelay guiRelay;
    public AppManager appManager;
    public MeasureState measureState;

    public bool captured;
    public Transform capturedAnchor;
    public Transform capturedTarget;
    public float lastCaptureMs;

    private bool haveVisibleForGui;
    private bool haveAllForGui;
    private bool allDiffers;
    private float capturedWidth;
    private float capturedArm;
    private GUIStyle labelStyle;
    private Texture2D labelBackground;

    private readonly Vector3[] visLocalCorners = new Vector3[8];
    private readonly Vector3[] allLocalCorners = new Vector3[8];
    private readonly Vector3[] visWorldCorners = new Vector3[8];
    private readonly Vector3[] allWorldCorners = new Vector3[8];
    private readonly string[] visSizeText = new string[3];
    private readonly string[] allSizeText = new string[3];
    private readonly Vector3[] boxPath = new Vector3[16];

    // Corner order that walks all 12 box edges in one 16-point polyline.
    private static readonly int[] BoxPathIndex = new int[] { 0, 1, 3, 2, 0, 4, 5, 7, 6, 4, 5, 1, 3, 7, 6, 2 };

    public void Awake()
    {
        if (orbitCamera == null) orbitCamera = GetComponent<OrbitCamera>();
    }

    public void Update()
    {
        // The relay is created lazily on first need and afterwards only enabled or disabled, so it
        // never runs OnGUI while the box or the readout is off.
        bool showingReadout = showBox && showReadout;
        if (showingReadout && guiRelay == null)
        {
            guiRelay = OnGuiRelay.Create(gameObject, DrawGui);
        }
        if (guiRelay != null && guiRelay.enabled != showingReadout)
        {
            guiRelay.enabled = showingReadout;
        }

        // Switching the box off clears the captured flag, so switching it back on always
        // recaptures instead of reusing bounds from an older scene state.
        if (!showBox)
        {
            if (linesRoot != null) linesRoot.SetActive(false);
            haveVisibleForGui = false;
            haveAllForGui = false;
            captured = false;
            return;
        }

        EnsureLines();
        linesRoot.SetActive(true);

        Transform anchor = CurrentAnchor();
        Transform target = orbitCamera != null ? orbitCamera.target : null;
        // A recapture is needed when the anchor or the orbit target is swapped, because the stored
        // corners are local to the old anchor; moving the same anchor needs none, since lines are
        // re-projected every frame.
        if (!captured || anchor != capturedAnchor || target != capturedTarget)
        {
            CaptureBounds(anchor);
        }
        RefreshLines();
    }

    /// <summary>
    /// Manual recapture: the bounds are re-read on the next frame.
    /// </summary>
    public void RecaptureBounds()
    {
        captured = false;
    }

    /// <summary>
    /// The transform the box is anchored to: the imported model when there is
    /// one, otherwise the orbit camera's target.
    /// </summary>
    public Transform CurrentAnchor()
    {
        if (appManager == null)
        {
            appManager = FindFirstObjectByType<AppManager>();
        }
        if (appManager != null && appManager.modelImporter != null && appManager.modelImporter.currentModel != null)
        {
            return appManager.modelImporter.currentModel.transform;
        }
        return orbitCamera != null ? orbitCamera.target : null;
    }

    /// <summary>
    /// Read the visible and all-geometry world bounds once, store their corners
    /// in the anchor's local space and prepare size texts, line width and
    /// center-cross arm length.
    /// </summary>
    public void CaptureBounds(Transform anchor)
    {
        float startTime = Time.realtimeSinceStartup;
        // The flag is set before the bounds are read, so a capture that finds no geometry is not
        // retried every frame; only a change of anchor or target, or RecaptureBounds, tries again.
        captured = true;
        capturedAnchor = anchor;
        capturedTarget = orbitCamera != null ? orbitCamera.target : null;

        Bounds visible = default(Bounds);
        Bounds all = default(Bounds);
        // Both flags need an anchor: without one the local corners could not be stored, so nothing
        // is drawn or labelled.
        haveVisibleForGui = anchor != null && TryGetVisibleBounds(out visible);
        haveAllForGui = anchor != null && TryGetAllGeometryBounds(out all);

        if (haveVisibleForGui)
        {
            ToLocalCorners(anchor, visible, visLocalCorners);
            for (int axis = 0; axis < 3; axis++)
            {
                // Size texts are formatted once here from world-space sizes, so later model
                // scaling moves the lines but leaves the labels at their captured values until the
                // next capture.
                visSizeText[axis] = SizeText(visible.size[axis]);
            }
        }
        if (haveAllForGui)
        {
            ToLocalCorners(anchor, all, allLocalCorners);
            for (int axis = 0; axis < 3; axis++)
            {
                allSizeText[axis] = SizeText(all.size[axis]);
            }
        }

        // The all-geometry box is only labelled when it really differs; with no visible bounds
        // SameBounds reports false, so the all box counts as differing.
        allDiffers = haveAllForGui && !SameBounds(visible, all, haveVisibleForGui);
        // Line width follows the visible box, then the all box, then 1 unit. For example, extents
        // (1, 2, 2) have magnitude 3, and 3 × 0.004 gives a width of 0.012.
        float extent = haveVisibleForGui ? visible.extents.magnitude : (haveAllForGui ? all.extents.magnitude : 1f);
        // The floor keeps lines from vanishing on tiny models: an extent magnitude of 0.05 would
        // give 0.0002, which is raised to 0.0005.
        capturedWidth = Mathf.Max(extent * widthFraction, 0.0005f);
        // The arm is 0 when there are no visible bounds; RefreshLines then hides the cross.
        capturedArm = haveVisibleForGui ? Mathf.Max(visible.extents.magnitude * centerCrossFraction, 0.0001f) : 0f;

        lastCaptureMs = (Time.realtimeSinceStartup - startTime) * 1000f;
    }

    /// <summary>
    /// Writes the eight world-space corners of `bounds` into `local` in the
    /// anchor's local space.
    /// </summary>
    private static void ToLocalCorners(Transform anchor, Bounds bounds, Vector3[] local)
    {
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks +x, bit 1 picks +y and bit 2 picks +z, so corner 0 is the min
            // corner and 7 the max. DrawBoxLabels and BoxPathIndex both depend on this numbering.
            Vector3 c = center + new Vector3((i & 1) != 0 ? extents.x : -extents.x, (i & 2) != 0 ? extents.y : -extents.y, (i & 4) != 0 ? extents.z : -extents.z);
            // Corners are stored in anchor space rather than as a Bounds, because an axis-aligned
            // box would not survive the anchor rotating.
            local[i] = anchor.InverseTransformPoint(c);
        }
    }

    private static Vector3 CornerCenter(Vector3[] corners)
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < 8; i++)
        {
            sum += corners[i];
        }
        // The mean of the 8 corners is the box centre, and it stays correct after the corners are
        // rotated into world space.
        return sum * 0.125f;
    }

    public void OnDisable()
    {
        if (linesRoot != null) linesRoot.SetActive(false);
    }

    public void OnDestroy()
    {
        if (linesRoot != null) Destroy(linesRoot);
        if (labelBackground != null) Destroy(labelBackground);
    }

    // ---- screen readouts (IMGUI) ----

    /// <summary>
    /// OnGUI body (driven by OnGuiRelay only while the box and the readout
    /// are both on): per-axis size labels and the pivot readout of the visible
    /// box, and the same for the all-geometry box when it differs.
    /// </summary>
    public void DrawGui()
    {
        if (!showBox || !showReadout) return;
        // OnGUI runs for several events per frame; drawing only on Repaint avoids repeated
        // CalcSize and label work.
        if (Event.current.type != EventType.Repaint) return;                 // once per frame

        Camera cam = orbitCamera != null ? orbitCamera.GetComponent<Camera>() : null;
        if (cam == null) return;

        EnsureLabelStyle();

        if (haveVisibleForGui)
        {
            // The corners used here are the ones RefreshLines wrote during Update, so labels match
            // the lines drawn this frame.
            DrawBoxLabels(cam, visWorldCorners, visSizeText, boxColor, "");
            Vector3 center = CornerCenter(visWorldCorners);
            DrawCenterLabel(cam, center, "pivot " + center.ToString("F3"), centerColor);
        }
        else if (haveAllForGui)
        {
            Rect viewport = cam.pixelRect;
            // GUI y grows downward from the top, so the viewport centre is flipped with
            // Screen.height.
            DrawLabelAt(new Vector2(viewport.center.x, Screen.height - viewport.center.y), "no visible geometry (F would reset the view)", boxColor);
        }

        if (haveAllForGui && showAllGeometryBox && allDiffers)
        {
            DrawBoxLabels(cam, allWorldCorners, allSizeText, allGeometryColor, "all ");
            Vector3 allCenter = CornerCenter(allWorldCorners);
            DrawCenterLabel(cam, allCenter, "all center " + allCenter.ToString("F3"), allGeometryColor);
        }
    }

    private static bool SameBounds(Bounds a, Bounds b, bool haveA)
    {
        if (!haveA) return false;
        // The tolerance is 0.05% of the all box's extent magnitude, with a floor of 1e-5. For
        // example, a magnitude of 2 allows a 0.001 difference in both centre and size.
        float tolerance = Mathf.Max(b.extents.magnitude * 0.0005f, 1e-05f);
        return (a.center - b.center).magnitude <= tolerance && (a.size - b.size).magnitude <= tolerance;
    }

    /// <summary>
    /// Draw a size label per axis at the edge whose on-screen midpoint lies
    /// farthest from the box's on-screen centre, pushed further outward by
    /// labelOffset pixels so the text stays off the model.
    /// </summary>
    private void DrawBoxLabels(Camera cam, Vector3[] corners, string[] sizes, Color color, string prefix)
    {
        Vector3 center = CornerCenter(corners);
        Vector2 centerGui;
        if (!ToGui(cam, center, out centerGui)) return;

        for (int axis = 0; axis < 3; axis++)
        {
            int bit = 1 << axis;
            bool found = false;
            Vector2 bestMid = Vector2.zero;
            float bestDistance = -1f;
            for (int i = 0; i < 8; i++)
            {
                // Only corners with this axis bit clear start an edge, and the edge runs to corner
                // i | bit, so each of the 4 parallel edges is visited once.
                if ((i & bit) != 0) continue;                                // 4 edges per axis
                Vector3 mid = (corners[i] + corners[i | bit]) * 0.5f;
                Vector2 midGui;
                // Midpoints behind the camera are skipped; if all four are behind, that axis gets
                // no label.
                if (!ToGui(cam, mid, out midGui)) continue;
                float distance = (midGui - centerGui).sqrMagnitude;
                if (distance > bestDistance)
                {
                    bestDistance = distance;
                    bestMid = midGui;
                    found = true;
                }
            }
            if (!found) continue;

            Vector2 outward = bestMid - centerGui;
            // When the midpoint falls on the centre in screen space, the label is pushed up so it
            // is not placed on the box centre.
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector2.up;
            string axisName = axis == 0 ? "X" : (axis == 1 ? "Y" : "Z");
            string text = prefix + axisName + " " + sizes[axis];
            DrawLabelAt(bestMid + outward * labelOffset, text, color);
        }
    }

    private void DrawCenterLabel(Camera cam, Vector3 world, string text, Color color)
    {
        Vector2 gui;
        if (!ToGui(cam, world, out gui)) return;
        Vector2 size = labelStyle.CalcSize(new GUIContent(text));
        DrawLabelAt(gui + new Vector2(size.x * 0.5f + 14f, size.y * 0.5f + 10f), text, color);
    }

    private static bool ToGui(Camera cam, Vector3 world, out Vector2 gui)
    {
        Vector3 screen = cam.WorldToScreenPoint(world);
        gui = new Vector2(screen.x, Screen.height - screen.y);
        // A point behind the camera still projects to a screen position, so positive depth is the
        // only sign that it is in front.
        return screen.z > 0f;
    }

    /// <summary>
    /// Draw a label centred on `center`, clamped inside the camera's viewport.
    /// </summary>
    private void DrawLabelAt(Vector2 center, string text, Color color)
    {
        GUIContent content = new GUIContent(text);
        Vector2 size = labelStyle.CalcSize(content);
        Rect rect = new Rect(center.x - size.x * 0.5f, center.y - size.y * 0.5f, size.x, size.y);
        Camera cam = orbitCamera != null ? orbitCamera.GetComponent<Camera>() : null;
        if (cam != null)
        {
            Rect viewport = cam.pixelRect;
            float top = Screen.height - viewport.yMax;
            // The Max keeps the clamp range valid when a label is wider than the viewport; such a
            // label is pinned to the left edge.
            rect.x = Mathf.Clamp(rect.x, viewport.xMin + 4f, Mathf.Max(viewport.xMin + 4f, viewport.xMax - size.x - 4f));
            rect.y = Mathf.Clamp(rect.y, top + 4f, Mathf.Max(top + 4f, top + viewport.height - size.y - 4f));
        }
        labelStyle.normal.textColor = color;
        GUI.Label(rect, content, labelStyle);
    }

    private void EnsureLabelStyle()
    {
        // Both are checked because the texture can be destroyed apart from the style. Font size is
        // read only here, so later changes to labelFontSize do not apply once the style is built.
        if (labelStyle != null && labelBackground != null) return;

        labelBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        // The texture is hidden and not saved; OnDestroy releases it.
        labelBackground.hideFlags = HideFlags.HideAndDontSave;
        labelBackground.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.09f, 0.85f));
        labelBackground.Apply(false);

        labelStyle = new GUIStyle(GUI.skin.label);
        labelStyle.normal.background = labelBackground;
        labelStyle.alignment = TextAnchor.MiddleCenter;
        labelStyle.padding = new RectOffset(6, 6, 2, 3);
        labelStyle.fontSize = labelFontSize;
        labelStyle.wordWrap = false;
    }

    /// <summary>Size text for one axis: raw units, or millimetres when showRealSize is on.</summary>
    public string SizeText(float onScreenUnits)
    {
        if (!showRealSize)
        {
            return onScreenUnits.ToString("F3");
        }
        float mmPerUnit = MmPerOnScreenUnit();
        return UnitDisplay.FormatPrecise(onScreenUnits * mmPerUnit);
    }

    /// <summary>
    /// Millimetres per on-screen unit: the recorded measurement when one exists,
    /// otherwise 1000 scaled by the import ratio.
    /// </summary>
    public float MmPerOnScreenUnit()
    {
        if (measureState == null)
        {
            measureState = FindFirstObjectByType<MeasureState>();
        }
        // A recorded measurement takes priority over the import scale; lastSizeSource and
        // lastMmPerUnit record which one was used.
        if (JalnoNor.Export.ExportMeasuredScale.HasMeasure(measureState))
        {
            lastSizeSource = "measured";
            lastMmPerUnit = JalnoNor.Export.ExportMeasuredScale.MmPerUnit(measureState);
            return lastMmPerUnit;
        }
        lastSizeSource = "imported";
        // At the import baseline the ratio is 1, giving 1000 mm per unit. A model scaled to twice
        // its baseline gives a ratio of 0.5, so 500 mm per unit.
        lastMmPerUnit = 1000f * ImportRatio();
        return lastMmPerUnit;
    }

    /// <summary>
    /// Ratio of the import baseline scale to the current model's scale (1 when
    /// either is missing or zero).
    /// </summary>
    public float ImportRatio()
    {
        if (appManager == null)
        {
            appManager = FindFirstObjectByType<AppManager>();
        }
        if (appManager == null || appManager.modelImporter == null)
        {
            return 1f;
        }
        GameObject model = appManager.modelImporter.currentModel;
        if (model == null)
        {
            return 1f;
        }
        // Only the x scale is compared, so non-uniform scaling is not reflected in the ratio.
        float current = model.transform.localScale.x;
        float baseline = appManager.importBaselineScale.x;
        // A near-zero scale would make the division blow up or give zero, so such a scale falls
        // back to 1.
        if (Mathf.Abs(current) < 1e-12f || Mathf.Abs(baseline) < 1e-12f)
        {
            return 1f;
        }
        return Mathf.Abs(baseline / current);
    }

    /// <summary>Logs every renderer under the orbit target with its mesh and bounds.</summary>
    public void DumpRenderers()
    {
        if (orbitCamera == null || orbitCamera.target == null)
        {
            Debug.Log("[VisibleBounds] no target");
            return;
        }
        // Inactive children are included here, unlike in the bounds passes, so hidden renderers
        // show up in the log too.
        Renderer[] renderers = orbitCamera.target.GetComponentsInChildren<Renderer>(true);
        Debug.Log("[VisibleBounds] target=" + orbitCamera.target.name + " pos=" + orbitCamera.target.position.ToString("F3") + " renderers=" + renderers.Length);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null) continue;

            Mesh mesh = null;
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            string meshText = mesh == null
                ? "mesh=null"
                : "mesh=" + mesh.name + " sub=" + mesh.subMeshCount + " verts=" + mesh.vertexCount + " tris=" + (MeshBakeRasterizer.MeshHasTriangles(mesh) ? "yes" : "NO");
            Debug.Log("[VisibleBounds]  #" + i + " " + Path(renderer.transform) + "  type=" + renderer.GetType().Name + "  enabled=" + renderer.enabled + "  active=" + renderer.gameObject.activeInHierarchy + "  " + meshText + "  bounds c=" + renderer.bounds.center.ToString("F3") + " s=" + renderer.bounds.size.ToString("F3"));
        }
    }

    public static string Path(Transform t)
    {
        string path = t.name;
        for (Transform parent = t.parent; parent != null; parent = parent.parent)
        {
            path = parent.name + "/" + path;
        }
        return path;
    }

    public bool TryGetVisibleBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        if (orbitCamera == null || orbitCamera.target == null)
        {
            return false;
        }
        return VisibleModelBounds.TryCompute(orbitCamera.target, orbitCamera.submeshVisibility, out bounds);
    }

    public bool TryGetAllGeometryBounds(out Bounds bounds)
    {
        bounds = default(Bounds);
        if (orbitCamera == null || orbitCamera.target == null)
        {
            return false;
        }
        bool any = false;
        // Disabled renderers still count here, unlike in the visible pass, so the two boxes differ
        // when parts are switched off.
        foreach (Renderer renderer in orbitCamera.target.GetComponentsInChildren<Renderer>())
        {
            if (renderer == null) continue;
            if (!any)
            {
                bounds = renderer.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        return any;
    }

    // ---- line wireframe ----

    /// <summary>
    /// Re-project the captured local corners through the anchor and update the
    /// box and center-cross lines.
    /// </summary>
    private void RefreshLines()
    {
        // The captured anchor is used rather than the current one, because the local corners
        // belong to it.
        Transform anchor = capturedAnchor;
        bool haveAnchor = anchor != null;
        bool showVisible = haveAnchor && haveVisibleForGui;
        bool showAll = haveAnchor && haveAllForGui;

        if (showVisible)
        {
            for (int i = 0; i < 8; i++)
            {
                visWorldCorners[i] = anchor.TransformPoint(visLocalCorners[i]);
            }
        }
        if (showAll)
        {
            for (int i = 0; i < 8; i++)
            {
                allWorldCorners[i] = anchor.TransformPoint(allLocalCorners[i]);
            }
        }

        float width = capturedWidth;
        SetBox(visibleBoxLine, showVisible, visWorldCorners, boxColor, width);
        // The all box is drawn thinner so that when both boxes coincide the visible box stays on
        // top and readable.
        SetBox(allBoxLine, showAll && showAllGeometryBox, allWorldCorners, allGeometryColor, width * 0.7f);

        if (showVisible)
        {
            Vector3 center = CornerCenter(visWorldCorners);
            // Cross arms follow the anchor's own axes, so the cross turns with the model.
            Vector3 armX = anchor.right * capturedArm;
            Vector3 armY = anchor.up * capturedArm;
            Vector3 armZ = anchor.forward * capturedArm;
            SetSegment(centerLineX, true, center - armX, center + armX, centerColor, width * 1.5f);
            SetSegment(centerLineY, true, center - armY, center + armY, centerColor, width * 1.5f);
            SetSegment(centerLineZ, true, center - armZ, center + armZ, centerColor, width * 1.5f);
            return;
        }
        SetSegment(centerLineX, false, Vector3.zero, Vector3.zero, centerColor, width);
        SetSegment(centerLineY, false, Vector3.zero, Vector3.zero, centerColor, width);
        SetSegment(centerLineZ, false, Vector3.zero, Vector3.zero, centerColor, width);
    }

    private void EnsureLines()
    {
        if (linesRoot != null) return;

        linesRoot = new GameObject("VisibleBoundsDebugLines");
        // DontSave keeps the helper lines out of saved scenes; OnDestroy removes them.
        linesRoot.hideFlags = HideFlags.DontSave;
        visibleBoxLine = MakeLine("VisibleBox", 16);
        allBoxLine = MakeLine("AllGeometryBox", 16);
        centerLineX = MakeLine("CenterX", 2);
        centerLineY = MakeLine("CenterY", 2);
        centerLineZ = MakeLine("CenterZ", 2);
    }

    private LineRenderer MakeLine(string name, int points)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(linesRoot.transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = points;
        line.numCapVertices = 0;
        line.numCornerVertices = 0;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;

        // The shader is looked up with fallbacks, so lines still get a material outside URP.
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Color");
        Material material = new Material(shader);
        material.hideFlags = HideFlags.HideAndDontSave;
        line.material = material;
        return line;
    }

    private void SetBox(LineRenderer lr, bool on, Vector3[] corners, Color color, float width)
    {
        if (lr == null) return;
        lr.enabled = on;
        if (!on) return;

        for (int i = 0; i < 16; i++)
        {
            boxPath[i] = corners[BoxPathIndex[i]];
        }
        lr.positionCount = boxPath.Length;
        lr.SetPositions(boxPath);
        ApplyStyle(lr, color, width);
    }

    private void SetSegment(LineRenderer lr, bool on, Vector3 a, Vector3 b, Color color, float width)
    {
        if (lr == null) return;
        lr.enabled = on;
        if (!on) return;

        lr.positionCount = 2;
        lr.SetPosition(0, a);
        lr.SetPosition(1, b);
        ApplyStyle(lr, color, width);
    }

    private void ApplyStyle(LineRenderer lr, Color color, float width)
    {
        lr.startWidth = width;
        lr.endWidth = width;
        lr.startColor = color;
        lr.endColor = color;
        if (lr.material != null)
        {
            lr.material.color = color;
            // URP Unlit reads _BaseColor rather than _Color, so both are set to keep every
            // fallback shader tinted.
            if (lr.material.HasProperty("_BaseColor"))
            {
                lr.material.SetColor("_BaseColor", color);
            }
        }
    }
}
