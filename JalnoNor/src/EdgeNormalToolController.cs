using UnityEngine;
using UnityEngine.UIElements;
using JalnoNor.PBR;
using PaintIn3D;
using XDPaint;

/// <summary>
/// Edge Normal - a paint tool that rounds the model's edges into the PBR
/// Normal channel. Holds the tool's settings, saves them between sessions
/// and turns PBR Display on when a stroke lands while it is off.
/// </summary>
public class EdgeNormalToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public AppManager appManager;
    public StatusBarController statusBar;

    /// <summary>
    /// 0 counts every edge as sharp; see SetSharpAngle for the 0-89 range.
    /// </summary>
    public float sharpAngleThresholdDegrees = 0f;

    public bool cornerSumFaces = false;

    /// <summary>
    /// Bumped by every setter that changes what the bevels are built from,
    /// so whatever baked data depends on these settings can tell it is stale.
    /// </summary>
    public int fieldVersion = 0;

    private bool active = false;
    private bool handledDisplayOff = false;

    public EdgeNormalOptionsPanel optionsPanel;

    public const string KeyWidth = "smp.edgenormal.width";
    public const string KeyAngle = "smp.edgenormal.angle";
    public const string KeyConvex = "smp.edgenormal.convex";
    public const string KeyConcave = "smp.edgenormal.concave";
    public const string KeySnap = "smp.edgenormal.snap";
    public const string KeyCorner = "smp.edgenormal.corner";

    /// <summary>Corner blend exponent: 8 at cornerBlend 0 (nearest edge wins), 1 at cornerBlend 1 (edges average).</summary>
    public float CornerPower { get { return Mathf.Lerp(8f, 1f, Mathf.Clamp01(cornerBlend)); } }

    public bool IsActive { get { return active; } }
    public PaintChannel Channel { get { return PaintChannel.Normal; } }

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        LoadPreferences();
    }

    public void SetActive(bool on)
    {
        // Repeated calls with the same state do nothing, so the nudge flag is only reset on a real
        // switch off.
        if (active == on) return;
        active = on;
        if (!on)
        {
            // So the "painting, but PBR Display is OFF" nudge can warn about
            // a brand new stroke instead of staying silent once per session.
            handledDisplayOff = false;
        }
    }

    /// <summary>Called when one of this tool's strokes actually landed.</summary>
    public void NoteDabLanded()
    {
        // Fires at most once per activation; SetActive(false) rearms it.
        if (handledDisplayOff) return;
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;

        // Set before trying to enable display so a failure is reported once, not on every dab.
        handledDisplayOff = true;

        if (!autoEnablePbrDisplay)
        {
            if (statusBar != null)
                statusBar.SetStatus("Edge Normal is painting, but PBR Display is OFF so you cannot see it. Turn on Lighting > BASE MATERIAL > PBR Display.");
            return;
        }

        // A return of 0 means no material was switched and is reported as a failure.
        int materialsChanged = paintEngine.SetSmpPbrDisplay(true);
        if (statusBar == null) return;
        statusBar.SetStatus(materialsChanged > 0
            ? "Turned PBR Display on so you can see the bevels."
            : "Edge Normal paints the normal channel, but PBR Display could not be turned on - check Lighting > BASE MATERIAL.");
    }

    // --- Setters ---
    // Each setter clamps, stores the value, bumps fieldVersion when the
    // bevels change and saves the value to PlayerPrefs.

    /// <summary>How far the rounding reaches from each edge, in world units (0.001 - 0.5).</summary>
    public void SetBevelWidth(float value)
    {
        float clamped = Mathf.Clamp(value, 0.001f, 0.5f);
        // Unchanged values skip the version bump, so dragging a slider without movement does not
        // force a re-bake.
        if (Mathf.Approximately(clamped, bevelWidth)) return;
        bevelWidth = clamped;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyWidth, bevelWidth);
    }

    /// <summary>How sharply two faces must meet before they count as an edge, in degrees (0 - 89).</summary>
    public void SetSharpAngle(float degrees)
    {
        float clamped = Mathf.Clamp(degrees, 0f, 89f);
        if (Mathf.Approximately(clamped, sharpAngleThresholdDegrees)) return;
        sharpAngleThresholdDegrees = clamped;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyAngle, sharpAngleThresholdDegrees);
    }

    /// <summary>Whether convex (outside) edges get rounded.</summary>
    public void SetRoundConvex(bool on)
    {
        if (roundConvexEdges == on) return;
        roundConvexEdges = on;
        fieldVersion++;
        PlayerPrefs.SetInt(KeyConvex, on ? 1 : 0);
    }

    public void SetRoundConcave(bool on)
    {
        if (roundConcaveEdges == on) return;
        roundConcaveEdges = on;
        fieldVersion++;
        PlayerPrefs.SetInt(KeyConcave, on ? 1 : 0);
    }

    /// <summary>How the bevels blend where edges meet, 0 - 1. See CornerPower.</summary>
    public void SetCornerBlend(float value)
    {
        float clamped = Mathf.Clamp01(value);
        if (Mathf.Approximately(clamped, cornerBlend)) return;
        cornerBlend = clamped;
        fieldVersion++;
        PlayerPrefs.SetFloat(KeyCorner, cornerBlend);
    }

    /// <summary>Whether a stroke that starts on the model snaps onto the nearest edge.</summary>
    public void SetSnapToEdge(bool on)
    {
        // Snapping only affects stroke placement, not the baked bevels, so fieldVersion is left
        // alone and no equality check is needed.
        snapToEdge = on;
        PlayerPrefs.SetInt(KeySnap, on ? 1 : 0);
    }

    public void LoadPreferences()
    {
        // Saved values are re-clamped so edited or older prefs outside the setter ranges cannot
        // slip in.
        bevelWidth = Mathf.Clamp(PlayerPrefs.GetFloat(KeyWidth, 0.02f), 0.001f, 0.5f);
        sharpAngleThresholdDegrees = Mathf.Clamp(PlayerPrefs.GetFloat(KeyAngle, 0f), 0f, 89f);
        roundConvexEdges = PlayerPrefs.GetInt(KeyConvex, 1) != 0;
        roundConcaveEdges = PlayerPrefs.GetInt(KeyConcave, 1) != 0;
        snapToEdge = PlayerPrefs.GetInt(KeySnap, 1) != 0;
        cornerBlend = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyCorner, 0.85f));
        // Always bumped, even when nothing changed, so any data baked before the load counts as
        // stale.
        fieldVersion++;
    }

    // --- Geometry ---

    public float bevelWidth = 0.02f;

    public bool roundConvexEdges = true;
    public bool roundConcaveEdges = true;

    // Bake ------------------------------------------------------------

    public float weldEpsilon = 0.0005f;

    public float cornerBlend = 0.85f;

    // Texture fit ------------------------------------------------------

    public int uvPaddingTexels = 4;

    public float brushPlateauFraction = 0.7f;

    public float maxTiltDegrees = 75f;

    // --- Behaviour ---

    public bool autoEnablePbrDisplay = true;

    public bool snapToEdge = true;

    public float snapSearchBrushMultiple = 1f;

    public float maskInnerFraction = 0.75f;
}
