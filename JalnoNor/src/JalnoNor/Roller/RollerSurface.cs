using System.Linq;
using UnityEngine;

namespace JalnoNor.Roller
{
	/// <summary>
	/// The crop of the source picture, normalised, and the relief options that turn it into the
	/// roller's surface.
	/// </summary>
	public class RollerSurfaceParams
	{
		public float x0 = 0f;
		public float y0 = 0f;
		public float w = 1f;
		public float h = 1f;
		public bool mirror = false;
		public bool invert = false;
		public float seamBlend = 0f;      // fraction of circumference
		public float endFade = 0f;        // fraction of length
		public float blurAround = 0f;    // fraction of circumference
		public float blurAlong = 0f;     // fraction of length
	}

	/// <summary>Turns the picture into the roller's relief and texture.</summary>
	public static class RollerSurface
	{
		/// <summary>
		/// Which source point a point on the roller carries. Mirror flips the picture along the length.
		/// </summary>
		public static void ImagePoint(RollerSurfaceParams p, float along, float around, out float ix, out float iy)
		{
			// With mirror set, the picture is flipped along the length only; the direction around
			// the roller is unchanged.
			float la = p.mirror ? 1f - along : along;
			ix = p.x0 + p.w * la;
			// Image y is flipped, so around = 1 maps to the top of the crop and around = 0 to the
			// bottom.
			iy = 1f - (p.y0 + p.h * (1f - around));
		}

		/// <summary>
		/// Relief at a point of the printable surface, 0 .. 1. `around` is the position
		/// on the circumference in [0,1].
		/// </summary>
		public static float HeightAt(RollerImage im, RollerSurfaceParams p, float along, float around)
		{
			float raw = RawAt(im, p, along, around);
			return Finish(p, along, raw);
		}

		/// <summary>The luminance at a surface point, blended at the seam, before invert and end fade.</summary>
		public static float RawAt(RollerImage im, RollerSurfaceParams p, float along, float around)
		{
			float ix; float iy;
			ImagePoint(p, along, around, out ix, out iy);
			float v = im.Lum(ix, iy);

			// seam blend: near the end of the turn, blend smoothly towards the reflected point so the
			// seam closes; the band is at most a quarter of the circumference.
			float blend = Mathf.Clamp(p.seamBlend, 0f, 0.25f);
			if (blend > 1e-5f && around > 1f - blend)
			{
				float f = (around - (1f - blend)) / blend;
				// Smoothstep makes the blend start with zero slope; at the seam itself (f = 1) the
				// value equals the mirrored point around = 0, so both sides meet.
				f = f * f * (3f - 2f * f);
				ImagePoint(p, along, 1f - around, out ix, out iy);
				v = v + (im.Lum(ix, iy) - v) * f;
			}
			return v;
		}

		/// <summary>Invert and the fade at both ends, then clamp to 0..1.</summary>
		public static float Finish(RollerSurfaceParams p, float along, float v)
		{
			if (p.invert) v = 1f - v;

			// end margin: a smooth fade in at both ends.
			float e = Mathf.Clamp(p.endFade, 0f, 0.45f);
			if (e > 1e-6f)
			{
				// t is the distance to the nearer end in units of the margin; along 0.01 with
				// endFade 0.02 gives t = 0.5 and a factor of 0.5.
				float t = Mathf.Min(along, 1f - along) / e;
				if (t < 1f)
				{
					t = t < 0f ? 0f : t;
					// The fade scales the height towards zero, so the ends end up flat at the base
					// whatever invert did.
					v = v * (t * t * (3f - 2f * t));
				}
			}
			return v < 0f ? 0f : (v > 1f ? 1f : v);
		}

