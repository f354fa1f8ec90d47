using System;
using System.Collections.Generic;
using UnityEngine;

// This is the terrain's real-world SIZE: how many metres wide and long the ground is. The roads
// read the same number (design.terrainSizeMeters), and the readouts turn it into point spacing
// and relief.
//
// Resizing is not drawing, and three situations need three honest answers.
//
//   Same proportions, no terrain yet: the meters are kept, and the next New Terrain is built at
//   that size.
//
//   Same proportions, terrain built: RESCALE. Hills keep their height on "Keep hill heights" by
//   resizing the Height knob, and every point of the road plan is scaled by the same factor in
//   ONE pass (TerrainRoadNetwork.ScalePlan).
//
//   Different proportions: the ground itself has to change. The owner is asked to confirm (a
//   second press), then the terrain is REBUILT at the new size and the heights are resampled
//   onto the new grid, either stretched ("Stretch fills") or held at the center ("Extend
//   keeps"). Paint and undo do not survive that, and the owner is told before it happens.

public class TerrainBuilderSize : MonoBehaviour
{
    public const int ResizeStretch = 0;
    public const int ResizeExtend = 1;

    public TerrainBuilderTool tool;
    public TerrainBuilderField field;
    public TerrainBuilderMesh terrainMesh;
    public TerrainRoadNetwork roadNetwork;

    // Hold the hills' heights across a rescale.
    public bool keepHillHeights;

    // Rebuild at the new proportions: 0 = stretch the whole old image over the new outline,
    // 1 = keep the ground at its real size, centered, new edges filled or cut off.
    public int resizeMode = ResizeStretch;

    // Show the size figure beside the ground. On by default.
    public bool showFigure = true;

    // Size bounds: 0.001 m = 1 mm, 500,000 m = 500 km.
    public float minMeters = 0.001f;
    public float maxMeters = 500000f;
    // The long side may be at most this many times the short side (see Clamp).
    public float maxAspect = 8f;

    public float widthMeters = 500f;
    public float lengthMeters = 500f;
    public bool lockProportions = true;

    // Resizing a terrain to new proportions is armed before it is done, because a rebuild there
    // throws away paint and undo history.
    public float confirmWindow = 30f;
    private float confirmUntil = -1f;
    private float confirmW = -1f;
    private float confirmL = -1f;

    public bool showOverlay;
    public int rescales;
    public int rebuilds;
    // The Height knob value last asked for, before the knob's own clamp.
    public float lastHeightKnobWanted;

    public string lastStatus = "";

    private const string KeyW = "smp.terrain.size.w";
    private const string KeyL = "smp.terrain.size.l";
    private const string KeyLock = "smp.terrain.size.lock";
    private const string KeyKeep = "smp.terrain.size.keephills";
    private const string KeyMode = "smp.terrain.size.mode";
    private const string KeyOverlay = "smp.terrain.size.overlay";
    private const string KeyFigure = "smp.terrain.size.figure";
    public bool OverlayVisible() { return showOverlay; }

    public event Action OnChanged;

    // The road network saves its own design (terrainSizeMeters): adopt the plan's size only when
    // there is no size of our own, so a fresh terrain starts at the size the saved plan was
    // authored for.
    void Awake() { LoadOptions(); }

    void Start()
    {
        // Falls back to the road plan's size only when no width was ever saved. The plan holds a
        // single number, so the ground starts square.
        if (!PlayerPrefs.HasKey(KeyW)
            && roadNetwork != null && roadNetwork.design != null)
        {
            widthMeters = Mathf.Clamp(roadNetwork.design.terrainSizeMeters, minMeters, maxMeters);
            lengthMeters = widthMeters;
        }
        // Roads read the long side in metres, so every change in size is pushed to them.
        PushToRoads();
    }

