// Keeps the ribbon path's PBR controls in step with the PBR channels.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class RibbonPbrControlsSync : MonoBehaviour
{
}
