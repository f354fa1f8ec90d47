// The Notes tool's list of notes on the model (its window).

using UnityEngine;

/// <summary>Only named as a field type by its callers so far; it carries no members until one uses them.</summary>
public class NotesListWindow : MonoBehaviour
{
}
