using System.Collections.Generic;

/// <summary>The model scales offered by the model scale section's Scale dropdown.
///
/// "Real size" is carried in the list as a choice - the picker selects it, which turns
/// model scale off - but it is not a model scale.</summary>
public static class TerrainBuilderModelScales
{
    public const string RealName = "Real size";
    public const string CustomName = "Custom";

    /// <summary>Every choice the dropdown offers, in the order it shows them. Custom comes last; it gets no ratio of
    /// its own - the ratio field is what defines it.</summary>
    public static List<TerrainBuilderModelScaleEntry> All()
    {
        List<TerrainBuilderModelScaleEntry> entries = new List<TerrainBuilderModelScaleEntry>();
        // Ratio 1 here stands for real size, not a model scale.
        entries.Add(new TerrainBuilderModelScaleEntry(RealName, 1f, "The terrain's real meters, 1:1."));

        // Model railways.
        entries.Add(new TerrainBuilderModelScaleEntry("Z", 220f, "Model railway, 6.5 mm track."));
        entries.Add(new TerrainBuilderModelScaleEntry("N", 160f, "Model railway, 9 mm track (US / Europe)."));
        entries.Add(new TerrainBuilderModelScaleEntry("TT", 120f, "Model railway, 12 mm track."));
        // 87.1 rather than 87, so a typed 87 matches no listed row.
        entries.Add(new TerrainBuilderModelScaleEntry("HO", 87.1f, "Model railway, 16.5 mm track - the most common scale."));
        entries.Add(new TerrainBuilderModelScaleEntry("OO", 76.2f, "British model railway on HO's 16.5 mm track."));
        entries.Add(new TerrainBuilderModelScaleEntry("S", 64f, "Model railway, 22.4 mm track."));
        entries.Add(new TerrainBuilderModelScaleEntry("O", 48f, "US O scale model railway, 32 mm track."));
        entries.Add(new TerrainBuilderModelScaleEntry("G", 22.5f, "Garden railway (LGB), 45 mm track."));
        // Cars and wargames.
        entries.Add(new TerrainBuilderModelScaleEntry("Hot Wheels / Matchbox", 64f,
            "Die-cast cars, 1:64 (the cars are nominal - real ones vary)."));
        entries.Add(new TerrainBuilderModelScaleEntry("Die-cast 1:43", 43f, "Collector die-cast cars."));
        // 1:64 appears twice (S and die-cast), so a typed 64 can pick only one of those rows.
        entries.Add(new TerrainBuilderModelScaleEntry("Slot car 1:32", 32f, "Scalextric-size slot cars, also Gauge 1 trains."));
        entries.Add(new TerrainBuilderModelScaleEntry("Slot car 1:24", 24f, "Large slot cars and model kits."));
        entries.Add(new TerrainBuilderModelScaleEntry("Die-cast 1:18", 18f, "Large die-cast cars."));
        entries.Add(new TerrainBuilderModelScaleEntry("Wargame 6 mm", 285f, "Tabletop wargame terrain, 6 mm figures."));
        entries.Add(new TerrainBuilderModelScaleEntry("Wargame 15 mm", 100f, "Tabletop wargame terrain, 15 mm figures."));
        entries.Add(new TerrainBuilderModelScaleEntry("Wargame 28 mm", 56f, "Tabletop wargame terrain, 28 mm figures."));

        // The 0 ratio marks an entry that has no fixed ratio; whatever takes a ratio from the list
        // must not divide by it.
        entries.Add(new TerrainBuilderModelScaleEntry(CustomName, 0f,
            "Type any ratio: 87, 1:87, 1/87, or 10:1 to enlarge."));
        return entries;
    }
}
