using System;
using UnityEngine;

/// <summary>
/// Manifest of the avatar bodies the tool can load: the original Polytorian, five free bodies
/// and four store outfits that use the same 1024x1024 template. Each array is indexed by body.
/// </summary>
public class PolytoriaBodyCatalog : MonoBehaviour
{
    // storeIds holds the Polytoria store asset id (0 = the original, not in the store).
    public string[] bodyNames = new string[] { "Pauly", "Action Figure", "Action Figure (Slim)", "Athlete", "Slim", "Tubby", "Robes", "Pirate", "Devoured", "Spirit" };
    /// <summary>
    /// Parallel arrays: entry i of each one describes the same body, so they must be edited
    /// together.
    /// </summary>
    public string[] bodyFiles = new string[] { "Pauly-DS-yCzTt.glb", "Bodies/ActionFigure.glb", "Bodies/ActionFigureSlim.glb", "Bodies/Athlete.glb", "Bodies/Slim.glb", "Bodies/Tubby.glb", "Bodies/Robes.glb", "Bodies/Pirate.glb", "Bodies/Devoured.glb", "Bodies/Spirit.glb" };
    public int[] storeIds = new int[] { 0, 138706, 138707, 138708, 137758, 137759, 203643, 226948, 248999, 260795 };
    public string[] bodyNotes = new string[] { "The original rounded Polytorian", "Blocky, like the old avatar (free)", "Blocky, thinner arms (free)", "Broad, muscular (free)", "Thin, rounded (free)", "Round belly (free)", "A long robe as part of the torso; the legs are short stubs (paid store item)", "Pirate build (paid store item)", "Devoured (paid store item)", "A ghost: the torso ends in a tail, the legs are tiny stubs (store item)" };

    /// <summary>
    /// Count comes from bodyNames alone. The accessors bounds-check their own array, so a shorter
    /// array yields "" rather than throwing.
    /// </summary>
    public int Count { get { return bodyNames.Length; } }

    public string NameOf(int i)
    {
        if (i < 0 || i >= bodyNames.Length)
            return "";
        return bodyNames[i];
    }

    public string FileOf(int i)
    {
        if (i < 0 || i >= bodyFiles.Length)
            return "";
        return bodyFiles[i];
    }

    public string NoteOf(int i)
    {
        if (i < 0 || i >= bodyNotes.Length)
            return "";
        return bodyNotes[i];
    }

    /// <summary>Case-insensitive name lookup; -1 when unknown.</summary>
    public int IndexOf(string name)
    {
        if (string.IsNullOrEmpty(name))
            return -1;
        for (int i = 0; i < bodyNames.Length; i++)
        {
            if (string.Equals(bodyNames[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }
}
