// The Tutor's answers from the local manual, when the online tutor is off.

using UnityEngine;

namespace JalnoNor.Tutor
{
    /// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
    public class TutorLocalAnswer : MonoBehaviour
    {
    }
}
