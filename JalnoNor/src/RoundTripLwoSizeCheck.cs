using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Scripted export / reimport / measure harness for LWO size. A box with a
/// random per-axis scale is sent to LWO directly, to FBX, and from the FBX reimport on
/// to LWO; every reimport must measure the same size and center as the source.</summary>
public class RoundTripLwoSizeCheck : MonoBehaviour
{
    public RoundTripFormatIO io;

    /// <summary>Per-axis scale range picked fresh each run, rolled evenly in log space.</summary>
    public float minScale = 0.05f;
    public float maxScale = 40.0f;

    /// <summary>Pin the size for an exact reproduction; 0 rolls a new random size.</summary>
    public int fixedSeed;

    /// <summary>The seed the accepted roll came from.</summary>
    public int lastSeed;

    /// <summary>The scale picked by the last run.</summary>
    public Vector3 lastScale = Vector3.one;

    /// <summary>PlayerPrefs key holding the last scale, so the next run does not repeat it.</summary>
    public const string LastScalePrefKey = "smp.roundtrip.lwosize.last";

    /// <summary>
    /// Coroutine: each io call is yielded, then io.lastOk, lastMessage, lastPath and lastRoot are
    /// read before the next call overwrites them. Every exit path calls EndFormat once, so the
    /// per-format counters always close.
    /// </summary>
    public IEnumerator Run(RoundTripReport report)
    {
        report.BeginFormat("LWO SIZE (direct + FBX -> LWO)");
        if (io == null)
        {
            report.Skip("LWO size", "no RoundTripFormatIO is wired into the scene");
            report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
            yield break;
        }
        string lwoSkip;
        if (!io.CanRun("LWO", out lwoSkip))
        {
            report.Skip("LWO size", lwoSkip);
            report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
            yield break;
        }

        // The scale is rolled before the source bounds are measured, so src reflects the scaled
        // box and the seed written to the note is the one actually used.
        Vector3 scale = PickScale();
        RoundTripTestPart box = RoundTripFeatureShapes.OffsetBox();
        box.name = "RT_SizeBox";
        box.matrix = Matrix4x4.TRS(RoundTripFeatureShapes.OffsetBoxPosition, Quaternion.identity, scale);
        List<RoundTripTestPart> parts = new List<RoundTripTestPart> { box };

        // src is the expected answer for all three legs; for a 2 x 2 x 2 box scaled (3, 0.5, 10)
        // it is size (6, 1, 20) centered at the offset position.
        Bounds src = PartsBounds(parts);
        report.Note("Box 2 x 2 x 2 scaled by " + V(scale) + " (seed " + lastSeed + ", new every run), at " +
                    V(RoundTripFeatureShapes.OffsetBoxPosition) + ": must come back measuring " + V(src.size) +
                    " centered at " + V(src.center) + ", in every leg.");

        // Leg 1: the source box written straight to LWO and read back.
        string folder = RoundTripFormatIO.FreshFolder("LwoSize", "Direct");
        yield return io.Export("LWO", folder, "rt_lwosize_direct", parts);
        report.Check("DIRECT  LWO export reported success", io.lastOk, io.lastMessage);
        if (io.lastOk)
        {
            yield return io.Reimport("LWO", io.lastPath);
            report.Check("DIRECT  LWO reimport succeeded", io.lastOk, io.lastMessage);
            if (io.lastOk && io.lastRoot != null)
            {
                CheckSize(report, "DIRECT  source -> LWO", src, WorldBounds(io.lastRoot));
            }
            // Runs whether or not the reimport passed, so a failed direct leg leaves no root
            // behind to be measured in a later leg.
            io.DestroyLastRoot();
        }

        // Leg 2: the box through FBX. The scale the import left at the root is noted,
        // since the parts sent on in leg 3 are root-local and never see it.
        string fbxSkip;
        if (!io.CanRun("FBX", out fbxSkip))
        {
            report.Skip("FBX and FBX -> LWO legs", fbxSkip);
            // The source mesh is destroyed on every early exit from here on, since the parts list
            // owns it once built.
            DestroyParts(parts);
            report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
            yield break;
        }
        folder = RoundTripFormatIO.FreshFolder("LwoSize", "Fbx");
        yield return io.Export("FBX", folder, "rt_lwosize", parts);
        report.Check("FBX  export reported success", io.lastOk, io.lastMessage);
        if (!io.lastOk)
        {
            DestroyParts(parts);
            report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
            yield break;
        }
        yield return io.Reimport("FBX", io.lastPath);
        report.Check("FBX  reimport succeeded", io.lastOk, io.lastMessage);
        if (!io.lastOk || io.lastRoot == null)
        {
            io.DestroyLastRoot();
            DestroyParts(parts);
            report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
            yield break;
        }

        GameObject fbxRoot = io.lastRoot;
        // Only the root's local scale is noted; the world-size check below already includes it,
        // while the root-local parts in leg 3 drop it, so a non-1 value here explains a leg 3
        // mismatch.
        Vector3 rootScale = fbxRoot.transform.localScale;
        report.Note("FBX reimport root object scale " + V(rootScale) +
                    (Approximately(rootScale, Vector3.one) ? "" :
                        "  <-- NOT 1: the Export window's LWO / OBJ / GLB parts are ROOT-LOCAL and never see this"));
        CheckSize(report, "FBX  source -> FBX (world size)", src, WorldBounds(fbxRoot));

        // Leg 3: the FBX reimport sent on to LWO as root-local parts, the way the
        // Export window builds them.
        List<RoundTripTestPart> rootLocal = RootLocalParts(fbxRoot);
        report.Check("FBX>LWO  FBX reimport has geometry to send on", rootLocal.Count > 0,
            rootLocal.Count + " part(s) (one per submesh, root-local, as ExportPlanRunner.BuildParts makes them)");
        if (rootLocal.Count > 0)
        {
            folder = RoundTripFormatIO.FreshFolder("LwoSize", "FbxToLwo");
            yield return io.Export("LWO", folder, "rt_lwosize_from_fbx", rootLocal);
            report.Check("FBX>LWO  LWO export reported success", io.lastOk, io.lastMessage);
            if (io.lastOk)
            {
                yield return io.Reimport("LWO", io.lastPath);
                report.Check("FBX>LWO  LWO reimport succeeded", io.lastOk, io.lastMessage);
                if (io.lastOk && io.lastRoot != null)
                {
                    CheckSize(report, "FBX>LWO  source -> FBX -> LWO", src, WorldBounds(io.lastRoot));
                }
            }
        }
        // Destroys the LWO reimport if one exists; fbxRoot is not passed here.
        io.DestroyLastRoot();
        DestroyParts(parts);
        report.EndFormat("LWO SIZE (direct + FBX -> LWO)");
    }

