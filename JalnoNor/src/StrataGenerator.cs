// The project's Strata generator: turns the drawn level shapes into terrain heights, step by step.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the Strata terrain. Each shape (closed outlines only) raises or lowers the ground
/// inside it to its level, one level being <see cref="stepHeight"/> of the terrain's width; shapes
/// are laid in list order, so a later shape sits on the ones before. The rise eases in over
/// <see cref="edgeSoft"/> of the width inside the outline; a terraced shape climbs in its
/// number of flat steps instead. With <see cref="baseMode"/> 1 the levels go on top of a
/// captured copy of the sculpt, else on flat ground.
/// </summary>
public class StrataGenerator : MonoBehaviour
{
    public float stepHeight = 0.012f;
    public float stepHeightMin = 0.002f;
    public float stepHeightMax = 0.1f;
    public float edgeSoft = 0.01f;
    public float edgeSoftMax = 0.1f;
    /// <summary>0 = on flat ground, 1 = on the captured sculpt.</summary>
    public int baseMode;

    public int lastShapes;
    public int lastMinLevel;
    public int lastMaxLevel;
    public int lastTerraces;

    const string KeyStep = "smp.strata.step";
    const string KeySoft = "smp.strata.soft";
    const string KeyBase = "smp.strata.base";

    float[] baseHeights;
    int baseW, baseH;
    GameObject baseRoot;

    void Awake()
    {
        LoadOptions();
    }

    public void LoadOptions()
    {
        stepHeight = Mathf.Clamp(PlayerPrefs.GetFloat(KeyStep, stepHeight), stepHeightMin, stepHeightMax);
        edgeSoft = Mathf.Clamp(PlayerPrefs.GetFloat(KeySoft, edgeSoft), 0f, edgeSoftMax);
        baseMode = PlayerPrefs.GetInt(KeyBase, baseMode) == 1 ? 1 : 0;
    }

    public void SaveOptions()
    {
        stepHeight = Mathf.Clamp(stepHeight, stepHeightMin, stepHeightMax);
        edgeSoft = Mathf.Clamp(edgeSoft, 0f, edgeSoftMax);
        PlayerPrefs.SetFloat(KeyStep, stepHeight);
        PlayerPrefs.SetFloat(KeySoft, edgeSoft);
        PlayerPrefs.SetInt(KeyBase, baseMode);
        PlayerPrefs.Save();
    }

    /// <summary>A captured base exists for this terrain and grid size.</summary>
    public bool HasBaseFor(TerrainBuilderField field, GameObject root)
    {
        return baseHeights != null && field != null && root == baseRoot && baseW == field.w && baseH == field.h;
    }

    /// <summary>Keeps the terrain's heights as they are now as the base the levels stack on.</summary>
    public void CaptureBase(TerrainBuilderField field, GameObject root)
    {
        if (field == null || !field.HasField()) return;
        baseHeights = field.Copy();
        baseW = field.w;
        baseH = field.h;
        baseRoot = root;
    }

    /// <summary>The heights (w x h, row-major) for the shapes, or null without a field.</summary>
    public float[] Build(List<StrataShape> shapes, TerrainBuilderField field)
    {
        if (field == null || !field.HasField()) return null;
        int w = field.w, h = field.h;
        bool onBase = baseMode == 1 && baseHeights != null && baseW == w && baseH == h;
        float unit = stepHeight * field.sizeX;
        float ramp = edgeSoft * field.sizeX;
        var used = new List<StrataShape>();
        var reach = new List<float>();
        lastMinLevel = int.MaxValue;
        lastMaxLevel = int.MinValue;
        lastTerraces = 0;
        if (shapes != null)
        {
            foreach (StrataShape s in shapes)
            {
                if (s == null || !s.closed || s.Count < 3) continue;
                used.Add(s);
                // A terrace spreads its steps over about half the shape's width.
                reach.Add(Mathf.Max(ramp, Mathf.Sqrt(StrataCurve.Area(s)) * 0.5f));
                lastMinLevel = Mathf.Min(lastMinLevel, s.level);
                lastMaxLevel = Mathf.Max(lastMaxLevel, s.level);
                if (s.terrace) lastTerraces++;
            }
        }
        lastShapes = used.Count;
        if (used.Count == 0) { lastMinLevel = 0; lastMaxLevel = 0; }

        var heights = new float[w * h];
        for (int gy = 0; gy < h; gy++)
        {
            for (int gx = 0; gx < w; gx++)
            {
                Vector3 local = field.GridToLocal(gx, gy, 0f);
                var q = new Vector2(local.x, local.y);
                float level = 0f;
                for (int k = 0; k < used.Count; k++)
                {
                    StrataShape s = used[k];
                    if (!StrataCurve.Contains(s, q)) continue;
                    float f = 1f;
                    if (s.terrace || ramp > 0f)
                    {
                        StrataCurve.Nearest(s, q, true, out Vector2 best, out float d, out int seg);
                        if (s.terrace)
                        {
                            int steps = Mathf.Clamp(s.terraceSteps, StrataShape.TerraceStepsMin, StrataShape.TerraceStepsMax);
                            f = Mathf.Min(steps, Mathf.Floor(Mathf.Clamp01(d / reach[k]) * steps) + 1f) / steps;
                        }
                        else f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / ramp));
                    }
                    level = Mathf.Lerp(level, s.level, f);
                }
                int i = gy * w + gx;
                heights[i] = (onBase ? baseHeights[i] : 0f) + level * unit;
            }
        }
        return heights;
    }
}
