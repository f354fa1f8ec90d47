// Stand-in for UnityEngine.HideFlags, FindObjectsSortMode and FindObjectsInactive (Unity engine, not available here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// DontSave and HideAndDontSave are unions of single bits: 52 is 4 + 16 + 32, and 61 is 52 + 1
    /// + 8.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }
}
