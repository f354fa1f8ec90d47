using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The colors Palette Match may use: the swatches under the color circle (ColorFavoritesController,
/// with both ends of each gradient swatch when gradients are on), the paint jars on the bench
/// (JarSwatchController), or both. Material swatches carry no single color and are skipped; exact
/// duplicates count once.
/// </summary>
public class PaletteMatchSource : MonoBehaviour
{
    public ColorFavoritesController favorites;
    public JarSwatchController jars;

    public bool useSwatches = true;
    public bool useJars = true;
    public bool includeGradients = true;

    /// <summary>The palette, in swatch order then jar order.</summary>
    public List<Color> Colors()
    {
        List<Color> list = new List<Color>();
        HashSet<int> seen = new HashSet<int>();
        if (useSwatches && favorites != null)
        {
            foreach (ColorFavoritesController.Favorite f in favorites.favorites)
            {
                if (f == null || f.materialSet != null || f.materialAsset != null) continue;
                if (f.hasGradient)
                {
                    if (!includeGradients) continue;
                    Add(list, seen, f.gradientStart);
                    Add(list, seen, f.gradientEnd);
                    continue;
                }
                Add(list, seen, f.color);
            }
        }
        if (useJars && jars != null)
        {
            foreach (JarSwatch j in jars.jars)
            {
                if (j != null) Add(list, seen, j.color);
            }
        }
        return list;
    }

    /// <summary>A number that changes whenever the palette does, so a caller can tell when to re-run.</summary>
    public int Signature()
    {
        unchecked
        {
            int h = 17 + (useSwatches ? 1 : 0) + (useJars ? 2 : 0) + (includeGradients ? 4 : 0);
            foreach (Color c in Colors()) h = h * 31 + Key(c);
            return h;
        }
    }

    /// <summary>Where the colors come from, for the status line.</summary>
    public string Describe(int count)
    {
        string from = useSwatches && useJars ? "swatches and jars" : useSwatches ? "swatches" : useJars ? "jars" : "nothing";
        return count + " color" + (count == 1 ? "" : "s") + " from " + from;
    }

    static int Key(Color c)
    {
        Color32 k = c;
        return (k.r << 16) | (k.g << 8) | k.b;
    }

    static void Add(List<Color> list, HashSet<int> seen, Color c)
    {
        if (!seen.Add(Key(c))) return;
        list.Add(new Color(c.r, c.g, c.b, 1f));
    }
}
