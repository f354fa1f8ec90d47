using System;
using UnityEngine;

namespace JalnoNor.Roller
{
	/// <summary>
	/// The printable cylinder, sizes only. Nothing here allocates or holds vertex data.
	/// </summary>
	public class RollerShape
	{
		public float length = 0.1f;
		public float radius = 0.015f;
		public float holeRadius = 0f;
		public int segments = 128;
		public int rings = 0;

		/// <summary>Start of the side's v range in the atlas; below it is the strip.</summary>
		public const float StripTop = 0.2f;

		/// <summary>End of the side's v range in the atlas.</summary>
		public const float SideTop = 0.98f;

		/// <summary>Cap centre line and radius in the atlas.</summary>
		public const float CapV = 0.09f;
		public const float CapRadiusUv = 0.07f;
		public const float LeftCapU = 0.2f;
		public const float RightCapU = 0.8f;

		/// <summary>The hole's area in the atlas.</summary>
		public const float HoleU0 = 0.4f;
		public const float HoleU1 = 0.6f;
		public const float HoleV0 = 0.03f;
		public const float HoleV1 = 0.15f;

		public float Circumference()
		{
			return 2f * Mathf.PI * radius;
		}

		public int Rings()
		{
			// A positive rings value overrides the computed count.
			if (rings > 0)
				return rings;
			// Rings are spaced about as far apart as segments, so the quads come out roughly
			// square.
			float d = Circumference() / Mathf.Max(3, segments);
			// The floor of 1e-9 avoids a division by zero when the radius is zero; the result
			// stays between 1 and 2000.
			return Mathf.Clamp((int) Math.Ceiling(length / Mathf.Max(d, 1e-9f)), 1, 2000);
		}

		/// <summary>The length position that sits at atlas row v: along = (v - StripTop) / (SideTop - StripTop), clamped to 0..1.</summary>
		public static float AlongOfV(float v)
		{
			float a = (v - StripTop) / (SideTop - StripTop);
			return a < 0f ? 0f : (a > 1f ? 1f : a);
		}
	}
}
