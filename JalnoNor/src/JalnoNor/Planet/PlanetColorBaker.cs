using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace JalnoNor.Planet
{
	// Colour for the whole uv sheet, sampled from the grid. For every texel we ask
	// which face's square it lands in, then read the fields the stamps left behind
	// at that uv. Mottle and speckle only shade the pixels; they are paint, not geometry.
	//
	// Gamma is a 1024-entry lookup per channel instead of calling Mathf.Pow on every
	// texel. The bake time is kept in lastMs.
	public static class PlanetColorBaker
	{
		public static int lastMs;

		// How strongly height brightens or darkens the colour; affects pixels only.
		public static float heightTint = 3f;

		public static Texture2D Bake(PlanetGrid g, PlanetSettings s, int size, string name)
		{
			var sw = Stopwatch.StartNew();
			// Size is held to 64..8192 texels per side.
			size = Mathf.Clamp(size, 64, 8192);
			var l = s.Resolved();
			int seed = s.seed;

			var lut = new byte[1024];
			// The 10-bit index keeps dark tones finer than an 8-bit one would after the 1/2.2
			// gamma.
			for (int i = 0; i < 1024; i++)
				lut[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(i / 1023f, 1f / 2.2f) * 255f), 0, 255);

			var px = new Color32[size * size];
			// Ground colour, blended toward the basin colour by the maria field.
			var ga = l.ground; var gb = l.basin;

			Parallel.For(0, size, y =>
			{
				float v = (y + 0.5f) / size;
				for (int x = 0; x < size; x++)
				{
					float u = (x + 0.5f) / size;
					int f = PlanetUv.FromUv(u, v, size, out float fu, out float fv);
					// One texel, so one direction and one sample of each field.
					Vector3 dir = PlanetFaces.Dir(f, fu, fv);
					int F = f; float Fu = fu, Fv = fv;
					// Points outside the face square belong to a neighbouring face; they are
					// reprojected there, keeping the original face if that fails.
					if (fu < -1f || fu > 1f || fv < -1f || fv > 1f)
					{
						F = PlanetFaces.FaceOf(dir);
						if (!PlanetFaces.Project(dir, F, out Fu, out Fv)) { F = f; Fu = fu; Fv = fv; }
					}
					float tone = g.Sample(g.tone[F], Fu, Fv);
					float ma = g.Sample(g.maria[F], Fu, Fv);
					float hh = g.Sample(g.height[F], Fu, Fv);

					// Mottle, speckle and height tint, clamped at the end.
					// All read-only; none feed `height`.
					float mottle = 1f + PlanetNoise.Fbm(dir, 5f, 5, seed + 101) * l.mottle;
					// Speckle hashes the texel and face, so it stays fixed per pixel for one seed
					// and size.
					float speckle = (PlanetNoise.Hash3(x, y, f, seed + 7) - 0.5f) * l.speckle;
					float hTint = 1f + Mathf.Clamp(hh * heightTint, -0.25f, 0.25f);
					// The tone factor is floored at 0.05 so strongly negative tone never turns
					// colour black or negative.
					float w = (mottle + speckle) * hTint * Mathf.Max(0.05f, 1f + tone * 2f);
					float r = (ga.r + (gb.r - ga.r) * ma) * w;
					float gch = (ga.g + (gb.g - ga.g) * ma) * w;
					float b = (ga.b + (gb.b - ga.b) * ma) * w;
					// Channels over 1 clip to white at index 1023 rather than wrapping.
					int cr = Mathf.Clamp((int)(r * 1023f), 0, 1023);
					int cg = Mathf.Clamp((int)(gch * 1023f), 0, 1023);
					int cb = Mathf.Clamp((int)(b * 1023f), 0, 1023);
					px[y * size + x] = new Color32(lut[cr], lut[cg], lut[cb], 255);
				}
			});

			var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
			// Clamp rather than repeat, so bilinear filtering does not blend across opposite sheet
			// edges.
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.filterMode = FilterMode.Bilinear;
			tex.SetPixels32(px);
			tex.Apply(false);
			lastMs = (int)sw.ElapsedMilliseconds;
			return tex;
		}
	}
}
