/*
 * Checks the parsers and writers for names and file formats: slot detection from texture set file
 * names, the decal sidecar text, the settings JSON, DXF headers behind a UTF-8 byte order mark,
 * and UUIDs and zlib buffers in Rhino archives. Each test parses or round-trips a small input
 * built in place.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using JalnoNor.PBR;
using UnityEngine;
using Xunit;

public class NamingAndFileFormatTests
{
    [Fact]
    public void TextureSetNamesReadTheirSlot()
    {
        // Suffixes such as nor_dx, diff, Gloss and ORM set the slot, the DirectX normal flag,
        // roughness inversion and the packed layout. A name with no known suffix gives slot None,
        // and the suffix RecommendedSuffix gives for Mask must classify back as Mask.
        PbrSetMatch m = PbrSetNaming.Classify("metal_plate_nor_dx_1k.png");
        Assert.Equal(PbrSetSlot.Normal, m.slot);
        Assert.True(m.normalIsDirectX);
        Assert.Equal(PbrSetSlot.Color, PbrSetNaming.Classify("metal_plate_diff_1k.jpg").slot);
        Assert.True(PbrSetNaming.Classify("Rocks_2K_Gloss.jpg").invertToRoughness);
        Assert.Equal(PbrPackedLayout.ORM, PbrSetNaming.Classify("T_Bolt_ORM.png").layout);
        Assert.Equal(PbrSetSlot.None, PbrSetNaming.Classify("bolt_brown.png").slot);
        Assert.Equal(PbrSetSlot.Mask, PbrSetNaming.Classify("Decal" + PbrSetNaming.RecommendedSuffix(PbrSetSlot.Mask) + ".png").slot);
    }

    [Fact]
    public void DecalSidecarRoundTripsThroughTheKeyValueLines()
    {
        PbrDecalData d = new PbrDecalData();
        // The name holds a newline and a backslash, so the round trip covers characters that could
        // break a line-based key-value format.
        d.decalName = "Rivet\nline two \\ end";
        d.localPos = new Vector3(0.1f, -2.5f, 3.25f);
        d.rotationDeg = 33.3f;
        d.flipX = true;
        string text = PbrDecalSidecarText.ToText(new List<PbrDecalData> { d });
        List<PbrDecalData> back = PbrDecalSidecarText.Parse(text);
        Assert.Single(back);
        Assert.Equal(d.decalName, back[0].decalName);
        Assert.Equal(d.localPos, back[0].localPos);
        Assert.Equal(d.rotationDeg, back[0].rotationDeg);
        Assert.True(back[0].flipX);
    }

    [Fact]
    public void SettingsJsonKeepsEscapedValues()
    {
        var map = new Dictionary<string, string> { { "key", "a\"b\\c\nd" }, { "model", "x" } };
        Dictionary<string, string> back = RegistrationJson.Parse(RegistrationJson.Write(map));
        Assert.Equal(map, back);
        // A number value comes back as its text. Input that is not JSON gives an empty map, not an
        // exception.
        Assert.Equal("3", RegistrationJson.Parse("{\"n\": 3, \"o\": {\"x\": \"y\"}}")["n"]);
        Assert.Empty(RegistrationJson.Parse("not json"));
    }

    [Fact]
    public void DxfSavedAsUtf8WithAByteOrderMarkKeepsItsHeader()
    {
        string dxf = "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1015\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nEOF\n";
        // GetPreamble on UTF8Encoding(true) gives the three byte order mark bytes, which are
        // placed before the ASCII text. The parser must still read the version and units behind
        // them.
        DxfDocument doc = DxfParser.Parse(new System.Text.UTF8Encoding(true).GetPreamble().Concat(System.Text.Encoding.ASCII.GetBytes(dxf)).ToArray());
        Assert.Equal("AC1015", doc.version);
        Assert.Equal(4, doc.unitsCode);
    }

    [Fact]
    public void RhinoArchiveReadsUuidsStringsAndZlibBuffers()
    {
        byte[] id = RhinoArchive.UuidBytes(RhinoArchive.MeshClassIdString);
        int o = 0;
        Assert.Equal(RhinoArchive.MeshClassIdString, RhinoArchive.ReadUuid(id, ref o));

        byte[] payload = new byte[300];
        for (int i = 0; i < payload.Length; i++) payload[i] = (byte)(i % 7);
        MemoryStream z = new MemoryStream();
        // DeflateStream writes raw deflate data only, so the two zlib header bytes are written
        // first. Passing leaveOpen as true keeps z usable after the deflate stream is disposed and
        // flushed.
        z.WriteByte(0x78); z.WriteByte(0x9C);
        using (var deflate = new DeflateStream(z, CompressionMode.Compress, true)) deflate.Write(payload, 0, payload.Length);
        byte[] zlib = z.ToArray();
        MemoryStream file = new MemoryStream();
        var w = new BinaryWriter(file);
        w.Write(payload.Length); w.Write(0u); w.Write((byte)1);
        w.Write(0x40008000u); w.Write(zlib.Length + 4); w.Write(zlib); w.Write(0u);
        byte[] bytes = file.ToArray();
        o = 0;
        uint size;
        // The buffer must inflate back to the 300 bytes, and the offset must end past every byte
        // written, including the trailing value.
        Assert.Equal(payload, RhinoArchive.ReadCompressedBuffer(bytes, ref o, 4, out size));
        Assert.Equal(bytes.Length, o);
    }
}
