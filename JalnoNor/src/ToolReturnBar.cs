// The bar that returns from a tool to the previous one.

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class ToolReturnBar : MonoBehaviour
{
}
