/*
 * Feeds a grey image with a bright Gaussian spot at its centre through the photo pipeline and
 * checks that brightness becomes raised height, with normals and ambient occlusion shaped around
 * the bump. It also checks preset JSON handling: a valid preset applies and its name reads back,
 * while a preset made only of a depth section is refused.
 */
using JalnoNor.PBR.Photo;
using Xunit;

public class PhotoPipelineTests
{
    [Fact]
    public void BrightBumpBecomesRaisedHeightWithOutwardNormals()
    {
        const int n = 64;
        PhotoImageRGBA img = new PhotoImageRGBA(n, n);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = x - n / 2f, dy = y - n / 2f;
                // Brightness is 0.8 at the centre and falls to 0.2. At 5 texels out, exp(-25 / 60)
                // ≈ 0.66 gives about 0.6, and at corner texel (5, 5), where dx = dy = -27, it is
                // 0.2.
                float v = 0.2f + 0.6f * (float)System.Math.Exp(-(dx * dx + dy * dy) / 60.0);
                int i = (y * n + x) * 4;
                img.data[i] = img.data[i + 1] = img.data[i + 2] = v;
                img.data[i + 3] = 1f;
            }
        }
        PhotoParams p = PhotoParams.AppDefault();
        // The preset turns off flatten, uses brightness for detail, and zeroes macro amount,
        // detilt and edge fade; err carries the reason shown if it fails.
        Assert.True(PhotoPresetIO.ApplyPresetJson("{\"name\":\"Bump\",\"global\":{\"flatten\":false},\"height\":{\"detailMode\":\"brightness\",\"macroAmount\":0,\"detilt\":\"off\",\"edgeFade\":0}}", p, out string err), err);
        Assert.Equal("Bump", PhotoPresetIO.ReadBaseName("{\"name\":\"Bump\"}"));
        Assert.False(PhotoPresetIO.ApplyPresetJson("{\"depth\":{\"mode\":\"guess\"}}", p, out err));

        // Prepare returns the prepared input together with the parameters it actually runs with,
        // and RunPrepared must be given those parameters.
        PhotoMapSet maps = PhotoPipeline.RunPrepared(PhotoPipeline.Prepare(img, p, out PhotoParams run), run);
        // Index of the centre texel (32, 32) in the one-channel height map: 32 * 64 + 32 = 2080.
        int c = n / 2 * n + n / 2;
        Assert.True(maps.height.data[c] > maps.height.data[5 * n + 5] + 0.3f);
        // Left of the bump the surface faces left (red below 0.5); above it, it faces up (green above 0.5).
        Assert.True(maps.normal.data[(n / 2 * n + n / 2 - 6) * 4] < 0.5f);
        Assert.True(maps.normal.data[((n / 2 - 6) * n + n / 2) * 4 + 1] > 0.5f);
        // Ambient occlusion on top of the bump must be at least as high as 10 texels to its left.
        Assert.True(maps.ao.data[c] >= maps.ao.data[(n / 2) * n + n / 2 - 10]);
        Assert.Null(maps.subjectMatte);
    }
}
