using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Checks that go beyond "if it imports back", one per file feature a model can carry:
// QUADS      - a quad face must be written as a quad, not two triangles, and read back as one quad.
// UNMERGED   - coincident points written apart must stay apart, shared points must stay shared.
// TEXTURES   - a texture saved with the file must come back as a texture - where it was saved (loose,
//              next to the model, or embedded), and the right way up.
// ORIGIN     - a model that is not sitting on the origin must come back unchanged: not centered, not
//              grounded, not scaled.
// NON-PLANAR - a warped polygon must come back with the triangles it was written with.
public class RoundTripFeatureSuite : MonoBehaviour
{
    public RoundTripFormatIO       io;
    public RoundTripLwoSizeCheck   lwoSize;

    // State the per-feature checks share, rather than threading it everywhere.
    private bool   exported;
    private bool   reimported;
    private string exportedPath = "";
    private int    writerPolygons = -1;
    private string writerReport = "";

    public float triangleTolerance = 0.002f;
    public int   colorTolerance    = 40;

    //--------------------------------------------------------------------------------

    public IEnumerator RunAll(RoundTripReport report)
    {
        // With no IO component nothing can run, so every feature is reported as one skip line and
        // no format is touched.
        if (io == null)
        {
            report.BeginFormat("FEATURE CHECKS");
            report.Skip("quads / unmerged points / textures / origin / non-planar",
                        "no RoundTripFormatIO is wired into the scene");
            report.EndFormat("FEATURE CHECKS");
            yield break;
        }

        yield return RunQuads(report);
        yield return RunUnmerged(report);
        yield return RunTextures(report);
        yield return RunOrigin(report);
        yield return RunNonPlanar(report);
        // The LWO size check is optional and runs last, only when it is wired in.
        if (lwoSize != null) yield return lwoSize.Run(report);
    }

    //--------------------------------------------------------------------------------
    // Wipes the fields, exports into a fresh folder and reimports. Leaves the next stop
    // (texture file check) a chance to look at the original in between.

    private IEnumerator WriteAndRead(RoundTripReport report, string feature, string format,
                                     List<RoundTripTestPart> parts)
    {
        // All shared state is reset before every export, so a failed step never leaves the
        // previous format's path or counts for the checks that follow.
        exported = reimported = false;
        exportedPath = "";
        writerPolygons = -1;
        writerReport = "";

        string folder = RoundTripFormatIO.FreshFolder(feature, format);
        yield return io.Export(format, folder, "rt_" + feature.ToLowerInvariant(), parts);
        report.Check($"{format}  export reported success", io.lastOk, io.lastOk
                ? io.lastMessage + ", " + RoundTripSuite.SizeOf(io.lastPath)
                : io.lastMessage);
        // On a failed export the flags stay false, so the caller skips every export- and
        // reimport-based check for this format.
        if (!io.lastOk) yield break;

        exported           = true;
        exportedPath       = io.lastPath;
        writerPolygons     = io.lastWriterPolygonCount;
        writerReport       = io.lastWriterReport;

        // This has to run before the reimport: the texture check looks at the folder and may
        // delete loose images that the reimport must not see.
        yield return AfterExport(report, feature, format, folder);

        yield return io.Reimport(format, exportedPath);
        report.Check($"{format}  reimport succeeded", io.lastOk, io.lastMessage);
        // A successful reimport with no root object still counts as not reimported, so later
        // checks can use io.lastRoot without a null test.
        reimported = io.lastOk && io.lastRoot != null;
    }

    // Per-feature work that has to happen between export and reimport (the texture
    // check has to see the folder contents first).
    private IEnumerator AfterExport(RoundTripReport report, string feature, string format, string folder)
    {
        // The feature name is compared as an exact string, so it must match the name RunTextures
        // passes to WriteAndRead.
        if (feature == "Textures") CheckTextureFile(report, format, folder);
        yield return null;
    }

    private bool Available(RoundTripReport report, string format, string what)
    {
        // A format that cannot run is reported as skipped, not failed, and its loop iteration is
        // skipped by the caller.
        if (io.CanRun(format, out var reason)) return true;
        report.Skip($"{format}  {what}", reason);
        return false;
    }

