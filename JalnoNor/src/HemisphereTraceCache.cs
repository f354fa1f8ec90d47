using UnityEngine;

/// <summary>
/// Shared slot for hemisphere trace results, handed to the ambient occlusion baker next to the
/// HemisphereTracer. The baker holds the reference; it reads nothing from it yet.
/// </summary>
public class HemisphereTraceCache : MonoBehaviour
{
}