    public void LoadOptions()
    {
        widthMeters = Mathf.Clamp(PlayerPrefs.GetFloat(KeyW, widthMeters), minMeters, maxMeters);
        lengthMeters = Mathf.Clamp(PlayerPrefs.GetFloat(KeyL, lengthMeters), minMeters, maxMeters);
        lockProportions = PlayerPrefs.GetInt(KeyLock, lockProportions ? 1 : 0) != 0;
        keepHillHeights = PlayerPrefs.GetInt(KeyKeep, keepHillHeights ? 1 : 0) != 0;
        // A stored mode outside the two known values is clamped back into range.
        resizeMode = Mathf.Clamp(PlayerPrefs.GetInt(KeyMode, resizeMode), ResizeStretch, ResizeExtend);
        showFigure = PlayerPrefs.GetInt(KeyFigure, showFigure ? 1 : 0) != 0;
    }

    public void SaveOptions()
    {
        PlayerPrefs.SetFloat(KeyW, widthMeters);
        PlayerPrefs.SetFloat(KeyL, lengthMeters);
        PlayerPrefs.SetInt(KeyLock, lockProportions ? 1 : 0);
        PlayerPrefs.SetInt(KeyKeep, keepHillHeights ? 1 : 0);
        PlayerPrefs.SetInt(KeyMode, resizeMode);
        // The overlay flag is saved here but LoadOptions does not read it back.
        PlayerPrefs.SetInt(KeyOverlay, showOverlay ? 1 : 0);
        PlayerPrefs.SetInt(KeyFigure, showFigure ? 1 : 0);
    }

    // Saves the options and tells the listeners.
    public void Changed()
    {
        SaveOptions();
        if (OnChanged != null) OnChanged();
    }

    // ---------------------------------------------------------- reads

    public bool HasTerrain()
    {
        return terrainMesh != null && terrainMesh.IsAttached()
            && field != null && field.HasField();
    }

    // The meters of the ground's longer side.
    public float LongMeters()
    {
        return Mathf.Max(widthMeters, lengthMeters);
    }

    public float ShortMeters()
    {
        return Mathf.Min(widthMeters, lengthMeters);
    }

    public float AreaSqMeters()
    {
        return widthMeters * lengthMeters;
    }

    // Meters per world unit along the ground.
    public float MetersPerWorldUnit()
    {
        return HasTerrain()
            ? LongMeters() / Mathf.Max(1e-9f, terrainMesh.WorldPerLocalXY())
            : 0f;
    }

    // Meters per local unit of the height field.
    public float MetersPerLocalZ()
    {
        return HasTerrain()
            ? LongMeters() * terrainMesh.WorldPerLocalZ() / Mathf.Max(1e-9f, terrainMesh.WorldPerLocalXY())
            : 0f;
    }

    // The vertical relief of the ground, in meters, from the height extents alone.
    public float ReliefMeters()
    {
        return HasTerrain()
            ? Mathf.Max(0f, field.maxHeight - field.minHeight) * MetersPerLocalZ()
            : 0f;
    }

    // One grid cell, in meters: the density the whole work is actually drawn at.
    public float PointSpacingMeters()
    {
        // CellX appears to be a fraction of the long side, so multiplying by the long side gives
        // metres.
        if (HasTerrain()) return field.CellX() * LongMeters();
        int gw, gh;
        GridFor(tool != null ? TerrainBuilderTool.ClampResolution(tool.resolution) : 512,
            widthMeters, lengthMeters, out gw, out gh);
        // Without a terrain this divides the width by its own point count, which matches the
        // long-side spacing because GridFor rounds the short side to the same spacing.
        return widthMeters / Mathf.Max(1, gw - 1);
    }

    // The rectangle of grid points a new terrain is built over: the long side holds
    // res points, the short side keeps the same spacing (never fewer than 2).
    public static void GridFor(int res, float w, float l, out int gw, out int gh)
    {
        int n = Mathf.Max(2, res);
        if (w >= l)
        {
            gw = n;
            // The short side keeps the long side's spacing, rounded. With res 512 and 500 x 300 m,
            // gh = round(512 * 0.6) = 307.
            gh = Mathf.Max(2, Mathf.RoundToInt(n * l / Mathf.Max(1e-9f, w)));
        }
        else
        {
            gh = n;
            gw = Mathf.Max(2, Mathf.RoundToInt(n * w / Mathf.Max(1e-9f, l)));
        }
    }

    public void GridForCurrent(int res, out int gw, out int gh)
    {
        GridFor(res, widthMeters, lengthMeters, out gw, out gh);
    }

