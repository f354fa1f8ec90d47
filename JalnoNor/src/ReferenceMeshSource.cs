// Where the reference mesh for the Multiverse brush comes from.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class ReferenceMeshSource : MonoBehaviour
{
}