		/// <summary>The side's height map: rows of the strip stay empty, the side rows are blurred and finished.</summary>
		public static TexturizeHeightMap HeightMap(RollerImage im, RollerSurfaceParams p, int aroundRes, int alongRes, string name)
		{
			int ar = Mathf.Clamp(aroundRes, 32, 4096);
			int al = Mathf.Clamp(alongRes, 32, 4096);
			// the side covers only part of the map's height, so the map gets more rows
			int alLoaded = Mathf.CeilToInt(al / (RollerShape.SideTop - RollerShape.StripTop));
			TexturizeHeightMap map = new TexturizeHeightMap(ar, alLoaded, name);
			// The start is moved 1.5 rows below StripTop so the rows next to the boundary are
			// sampled and blurring does not pull in empty strip values.
			float heads = RollerShape.StripTop - 1.5f / alLoaded;
			int firstTexel = alLoaded;

			for (int yp = 0; yp < alLoaded; yp++)
			{
				float v = (yp + 0.5f) / alLoaded;
				if (v < heads) continue;
				if (yp < firstTexel) firstTexel = yp;
				float along = RollerShape.AlongOfV(v);
				int row = yp * ar;
				for (int xp = 0; xp < ar; xp++)
					map.pixels[row + xp] = RawAt(im, p, along, (xp + 0.5f) / ar);
			}
			// blur radii in pixels
			float sigA = p.blurAround * ar;
			// The along radius is scaled to the side's share of the rows, not to the whole map.
			float sigL = p.blurAlong * (RollerShape.SideTop - RollerShape.StripTop) * alLoaded;
			if (firstTexel < alLoaded && (sigA >= 0.5f || sigL >= 0.5f))
				RollerBlur.Gaussian(map.pixels, ar, firstTexel, alLoaded, sigA, sigL);

			for (int yp = firstTexel; yp < alLoaded; yp++)
			{
				float along = RollerShape.AlongOfV((yp + 0.5f) / alLoaded);
				int row = yp * ar;
				for (int xp = 0; xp < ar; xp++)
					map.pixels[row + xp] = Finish(p, along, map.pixels[row + xp]);
			}
			map.MeasureRange();
			return map;
		}

		/// <summary>The side's coverage mask, 4 x 100, covered from row 18 on.</summary>
		public static TexturizeCoverage SideCoverage()
		{
			float[] v = new float[4 * 100];
			// Row 18 of 100 leaves the strip uncovered so the relief is not applied to it.
			for (int y = 18; y < 100; y++)
				for (int x = 0; x < 4; x++)
					v[y * 4 + x] = 1f;
			TexturizeCoverage c = new TexturizeCoverage(1);
			c.Set(0, v, 4, 100);
			return c;
		}

		/// <summary>
		/// One Texturize job: the roller mesh with the relief map, projected by UV.
		/// </summary>
		public static TexturizeJob Job(RollerMeshData md, RollerShape shape, TexturizeHeightMap map,
			float depth, float maxEdge, int maxTris)
		{
			TexturizeJob j = new TexturizeJob();
			j.map = map;
			j.projection = TexturizeProjection.Uv;
			j.uvRepeats = 1f;
			j.depth = depth;
			j.symmetric = false;
			// Invert is off because HeightMap already applied it through Finish.
			j.invert = false;                    // the map is already finished
			j.maxEdge = maxEdge;
			j.maxTris = maxTris;
			// the roller axis
			j.up = new Vector3(1f, 0f, 0f);
			j.topAngleDeg = 5f;
			j.bottomAngleDeg = 5f;
			j.center = Vector3.zero;
			j.origin = new Vector3(-0.5f * shape.length, -shape.radius, -shape.radius);
			// The radius is half the diagonal of the length-by-diameter box, the sphere that
			// encloses the roller.
			j.radius = 0.5f * Mathf.Sqrt(shape.length * shape.length + 4f * shape.radius * shape.radius);
			j.coverage = SideCoverage();
			j.inPos = md.vertices.ToArray();
			j.inNrm = md.normals.ToArray();
			j.inUv = md.uv.ToArray();
			j.inTris = new int[][] { md.triangles.ToArray() };
			return j;
		}

		/// <summary>
		/// The colour texture of the whole atlas: the strip rows get the strip colour, the side rows
		/// the cropped picture.
		/// </summary>
		public static Color32[] Texture(RollerImage im, RollerSurfaceParams p, int size, Color32 strip)
		{
			int s = Mathf.Clamp(size, 16, 8192);
			Color32[] px = new Color32[s * s];
			// half a texel below the start of the side
			float heads = RollerShape.StripTop - 0.5f / s;
			for (int yp = 0; yp < s; yp++)
			{
				float v = (yp + 0.5f) / s;
				int row = yp * s;
				if (v < heads)
				{
					for (int xp = 0; xp < s; xp++) px[row + xp] = strip;
					continue;
				}
				float along = RollerShape.AlongOfV(v);
				for (int xp = 0; xp < s; xp++)
				{
					float ix; float iy;
					ImagePoint(p, along, (xp + 0.5f) / s, out ix, out iy);
					px[row + xp] = im.ColorAt(ix, iy);
				}
			}
			return px;
		}
	}
}
