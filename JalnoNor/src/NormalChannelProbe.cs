// Probes the normal-map channel of the painted model.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class NormalChannelProbe : MonoBehaviour
{
}
