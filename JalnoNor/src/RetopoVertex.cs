// The project's retopology vertex: a point on the source surface and the surface normal there.
using UnityEngine;

/// <summary>
/// One vertex of the retopo mesh, in the model's local space. It is drawn and exported lifted
/// off the surface along its normal by a small offset, so it does not sink into the model.
/// </summary>
public class RetopoVertex
{
    public Vector3 basePosition;
    public Vector3 normal;

    public RetopoVertex()
    {
        normal = Vector3.up;
    }

    public RetopoVertex(Vector3 position, Vector3 normal)
    {
        basePosition = position;
        this.normal = normal;
    }

    /// <summary>The position lifted <paramref name="offset"/> along the (unit) normal.</summary>
    public Vector3 Displayed(float offset)
    {
        Vector3 n = normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.zero;
        return basePosition + n * offset;
    }

    public RetopoVertex Clone()
    {
        return new RetopoVertex(basePosition, normal);
    }
}
