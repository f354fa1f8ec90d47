// Tracks touch pointers on the viewport.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class TouchPointerTracker : MonoBehaviour
{
}
