/*
 * Adds three chaos-based palette generators to the shared list: a logistic map, a Lorenz attractor
 * and a one-dimensional cellular automaton. Each generator draws its starting state from the
 * supplied random source and runs its system forward before it turns samples into colours. Every
 * colour passes through PaletteColorMath.Oklch, which lowers chroma when a colour falls outside
 * the sRGB gamut.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Chaotic families: the logistic map, the Lorenz attractor and an
/// elementary cellular automaton, each seeded from the generator's random
/// source. The Lorenz path samples points along the attractor rather than
/// recording them all, so count and stride stay independent slider ranges.
/// </summary>
public static class PaletteGenChaos
{
	public static void Register(List<PaletteGenerator> items)
	{
		PaletteGenerator logistic = new PaletteGenerator("logistic", "Logistic map", "Chaos",
			"x -> r x (1 - x). Below r = 3 it settles (one color). Between 3 and 3.57 it oscillates (2, 4, 8 colors). Past 3.57 it is chaotic. The r slider is a dial from monochrome to noise.")
			.Param("r", "r", 2.5f, 4f, 0.005f, 3.55f)
			.Param("hue", "Hue anchor", 0f, 360f, 1f, 180f)
			.Param("count", "Colors", 3, 12, 1, 8);
		logistic.generate = (p, random) =>
			{
				float r = p["r"];
				float x = 0.3f + random.Next() * 0.4f;
				// Runs 200 iterations before sampling, so the colours come from the map's long-run
				// behaviour for this r rather than from the random start.
				for (int i = 0; i < 200; i++) x = r * x * (1f - x);
				int n = (int)p["count"];
				var list = new List<Color>();
				for (int i = 0; i < n; i++)
				{
					x = r * x * (1f - x);
					// Each new x maps linearly to lightness 0.35..0.85, chroma 0.06..0.22 and a
					// hue offset of up to 160 degrees. For example, x = 0.5 gives L 0.6 and C
					// 0.14.
					list.Add(PaletteColorMath.Oklch(0.35f + x * 0.5f, 0.06f + x * 0.16f, (p["hue"] + x * 160f) % 360f));
				}
				return list;
			};
		items.Add(logistic);

		PaletteGenerator lorenz = new PaletteGenerator("lorenz", "Lorenz path", "Chaos",
			"Sample points along the Lorenz attractor. x drives hue, z drives lightness, y drives chroma. Palettes from one wing feel related; palettes that cross wings snap.")
			.Param("stride", "Steps between samples", 5, 400, 5, 150)
			.Param("count", "Colors", 3, 12, 1, 8);
		lorenz.generate = (p, random) =>
			{
				float x = 1f + random.Next() * 5f;
				float y = 1f + random.Next() * 5f;
				float z = 20f + random.Next() * 5f;
				int stride = (int)p["stride"];
				int n = (int)p["count"];
				var list = new List<Color>();
				const float s = 0.01f;
				// Takes 500 Euler steps of size 0.01 as a warm-up, so the first sample lies on the
				// attractor instead of near the seed.
				for (int i = 0; i < 500; i++)
				{
					float dx = 10f * (y - x);
					float dy = x * (28f - z) - y;
					float dz = x * y - 8f / 3f * z;
					x += dx * s; y += dy * s; z += dz * s;
				}
				for (int k = 0; k < n; k++)
				{
					for (int i = 0; i < stride; i++)
					{
						float dx = 10f * (y - x);
						float dy = x * (28f - z) - y;
						float dz = x * y - 8f / 3f * z;
						x += dx * s; y += dy * s; z += dz * s;
					}
					// Defaults give x in about -20..20, z in about 5..50, y in
					// about -30..30. Normalise against those rather than
					// clamping a raw magnitude to 1.
					float hue = (x + 20f) / 40f * 360f;
					// For example, z = 27.5 gives (27.5 - 5) / 45 = 0.5, so lightness is 0.25 +
					// 0.3 = 0.55.
					float lightness = 0.25f + Mathf.Clamp01((z - 5f) / 45f) * 0.6f;
					float chroma = 0.05f + Mathf.Clamp01(Mathf.Abs(y) / 30f) * 0.2f;
					list.Add(PaletteColorMath.Oklch(lightness, chroma, hue));
				}
				return list;
			};
		items.Add(lorenz);

		PaletteGenerator rule30 = new PaletteGenerator("rule30", "Rule 30 automaton", "Chaos",
			"Run a one-dimensional cellular automaton. Each row's density of live cells sets lightness; the position of its leftmost live cell sets hue. Rule 30 looks random, Rule 90 is a Sierpinski triangle, Rule 110 is in between.")
			.Param("rule", "Rule", 0, 255, 1, 30)
			.Param("width", "Cells", 16, 128, 8, 64)
			.Param("count", "Colors", 3, 12, 1, 8);
		rule30.generate = (p, random) =>
			{
				int width = (int)p["width"];
				int rule = (int)p["rule"];
				int[] row = new int[width];
				for (int i = 0; i < width; i++) row[i] = random.Next() < 0.1f ? 1 : 0;
				// Forces the centre cell live, so the starting row is never empty.
				row[width / 2] = 1;
				int n = (int)p["count"];
				var list = new List<Color>();
				for (int k = 0; k < n; k++)
				{
					// Advances four generations per colour, so consecutive colours come from rows
					// four generations apart.
					for (int step = 0; step < 4; step++)
					{
						int[] next = new int[width];
						for (int i = 0; i < width; i++)
						{
							// The neighbours wrap around the ends, so the row behaves as a ring.
							int l = row[(i - 1 + width) % width];
							int c = row[i];
							int r = row[(i + 1) % width];
							int pat = (l << 2) | (c << 1) | r;
							// The three cells form an index from 0 to 7, which picks that bit of
							// the rule number. For example, with rule 30 (binary 00011110), the
							// pattern 1,0,0 is index 4, and bit 4 is 1, so the cell becomes live.
							next[i] = (rule >> pat) & 1;
						}
						row = next;
					}
					int alive = 0, first = -1, last = -1;
					for (int i = 0; i < width; i++)
						if (row[i] == 1) { alive++; if (first < 0) first = i; last = i; }
					float density = (float)alive / width;
					// A row with no live cells gives a hue of 0 and a spread of 0, so the colour
					// is a dark, low-chroma one.
					float hue = first < 0 ? 0f : ((float)first / width) * 360f;
					float spread = first < 0 ? 0f : (float)(last - first) / width;
					list.Add(PaletteColorMath.Oklch(0.3f + density * 0.6f, 0.06f + spread * 0.18f, hue));
				}
				return list;
			};
		items.Add(rule30);
	}
}
