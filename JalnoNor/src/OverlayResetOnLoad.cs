// Resets viewport overlays when a model loads.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class OverlayResetOnLoad : MonoBehaviour
{
}
