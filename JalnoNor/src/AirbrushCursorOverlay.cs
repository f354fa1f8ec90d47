using UnityEngine;

/// <summary>
/// Declared in the scene bootstrap only; no file sets or reads anything on it yet.
/// </summary>
public class AirbrushCursorOverlay : MonoBehaviour
{
}
