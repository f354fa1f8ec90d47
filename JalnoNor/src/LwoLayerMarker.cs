/*
 * Per-layer tags; startHiddenApplied marks the one-time hiding as done.
 */
using UnityEngine;

public class LwoLayerMarker : MonoBehaviour
{
    public int layerNumber;
    public string layerName = "";
    public bool lightwaveHidden;
    public bool startHiddenApplied;
}
