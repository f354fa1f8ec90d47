using UnityEngine;

/// <summary>
/// Spreads the colour of visible pixels into the fully transparent ones around them, ring by ring,
/// leaving alpha untouched, so filtering and mip maps at a cut-out's border never pull in the
/// black of the empty pixels.
/// </summary>
public static class AlphaDilation
{
    /// <summary>Dilates the texture's colour by up to rings pixels and applies it.</summary>
    public static void DilateTexture(Texture2D tex, int rings)
    {
        if (tex == null || rings <= 0) return;
        Color[] px = tex.GetPixels();
        int w = tex.width, h = tex.height;
        bool[] filled = new bool[px.Length];
        for (int i = 0; i < px.Length; i++) filled[i] = px[i].a > 0f;
        AOSeamDilator.Dilate(px, filled, w, h, rings, false);
        tex.SetPixels(px);
        tex.Apply();
    }
}
