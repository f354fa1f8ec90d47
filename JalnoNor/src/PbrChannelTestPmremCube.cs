using System.IO;
using UnityEngine;

/// <summary>
/// Builds a multi-mip cubemap from PMREM level slices stored as raw float RGBA files. Every face
/// texel samples its level as an equirectangular map along the texel's cube direction.
/// </summary>
public class PbrChannelTestPmremCube : MonoBehaviour
{
    public string folder = "PbrChannelTest/Inputs/pmrem_studio";
    public int levels = 7;
    public int srcWidth = 512;
    public int srcHeight = 256;
    public int faceSize = 512;     // mip 0 face resolution

    /// <summary>When false, the rows of every face are flipped vertically.</summary>
    public bool rowZeroIsTop = true;

    public Cubemap cube;
    public string lastNote = "not built";
    private float[][] data;   // per level: RGBA float, row 0 = first file row

    public Cubemap Build(string repoRoot)
    {
        // The cube is built once and cached; changing levels, folder or rowZeroIsTop afterwards
        // has no effect until cube is cleared.
        if (cube != null) return cube;

        data = new float[levels][];
        for (int l = 0; l < levels; l++)
        {
            string path = Path.Combine(repoRoot, folder, "level" + l + ".bin");
            if (!File.Exists(path))
            {
                lastNote = "missing " + path;
                Debug.LogError("[PbrChannelTest] " + lastNote);
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // Each file is raw 32-bit floats in RGBA order, row-major at srcWidth × srcHeight; a
            // trailing partial float is dropped.
            float[] f = new float[bytes.Length / 4];
            System.Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
            data[l] = f;
        }

        // The cube is RGBAHalf with a full mip chain, so a 512 face gives 10 mips (512 down to 1)
        // while only `levels` source levels exist.
        cube = new Cubemap(faceSize, TextureFormat.RGBAHalf, true);
        cube.name = "PbrChannelTest three PMREM";
        cube.filterMode = FilterMode.Trilinear;

        int mipCount = cube.mipmapCount;
        for (int mip = 0; mip < mipCount; mip++)
        {
            // Mips beyond the stored levels reuse the last level.
            int lvl = Mathf.Min(mip, levels - 1);
            // This is the face size at this mip, for example 512 >> 3 = 64, and it never goes
            // below 1.
            int s = Mathf.Max(1, faceSize >> mip);
            for (int face = 0; face < 6; face++)
            {
                Color[] px = new Color[s * s];
                for (int y = 0; y < s; y++)
                {
                    float tc = (y + 0.5f) / s;
                    // Flipping tc before the [-1,1] remap mirrors the face's rows without touching
                    // the columns.
                    if (!rowZeroIsTop) tc = 1f - tc;
                    float v = 2f * tc - 1f;
                    for (int x = 0; x < s; x++)
                    {
                        float sc = 2f * (x + 0.5f) / s - 1f;
                        Vector3 dir = FaceDir(face, sc, v);
                        px[y * s + x] = Sample(lvl, dir);
                    }
                }
                cube.SetPixels(px, (CubemapFace)face, mip);
            }
        }
        // Mips are written by hand above, so Apply must not regenerate them.
        cube.Apply(false, false);
        lastNote = "three PMREM cube " + faceSize + " mips=" + mipCount + " levels=" + levels + " rowZeroIsTop=" + rowZeroIsTop;
        return cube;
    }

    /// <summary>Unity CubemapFace sample direction for texel centre (sc, tc) in [-1,1].</summary>
    public static Vector3 FaceDir(int face, float sc, float tc)
    {
        Vector3 d;
        switch (face)
        {
            // This is the per-face axis mapping Unity uses for CubemapFace; the face index is cast
            // straight to CubemapFace, so the case order must follow that enum.
            case 0: d = new Vector3(1f, -tc, -sc); break;   // +x
            case 1: d = new Vector3(-1f, -tc, sc); break;   // -x
            case 2: d = new Vector3(sc, 1f, tc); break;     // +y
            case 3: d = new Vector3(sc, -1f, -tc); break;   // -y
            case 4: d = new Vector3(sc, -tc, 1f); break;   // +z
            default: d = new Vector3(-sc, -tc, -1f); break; // -z
        }
        return d.normalized;
    }

    /// <summary>Bilinear sample of an equirectangular level along the given direction.</summary>
    public Color Sample(int level, Vector3 unityDir)
    {
        float x = unityDir.x, y = unityDir.y;
        // This maps the direction to equirect u in [0,1] with u = 0.5 at -z; for example +x gives
        // atan2(0,1) = 0, so u = 0.5.
        float u = Mathf.Atan2(-unityDir.z, x) / (2f * Mathf.PI) + 0.5f;
        // v runs from 0 at straight down to 1 at straight up; the clamp keeps Asin defined when
        // normalisation rounds slightly past 1.
        float v = Mathf.Asin(Mathf.Clamp(y, -1f, 1f)) / Mathf.PI + 0.5f;

        // The half-texel shift puts texel centres at integer coordinates, so tx and ty are the
        // bilinear weights.
        float fx = u * srcWidth - 0.5f;
        float fy = v * srcHeight - 0.5f;
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        float tx = fx - x0, ty = fy - y0;

        Color c00 = Texel(level, x0, y0);
        Color c10 = Texel(level, x0 + 1, y0);
        Color c01 = Texel(level, x0, y0 + 1);
        Color c11 = Texel(level, x0 + 1, y0 + 1);
        return Color.Lerp(Color.Lerp(c00, c10, tx), Color.Lerp(c01, c11, tx), ty);
    }

    private Color Texel(int level, int x, int y)
    {
        // Columns wrap around the seam, because longitude is periodic; the double modulo handles
        // negative x such as -1, which becomes srcWidth-1.
        x = ((x % srcWidth) + srcWidth) % srcWidth;
        // Rows are clamped at the poles rather than wrapped.
        y = Mathf.Clamp(y, 0, srcHeight - 1);
        int i = (y * srcWidth + x) * 4;
        float[] p = data[level];
        return new Color(p[i], p[i + 1], p[i + 2], 1f);
    }
}
