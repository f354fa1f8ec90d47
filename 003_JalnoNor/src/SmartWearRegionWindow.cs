// The Smart Wear bake's region window: bake wear into a chosen region of the model.

using UnityEngine;

/// <summary>Callers so far only wire its collaborators; it carries no other members until one uses them.</summary>
public class SmartWearRegionWindow : MonoBehaviour
{
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public AppManager appManager;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
}