    // "500 m x 300 m".
    public string SizeText()
    {
        return SizeText(widthMeters, lengthMeters);
    }

    public static string SizeText(float w, float l)
    {
        return UnitDisplay.FormatSpanMeters(w) + " x " + UnitDisplay.FormatSpanMeters(l);
    }

    // ---------------------------------------------------------- planning

    // Keeps both sides within the bounds and the proportions within maxAspect.
    public void Clamp(ref float w, ref float l)
    {
        w = Mathf.Clamp(w, minMeters, maxMeters);
        l = Mathf.Clamp(l, minMeters, maxMeters);
        // The aspect is kept at 1.01 or more, so a maxAspect at or below 1 cannot force both sides
        // to squeeze each other. Only the short side is raised. For example, 8000 x 100 with
        // aspect 8 becomes 8000 x 1000, which can go over maxMeters by up to the aspect.
        float a = Mathf.Max(1.01f, maxAspect);
        // Checked one after the other: w has already been clamped, so only one of the two fixes
        // can apply.
        if (w > l * a) l = w / a;
        if (l > w * a) w = l / a;
    }

    // Same proportions: the ground image stretches without distortion, so every point of the grid
    // is still at the same fraction of the ground.
    public bool SameShape(float w, float l)
    {
        float r0 = widthMeters / Mathf.Max(1e-9f, lengthMeters);
        if (HasTerrain()) r0 = field.sizeX / Mathf.Max(1e-9f, field.sizeY);
        // Shapes count as the same when the width-to-length ratios differ by less than 0.5%. Once
        // a terrain exists, the field's own proportions are the reference, not the stored metres.
        return Mathf.Abs(w / Mathf.Max(1e-9f, l) / r0 - 1f) < 0.005f;
    }

    public bool IsArmed(float w, float l)
    {
        Clamp(ref w, ref l);
        // Armed only while the window is open and the size matches the armed one to within one
        // part in a million, so changing the size between presses asks for confirmation again.
        if (Time.unscaledTime > confirmUntil) return false;
        return Mathf.Abs(w - confirmW) < 1e-6f * Mathf.Max(1f, w)
            && Mathf.Abs(l - confirmL) < 1e-6f * Mathf.Max(1f, l);
    }

    // 0 nothing, 1 rescale, 2 rebuild.
    public int PlanAction(float w, float l)
    {
        Clamp(ref w, ref l);
        // Compared as ratios, so a 1e-4 change counts as nothing at every scale, from 1 mm up to
        // 500 km.
        bool same = Mathf.Abs(w / widthMeters - 1f) < 1e-4f
            && Mathf.Abs(l / lengthMeters - 1f) < 1e-4f;
        if (same) return 0;
        // With no terrain, even a new proportion only stores the metres, because there is nothing
        // to rebuild yet.
        if (!HasTerrain()) return 1;
        if (!SameShape(w, l)) return 2;
        return 1;
    }

    // What the Apply button will do, said before it is pressed.
    public string ActionSentence(float w, float l)
    {
        Clamp(ref w, ref l);
        int a = PlanAction(w, l);
        string sz = SizeText(w, l);
        if (a == 0) return "This is the terrain's size now.";
        if (!HasTerrain())
        {
            return "Sets the size to " + sz + ". The next New Terrain is built at it.";
        }
        if (a == 1)
        {
            string k = keepHillHeights
                ? " Hills keep their height (the Height knob turns to hold them)."
                : " Hills grow or shrink with it.";
            return "Rescales to " + sz + ". Nothing moves on screen; the grid, readouts, roads and"
                + " export use the new size." + k;
        }
        string m = resizeMode == ResizeExtend
            ? "the ground keeps its real size, centered; new edges carry the edge height out, or"
              + " are cut off"
            : "the shape is stretched to the new outline";
        return "REBUILDS the terrain at " + sz + " (new proportions): " + m + ". Paint, roads and"
            + " undo history are cleared. "
            + (IsArmed(w, l) ? "Press Rebuild Terrain to go ahead." : "Press Rebuild Terrain twice.");
    }

