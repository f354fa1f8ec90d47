// Paints a horizon onto the skybox's layers.

using UnityEngine;

/// <summary>Callers so far only wire its collaborators; it carries no other members until one uses them.</summary>
public class SkyHorizonPainter : MonoBehaviour
{
    public LayerManager layerManager;
    public StatusBarController statusBar;
}
