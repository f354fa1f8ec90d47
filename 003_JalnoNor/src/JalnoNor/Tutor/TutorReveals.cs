// The Tutor's reveals: points the user at the controls an answer names.

using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
    public class TutorReveals : MonoBehaviour
    {
    }
}