    // Returns true when something was done.
    public bool Apply(float w, float l, bool confirmed)
    {
        Clamp(ref w, ref l);
        int a = PlanAction(w, l);
        if (a == 0) { Say("Terrain: already " + SizeText() + "."); return false; }
        if (a == 1) return Rescale(w, l);

        bool armed = IsArmed(w, l);
        // The first press for a new proportion only arms it for confirmWindow seconds of unscaled
        // time, so a paused game does not stop the timer. A second press with the same clamped
        // size, or an explicit confirmed call, goes ahead.
        if (!confirmed && !armed)
        {
            confirmUntil = Time.unscaledTime + confirmWindow;
            confirmW = w;
            confirmL = l;
            Say("Terrain: " + SizeText(w, l) + " has new proportions, so the terrain is REBUILT"
                + " - paint, roads and undo history are cleared. Press Rebuild Terrain to go ahead.");
            return false;
        }
        // The arm is cleared before the rebuild, so a later press for the same size has to be
        // confirmed again.
        confirmUntil = -1f; confirmW = -1f; confirmL = -1f;
        return Rebuild(w, l);
    }

    public void SetSizeForNewTerrain(float w, float l)
    {
        Clamp(ref w, ref l);
        widthMeters = w;
        lengthMeters = l;
        PushToRoads();
        Changed();
    }

    // ---------------------------------------------------------- rescale (same proportions)

    private bool Rescale(float w, float l)
    {
        float oldLong = LongMeters();
        widthMeters = w;
        lengthMeters = l;
        // f compares the long sides only. The shape is unchanged, so both sides grow by the same
        // factor; 500 to 750 gives f = 1.5.
        float f = LongMeters() / Mathf.Max(1e-9f, oldLong);
        ++rescales;

        string holdNote = "";
        if (HasTerrain())
        {
            // The whole plan is scaled once, with its own factor.
            if (roadNetwork != null && roadNetwork.HasRoads()) roadNetwork.ScalePlan(f);

            // Hills keep their height: the stored hill shape is untouched by a resize, so the
            // Height knob is divided by the same factor the size grew by.
            // Clamping to the knob's range is said, not hidden: "Relief" reads back what you
            // actually got.
            if (keepHillHeights && tool != null && !Mathf.Approximately(f, 1f))
            {
                // Dividing the knob by f undoes the height growth from a larger ground. With
                // Height 1 and f = 2 the knob asks for 0.5x. The knob may clamp this, and the
                // check below reports that.
                float wanted = tool.heightScale / f;
                lastHeightKnobWanted = wanted;
                tool.SetHeightScale(wanted);
                // The bar's clamp and normalisation belong to the bar: discard the displayed
                // text and adopt the value, or the next sync writes the old number back.
                if (tool.optionBar != null) tool.optionBar.SyncFromTool();
                // A gap of more than 0.1% between the asked and the applied knob value means the
                // knob's range clamped it, so the note reports the relief actually reached instead
                // of claiming success.
                if (Mathf.Abs(tool.heightScale - wanted) > wanted * 0.001f)
                    holdNote = " The Height knob stops at " + tool.heightScale.ToString("0.##")
                        + "x, so hills could only partly keep their height: relief is "
                        + UnitDisplay.FormatSpanMeters(ReliefMeters()) + ".";
                else
                    holdNote = " Hills kept their height (Height "
                        + tool.heightScale.ToString("0.##") + "x).";
            }
        }

        PushToRoads();
        // Roads are saved and rebuilt after PushToRoads, so they use the new terrain size.
        if (roadNetwork != null && roadNetwork.HasRoads())
        {
            roadNetwork.SaveSettings();
            roadNetwork.RequestRebuild(true);
        }
        Changed();

        if (HasTerrain())
        {
            Say("Terrain: now " + SizeText() + ", a grid point every "
                + UnitDisplay.FormatSpanMeters(PointSpacingMeters()) + "." + holdNote);
        }
        else
        {
            Say("Terrain: size set to " + SizeText() + ". The next New Terrain is built at it.");
        }
        return true;
    }

    // ---------------------------------------------------------- rebuild (new proportions)

