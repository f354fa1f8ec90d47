using UnityEngine;

/// <summary>
/// Option bar for the gem tool. TestSceneSetup declares a field of this type but never creates
/// or calls it, so it carries no members.
/// </summary>
public class GemOptionBar : MonoBehaviour
{
}
