// The edge tint of the tool-settings bar.

using UnityEngine;

/// <summary>Only added as a component by TestSceneSetup so far; it carries no members until a caller uses them.</summary>
public class ToolSettingsEdgeTint : MonoBehaviour
{
}
