// Scans the painted model for paint that lands on hidden parts.

using UnityEngine;

/// <summary>Callers so far only hand it the status bar; it carries no other members until one uses them.</summary>
public class PaintHiddenScanner : MonoBehaviour
{
    public StatusBarController statusBar;
}
