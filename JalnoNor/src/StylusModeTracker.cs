// Tracks whether the pointer is a stylus (pen) or a mouse.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class StylusModeTracker : MonoBehaviour
{
}