    private bool Rebuild(float w, float l)
    {
        // The TOOL rebuilds the terrain (TerrainBuilderTool.RebuildWithHeights).
        if (tool == null || !HasTerrain()) return false;
        float oldW = widthMeters;
        float oldL = lengthMeters;
        float oldLong = LongMeters();
        int ow = field.w, oh = field.h;
        // The copy is taken before anything changes, because the rebuild replaces the field that
        // is sampled from.
        float[] old = field.Copy();
        if (old == null) return false;

        int gw, gh;
        GridFor(TerrainBuilderTool.ClampResolution(tool.resolution), w, l, out gw, out gh);
        float newLong = Mathf.Max(w, l);
        float[] heights = new float[gw * gh];
        float ratio = oldLong / Mathf.Max(1e-9f, newLong);
        bool extend = resizeMode == ResizeExtend;
        // Keeping the real hill height on a bigger or smaller ground scales the stored heights by
        // the ratio of the long sides; so does keeping the ground at its real size.
        float squeeze = extend || keepHillHeights ? ratio : 1f;
        float limit = field.heightLimit;

        for (int r = 0; r < gh; ++r)
        {
            float v = (float)r / Mathf.Max(1, gh - 1);
            // Extend mode maps the new row onto the old ground at its real scale around the
            // center. With an old length of 300 m and a new one of 600 m, v = 0 gives ny = 0.5 -
            // 0.5 * 2 = -0.5, which is clamped to 0, so the edge height is carried outward.
            float ny = extend ? 0.5f + (v - 0.5f) * l / Mathf.Max(1e-9f, oldL) : v;
            ny = Mathf.Clamp01(ny);
            for (int c = 0; c < gw; ++c)
            {
                float u = (float)c / Mathf.Max(1, gw - 1);
                float nx = extend ? 0.5f + (u - 0.5f) * w / Mathf.Max(1e-9f, oldW) : u;
                nx = Mathf.Clamp01(nx);
                // Heights are read bilinearly from the old grid at the same fraction of the
                // ground, then multiplied by squeeze and clamped to the field's height limit, so a
                // big shrink ratio cannot push a point past what the field can hold.
                float o = SampleArray(old, ow, oh, nx * (ow - 1), ny * (oh - 1)) * squeeze;
                heights[r * gw + c] = Mathf.Clamp(o, -limit, limit);
            }
        }

        widthMeters = w;
        lengthMeters = l;
        // The size is committed and saved before the tool rebuilds, so the new terrain and the
        // roads see the new metres. If RebuildWithHeights fails, the metres stay changed.
        PushToRoads();
        Changed();
        ++rebuilds;
        bool done = tool.RebuildWithHeights(heights, gw, gh);
        if (done)
        {
            Say("Terrain: rebuilding at " + SizeText() + " (" + gw + " x " + gh
                + " points)...");
        }
        return done;
    }

    private static float SampleArray(float[] a, int w, int h, float gx, float gy)
    {
        gx = Mathf.Clamp(gx, 0f, w - 1);
        gy = Mathf.Clamp(gy, 0f, h - 1);
        // Clamping the base index to w - 2 keeps i + 1 and i + w + 1 inside the array on the last
        // column or row; fx then reaches 1 and the sample lands exactly on the edge point. This
        // needs w and h of at least 2.
        int x0 = Mathf.Min(w - 2, Mathf.FloorToInt(gx));
        int y0 = Mathf.Min(h - 2, Mathf.FloorToInt(gy));
        x0 = Mathf.Max(0, x0);
        y0 = Mathf.Max(0, y0);
        float fx = gx - x0;
        float fy = gy - y0;
        int i = y0 * w + x0;
        float a00 = a[i], a10 = a[i + 1], a01 = a[i + w], a11 = a[i + w + 1];
        float r0 = a00 + (a10 - a00) * fx;
        float r1 = a01 + (a11 - a01) * fx;
        return r0 + (r1 - r0) * fy;
    }

    // ---------------------------------------------------------- external facts

    // The terrain's own shape (a heightmap import, or an adopted terrain) wins over a proposal
    // that was never Applied: the displayed size has to be the size that is.
    public void AdoptTerrainShape()
    {
        if (!HasTerrain()) return;
        // With the same shape, only the roads are updated; the metres and saved options stay as
        // they are.
        if (SameShape(widthMeters, lengthMeters)) { PushToRoads(); return; }
        float L = LongMeters();
        // sizeX and sizeY are read as fractions of the long side, so the long side in metres is
        // kept and the short side follows the terrain's own proportions.
        widthMeters = field.sizeX * L;
        lengthMeters = field.sizeY * L;
        PushToRoads();
        Changed();
    }