    /// <summary>
    /// Only the meshes are destroyed; null parts and null meshes are passed over.
    /// </summary>
    private static void DestroyParts(List<RoundTripTestPart> parts)
    {
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null && parts[i].mesh != null) Destroy(parts[i].mesh);
    }

    //--------------------------------------------------------------------------------
    // QUADS - the quad record has to survive and a quad must be written as a quad

    private IEnumerator RunQuads(RoundTripReport report)
    {
        report.BeginFormat("QUADS (no tessellation)");
        report.Note("A 3 x 2 grid of quads plus one triangle (7 faces = 6 quads + 1 triangle, 13 triangles) " +
                    "with a face record, as a model imported as quads has. Each format must write 6 four-sided " +
                    "faces and the app's importer must read 6 quads back - not 12 triangles in their place.");

        var parts = new List<RoundTripTestPart> { RoundTripFeatureShapes.QuadPanel() };

        foreach (var format in RoundTripFormatIO.AllFormats)
        {
            // GLB is skipped on purpose because glTF has no quad record; it is never counted as
            // passed.
            if (format == "GLB")
            {
                report.Skip("GLB  quads kept", "glTF 2.0 stores triangles only - a GLB has no way to say 'quad'. Not tested, not passed.");
                continue;
            }
            if (!Available(report, format, "quads kept")) continue;

            yield return WriteAndRead(report, "Quads", format, parts);

            if (exported)
            {
                // A negative count means the writer reported nothing, so the writer check is left
                // out, not failed.
                if (writerPolygons >= 0)
                    report.Check($"{format}  writer sent the quads out as quads", writerPolygons == 6,
                        $"writer reports {writerPolygons} face(s) with more than 3 sides, expected 6" +
                        (writerPolygons == 0 ? " - the face record was not used, every quad left as 2 triangles" : "") +
                        (string.IsNullOrEmpty(writerReport) ? "" : "  [" + writerReport + "]"));

                if (format == "OBJ")
                {
                    // Only OBJ has a text face list this suite can count directly; the other
                    // formats rely on the writer count and the reimport.
                    bool haveFile = RoundTripTopology.CountObjFaces(exportedPath, out int t, out int q, out int ng);
                    report.Check("OBJ  file holds 6 quads + 1 triangle", haveFile && q == 6 && t == 1 && ng == 0,
                        haveFile ? $"f lines: {q} quads, {t} triangles, {ng} n-gons" : "could not read the file");
                }
            }

            if (reimported)
            {
                int bad;
                int tris = RoundTripTopology.Triangles(io.lastRoot, out bad).Count;
                // 13 triangles follows from 6 quads at 2 each plus 1 triangle; any other count
                // means a face was split or lost.
                report.Check($"{format}  triangle count is exact (nothing re-tessellated)",
                             tris == 13 && bad == 0, $"expected 13, got {tris}" + (bad > 0 ? $" ({bad} mesh(es) unreadable)" : ""));

                // The reimport has to keep the quad record too.
                int records = RoundTripTopology.CountFaceRecords(io.lastRoot, out var quads, out var polys);
                report.Check($"{format}  reimport reads 6 quads in 7 faces", quads == 6 && polys == 7,
                             $"{records} face record(s): {quads} of {polys} faces have more than 3 sides" +
                             (records == 0 ? " - the importer kept no quad record, so the model is triangles from here on" : ""));
            }
            // Runs whether or not the reimport succeeded, so each format starts without the
            // previous format's objects in the scene.
            io.DestroyLastRoot();
        }

        DestroyParts(parts);
        report.EndFormat("QUADS (no tessellation)");
    }

    //--------------------------------------------------------------------------------
    // UNMERGED POINTS - a written point twin must stay APART, and the model must be
    // EXACTLY the way it was written

    // The two 2-quad strips of RoundTripFeatureShapes.SeamPair(), after the round trip.
    // Open strip:   the middle edge is two coincident edges - TWO pieces - or the twins were welded.
    // Joined strip: the middle edge is shared - ONE piece - or a point that WAS shared is split,
    //               which is a CRACK that did not exist before the round trip.
    private IEnumerator RunUnmerged(RoundTripReport report)
    {
        report.BeginFormat("UNMERGED POINTS");
        report.Note("Two 2-quad strips. JOINED: the middle edge is shared (6 points). OPEN: the middle edge " +
                    "is two coincident edges (8 points - same position, same UV, same normal, but separate), " +
                    "the way an artist leaves a cut. After the round trip the joined strip must be ONE connected " +
                    "piece and the open strip TWO. One piece where two were written = the points were welded.");

        var parts = RoundTripFeatureShapes.SeamPair();

        // The source shape is counted with the same rule first, so a wrong test shape is told
        // apart from a faulty exporter.
        CountSeamPieces(RoundTripTopology.ComponentCentroids(parts), out int srcJoined, out int srcOpen);
        report.Check("source strips are 1 piece (joined) and 2 pieces (open)", srcJoined == 1 && srcOpen == 2,
                     $"joined {srcJoined}, open {srcOpen}" + (srcJoined == 1 && srcOpen == 2 ? ""
                         : " - THE TEST SHAPE IS WRONG, not the exporter"));

        foreach (var format in RoundTripFormatIO.AllFormats)
        {
            if (!Available(report, format, "unmerged points")) continue;

            yield return WriteAndRead(report, "Unmerged", format, parts);

            if (reimported)
            {
                CountSeamPieces(RoundTripTopology.ComponentCentroids(io.lastRoot, out int bad), out int joined, out int open);

                report.Check($"{format}  joined strip is still one piece", joined == 1,
                    $"expected 1 connected piece, got {joined}" +
                    (joined > 1 ? " - points that were SHARED came back split (the strip has a crack at the seam)" : "") +
                    (joined == 0 ? " - the part did not come back" : "") +
                    (bad > 0 ? " (" + bad + " mesh(es) unreadable)" : ""));

                report.Check($"{format}  open strip is still two pieces (points not merged)", open == 2,
                    $"expected 2 separate pieces, got {open}" +
                    (open == 1 ? " - the coincident points were WELDED into one. " + WeldHint(format) : "") +
                    (open == 0 ? " - the part did not come back" : ""));

                int wrongTris;
                int tris = RoundTripTopology.Triangles(io.lastRoot, out wrongTris).Count;
                // 4 quads in two strips give 8 triangles; the bad-mesh count is not part of this
                // check.
                report.Check($"{format}  triangle count is exact", tris == 8, $"expected 8, got {tris}");
            }
            io.DestroyLastRoot();
        }

        DestroyParts(parts);
        report.EndFormat("UNMERGED POINTS");
    }

    // A piece whose centroid lies 2.5 or more from y = 0 belongs to the open strip,
    // any other piece to the joined strip.
    private static void CountSeamPieces(List<Vector3> centroids, out int joined, out int open)
    {
        joined = open = 0;
        for (int i = 0; i < centroids.Count; i++)
        {
            // The threshold 2.5 only sorts pieces by strip; it assumes the two strips of the seam
            // pair are placed on either side of that height. A joined strip that splits adds to
            // joined, and a welded open strip lowers open.
            if (Mathf.Abs(centroids[i].y) < 2.5f) joined++; else open++;
        }
    }

    private static string WeldHint(string format)
    {
        if (format == "OBJ") return "ObjSceneWriter / ObjWeldPool welded twins that WeldTwins should have kept apart (check WeldTwins.KeepCuts and that the part is not triangle soup).";
        if (format == "LWO") return "LwoSceneWriter / LwoLayerData.PointFor welded twins that WeldTwins should have kept apart (check WeldTwins.KeepCuts and that the part is not triangle soup).";
        if (format == "FBX") return "FBXWriter.JalnoNorPointKeys (writer) or TriLib's reader merge (MergeKeepsSourcePoints) joined twins that WeldTwins should have kept apart.";
        return "The GLB writer or TriLib's glTF reader merged vertices with identical attributes.";
    }

    //--------------------------------------------------------------------------------
    // TEXTURES - a color image saved with the file must come back at all, the right way up

    private IEnumerator RunTextures(RoundTripReport report)
    {
        report.BeginFormat("TEXTURES (saved / embedded)");
        report.Note("One quad with a 64 x 64 four-color texture (bottom-left red, bottom-right green, " +
                    "top-left blue, top-right yellow). OBJ and LWO must REFERENCE it by file name beside the " +
                    "model; FBX and GLB must carry it INSIDE the file (any loose copy is deleted before the " +
                    "reimport, so the reimport can only find the embedded one). Then the app's importer must " +
                    "put it on the material, the right way up.");

        var tex   = RoundTripFeatureShapes.CheckerTexture();
        var parts = new List<RoundTripTestPart> { RoundTripFeatureShapes.CheckerQuad(tex) };

        foreach (var format in RoundTripFormatIO.AllFormats)
        {
            if (!Available(report, format, "texture")) continue;

            yield return WriteAndRead(report, "Textures", format, parts);

            if (reimported)
            {
                var got = RoundTripTopology.FindColorTexture(io.lastRoot, out var where);
                report.Check($"{format}  texture came back on the material", got != null,
                             got != null ? $"{where} ({got.width} x {got.height})"
                                         : "no material under the reimport has a color texture");

                if (got != null)
                {
                    // 64 matches the size the note gives for the checker texture.
                    int size = 64;
                    report.Check($"{format}  texture size survived", got.width == size && got.height == size,
                                 $"expected {size} x {size}, got {got.width} x {got.height}");
                    CheckQuadrants(report, format, got);
                }
            }
            io.DestroyLastRoot();
        }

        DestroyParts(parts);
        Destroy(tex);
        report.EndFormat("TEXTURES (saved / embedded)");
    }

    // Where the application puts the texture when the file cannot carry it - and that the
    // reimport does not quietly find some other copy.
    private void CheckTextureFile(RoundTripReport report, string format, string folder)
    {
        string name = "RT_Checker.png";

        if (format == "OBJ")
        {
            string mtl = Path.ChangeExtension(exportedPath, ".mtl");
            report.Check("OBJ  .mtl references the texture by file name",
                         RoundTripTopology.FileContainsText(mtl, "map_Kd " + name),
                         File.Exists(mtl) ? $"looked for 'map_Kd {name}' (relative, no folder) in " + Path.GetFileName(mtl)
                                          : "no .mtl was written next to the .obj");
            report.Check("OBJ  texture file sits beside the model",
                         File.Exists(Path.Combine(folder, name)), name + " (written as the Export window's texture step does; OBJ cannot embed)");
            // OBJ and LWO return early because they only reference the image, so their loose copy
            // has to stay for the reimport to find it.
            return;
        }
        else if (format == "LWO")
        {
            report.Check("LWO  CLIP references the texture",
                         RoundTripTopology.FileContainsText(exportedPath, name), "looked for '" + name + "' in the CLIP / STIL chunk of " + Path.GetFileName(exportedPath));
            report.Check("LWO  texture file sits beside the model",
                         File.Exists(Path.Combine(folder, name)), name + " (written as the Export window's texture step does; LWO references images, it does not embed them)");
            return;
        }
        else if (format == "GLB")
        {
            bool embedded = RoundTripTopology.GlbImages(exportedPath, out int buffers, out int external, out string what);
            report.Check("GLB  texture is embedded in the file", embedded && buffers >= 1 && external == 0, what);
        }
        else
        {
            bool inside = RoundTripTopology.FileContainsPng(exportedPath);
            report.Check("FBX  texture is embedded in the file", inside,
                         inside ? "PNG data found inside " + Path.GetFileName(exportedPath)
                                : "no PNG data inside the file - the texture was referenced, not embedded (FbxSceneExporter.embedTextures = " + (io.fbxExporter != null ? io.fbxExporter.embedTextures.ToString() : "?") + ")");
        }

        // A loose copy beside the file would let the reimport take the texture "from a file on disk"
        // and hide an exporter that does not embed. Say so where it happened, and out of the way.
        string[] loose = Directory.GetFiles(folder, "*.png");
        if (loose.Length > 0)
        {
            report.Note(format + " also wrote " + loose.Length + " loose image(s) beside the file (" +
                        Path.GetFileName(loose[0]) + (loose.Length > 1 ? ", ..." : "") +
                        "); deleted before the reimport so only the embedded copy can be found.");
            // A deletion failure is ignored; a locked file may then stay in the folder and be
            // found by the reimport.
            for (int i = 0; i < loose.Length; i++) { try { File.Delete(loose[i]); } catch (System.Exception) { /* may be locked, not fatal */ } }
        }
    }

    private void CheckQuadrants(RoundTripReport report, string fmt, Texture got)
    {
        // The order BL, BR, TL, TR is the index order that both the hints below and
        // CheckerColorName rely on.
        var want = RoundTripFeatureShapes.CheckerColors();     // BL, BR, TL, TR
        Color32[] read;
        // A texture that cannot be read is reported as one failed check instead of ending the
        // suite.
        try { read = RoundTripTopology.SampleQuadrants(got); }
        catch (System.Exception e)
        {
            report.Check(fmt + "  texture reads back the right way up", false, "could not read the texture: " + e.Message);
            return;
        }

        bool all = true;
        string detail = "";
        for (int i = 0; i < 4; i++)
        {
            bool same = RoundTripTopology.ColorClose(want[i], read[i], colorTolerance);
            all &= same;
            detail += (i > 0 ? ", " : "") + RoundTripFeatureShapes.CheckerColorName(i) + " " + RoundTripTopology.C(read[i]) + (same ? "" : " WRONG");
        }
        if (!all)
        {
            // Name the common mistakes, because "wrong" alone does not say what to look at.
            if (RoundTripTopology.ColorClose(want[0], read[2], colorTolerance) && RoundTripTopology.ColorClose(want[2], read[0], colorTolerance)) detail += "  <-- the image is UPSIDE DOWN (V flip)";
            else if (RoundTripTopology.ColorClose(want[0], read[1], colorTolerance) && RoundTripTopology.ColorClose(want[1], read[0], colorTolerance)) detail += "  <-- the image is MIRRORED left to right (U flip)";
            else if (RoundTripTopology.ColorClose(want[0], read[3], colorTolerance)) detail += "  <-- the image is rotated 180 degrees";
        }
        report.Check(fmt + "  texture reads back the right way up, right colors", all, detail);
    }

    //--------------------------------------------------------------------------------
    // ORIGIN - a model that is not on the origin must come back unchanged

    // After the round trip the same model is checked against the source: it must still be a 2x2x2 box
    // at its offset position, not shrunk (which would mean the export scaled it) and not at the origin
    // (which is what "center this bounding box" or "stand it on the ground" do).
    private IEnumerator RunOrigin(RoundTripReport report)
    {
        report.BeginFormat("ORIGIN (no re-center, no scale)");

        var parts = new List<RoundTripTestPart> { RoundTripFeatureShapes.OffsetBox() };
        var meshes = new List<Mesh> { parts[0].mesh };
        var matrices = new List<Matrix4x4> { parts[0].matrix };
        var owners = new List<int> { 0 };
        // The source is measured with the same fingerprint code as the reimport, so both sides
        // share one bounds calculation.
        var src = RoundTripFingerprint.FromParts("source", meshes, matrices, owners);

        Vector3 srcCenter = (src.boundsMin + src.boundsMax) * 0.5f;
        Vector3 srcSize = src.Size();

        report.Note("A 2 x 2 x 2 box at " + V(RoundTripFeatureShapes.OffsetBoxPosition) +
                    ", scale exactly 1 - its bounds do not touch the origin on any axis. It must come back " +
                    "centered at " + V(srcCenter) + " and measuring " + V(srcSize) + ". A writer that centers, " +
                    "grounds or rescales the model moves one of those numbers.");

        foreach (var format in RoundTripFormatIO.AllFormats)
        {
            if (!Available(report, format, "origin")) continue;

            yield return WriteAndRead(report, "Origin", format, parts);

            if (reimported)
            {
                var got = RoundTripFingerprint.FromHierarchy(format + " reimport", io.lastRoot);
                if (!got.valid)
                {
                    report.Check(format + "  reimport produced geometry", false, got.Describe());
                }
                else
                {
                    Vector3 size = got.Size();
                    Vector3 center = (got.boundsMin + got.boundsMax) * 0.5f;

                    // Each axis is judged against its own source extent, so a 2-unit side may
                    // drift by 0.01 at most (2 * 0.005).
                    bool scaleOk = Near(srcSize.x, size.x, srcSize.x)
                                && Near(srcSize.y, size.y, srcSize.y)
                                && Near(srcSize.z, size.z, srcSize.z);
                    report.Check(format + "  size unchanged (no scaling)", scaleOk,
                                 "expected " + V(srcSize) + ", got " + V(size) +
                                 "  (ratio " + Ratio(size.x, srcSize.x) + " / " + Ratio(size.y, srcSize.y) + " / " + Ratio(size.z, srcSize.z) + ")");

                    // The center can be mirrored on one axis by a handedness convention, which is
                    // not a defect - so a mirrored match counts as staying in place.
                    bool centerOk = CenterMatches(srcCenter, center, srcSize, out var mirrored);
                    string note = "";
                    if (!centerOk)
                    {
                        // These hints are tried in order and only the first match is shown: a
                        // center within 0.01 of the origin means re-centered, a min Y within 0.01
                        // of zero means grounded, otherwise a failed size check points at a unit
                        // factor.
                        if (center.magnitude < 0.01f) note = "  <-- it was moved to the ORIGIN (re-centered)";
                        else if (Mathf.Abs(got.boundsMin.y) < 0.01f) note = "  <-- it was GROUNDED (min Y moved to 0)";
                        else if (!scaleOk) note = "  <-- the position moved with the scale: a unit factor, see the size line";
                    }
                    report.Check(format + "  model stayed where it was written (not re-centered)", centerOk,
                                 "expected center " + V(srcCenter) + ", got " + V(center) +
                                 (centerOk && mirrored != null ? "  (matched after mirroring " + mirrored + " - a handedness convention, not a fault)" : "") +
                                 note);
                }
            }
            io.DestroyLastRoot();
        }

        DestroyParts(parts);
        report.EndFormat("ORIGIN (no re-center, no scale)");
    }

    // X/Y/Z mirrors are legitimate for every format (they are how a handedness difference is drawn);
    // a scale or a move is not. So the center is allowed to be mirrored as long as that is all that
    // happened to it - and checked that it really is a mirror, not just "something changed".
    private static bool CenterMatches(Vector3 want, Vector3 got, Vector3 size, out string mirrored)
    {
        // Only the identity and single-axis mirrors are tried, in that order, so an unmirrored
        // match is reported with no axis name. Two-axis mirrors and rotations are never accepted.
        var options = new[] { Vector3.one, new Vector3(-1, 1, 1), new Vector3(1, -1, 1), new Vector3(1, 1, -1) };
        string[] names = { null, "X", "Y", "Z" };
        // The tolerance scales with whichever is larger, the box size or the distance from the
        // origin, so a far-off model is not failed on float rounding in its position.
        float reference = Mathf.Max(size.magnitude, want.magnitude);
        for (int i = 0; i < options.Length; i++)
        {
            Vector3 c = Vector3.Scale(got, options[i]);
            if (Near(want.x, c.x, reference) && Near(want.y, c.y, reference) && Near(want.z, c.z, reference))
            {
                mirrored = names[i];
                return true;
            }
        }
        mirrored = null;
        return false;
    }

    private static bool Near(float want, float got, float reference)
    {
        // Tolerance is 0.5% of the reference magnitude, never below 0.0005. Example: reference 2
        // gives 0.01; reference 0 still allows 0.0005, so a zero-sized axis is not held to exact
        // equality.
        float tolerance = Mathf.Max(Mathf.Abs(reference) * 0.005f, 0.0005f);
        return Mathf.Abs(want - got) <= tolerance;
    }

    private static string Ratio(float got, float want)
    {
        // A zero or near-zero expected size has no meaningful ratio, so "n/a" is shown instead of
        // dividing by it.
        return Mathf.Abs(want) < 1e-6f ? "n/a" : (got / want).ToString("0.#####");
    }

    //--------------------------------------------------------------------------------
    // NON-PLANAR POLYGONS - a warped n-gon has no single right triangulation, so the
    // triangles a format wrote for it must come back, corner for corner

    // Two warped polygons - a quad with one corner lifted, and a 5-gon - each written WITH its
    // face record (the common case: a model imported as quads). Then every source triangle is
    // looked for in the reimport, and an exact count is required.
    //
    // A different triangulation of the SAME polygon is the failure: a quad cut on the other
    // diagonal is a different surface (the lifted corner lands in the middle of the patch), and
    // on a real model a re-cut quad can be the difference between a knee and a spear through it.
    private IEnumerator RunNonPlanar(RoundTripReport report)
    {
        report.BeginFormat("NON-PLANAR POLYGONS");
        report.Note("A warped quad (one corner lifted 0.5, split on its 1-3 diagonal) and a warped pentagon " +
                    "(split ear-clip style, not as a fan), both with a face record. Every source triangle must " +
                    "come back with the same three corners. A different diagonal is a different surface - on a " +
                    "real model that is a face cutting through it.");

        var parts  = new List<RoundTripTestPart> { RoundTripFeatureShapes.WarpedPolys() };
        // The order matters: indices 0 and 1 must be the quad's triangles and the rest the
        // pentagon's, because the checks below read match by position.
        var want   = RoundTripTopology.Triangles(parts);     // the quad's two triangles, then the pentagon's
        var source = RoundTripFingerprint.FromParts("source", new List<Mesh> { parts[0].mesh },
                                                    new List<Matrix4x4> { parts[0].matrix }, new List<int> { 0 });

        foreach (var format in RoundTripFormatIO.AllFormats)
        {
            if (!Available(report, format, "non-planar polygons")) continue;

            yield return WriteAndRead(report, "NonPlanar", format, parts);

            if (exported && writerPolygons >= 0)
                report.Note($"{format} writer: {writerPolygons} face(s) written with more than 3 sides" + (string.IsNullOrEmpty(writerReport) ? "" : "  [" + writerReport + "]"));

            if (reimported)
            {
                var got = RoundTripTopology.Triangles(io.lastRoot, out int bad);
                report.Check($"{format}  triangle count is exact", got.Count == want.Count && bad == 0,
                             $"expected {want.Count}, got {got.Count}" + (bad > 0 ? $" ({bad} unreadable)" : ""));

                // A match found after mirroring on one axis is accepted and only noted, the same
                // way the origin check treats handedness.
                var match = RoundTripTopology.BestTriangleMatch(want, got, triangleTolerance, out var mirrored);
                string note = mirrored != null ? " (after mirroring " + mirrored + " - handedness, not a fault)" : "";

                // The first two source triangles are the quad's; its diagonal is what the format's
                // quad parameterisation has to get right.
                bool quadOk = match.Length >= 2 && match[0] && match[1];
                report.Check($"{format}  warped quad kept its source diagonal", quadOk,
                             quadOk ? "both triangles found" + note
                                    : "the quad came back cut on the OTHER diagonal (or not at all) - a different surface. " +
                                      "A reader splits a quad from its first corner, so the writer has to start the quad on " +
                                      "the source diagonal (FbxQuadMeshSwap.AddQuadOnSourceDiagonal does this for FBX) or write " +
                                      "a warped quad as its two triangles.");

                int fan = 0;
                // Every pentagon triangle must be found; one missing triangle fails the check.
                for (int i = 2; i < match.Length; i++) if (match[i]) fan++;
                bool fanOk = fan == match.Length - 2;
                report.Check($"{format}  warped pentagon kept its source triangles", fanOk,
                             $"{fan} of {match.Length - 2} triangles found" + note +
                             (fanOk ? "" : " - it was re-triangulated (usually a fan from its first corner). A warped n-gon has " +
                                          "no single right triangulation, so only writing it as its triangles brings the surface back."));

                // And the overall shape still carries its warp (a flat pentagon would pass a count check).
                var fp = RoundTripFingerprint.FromHierarchy(format + " reimport", io.lastRoot);
                // With no valid fingerprint the Z extent is taken as 0, so a missing model fails
                // the warp check along with a flattened one.
                float wantZ = source.Size().z, gotZ = fp.valid ? fp.Size().z : 0f;
                report.Check($"{format}  warp depth survived (not flattened)", fp.valid && Near(wantZ, gotZ, wantZ),
                             $"Z extent expected {wantZ:0.####}, got {gotZ:0.####}");
            }
            io.DestroyLastRoot();
        }

        DestroyParts(parts);
        report.EndFormat("NON-PLANAR POLYGONS");
    }

    private static string V(Vector3 v) { return "(" + v.x.ToString("0.###") + ", " + v.y.ToString("0.###") + ", " + v.z.ToString("0.###") + ")"; }
}
