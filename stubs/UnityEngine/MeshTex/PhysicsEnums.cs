// Stand-in for UnityEngine.QueryTriggerInteraction and MeshColliderCookingOptions (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0,
        CookForFasterSimulation = 2,
        EnableMeshCleaning = 4,
        WeldColocatedVertices = 8,
        UseFastMidphase = 16
    }
}
