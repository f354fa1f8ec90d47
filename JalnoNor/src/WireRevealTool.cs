using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Wire Reveal — brush over the model to reveal ITS OWN wireframe, surface by surface.</summary>
public class WireRevealTool : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public Camera viewCamera;
    public DecalSettings brushSettings;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public StatusBarController statusBar;
    public WireRevealOptionBar optionBar;
    public WireframeOverlay wireframe;
    public DecimateBrushTool simplifyTool;

    /// <summary>True: a stroke reveals the wire; false: it hides it. Shift flips it for one stroke.</summary>
    public bool revealMode = true;
    public bool frontOnly = true;

    /// <summary>Default on: every surface you brush shows its wireframe from any angle. When off, the wire
    /// shows only while the Wire Reveal or Simplify brush is active. Saved.</summary>
    public bool showAlways = true;
    public const string PrefFrontOnly = "smp.wirereveal.frontonly";
    public const string PrefShowAlways = "smp.wirereveal.showalways";
    public const string PrefColorWire = "smp.wirereveal.colorwire";

    /// <summary>When on, every revealed edge takes the color of its face type (quad / tri / n-gon)
    /// instead of the single line color. Saved.</summary>
    public bool colorWire;

    /// <summary>How far behind the hit point, as a fraction of the brush radius, a front-only dab still reaches.</summary>
    public float frontBandFraction = 0.5f;

    public float dabSpacingFraction = 0.25f;
    public float fallbackRadius = 0.05f;

    /// <summary>Color of the revealed lines; follows the wireframe overlay's line color when there is one.</summary>
    public Color lineColor = new Color(0f, 0f, 0f, 1f);

    /// <summary>While the wireframe overlay is off, revealed wire on an idle part is held, then faded out
    /// over <see cref="fadeOutSeconds"/>, and cleared once <see cref="fadeTotalSeconds"/> have passed.
    /// Brushing keeps it alive.</summary>
    public bool fadeWhenWireframeOff = true;
    public float fadeTotalSeconds = 2.0f;
    public float fadeOutSeconds = 0.6f;
    public float staleCheckSeconds = 0.25f;

    /// <summary>True while the fade is in force for this frame.</summary>
    public bool fadingNow;

    public WireRevealFallingLines falling;
    public bool active;
    public bool strokeActive;
    public bool strokeReveal;
    public int strokeDabs;
    public int strokeChanged;
    public int partsBuilt;
    public int totalRevealedFaces;
    public float lastDabMs;
    public float lastBuildMs;
    public Vector3 lastDabPoint;

    public bool shownNow;
    public int partsRefit;

    readonly Dictionary<int, WireRevealPart> parts = new Dictionary<int, WireRevealPart>();
    public int partsForGeneration = -1;
    Material lineMaterial;
    Vector2 lastDabScreen;
    bool cameraLocked;
    bool subscribed;
    float nextStaleCheck;

    void Awake()
    {
        frontOnly = PlayerPrefs.GetInt(PrefFrontOnly, 1) == 1;
        showAlways = PlayerPrefs.GetInt(PrefShowAlways, 1) == 1;
        colorWire = PlayerPrefs.GetInt(PrefColorWire, 0) == 1;
    }

    public void SetColorWire(bool on)
    {
        colorWire = on;
        PlayerPrefs.SetInt(PrefColorWire, on ? 1 : 0);
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) ApplyColorWireTo(p.Value);
    }

    void ApplyColorWireTo(WireRevealPart part)
    {
        if (wireframe != null)
            part.SetColorByFaceType(colorWire, wireframe.quadColor, wireframe.ngonColor, wireframe.triColor);
        else
            part.SetColorByFaceType(colorWire, part.quadColor, part.ngonColor, part.triColor);
    }

    void Start() { Subscribe(); }

    public void Subscribe()
    {
        if (subscribed || paintEngine == null) return;
        paintEngine.OnPaintReady += ClearAll;
        paintEngine.OnPaintCleared += ClearAll;
        subscribed = true;
    }

    void OnDestroy()
    {
        if (subscribed && paintEngine != null)
        {
            paintEngine.OnPaintReady -= ClearAll;
            paintEngine.OnPaintCleared -= ClearAll;
        }
        if (lineMaterial != null) Destroy(lineMaterial);
    }

    public void SetActive(bool on)
    {
        if (!on) EndStroke();
        active = on;
        if (paintInputBlocker != null) paintInputBlocker.wireRevealActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        ApplyShown();
        if (on)
            Say("Wire Reveal: brush over the model to see its wireframe there. Shift brushes it away again. [ ] sizes the brush. Clear in the top bar wipes it all.");
    }

    public void SetRevealMode(bool reveal) { revealMode = reveal; }

    public void SetFrontOnly(bool on)
    {
        frontOnly = on;
        PlayerPrefs.SetInt(PrefFrontOnly, on ? 1 : 0);
    }

    public void SetShowAlways(bool on)
    {
        showAlways = on;
        PlayerPrefs.SetInt(PrefShowAlways, on ? 1 : 0);
        ApplyShown();
    }

    public void SetLineColor(Color c)
    {
        lineColor = c;
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) p.Value.SetLineColor(c);
        if (lineMaterial == null) return;
        if (lineMaterial.HasProperty("_BaseColor")) lineMaterial.SetColor("_BaseColor", c);
        if (lineMaterial.HasProperty("_Color")) lineMaterial.SetColor("_Color", c);
    }

    public void ClearReveal()
    {
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) p.Value.ClearReveal();
        totalRevealedFaces = 0;
        Say("Wire Reveal: cleared.");
    }

    /// <summary>The model changed (Clear / new flat) — forget every part.</summary>
    public void ClearAll()
    {
        EndStroke();
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) Destroy(p.Value.gameObject);
        parts.Clear();
        partsBuilt = 0;
        totalRevealedFaces = 0;
    }

    public float WorldRadius()
    {
        return brushSettings != null ? brushSettings.radius : fallbackRadius;
    }

    /// <summary>While the fade is in force, fades and then clears the revealed wire of idle parts.</summary>
    void FadeParts()
    {
        bool wireOff = wireframe != null && wireframe.IsEnabled() == false;
        bool simplifyAlpha = simplifyTool == null || simplifyTool.hideWireAfter;
        // The fade runs only when the wireframe overlay exists and is off, the option is on, and
        // the simplify tool (if any) hides its wire afterwards; otherwise every part is held at
        // full alpha.
        fadingNow = fadeWhenWireframeOff && wireOff && simplifyAlpha;
        // Idle means neither this tool nor the simplify tool is active or mid-stroke; while busy,
        // parts are touched so their age restarts from now.
        bool idle = !active && !strokeActive && (simplifyTool == null || (!simplifyTool.strokeActive && !simplifyTool.applying));
        float now = Time.unscaledTime;
        float total = Mathf.Max(0.05f, fadeTotalSeconds);
        // Fade-out is clamped to the total so the hold time below never goes negative. Example:
        // total 2.0 s, fade 0.6 s gives a 1.4 s hold, then alpha falls linearly to 0 at 2.0 s.
        float fadeOut = Mathf.Clamp(fadeOutSeconds, 0.01f, total);
        bool cleared = false;
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
        {
            WireRevealPart part = p.Value;
            if (part == null) continue;
            if (fadingNow == false || part.revealedFaces <= 0) { part.SetAlpha(1f); continue; }
            if (idle == false) { part.Touch(); continue; }
            float age = now - part.lastActivity;
            // Past the total age the reveal is wiped and alpha reset to 1, so a later reveal on
            // this part starts fully visible.
            if (age >= total) { part.ClearReveal(); part.SetAlpha(1f); cleared = true; continue; }
            float holdFor = total - fadeOut;
            part.SetAlpha(age <= holdFor ? 1f : 1f - (age - holdFor) / fadeOut);
        }
        // Only recount after a clear, since fading alone leaves revealed face counts unchanged.
        if (cleared) CountRevealed();
    }

    public bool ShouldShow()
    {
        return active || showAlways || (simplifyTool != null && simplifyTool.active);
    }

    void ApplyShown()
    {
        bool show = ShouldShow();
        shownNow = show;
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) p.Value.SetShown(show);
    }

    void Update()
    {
        // Follow the wireframe overlay's colour, so one control changes all the lines together.
        if (wireframe != null && wireframe.lineColor != lineColor)
            SetLineColor(wireframe.lineColor);
        // Visibility is pushed to parts only when the wanted state changes, not every frame.
        if (parts.Count > 0 && ShouldShow() != shownNow) ApplyShown();

        // A part's own mesh can change while it is shown (simplify dirties it) — refit the stale ones
        // on a timer, not per stroke, so "show always" stays cheap.
        if (parts.Count > 0 && Time.unscaledTime >= nextStaleCheck)
        {
            nextStaleCheck = Time.unscaledTime + Mathf.Max(0.05f, staleCheckSeconds);
            RefitStaleParts();
        }
        if (parts.Count > 0) FadeParts();
        if (!active) return;

        // Dormant tools or a state without a paintable model end any running stroke so the camera
        // lock is released.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { EndStroke(); return; }
        if (appManager == null || (appManager.currentState != AppManager.AppState.Painting
            && (appManager.currentState != AppManager.AppState.Viewing || appManager.modelImporter == null || appManager.modelImporter.currentModel == null))) { EndStroke(); return; }
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        if (PointerInput.HasDevice() == false) return;
        Vector2 screen = PointerInput.Position();

        bool navigating = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // A stroke starts only on a fresh press that is not over navigation, the orbit camera's
        // magic area, or UI.
        if (PointerInput.WasPressedThisFrame())
        {
            if (navigating) return;
            if (orbitCamera != null && orbitCamera.IsInMagicArea(screen)) return;
            if (IsPointerOverUI(screen)) return;
            BeginStroke();
            // A press that misses the model ends the stroke at once, unlocking the camera.
            if (DabAt(screen) == false) { EndStroke(); return; }
            lastDabScreen = screen;
            return;
        }

        if (strokeActive == false) return;
        if (PointerInput.IsPressed())
        {
            // Starting to navigate mid-stroke ends the stroke rather than pausing it.
            if (navigating) { EndStroke(); return; }
            // Dab spacing scales with the on-screen brush size, with a floor of 3 px. Example: a
            // 40 px radius at 0.25 gives one dab every 10 px of pointer travel.
            float spacing = Mathf.Max(3f, ScreenRadiusPx() * Mathf.Max(0.05f, dabSpacingFraction));
            if (Vector2.Distance(screen, lastDabScreen) >= spacing)
            {
                DabAt(screen);
                lastDabScreen = screen;
            }
        }
        else
            EndStroke();
    }

    void OnDisable() { EndStroke(); }

    void BeginStroke()
    {
        strokeActive = true;
        // Shift inverts the mode for this stroke only; the choice is fixed until the stroke ends.
        strokeReveal = PointerInput.ShiftHeld() ? !revealMode : revealMode;
        strokeDabs = 0;
        strokeChanged = 0;
        LockCamera(true);
    }

    void EndStroke()
    {
        // Even with no stroke, the camera is unlocked, so EndStroke is always safe to call.
        if (strokeActive == false) { LockCamera(false); return; }
        strokeActive = false;
        LockCamera(false);
        CountRevealed();
        if (strokeChanged > 0)
            Say("Wire Reveal: " + (strokeReveal ? "showing " : "hid some; showing ") + totalRevealedFaces.ToString("N0") + " faces' wire.");
    }

    public bool DabAt(Vector2 screenPos)
    {
        if (viewCamera == null) return false;
        int mask = OrientationGizmo.PaintRaycastMask();
        if (Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit, Mathf.Infinity, mask) == false) return false;
        DabAtWorld(hit.point, hit.distance);
        return true;
    }

    public int DabAtWorld(Vector3 center, float hitDistance)
    {
        // Calls from outside a pointer stroke open one implicitly, using the current mode and
        // Shift state.
        if (strokeActive == false) BeginStroke();
        float t0 = Time.realtimeSinceStartup;
        float r = WorldRadius();
        int changed = DabCore(center, hitDistance, r, strokeReveal, frontOnly);
        strokeDabs++;
        strokeChanged += changed;
        lastDabPoint = center;
        lastDabMs = (Time.realtimeSinceStartup - t0) * 1000f;
        return changed;
    }

    /// <summary>Reveals around a point without a stroke. <paramref name="frontOnlyReach"/> limits the reach to
    /// what lies near the hit surface. The changes are counted straight into the running total.</summary>
    public int RevealAround(Vector3 center, float hitDistance, float radius, bool frontOnlyReach)
    {
        // Always reveals; the result is added to the total directly because no EndStroke will
        // recount it.
        int n = DabCore(center, hitDistance, radius, true, frontOnlyReach);
        if (n > 0) totalRevealedFaces += n;
        return n;
    }

    /// <summary>Builds (or refits) and shows the parts whose surfaces overlap a point, without changing
    /// what is revealed. Returns how many overlapped surfaces now have a part.</summary>
    public int WarmAround(Vector3 center, float radius)
    {
        ModelSurfaceList surfaces = ModelSurfaceList.Get(gameObject);
        if (surfaces == null) return 0;
        CheckModelChanged(surfaces);
        surfaces.Refresh();
        Bounds bounds = new Bounds(center, Vector3.one * (2f * radius));
        int warmed = 0;
        for (int i = 0; i < surfaces.owners.Count; i++)
        {
            GameObject owner = surfaces.owners[i];
            if (owner == null || owner.activeInHierarchy == false) continue;
            Renderer rend = owner.GetComponent<Renderer>();
            if (rend == null || rend.enabled == false || rend.bounds.Intersects(bounds) == false) continue;
            if (PartFor(i, owner, surfaces.submeshes[i]) != null) warmed++;   // builds + shows the part
        }
        return warmed;
    }

    int DabCore(Vector3 center, float hitDistance, float r, bool reveal, bool front)
    {
        Vector3 viewDir = viewCamera != null ? viewCamera.transform.position : Vector3.zero;
        // Front-only dabs reach no further from the camera than the hit distance plus a band of
        // frontBandFraction times the radius. Example: hit at 3.0, radius 0.1, fraction 0.5 gives
        // 3.05.
        float maxDist = front ? hitDistance + r * Mathf.Max(0f, frontBandFraction) : float.MaxValue;
        // A cube of side 2r around the point is the coarse test for which surfaces a dab can
        // touch.
        Bounds box = new Bounds(center, Vector3.one * (2f * r));
        int changed = 0;
        ModelSurfaceList surfaces = ModelSurfaceList.Get(gameObject);
        if (surfaces == null) return 0;
        CheckModelChanged(surfaces);
        surfaces.Refresh();
        for (int i = 0; i < surfaces.owners.Count; i++)
        {
            GameObject owner = surfaces.owners[i];
            if (owner == null || owner.activeInHierarchy == false) continue;
            Renderer rend = owner.GetComponent<Renderer>();
            if (rend == null || rend.enabled == false || rend.bounds.Intersects(box) == false) continue;
            WireRevealPart part = PartFor(i, owner, surfaces.submeshes[i]);
            if (part == null) continue;
            changed += part.Dab(center, r, reveal, front, viewDir, maxDist);
        }
        return changed;
    }

    void CheckModelChanged(ModelSurfaceList surfaces)
    {
        // Runs once per model generation; parts are dropped only when they exist and the model has
        // no paint.
        if (surfaces.modelGeneration == partsForGeneration) return;
        partsForGeneration = surfaces.modelGeneration;
        if (parts.Count > 0 && surfaces.NoPaint()) ClearAll();
    }

    /// <summary>Returns the reveal part for a surface, building it on first use and refitting it when
    /// its mesh has changed. Null for meshes that are not triangle meshes.</summary>
    public WireRevealPart PartFor(int positional, GameObject owner, int submesh)
    {
        Mesh source = ModelSurfaceList.PosedMeshOf(owner);
        if (source == null) return null;
        // An out-of-range submesh index falls back to submesh 0.
        int sm = submesh >= 0 && submesh < source.subMeshCount ? submesh : 0;
        if (source.GetTopology(sm) != MeshTopology.Triangles) return null;
        // Parts are keyed by the surface's position in the list; if a different owner now sits
        // there, the old part is destroyed and rebuilt.
        if (parts.TryGetValue(positional, out WireRevealPart built))
        {
            if (built != null && built.owner == owner)
            {
                if (built.IsStale(source)) { built.Refit(source); partsRefit++; }
                return built;
            }
            if (built != null) Destroy(built.gameObject);
            parts.Remove(positional);
        }
        // Index count is divided as a long to avoid overflow on very large meshes before narrowing
        // to int.
        int triangles = (int)(source.GetIndexCount(sm) / 3L);
        if (triangles <= 0) return null;
        if (triangles > 200000)
            Say("Wire Reveal: reading " + triangles.ToString("N0") + " triangles of this part (once)...");

        GameObject go = new GameObject("WireReveal");
        // Parented to the owner with local transform kept, so the lines follow the owner's
        // movement.
        go.transform.SetParent(owner.transform, false);
        built = go.AddComponent<WireRevealPart>();
        built.falling = falling;
        built.fallColor = lineColor;
        built.SetLineColor(lineColor);
        built.Build(owner, source, sm, positional, GetLineMaterial());
        // Every new part takes the current per-face-type coloring.
        ApplyColorWireTo(built);
        built.SetShown(ShouldShow());
        parts[positional] = built;
        partsBuilt = parts.Count;
        lastBuildMs = built.buildMs;
        Debug.Log("[WireReveal] part " + positional + " '" + owner.name + "': " + built.faceCount
            + " faces (" + (built.usesPolygons ? "polygons" : "triangles") + "), read in " + built.buildMs.ToString("F1") + " ms");
        return built;
    }

    /// <summary>Refit the parts whose mesh changed under them (simplify / degrease / deflip), so the
    /// always-on reveal keeps showing the CURRENT silhouette.</summary>
    void RefitStaleParts()
    {
        // Refitting mid-stroke would replace a part's faces while dabs are still landing on them.
        if (strokeActive) return;                     // never refit mid-stroke
        RefitParts(false);
    }

    /// <summary>Refit every part; with <paramref name="force"/> also those whose mesh does not look changed.</summary>
    public void RefitNow(bool force)
    {
        RefitParts(force);
    }

    /// <summary>Refit just the part(s) whose source mesh is <paramref name="mesh"/>.</summary>
    public void RefitMeshNow(Mesh mesh, bool force)
    {
        RefitMeshNow(mesh, force, null);
    }

    /// <summary>Refit just the part(s) whose source mesh is <paramref name="mesh"/>.</summary>
    /// <param name="newCorners">Optional corners to mark on those parts before they refit; when given,
    /// the refit is forced.</param>
    public void RefitMeshNow(Mesh mesh, bool force, List<int> newCorners)
    {
        if (mesh == null) return;
        // Corners are marked before the refit so the refit can take them into account.
        if (newCorners != null && newCorners.Count > 0)
        {
            foreach (KeyValuePair<int, WireRevealPart> p in parts)
                if (p.Value != null && p.Value.source == mesh) p.Value.MarkCorners(newCorners);
            force = true;                                 // those parts' meshes ARE stale — refit now
        }
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
        {
            WireRevealPart part = p.Value;
            if (part == null || part.source != mesh) continue;
            // The falling-line color is refreshed before refit, so lines dropped by the refit use
            // the current line color.
            if (force || part.IsStale(mesh)) { part.fallColor = lineColor; part.Refit(mesh); partsRefit++; }
        }
        CountRevealed();
    }

    void RefitParts(bool force)
    {
        List<int> dead = null;
        ModelSurfaceList surfaces = ModelSurfaceList.Get(gameObject);
        if (surfaces != null) { CheckModelChanged(surfaces); surfaces.Refresh(); }
        List<GameObject> livingOwners = surfaces != null ? surfaces.owners : null;
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
        {
            WireRevealPart part = p.Value;
            // A part is dropped when its slot no longer exists or now holds a different owner.
            bool gone = part == null || livingOwners == null || p.Key >= livingOwners.Count
                || livingOwners[p.Key] == null || livingOwners[p.Key] != part.owner;
            Mesh source = gone ? null : ModelSurfaceList.PosedMeshOf(livingOwners[p.Key]);
            if (gone == false && source == null) gone = true;  // no readable mesh any more: drop the part
            if (gone)
            {
                if (dead == null) dead = new List<int>();
                dead.Add(p.Key);
                continue;
            }
            if (force || part.IsStale(source)) { part.fallColor = lineColor; part.Refit(source); partsRefit++; }
        }
        // Removal is deferred until after the loop because the dictionary cannot change while it
        // is enumerated.
        if (dead != null)
        {
            for (int i = 0; i < dead.Count; i++)
            {
                WireRevealPart gone = parts[dead[i]];
                if (gone != null) Destroy(gone.gameObject);
                parts.Remove(dead[i]);
            }
            partsBuilt = parts.Count;
        }
        CountRevealed();
    }

    void CountRevealed()
    {
        int n = 0;
        foreach (KeyValuePair<int, WireRevealPart> p in parts)
            if (p.Value != null) n += p.Value.revealedFaces;
        totalRevealedFaces = n;
    }

    Material GetLineMaterial()
    {
        if (lineMaterial != null) return lineMaterial;
        // Shaders are tried in order, from the URP unlit shader to built-in fallbacks.
        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        if (sh == null) sh = Shader.Find("Unlit/Color");
        if (sh == null) sh = Shader.Find("Sprites/Default");
        lineMaterial = new Material(sh);
        lineMaterial.name = "WireRevealLines";
        // Render queue 3000 is the transparent queue, so the lines draw after opaque geometry.
        lineMaterial.renderQueue = 3000;
        SetLineColor(lineColor);
        return lineMaterial;
    }

    public float ScreenRadiusPx()
    {
        if (viewCamera == null) return 16f;
        Vector3 a = viewCamera.WorldToScreenPoint(lastDabPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(lastDabPoint + viewCamera.transform.right * WorldRadius());
        // Projects one world radius along the camera's right axis at the last dab point to get
        // pixels, with a floor of 4 px.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    void Say(string msg) { if (statusBar != null) statusBar.SetStatus(msg); }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit panels have y pointing down, so the screen y is flipped before mapping.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }
}
