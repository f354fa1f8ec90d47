using UnityEngine;

/// <summary>
/// Marks a model whose export must use its on-screen transform (a model the app built, such as a
/// frozen LightMesh, has no "original" scale or orientation to go back to).
/// </summary>
[DisallowMultipleComponent]
public class ExportUsesOnScreenTransform : MonoBehaviour
{
    /// <summary>Why the model is marked, for reports.</summary>
    public string reason = "";

    public static void Mark(GameObject root, string reason)
    {
        if (root == null) return;
        ExportUsesOnScreenTransform m = root.GetComponent<ExportUsesOnScreenTransform>();
        if (m == null) m = root.AddComponent<ExportUsesOnScreenTransform>();
        m.reason = reason ?? "";
    }

    public static bool On(Transform root)
    {
        return root != null && root.GetComponent<ExportUsesOnScreenTransform>() != null;
    }
}
