/*
 * Static hook points that other code can assign to observe snapshots, gate layer caching, register
 * prefix cache owners and replace a layer's texture, plus a shared generation value and counters.
 */
using System;
using UnityEngine;
using XDPaint.Core.Layers;

namespace XDPaint
{
    public static class JalnoNorHooks
    {
        public static Action<RenderTexture> FullSnapshotCreated;
        public static Action<Texture> FullSnapshotReleased;
        public static Func<bool> LayerCacheAllowed;
        public static Action<ILayerPrefixCacheOwner> RegisterPrefixOwner;
        public static int LayerCacheGeneration = 1;
        public static long FullPasses, LayerDraws, CacheHits, CacheMisses, TileCopies;
        public static Func<ILayersController, int, Texture, Texture> LayerEffectFilter;
        /// <summary>
        /// Falls back to the source texture when no filter is set, when the source is null, or when
        /// the filter returns null.
        /// </summary>
        public static Texture ApplyLayerEffects(ILayersController controller, int index, Texture source)
        {
            if (LayerEffectFilter == null || source == null) return source;
            Texture r = LayerEffectFilter(controller, index, source);
            return r != null ? r : source;
        }
        /// <summary>
        /// Caching stays off until a predicate is assigned.
        /// </summary>
        public static bool CacheAllowedNow()
        {
            return LayerCacheAllowed != null && LayerCacheAllowed();
        }
    }
}
