// Writes the feature registry out for the Tutor's manual.

using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
    public class TutorRegistryExport : MonoBehaviour
    {
    }
}
