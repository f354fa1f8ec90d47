// The project's naming of the Roblox avatar's body parts: the part list, their Roblox names, and reading a part from a submesh name.
/// <summary>
/// The six body parts of a classic (R6) Roblox avatar. Submesh names are matched ignoring
/// case, spaces, underscores, dashes and dots, limbs before torso and head.
/// </summary>
public static class RobloxTemplateMap
{
    public enum Part { None, Head, Torso, LeftArm, RightArm, LeftLeg, RightLeg }

    /// <summary>The part's Roblox name ("Left Arm"), also its object name in a built rig.</summary>
    public static string PartName(Part part)
    {
        switch (part)
        {
            case Part.Head: return "Head";
            case Part.Torso: return "Torso";
            case Part.LeftArm: return "Left Arm";
            case Part.RightArm: return "Right Arm";
            case Part.LeftLeg: return "Left Leg";
            case Part.RightLeg: return "Right Leg";
            default: return "";
        }
    }

    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Part.None;
        string n = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");
        if (n.Contains("leftarm")) return Part.LeftArm;
        if (n.Contains("rightarm")) return Part.RightArm;
        if (n.Contains("leftleg")) return Part.LeftLeg;
        if (n.Contains("rightleg")) return Part.RightLeg;
        if (n.Contains("torso")) return Part.Torso;
        if (n.Contains("head")) return Part.Head;
        return Part.None;
    }
}
