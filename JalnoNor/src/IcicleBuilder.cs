using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

// The icicle generator. v0.1 of the ice system is icicles only.
//
// The build has no physics and no meshing pass, so it stays synchronous on the main thread.
//
// Each ring's first and last vertex sit on the same spot. Their normals are averaged after the build so
// the wrap seam does not read as a crease on a smooth shiny surface.
public class IcicleBuilder : MonoBehaviour
{
	public SnowTool tool;
	public DripEdgeFinder finder;
	public IcicleCoverage coverage;
	public SnowMeshBuilder meshBuilder;
	public IcicleLook look;
	public IcicleWater water;
	public IceGlaze glaze;

	public int settingsVersion;   // bumped on every settings change, so slots get recomputed

	// Levels so far. The options window reads these.
	public float amount = 0.5f;   // paint power at which an icicle is fully built
	public float lengthFraction = 0.06f;   // icicle length as a share of the model, from model settings
	public float thickness = 0.4f;   // 0 thin and fiddly, 1 fat, under the Thickness slider
	public int seed = 1;     // reroll: the same paint makes a different field

	// Candidate spacing and thickness both derive from these. Spacing is the average gap between
	// adjacent slots in metres, radius is how fat the taper is.
	void Awake()
	{
		LoadOptions();
	}

