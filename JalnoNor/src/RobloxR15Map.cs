// The project's naming of the Roblox R15 avatar's fifteen body parts and reading a part from a submesh name.
/// <summary>
/// The fifteen parts of a Roblox R15 body, their Roblox names (also the object names in a built
/// rig), and the part a submesh name stands for. Names are matched ignoring case, spaces,
/// underscores, dashes and dots; longer names are tried first so "LeftUpperArm" never reads as
/// a plain arm.
/// </summary>
public static class RobloxR15Map
{
    public enum Part
    {
        None, Head, UpperTorso, LowerTorso,
        LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand,
        LeftUpperLeg, LeftLowerLeg, LeftFoot, RightUpperLeg, RightLowerLeg, RightFoot
    }

    public static readonly Part[] AllParts =
    {
        Part.Head, Part.UpperTorso, Part.LowerTorso,
        Part.LeftUpperArm, Part.LeftLowerArm, Part.LeftHand, Part.RightUpperArm, Part.RightLowerArm, Part.RightHand,
        Part.LeftUpperLeg, Part.LeftLowerLeg, Part.LeftFoot, Part.RightUpperLeg, Part.RightLowerLeg, Part.RightFoot
    };

    public static string PartName(Part part)
    {
        return part == Part.None ? "" : part.ToString();
    }

    public static Part PartForSubmeshName(string name)
    {
        if (string.IsNullOrEmpty(name)) return Part.None;
        string n = name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "");
        for (int i = 0; i < AllParts.Length; i++)
        {
            if (n.Contains(AllParts[i].ToString().ToLowerInvariant())) return AllParts[i];
        }
        return Part.None;
    }

    /// <summary>The part's size in studs, as the R15 proportions give it.</summary>
    public static UnityEngine.Vector3 PartSizeStuds(Part part)
    {
        switch (part)
        {
            case Part.Head: return new UnityEngine.Vector3(1.2f, 1.2f, 1.2f);
            case Part.UpperTorso: return new UnityEngine.Vector3(2f, 1.6f, 1f);
            case Part.LowerTorso: return new UnityEngine.Vector3(2f, 0.4f, 1f);
            case Part.LeftHand: case Part.RightHand: return new UnityEngine.Vector3(1f, 0.3f, 1f);
            case Part.LeftFoot: case Part.RightFoot: return new UnityEngine.Vector3(1f, 0.3f, 1f);
            case Part.LeftUpperArm: case Part.RightUpperArm: return new UnityEngine.Vector3(1f, 1.2f, 1f);
            case Part.LeftLowerArm: case Part.RightLowerArm: return new UnityEngine.Vector3(1f, 0.5f, 1f);
            case Part.LeftUpperLeg: case Part.RightUpperLeg: return new UnityEngine.Vector3(1f, 1.2f, 1f);
            case Part.LeftLowerLeg: case Part.RightLowerLeg: return new UnityEngine.Vector3(1f, 0.5f, 1f);
            default: return UnityEngine.Vector3.zero;
        }
    }

    /// <summary>The part's centre in studs, feet on the ground, the avatar's left on +x.</summary>
    public static UnityEngine.Vector3 PartCenterStuds(Part part)
    {
        switch (part)
        {
            case Part.Head: return new UnityEngine.Vector3(0f, 4.6f, 0f);
            case Part.UpperTorso: return new UnityEngine.Vector3(0f, 3.2f, 0f);
            case Part.LowerTorso: return new UnityEngine.Vector3(0f, 2.2f, 0f);
            case Part.LeftUpperArm: return new UnityEngine.Vector3(1.5f, 3.4f, 0f);
            case Part.LeftLowerArm: return new UnityEngine.Vector3(1.5f, 2.55f, 0f);
            case Part.LeftHand: return new UnityEngine.Vector3(1.5f, 2.15f, 0f);
            case Part.RightUpperArm: return new UnityEngine.Vector3(-1.5f, 3.4f, 0f);
            case Part.RightLowerArm: return new UnityEngine.Vector3(-1.5f, 2.55f, 0f);
            case Part.RightHand: return new UnityEngine.Vector3(-1.5f, 2.15f, 0f);
            case Part.LeftUpperLeg: return new UnityEngine.Vector3(0.5f, 1.4f, 0f);
            case Part.LeftLowerLeg: return new UnityEngine.Vector3(0.5f, 0.55f, 0f);
            case Part.LeftFoot: return new UnityEngine.Vector3(0.5f, 0.15f, 0f);
            case Part.RightUpperLeg: return new UnityEngine.Vector3(-0.5f, 1.4f, 0f);
            case Part.RightLowerLeg: return new UnityEngine.Vector3(-0.5f, 0.55f, 0f);
            case Part.RightFoot: return new UnityEngine.Vector3(-0.5f, 0.15f, 0f);
            default: return UnityEngine.Vector3.zero;
        }
    }
}
