using UnityEngine;
using Xunit;

public class TextStampTests
{
    static TextDecalManager Manager()
    {
        GameObject go = new GameObject("text-stamps");
        TextDecalManager m = go.AddComponent<TextDecalManager>();
        m.generator = go.AddComponent<TextStampGenerator>();
        m.fontLibrary = go.AddComponent<RuntimeFontLibrary>();
        m.fontLibrary.BuildList();
        return m;
    }

    // Counts the texels over half covered; every drawn texel must be in the stamp colour, white.
    static int Opaque(Texture2D tex)
    {
        int n = 0;
        foreach (Color32 c in tex.GetPixels32())
        {
            if (c.a > 0) Assert.Equal(new Color32(255, 255, 255, c.a), c);
            if (c.a > 127) n++;
        }
        return n;
    }

    [Fact]
    public void CreateDrawsTheTextIntoAStampSizedToItsGlyphs()
    {
        TextDecalManager m = Manager();
        Assert.Equal(0, m.Create("H", 0));
        Assert.Equal(1, m.Create("HH", 0));
        Texture2D one = m.decals[0].texture, two = m.decals[1].texture;

        // Glyph pixels on a clear ground; a second H adds one advance and the same ink.
        Assert.Equal(0f, one.GetPixel(0, 0).a);
        Assert.Equal(one.height, two.height);
        Assert.InRange(two.width - one.width, one.width / 3, one.width);
        Assert.InRange(Opaque(two), Opaque(one) * 19 / 10, Opaque(one) * 21 / 10);
        Assert.Equal(-1, m.Create("   ", 0));
    }
}
