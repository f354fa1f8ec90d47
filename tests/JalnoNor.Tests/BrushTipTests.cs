/*
 * Checks that each way of putting a tip on the brush ends with that tip on the shared
 * DecalSettings, and that clearing the stamp removes it. The three ways are picking an image
 * stamp, applying a text decal, and applying a color favorite that carries a stamp. Each test
 * builds its components on one GameObject and wires the same DecalSettings into them by hand.
 */
using UnityEngine;
using Xunit;

public class BrushTipTests
{
    [Fact]
    public void APickedTipReachesTheDecalSettingsTheBrushReadsAndClearingEmptiesThem()
    {
        GameObject app = new GameObject("app");
        DecalSettings decal = app.AddComponent<DecalSettings>();
        StampManager stamps = app.AddComponent<StampManager>();
        stamps.decalSettings = decal;
        StampsPanel panel = app.AddComponent<StampsPanel>();
        panel.decalSettings = decal;
        Texture2D tip = new Texture2D(8, 8, TextureFormat.RGBA32, false);

        // AddImageStampFromTexture returns the new stamp's index for SelectStamp. The decal must
        // then hold that exact texture object, and the panel must report no custom brush while a
        // stamp is on.
        stamps.SelectStamp(stamps.AddImageStampFromTexture(tip, "tip", false));
        Assert.Same(tip, decal.texture);
        Assert.False(panel.CustomBrushActive());

        // After clearing, the decal has no texture and the panel reports the custom brush as
        // active again.
        stamps.ClearStamp();
        Assert.Null(decal.texture);
        Assert.True(panel.CustomBrushActive());
    }

    [Fact]
    public void AnAppliedTextStampIsTheTipTheBrushReads()
    {
        GameObject app = new GameObject("app");
        DecalSettings decal = app.AddComponent<DecalSettings>();
        StampManager stamps = app.AddComponent<StampManager>();
        stamps.decalSettings = decal;
        TextDecalManager texts = app.AddComponent<TextDecalManager>();
        texts.stampManager = stamps;
        Texture2D words = new Texture2D(8, 4, TextureFormat.RGBA32, false);
        texts.decals.Add(new TextDecalManager.TextDecal { label = "HI", text = "HI", texture = words });

        // Index 0 is the only decal, added above, so Apply must succeed and pass its texture
        // through stampManager to the decal.
        Assert.True(texts.Apply(0));
        Assert.Same(words, decal.texture);
    }

    [Fact]
    public void AStampSwatchPutsItsStampBackOnTheBrush()
    {
        GameObject app = new GameObject("app");
        DecalSettings decal = app.AddComponent<DecalSettings>();
        StampManager stamps = app.AddComponent<StampManager>();
        stamps.decalSettings = decal;
        ColorFavoritesController favorites = app.AddComponent<ColorFavoritesController>();
        favorites.stampManager = stamps;
        Texture2D tip = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        int index = stamps.AddImageStampFromTexture(tip, "tip", false);
        // Clearing first means the assertions below can pass only through the favorite's Apply.
        stamps.ClearStamp();

        favorites.Apply(new ColorFavoritesController.Favorite { color = Color.red, stampIndex = index, stamp = tip });
        Assert.Equal(index, stamps.currentStampIndex);
        Assert.Same(tip, decal.texture);
    }
}
