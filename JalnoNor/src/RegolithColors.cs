using UnityEngine;

// The ground colour swatches, each one the colour of a crater world.
public static class RegolithColors
{
    // the ground World swatches, in palette order
    public static readonly string[] Names =
    {
        "Moon", "Mars", "Desert", "Earth",
    };

    /// <summary>
    /// Lines up with Names one for one; the Earth swatch uses the Battlefield world.
    /// </summary>
    public static readonly int[] Worlds =
    {
        CraterWorlds.Moon, CraterWorlds.Mars, CraterWorlds.Desert, CraterWorlds.Battlefield,
    };

    public static int Count { get { return Names.Length; } }

    public static Color Get(int i)
    {
        if (i < 0) i = 0;
        if (i >= Names.Length) i = Names.Length - 1;
        return WorldColor(Worlds[i]);
    }

    // the gamma-space ground colour of a CraterWorlds world, alpha settled back to opaque
    public static Color WorldColor(int world)
    {
        // World colours are linear, and the swatches use them in gamma space.
        Color c = CraterWorlds.Get(world).color.gamma;
        c.a = 1f;
        return c;
    }

    // the swatch name of a ground colour, by eye
    public static string NameOf(Color c)
    {
        // Colours match within 0.01 per channel, so one that has been to a colour picker and back
        // is still found. No match gives an empty name.
        for (int i = 0; i < Names.Length; i++)
        {
            if (Mathf.Abs(Get(i).r - c.r) < 0.01f && Mathf.Abs(Get(i).g - c.g) < 0.01f && Mathf.Abs(Get(i).b - c.b) < 0.01f)
                return Names[i];
        }
        return "";
    }

    // the CRATER ground: the crater tool's current World and its colour; the first swatch when
    // there is no crater tool or it has no settings.
    public static bool CraterGround(out Color c, out string worldName)
    {
        c = Get(0);
        worldName = CraterWorlds.Get(0).name;
        // This also finds a crater tool whose object is inactive.
        var ct = Object.FindObjectOfType<CraterTool>(true);
        if (ct == null || ct.settings == null) return false;

        c = WorldColor(ct.settings.world);
        worldName = CraterWorlds.Get(ct.settings.world).name;
        return true;
    }
}
