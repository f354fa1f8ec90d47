using UnityEngine;

/// <summary>
/// Exporter of a skinned scene to GLB. TestSceneSetup declares a field of this type but never
/// creates or calls it, so it carries no members.
/// </summary>
public class GlbSkinnedSceneExporter : MonoBehaviour
{
}
