using System;
using System.Diagnostics;
using System.Text;
using UnityEngine;

/// <summary>
/// Runs the xatlas unwrap and then puts quads back whole.
/// </summary>
public static class UVQuadUnwrap
{
    public static bool TryUnwrap(
        CWUVAtlasBridge.UnwrapInput input,
        CWUVAtlasBridge.UnwrapOptions opts,
        int[] polygonSizes,
        bool quadsOnly,
        out CWUVAtlasBridge.UnwrapResult result,
        out string error,
        out UVQuadFixReport report)
    {
        // No stage callback and no cancel check.
        return TryUnwrap(input, opts, polygonSizes, quadsOnly, null, null,
            out result, out error, out report);
    }

    /// <summary>
    /// Same, reporting its stage to <paramref name="onStage"/> and checking
    /// <paramref name="isCanceled"/> between them - the repair is a pass of its own and can
    /// take as long as the unwrap it follows.
    /// </summary>
    public static bool TryUnwrap(
        CWUVAtlasBridge.UnwrapInput input,
        CWUVAtlasBridge.UnwrapOptions opts,
        int[] polygonSizes,
        bool quadsOnly,
        Action<string> onStage,
        Func<bool> isCanceled,
        out CWUVAtlasBridge.UnwrapResult result,
        out string error,
        out UVQuadFixReport report)
    {
        // report stays null when quadsOnly is false or the unwrap fails.
        report = null;
        if (onStage != null)
            onStage("");
        if (!CWUVAtlasBridge.TryUnwrap(input, opts, out result, out error))
            return false;

        // Time the passes that follow xatlas, so a run can be read instead of guessed at.
        var clock = Stopwatch.StartNew();
        var times = new StringBuilder();

        // Merge small unconnected islands before the quad fix.
        if (result.chartCount > 0 && result.uvs != null && result.uvs.Length > 0)
        {
            // Stage returns true on cancel, and the run stops with error set to "Canceled.".
            if (Stage(onStage, isCanceled, "Merging small islands", out error))
                return false;
            UVOrphanChartMerger.Apply(input.positions, ref result, out var mergeNote);
            if (mergeNote.Length > 0)
                UnityEngine.Debug.Log("[UVOrphanChartMerger] " + mergeNote);
            Lap(times, "merge", clock);
        }

        // Without quadsOnly the merged unwrap is returned with no quad repair and a null report.
        if (!quadsOnly)
        {
            LogTimes(times);
            return true;
        }

        // The after fields start equal to the before ones so every early return below still
        // reports consistent figures.
        report = new UVQuadFixReport();
        report.chartsBefore = result.chartCount;
        report.utilizationBefore = result.utilization;
        report.chartsAfter = result.chartCount;
        report.utilizationAfter = result.utilization;

        if (result.chartCount <= 0 || result.uvs == null || result.uvs.Length == 0)
        {
            report.note = "no charts to fix";
            return true;
        }
        if (input.indices == null || result.indices == null ||
            result.indices.Length != input.indices.Length)
        {
            // The repair maps input triangles to output triangles one to one, so the
            // triangle count must match. If it doesn't, the repair has to back away.
            report.note = "xatlas changed the triangle count - left as it came";
            return true;
        }

        int triangleCount = input.indices.Length / 3;
        if (Stage(onStage, isCanceled, "Finding quads", out error))
            return false;

        int[] polygonOfTriangle = null;
        // Polygon sizes from the file are used only when they account for exactly the input
        // indices; otherwise triangles are paired into quads from the geometry.
        if (polygonSizes != null && PolygonRebuilder.SizesFit(polygonSizes, input.indices.Length))
        {
            polygonOfTriangle = UVPolygonMap.FromSizes(polygonSizes, triangleCount);
            report.polygonSource = "file";
        }

        if (polygonOfTriangle == null)
        {
            polygonOfTriangle = UVTrianglePairer.Pair(
                input.positions, input.indices, out report.pairedQuads);
            report.polygonSource = "paired";
        }
        Lap(times, "quads", clock);

        // Rejoin on a copy so a fix that comes unstuck cannot leave the unwrap
        // half-edited - the triangles, the uvs and the xrefs move together.
        if (Stage(onStage, isCanceled, "Rejoining cut quads", out error))
            return false;
        // UnwrapResult is passed by ref, but Apply only reassigns its array fields on success and
        // never writes into result's arrays, so result keeps the unwrap until the repair and
        // repack are done.
        var fixedResult = result;
        bool wasFixed = UVQuadIslandFixer.Apply(
            input.positions,
            polygonOfTriangle,
            ref fixedResult,
            report);
        Lap(times, "rejoin", clock);

        if (wasFixed)
        {
            // Moving a vertex can push it into a neighbouring chart, so the charts are
            // repacked. When they can't all fit, the note says islands may overlap.
            if (Stage(onStage, isCanceled, "Repacking islands", out error))
                return false;
            report.repacked = UVIslandRepacker.Repack(
                ref fixedResult, opts.resolution, opts.padding);
            Lap(times, "repack", clock);
            if (!report.repacked)
                report.note = "repack did not fit - islands may overlap";
            // Kept even when the repack did not fit; the note warns of possible overlap.
            result = fixedResult;
        }

        report.chartsAfter = result.chartCount;
        report.utilizationAfter = result.utilization;
        LogTimes(times);
        return true;
    }

    /// <summary>Reports the stage and asks whether to stop - between them, since a stage is not cut short.</summary>
    static bool Stage(Action<string> onStage, Func<bool> isCanceled, string name, out string error)
    {
        error = null;
        if (isCanceled != null && isCanceled())
        {
            error = "Canceled.";
            return true;
        }
        if (onStage != null)
            onStage(name);
        return false;
    }

    static void Lap(StringBuilder times, string name, Stopwatch clock)
    {
        if (times.Length > 0)
            times.Append(", ");
        times.Append(name).Append(' ').Append(clock.ElapsedMilliseconds).Append(" ms");
        // Reset and restart so each lap measures only its own stage.
        clock.Reset();
        clock.Start();
    }

    static void LogTimes(StringBuilder times)
    {
        if (times.Length > 0)
            UnityEngine.Debug.Log("[UVQuadUnwrap] after xatlas: " + times);
    }
}
