using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace JalnoNor.Planet
{
	// Generates the whole planet. Same input, same planet, bit for bit.
	//
	// All six faces of the grid are written in one pass: base noise layers, basins,
	// then craters pressed into the height field. The crater contribution is kept as
	// its own field so Compose can blend the layers again with new amounts.
	//
	// Each crater's influence is a disc, so its bounds are projected onto each
	// face's (u,v) and only the texels inside are touched.
	public static class PlanetBuilder
	{
		public static float Basin(PlanetLook l, Vector3 d, int seed)
		{
			// Near-zero basins skip the noise call entirely and add no basin.
			if (l.basins <= 0.001f) return 0f;
			// Threshold falls as basins grows, so more of the noise lies above it; basins 0.5 puts
			// the step at 0, with a 0.1-wide soft edge.
			float thr = (0.5f - l.basins) * 0.6f;
			var n = PlanetNoise.Fbm(d, 1.6f, 4, seed + 3);
			return PlanetNoise.Smoothstep(thr - 0.05f, thr + 0.05f, n);
		}

		public static float Base(PlanetLook l, Vector3 d, int seed, float basin)
		{
			float h = 0f;
			if (l.lumpy > 0f) h += l.lumpy * PlanetNoise.Fbm(d, l.lumpScale, 3, seed + 1);
			if (l.hills > 0f) h += l.hills * PlanetNoise.Fbm(d, l.hillScale, 4, seed + 2);
			h -= l.basinDepth * basin;
			return h;
		}

		public static List<PlanetCrater> MakeCraters(PlanetLook l, int seed)
		{
			var list = new List<PlanetCrater>();
			var craterRnd = new CraterRng(seed * 13 + 1);
			// Radii are ordered and floored so the power law below never divides by zero or
			// inverts.
			float mn = Mathf.Max(0.002f, Mathf.Min(l.minR, l.maxR));
			float mx = Mathf.Max(mn, l.maxR);
			float ratio = mn / mx;
			float slope = Mathf.Max(0.3f, l.slope);
			var ages = new List<float>();

			for (int i = 0; i < l.craters; i++)
			{
				// Inverse-CDF sample of a truncated power law: radii run from mn to mx, with small
				// craters far more common as slope rises.
				float R = mn * Mathf.Pow(1f - craterRnd.Next() * (1f - Mathf.Pow(ratio, slope)), -1f / slope);
				float szt = (R - mn) / Mathf.Max(1e-6f, mx - mn);
				// Larger craters skew older; the blend is clamped to 0..1 before mapping onto the
				// age range.
				float age = Mathf.Lerp(l.ageMin, l.ageMax, Mathf.Clamp01(craterRnd.Next() * 0.7f + szt * 0.5f));
				var d = RandomDir(craterRnd);
				// Impact angle drawn so shallow hits are rarer, floored at 5 degrees.
				float angle = Mathf.Max(5f, Mathf.Asin(Mathf.Sqrt(craterRnd.Next())) * Mathf.Rad2Deg);
				float dir = craterRnd.Next() * 360f;
				// Every draw happens before the skip below, so culling a crater never shifts the
				// random sequence of later ones.
				int cseed = (int)(craterRnd.Next() * 1000000f);
				bool rays = craterRnd.Next() < l.rayChance;
				float ch = craterRnd.Next();
				var basin = Basin(l, d, seed);
				// Small craters inside deep basins are culled with odds rising with basin
				// strength.
				if (basin > 0.5f && R < mx * 0.5f && ch < 0.8f * basin) continue;
				var p = new CraterParams{ radius=R, age=age, angle=angle, dir=dir, seed=cseed, rampart=l.rampart };
				p = CraterStamp.Morph(p, l.morphR);
				SoftTerraces(p, l);
				if (rays) { p.age = Mathf.Min(p.age, 0.15f); p.rays = 16 + (cseed % 14); p.rayLength = 6f; p.rayStrength = 0.45f; }
				Add(list, ages, p, d, l, seed);
			}
			for (int k = 0; k < l.heroes; k++)
			{
				var p = new CraterParams{ radius=mx*(0.5f+0.4f*craterRnd.Next()), age=0f, angle=35f+55f*craterRnd.Next(), dir=craterRnd.Next()*360f, seed=(int)(craterRnd.Next()*1000000f), rampart=l.rampart };
				p = CraterStamp.Morph(p, l.morphR);
				SoftTerraces(p, l);
				if (l.rayChance > 0f) { p.rays=24; p.rayLength=4.5f; p.rayStrength=0.6f; }
				Add(list, ages, p, RandomDir(craterRnd), l, seed);
			}
			// Oldest first, so younger craters draw on top. Ties keep their seeded
			// order, so the planet stays bit-identical.
			var ord = new int[list.Count];
			for (int i = 0; i < ord.Length; i++) ord[i] = i;
			Array.Sort(ord, (x, y) =>
			{
				int r = ages[y].CompareTo(ages[x]);
				return r != 0 ? r : x.CompareTo(y);
			});
			var sortedList = new List<PlanetCrater>(list.Count);
			for (int i = 0; i < ord.Length; i++) sortedList.Add(list[ord[i]]);
			return sortedList;
		}

		// A terraced basin near the morph cap reads as geometric rather than impact terracing.
		static void SoftTerraces(CraterParams p, PlanetLook l)
		{
			// Only craters at or above the morph radius keep terraces, capped at 3 and scaled by
			// the look's amount.
			if (l.terraceAmount <= 0.01f || p.radius < l.morphR) { p.terraces = 0; return; }
			p.terraces = Mathf.Min(p.terraces, 3);
			p.terraceAmt *= l.terraceAmount;
			p.rimIrregular = Mathf.Max(p.rimIrregular, 0.1f);
		}

		static void Add(List<PlanetCrater> list, List<float> ages, CraterParams p, Vector3 dir, PlanetLook l, int seed)
		{
			var k = new PlanetCrater
			{
				center = dir,
				p = p,
				relief = l.relief,
				datum = Base(l, dir, seed, Basin(l, dir, seed))
			};
			k.Prepare();
			list.Add(k);
			ages.Add(p.age);
		}

		static Vector3 RandomDir(CraterRng rnd)
		{
			// Uniform z with uniform azimuth gives directions uniform over the sphere.
			float z = rnd.Next() * 2f - 1f;
			float th = rnd.Next() * Mathf.PI * 2f;
			float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
			return new Vector3(r * Mathf.Cos(th), z, r * Mathf.Sin(th));
		}

		public static PlanetGrid Build(PlanetSettings s, out int craterCount)
		{
			var sw = Stopwatch.StartNew();
			var l = s.Resolved();
			l.relief = PlanetLooks.Get(s.look).relief;
			int seed = s.seed;
			var g = new PlanetGrid(s.Points());
			int n = g.n;

			// One task per face row; each writes only its own row, so rows need no locks.
			Parallel.For(0, 6 * n, row =>
			{
				int f = row / n;
				int y = row % n;
				var dirs = g.dir[f]; var height = g.height[f];
				var mar = g.maria[f]; var lum = g.lump[f]; var hil = g.hill[f];
				for (int x = 0; x < n; x++)
				{
					int i = y * n + x;
					var d = dirs[i];
					float b = Basin(l, d, seed);
					mar[i] = b;
					lum[i] = PlanetNoise.Fbm(d, l.lumpScale, 3, seed + 1);
					hil[i] = PlanetNoise.Fbm(d, l.hillScale, 4, seed + 2);
					height[i] = l.lumpy * lum[i] + l.hills * hil[i] - l.basinDepth * b;
				}
			});
			long tBase = sw.ElapsedMilliseconds;

			var crs = MakeCraters(l, seed);
			craterCount = crs.Count;

			// Craters are pressed into `height` in sorted order.
			long touched = 0;

			for (int i = 0; i < crs.Count; i++)
				touched += Press(g, crs[i]);

			// The crater field is what the stamps added on top of the base layers.
			for (int f = 0; f < 6; f++)
			{
				var h = g.height[f]; var mar = g.maria[f]; var lum = g.lump[f];
				var hil = g.hill[f]; var crr = g.crater[f];
				for (int i = 0; i < h.Length; i++)
					crr[i] = h[i] - (l.lumpy * lum[i] + l.hills * hil[i] - l.basinDepth * mar[i]);
			}
			Compose(g, s);

			lastReport =
				"[PlanetBuilder] look=" + l.name + " seed=" + seed +
				" points=" + n + "x" + n + "x6 craters=" + craterCount +
				" touched=" + touched +
				" baseMs=" + tBase + " totalMs=" + sw.ElapsedMilliseconds;
			Debug.Log(lastReport);
			return g;
		}

		// height = lumpy*lump + hills*hill - basinDepth*maria + craterDepth*crater.
		// Reads ready fields and rebuilds no shape.
		public static void Compose(PlanetGrid g, PlanetSettings s)
		{
			var l = s.Resolved();
			float lumpy = l.lumpy, hills = l.hills, bd = l.basinDepth;
			// Negative crater depth is treated as zero.
			float depth = Mathf.Max(0f, s.craterDepth);
			Parallel.For(0, 6, f =>
			{
				var height = g.height[f]; var mar = g.maria[f]; var lum = g.lump[f];
				var hil = g.hill[f]; var crr = g.crater[f];
				for (int i = 0; i < height.Length; i++)
					height[i] = lumpy * lum[i] + hills * hil[i] - bd * mar[i] + depth * crr[i];
			});
		}

		public static long Press(PlanetGrid g, PlanetCrater k)
		{
			int n = g.n;
			long touched = 0;

			// The disc's rim sampled round the cap. When the whole rim and centre
			// project onto a face, only the bounding rectangle there is touched;
			// otherwise the whole face is. Very wide craters skip sampling.
			Vector3[] ring = null;
			// A cap wider than 1 radian is treated as touching every texel of every face.
			bool all = k.outer > 1f;
			if (!all)
			{
				ring = new Vector3[32];
				float co = Mathf.Cos(k.outer), so = Mathf.Sin(k.outer);
				for (int a = 0; a < 32; a++)
				{
					float ft = a * Mathf.PI * 2f / 32f;
					ring[a] = (k.center * co
						+ (k.e1 * Mathf.Cos(ft) + k.e2 * Mathf.Sin(ft)) * so).normalized;
				}
			}

			for (int f = 0; f < 6; f++)
			{
				int umin = 0, umax = n - 1, vmin = 0, vmax = n - 1;
				if (!all)
				{
					float minu = 9f, maxu = -9f, minv = 9f, maxv = -9f;
					int on = 0, off = 0;
					if (PlanetFaces.Project(k.center, f, out float cu, out float cv))
					{
						on++;
						if (cu < minu) minu = cu; if (cu > maxu) maxu = cu;
						if (cv < minv) minv = cv; if (cv > maxv) maxv = cv;
					}
					for (int a = 0; a < 32; a++)
					{
						if (PlanetFaces.Project(ring[a], f, out float su, out float sv))
						{
							on++;
							if (su < minu) minu = su; if (su > maxu) maxu = su;
							if (sv < minv) minv = sv; if (sv > maxv) maxv = sv;
						}
						else off++;
					}
					if (on == 0) continue;
					if (off == 0)
					{
						// The bounds fall wholly outside this face's square, so the face is
						// skipped.
						if (maxu < -1f || minu > 1f || maxv < -1f || minv > 1f) continue;
						float step = 2f / (n - 1);
						// Two texels of margin each way so bilinear edges of the stamp are not
						// clipped.
						umin = Mathf.Clamp(Mathf.FloorToInt((minu + 1f) / step) - 2, 0, n - 1);
						umax = Mathf.Clamp(Mathf.CeilToInt((maxu + 1f) / step) + 2, 0, n - 1);
						vmin = Mathf.Clamp(Mathf.FloorToInt((minv + 1f) / step) - 2, 0, n - 1);
						vmax = Mathf.Clamp(Mathf.CeilToInt((maxv + 1f) / step) + 2, 0, n - 1);
					}
				}
				int rimMinX = umin, rimMaxX = umax,
					rimMinY = vmin, rimMaxY = vmax,
					contribW = rimMaxX - rimMinX + 1,
					contribH = rimMaxY - rimMinY + 1;
				touched += (long)contribW * contribH;
				var dirs = g.dir[f]; var height = g.height[f]; var tone = g.tone[f];
				// Only large rectangles are split across tasks; small ones would cost more to
				// schedule than to run.
				if ((long)contribW * contribH > 6000)
				{
					int i0 = rimMinX, i1 = rimMaxX;
					Parallel.For(vmin, vmax + 1, y =>
					{
						for (int x = i0; x <= i1; x++)
						{
							int i = y * n + x;
							PlanetCraterShape.Apply(k, dirs[i], height, tone, i);
						}
					});
				}
				else
				{
					for (int y = vmin; y <= vmax; y++)
						for (int x = umin; x <= umax; x++)
						{
							int i = y * n + x;
							PlanetCraterShape.Apply(k, dirs[i], height, tone, i);
						}
				}
			}
			return touched;
		}

		public static string lastReport = "";
	}
}
