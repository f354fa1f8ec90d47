using UnityEngine;

/// <summary>
/// One part's transform before and after a Move Parts edit.
/// </summary>
public class PartTransformStep
{
    public Transform piece;
    public Vector3 beforePos;
    public Quaternion beforeRot;
    public Vector3 beforeScale;
    public Vector3 afterPos;
    public Quaternion afterRot;
    public Vector3 afterScale;
}
