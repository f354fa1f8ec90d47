using UnityEngine;

/// <summary>
/// Colour space math for the generators: OKLCH round trips, blackbody, hue
/// mixing, colour blindness simulation and wavelength mapping.
///
/// The classic Machado deuteranopia/protanopia/tritanopia matrices are from
/// the 2009 Machado, Oliveira and Fernandes paper.
/// </summary>
public static class PaletteColorMath
{
	/// <summary>
	/// Selects which of the three matrices SimulateCvd applies.
	/// </summary>
	public enum CvdType { Deuteranopia, Protanopia, Tritanopia }

	// Machado, Oliveira and Fernandes (2009), severity 1.
	static readonly float[] Deuteranopia = { 0.367322f, 0.860646f, -0.227968f, 0.280085f, 0.672501f, 0.047413f, -0.011820f, 0.042940f, 0.968881f };
	/// <summary>
	/// Row-major 3x3 matrices: entries 0 to 2 produce red, 3 to 5 green, 6 to 8 blue, all from
	/// linear r, g, b.
	/// </summary>
	static readonly float[] Protanopia   = { 0.152286f, 1.052583f, -0.204868f, 0.114503f, 0.786281f, 0.099216f, -0.003882f, -0.048116f, 1.051998f };
	static readonly float[] Tritanopia   = { 1.255528f, -0.076749f, -0.178779f, -0.078411f, 0.930809f, 0.147602f, 0.004733f, 0.691367f, 0.303900f };

	public static float SrgbToLinear(float c)
	{
		// Standard sRGB decoding: the linear segment below 0.04045 prevents the power curve from
		// blowing up near zero.
		return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
	}

	public static float LinearToSrgb(float c)
	{
		return c <= 0.0031308f ? 12.92f * c : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;
	}

	/// <summary>Ottosson's OKLab inverse, with the sRGB round trip matrices.</summary>
	public static Vector3 OklabToLinearRgb(float L, float a, float b)
	{
		float l_ = L + 0.3963377774f * a + 0.2158037573f * b;
		float m_ = L - 0.1055613458f * a - 0.0638541728f * b;
		float s_ = L - 0.0894841775f * a - 1.2914855480f * b;

		float l = l_ * l_ * l_;
		float m = m_ * m_ * m_;
		float s = s_ * s_ * s_;

		return new Vector3(
			+4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s,
			-1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s,
			-0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s);
	}

	static bool InGamut(Vector3 rgb)
	{
		// The tolerance accepts small float error so that colours exactly on the gamut edge are
		// not shrunk.
		const float eps = 0.0005f;
		return rgb.x >= -eps && rgb.x <= 1f + eps
			&& rgb.y >= -eps && rgb.y <= 1f + eps
			&& rgb.z >= -eps && rgb.z <= 1f + eps;
	}

	/// <summary>
	/// h in degrees, C in roughly 0..0.4. Chroma that does not fit the sRGB
	/// gamut is walked back by bisection along the hue line rather than
	/// clipped, so a requested hue keeps its hue and only drops saturation.
	/// </summary>
	public static Color Oklch(float L, float C, float h)
	{
		float hr = h * Mathf.Deg2Rad;
		float cos = Mathf.Cos(hr);
		float sin = Mathf.Sin(hr);

		Vector3 rgb = OklabToLinearRgb(L, cos * C, sin * C);
		// Only out-of-gamut requests are searched; in-gamut ones keep the exact requested chroma.
		if (!InGamut(rgb))
		{
			float lo = 0f;
			float hi = C;
			// 18 halvings narrow the chroma interval to C / 2^18, for C = 0.4 about 1.5e-6.
			for (int i = 0; i < 18; i++)
			{
				float mid = (lo + hi) * 0.5f;
				rgb = OklabToLinearRgb(L, cos * mid, sin * mid);
				if (InGamut(rgb)) lo = mid; else hi = mid;
			}
			// Rebuilt from lo, the last chroma known to be in gamut, since the loop may end on an
			// out-of-gamut test.
			rgb = OklabToLinearRgb(L, cos * lo, sin * lo);
		}

		return new Color(
			LinearToSrgb(Mathf.Clamp01(rgb.x)),
			LinearToSrgb(Mathf.Clamp01(rgb.y)),
			LinearToSrgb(Mathf.Clamp01(rgb.z)), 1f);
	}

	/// <summary>Returns L, C, h (degrees).</summary>
	public static Vector3 ToOklch(Color c)
	{
		float r = SrgbToLinear(c.r);
		float g = SrgbToLinear(c.g);
		float b = SrgbToLinear(c.b);

		float l_ = Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
		float m_ = Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
		float s_ = Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);

		float L = 0.2104542553f * l_ + 0.7936177850f * m_ - 0.0040720468f * s_;
		float A = 1.9779984951f * l_ - 2.4285922050f * m_ + 0.4505937099f * s_;
		float B = 0.0259040371f * l_ + 0.7827717662f * m_ - 0.8086757660f * s_;

