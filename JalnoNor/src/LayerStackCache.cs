using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// The cross-frame prefix cache, gated on a paint session.
///
/// Between brush samples the only layers that change are the one under the
/// brush and what is above it, and MixLayer's prefix loop rebuilds every
/// layer below that from scratch. Caching the composite below the lowest
/// layer touched and replaying only the suffix does the work of one layer
/// per sample instead of the whole stack. See
/// Docs/layer-prefix-cache-design.md.
///
/// The session is the gate, not a speedup switch. It is what makes
/// DrawLayer non-destructive (today MixPaintAndUndo renders the preview with
/// an 18-shader Blit chain and then re-renders every layer below it to undo
/// it), and the non-destructive render is what makes the cache sound: stroke
/// this frame equals two renders plus a Lerp, deterministic. With the
/// destructive renderer the cache hands back last frame's image and the user
/// sees stale paint on presses. Do not widen it to OnComponentFocused for
/// that reason; LateUpdate after focus gain is not a clean open either, the
/// display is not up yet.
/// </summary>
public class LayerStackCache : MonoBehaviour
{
	public static LayerStackCache Instance;

	/// <summary>Default on. Set off for one run to get the hard 2x comparison.</summary>
	public bool cacheEnabled = true;

	public bool sessionActive;

	public int generation;
	public int ownersHoldingCache;
	public string lastSessionReason = "";

	readonly List<ILayerPrefixCacheOwner> owners = new List<ILayerPrefixCacheOwner>();

	/// <summary>
	/// Static so that Allowed can answer without an instance lookup; the inspector field
	/// sessionActive only mirrors it once per frame.
	/// </summary>
	static bool sSession;

	void Awake()
	{
		Instance = this;
		// These hooks are global and set to the latest instance; OnDestroy clears them only when
		// this object still owns them.
		JalnoNorHooks.LayerCacheAllowed = Allowed;
		JalnoNorHooks.RegisterPrefixOwner = RegisterOwner;
	}

	void OnDestroy()
	{
		// Caches are released even when another instance has taken over the hooks, because this
		// list belongs to this object alone.
		ReleaseAllCaches();
		if (Instance == this)
		{
			Instance = null;
			JalnoNorHooks.LayerCacheAllowed = null;
			JalnoNorHooks.RegisterPrefixOwner = null;
		}
	}

	void Update()
	{
		// These three fields are display copies for the inspector and are refreshed once per
		// frame, so they can lag one frame behind.
		sessionActive = sSession;
		generation = JalnoNorHooks.LayerCacheGeneration;
		ownersHoldingCache = owners.Count;
	}

	/// <summary>
	/// Reads statics and one field, no allocation, no string work: this is called
	/// once per FixLayerOverDraw and once per ReplayAllLayers.
	/// </summary>
	public static bool Allowed()
	{
		// All three must hold: an instance, the enable flag, and an open session; with any one
		// missing every caller takes the uncached path.
		return Instance != null && Instance.cacheEnabled && sSession;
	}

	public static int Generation
	{
		get { return JalnoNorHooks.LayerCacheGeneration; }
	}

	/// <summary>
	/// Call where the per-frame redraw demand starts: paint begin, and any path
	/// where the artwork could otherwise be showing without the 18-shader
	/// relight. Nests by flag so counting is unnecessary.
	/// </summary>
	public void BeginSession(string reason)
	{
		// A repeated begin is ignored, so the first caller's reason is kept and there is no
		// nesting depth to balance.
		if (sSession) return;
		sSession = true;
		// Invalidation is forced: renderable groups and revealed-in-UV may have
		// changed while the stages were disabled, and a key tuple that ends up
		// equal would otherwise replay a stage from a different display set.
		// ReplayAllLayers also invalidates on the way in, so this is not where
		// the reset depends on living.
		JalnoNorHooks.LayerCacheGeneration++;
		lastSessionReason = reason;
	}

	/// <summary>The one place a batched flush can safely end the session.</summary>
	public void EndSession()
	{
		if (!sSession) return;
		// Invalidated and released after the flag drops, so no cached stage from this session can
		// be replayed in the next.
		sSession = false;
		JalnoNorHooks.LayerCacheGeneration++;
		ReleaseAllCaches();
	}

	public static void Invalidate()
	{
		JalnoNorHooks.LayerCacheGeneration++;
	}

	public static void RegisterOwner(ILayerPrefixCacheOwner owner)
	{
		// Owners that register before an instance exists are dropped, and each owner is stored at
		// most once.
		if (Instance == null || owner == null) return;
		if (!Instance.owners.Contains(owner)) Instance.owners.Add(owner);
	}

	/// <summary>
	/// Each release clears that material's own stage cache fields, so the next
	/// frame writes into a fresh render texture rather than one that is being
	/// read. Small textures, bounded count, not per-frame.
	/// </summary>
	public void ReleaseAllCaches()
	{
		for (int i = 0; i < owners.Count; i++)
		{
			if (owners[i] != null) owners[i].ReleasePrefixCache();
		}
		// Cleared after release, so an owner only gets released again once it registers again.
		owners.Clear();
	}
}
