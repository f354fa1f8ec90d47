using UnityEngine;

/// <summary>
/// Base of the exporters that write the model at its Auspex-measured size; AuspexScaledExporter is the
/// one the app builds. MeasureOptionBar holds one but calls nothing on it, so the base has no members.
/// </summary>
public abstract class AuspexExporter : MonoBehaviour
{
}
