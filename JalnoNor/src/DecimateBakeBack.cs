/*
 * Carries paint and surface detail from decimated originals onto a thinned mesh once its UVs have
 * been rebuilt. StartFinish checks preconditions and starts FinishRoutine. That routine captures
 * each original's per-submesh composites, runs the UV rebuild flow and waits for it to report
 * "done" and for the paint managers to initialize. BakeRoutine then activates the originals with
 * colliders on the high-poly layer and rasterizes each new submesh into texel positions and
 * normals. It projects each texel onto an original, samples the captured textures at the hit UV
 * and writes the results as undoable layers. The running flag, the store's holdForFinish flag and
 * the flow-stage subscription are set for one run and all cleared in End.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;
using XDPaint;

public class DecimateBakeBack : MonoBehaviour
{
	public AppManager appManager;
	public PaintEngine paintEngine;
	public LayerManager layerManager;
	public ChannelLayerManager channelLayers;
	public PbrChannelComposite channelComposite;
	public LayeredTextureExporter layeredExporter;
	public UVUnwrapController uvController;
	public UVUnwrapBaker unwrapBaker;
	public MeshBakeRasterizer rasterizer;
	public HighPolyProjector projector;
	public NormalMapBaker normalBaker;
	public MeshBakeManager meshBakeManager;
	public ColliderBaker colliderBaker;
	public DecimateOriginalStore store;
	public StatusBarController statusBar;
	/// <summary>
	/// The cage distance is the renderer bounds diagonal times this fraction: a diagonal of 2 gives
	/// 0.04.
	/// </summary>
	public float cageFraction = 0.02f;
	/// <summary>
	/// Upper clamp for the square raster resolution; the lower clamp is 64.
	/// </summary>
	public int maxResolution = 2048;
	/// <summary>
	/// Used for any canvas axis whose reported size is zero or less.
	/// </summary>
	public int fallbackResolution = 1024;
	public int dilationRings = 4;
	/// <summary>
	/// The projection loop yields a frame once this many milliseconds have passed since the last
	/// yield.
	/// </summary>
	public float frameBudgetMs = 20f;
	public bool bakeNormals = true;
	public bool bakeColor = true;
	public bool bakeChannels = true;
	public string layerName = "Baked From Original";
	/// <summary>
	/// Takes "capture", "rebuild", "wait" and "bake" during a run, and "" after End.
	/// </summary>
	public string stage = "";
	public string lastReport = "";
	public bool running;
	/// <summary>
	/// Set only by OnFlowStage when the rebuild flow reports "done".
	/// </summary>
	public bool rebuildReachedDone;
	public int lastPartsBaked;
	public int lastTexelsHit;
	public int lastTexelsMissed;
	public float lastCage;
	/// <summary>
	/// Polled by the capture-free loops of BakeRoutine; FinishRoutine clears it at the start of
	/// each run.
	/// </summary>
	bool cancelRequested;
	TaskProgressWindow window;
	const string Job = "decimate-finish";

	/// <summary>
	/// Channels captured from the originals and transferred by UV lookup; Normal is not here
	/// because it is baked from the hits themselves.
	/// </summary>
	public static readonly PaintChannel[] CarriedChannels = new PaintChannel[]
	{
		PaintChannel.Metallic, PaintChannel.Rough, PaintChannel.AO, PaintChannel.Height, PaintChannel.Emissive
	};

	/// <summary>
	/// One thinned submesh to bake into: its index in activePaintManagers, its manager and the
	/// original it came from.
	/// </summary>
	class Target
	{
		public int positional;
		public PaintManager pm;
		public DecimateOriginal original;
	}

	public bool CanFinish() { return !running && store != null && store.Count > 0; }

	public void RequestCancel()
	{
		// Requests outside a run are ignored, so they cannot cancel a later run.
		if (running) cancelRequested = true;
	}

	public void StartFinish()
	{
		if (running) return;
		if (store == null || store.Count == 0)
		{
			Say("Finish: nothing has been decimated yet - thin something with the brush first.");
			return;
		}
		// A model loaded and shown in Viewing counts as loaded, as does the Painting state.
		bool live = appManager != null && appManager.currentState == AppManager.AppState.Viewing &&
			appManager.modelImporter != null && appManager.modelImporter.currentModel != null;
		if (appManager == null || (appManager.currentState != AppManager.AppState.Painting && !live))
		{
			Say("Finish: load a model first.");
			return;
		}
		if (meshBakeManager != null && meshBakeManager.isBaking)
		{
			Say("Finish: a high-poly bake is already running - wait for it to end.");
			return;
		}
		if (uvController == null || rasterizer == null || projector == null)
		{
			Say("Finish is not wired (UV rebuild or bake parts missing).");
			return;
		}
		StartCoroutine(FinishRoutine());
	}

	System.Collections.IEnumerator FinishRoutine()
	{
		running = true;
		cancelRequested = false;
		rebuildReachedDone = false;
		lastPartsBaked = 0;
		lastTexelsHit = 0;
		lastTexelsMissed = 0;
		// Cleared again in End, whichever way the run ends.
		store.holdForFinish = true;
		stage = "capture";
		Say("Finish: reading the paint off the original...");
		// Capture must come before the rebuild, because PositionalOf resolves submeshes through
		// the current activePaintManagers, which the rebuild reloads.
		int captured = CaptureAll();
		yield return null;
		stage = "rebuild";
		// Removing before adding keeps exactly one subscription if a previous run left one behind.
		uvController.onFlowStage -= OnFlowStage;
		uvController.onFlowStage += OnFlowStage;
		uvController.BeginFlow(false);
		// Two frames pass before RebuildBusy is first polled.
		yield return null;
		yield return null;
		while (RebuildBusy()) yield return null;
		uvController.onFlowStage -= OnFlowStage;
		// A flow that ends without the "done" stage, for example when canceled at its confirm
		// step, stops Finish before any bake.
		if (!rebuildReachedDone)
		{
			End(false, "Finish stopped: Rebuild UVs did not complete, so nothing was baked. The thinned mesh is unchanged.");
			yield break;
		}
		store.AdoptCurrentModel();
		stage = "wait";
		float t0 = Time.realtimeSinceStartup;
		while (!PaintReady() && Time.realtimeSinceStartup - t0 < 60f) yield return null;
		yield return null;
		yield return null;
		yield return BakeRoutine(captured);
	}

	void OnFlowStage(string id) { if (id == "done") rebuildReachedDone = true; }

	bool RebuildBusy()
	{
		// Busy while the confirm prompt is open, a transfer is pending or the unwrap baker runs.
		if (uvController != null && (uvController.IsConfirmOpen() || uvController.IsTransferPending())) return true;
		if (unwrapBaker != null && unwrapBaker.isRunning) return true;
		return false;
	}

	bool PaintReady()
	{
		// False with no managers at all, or when any manager is not initialized.
		if (paintEngine == null || paintEngine.activePaintManagers.Count == 0) return false;
		for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if (pm != null && !pm.Initialized) return false;
		}
		return uvController == null || !uvController.IsTransferPending();
	}

	// The paint per submesh, before anything moves: a merged part has one
	// composite per submesh, and Finish needs to know which of them a triangle is in.
	int CaptureAll()
	{
		// Originals already marked captured are skipped, so a repeated Finish keeps their earlier
		// paint; the return value counts only new captures.
		int count = 0;
		for (int i = 0; i < store.originals.Count; i++)
		{
			DecimateOriginal o = store.originals[i];
			if (o == null || o.captured) continue;
			// One slot per submesh; a slot stays null where no paint manager matches that submesh.
			o.albedo = new Texture2D[o.subCount];
			for (int s = 0; s < o.subCount; s++)
			{
				int positional = PositionalOf(o.sourceObject, s);
				if (positional < 0) continue;
				Texture2D c = layeredExporter != null ? layeredExporter.GetSubmeshComposite(positional, true) : null;
				o.albedo[s] = c;
				// Channels are captured only where an albedo composite exists, and at that
				// composite's width and height.
				if (c == null || !bakeChannels || channelComposite == null) continue;
				for (int k = 0; k < CarriedChannels.Length; k++)
				{
					PaintChannel ch = CarriedChannels[k];
					if (!channelComposite.HasPainted(positional, ch)) continue;
					Texture2D cc = channelComposite.Composite(positional, ch, c.width, c.height);
					if (cc == null) continue;
					Texture2D[] dst;
					if (!o.channels.TryGetValue(ch, out dst))
					{
						dst = new Texture2D[o.subCount];
						o.channels[ch] = dst;
						// Counts channels that have any texture, not textures per submesh.
						o.capturedChannelCount++;
					}
					dst[s] = cc;
				}
			}
			o.captured = true;
			count++;
		}
		return count;
	}

	/// <summary>
	/// Returns the index in activePaintManagers of the manager painting this object's submesh, or
	/// -1; the index is valid only until that list changes.
	/// </summary>
	int PositionalOf(GameObject part, int submesh)
	{
		if (paintEngine == null || part == null) return -1;
		for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if (pm != null && pm.ObjectForPainting == part && pm.SubMesh == submesh) return i;
		}
		return -1;
	}

	System.Collections.IEnumerator BakeRoutine(int capturedNow)
	{
		stage = "bake";
		// ----- the new meshes, and the original retrieved for each one
		List<Target> targets = new List<Target>();
		for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
		{
			PaintManager pm = paintEngine.activePaintManagers[i];
			if (pm == null || !pm.Initialized || pm.ObjectForPainting == null) continue;
			// Hidden submeshes get no target and therefore no bake.
			if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
			// Parts with no stored original were not thinned and are left alone.
			DecimateOriginal o = store.For(pm.ObjectForPainting);
			if (o == null) continue;
			Target t = new Target();
			t.positional = i;
			t.pm = pm;
			t.original = o;
			targets.Add(t);
		}
		if (targets.Count == 0)
		{
			End(false, "Finish: UVs rebuilt, but no thinned part was found on the reloaded model to bake into.");
			yield break;
		}
		BeginWindow(targets.Count);
		List<GameObject> kept = new List<GameObject>();
		// Originals are activated so the projection can hit them; they are deactivated again after
		// the bake, whether or not it was canceled.
		for (int i = 0; i < store.originals.Count; i++)
		{
			DecimateOriginal o = store.originals[i];
			if (o == null) continue;
			o.gameObject.SetActive(true);
			kept.Add(o.gameObject);
		}
		List<HighPolyProjector.PendingCollider> pending = projector.PrepareHighPolyColliders(kept);
		for (int i = 0; i < pending.Count && !cancelRequested; i++)
		{
			Detail("Preparing the original (" + (i + 1) + " of " + pending.Count + ")...");
			if (colliderBaker != null)
			{
				bool done = false;
				// Waits for the bake callback, or stops waiting on cancel.
				colliderBaker.BakeSingleCollider(pending[i].collider, pending[i].mesh, delegate { done = true; });
				while (!done && !cancelRequested) yield return null;
			}
			else
			{
				pending[i].collider.sharedMesh = pending[i].mesh;   // the collider does the cook
				yield return null;
			}
		}
		// Makes the activated objects and their new collider meshes visible to physics queries
		// before any projection.
		Physics.SyncTransforms();
		// Which original mesh a hit collider belongs to.
		Dictionary<long, DecimateOriginal> byCollider = new Dictionary<long, DecimateOriginal>();
		for (int i = 0; i < store.originals.Count; i++)
		{
			DecimateOriginal o = store.originals[i];
			if (o == null) continue;
			MeshCollider mc = o.GetComponent<MeshCollider>();
			if (mc != null) byCollider[UnityIds.Of(mc)] = o;
		}
		int mask = 1 << projector.highPolyLayer;
		int n = paintEngine.activePaintManagers.Count;
		// Indexed by positional index; parts with no color stay null in the per-submesh layer.
		Texture[] albedoOut = new Texture[n];
		List<Texture2D> owned = new List<Texture2D>();
		bool anyAlbedo = false;
		int channelLayersAdded = 0;
		// ----- project
		for (int ti = 0; ti < targets.Count && !cancelRequested; ti++)
		{
			Target t = targets[ti];
			if (window != null) window.Stage("bake");
			Mesh m = PaintEngine.GetPaintManagerMesh(t.pm);
			if (m == null) continue;
			Vector2Int cs = paintEngine.GetChannelCanvasSize(t.pm);
			int cw = cs.x > 0 ? cs.x : fallbackResolution;
			int chh = cs.y > 0 ? cs.y : fallbackResolution;
			// The larger canvas axis clamped to [64, maxResolution]: a 4096x2048 canvas with max
			// 2048 gives 2048, and a 0x0 canvas gives the fallback 1024.
			int res = Mathf.Clamp(Mathf.Max(cw, chh), 64, Mathf.Max(64, maxResolution));
			string label = "Part " + (ti + 1) + " of " + targets.Count;
			Detail(label + ": mapping the new UVs...");
			rasterizer.resolution = res;
			// Rasterize fills texelMapped, texelWorldPos and texelWorldNormal, which the loop
			// below reads up to res*res.
			if (!rasterizer.Rasterize(m, t.pm.ObjectForPainting.transform, t.pm.SubMesh)) continue;
			yield return null;
			Bounds b = t.pm.ObjectForPainting.GetComponent<Renderer>() != null
				? t.pm.ObjectForPainting.GetComponent<Renderer>().bounds : new Bounds(Vector3.zero, Vector3.one);
			// Both the fraction and the result have small floors, so a zero fraction or zero-sized
			// bounds still gives a positive cage.
			float cage = Mathf.Max(0.0001f, b.size.magnitude * Mathf.Max(0.001f, cageFraction));
			lastCage = cage;
			HighPolyProjector.HitSample[] hits = new HighPolyProjector.HitSample[res * res];
			bool[] mapped = rasterizer.texelMapped;
			Vector3[] pos = rasterizer.texelWorldPos;
			Vector3[] nrm = rasterizer.texelWorldNormal;
			System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
			for (int k = 0; k < hits.Length; k++)
			{
				if (cancelRequested) break;
				if (mapped[k]) hits[k] = projector.ProjectTexel(pos[k], nrm[k], cage, mask);
				if (sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
				{
					// Overall progress spans all parts: halfway through part index 1 of 4 gives (1
					// + 0.5) / 4 = 0.375.
					float within = (k + 1f) / hits.Length;
					if (window != null) window.Live((ti + within) / targets.Count);
					Detail(label + ": casting onto the original (" + Mathf.RoundToInt(within * 100f) + "%)");
					yield return null;
					sw.Restart();
				}
			}
			// A cancel inside the texel loop leaves this part unwritten.
			if (cancelRequested) break;
			if (window != null) window.Stage("write");
			Detail(label + ": writing color, channels and detail...");
			if (bakeColor)
			{
				// Color is stored non-linear; channel textures are created linear.
				Texture2D col = Transfer(hits, mapped, res, byCollider, null, false, cw, chh);
				if (col != null)
				{
					albedoOut[t.positional] = col;
					owned.Add(col);
					anyAlbedo = true;
				}
			}
			if (bakeChannels && channelLayers != null)
			{
				for (int k = 0; k < CarriedChannels.Length; k++)
				{
					PaintChannel ch = CarriedChannels[k];
					// Skips channels that no original captured, before any work is done for them.
					if (!AnyCaptured(ch)) continue;
					Texture2D tex = Transfer(hits, mapped, res, byCollider, ch.ToString(), true, cw, chh);
					if (tex == null) continue;
					if (WriteChannel(t, ch, tex)) channelLayersAdded++;
					Destroy(tex);
				}
			}
			if (bakeNormals && normalBaker != null && channelLayers != null)
			{
				Texture2D ntex = normalBaker.Bake(rasterizer, hits);
				if (ntex != null)
				{
					// The baked normal map is resized to the canvas, and the original is destroyed
					// only when Fit made a new texture.
					Texture2D fit = Fit(ntex, cw, chh, true);
					if (fit != ntex) Destroy(ntex);
					if (WriteChannel(t, PaintChannel.Normal, fit)) channelLayersAdded++;
					Destroy(fit);
				}
			}
			// Only texels on the new UV layout count; hit means the projection found the original.
			int covered = 0, missed = 0;
			for (int k = 0; k < hits.Length; k++)
				if (mapped[k]) { if (hits[k].mapped) covered++; else missed++; }
			lastTexelsHit += covered;
			lastTexelsMissed += missed;
			lastPartsBaked++;
			yield return null;
		}
		// Runs before the cancel check so the prepared colliders are cleaned up on both paths.
		projector.CleanupHighPolyColliders();
		for (int i = 0; i < store.originals.Count; i++)
			if (store.originals[i] != null) store.originals[i].gameObject.SetActive(false);
		if (cancelRequested)
		{
			// On cancel the color textures are destroyed and no color layer is added.
			for (int i = 0; i < owned.Count; i++) if (owned[i] != null) Destroy(owned[i]);
			End(false, "Finish canceled during the bake. UVs are rebuilt; nothing was baked onto them.");
			yield break;
		}
		if (anyAlbedo && layerManager != null)
			layerManager.AddImageLayerUndoablePerSubmesh(layerName, albedoOut);
		for (int i = 0; i < owned.Count; i++) if (owned[i] != null) Destroy(owned[i]);
		int total = lastTexelsHit + lastTexelsMissed;
		// Share of mapped texels that hit: 900 hits and 100 misses give 90.
		int pct = total > 0 ? Mathf.RoundToInt(100f * lastTexelsHit / total) : 0;
		string msg = "Finish: baked " + lastPartsBaked + " part" + (lastPartsBaked == 1 ? "" : "s") + " from the original - " +
			(anyAlbedo ? "color" : "no paint to carry") + (channelLayersAdded > 0 ? ", " + channelLayersAdded + " channel layer(s) incl. surface detail" : "") +
			", " + pct + "% of texels found the original. New layers: \"" + layerName + "\".";
		// Below 80 percent the message suggests a larger cage.
		if (pct < 80) msg += " Low coverage: raise cageFraction on DecimateBrush > DecimateBakeBack.";
		Debug.Log("[DecimateFinish] parts=" + lastPartsBaked + " captured=" + capturedNow + " hit=" + lastTexelsHit + " miss=" + lastTexelsMissed + " cage=" + lastCage.ToString("F5") + " channelLayers=" + channelLayersAdded);
		End(true, msg);
	}

	bool AnyCaptured(PaintChannel ch)
	{
		for (int i = 0; i < store.originals.Count; i++)
		{
			DecimateOriginal o = store.originals[i];
			if (o != null && o.channels.ContainsKey(ch)) return true;
		}
		return false;
	}

	/// <summary>
	/// Ensures a channel manager exists for this submesh before adding the layer; success means a
	/// non-negative layer index.
	/// </summary>
	bool WriteChannel(Target t, PaintChannel ch, Texture2D tex)
	{
		if (tex == null || paintEngine == null || channelLayers == null) return false;
		if (paintEngine.EnsureChannelManager(t.pm, ch) == null) return false;
		return channelLayers.AddImageLayerUndoable(t.positional, ch, layerName, tex) >= 0;
	}

	// One texel per new texel; channelKey=null is color.
	Texture2D Transfer(HighPolyProjector.HitSample[] hits, bool[] mapped, int res,
		Dictionary<long, DecimateOriginal> byCollider, string channelKey, bool linear, int outW, int outH)
	{
		// The channel name is parsed back to its enum value; null selects the captured albedo.
		PaintChannel ch = channelKey == null ? PaintChannel.Albedo : (PaintChannel)System.Enum.Parse(typeof(PaintChannel), channelKey);
		Color[] px = new Color[res * res];
		bool[] filled = new bool[res * res];
		int hass = 0;
		for (int i = 0; i < px.Length; i++)
		{
			if (!mapped[i] || !hits[i].mapped) continue;
			DecimateOriginal o;
			if (!byCollider.TryGetValue(hits[i].colliderId, out o)) continue;
			// A merged original has one capture per submesh, so the hit triangle picks which
			// texture to sample.
			int sub = o.SubmeshOfTriangle(hits[i].triangleIndex);
			Texture2D src = null;
			if (channelKey == null)
			{
				// Bounds-checked, since the hit submesh may be past the captured array.
				src = o.albedo != null && sub < o.albedo.Length ? o.albedo[sub] : null;
			}
			else
			{
				Texture2D[] plane;
				if (o.channels.TryGetValue(ch, out plane) && sub < plane.Length) src = plane[sub];
			}
			if (src == null) continue;
			Vector2 uv = hits[i].sourceUV;
			// Samples the original's capture at the hit UV, so each new texel takes the color at
			// the matching spot on the original.
			px[i] = src.GetPixelBilinear(uv.x, uv.y);
			filled[i] = true;
			hass++;
		}
		// Null when no texel found a source, so callers add no layer.
		if (hass == 0) return null;
		// Grows the filled texels outward by dilationRings into unfilled ones, so bilinear
		// sampling near UV seams does not pull in empty texels.
		AOSeamDilator.Dilate(px, filled, res, res, dilationRings, true);
		Texture2D full = new Texture2D(res, res, TextureFormat.RGBA32, false, linear);
		full.SetPixels(px);
		full.Apply(false);
		Texture2D fit = Fit(full, outW, outH, linear);
		if (fit != full) Destroy(full);
		return fit;
	}

	/// <summary>
	/// Returns src itself when the size already matches; callers compare the result with src before
	/// destroying either one.
	/// </summary>
	static Texture2D Fit(Texture2D src, int w, int h, bool linear)
	{
		if (src == null || (src.width == w && src.height == h)) return src;
		Texture2D o = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
		Color[] px = new Color[w * h];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
				px[y * w + x] = src.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
		o.SetPixels(px);
		o.Apply(false);
		return o;
	}

	void BeginWindow(int parts)
	{
		window = TaskProgressWindow.Find();
		if (window == null) return;
		// The stage weights 1, 20 and 3 make casting most of the bar; bake and write each count
		// one step per part.
		window.Begin(Job, "Baking Back From the Original",
			"Every texel of the thinned mesh looks up the original surface and takes its paint and its detail.",
			new string[] { "prepare", "bake", "write" },
			new string[] { "Preparing the original", "Casting onto the original", "Writing color, channels and detail" },
			new float[] { 1f, 20f, 3f },
			new float[] { 1f, Mathf.Max(1f, parts), Mathf.Max(1f, parts) });
		window.SetCancel(RequestCancel);
		window.Stage("prepare");
	}

	/// <summary>
	/// Messages go only to a window that is still active.
	/// </summary>
	void Detail(string text) { if (window != null && window.IsActive()) window.Detail(text); }

	/// <summary>
	/// Each path that stops a run after it has begun ends here, clearing running, stage, the hold
	/// flag and the subscription.
	/// </summary>
	void End(bool ok, string message)
	{
		running = false;
		stage = "";
		if (store != null) store.holdForFinish = false;
		if (uvController != null) uvController.onFlowStage -= OnFlowStage;
		// Ends the window only while it still belongs to this job.
		if (window != null && window.IsActive() && window.job == Job) window.End(ok);
		window = null;
		lastReport = message;
		Say(message);
	}

	void Say(string msg) { if (statusBar != null) statusBar.SetStatus(msg); }

	void OnDestroy()
	{
		// Drops the subscription so the flow does not call into a destroyed component.
		if (uvController != null) uvController.onFlowStage -= OnFlowStage;
		// Restore the source collider if we died mid-prepare, so it is not left baked
		// against a registered high-poly that no longer exists.
		if (projector != null && running) projector.CleanupHighPolyColliders();
	}
}
