using UnityEngine;
using XDPaint;

public class PaintMirrorCandidate
{
    public PaintManager pm;

    public int index = 0;

    // Hidden-layer raster-only candidate: no surface hit, rasterised against renderMesh.
    public bool hidden = false;

    /// <summary>
    /// Defaults to true; nothing in this file sets it.
    /// </summary>
    public bool flipHanded = true;

    public bool eyeHidden = false;

    public bool ghostFaces = false;

    // The mesh a hidden candidate is rasterised against. Null on plain mirror candidates.
    public Mesh renderMesh;

    public RaycastHit hit;

    // ray/point/normal are the mirrored counterparts.
    public Ray ray;

    public Vector3 point;

    public Vector3 normal;

    public Vector3 camForward;

    public Vector3 camUp;

    public Vector3 camRight;

    public Matrix4x4 reflect;
}
