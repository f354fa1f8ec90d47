using UnityEngine;
using Xunit;

public class UVTestCheckerTests
{
    [Fact]
    public void CheckerIsBuiltAtTheCanvasSizeAndListedOnceAmongTheBuiltInTextures()
    {
        GameObject app = new GameObject("app");
        TextureLibraryManager library = app.AddComponent<TextureLibraryManager>();
        UVTestMapBuilder builder = app.AddComponent<UVTestMapBuilder>();
        builder.textureLibrary = library;
        builder.cellsAcross = 8;

        Texture2D checker = builder.Build(256);
        Assert.Equal(256, checker.width);
        Assert.Same(checker, library.textures[0]);
        Assert.True(library.IsBuiltIn(checker));
        // Neighbouring cells (32 texels each) differ; cells two apart on a diagonal share the dark tone.
        Assert.NotEqual(checker.GetPixel(40, 8), checker.GetPixel(8, 8));
        Assert.Equal(checker.GetPixel(40, 8), checker.GetPixel(8, 40));

        // A canvas of another size rebuilds the same texture rather than listing a second one.
        builder.Build(512);
        Assert.Single(library.textures);
        Assert.Equal(512, library.textures[0].width);
    }
}
