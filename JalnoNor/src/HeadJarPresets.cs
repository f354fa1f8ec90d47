using System.Collections.Generic;

/// <summary>
/// Common jars as starting points. Each call hands out fresh copies, so editing the picked jar
/// never changes the preset.
/// </summary>
public static class HeadJarPresets
{
    private static readonly HeadJarSpec[] presets =
    {
        new HeadJarSpec("Quart Mason (regular mouth)", 86f, 115f, 3f, 200f),
        new HeadJarSpec("Quart Mason (wide mouth)", 92f, 110f, 3f, 200f),
        new HeadJarSpec("Pint Mason", 76f, 85f, 3f, 200f),
        new HeadJarSpec("Half-gallon Mason", 108f, 165f, 3.5f, 200f),
        new HeadJarSpec("Pickle jar (1 L)", 95f, 120f, 3f, 200f),
        new HeadJarSpec("Drinking glass", 70f, 100f, 2.5f, 180f),
    };

    public static HeadJarSpec Default()
    {
        return presets[0].Copy();
    }

    public static List<HeadJarSpec> All()
    {
        List<HeadJarSpec> list = new List<HeadJarSpec>(presets.Length);
        for (int i = 0; i < presets.Length; i++) list.Add(presets[i].Copy());
        return list;
    }

    /// <summary>A copy of the preset with this name (ignoring case), or null.</summary>
    public static HeadJarSpec ByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        for (int i = 0; i < presets.Length; i++)
            if (string.Equals(presets[i].name, name, System.StringComparison.OrdinalIgnoreCase)) return presets[i].Copy();
        return null;
    }
}
