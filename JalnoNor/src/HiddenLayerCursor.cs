using UnityEngine;

/// <summary>
/// Cursor shown over a hidden layer. TestSceneSetup declares a field of this type but never
/// creates or calls it, so it carries no members.
/// </summary>
public class HiddenLayerCursor : MonoBehaviour
{
}