		float C = Mathf.Sqrt(A * A + B * B);
		float h = Mathf.Atan2(B, A) * Mathf.Rad2Deg;
		// Atan2 returns -180..180; adding 360 and taking the remainder maps it into 0..360, so -90
		// becomes 270.
		return new Vector3(L, C, (h + 360f) % 360f);
	}

	static float Cbrt(float v)
	{
		// The sign is split off because Mathf.Pow returns NaN for a negative base with a
		// fractional exponent.
		return v < 0f ? -Mathf.Pow(-v, 1f / 3f) : Mathf.Pow(v, 1f / 3f);
	}

	/// <summary>Kelvin to sRGB, Tanner Helland's fit. 1000 K to 40000 K.</summary>
	public static Color Blackbody(float kelvin)
	{
		float t = kelvin / 100f;
		float r, g, b;
		if (t <= 66f)
		{
			r = 255f;
			g = 99.4708025861f * Mathf.Log(t) - 161.1195681661f;
			// Blue stays 0 at or below 1900 K; above that, the Log argument t - 10 is always
			// positive.
			b = t <= 19f ? 0f : 138.5177312231f * Mathf.Log(t - 10f) - 305.0447927307f;
		}
		else
		{
			// On this branch t exceeds 66, so t - 60 is always above 6 and the negative power
			// stays finite.
			r = 329.698727446f * Mathf.Pow(t - 60f, -0.1332047592f);
			g = 288.1221695283f * Mathf.Pow(t - 60f, -0.0755148492f);
			b = 255f;
		}
		// Channels are clamped to 0..255 before scaling because the fits overshoot at both ends of
		// the range.
		return new Color(Mathf.Clamp(r, 0f, 255f) / 255f, Mathf.Clamp(g, 0f, 255f) / 255f, Mathf.Clamp(b, 0f, 255f) / 255f, 1f);
	}

	/// <summary>
	/// Wavelength to sRGB using Bruton's piecewise ramps with an intensity
	/// falloff at the ends of the visible range.
	/// </summary>
	public static Vector3 WavelengthToRgb(float w)
	{
		float r = 0f, g = 0f, b = 0f;
		// Outside 380..780 every branch fails, so the result is black; below 380 the first test
		// fails and w < 490 would otherwise apply, but falloff is still 1 and g goes negative.
		if (w >= 380f && w < 440f) { r = -(w - 440f) / (440f - 380f); b = 1f; }
		else if (w < 490f) { g = (w - 440f) / (490f - 440f); b = 1f; }
		else if (w < 510f) { g = 1f; b = -(w - 510f) / (510f - 490f); }
		else if (w < 580f) { r = (w - 510f) / (580f - 510f); g = 1f; }
		else if (w < 645f) { r = 1f; g = -(w - 645f) / (645f - 580f); }
		else if (w <= 780f) { r = 1f; }

		float falloff = 1f;
		// The falloff runs from 0.3 at the ends of the range to 1; for example 400 nm gives 0.3 +
		// 0.7 * 20/40 = 0.65.
		if (w >= 380f && w < 420f) falloff = 0.3f + 0.7f * (w - 380f) / 40f;
		else if (w > 700f && w <= 780f) falloff = 0.3f + 0.7f * (780f - w) / 80f;
		return new Vector3(r * falloff, g * falloff, b * falloff);
	}

	/// <summary>
	/// One Machado matrix applied in linear sRGB. This is the simulation an
	/// artist actually sees of their own palette, which a pure geometric
	/// distance cannot tell them.
	/// </summary>
	public static Color SimulateCvd(Color c, CvdType type)
	{
		// Any value other than Protanopia and Deuteranopia falls through to Tritanopia.
		float[] m = type == CvdType.Protanopia ? Protanopia : type == CvdType.Deuteranopia ? Deuteranopia : Tritanopia;
		float r = SrgbToLinear(c.r), g = SrgbToLinear(c.g), b = SrgbToLinear(c.b);
		float nr = m[0] * r + m[1] * g + m[2] * b;
		float ng = m[3] * r + m[4] * g + m[5] * b;
		float nb = m[6] * r + m[7] * g + m[8] * b;
		return new Color(LinearToSrgb(Mathf.Clamp01(nr)), LinearToSrgb(Mathf.Clamp01(ng)), LinearToSrgb(Mathf.Clamp01(nb)), 1f);
	}

	/// <summary>Cheap perceptual distance in OKLab with hue wraparound. 0 same colour, 2 opposite end of everything.</summary>
	public static float OklabDistance(Color a, Color b)
	{
		Vector3 A = ToOklch(a);
		Vector3 B = ToOklch(b);
		float ha = A.z * Mathf.Deg2Rad;
		float hb = B.z * Mathf.Deg2Rad;
		float dL = A.x - B.x;
		float da = A.y * Mathf.Cos(ha) - B.y * Mathf.Cos(hb);
		float db = A.y * Mathf.Sin(ha) - B.y * Mathf.Sin(hb);
		// Hue is turned back into a and b, so 359 and 1 degrees lie close together; a grey has C 0
		// and its hue has no effect.
		return Mathf.Sqrt(dL * dL + da * da + db * db);
	}

	public static string ToHex(Color c)
	{
		int r = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
		int g = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
		int b = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
		return "#" + r.ToString("x2") + g.ToString("x2") + b.ToString("x2");
	}

	/// <summary>Shortest way round between two hues, result in 0..360.</summary>
	public static float MixHue(float a, float b, float t)
	{
		// Signed shortest difference in -180..180; from 350 to 10 it gives +20, not -340.
		float d = ((b - a + 540f) % 360f) - 180f;
		// Adding 360 keeps the result non-negative before the remainder: 350 mixed toward 10 at t
		// 0.5 gives 0.
		return (a + d * t + 360f) % 360f;
	}
}