	// Reads the icicle sliders back from PlayerPrefs.
	public void LoadOptions()
	{
		// Stored values are clamped on load, so a hand-edited pref cannot push the length outside
		// 0.5% to 25% of the model.
		amount = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyAmount, amount));
		lengthFraction = Mathf.Clamp(PlayerPrefs.GetFloat(KeyLength, lengthFraction), 0.005f, 0.25f);
		thickness = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyThick, thickness));
		seed = PlayerPrefs.GetInt(KeySeed, seed);
	}

	// Writes all four values to PlayerPrefs.
	public void SaveOptions()
	{
		PlayerPrefs.SetFloat(KeyAmount, amount);
		PlayerPrefs.SetFloat(KeyLength, lengthFraction);
		PlayerPrefs.SetFloat(KeyThick, thickness);
		PlayerPrefs.SetInt(KeySeed, seed);
	}

	// Called when any ice setting changes, so slots get recomputed next LateUpdate.
	public void SettingsChanged()
	{
		SaveOptions();
		// The version bump is what LateUpdate compares against slotSettings.
		settingsVersion++;
	}

	// The Reseed button. One integer, offset into the per-slot hash, changes the whole field.
	public void Reseed()
	{
		seed++;
		SettingsChanged();
	}

	public bool HasGeometry()
	{
		return iceObject != null && iceObject.activeSelf && mesh != null && triangleCount > 0;
	}

	public GameObject iceObject;
	public Mesh mesh;

	public int slotCount;    // candidate slots
	public int coveredCount;    // how many are covered right now, for the status line
	public int icicleCount;    // how many were actually built. Differs from covered for two different reasons.
	public int skippedNoRoom;    // covered slots the builder refused, because the icicle would hit the model
	public int vertexCount;
	public int triangleCount;
	public int buildMs;    // how long the last build took, for the status line

	// What made a slot. An edge slot sometimes adds a twin beside itself to make a clump.
	const int KindEdge  = 0;
	const int KindTwin  = 1;
	const int KindPoint = 2;

	readonly List<Vector3> slotPos   = new List<Vector3>();
	readonly List<Vector3> slotOut   = new List<Vector3>();   // surface normal, hint for the face winding
	readonly List<int>     slotSalt  = new List<int>();       // per-slot seed for the noise hash
	readonly List<int>     slotKind  = new List<int>();
	readonly List<float>   slotCluster = new List<float>();   // drip at the slot, for where icicles clump
	readonly List<float>   slotFlow   = new List<float>();    // water falling on the drip edge there
	float[] slotWater;     // how much water is feeding that slot
	float[] clearance;     // straight down from each slot, metres, -1 until measured

	// Hash over slot positions, so a stroke only looks at the slots under the brush.
	Dictionary<Vector3Int, List<int>> slotHash = new();
	float hashCell = 1f;

	// The length and radius from the last slot build.
	float lmaxNow = 1f;
	float baseRNow = 0.05f;

	int slotBuilds = -1;   // DripEdgeFinder.builds the slots were made for
	int slotSettings = -1;
	int appliedCount;   // how many of coverage.dabs the slots already know about
	int appliedResets = -1;
	bool meshDirty = true;
	bool meshEmpty = true;

	const string KeyAmount = "smp.snow.ice.amount";
	const string KeyLength = "smp.snow.ice.length";
	const string KeyThick = "smp.snow.ice.thick";
	const string KeySeed = "smp.snow.ice.seed";

	public int sides = 12;
	public int maxIcicles = 6000;   // a bail, like the snow mesh's cap
	public float maxWater = 40f;

	void LateUpdate()
	{
		var root = tool != null ? tool.ModelRoot() : null;
		if (root == null || finder == null || coverage == null)
		{
			if (iceObject != null) DestroyIceObject();
			return;
		}
		// If the object hangs under another model than the current one, the reference is stale.
		if (iceObject != null && iceObject.transform.parent != root)
		{
			DestroyIceObject();
		}
		// Nothing painted: nothing to show. Anything already built is now stale.
		if (coverage.dabs.Count == 0)
		{
			if (!meshEmpty) ClearMesh();
			// With the dabs gone, the next stroke has to be applied from the first dab.
			appliedCount = 0;
			appliedResets = -1;
			return;
		}
		// The edges are the ground the slots are cut from, so they must be built for this model first.
		if (!finder.IsBuiltFor(root, tool.SnowDirection()))
		{
			// The finder is asked to wait for the edges. If they still are not ready, the frame is
			// skipped rather than building slots from stale edges.
			if (!tool.EnsureDripEdges(quiet: true)) return;
		}
		if (finder.builds != slotBuilds || settingsVersion != slotSettings)
		{
			BuildSlots();
		}
		// Slots are rebuilt before coverage is applied, because BuildSlots resets appliedCount and
		// the water array.
		ApplyCoverage();
		if (glaze != null && glaze.WantsRebuild()) meshDirty = true;
		if (meshDirty) BuildMesh(root);

		// The ice hides along with the snow toggle, and also whenever the last build left no
		// triangles.
		bool show = (meshBuilder == null || meshBuilder.showSnow) && triangleCount > 0;
		if (iceObject != null && iceObject.activeSelf != show) iceObject.SetActive(show);
	}

	// ----- candidate slots -----

	void BuildSlots()
	{
		slotBuilds     = finder.builds;
		slotSettings   = settingsVersion;
		slotPos.Clear();
		slotOut.Clear();
		slotSalt.Clear();
		slotKind.Clear();
		slotCluster.Clear();
		slotFlow.Clear();
		if (water != null) water.Ensure();

		float S = Mathf.Max(1e-5f, finder.modelSize);
		// The floor keeps L at least 0.2% of the model, so a tiny lengthFraction cannot shrink the
		// radius and spacing toward zero.
		float L = Mathf.Max(S * 0.002f, lengthFraction * S);   // nominal icicle length
		float r = L * Mathf.Lerp(0.03f, 0.08f, thickness);     // taper thickness
		// Worked example: modelSize 10 and lengthFraction 0.06 give L = 0.6. Thickness 0.4 gives r
		// = 0.6 * 0.05 = 0.03. Amount 0.5 gives a factor of 4.7, so the spacing is about 0.141.
		// More amount packs the slots closer.
		float targetSpacing = r * Mathf.Lerp(7.0f, 2.4f, Mathf.Clamp01(amount));
		float wobbleScale = L * 1.6f;   // icicles swell wherever the water catches

		lmaxNow = L;
		baseRNow = r;
		spacingNow = targetSpacing;

		bool haveWater = water != null
			&& water.vertDrip   != null && water.vertDrip.Length   == finder.vertPos.Count
			&& water.edgeFringe != null && water.edgeFringe.Length == finder.edgeA.Count;
		int vCount = finder.vertPos.Count;

		// Which corners got a spot slot, so the edge loop below can butt its runs up against them.
		bool[] cornerGot = new bool[vCount];

		// Corners first. A run that ends on a joint is a miss, and an exposed corner is exactly where you
		// want an icicle. A vertex that is not a corner still gets one when enough water drips off it.
		for (int i = 0; i < vCount; i++)
		{
			float drip = haveWater ? water.vertDrip[i] : 0f;
			// A plain vertex needs a drip of at least three quarters of the spacing to earn a spot
			// slot. Flagged corners always get one, even with no water data.
			if (!finder.vertCorner[i] && drip < targetSpacing * 0.75f) continue;
			cornerGot[i] = true;
			Vector3 p = finder.vertPos[i];
			// Flow is 1 with no drip and is capped at 8. Example: drip = 4 * spacing gives sqrt(4)
			// * 1.5 = 3, so the flow is 4.
			float flow = 1f + Mathf.Min(7f, Mathf.Sqrt(drip / Mathf.Max(1e-6f, targetSpacing)) * 1.5f);
			AddSlot(p, finder.vertOut[i], 9000001 + i * 131, KindPoint,
				Noise3(p / wobbleScale, seed), flow);
		}

		for (int e = 0; e < finder.edgeA.Count; e++)
		{
			Vector3 a = finder.edgeA[e], d = finder.edgeB[e] - a;
			float e_len = d.magnitude;
			if (e_len < 1e-6f) continue;
			d /= e_len;
			Vector3 o = finder.edgeOut[e];
			int va = e < finder.edgeVa.Count ? finder.edgeVa[e] : -1;
			int vb = e < finder.edgeVb.Count ? finder.edgeVb[e] : -1;

			// Keep the run clear of an end that already has a corner icicle.
			bool atA = (va >= 0 && cornerGot[va]) || finder.edgeCornerA[e];
			bool atB = (vb >= 0 && cornerGot[vb]) || finder.edgeCornerB[e];
			// The run stops 1.8 radii short of a corner icicle, so the two do not sit inside each
			// other.
			float cA = atA ? r * 1.8f : 0f;
			float cB = atB ? r * 1.8f : 0f;

			// Water reaching the edge along its fringe feeds the run more.
			float run = haveWater ? Mathf.Lerp(0.35f, 1f, water.edgeFringe[e]) : 1f;

			// A place to start sampling. The hash offsets the start of each edge so runs do not line up.
			float t = Mathf.Max(cA, targetSpacing * Hash01(e, 0) * 0.9f);
			// g caps a run at 4096 slots, so a very long edge or a tiny spacing cannot run away.
			// Staying under 4099 also keeps the salts e * 4099 + g of one edge apart from the next
			// edge's.
			for (int g = 0; t < e_len - cB && g < 4096; g++)
			{
				Vector3 p = a + d * t;
				float cluster = Noise3(p / wobbleScale, seed);

				int salt = e * 4099 + g;
				AddSlot(p, o, salt, KindEdge, cluster, run);

				// Most icicles hang in pairs or trios, not in a straight line. The twin takes the slot's
				// own position along the edge, so the spacing along the run is unchanged, and just adds a
				// neighbour a little way off to one side.
				if (Hash01(salt, 5) < 0.35f)
				{
					float off = r * Mathf.Lerp(1.0f, 1.8f, Hash01(salt, 6)) * (Hash01(salt, 7) < 0.5f ? -1f : 1f);
					float tw = t + off;
					// The twin is kept only if it lands inside the same cleared span as the run.
					// Its salt is shifted so its shape hashes differ from its parent's.
					if (tw > cA && tw < e_len - cB) AddSlot(a + d * tw, o, salt + 7919, KindTwin, cluster, run);
				}

				// Each step is 0.35 to 1.9 spacings, about 1.1 on average, so the gaps are uneven
				// rather than a comb.
				t += targetSpacing * Mathf.Lerp(0.35f, 1.9f, Hash01(salt, 9));
			}
		}

		slotCount = slotPos.Count;
		slotWater = new float[slotCount];
		clearance = new float[slotCount];
		for (int i = 0; i < slotCount; i++)
		{
			// Clearance starts at -1 so every slot is measured again after a rebuild. BuildMesh
			// treats a negative value as not measured.
			clearance[i] = -1f;   // built on the first mesh pass, by which time the surface is there
		}

		slotHash.Clear();
		// Example: L = 0.6 and S = 10 give max(0.3, 0.156) = 0.3 m cells. The S/64 floor stops
		// short icicles from making a huge number of tiny cells.
		hashCell = Mathf.Max(L * 0.5f, S / 64f);
		for (int i = 0; i < slotCount; i++)
		{
			Vector3Int c = Cell(slotPos[i]);
			if (!slotHash.TryGetValue(c, out var bucket)) { bucket = new List<int>(4); slotHash[c] = bucket; }
			bucket.Add(i);
		}

		// The new slots start dry, so every dab must be replayed against them. The -1 forces
		// ApplyCoverage down its full rebake path.
		appliedCount = 0;
		appliedResets = -1;
		meshDirty = true;
	}

	void AddSlot(Vector3 p, Vector3 o, int salt, int kind, float cluster, float flow)
	{
		slotPos.Add(p);
		slotOut.Add(o);
		slotSalt.Add(salt);
		slotKind.Add(kind);
		slotCluster.Add(cluster);
		slotFlow.Add(flow);
	}

	Vector3Int Cell(Vector3 p)
	{
		return new Vector3Int(
			Mathf.FloorToInt(p.x / hashCell),
			Mathf.FloorToInt(p.y / hashCell),
			Mathf.FloorToInt(p.z / hashCell));
	}

	public Vector3 SlotPos(int i) { return slotPos[i]; }
	public float SlotWater(int i) { return slotWater != null && i < slotWater.Length ? slotWater[i] : 0f; }
	public float LengthNow() { return lmaxNow; }
	public float RadiusNow() { return baseRNow; }
	public float SpacingNow() { return spacingNow; }
	float spacingNow = 0.1f;   // gap between adjacent candidate slots, metres; refreshed in BuildSlots

	// ----- apply coverage -----

	void ApplyCoverage()
	{
		if (slotWater == null) return;
		var dabs = coverage.dabs;
		int from = appliedCount;
		// A reset of the coverage, or fewer dabs than last time, rebakes the lot.
		if (coverage.resets != appliedResets || appliedCount > dabs.Count)
		{
			System.Array.Clear(slotWater, 0, slotWater.Length);
			from = 0;
			meshDirty = true;
		}
		// Only the dabs added since the last frame are applied, unless the rebake above restarted
		// from zero.
		for (int i = from; i < dabs.Count; i++) ApplyDab(dabs[i], coverage.PowerAt(i));
		appliedCount = dabs.Count;
		appliedResets = coverage.resets;
	}

	void ApplyDab(Vector4 dab, float pw)
	{
		bool add = dab.w > 0f;
		float abs_w = Mathf.Abs(dab.w);

		// A width this large is treated as a flood that covers every slot at full strength,
		// without any distance test.
		if (abs_w >= 5e8f)   // a dab this wide covers every slot
		{
			for (int i = 0; i < slotCount; i++) Touch(i, 1f, add, pw);
			return;
		}

		Vector3 centre = new Vector3(dab.x, dab.y, dab.z);
		Vector3 half   = Vector3.one * abs_w;
		Vector3Int lo = Cell(centre - half), hi = Cell(centre + half);

		long cells = (long)(hi.x - lo.x + 1) * (hi.y - lo.y + 1) * (hi.z - lo.z + 1);
		// When the brush box spans more cells than there are filled buckets, one pass over all
		// slots is cheaper than walking empty cells.
		if (cells > slotHash.Count)
		{
			for (int i = 0; i < slotCount; i++) TouchIfInside(i, centre, abs_w, add, pw);
			return;
		}
		for (int x = lo.x; x <= hi.x; x++)
		for (int y = lo.y; y <= hi.y; y++)
		for (int z = lo.z; z <= hi.z; z++)
		{
			if (!slotHash.TryGetValue(new Vector3Int(x, y, z), out var bucket)) continue;
			for (int k = 0; k < bucket.Count; k++) TouchIfInside(bucket[k], centre, abs_w, add, pw);
		}
	}

	void TouchIfInside(int i, Vector3 c, float r, bool add, float pw)
	{
		float d = (slotPos[i] - c).magnitude;
		if (d > r) return;
		// Full strength inside half the radius, easing smoothly to zero at the rim. Example: d/r =
		// 0.75 gives a falloff of 0.5.
		float fall = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d / r - 0.5f) * 2f));
		Touch(i, fall, add, pw);
	}

	void Touch(int i, float fall, bool add, float pw)
	{
		float cur = slotWater[i];
		// Paint builds up under the brush to at most maxWater. Erasing takes away the falloff's share.
		float next = add ? Mathf.Min(maxWater, cur + pw * fall) : cur * (1f - fall);
		// Tiny leftovers snap to zero so the slot counts as uncovered, since BuildMesh skips any W
		// of 0 or less.
		if (next < 0.01f) next = 0f;
		if (next != cur) { slotWater[i] = next; meshDirty = true; }
	}

	// ----- mesh -----

	void BuildMesh(Transform root)
	{
		meshDirty = false;
		var sw = Stopwatch.StartNew();

		icicleCount = 0;
		skippedNoRoom = 0;
		coveredCount = 0;

		var verts   = new List<Vector3>();
		var uvs     = new List<Vector2>();
		var tris    = new List<int>();
		var seams   = new List<int>();   // ring pairs to average the normals over

		Vector3 up = finder.up;
		Vector3 ax = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right).normalized;
		Vector3 ay = Vector3.Cross(ax, up).normalized;

		float L = lmaxNow;
		float baseR = baseRNow;
		// The thinnest an icicle may be.
		float minR = L * 0.012f;
		// How far down to look for the model under a slot.
		float clearSearch = Mathf.Max(0.0001f, finder.modelSize * 1.5f);

		for (int s = 0; s < slotCount && icicleCount < maxIcicles; s++)
		{
			float W = slotWater[s];
			if (W <= 0f) continue;
			coveredCount++;

			int   salt    = slotSalt[s];
			int   kind    = slotKind[s];
			float cluster = slotCluster[s];

			// The feed is the water times the flow at the slot; feedT says how far it is past the first few.
			float feed = W * slotFlow[s];
			// feedT is 0 up to a feed of 1.5 and reaches 1 at 7.5.
			float feedT = Mathf.Clamp01((feed - 1.5f) / 6f);

			float r0 = Hash01(salt, 1), r1 = Hash01(salt, 2), r2 = Hash01(salt, 3), r3 = Hash01(salt, 4);

			// Where they are is set by the drip profile rather than every edge dripping the same. Edge and
			// twin slots are built by chance, more likely with more feed. Corners always are.
			if (kind == KindEdge)
			{
				// Example: cluster 0.5 and feed 1 give (1 - 0.32) * 1 = 0.68, so the slot is
				// skipped when r0 < 0.32. A higher cluster or more feed raises the chance.
				float prob = Mathf.Clamp01((1f - Mathf.Lerp(0.6f, 0.04f, cluster))
				                         * (0.5f + 0.5f * Mathf.Sqrt(feed)));
				if (r0 < 1f - prob) continue;
			}
			else if (kind == KindTwin && r0 > Mathf.Clamp01(0.45f + 0.08f * feed)) continue;

			// Only edge slots can be stubs. The 28% chance falls to none as feedT reaches 1.
			bool stub = kind == KindEdge && r1 < 0.28f * (1f - feedT);

			// Length grows slower than the feed.
			float t = Mathf.Pow(Mathf.Max(feed, 0.05f), 0.6f);
			float len;
			if (stub)                len = L * Mathf.Lerp(0.04f, 0.14f, r2) * Mathf.Sqrt(Mathf.Max(feed, 0.3f));
			else if (kind == KindPoint) len = L * Mathf.Lerp(0.55f, 1.15f, r2) * Mathf.Lerp(0.6f, 1.1f, cluster) * t;
			else
			{
				float fullness = Mathf.Lerp(0.08f + 0.92f * Mathf.Pow(r2, 2.2f), 0.55f + 0.45f * r2, feedT);
				len = L * fullness * Mathf.Lerp(Mathf.Lerp(0.35f, 1.1f, cluster), 1f, feedT) * t;
				if (kind == KindTwin) len *= Mathf.Lerp(0.25f, 0.6f, Hash01(salt, 8));
			}

			// Fatter where it is longer and where there is more water to grow on.
			float rad = baseR * Mathf.Lerp(0.6f, 1.3f, r3) * Mathf.Lerp(0.7f, 1.25f, Mathf.Clamp01(len / L))
			                   * (1f + 0.35f * Mathf.Sqrt(Mathf.Max(0f, feed - 1f)));
			if (kind == KindPoint) rad *= 1.35f;
			if (kind == KindTwin)  rad *= 0.75f;   // a touch slimmer, so it is clearly the smaller of the pair
			if (stub)              rad *= 0.8f;
			// The upper bound is never below minR, so the clamp stays valid when len * 0.3 is
			// smaller than minR.
			rad = Mathf.Clamp(rad, minR, Mathf.Max(minR, len * 0.3f));

			Vector3 outward = slotOut[s];
			Vector3 axisTop = slotPos[s] - outward * (rad * 0.5f);

			if (clearance[s] < 0f)
			{
				// Measured once per slot, from a little inside and below the drip edge.
				clearance[s] = finder.ClearBelow(slotPos[s] - outward * (baseR * 0.5f) - up * (baseR * 0.15f),
					clearSearch) + baseR * 0.15f;
			}
			// Never longer than most of the room below.
			len = Mathf.Min(len, clearance[s] * 0.85f);
			// A stub that has been held back into nothing earns no geometry.
			if (len < rad * 1.6f) { skippedNoRoom++; continue; }

			// Hardness is 0 up to a feed of 3 and 1 at 13. It feeds the swelling near the top in
			// AddIcicle.
			float hardness = Mathf.Clamp01((feed - 3f) / 10f);
			AddIcicle(salt, axisTop, len, rad, hardness, outward, up, ax, ay, verts, uvs, tris, seams);
			icicleCount++;
		}
		if (glaze != null && icicleCount > 0) glaze.Append(this, verts, uvs, tris);

		if (tris.Count == 0)
		{
			ClearMesh();
			buildMs = (int)sw.ElapsedMilliseconds;
			return;
		}

		EnsureObject(root);
		mesh.Clear();
		// Past 65535 the indices silently wrap, which is what the snow mesh guards with its cap.
		mesh.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
		                                       : UnityEngine.Rendering.IndexFormat.UInt16;
		mesh.SetVertices(verts);
		mesh.SetUVs(0, uvs);
		mesh.SetTriangles(tris, 0, calculateBounds: true);
		mesh.RecalculateNormals();

		// Average the wrap seam so it stops reading as a crease. Tangents come after, or the normal map
		// lighting would shade with directions that belong to the old normals.
		var normals = mesh.normals;
		// The seams list holds pairs: the j = 0 and j = n vertices of the same ring. These share a
		// position but are separate vertices so U can run from 0 to 1.
		for (int i = 0; i < seams.Count; i += 2)
		{
			Vector3 n = (normals[seams[i]] + normals[seams[i + 1]]).normalized;
			normals[seams[i]] = n;
			normals[seams[i + 1]] = n;
		}
		mesh.normals = normals;
		mesh.RecalculateTangents();
		mesh.RecalculateBounds();

		vertexCount = verts.Count;
		triangleCount = tris.Count / 3;
		meshEmpty = false;
		buildMs = (int)sw.ElapsedMilliseconds;
	}

	// One icicle. col holds the centre of each ring, running down from a rounded top that sits against
	// the surface at the drip edge to the tip.
	void AddIcicle(int salt, Vector3 axisTop, float len, float radius, float fuse,
		Vector3 outward, Vector3 up, Vector3 ax, Vector3 ay,
		List<Vector3> verts, List<Vector2> uvs, List<int> tris, List<int> seams)
	{
		// Short icicles get four fewer sides, but never fewer than 6.
		int n = Mathf.Max(6, len < radius * 4f ? sides - 4 : sides);
		float cap   = radius * 0.8f;   // height of the rounded top above the taper
		float total = len + cap;
		// Example: len/radius = 10 gives 6 + 14 = 20 rings, clamped to between 8 and 48.
		int rings   = Mathf.Clamp(Mathf.RoundToInt(6f + len / radius * 1.4f), 8, 48);

		// Where this one's shape comes from.
		float taperE = Mathf.Lerp(0.75f, 1.2f, Hash01(salt, 11));   // below 1 keeps it thick then points it
		float lobeF  = radius * Mathf.Lerp(0.9f, 1.7f, Hash01(salt, 13));  // length of one lobe
		float ringStep = total / rings;
		// Lobes fade out when one would span too few rings to show.
		float bumpR  = Mathf.Lerp(0.012f, 0.04f, Hash01(salt, 12)) * Mathf.Clamp01((lobeF / Mathf.Max(1e-6f, ringStep) - 3f) / 3f);
		float bumpP  = Hash01(salt, 14) * Mathf.PI * 2f;

		// A gentle lean in one direction, growing with the square of the distance down.
		float c0 = Hash01(salt, 15) * Mathf.PI * 2f;
		Vector3 swayX = (ax * Mathf.Cos(c0) + ay * Mathf.Sin(c0)).normalized;
		float c1    = len * Mathf.Lerp(0.0f,  0.08f, Hash01(salt, 16));                  // metres of lean at the tip
		// A wiggle across the axis, zero at both ends and widest in the middle.
		float curve = radius * Mathf.Lerp(0.05f, 0.18f, Hash01(salt, 17));               // width of the wiggle
		float curveT = Mathf.Lerp(1.2f, 2.6f, Hash01(salt, 18));                        // half waves along ax
		float s1      = Mathf.Lerp(1.5f, 3.1f, Hash01(salt, 19));                       // half waves along ay
		float s1P     = Hash01(salt, 21) * 6.2832f;
		float s2P     = Hash01(salt, 22) * 6.2832f;

		// Ripples down the length, so viewed up the side the icicle is not a perfectly smooth cone.
		float rip1Amp = Mathf.Lerp(0.02f, 0.07f, Hash01(salt, 23));
		float rip1Wob = Mathf.Lerp(1.5f, 3.5f, Hash01(salt, 24));
		float rip1W   = Hash01(salt, 25) * 6.2832f;
		// A slight oval around the girth, so the rings are not perfect circles.
		float weaveF  = Mathf.Lerp(0f, 0.12f, Hash01(salt, 26));
		float weaveP  = Hash01(salt, 27) * Mathf.PI;

		float wtex    = total / (2f * Mathf.PI * radius);   // V tiling, so the noise normal map keeps its scale

		Vector3 top   = axisTop + up * cap;   // the top of the rounded end

		int baseIdx = verts.Count;
		var col = new Vector3[rings + 1];
		for (int j = 0; j <= rings; j++)
		{
			float t = j / (float)rings;
			// dist stays 0 through the rounded top and runs from 0 to 1 over the taper only.
			float dist = Mathf.Clamp01((t * total - cap) / Mathf.Max(1e-6f, len));
			float wiggle = Mathf.Sin(dist * Mathf.PI) * curve;
			Vector3 bow = (ax * Mathf.Sin(dist * curveT * 3.1416f + s1P) + ay * Mathf.Sin(dist * s1 * 3.1416f + s2P)) * wiggle;

			// How far into the rounded top this ring is, 1 at the very top.
			float fromTop = Mathf.Clamp01((cap - t * total) / cap);
			// Rings inside the rounded top are pulled back along the outward direction, up to 0.8
			// radius at the very top, so the cap tucks against the surface.
			col[j] = top - up * (total * t) + swayX * (c1 * dist * dist) + bow - outward * (radius * 0.8f * fromTop);
		}

		// Only rings 0 to rings - 1 get vertices. col[rings] is the tip, which becomes a single
		// vertex below.
		for (int i = 0; i < rings; i++)
		{
			float t       = i / (float)rings;
			float tDist   = Mathf.Clamp01((t * total - cap) / Mathf.Max(1e-6f, len));
			float inTop   = Mathf.Clamp01((cap - t * total) / cap);
			float jit     = 1f + rip1Amp * Mathf.Sin(tDist * rip1Wob * 3.1416f + rip1W);
			float bundle  = 1f + bumpR * Mathf.Sin(tDist * len / lobeF * 6.2832f + bumpP);
			// The taper, swollen near the top by how hard the ice is, narrowed inside the rounded top.
			float taperD  = radius * Mathf.Pow(1.0f - tDist, taperE)
			              * (1f + Mathf.Lerp(0.15f, 0.6f, fuse) * Mathf.Exp(-tDist * Mathf.Lerp(12f, 4f, fuse)))
			              * Mathf.Lerp(1f, 0.5f, inTop) * jit * bundle;

			for (int j = 0; j <= n; j++)
			{
				// j = n lands one full turn after j = 0, so the seam vertices coincide.
				float theta  = j / (float)n * Mathf.PI * 2f + bumpP;
				float wt     = 1f + weaveF * Mathf.Cos(2f * (theta - weaveP));

				Vector3 wob = ax * Mathf.Cos(theta)
				            + ay * Mathf.Sin(theta);

				verts.Add(col[i] + wob * (taperD * wt));
				uvs.Add(new Vector2(j / (float)n, t * wtex));
			}
			// Every ring records its seam pair, including the rings inside the top.
			seams.Add(baseIdx + i * (n + 1));
			seams.Add(baseIdx + i * (n + 1) + n);
		}

		int tipIdx = verts.Count;
		verts.Add(col[rings]);
		uvs.Add(new Vector2(0.5f, wtex));
		int baseCtr = verts.Count;
		// The cap centre sits above and behind the top ring and closes ring 0 as a fan.
		verts.Add(top + up * (radius * 0.2f) - outward * (radius * 0.8f));
		uvs.Add(new Vector2(0.5f, 0f));

		for (int i = 0; i < rings; i++)
		{
			for (int j = 0; j < n; j++)
			{
				int a = baseIdx + i * (n + 1) + j;
				int b = a + 1;
				Vector3 hint  = verts[a] - col[i];
				if (i == 0)
				{
					// The cap fan is wound against up, so it faces upward.
					AddFacing(baseCtr, b, a, up, verts, tris);
				}
				if (i < rings - 1)
				{
					int a1 = a + (n + 1), b1 = a1 + 1;
					AddFacing(a, b, a1, hint, verts, tris);
					AddFacing(b, b1, a1, hint, verts, tris);
				}
				else
				{
					AddFacing(a, b, tipIdx, hint, verts, tris);
				}
			}
		}
	}

	static void AddFacing(int i0, int i1, int i2, Vector3 hint, List<Vector3> verts, List<int> tris)
	{
		// Winding is picked per triangle from the hint direction, so either ring ordering comes
		// out facing away from the axis.
		Vector3 ns = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
		tris.Add(i0);
		if (Vector3.Dot(ns, hint) >= 0f) { tris.Add(i1); tris.Add(i2); }
		else                             { tris.Add(i2); tris.Add(i1); }
	}

	void ClearMesh()
	{
		if (mesh != null) mesh.Clear();
		vertexCount = 0; triangleCount = 0; icicleCount = 0; meshEmpty = true;
		if (iceObject != null) iceObject.SetActive(false);
	}

	// The ice object is a child of the model. Tagged like the snow so it reads as part of the model,
	// not a detached prop.
	void EnsureObject(Transform root)
	{
		if (iceObject != null) return;
		iceObject = new GameObject("Icicles");
		// Parenting with worldPositionStays false, plus identity locals, means the vertices are
		// read in the model's local space.
		iceObject.transform.SetParent(root, false);
		iceObject.transform.localPosition = Vector3.zero;
		iceObject.transform.localRotation = Quaternion.identity;
		iceObject.transform.localScale = Vector3.one;
		iceObject.AddComponent<SnowMeshTag>();
		iceObject.AddComponent<PaintSurfaceExclude>();
		if (mesh == null)
		{
			mesh = new Mesh();
			mesh.name = "Icicles";
			// Rebuilt in one go on every meshDirty.
			mesh.MarkDynamic();
		}
		var mf = iceObject.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
		var mr = iceObject.AddComponent<MeshRenderer>();
		mr.sharedMaterial = look != null ? look.GetMaterial() : null;
		mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
		mr.receiveShadows = true;
	}

	public void DestroyIceObject()
	{
		// Destroy takes effect at the end of the frame, but the reference is cleared now so the
		// next LateUpdate builds a fresh object.
		if (iceObject != null) Destroy(iceObject);
		iceObject = null;
		vertexCount = 0;
		triangleCount = 0;
		meshEmpty = true;
		meshDirty = true;
	}

	// Hash in [0, 1] from integers, mixed with the seed so a reroll gives a different field while the
	// same picture gives the same icicles every time it is reloaded.
	float Hash01(int k, int salt) { return Hash01(k, salt, seed); }

	// Mixing with three prime-shaped constants and finishing with xor-shifts, then keeping the low 24 bits.
	static float Hash01(int k, int salt, int sd)
	{
		// Overflow wraps here in C#'s default unchecked context, and the wrap is part of the mix.
		int v = k * 374761393 + salt * 668265263 + sd * 1442695041;
		uint h = ((uint)v ^ ((uint)v >> 13)) * 1274126177u;
		// Keeping 24 bits and dividing by 2^24 - 1 gives values from 0 to 1 inclusive, all exact
		// in a float.
		return ((h ^ (h >> 16)) & 16777215u) / 16777215f;
	}

	// Trilinear value noise over a 3D lattice, in [0, 1].
	static float Noise3(Vector3 p, int sd)
	{
		int x0 = Mathf.FloorToInt(p.x), y0 = Mathf.FloorToInt(p.y), z0 = Mathf.FloorToInt(p.z);
		float fx = p.x - x0, fy = p.y - y0, fz = p.z - z0;
		// Smoothstep weights make the noise ease into each lattice point instead of showing
		// creases at the cell faces.
		fx = fx * fx * (3f - 2f * fx);
		fy = fy * fy * (3f - 2f * fy);
		fz = fz * fz * (3f - 2f * fz);
		float c000 = Lattice(x0,     y0,     z0,     sd), c100 = Lattice(x0 + 1, y0,     z0,     sd);
		float c010 = Lattice(x0,     y0 + 1, z0,     sd), c110 = Lattice(x0 + 1, y0 + 1, z0,     sd);
		float c001 = Lattice(x0,     y0,     z0 + 1, sd), c101 = Lattice(x0 + 1, y0,     z0 + 1, sd);
		float c011 = Lattice(x0,     y0 + 1, z0 + 1, sd), c111 = Lattice(x0 + 1, y0 + 1, z0 + 1, sd);
		float x00 = Mathf.Lerp(c000, c100, fx), x10 = Mathf.Lerp(c010, c110, fx);
		float x01 = Mathf.Lerp(c001, c101, fx), x11 = Mathf.Lerp(c011, c111, fx);
		float y0v = Mathf.Lerp(x00, x10, fy),   y1v = Mathf.Lerp(x01, x11, fy);
		return Mathf.Lerp(y0v, y1v, fz);
	}

	static float Lattice(int x, int y, int z, int sd)
	{
		// The three coordinates fold into one key. A fixed salt of 5 keeps the lattice apart from
		// nothing else in particular.
		return Hash01(x * 73856093 ^ y * 19349663 ^ z * 83492791, 5, sd);
	}

	// ----- housekeeping -----

	void OnDestroy()
	{
		DestroyIceObject();
		// The mesh is not destroyed along with the object, so it is freed here.
		if (mesh != null) Destroy(mesh);
	}
}
