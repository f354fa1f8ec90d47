using UnityEngine;

/// <summary>
/// Stable identifiers for Unity objects.
///
/// Entity ids are Unity's own identity for an object. Kept as a long rather than
/// an EntityId so callers do not care that these are struct wrappers.
/// </summary>
public static class UnityIds
{
    /// <summary>Identity of a live object, 0 for none.</summary>
    public static long Of(Object o)
    {
        if (o == null) { return 0L; }
        // The unsigned id is cast to long bit-for-bit; EntityIdFrom reverses it exactly, even for
        // values above long.MaxValue that come out negative.
        return (long)EntityId.ToULong(o.GetEntityId());
    }

    /// <summary>
    /// The collider a raycast reported, as an identity - 0 when it hit nothing.
    /// Identity rather than the object so it is safe to use after a scene
    /// reload, which destroys every collider a hit could have pointed at.
    /// </summary>
    public static long ColliderOf(RaycastHit hit)
    {
        // A hit with no collider carries id 0, which is what Missed tests.
        return (long)EntityId.ToULong(hit.colliderEntityId);
    }

    /// <summary>True when the reported collider is none.</summary>
    public static bool Missed(RaycastHit hit)
    {
        return ColliderOf(hit) == 0L;
    }

    /// <summary>
    /// Bakes a mesh's collider, referring to the mesh by identity rather than by
    /// holding a Mesh reference a scene reload would invalidate.
    /// </summary>
    /// <param name="meshId">EntityId of the Mesh to bake.</param>
    /// <param name="options">Cooking options for the bake.</param>
    public static void BakeMeshCollision(long meshId, bool convex, MeshColliderCookingOptions options)
    {
        Physics.BakeMesh(EntityIdFrom(meshId), convex, options);
    }

    /// <summary>The EntityId a stored identity stands for.</summary>
    public static EntityId EntityIdFrom(long id)
    {
        return EntityId.FromULong((ulong)id);
    }
}
