/*
 * Round-trips an LWO2 chunk stream from LwoBinaryWriter through LwoParser and checks JsonValue
 * parsing and rejection. It also checks one Catmull-Clark level of LwoSubdivider on a cube cage,
 * MechaLinePattern's output, and IconSurfaceBuilder.Shrink in soft and hard alpha modes.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class LwoAndPatternTests
{
    [Fact]
    public void LwoParserReadsALayerWrittenByTheLwoWriter()
    {
        var w = new LwoBinaryWriter();
        // Each BeginChunk is closed by its own EndChunk, and the FORM chunk opened here is closed
        // last, enclosing all the others.
        w.BeginChunk("FORM"); w.ID4("LWO2");
        w.BeginChunk("TAGS"); w.S0("Skin"); w.EndChunk();
        w.BeginChunk("LAYR"); w.U2(0); w.U2(0); w.Vec12(Vector3.zero); w.S0("Body"); w.EndChunk();
        w.BeginChunk("PNTS");
        foreach (var p in new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) }) w.Vec12(p);
        w.EndChunk();
        // A FACE polygon is written as its vertex count followed by four VX indices into the PNTS
        // list.
        w.BeginChunk("POLS"); w.ID4("FACE"); w.U2(4); for (int i = 0; i < 4; i++) w.VX(i); w.EndChunk();
        // The PTAG entry maps polygon 0 to tag index 0, the "Skin" entry of TAGS.
        w.BeginChunk("PTAG"); w.ID4("SURF"); w.VX(0); w.U2(0); w.EndChunk();
        w.EndChunk();

        LwoDocument doc = LwoParser.Parse(w.ToArray());

        Assert.Equal("Skin", doc.tags[0]);
        Assert.Equal("Body", doc.layers[0].name);
        Assert.Equal(4, doc.layers[0].points.Count);
        Assert.Equal(new[] { 0, 1, 2, 3 }, doc.layers[0].polygons[0]);
        Assert.Equal(new Vector3(1, 1, 0), doc.layers[0].points[2]);
    }

    [Fact]
    public void JsonValueParsesNestedValuesAndRefusesBrokenText()
    {
        JsonValue root = JsonValue.Parse("{\"name\":\"a\\u0041\",\"list\":[1,2.5,{\"x\":true}],\"n\":null}");
        Assert.Equal("aA", root.Str("name"));
        Assert.Equal(3, root.Member("list").Count);
        // AsInt turns the 2.5 element into 2, and Str gives the boolean member as the text "true".
        Assert.Equal(2, root.Member("list").At(1).AsInt(0));
        Assert.Equal("true", root.Member("list").At(2).Str("x"));
        Assert.Null(root.Member("missing"));
        // A trailing comma makes Parse return null and leaves a message in LastError.
        Assert.Null(JsonValue.Parse("{\"a\":1,}"));
        Assert.NotEqual("", JsonValue.LastError);
    }

    [Fact]
    public void LwoSubdividerSmoothsACubeIntoTwentyFourQuadsInsideTheCage()
    {
        var layer = new LwoLayer();
        // Bits 0, 1 and 2 of i give x, y and z, scaled to ±1, so point 7 is the corner (1, 1, 1).
        for (int i = 0; i < 8; i++) layer.points.Add(new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2f - Vector3.one);
        int[][] faces = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (int[] f in faces) { layer.polygons.Add(f); layer.polygonSurfaceTag.Add(0); layer.polygonIsSubpatch.Add(true); }

        int levels;
        // One level splits each quad into four, 6 × 4 = 24, and adds one point per edge and one
        // per face: 8 + 12 + 6 = 26.
        LwoLayer smooth = LwoSubdivider.Subdivide(layer, 1, false, out levels);

        Assert.Equal(1, levels);
        Assert.Equal(24, smooth.polygons.Count);
        Assert.Equal(26, smooth.points.Count);
        // Catmull-Clark pulls a cube corner (distance sqrt 3) in to 5/9 of the way on each axis.
        Assert.Equal(5f / 9f, smooth.points[7].x, 4);
        foreach (Vector3 p in smooth.points) Assert.True(p.magnitude < Mathf.Sqrt(3f) - 0.01f);
    }

    [Fact]
    public void MechaLinePatternDrawsLinesIntoHeightAndMask()
    {
        var settings = new GameObject("mecha test").AddComponent<MechaLineSettings>();
        settings.lines = 2;
        settings.detail = 64;
        settings.vary = false;

        MechaLinePattern.Result r = MechaLinePattern.Build(settings, 7, 8f);

        Assert.Equal("", r.problem);
        Assert.Equal(r.w * r.h, r.mask.Length);
        Assert.Equal(2, r.linesDrawn);
        int covered = 0;
        foreach (Color32 c in r.mask) if (c.r > 128) covered++;
        // At least one pixel must be drawn but no more than half the mask, so the lines mark the
        // mask without filling it.
        Assert.InRange(covered, 1, r.mask.Length / 2);
        Assert.True(r.thinnestPx > 0f);
    }

    [Fact]
    public void IconShrinkAveragesCoverageAndHardSnapsAlpha()
    {
        var builder = new GameObject("icon test").AddComponent<IconSurfaceBuilder>();
        // 4x4 canvas: the left column white and opaque, the rest transparent black.
        var canvas = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        var px = new Color[16];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                px[y * 4 + x] = x == 0 ? Color.white : new Color(0f, 0f, 0f, 0f);
        canvas.SetPixels(px);
        Texture2D soft = builder.Shrink(canvas, 2, false);
        Color left = soft.GetPixel(0, 0), right = soft.GetPixel(1, 0);
        // Half the 2x2 block is covered, and the transparent black does not darken the white.
        Assert.Equal(0.5f, left.a, 2);
        Assert.Equal(1f, left.r, 2);
        Assert.Equal(0f, right.a, 2);
        Texture2D hard = builder.Shrink(canvas, 2, true);
        // Hard snapping turns the half-covered block fully opaque and keeps the empty one at 0.
        Assert.Equal(1f, hard.GetPixel(0, 1).a, 2);
        Assert.Equal(0f, hard.GetPixel(1, 1).a, 2);
    }
}
