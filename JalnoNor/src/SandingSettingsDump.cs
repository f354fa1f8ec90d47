/*
 * Each mouse press, a text report of the sanding tool's state is built and overwrites one file.
 * Write gathers a probe of what the brush would do at the last hit, the project material's
 * uniforms read by name, and reflection dumps of the controller, its brush settings, fine line
 * map, edge cache and convexity map. The probe samples the convexity texture on the CPU and reads
 * a small block of the fine line render texture back through a reused texture, then recomputes the
 * edge gate and per-dab rate from those values. Any exception during the write is caught and
 * logged as a warning, so a failed dump never interrupts the press.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Writes the SANDING TOOL's complete settings to disk at every press. Toggle off
/// from the editor (writeOnPress).
/// </summary>
public class SandingSettingsDump : MonoBehaviour
{
    /// <summary>Write every press (to the newest state); turn off to stop writing.</summary>
    public bool writeOnPress = true;
    /// <summary>File name inside the log folder, overwritten every press.</summary>
    public string fileName = "SandpaperSettings.txt";
    /// <summary>How many presses have been written this session.</summary>
    public int writes;
    /// <summary>Absolute path of the last file written.</summary>
    public string lastPath = "";

    /// <summary>
    /// Reused readback target for ReadMax. It is recreated only when the block size changes, and
    /// destroyed in OnDestroy.
    /// </summary>
    Texture2D probe;

    /// <summary>
    /// Each name is read from the project material as a float. Colour and vector uniforms such as
    /// _PaintColor and _BrushPos need their own lines below.
    /// </summary>
    static readonly string[] Uniforms = new string[]
    {
        "_BrushRadius", "_Proximity", "_Flow", "_Bite", "_FlatRate", "_EdgeRate",
        "_EdgeThreshold", "_EdgeSoft", "_Grit", "_Corner", "_ExposureScale", "_Crisp",
        "_Blob", "_BlobReach", "_BlobCorner", "_Chip", "_ChipFreq", "_ChipStreak",
        "_ChipStep", "_Scratch", "_GrainFreq", "_Invert", "_Erase", "_UseStencil",
        "_UseFineLine", "_UseDetailNormal", "_UseDetailHeight", "_DetailStrength"
    };

    public string FilePath()
    {
        // In the editor the file lands in the project folder, one level above Assets. In a player
        // it goes to persistentDataPath.
        string dir = Application.isEditor ? Path.GetFullPath(Path.Combine(Application.dataPath, ".."))
            : Application.persistentDataPath;
        return Path.Combine(dir, fileName);
    }

    /// <summary>Called by the tool at the top of OnMouseDown, before any stamp.</summary>
    public void Write(SandingToolController c, bool started)
    {
        if(!writeOnPress || c == null)
        {
            return;
        }
        try
        {
            StringBuilder sb = new StringBuilder(8192);
            sb.AppendLine("SANDPAPER SETTINGS at mouse down - " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("press #" + (writes + 1) + ", stroke started: " + started + ", result: " + c.lastDabResult);
            sb.AppendLine();

            AppendProbe(sb, c);

            sb.AppendLine("---- SHADER UNIFORMS (last dab) ----");
            // projectMaterial is a private field of the controller, found by reflection. If the
            // field is missing, renamed or still unassigned, the section prints a placeholder
            // instead of throwing.
            Material mat = GetPrivate<Material>(c, "projectMaterial");
            if(mat == null)
            {
                sb.AppendLine("(no project material yet)");
            }
            else
            {
                for(int i = 0; i < Uniforms.Length; i++)
                {
                    sb.AppendLine(Uniforms[i] + " = " + F(mat.GetFloat(Uniforms[i])));
                }
                // This is read from the global shader state, not the material, so it shows
                // whatever the last dab left set.
                sb.AppendLine("_SurfaceIslandMode (global, after the dab) = " + F(Shader.GetGlobalFloat("_SurfaceIslandMode")));
                sb.AppendLine("_PaintColor = " + mat.GetColor("_PaintColor"));
                sb.AppendLine("_BrushPos = " + mat.GetVector("_BrushPos"));
            }
            sb.AppendLine();

            sb.AppendLine("---- BRUSH ----");
            sb.AppendLine("opacity (Bite) = " + F(c.PaintOpacity()));
            sb.AppendLine("paint color = " + c.PaintColor());
            sb.AppendLine("albedo pass on = " + c.AlbedoEnabled());
            if(c.brushSettings != null)
            {
                AppendFields(sb, c.brushSettings);
            }
            sb.AppendLine();

            sb.AppendLine("---- SANDING TOOL CONTROLLER (every field) ----");
            AppendFields(sb, c);
            sb.AppendLine();

            if(c.fineLineMap != null)
            {
                sb.AppendLine("---- FINE LINE MAP ----");
                AppendFields(sb, c.fineLineMap);
                sb.AppendLine();
            }
            if(c.fineLineMap != null && c.fineLineMap.convexEdgeCache != null)
            {
                sb.AppendLine("---- CONVEX EDGE CACHE (last weld: where the fine lines come from) ----");
                AppendFields(sb, c.fineLineMap.convexEdgeCache);
                sb.AppendLine();
            }
            if(c.convexityMap != null)
            {
                sb.AppendLine("---- CONVEXITY MAP ----");
                AppendFields(sb, c.convexityMap);
                sb.AppendLine();
            }

            string path = FilePath();
            File.WriteAllText(path, sb.ToString());
            writes++;
            // The path is logged only when it differs from the previous write. That gives one
            // console line per session instead of one per press.
            if(lastPath != path)
            {
                Debug.Log("[SandingSettingsDump] writing every press to " + path);
            }
            lastPath = path;
        }
        catch(Exception e)
        {
            Debug.LogWarning("[SandingSettingsDump] could not write: " + e.Message);
        }
    }

    /// <summary>
    /// What the edge gate will do WHERE THE LAST DAB LANDED: the raw channels of
    /// the convexity map and the fine line map under the brush, and the resulting
    /// edge and rate.
    /// </summary>
    void AppendProbe(StringBuilder sb, SandingToolController c)
    {
        sb.AppendLine("---- UNDER THE CURSOR ----");
        PaintManager pm = c.lastHitPm;
        Vector2 uv = c.lastHitUv;
        sb.AppendLine("part = " + (pm != null ? pm.name : "(none)") + ", uv = " + uv.ToString("F4")
            + ", screen = " + c.lastDabScreen + ", layer res = " + c.lastLayerRes);
        // A zero UV is treated as a sign of a hit without texture coordinates, but a real hit at
        // the corner looks the same.
        if(uv == Vector2.zero)
        {
            sb.AppendLine("NOTE: uv is (0,0) - the hit may not carry texture coords; probe values below are at the corner.");
        }

        // The maps store angles divided by 90, so a channel value of 0.5 reads back as 45 degrees
        // when divided by perDeg.
        float perDeg = 1f / 90f;
        Color data = Color.clear;
        bool haveData = false;
        if(c.lastConvexTex != null)
        {
            try
            {
                // This fails when the texture is not CPU-readable. The exception is caught, data
                // stays clear and haveData stays false.
                data = c.lastConvexTex.GetPixelBilinear(uv.x, uv.y);
                haveData = true;
            }
            catch(Exception e)
            {
                sb.AppendLine("convexity read failed: " + e.Message);
            }
        }
        if(haveData)
        {
            // Exposure is stored divided by 3, so a channel value of 0.5 prints as 1.5.
            sb.AppendLine("convexity: spread " + F(data.r / perDeg) + " deg, crest " + F(data.g / perDeg)
                + " deg, exposure " + F(data.b * 3f) + ", mapped " + F(data.a)
                + "  (map " + c.lastConvexTex.width + " px)");
        }
        else
        {
            sb.AppendLine("convexity: (no map)");
        }

        bool fineOn = c.fineLinePx > 0.01f;
        Color line = Color.clear;
        bool haveLine = false;
        if(fineOn && c.fineLineMap != null && pm != null)
        {
            // This call can rebuild the map when its cache key has changed. It falls back to a
            // layer resolution of 2048 when none has been recorded.
            RenderTexture rt = c.fineLineMap.GetMap(pm, c.lastLayerRes > 0 ? c.lastLayerRes : 2048);
            if(rt != null)
            {
                line = ReadMax(rt, uv, 6);
                haveLine = true;
                sb.AppendLine("fine line (max within 6 px of the cursor): crease " + F(line.r / perDeg)
                    + " deg, coverage " + F(line.g) + "  (map " + rt.width + " px)");
            }
            else
            {
                sb.AppendLine("fine line: ON but no map (no mesh / no edge table)");
            }
        }
        else
        {
            sb.AppendLine("fine line: off");
        }

        // The gate from the maps (the crease when the fine line is on at the hit),
        // the exposure factor and the flat term, so a dump without paint says WHY
        // nothing moved.
        float floor = Mathf.Clamp01(c.edgeDegrees * perDeg);
        float soft = Mathf.Max(0.5f, c.edgeSoftDegrees) * perDeg;
        // Without a fine line, the bend blends from crest (G) at thickness 0 to spread (R) at
        // thickness 1. With a line, the larger of the line crease and the crest wins, and line
        // coverage scales the edge.
        float gateDeg = Mathf.Lerp(data.r, data.g, 1f - Mathf.Clamp01(c.thickness));
        float cov = 1f;
        if(haveLine)
        {
            gateDeg = Mathf.Max(line.r, data.g);
            cov = line.g;
        }
        // Worked example: Edge Angle 12 and ramp 6 give floor 12/90 and soft 6/90. A 15 degree
        // bend then yields (15-12)/6 = 0.5, which stays 0.5 at grit 1.
        float edge = Mathf.Clamp01((gateDeg - floor) / Mathf.Max(0.0001f, soft));
        edge = Mathf.Pow(edge, Mathf.Max(0.05f, c.grit)) * cov;
        if(c.invert)
        {
            edge = 1f - edge;
        }
        float exposure = data.b * 3f;
        // Exposure above 1 ramps the rate multiplier toward corner. For example, exposure 1.5 with
        // corner 3 gives lerp(1, 3, 0.5) = 2.
        float cornerMul = Mathf.Lerp(1f, Mathf.Max(1f, c.corner), Mathf.Clamp01(exposure - 1f));
        // When a fine line was read, the flat end of the blend is 0, so away from the line nothing
        // sands at the flat rate.
        float rate = Mathf.Lerp(haveLine ? 0f : Mathf.Clamp01(c.flatRate), Mathf.Max(0f, c.edgeRate) * cornerMul, edge);
        float perDab = rate * Mathf.Clamp01(c.flow);
        sb.AppendLine("gate: bend " + F(gateDeg / perDeg) + " deg vs Edge Angle " + F(c.edgeDegrees)
            + " deg (+ ramp " + F(c.edgeSoftDegrees) + "), edge " + F(edge) + ", speed " + F(rate)
            + ", rate per dab at brush center " + F(perDab) + " (before scratch noise, dwell scale, blob, chipping)");
        if(perDab <= 0.00001f)
        {
            sb.AppendLine("=> NOTHING sands at the cursor without Blobbiness / Chipping.");
        }
        sb.AppendLine();
    }

    /// <summary>Greatest R and greatest G, each on its own, in a small block of map pixels around <paramref name="uv"/>.</summary>
    Color ReadMax(RenderTexture rt, Vector2 uv, int halfPx)
    {
        // A halfPx of 6 gives a 13 by 13 block.
        int size = halfPx * 2 + 1;
        if(probe == null || probe.width != size)
        {
            if(probe != null)
            {
                UnityEngine.Object.Destroy(probe);
            }
            probe = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
        }
        // The block origin is clamped to stay inside the texture. Near a border the block shifts
        // instead of shrinking, so the cursor is no longer at its centre.
        int px = Mathf.Clamp(Mathf.RoundToInt(uv.x * rt.width) - halfPx, 0, Mathf.Max(0, rt.width - size));
        int py = Mathf.Clamp(Mathf.RoundToInt(uv.y * rt.height) - halfPx, 0, Mathf.Max(0, rt.height - size));
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // ReadPixels copies from the active render texture, which is why active is swapped here
        // and restored right after.
        probe.ReadPixels(new Rect(px, py, size, size), 0, 0, false);
        probe.Apply(false);
        RenderTexture.active = prev;
        Color best = Color.clear;
        Color[] pix = probe.GetPixels();
        // R and G maxima are tracked separately, so the returned colour can combine values from
        // two different pixels.
        for(int i = 0; i < pix.Length; i++)
        {
            if(pix[i].g > best.g)
            {
                best.g = pix[i].g;
            }
            if(pix[i].r > best.r)
            {
                best.r = pix[i].r;
            }
        }
        return best;
    }

    static void AppendFields(StringBuilder sb, object o)
    {
        // Private fields are included too. Only primitives, enums, strings, colours and 2 to 4
        // component vectors are printed; references and arrays are skipped.
        FieldInfo[] fields = o.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        for(int i = 0; i < fields.Length; i++)
        {
            Type t = fields[i].FieldType;
            if(!t.IsPrimitive && !t.IsEnum && t != typeof(string) && t != typeof(Color)
                && t != typeof(Vector2) && t != typeof(Vector3) && t != typeof(Vector4))
            {
                continue;
            }
            object v = fields[i].GetValue(o);
            // Floats go through F, so they print with at most four decimals.
            string text = v is float ? F((float)v) : (v != null ? v.ToString() : "null");
            sb.AppendLine(fields[i].Name + " = " + text);
        }
    }

    static T GetPrivate<T>(object o, string name) where T : class
    {
        FieldInfo f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Null comes back when the field is absent or its value is not a T.
        return f != null ? f.GetValue(o) as T : null;
    }

    static string F(float v)
    {
        // Trailing zeros are dropped: 0.5 prints "0.5" and 1.23456 prints "1.2346". The decimal
        // mark follows the current culture.
        return v.ToString("0.####");
    }

    void OnDestroy()
    {
        // The probe texture is only created by ReadMax, so it is the only object this component
        // has to free.
        if(probe != null)
        {
            UnityEngine.Object.Destroy(probe);
        }
    }
}
