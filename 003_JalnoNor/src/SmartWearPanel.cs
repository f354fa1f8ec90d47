// The Smart Wear bake's panel in the inspector, with its region windows.

using UnityEngine;

/// <summary>Callers so far only wire its collaborators; it carries no other members until one uses them.</summary>
public class SmartWearPanel : MonoBehaviour
{
    public WearMaskBaker wearBaker;
    public LayerManager layerManager;
    public StatusBarController statusBar;
    public NormalDebugBaker normalDebugBaker;
    public BakeProgressDialogController bakeProgress;
    public SmartWearRegionWindow bakeRegionWindow;
    public GrimeRegionWindow grimeRegionWindow;
}
