using System.Collections.Generic;

/// <summary>What one animation file load brought in, for the transport panel and the log.</summary>
public class AnimationLoadReport
{
    public string path = "";
    public int clipsFound;
    public int clipsAdded;
    public List<string> clipNames = new List<string>();

    public override string ToString()
    {
        return clipsAdded + " of " + clipsFound + " clip(s) from " + System.IO.Path.GetFileName(path)
            + (clipNames.Count > 0 ? ": " + string.Join(", ", clipNames.ToArray()) : "");
    }
}
