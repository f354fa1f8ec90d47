// Checks PBR maps against the PBR.ONE conventions.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class PbrOneConformanceChecker : MonoBehaviour
{
}