    // Sets the Height knob so that the ground's relief becomes the given meters.
    // Returns false when there is no terrain or the ground is flat: said, the caller keeps
    // the old reading.
    public bool SetReliefMeters(float meters)
    {
        if (tool == null || !HasTerrain())
        {
            Say("Terrain: no terrain loaded - press New Terrain first.");
            return false;
        }
        float cur = ReliefMeters();
        // Relief counts as flat when it is below one part in a million of the long side, so the
        // division below never uses a near-zero current relief.
        if (cur < 1e-6f * Mathf.Max(1f, LongMeters()))
        {
            Say("Terrain: the ground is flat, so there is no relief to set."
                + " Sculpt or import a heightmap first.");
            return false;
        }
        // The knob scales relief linearly. At 1x with 20 m of relief, asking for 40 m sets the
        // knob to 2x.
        float wanted = tool.heightScale * meters / cur;
        lastHeightKnobWanted = wanted;
        tool.SetHeightScale(wanted);
        if (tool.optionBar != null) tool.optionBar.SyncFromTool();
        Changed();
        if (Mathf.Abs(tool.heightScale - wanted) > wanted * 0.001f)
        {
            Say("Terrain: the Height knob stops at " + tool.heightScale.ToString("0.##")
                + "x; relief is " + UnitDisplay.FormatSpanMeters(ReliefMeters())
                + ". Raise or Lower the ground for the rest.");
        }
        else
        {
            Say("Terrain: relief is " + UnitDisplay.FormatSpanMeters(ReliefMeters())
                + " (Height " + tool.heightScale.ToString("0.##") + "x).");
        }
        return true;
    }

    public void PushToRoads()
    {
        if (roadNetwork != null && roadNetwork.design != null)
            roadNetwork.design.terrainSizeMeters = LongMeters();
    }

    private void Say(string msg)
    {
        lastStatus = msg;
        if (tool != null) tool.Say(msg);
    }
}

// A named ground size to start from.
public class TerrainBuilderSizePreset
{
    public string name;
    public float widthMeters;
    public float lengthMeters;

    public TerrainBuilderSizePreset(string n, float w, float l)
    {
        name = n;
        widthMeters = w;
        lengthMeters = l;
    }

    public string Label()
    {
        return name + " (" + UnitDisplay.FormatSpanMeters(widthMeters)
            + " x " + UnitDisplay.FormatSpanMeters(lengthMeters) + ")";
    }
}

// Standard presets, from a tabletop model to a mountain range.
public static class TerrainBuilderSizePresets
{
    public static List<TerrainBuilderSizePreset> All()
    {
        List<TerrainBuilderSizePreset> l = new List<TerrainBuilderSizePreset>();
        l.Add(new TerrainBuilderSizePreset("Ant mound", 0.30f, 0.30f));
        l.Add(new TerrainBuilderSizePreset("Tabletop diorama", 1.2f, 0.6f));
        l.Add(new TerrainBuilderSizePreset("Garden", 10f, 10f));
        // 50 ft x 100 ft: a typical residential lot
        l.Add(new TerrainBuilderSizePreset("House lot", 15.24f, 30.48f));
        // 1 acre: a perfect square
        l.Add(new TerrainBuilderSizePreset("One acre", 63.61f, 63.61f));
        l.Add(new TerrainBuilderSizePreset("City block", 80.50f, 274.3f));
        // 40 acres as a square
        l.Add(new TerrainBuilderSizePreset("Farm, 40 acres", 402.34f, 402.34f));
        l.Add(new TerrainBuilderSizePreset("Countryside", 500f, 500f));
        l.Add(new TerrainBuilderSizePreset("Small town", 2000f, 2000f));
        l.Add(new TerrainBuilderSizePreset("Valley", 10000f, 10000f));
        l.Add(new TerrainBuilderSizePreset("Mountain range", 50000f, 25000f));
        return l;
    }
}
