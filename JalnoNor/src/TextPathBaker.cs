using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Rasterizes a <see cref="TextPathData"/> into its own paint layer.
///
/// Each bake clears the layer's render texture on every reached part and draws the
/// whole text exactly once (plus an optional mirrored copy), so overlapping passes
/// never accumulate.
///
/// The layer is added, renamed and removed through LayerManager.
///
/// A bake with commit false only OFFERS the stamp. Committing saves the layer state
/// and groups the passes into one undo step.
/// </summary>
public class TextPathBaker : MonoBehaviour
{
	public PaintEngine paintEngine;
	public LayerManager layerManager;
	public TextPathStripRenderer strips;
	public TextPathStore store;
	public TextPathTool tool;

	/// <summary>Minimum facing value handed to the bake shader.</summary>
	public float facingMin = 0.15f;

	public string layerPrefix = "Text: ";
	public string undoTag = "text-path";

	/// <summary>True when the last bake had a usable mirrored copy.</summary>
	public bool lastMirrored;

	public int bakes;
	public int commits;
	public int lastPartsDrawn;
	public int lastPartsCleared;
	public float lastMs;
	public string lastProblem = "";

	private Material mat;

	// Scratch arrays handed to the bake shader.
	private readonly Vector4[] pathPos = new Vector4[256];
	private readonly Vector4[] pathNrm = new Vector4[256];
	private readonly Vector4[] chunkMin = new Vector4[16];
	private readonly Vector4[] chunkMax = new Vector4[16];

	// Per data block: which paint manager indices carry the stamp, and which of those
	// hold an offer that has not been saved yet.
	private readonly Dictionary<TextPathData, HashSet<int>> written = new Dictionary<TextPathData, HashSet<int>>();
	private readonly Dictionary<TextPathData, HashSet<int>> uncommitted = new Dictionary<TextPathData, HashSet<int>>();

	private bool EnsureMaterial()
	{
		if (mat != null) return true;
		// Resources first, Shader.Find as the fallback.
		var sh = Resources.Load<Shader>("Shaders/TextPathBake");
		if (sh == null) sh = Shader.Find("Hidden/SMP/TextPathBake");
		if (sh == null)
		{
			lastProblem = "bake shader missing";
			Debug.LogError("[TextPath] Shader Hidden/SMP/TextPathBake not found.");
			return false;
		}
		mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
		return true;
	}

	// ------------------------------------------------------------------ layers

	/// <summary>
	/// Resolve the data block's layer by its stored handle, falling back to its name and
	/// then creating a new one.
	/// <paramref name="create"/> false only reports where it is, without adding one.
	/// </summary>
	public int ResolveLayer(TextPathData d, bool create)
	{
		if (d == null || layerManager == null || !layerManager.HasLayers()) return -1;
		int i = d.layerHandle != null ? layerManager.IndexOfLayer(d.layerHandle) : -1;
		if (i < 0 && !string.IsNullOrEmpty(d.layerName))
		{
			int found = layerManager.FindLayerByName(d.layerName);
			// A name match is adopted only if no other block already holds that handle, so two
			// text blocks never end up sharing one layer.
			if (found >= 0 && !ClaimedByAnother(d, layerManager.GetLayerHandle(found)))
			{
				i = found;
				d.layerHandle = layerManager.GetLayerHandle(i);
			}
		}
		if (i >= 0)
		{
			d.layerName = layerManager.GetLayerName(i);
			return i;
		}
		if (!create) return -1;
		// Remember what was active, add the layer (which makes it active), then restore.
		int prevActive = layerManager.GetActiveLayerIndex();
		layerManager.AddLayer();
		i = layerManager.GetActiveLayerIndex();
		if (i < 0) return -1;
		string name = UniqueLayerName(layerPrefix + d.Label());
		layerManager.RenameLayer(i, name);
		d.layerHandle = layerManager.GetLayerHandle(i);
		d.layerName = name;
		// AddLayer makes the new layer active, so the user's previous choice is restored; the
		// index is then looked up again by handle in case restoring changed the order.
		if (prevActive >= 0 && prevActive < layerManager.GetLayerCount() && prevActive != i)
			layerManager.SetActiveLayer(prevActive);
		i = layerManager.IndexOfLayer(d.layerHandle);
		return i;
	}

