using UnityEngine;

/// <summary>
/// A candidate quad: corners c, p, q as vertex indices and a fourth corner that may not
/// exist yet, carried as dIndex < 0 with its position in dPosition and normal in dNormal.
/// </summary>
public class RetopoQuadCandidate
{
    public int c = -1, p = -1, q = -1;
    public int dIndex = -1;
    public Vector3 dPosition;
    /// <summary>
    /// Default normal, in case no surface normal has been assigned yet.
    /// </summary>
    public Vector3 dNormal = Vector3.up;

    /// <summary>True when the fourth corner does not exist yet.</summary>
    public bool HasNewCorner { get { return dIndex < 0; } }

    public int existingEdges;  // edges shared with the cage
    public float screenArea;   // projected on-screen area
}
