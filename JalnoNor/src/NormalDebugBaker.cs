// Bakes debug views of the model's normals (with curvature and seam dilation) into layers.

using UnityEngine;

/// <summary>
/// Callers so far only wire its collaborators (the Smart Wear panel holds it); it carries no other members
/// until one uses them.
/// </summary>
public class NormalDebugBaker : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public CurvatureBaker curvatureBaker;
    public AOSeamDilator seamDilator;
}
