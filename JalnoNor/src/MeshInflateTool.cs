/*
 * Sculpts a mesh in dabs. A press over the model, away from UI and camera navigation, starts a
 * stroke, locks orbit input and raycasts the pointer. Each hit goes to a MeshSmoothEdit, whose
 * InflateDab moves vertices and whose mesh is uploaded when any moved. While the button is held,
 * dabs are laid along the pointer's travel at brush spacing, and a still pointer keeps dabbing on
 * a timer. Release, deactivation, dormant tools or camera navigation end the stroke: the edit is
 * cached for the next stroke on that part and handed to the Smooth tool's CommitEdit as one
 * record. Settings load from PlayerPrefs in Awake and each setter saves them.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Build Up: pushes the surface OUT along its own normals while the left button is held over it
/// (Ctrl at the press shrinks instead). Every dab of a stroke goes into one record, so Ctrl+Z
/// undoes the whole stroke.
/// </summary>
public class MeshInflateTool : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public MeshSmoothTool smoothTool;
    public MeshInflateOptionBar optionBar;
    public GeometryBrushCursor cursor;
    
    public bool frontOnly = false;
    
    public float strength = 0.4f;
    public float minStrength = 0.05f;
    public float maxStrength = 1.0f;
    /// <summary>
    /// Share of the brush radius moved per dab at strength 1. With radius 0.05, share 0.05 and
    /// strength 0.4, each dab steps 0.001.
    /// </summary>
    public float stepPerDabShare = 0.05f;
    public float relax = 0.25f;
    public bool pinBorders = true;
    /// <summary>
    /// In Front mode, the depth kept behind the hit, in brush radii. A hit at distance 2.0 with
    /// radius 0.05 gives a cutoff of 2.025.
    /// </summary>
    public float frontBandFraction = 0.5f;
    /// <summary>
    /// In All mode this reaches InflateDab as a distance of radius × this value.
    /// </summary>
    public float allDepthRadii = 3f;
    /// <summary>
    /// Dab spacing as a share of the on-screen brush radius. It is floored at 0.05 and the spacing
    /// at 3 px.
    /// </summary>
    public float dabSpacingFraction = 0.3f;
    /// <summary>
    /// Zero or less turns off the repeat dabs for a pointer held still.
    /// </summary>
    public float holdRepeatSeconds = 0.06f;
    public float fallbackRadius = 0.05f;
    public Color cursorColor = new Color(0.45f, 1f, 0.45f, 1f);
    public Color shrinkColor = new Color(1f, 0.55f, 0.35f, 1f);
    
    /// <summary>
    /// A non-empty value holds back repeated refusal messages and the "nothing moved" note.
    /// BeginStroke clears it.
    /// </summary>
    public string lastRefusal = "";
    public string lastReport = "";
    
    public const string PrefStrength = "smp.inflatemesh.strength";
    public const string PrefRelax = "smp.inflatemesh.relax";
    public const string PrefFrontOnly = "smp.inflatemesh.frontonly";
    public const string PrefPinBorders = "smp.inflatemesh.pinborders";
    
    public bool active;
    public bool strokeActive;
    public bool strokeShrink;
    public int strokeDabs;
    public int strokeMoves;
    public Vector3 lastDabPoint;
    public int lastDabMoved;
    public float lastDabMs;
    public float lastBuildMs;
    public bool lastReused;
    
    // current stroke
    private MeshFilter strokeFilter;
    /// <summary>
    /// The edit for the running stroke. Null either before the first hit or after the part was
    /// refused.
    /// </summary>
    private MeshSmoothEdit strokeEdit;
    /// <summary>
    /// The last valid edit, kept after a stroke so the next stroke on the same filter can skip
    /// rebuilding it.
    /// </summary>
    private MeshSmoothEdit cachedEdit;
    private Vector2 lastDabScreen;
    /// <summary>
    /// Unscaled time at which a still pointer gets its next repeat dab.
    /// </summary>
    private float nextHoldDab;
    private bool cameraLocked;
    
    private void Awake()
    {
        // Stored values are clamped, so a stale preference cannot leave the min/max range.
        // Front-only defaults to off and borders to on.
        strength = Mathf.Clamp(PlayerPrefs.GetFloat(PrefStrength, strength), minStrength, maxStrength);
        relax = Mathf.Clamp01(PlayerPrefs.GetFloat(PrefRelax, relax));
        frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 0) == 1;
        pinBorders = PlayerPrefs.GetInt(PrefPinBorders, 1) == 1;
    }
    
    public void SetActive(bool on)
    {
        // Ending first commits any running stroke before the tool goes inactive. EndStroke does
        // nothing when no stroke runs.
        if (!on) EndStroke();
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.meshInflateActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        if (cursor != null && !on) { cursor.visible = false; cursor.Hide(); }
        if (on) Say("Build Up: brush over a part the scan made too thin and it grows outward. Hold still to keep building, Ctrl shrinks. [ ] sizes the brush - make it wider than the part for an even fatten.");
    }
    
    public void SetStrength(float s)
    {
        // Rounds to two decimals, then clamps: 0.376 becomes 0.38, and 0.01 becomes 0.05 with the
        // default minimum.
        strength = Mathf.Clamp(Mathf.Round(s * 100f) / 100f, minStrength, maxStrength);
        PlayerPrefs.SetFloat(PrefStrength, strength);
    }
    
    public void SetRelax(float r)
    {
        relax = Mathf.Clamp01(Mathf.Round(r * 100f) / 100f);
        PlayerPrefs.SetFloat(PrefRelax, relax);
    }
    
    public void SetFrontOnly(bool on)
    {
        frontOnly = on;
        PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
    }
    
    public void SetPinBorders(bool on)
    {
        pinBorders = on;
        PlayerPrefs.SetInt(PrefPinBorders, on ? 1 : 0);
    }
    
    /// <summary>World radius of the shared brush (DecalSettings.radius), or the fallback radius
    /// when none is linked.</summary>
    public float WorldRadius()
    {
        // A missing brush or a non-positive radius falls back to fallbackRadius.
        if (brushSettings != null && brushSettings.radius > 0f) return brushSettings.radius;
        return fallbackRadius;
    }
    
    public bool CanEditNow()
    {
        if (appManager == null) return false;
        // Painting always allows edits. Viewing allows them only while the importer holds a loaded
        // model.
        if (appManager.currentState == AppManager.AppState.Painting) return true;
        return appManager.currentState == AppManager.AppState.Viewing &&
            appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
    }
    
    private static bool CtrlHeld()
    {
        var kb = Keyboard.current;
        return kb != null && kb.ctrlKey.isPressed;
    }
    
    private void Update()
    {
        if (cursor != null)
        {
            cursor.visible = active;
            cursor.radius = WorldRadius();
            // The colour previews the action BEFORE the press: orange says Ctrl will shrink.
            cursor.color = (strokeActive ? strokeShrink : CtrlHeld()) ? shrinkColor : cursorColor;
        }
        
        if (!active) return;
        // These checks run every frame, so tools going dormant or the app leaving an editable
        // state ends a stroke mid-drag.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { EndStroke(); return; }
        if (!CanEditNow()) { EndStroke(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;
        
        Vector2 mp = PointerInput.Position();
        // Any rotate, recentre or navigation suppression counts as the camera being busy.
        bool camLocked = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        
        if (PointerInput.WasPressedThisFrame())
        {
            // A press is ignored while the camera is busy, in the orbit camera's magic area, or
            // over any pickable UI element.
            if (camLocked) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(mp)) return;
            if (IsPointerOverUI(mp)) return;
            BeginStroke();
            // A first dab that misses the model ends the stroke at once, so the camera lock is
            // released.
            if (!DabAt(mp)) { EndStroke(); return; }
            lastDabScreen = mp;
            nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
            return;
        }
        
        if (!strokeActive) return;
        
        if (PointerInput.IsPressed())
        {
            if (camLocked) { EndStroke(); return; }
            // A dab per brush spacing of travel, and a still mouse keeps dabbing at the hold rate.
            float spacingPx = Mathf.Max(3f, ScreenRadiusPx() * Mathf.Max(0.05f, dabSpacingFraction));
            float travelled = Vector2.Distance(mp, lastDabScreen);
            if (travelled >= spacingPx)
            {
                // 50 px of travel at 12 px spacing gives 4 dabs: at 12, 24 and 36 px, with the
                // last placed exactly at the pointer. At most 32 dabs are laid per frame.
                int maxDabs = Mathf.Min(32, Mathf.FloorToInt(travelled / spacingPx));
                Vector2 from = lastDabScreen;
                for (int i = 1; i <= maxDabs; i++)
                {
                    Vector2 at = i == maxDabs ? mp : Vector2.Lerp(from, mp, i * spacingPx / travelled);
                    DabAt(at);
                    lastDabScreen = at;
                }
                // Moving resets the hold timer, so repeat dabs start only after the pointer has
                // been still for holdRepeatSeconds.
                nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
                return;
            }
            if (holdRepeatSeconds > 0f && Time.unscaledTime >= nextHoldDab)
            {
                DabAt(mp);
                nextHoldDab = Time.unscaledTime + holdRepeatSeconds;
            }
            return;
        }
        
        // Reached when the button is no longer pressed, which means release ends the stroke.
        EndStroke();
    }
    
    private void OnDisable()
    {
        EndStroke();
    }
    
    private void BeginStroke()
    {
        strokeFilter = null;
        strokeEdit = null;
        strokeActive = true;
        strokeShrink = CtrlHeld(); // Ctrl decided ONCE, here - mid-stroke releases change nothing
        strokeDabs = 0;
        strokeMoves = 0;
        lastRefusal = "";
        // Orbit input stays blocked for the whole stroke, and EndStroke restores it.
        LockCamera(true);
    }
    
    /// <summary>One dab at a screen position: raycasts the model and inflates at the hit.
    /// Returns false when nothing was hit.</summary>
    public bool DabAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out var hit,
                Mathf.Infinity, OrientationGizmo.PaintRaycastMask())) return false;
        return InflateAt(hit);
    }
    
    /// <summary>One dab at an explicit hit; starts a stroke if none is running.</summary>
    public bool InflateAt(RaycastHit hit)
    {
        if (hit.collider == null) return false;
        // Callers can use this directly without a press, and the first hit then opens a stroke.
        if (!strokeActive) BeginStroke();
        // Blocked or refused hits return true, so DabAt reports a hit and the press keeps the
        // stroke alive. Only a raycast miss makes the first dab end it.
        if (MeshGhoster.ToolBlockedAt(hit.point, WorldRadius())) return true;
        var filter = hit.collider.GetComponent<MeshFilter>();
        if (filter == null)
        {
            if (hit.collider.GetComponent<SkinnedMeshRenderer>() != null && lastRefusal.Length == 0)
            {
                lastRefusal = "skinned";
                Say("Build Up works on static meshes - this part is skinned (animated), so it is left alone.");
            }
            return true;
        }
        // The first usable filter hit binds the stroke. Hits on other filters are skipped by the
        // check below.
        if (strokeFilter == null)
        {
            strokeFilter = filter;
            // The cached edit is reused only for the same filter and only when TryReuse agrees. A
            // reused edit reports a build time of 0.
            lastReused = cachedEdit != null && cachedEdit.filter == filter && cachedEdit.TryReuse();
            strokeEdit = lastReused ? cachedEdit : new MeshSmoothEdit(filter);
            lastBuildMs = lastReused ? 0f : strokeEdit.buildMs;
            if (!strokeEdit.Valid)
            {
                lastRefusal = strokeEdit.invalidReason;
                Say("Build Up cannot change this part: " + strokeEdit.invalidReason + ".");
                // strokeFilter stays set while strokeEdit is null, so later dabs in this stroke
                // return early without trying to rebuild.
                strokeEdit = null;
                return true;
            }
        }
        if (filter != strokeFilter || strokeEdit == null) return true;
        
        float r = WorldRadius();
        // Front only: points up to a band behind the hit; All: no depth cutoff.
        float cutoff = frontOnly ? hit.distance + r * Mathf.Max(0f, frontBandFraction) : 0f;
        Vector3 viewer = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
        // Per-dab step: a share of the brush radius scaled by the strength, negative when shrinking.
        float frac = r * stepPerDabShare * strength * (strokeShrink ? -1f : 1f);
        float t0 = Time.realtimeSinceStartup;
        // The viewing direction to the hit is passed only in All mode, and it is zero in Front
        // mode.
        Vector3 towardTri = frontOnly || viewCamera == null ? Vector3.zero : hit.point - viewer;
        int moved = strokeEdit.InflateDab(hit.point, r, viewer, cutoff, towardTri,
            r * allDepthRadii, frac, relax, pinBorders);
        // Uploading only after something moved saves a mesh update per empty dab.
        if (moved > 0) strokeEdit.Upload();
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        strokeDabs++;
        strokeMoves += moved;
        lastDabPoint = hit.point;
        lastDabMoved = moved;
        return true;
    }
    
    public void EndStroke()
    {
        if (!strokeActive) return;
        strokeActive = false;
        LockCamera(false);
        
        var edit = strokeEdit;
        strokeEdit = null;
        strokeFilter = null;
        // Keep a valid edit for reuse by the next stroke on the same part.
        if (edit != null && edit.Valid) cachedEdit = edit;
        // Nothing is recorded for an empty stroke. The note appears only if dabs ran and no
        // refusal was already shown.
        if (edit == null || !edit.Valid || edit.MovedCount == 0)
        {
            if (strokeDabs > 0 && lastRefusal.Length == 0)
                Say("Build Up: nothing moved here" + (pinBorders ? " (open edges stay put while Keep Borders is on)." : "."));
            return;
        }
        
        float t0 = Time.realtimeSinceStartup;
        string label = strokeShrink ? "shrink mesh" : "build up mesh";
        // The Smooth tool records the edit as one undo step under this label. Without it the
        // vertices stay moved but nothing is recorded.
        if (smoothTool == null || !smoothTool.CommitEdit(edit, label, "Build Up moved vertices of the model"))
        {
            Say("Build Up: could not record the change (Smooth tool missing).");
            return;
        }
        float recordMs = (Time.realtimeSinceStartup - t0) * 1000f;
        Say((strokeShrink ? "Shrink: " : "Build Up: ") + edit.MovedCount.ToString("N0") +
            " vertex entries moved in " + strokeDabs.ToString() + " dab" + (strokeDabs == 1 ? "" : "s") +
            ". Ctrl+Z undoes the whole stroke.");
        // A diagnostic line of stroke, edit and timing figures, also kept in lastReport.
        lastReport = "part=" + edit.filter.name +
            " shrink=" + strokeShrink +
            " dabs=" + strokeDabs +
            " moves=" + strokeMoves +
            " entries=" + edit.MovedCount +
            " points=" + edit.pointCount +
            " maxMove=" + edit.maxMove.ToString("F5") +
            " radius=" + WorldRadius().ToString("F4") +
            " strength=" + strength.ToString("F2") +
            " relax=" + relax.ToString("F2") +
            " front=" + frontOnly +
            " pinBorders=" + pinBorders +
            " winding=" + edit.windingSign +
            " reused=" + lastReused +
            " buildMs=" + lastBuildMs.ToString("F0") +
            " lastDabMs=" + lastDabMs.ToString("F1") +
            " endMs=" + recordMs.ToString("F0") +
            " [" + smoothTool.lastRefreshTimes + "]";
        Debug.Log("[BuildUp] " + lastReport);
    }
    
    /// <summary>Current brush radius in screen pixels at the last dab.</summary>
    public float ScreenRadiusPx()
    {
        // 16 px is the value used without a camera, and the result never goes below 4 px.
        if (viewCamera == null) return 16f;
        Vector3 c = viewCamera.WorldToScreenPoint(lastDabPoint);
        // Projects the last dab point and a point one radius to the camera's right, so the gap
        // between them is the brush radius on screen.
        Vector3 e = viewCamera.WorldToScreenPoint(lastDabPoint + viewCamera.transform.right * WorldRadius());
        return Mathf.Max(4f, Vector2.Distance(c, e));
    }
    
    private void LockCamera(bool on)
    {
        // Repeated calls with the same state do nothing, so BeginStroke and EndStroke can call
        // this freely.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }
    
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Flips y before converting to panel space, because the panel's y axis runs opposite to
        // the pointer's screen y.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any picked element counts as UI. Elements set to ignore the pointer, like the option
        // strip's row, are not picked.
        return panel.Pick(panelPos) != null;
    }
    
    private void Say(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