	/// <summary>
	/// True when a DIFFERENT text block in the store already claims this layer handle;
	/// the caller then creates a fresh layer instead of adopting it.
	/// </summary>
	private bool ClaimedByAnother(TextPathData d, object handle)
	{
		if (store == null || handle == null) return false;
		for (int k = 0; k < store.items.Count; k++)
		{
			TextPathData o = store.items[k];
			if (o == null || o == d) continue;
			if (o.layerHandle == handle) return true;
		}
		return false;
	}

	/// <summary>"Text: label" made unique, counting up on collisions.</summary>
	public string UniqueLayerName(string wanted)
	{
		if (layerManager == null || layerManager.FindLayerByName(wanted) < 0) return wanted;
		// Suffixes 2 to 998 are tried. If all are taken the wanted name is returned even though it
		// collides.
		for (int n = 2; n < 999; n++)
		{
			string cand = wanted + " " + n;
			if (layerManager.FindLayerByName(cand) < 0) return cand;
		}
		return wanted;
	}

	/// <summary>Rename the data block's layer, because its label changed (edit / duplicate).</summary>
	public void RenameLayerForText(TextPathData d, string oldLabel)
	{
		int i = ResolveLayer(d, false);
		if (i < 0) return;
		string current = layerManager.GetLayerName(i);
		// Only rename layers WE made for text - never the user's own layers, and only if
		// it is still ours (they may have renamed it themselves).
		if (!current.StartsWith(layerPrefix + oldLabel)) return;
		string wanted = layerPrefix + d.Label();
		if (current == wanted) return;
		string name = UniqueLayerName(wanted);
		layerManager.RenameLayer(i, name);
		d.layerName = name;
	}

	/// <summary>
	/// Remove the data block's layer and forget it, because the text was deleted or its
	/// layer-mode was switched off. Leaves the user's other layers untouched.
	/// </summary>
	public void RemoveLayerOf(TextPathData d)
	{
		int i = ResolveLayer(d, false);
		written.Remove(d);
		uncommitted.Remove(d);
		if (i < 0 || layerManager == null) return;
		// When the layer cannot be removed, the handle is kept so the block still finds its layer;
		// only the written and pending records are dropped.
		if (!layerManager.CanRemoveLayer()) return;
		layerManager.RemoveLayer(i);
		d.layerHandle = null;
	}

	// ---------------------------------------------------------- offered / committed

	/// <summary>True while any data block holds an OFFERED (unsaved) stamp.</summary>
	public bool HasUncommitted()
	{
		foreach (var kv in uncommitted)
		{
			if (kv.Value != null && kv.Value.Count > 0) return true;
		}
		return false;
	}

	/// <summary>True while this data block holds an OFFERED (unsaved) stamp.</summary>
	public bool HasUncommitted(TextPathData d)
	{
		HashSet<int> set;
		return d != null && uncommitted.TryGetValue(d, out set) && set != null && set.Count > 0;
	}

	/// <summary>True when the block has a record of written parts (offered or saved).</summary>
	public bool HasRecord(TextPathData d)
	{
		return d != null && written.ContainsKey(d);
	}

	/// <summary>
	/// True while the block's record includes <paramref name="p"/> -- both the offered
	/// parts and the committed ones (COMMIT moves parts out of uncommitted without
	/// erasing them).
	/// </summary>
	public bool Carries(TextPathData d, int p)
	{
		HashSet<int> set;
		return d != null && written.TryGetValue(d, out set) && set != null && set.Contains(p);
	}

	/// <summary>
	/// Forget the OFFERED set without touching the layer. The written record stays.
	/// </summary>
	public void ForgetUncommitted(TextPathData d)
	{
		HashSet<int> set;
		if (d != null && uncommitted.TryGetValue(d, out set) && set != null) set.Clear();
	}

