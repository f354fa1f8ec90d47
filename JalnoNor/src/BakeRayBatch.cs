using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Shared ray tracer for the mesh-map bakers (thickness, bent normals, mask inputs). Rays are
/// numbered; the caller's generator gives each ray's origin and direction and the result
/// callback receives whether it hit within reach and at what distance. Run as a coroutine that
/// yields every frameBudgetMs, or all at once when synchronous.
/// </summary>
public class BakeRayBatch : MonoBehaviour
{
    public delegate void RayGen(int ray, out Vector3 origin, out Vector3 direction);
    public delegate void RayResult(int ray, bool hit, float distance);

    [Tooltip("Milliseconds of tracing per frame before yielding.")]
    public float frameBudgetMs = 12f;
    public int layerMask = Physics.DefaultRaycastLayers;
    public long lastRayCount;
    public long lastHitCount;

    /// <summary>
    /// Traces rays 0..count-1 against the scene's colliders. hitBackfaces lets rays that start
    /// inside a mesh (thickness) hit the inner side of its faces.
    /// </summary>
    public IEnumerator TraceRoutine(long count, float reach, bool hitBackfaces, bool synchronous,
        RayGen generate, RayResult result, Action<float> progress, Func<bool> canceled)
    {
        if (count <= 0 || generate == null) yield break;
        if (count > int.MaxValue) count = int.MaxValue;
        lastRayCount = count;
        lastHitCount = 0;
        bool savedBackfaces = Physics.queriesHitBackfaces;
        Stopwatch clock = Stopwatch.StartNew();
        int reportEvery = (int)Math.Max(1L, count / 200L);
        for (int r = 0; r < count; r++)
        {
            if (canceled != null && (r & 255) == 0 && canceled()) break;
            Vector3 origin, direction;
            generate(r, out origin, out direction);
            Physics.queriesHitBackfaces = hitBackfaces;
            RaycastHit hit = default(RaycastHit);
            bool didHit = direction.sqrMagnitude > 0f
                && Physics.Raycast(origin, direction.normalized, out hit, reach, layerMask, QueryTriggerInteraction.Ignore)
                && hit.distance <= reach;
            float distance = didHit ? hit.distance : reach;
            Physics.queriesHitBackfaces = savedBackfaces;
            if (didHit) lastHitCount++;
            if (result != null) result(r, didHit, distance);
            if (progress != null && r % reportEvery == 0) progress(r / (float)count);
            if (!synchronous && clock.Elapsed.TotalMilliseconds >= frameBudgetMs)
            {
                yield return null;
                clock.Reset();
                clock.Start();
            }
        }
        Physics.queriesHitBackfaces = savedBackfaces;
        if (progress != null) progress(1f);
    }
}