    /// <summary>Rolls a per-axis scale, trying up to eight seeds so the previous run's
    /// scale is not repeated unless the seed is pinned.</summary>
    public Vector3 PickScale()
    {
        string previous = PlayerPrefs.GetString(LastScalePrefKey, "");
        // Masking to 31 bits keeps the seed non-negative for System.Random; a pinned seed of 0 is
        // impossible since 0 means "roll".
        int seed = fixedSeed != 0 ? fixedSeed : (int)(DateTime.Now.Ticks & 0x7fffffff);
        Vector3 picked = Vector3.one;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // Consecutive seeds seed+0..seed+7; the chosen offset is folded into seed so lastSeed
            // alone reproduces the accepted roll. If all eight repeat the previous key, the eighth
            // roll is kept and seed is left unshifted.
            System.Random rng = new System.Random(seed + attempt);
            picked = new Vector3(Roll(rng), Roll(rng), Roll(rng));
            if (fixedSeed != 0 || ScaleKey(picked) != previous)
            {
                seed += attempt;
                break;
            }
        }
        lastSeed = seed;
        lastScale = picked;
        PlayerPrefs.SetString(LastScalePrefKey, ScaleKey(picked));
        return picked;
    }

    public float Roll(System.Random rng)
    {
        // The floor of 0.0001 keeps Log finite if minScale is 0 or negative, and maxScale is
        // raised to at least 1.01 x minScale so the range never collapses or inverts.
        float logMin = Mathf.Log(Mathf.Max(minScale, 0.0001f));
        float logMax = Mathf.Log(Mathf.Max(maxScale, minScale * 1.01f));
        // Uniform in log space: with 0.05..40 a roll is as likely to land in 0.05..1.4 as in
        // 1.4..40, so tiny and huge sizes both appear.
        float value = Mathf.Exp(logMin + (float)rng.NextDouble() * (logMax - logMin));
        value = Mathf.Round(value * 10000f) / 10000f;               // readable, reproducible from the log
        // Values within 1% of 1 become about 1.137, so a lost scale can never pass by accident;
        // this can push a value slightly past maxScale.
        if (Mathf.Abs(value - 1f) < 0.01f) value += 0.137f;         // keep it from looking like "no scale at all"
        return value;
    }

    public static string ScaleKey(Vector3 s)
    {
        // Same four-decimal rounding as Roll, so equal rolls give equal keys; the format follows
        // the current culture's decimal separator.
        return s.x.ToString("0.####") + "," + s.y.ToString("0.####") + "," + s.z.ToString("0.####");
    }

    /// <summary>The parts the Export window hands its exporters: ROOT-LOCAL, one part
    /// per triangle submesh, sharing the reimported mesh.</summary>
    public static List<RoundTripTestPart> RootLocalParts(GameObject root)
    {
        List<RoundTripTestPart> parts = new List<RoundTripTestPart>();
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            Mesh mesh = filters[i].sharedMesh;
            if (mesh == null) continue;
            // Root-local: includes the child's transform up to the root but strips the root's own,
            // matching the FBX root scale leg 3 is meant to expose.
            Matrix4x4 local = root.transform.worldToLocalMatrix * filters[i].transform.localToWorldMatrix;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                // Non-triangle submeshes (lines, points) are skipped, so one part per triangle
                // submesh.
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                RoundTripTestPart part = RoundTripTestPart.Make(
                    filters[i].name + "_" + sub, mesh, local, null, null);
                parts.Add(part);
            }
        }
        return parts;
    }

    // -----------------------------------------------------------------
    // measurement
    // -----------------------------------------------------------------

    private void CheckSize(RoundTripReport report, string leg, Bounds want, Bounds got)
    {
        // WorldBounds returns a zero-size Bounds when no readable vertex was found; a flat but
        // real result would also hit this branch only if all three axes were zero.
        if (got.size == Vector3.zero)
        {
            report.Check(leg + "  came back with geometry", false, "no readable vertices in the reimport");
            return;
        }
        float rx = Ratio(got.size.x, want.size.x);
        float ry = Ratio(got.size.y, want.size.y);
        float rz = Ratio(got.size.z, want.size.z);
        bool sizeKept = Near(want.size.x, got.size.x) && Near(want.size.y, got.size.y) && Near(want.size.z, got.size.z);
        string unit = "";
        if (!sizeKept)
        {
            // A constant factor is the signature of a unit mishap, not of round-trip
            // loss - naming which one turns a bare number into a debuggable fact.
            float single = (rx + ry + rz) / 3f;
            unit = "  <-- " + UnitGuess(single);
        }
        report.Check(leg + "  size kept", sizeKept,
            "expected " + V(want.size) + ", got " + V(got.size) +
            "  (ratio " + rx.ToString("0.#####") + " / " + ry.ToString("0.#####") + " / " + rz.ToString("0.#####") + ")" + unit);

        // The center may come back mirrored in one axis by a handedness conversion,
        // so it is accepted as is or with one axis mirrored.
        Vector3[] mirrors = {
            Vector3.one,
            new Vector3(-1, 1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, -1)
        };
        string[] mirrorNames = { "", " (after mirroring X - handedness)", " (after mirroring Y)", " (after mirroring Z - handedness)" };
        int matched = -1;
        // Stops at the first match, so an unmirrored match is preferred and matched > 0 means a
        // mirror was needed.
        for (int m = 0; m < mirrors.Length && matched < 0; m++)
        {
            Vector3 mc = Vector3.Scale(got.center, mirrors[m]);
            // tolerance is taken against the part, not the offset: a 9.5 m center must
            // not be allowed 9.5 m of drift it has no use for.
            bool same = Near(want.center.x, mc.x, want.size.magnitude)
                     && Near(want.center.y, mc.y, want.size.magnitude)
                     && Near(want.center.z, mc.z, want.size.magnitude);
            if (same) matched = m;
        }
        report.Check(leg + "  stayed where it was", matched >= 0,
            "expected center " + V(want.center) + ", got " + V(got.center) + (matched > 0 ? mirrorNames[matched] : ""));
    }

    private static string UnitGuess(float r)
    {
        // A ratio matches when it is within 1% of a factor; factors and names must stay in the
        // same order, paired by index.
        float[] factors = { 100f, 0.01f, 1000f, 0.001f, 2.54f, 0.39370078f, 39.3701f, 0.025399987f, 30.48f, 0.0328084f };
        string[] names = {
            "x100 = meters written as centimeters", "x0.01 = centimeters read as meters",
            "x1000 = meters written as millimeters", "x0.001 = millimeters read as meters",
            "x2.54 = inches / centimeters mixed", "x0.3937 = centimeters / inches mixed",
            "x39.37 = meters written as inches", "x0.0254 = inches read as meters",
            "x30.48 = meters written as feet (cm)", "x0.0328 = feet / centimeters mixed"
        };
        for (int i = 0; i < factors.Length; i++)
        {
            if (Mathf.Abs(r / factors[i] - 1f) < 0.01f) return "a unit factor: " + names[i];
        }
        return "not a known unit factor - a scale was lost or doubled (compare the FBX root scale note above)";
    }

    public static Bounds WorldBounds(GameObject root)
    {
        bool any = false;
        Vector3 min = Vector3.zero, max = Vector3.zero;
        MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filters.Length; i++)
        {
            Mesh mesh = filters[i].sharedMesh;
            // Non-readable meshes are skipped silently, as their vertices cannot be read from
            // script.
            if (mesh == null || !mesh.isReadable) continue;
            Matrix4x4 m = filters[i].transform.localToWorldMatrix;
            Vector3[] verts = mesh.vertices;
            for (int v = 0; v < verts.Length; v++)
            {
                // MultiplyPoint3x4 skips the projective divide, which is enough for TRS matrices.
                Vector3 p = m.MultiplyPoint3x4(verts[v]);
                if (!any) { min = p; max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
        }
        // An empty default Bounds (size zero) signals "no geometry" to CheckSize.
        Bounds b = new Bounds();
        if (any) b.SetMinMax(min, max);
        return b;
    }

    public static Bounds PartsBounds(List<RoundTripTestPart> parts)
    {
        bool any = false;
        Vector3 min = Vector3.zero, max = Vector3.zero;
        for (int i = 0; i < parts.Count; i++)
        {
            Vector3[] verts = parts[i].mesh.vertices;
            for (int v = 0; v < verts.Length; v++)
            {
                Vector3 p = parts[i].matrix.MultiplyPoint3x4(verts[v]);
                if (!any) { min = p; max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
        }
        Bounds b = new Bounds();
        if (any) b.SetMinMax(min, max);
        return b;
    }

    /// <summary>Relative to the true value, with a floor of 0.5 mm so a tiny part is
    /// not judged against a limit that could not hold.</summary>
    private static bool Near(float want, float got)
    {
        return Near(want, got, want);
    }

    /// <summary>Tolerance judged against a reference magnitude, not against the offset
    /// being compared - a 9.5 m part center must not be allowed 9.5 m of drift.</summary>
    private static bool Near(float want, float got, float reference)
    {
        // Tolerance is 0.5% of the reference with a 0.0005 floor, e.g. reference 2 gives 0.01,
        // reference 0.05 gives 0.0005.
        float tol = Mathf.Max(Mathf.Abs(reference) * 0.005f, 0.0005f);
        return Mathf.Abs(want - got) <= tol;
    }

    private static float Ratio(float got, float want)
    {
        // A zero-width expected axis gives ratio 0 instead of dividing by zero.
        return Mathf.Abs(want) < 1e-6f ? 0f : got / want;
    }

    private static bool Approximately(Vector3 a, Vector3 b)
    {
        return (a - b).magnitude < 0.0001f;
    }

    private static void DestroyParts(List<RoundTripTestPart> parts)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            // Only meshes are destroyed; the parts are plain objects and meshes handed in shared
            // are not in this list.
            if (parts[i] != null && parts[i].mesh != null) UnityEngine.Object.Destroy(parts[i].mesh);
        }
    }

    private static string V(Vector3 v)
    {
        return "(" + v.x.ToString("0.####") + ", " + v.y.ToString("0.####") + ", " + v.z.ToString("0.####") + ")";
    }
}
