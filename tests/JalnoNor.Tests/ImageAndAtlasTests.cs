/*
 * Checks the barcode row decoder and normalizer against a synthesised EAN-13 scan line, and alpha
 * dilation on a one-row texture. It also covers UV atlas unwrapping of a box mesh, both
 * BlendHeader layouts, and CubePano's direction mappings.
 */
using System.Text;
using UnityEngine;
using Xunit;

public class ImageAndAtlasTests
{
    // EAN-13 modules for 4006381333931, built from the published L/G/R tables.
    static float[] Ean13Row(string code)
    {
        string[] l = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        string[] g = { "0100111", "0110011", "0011011", "0100001", "0011101", "0111001", "0000101", "0010001", "0001001", "0010111" };
        string[] r = { "1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100" };
        string[] parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };
        // Modules run: start guard, six left digits coded by the first digit's L/G pattern, centre
        // guard, six right digits from r, end guard. That makes 3 + 42 + 5 + 42 + 3 = 95.
        StringBuilder bits = new StringBuilder("101");
        string p = parity[code[0] - '0'];
        for (int i = 1; i <= 6; i++) bits.Append(p[i - 1] == 'L' ? l[code[i] - '0'] : g[code[i] - '0']);
        bits.Append("01010");
        for (int i = 7; i <= 12; i++) bits.Append(r[code[i] - '0']);
        bits.Append("101");
        // Ten quiet modules pad each side and every module spans three samples, so the row holds
        // 345 values.
        float[] row = new float[(95 + 20) * 3];
        for (int i = 0; i < row.Length; i++)
        {
            // For i = 30, m = 0 is the first start-guard module, a '1', so it is dark at 0.1.
            // Samples outside modules 0 to 94 stay light at 0.9.
            int m = i / 3 - 10;
            row[i] = m >= 0 && m < 95 && bits[m] == '1' ? 0.1f : 0.9f;
        }
        return row;
    }

    [Fact]
    public void BarcodeScannerReadsAnEan13LineInEitherDirection()
    {
        float[] row = Ean13Row("4006381333931");
        Assert.Equal("4006381333931", BarcodeScanner.DecodeRow(row));
        // Reversing the samples gives the same bars read right to left, which DecodeRow must still
        // decode.
        System.Array.Reverse(row);
        Assert.Equal("4006381333931", BarcodeScanner.DecodeRow(row));
        Assert.Equal("0036000291452", BarcodePatterns.Normalize("036000 291452"));
        // The valid code with only its last digit changed normalizes to an empty string.
        Assert.Equal("", BarcodePatterns.Normalize("4006381333932"));
    }

    [Fact]
    public void AlphaDilationGrowsColourIntoEmptyPixelsAndKeepsAlpha()
    {
        Texture2D tex = new Texture2D(4, 1, TextureFormat.RGBA32, false);
        tex.SetPixels(new[] { new Color(1f, 0f, 0f, 1f), new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f), new Color(0f, 0f, 0f, 0f) });
        // Two passes reach pixels 1 and 2 but not pixel 3, which is three steps from the only
        // opaque pixel. The spread colour leaves alpha at zero.
        AlphaDilation.DilateTexture(tex, 2);
        Color c1 = tex.GetPixel(1, 0), c2 = tex.GetPixel(2, 0), c3 = tex.GetPixel(3, 0);
        Assert.Equal(1f, c1.r, 2);
        Assert.Equal(0f, c1.a, 2);
        Assert.Equal(1f, c2.r, 2);
        Assert.Equal(0f, c3.r, 2);
    }

    [Fact]
    public void UvAtlasPacksACubeInsideTheAtlas()
    {
        Mesh cube = BoxMeshFactory.BuildBoxMesh();
        var input = new CWUVAtlasBridge.UnwrapInput { positions = cube.vertices, indices = cube.triangles };
        var opts = new CWUVAtlasBridge.UnwrapOptions { resolution = 256, padding = 2 };
        CWUVAtlasBridge.UnwrapResult r;
        string error;
        Assert.True(CWUVAtlasBridge.TryUnwrap(input, opts, out r, out error), error);
        // The box gives six charts, and there is one xref for each output UV.
        Assert.Equal(6, r.chartCount);
        Assert.Equal(r.uvs.Length, r.xrefs.Length);
        foreach (Vector2 uv in r.uvs)
        {
            Assert.InRange(uv.x, 0f, 1f);
            Assert.InRange(uv.y, 0f, 1f);
        }
        Assert.InRange(r.utilization, 0.05f, 1f);
    }

    [Fact]
    public void BlendHeaderReadsOldAndNewLayouts()
    {
        BlendHeader old = BlendHeader.Parse(Encoding.ASCII.GetBytes("BLENDER-v293REND"));
        Assert.Equal(8, old.pointerSize);
        Assert.Equal(293, old.version);
        Assert.Equal(24, old.blockHeaderSize);
        // Both inputs carry bytes past the header, and the parsed header size shows where parsing
        // stops.
        BlendHeader fresh = BlendHeader.Parse(Encoding.ASCII.GetBytes("BLENDER17-01v0500xxxx"));
        Assert.True(fresh.newStyle);
        Assert.Equal(500, fresh.version);
        Assert.Equal(17, fresh.headerSize);
        Assert.Equal(32, fresh.blockHeaderSize);
    }

    [Fact]
    public void CubePanoMapsFaceCentresToTheirAxes()
    {
        Vector3 front = JalnoNor.Skybox.CubePano.FaceUVToDirection(JalnoNor.AssetForge.CubeFace.Front, 0.5f, 0.5f);
        Assert.Equal(1f, front.z, 4);
        Vector2 uv = JalnoNor.Skybox.CubePano.DirectionToPanoUV(Vector3.up);
        Assert.Equal(1f, uv.y, 4);
        Vector2 side = JalnoNor.Skybox.CubePano.DirectionToPanoUV(Vector3.right);
        // A right-pointing direction lands three quarters of the way across the panorama, and
        // straight up lands at its top edge.
        Assert.Equal(0.75f, side.x, 4);
    }
}