	/// <summary>The systems whose layer holds this stamp RIGHT NOW (committed or not).</summary>
	public List<int> GetWritten(TextPathData d)
	{
		HashSet<int> set;
		if (d == null || !written.TryGetValue(d, out set) || set == null) return null;
		return new List<int>(set);
	}

	/// <summary>
	/// Restore the exact written set a recorded state was saved with, so a later
	/// <see cref="Bake"/> clears every part that state carried.
	/// </summary>
	public void SetWritten(TextPathData d, List<int> parts)
	{
		if (d == null) return;
		// A state change means exactly what the model holds now: no offer is pending.
		uncommitted.Remove(d);
		if (parts == null)
		{
			written.Remove(d);
			return;
		}
		written[d] = new HashSet<int>(parts);
	}

	/// <summary>Drop all knowledge of one data block without touching its layer.</summary>
	public void Forget(TextPathData d)
	{
		written.Remove(d);
		uncommitted.Remove(d);
	}

	/// <summary>
	/// Drop our knowledge of every data block WITHOUT touching the layers; the pixels
	/// they stamped stay.
	/// </summary>
	public void ForgetAll()
	{
		written.Clear();
		uncommitted.Clear();
	}

	/// <summary>Drop map entries whose data block is no longer live.</summary>
	public void Prune(List<TextPathData> live)
	{
		var dead = new List<TextPathData>();
		foreach (var kv in written) if (live == null || !live.Contains(kv.Key)) dead.Add(kv.Key);
		// A key present in both maps is added to dead only once.
		foreach (var kv in uncommitted) if (live == null || !live.Contains(kv.Key)) if (!dead.Contains(kv.Key)) dead.Add(kv.Key);
		for (int n = 0; n < dead.Count; n++)
		{
			written.Remove(dead[n]);
			uncommitted.Remove(dead[n]);
		}
	}

	// ------------------------------------------------------------------- span

	/// <summary>Arc-length span for the data block, or false if there is nothing to draw.</summary>
	public bool Span(TextPathData d, TextPathCurve curve, TextPathStripRenderer.Strip strip,
		out float startWorld, out float lenWorld, out float heightWorld)
	{
		startWorld = 0; lenWorld = 0; heightWorld = 0;
		if (d == null || curve == null || !curve.Usable) return false;
		float L = curve.length;
		// A label that does not stretch takes its length from the strip's aspect, and the
		// resulting end is written back to the data block.
		heightWorld = Mathf.Max(1e-6f, d.height * curve.modelSize);
		startWorld = d.spanStart * L;
		if (d.stretch || strip == null)
		{
			lenWorld = Mathf.Max(1e-6f, (d.spanEnd - d.spanStart) * L);
		}
		else
		{
			// For example, a height of 0.1 with aspect 4 gives a length of 0.4; on a curve of
			// length 2 the end becomes spanStart + 0.2.
			lenWorld = heightWorld * Mathf.Max(0.01f, strip.aspect);
			d.spanEnd = d.spanStart + lenWorld / Mathf.Max(1e-6f, L);
		}
		return true;
	}

	// ------------------------------------------------------------------- bake

