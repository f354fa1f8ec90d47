/*
 * Checks that choosing the FujiD60 film response makes LoadLUT load a texture named FujiD60 from
 * Resources/ColorScience.
 */
using System.IO;
using JalsaVo;
using UnityEngine;
using Xunit;

public class FilmResponseTests
{
    [Fact]
    public void TheFujiD60ResponseLoadsTheFujiLut()
    {
        string dir = Path.Combine(Application.dataPath, "Resources", "ColorScience");
        // The test records whether it created the folder, so it removes only a folder it made,
        // after deleting its placeholder PNG.
        bool made = !Directory.Exists(dir);
        Directory.CreateDirectory(dir);
        string lut = Path.Combine(dir, "FujiD60.png");
        File.WriteAllBytes(lut, new Texture2D(4, 4).EncodeToPNG());
        var realtime = new GameObject("realtime").AddComponent<JalsaVoRealtime>();
        realtime.filmResponseType = JalsaVoRealtime.FilmResponseType.FujiD60;

        realtime.LoadLUT();
        File.Delete(lut);
        if (made) Directory.Delete(dir);

        Assert.Equal("FujiD60", realtime.filmResponseTex != null ? realtime.filmResponseTex.name : null);
    }
}
