using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Which painted submeshes changed since the project was last saved, so a save can rewrite
/// only their layers. Tools that repaint layers outside a stroke (vector layers, rebakes)
/// mark the submeshes they touched.
/// </summary>
public class SaveDirtySet : MonoBehaviour
{
    /// <summary>Submesh (paint manager) indices changed since the last save.</summary>
    public readonly HashSet<int> submeshes = new HashSet<int>();

    /// <summary>The scene has no saved objects, so the set makes itself after the scene loads.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void AutoCreate()
    {
        if (FindObjectOfType<SaveDirtySet>(true) != null) return;
        new GameObject("SaveDirtySet").AddComponent<SaveDirtySet>();
    }

    public void MarkSubmesh(int index)
    {
        if (index >= 0) submeshes.Add(index);
    }
}