	/// <summary>
	/// Render the text (and its mirrored copy) into every part's paint layer.
	/// <paramref name="commit"/> false = an OFFER; see class notes.
	/// Returns false only when nothing could be drawn.
	/// </summary>
	public bool Bake(TextPathData d, TextPathCurve curve, bool commit)
	{
		lastProblem = "";
		if (d == null || paintEngine == null || layerManager == null) { lastProblem = "not wired"; return false; }
		if (!layerManager.HasLayers()) { lastProblem = "no model"; return false; }
		if (!EnsureMaterial()) return false;

		var sw = System.Diagnostics.Stopwatch.StartNew();
		var strip = strips != null ? strips.Get(d) : null;
		float startW = 0, lenW = 0, heightW = 0;
		bool drawable = curve != null && curve.Usable && strip != null && Span(d, curve, strip, out startW, out lenW, out heightW);

		HashSet<int> writtenSet;
		bool firstBake = false;
		if (!written.TryGetValue(d, out writtenSet))
		{
			writtenSet = new HashSet<int>();
			written[d] = writtenSet;
			firstBake = true;
		}
		HashSet<int> uncSet;
		if (!uncommitted.TryGetValue(d, out uncSet)) { uncSet = new HashSet<int>(); uncommitted[d] = uncSet; }

		// Only a drawable bake may create a layer. A clear-only bake with no existing layer has
		// nothing to wipe, so it returns false.
		int layer = ResolveLayer(d, drawable); // never create a layer to CLEAR with
		if (layer < 0)
		{
			if (drawable) lastProblem = "could not add a layer";
			return false;
		}

		// ----- uniforms (system-independent; only reach is per system)
		Bounds reachDirect = new Bounds();
		float depthDirect = 0, mirrorSpanStart = 0;
		if (drawable)
		{
			depthDirect = SetUniforms(d, curve, strip, startW, lenW, heightW, out reachDirect);
		}

		TextPathCurve mirror = drawable && tool != null ? tool.GetMirrorCurve(d) : null;
		var reachMirrored = new Bounds();
		float depthMirror = 0;
		bool mirrorReady = false;
		if (mirror != null && mirror.Usable && curve.length > 1e-6f)
		{
			// The mirrored span runs the other way along the mirror curve.
			mirrorSpanStart = mirror.length * (1f - (startW + lenW) / curve.length);
			depthMirror = SetUniforms(d, mirror, strip, mirrorSpanStart, lenW, heightW, out reachMirrored);
			mirrorReady = true;
		}
		lastMirrored = mirrorReady;

		// One undo step per lasting pass, so a single UNDO takes both halves off together.
		bool coalesced = false;
		if (commit && paintEngine != null) { paintEngine.BeginUndoCoalesce(undoTag); coalesced = true; }

		int drawn = 0, cleared = 0;
		try
		{
			for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
			{
				var pm = paintEngine.activePaintManagers[i];
				if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
				if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
				if (paintEngine.IsSubmeshPaintBlocked(pm)) continue;

				var layers = pm.LayersController.Layers;
				// The layer index from LayerManager is used directly as an index into each part's
				// own layer list, so parts are assumed to share one layer order; parts with fewer
				// layers are skipped.
				if (layers == null || layer >= layers.Count || layers[layer] == null) continue;
				var il = layers[layer];
				if (il.RenderTexture == null) continue;

				bool wantsDirect = drawable && PartReaches(pm, reachDirect, depthDirect);
				bool wantsMirror = mirrorReady && PartReaches(pm, reachMirrored, depthMirror);
				bool wantsDraw = wantsDirect || wantsMirror;
				// On the first bake for a block there is no record yet, so every reachable part is
				// treated as possibly stamped and gets cleared, which wipes pixels left by an
				// earlier session or a forgotten record.
				bool hadStamp = firstBake || writtenSet.Contains(i);
				bool offered = commit && uncSet.Contains(i);

				// A part the text does not reach and that never held the stamp is left alone; an
				// offer still pending on it is saved here so a commit does not leave it behind.
				if (!wantsDraw && !hadStamp)
				{
					if (offered) { il.SaveState(); uncSet.Remove(i); }
					continue; // nothing here - leave the RT untouched
				}

				// Mesh first: without it the part is left untouched.
				Mesh meshU = PaintEngine.GetPaintManagerPosedMesh(pm);
				if (meshU == null) continue;
				int subMeshIndex = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, meshU.subMeshCount - 1));

				var rt = il.RenderTexture;
				var oldGuard = layerManager.BeginTapeGuard(rt);
				var oldActive = RenderTexture.active;
				RenderTexture.active = rt;

				{
					var ac = d.color;
					// The clear keeps the text color with zero alpha rather than black, so
					// filtering and dilation at glyph edges blend toward the text color instead of
					// darkening it.
					GL.Clear(false, true, new Color(ac.r, ac.g, ac.b, 0));
				}
				if (wantsDirect)
				{
					// The mirrored pass left its uniforms on the material; put the direct ones back.
					if (mirrorReady) SetUniforms(d, curve, strip, startW, lenW, heightW, out reachDirect);
					mat.SetPass(0);
					Graphics.DrawMeshNow(meshU, pm.gameObject.transform.localToWorldMatrix, subMeshIndex);
				}
				if (wantsMirror)
				{
					SetUniforms(d, mirror, strip, mirrorSpanStart, lenW, heightW, out reachMirrored);
					mat.SetPass(0);
					Graphics.DrawMeshNow(meshU, pm.gameObject.transform.localToWorldMatrix, subMeshIndex);
				}

				RenderTexture.active = oldActive;

				// Dilate the drawn texels so island edges do not sample the cleared background.
				if (wantsDraw)
				{
					var mr = MeshGhoster.DilateMeshFor(meshU);
					if (mr != null)
					{
						PaintIn3D.CwDilate.Dilate(rt, mr, 0, 0, pm.SubMesh);
					}
				}

				layerManager.EndTapeGuardByIndex(i, oldGuard, rt);

				// Parts that were cleared but not drawn drop out of the written set, so a later
				// bake only clears parts that actually carry the stamp.
				if (wantsDraw) { writtenSet.Add(i); drawn++; }
				else { writtenSet.Remove(i); cleared++; }

				if (commit) { il.SaveState(); uncSet.Remove(i); }
				else { uncSet.Add(i); }

				pm.Render();
			}

