using UnityEngine;
using XDPaint;

/// <summary>
/// Read-back counters for the hooks added beside the existing ones, so the
/// win is visible without changing its mechanism.
///
/// Distinguished from the XDLayer hooks this extends rather than reported
/// under them: PaintCore.dll is binary, so the source no longer tells you
/// which symbol serves a draw. The same caveat is noted in
/// QuadRenderTuner.ProbeNativeBinding.
///
/// These are the naming convention (LayerDraws, LayerPrefixHits) applied
/// under a new name; the four XDLayer names would double-count since itemized
/// draws go through DrawLayer.
/// </summary>
public class PaintPerfProbe : MonoBehaviour
{
	public static PaintPerfProbe Instance;

	public long fullPasses;
	public long tileCopies;
	public long layerCacheHits;
	public long layerCacheMisses;
	public long layerDraws;

	/// <summary>Smoothed delta of fullPasses, for the "is it nearly 0" read.</summary>
	public float fullPassesPerFrame;
	/// <summary>
	/// Counter value seen last frame; the per-frame figure is the difference from it.
	/// </summary>
	private long lastFrameFull;

	void Awake()
	{
		Instance = this;
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	void LateUpdate()
	{
		long full = JalnoNorHooks.FullPasses;
		// An exponential average with weight 0.1: a steady 4 passes per frame starting from 0
		// reads 0.4 after one frame and about 2.6 after ten.
		fullPassesPerFrame = Mathf.Lerp(fullPassesPerFrame, (float)(full - lastFrameFull), 0.1f);
		lastFrameFull = full;

		fullPasses = full;
		tileCopies = JalnoNorHooks.TileCopies;
		layerCacheHits = JalnoNorHooks.CacheHits;
		layerCacheMisses = JalnoNorHooks.CacheMisses;
		layerDraws = JalnoNorHooks.LayerDraws;
	}

	/// <summary>
	/// These add straight to the shared hook counters, so counts from before this component existed
	/// still show up in the totals.
	/// </summary>
	public static void CountFullPass(int n = 1) { JalnoNorHooks.FullPasses += n; }
	public static void CountTileCopies(int n) { JalnoNorHooks.TileCopies += n; }

	/// <summary>
	/// Static readers go to the hooks directly, so they work with no probe instance in the scene;
	/// the instance fields are copies taken in LateUpdate.
	/// </summary>
	public static long FullPasses { get { return JalnoNorHooks.FullPasses; } }
	public static long TileCopies { get { return JalnoNorHooks.TileCopies; } }
	public static long CacheHits { get { return JalnoNorHooks.CacheHits; } }
	public static long CacheMisses { get { return JalnoNorHooks.CacheMisses; } }
	public static long LayerDraws { get { return JalnoNorHooks.LayerDraws; } }
}
