// Scans the painted model for areas the lighting leaves unlit.

using UnityEngine;

/// <summary>Callers so far only hand it the status bar; it carries no other members until one uses them.</summary>
public class PaintUnlitScanner : MonoBehaviour
{
    public StatusBarController statusBar;
}