			if (commit)
			{
				// Commit anything still pending from an earlier offer.
				foreach (int p in new List<int>(uncSet))
				{
					if (p < 0 || p >= paintEngine.activePaintManagers.Count) continue;
					var pm = paintEngine.activePaintManagers[p];
					if (pm == null || !pm.Initialized || pm.LayersController == null) continue;
					var layers = pm.LayersController.Layers;
					if (layers != null && layer < layers.Count && layers[layer] != null) layers[layer].SaveState();
				}
				uncSet.Clear();
				commits++;
			}
		}
		finally
		{
			// Undo-coalescing restore is the last thing that may run - the guards, the
			// dilate and RenderTexture.active are all above it.
			if (coalesced) paintEngine.EndUndoCoalesce();
		}

		bakes++;
		lastPartsDrawn = drawn; lastPartsCleared = cleared;
		sw.Stop(); lastMs = (float)sw.Elapsed.TotalMilliseconds;
		if (!drawable) lastProblem = strip == null ? "no text" : "path too short";
		return true;
	}

	private float SetUniforms(TextPathData d, TextPathCurve curve, TextPathStripRenderer.Strip strip,
		float startW, float lenW, float heightW, out Bounds reach)
	{
		int n = Mathf.Min(curve.Count, 256);
		float off = d.offset * heightW;
		float tall = heightW * Mathf.Max(1, strip != null ? strip.lines : 1);
		// The half-height of all lines plus the absolute offset plus a 10% margin covers the
		// farthest point a glyph can sit from the path.
		float vPad0 = tall * 0.5f + Mathf.Abs(off) + heightW * 0.1f;
		// The depth limit is at least 0.4% of modelSize, so very short text still reaches a thin
		// layer of surface depth.
		float depthP = Mathf.Max(vPad0, curve.modelSize * 0.004f);
		float pad = vPad0 + depthP;
		Vector3 bmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), bmax = -bmin;
		for (int i = 0; i < 256; i++)
		{
			if (i < n)
			{
				Vector3 pp = curve.pos[i], nn = curve.nrm[i];
				pathPos[i] = new Vector4(pp.x, pp.y, pp.z, curve.arc[i]);
				pathNrm[i] = new Vector4(nn.x, nn.y, nn.z, 0);
			}
			else
			{
				// Slots past the curve's point count repeat the last point, so the shader never
				// reads stale data from an earlier, longer curve; n is capped at 256 to match the
				// array size.
				pathPos[i] = pathPos[Mathf.Max(0, n - 1)];
				pathNrm[i] = pathNrm[Mathf.Max(0, n - 1)];
			}
		}
		// Widen the span clip by the full pad so no point the text can reach is dropped.
		float startEx = startW - pad, endEx = startW + lenW + pad;
		// ----- chunk boxes (16 path points each), padded so each overestimates its slice
		for (int ci = 0; ci < 16; ci++)
		{
			Vector3 cmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), cmax = -cmin;
			bool any = false;
			// Each chunk takes 16 points plus the first point of the next chunk, so a segment that
			// crosses a chunk boundary is covered on both sides.
			int a = ci * 16, bEnd = Mathf.Min(n - 1, a + 16);
			for (int i = a; i <= bEnd && i < n; i++)
			{
				float s = curve.arc[i];
				bool near = s >= startEx && s <= endEx;
				// A point just outside the widened span still counts when its neighbour lies
				// inside, so segments that cross the span edge keep both ends in the box.
				if (!near && i + 1 < n && curve.arc[i + 1] >= startEx && s <= endEx) near = true;
				if (!near && i > 0 && curve.arc[i - 1] <= endEx && s >= startEx) near = true;
				if (near)
				{
					cmin = Vector3.Min(cmin, curve.pos[i]);
					cmax = Vector3.Max(cmax, curve.pos[i]);
					any = true;
				}
			}
			if (any)
			{
				cmin -= Vector3.one * pad; cmax += Vector3.one * pad;
				bmin = Vector3.Min(bmin, cmin); bmax = Vector3.Max(bmax, cmax);
				chunkMin[ci] = cmin; chunkMax[ci] = cmax;
			}
			else
			{
				chunkMin[ci] = new Vector4(1e30f, 1e30f, 1e30f, 0);
				chunkMax[ci] = new Vector4(-1e30f, -1e30f, -1e30f, 0);
			}
		}
		// A span that runs past either end of the curve: the evaluated span ends join the
		// overall bounds, the last chunk and chunk 0.
		bool touchesWrap = Mathf.Max(0f, startW + lenW - curve.length) + Mathf.Max(0f, -startW) > 0f;
		if (touchesWrap)
		{
			Vector3 t;
			Vector3 t1, t2, t3;
			curve.Evaluate(startW + lenW, out t1, out t2, out t3);
			bmin = Vector3.Min(bmin, t1 - Vector3.one * pad); bmax = Vector3.Max(bmax, t1 + Vector3.one * pad);
			curve.Evaluate(startW, out t, out t2, out t3);
			bmin = Vector3.Min(bmin, t - Vector3.one * pad); bmax = Vector3.Max(bmax, t + Vector3.one * pad);
			// The last chunk is the one that holds point n-2, the start of the final segment,
			// clamped to 0..15.
			int last = Mathf.Clamp((n - 2) / 16, 0, 15);
			chunkMin[last] = Vector4.Min(chunkMin[last], t - Vector3.one * pad);
			chunkMax[last] = Vector4.Max(chunkMax[last], t + Vector3.one * pad);
			curve.Evaluate(startW + lenW, out t1, out t2, out t3);
			chunkMin[last] = Vector4.Min(chunkMin[last], t1 - Vector3.one * pad);
			chunkMax[last] = Vector4.Max(chunkMax[last], t1 + Vector3.one * pad);
			chunkMin[0] = Vector4.Min(chunkMin[0], t - Vector3.one * pad);
			chunkMax[0] = Vector4.Max(chunkMax[0], t + Vector3.one * pad);
		}
		// If no chunk was near the span the min stays above the max. Zero bounds then make
		// PartReaches return false for every part.
		if (bmin.x > bmax.x) { bmin = Vector3.zero; bmax = Vector3.zero; }

		reach = new Bounds();
		reach.SetMinMax(bmin, bmax);

		mat.SetTexture("_TextTex", strip.texture);
		mat.SetColor("_Color", new Color(d.color.r, d.color.g, d.color.b, 1f));
		mat.SetVectorArray("_PathPos", pathPos);
		mat.SetVectorArray("_PathNrm", pathNrm);
		mat.SetVectorArray("_ChunkMin", chunkMin);
		mat.SetVectorArray("_ChunkMax", chunkMax);
		mat.SetFloat("_PathCount", n);
		mat.SetVector("_BoundsMin", bmin);
		mat.SetVector("_BoundsMax", bmax);
		mat.SetFloat("_SpanStart", startW);
		mat.SetFloat("_SpanLen", lenW);
		mat.SetFloat("_Height", tall);
		mat.SetFloat("_Offset", off);
		mat.SetFloat("_DepthLimit", depthP);
		mat.SetFloat("_FacingMin", facingMin);
		mat.SetFloat("_StripPixelHeight", strip.pixelHeight);

		return depthP;
	}

	/// <summary>
	/// DIAGNOSTIC. Rasterizes the text into a scratch target for every part its bounds
	/// reach and counts the opaque texels. Works on a clone of the data block, so the
	/// span is never written back; the uniforms and the pass mirror Bake.
	/// </summary>
	public int DryRunCoverage(TextPathData d, TextPathCurve curve, int res, out int partsReached)
	{
		partsReached = 0;
		if (d == null || curve == null || !curve.Usable || paintEngine == null) return -1;
		if (!EnsureMaterial()) return -1;
		var strip = strips != null ? strips.Get(d) : null;
		if (strip == null) return -1;
		float startW, lenW, heightW;
		// Span may write spanEnd back, so it runs on a clone to keep the diagnostic from changing
		// the data block.
		var td = d.Clone();
		if (!Span(td, curve, strip, out startW, out lenW, out heightW)) return -1;
		Bounds reach; float depth = SetUniforms(td, curve, strip, startW, lenW, heightW, out reach);

		int cov = 0;
		var tmp = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32);
		var rb = new Texture2D(res, res, TextureFormat.RGBA32, false);
		try
		{
			for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
			{
				var pm = paintEngine.activePaintManagers[i];
				if (pm == null || !pm.Initialized) continue;
				if (layerManager != null && layerManager.IsPositionalSubmeshHidden(i)) continue;
				if (!PartReaches(pm, reach, depth)) continue;
				Mesh m = PaintEngine.GetPaintManagerPosedMesh(pm);
				if (m == null) continue;
				int sub = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, m.subMeshCount - 1));
				var oldActive = RenderTexture.active;
				RenderTexture.active = tmp;
				GL.Clear(false, true, new Color(0, 0, 0, 0));
				mat.SetPass(0);
				Graphics.DrawMeshNow(m, pm.gameObject.transform.localToWorldMatrix, sub);
				rb.ReadPixels(new Rect(0, 0, res, res), 0, 0, false);
				rb.Apply(false);
				RenderTexture.active = oldActive;
				var px = rb.GetPixels32();
				int doneTexels = 0;
				// Only texels with alpha above half count as covered, so soft glyph edges are not
				// counted.
				for (int k = 0; k < px.Length; k++) if (px[k].a > 127) doneTexels++;
				partsReached = partsReached + 1;
				cov += doneTexels;
			}
		}
		finally
		{
			RenderTexture.ReleaseTemporary(tmp);
			Object.Destroy(rb);
		}
		return cov;
	}

	private static bool PartReaches(PaintManager pm, Bounds reach, float depth)
	{
		// An empty reach means nothing can be drawn. A part without a Renderer has no bounds to
		// test, so it is assumed to be reached.
		if (reach.size == Vector3.zero) return false;
		var r = pm.gameObject.GetComponent<Renderer>();
		if (r == null) return true;
		return r.bounds.Intersects(reach);
	}
}
