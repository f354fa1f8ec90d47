// The defaults a new object (primitive) starts with.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class NewObjectDefaults : MonoBehaviour
{
}
