/*
 * Holds the roller's sizes and relief options in millimetres, each with its bounds, and turns them
 * into a RollerShape in metres and a RollerSurfaceParams as fractions of length and circumference.
 * Shape, SurfaceParams, Load and Fit each call ClampAll, so fields are back in range before they
 * are used. Values are read from PlayerPrefs in Awake and written only by Save, and the crop
 * fields and segments are not stored.
 */
using UnityEngine;

namespace JalnoNor.Roller
{
	/// <summary>
	/// The roller's settings. They persist in PlayerPrefs: length, diameter, the relief controls and
	/// the texture size.
	/// </summary>
	public class RollerSettings : MonoBehaviour
	{
		public float lengthMm = 100f;
		public float lengthMinMm = 10f;
		public float lengthMaxMm = 500f;

		public float diameterMm = 30f;
		public float diameterMinMm = 5f;
		public float diameterMaxMm = 200f;

		public float holeMm = 0f;
		public float holeMaxMm = 50f;

		public float depthMm = 1.5f;
		public float depthMinMm = 0.1f;
		public float depthMaxMm = 10f;

		public float detailMm = 0.4f;
		public float detailMinMm = 0.1f;
		public float detailMaxMm = 2f;
		public int maxTrisK = 2000;

		public bool invert = false;
		public bool mirror = false;

		public float seamBlendPct = 5f;
		public float endMarginMm = 2f;
		public float endMarginMaxMm = 20f;
		public float blurMm = 0.5f;
		public float blurMaxMm = 5f;

		public bool splitHalves = false;
		public float splitGapMm = 5f;
		public float splitGapMinMm = 1f;
		public float splitGapMaxMm = 30f;

		/// <summary>
		/// The crop of the source picture, normalised. Defaults are centred.
		/// </summary>
		public float cropCx = 0.5f;
		public float cropCy = 0.5f;
		public float cropScale = 1f;

		public int textureSize = 2048;
		public int segments = 128;

		/// <summary>
		/// Prefix of every PlayerPrefs key in Load and Save; changing it leaves earlier stored
		/// values unread.
		/// </summary>
		const string P = "smp.roller.";

		public float CircumferenceMm()
		{
			return Mathf.PI * diameterMm;
		}

		public float Aspect()
		{
			return RollerCrop.Aspect(lengthMm, diameterMm);
		}

		public void ClampAll()
		{
			// Length and diameter are clamped first because the hole and end margin limits below
			// are derived from them.
			lengthMm = Mathf.Clamp(lengthMm, lengthMinMm, lengthMaxMm);
			diameterMm = Mathf.Clamp(diameterMm, diameterMinMm, diameterMaxMm);
			// The hole is at most 80% of the diameter: a 30 mm roller gives min(50, 24) = 24 mm.
			holeMm = Mathf.Clamp(holeMm, 0f, Mathf.Min(holeMaxMm, diameterMm * 0.8f));
			depthMm = Mathf.Clamp(depthMm, depthMinMm, depthMaxMm);
			detailMm = Mathf.Clamp(detailMm, detailMinMm, detailMaxMm);
			seamBlendPct = Mathf.Clamp(seamBlendPct, 0f, 25f);
			// Each end margin stays under 45% of the length, so the two ends cannot overlap: a 10
			// mm length allows min(20, 4.5) = 4.5 mm.
			endMarginMm = Mathf.Clamp(endMarginMm, 0f, Mathf.Min(endMarginMaxMm, lengthMm * 0.45f));
			blurMm = Mathf.Clamp(blurMm, 0f, blurMaxMm);
			splitGapMm = Mathf.Clamp(splitGapMm, splitGapMinMm, splitGapMaxMm);
			maxTrisK = Mathf.Clamp(maxTrisK, 50, 8000);
			segments = Mathf.Clamp(segments, 32, 512);
		}

		/// <summary>The printable cylinder, sizes only, nothing allocated.</summary>
		public RollerShape Shape()
		{
			// This clamps the fields themselves. Millimetres become metres and diameters become
			// radii, so 30 mm gives 0.015; rings stays 0, so RollerShape.Rings derives it.
			ClampAll();
			RollerShape s = new RollerShape();
			s.length = lengthMm / 1000f;
			s.radius = diameterMm * 0.5f / 1000f;
			s.holeRadius = holeMm * 0.5f / 1000f;
			s.segments = segments;
			return s;
		}

		public void ResetCrop()
		{
			cropCx = 0.5f;
			cropCy = 0.5f;
			cropScale = 1f;
		}

		public void ClampCrop(int imgW, int imgH)
		{
			RollerCrop.Clamp(imgW, imgH, Aspect(), ref cropCx, ref cropCy, ref cropScale);
		}

		public RollerSurfaceParams SurfaceParams(int imgW, int imgH)
		{
			ClampAll();
			// Runs after ClampAll because Aspect reads the clamped length and diameter.
			ClampCrop(imgW, imgH);
			float mx; float my; float mw; float mh;
			RollerCrop.Rect(imgW, imgH, Aspect(), cropCx, cropCy, cropScale, out mx, out my, out mw, out mh);
			RollerSurfaceParams p = new RollerSurfaceParams();
			p.x0 = mx;
			p.y0 = my;
			p.w = mw;
			p.h = mh;
			p.mirror = mirror;
			p.invert = invert;
			p.seamBlend = seamBlendPct / 100f;
			// Percent and millimetres become fractions: the defaults give seamBlend 0.05 and
			// endFade 2 / 100 = 0.02.
			p.endFade = lengthMm > 0f ? endMarginMm / lengthMm : 0f;
			// Half the blur is used per axis: the defaults give 0.25 / 94.25 ≈ 0.0027 of the
			// circumference and 0.25 / 100 = 0.0025 of the length.
			float relief = blurMm * 0.5f;
			float circ = CircumferenceMm();
			p.blurAround = circ > 0f ? relief / circ : 0f;
			p.blurAlong = lengthMm > 0f ? relief / lengthMm : 0f;
			return p;
		}

		/// <summary>Picture aspect in, roller proportions out; crop reset.</summary>
		public void Fit(int imgW, int imgH)
		{
			RollerCrop.Fit(imgW, imgH, lengthMinMm, lengthMaxMm,
				diameterMinMm, diameterMaxMm, ref lengthMm, ref diameterMm);
			// RollerCrop.Fit rewrites length and diameter through ref, so the old crop no longer
			// matches and is centred again.
			ResetCrop();
			ClampAll();
		}

		public int Texture()
		{
			// Snaps the value to a step: 1024 or less gives 1024, 3000 gives 2048, and 4096 or
			// more gives 4096.
			return textureSize <= 1024 ? 1024 : (textureSize < 4096 ? 2048 : 4096);
		}

		void Awake()
		{
			Load();
		}

		public void Load()
		{
			// Each key falls back to the current field value, so a missing key keeps the default.
			lengthMm = PlayerPrefs.GetFloat(P + "lengthMm", lengthMm);
			diameterMm = PlayerPrefs.GetFloat(P + "diameterMm", diameterMm);
			holeMm = PlayerPrefs.GetFloat(P + "holeMm", holeMm);
			depthMm = PlayerPrefs.GetFloat(P + "depthMm", depthMm);
			detailMm = PlayerPrefs.GetFloat(P + "detailMm", detailMm);
			maxTrisK = PlayerPrefs.GetInt(P + "maxTrisK", maxTrisK);
			// Booleans are stored as 0 or 1, and any nonzero value reads as true.
			invert = PlayerPrefs.GetInt(P + "invert", invert ? 1 : 0) != 0;
			mirror = PlayerPrefs.GetInt(P + "mirror", mirror ? 1 : 0) != 0;
			seamBlendPct = PlayerPrefs.GetFloat(P + "seamBlendPct", seamBlendPct);
			endMarginMm = PlayerPrefs.GetFloat(P + "endMarginMm", endMarginMm);
			blurMm = PlayerPrefs.GetFloat(P + "blurMm", blurMm);
			splitHalves = PlayerPrefs.GetInt(P + "splitHalves", splitHalves ? 1 : 0) != 0;
			splitGapMm = PlayerPrefs.GetFloat(P + "splitGapMm", splitGapMm);
			textureSize = PlayerPrefs.GetInt(P + "texture", textureSize);
			// Stored values may be out of range, so they are clamped after reading.
			ClampAll();
		}

		public void Save()
		{
			PlayerPrefs.SetFloat(P + "lengthMm", lengthMm);
			PlayerPrefs.SetFloat(P + "diameterMm", diameterMm);
			PlayerPrefs.SetFloat(P + "holeMm", holeMm);
			PlayerPrefs.SetFloat(P + "depthMm", depthMm);
			PlayerPrefs.SetFloat(P + "detailMm", detailMm);
			PlayerPrefs.SetInt(P + "maxTrisK", maxTrisK);
			PlayerPrefs.SetInt(P + "invert", invert ? 1 : 0);
			PlayerPrefs.SetInt(P + "mirror", mirror ? 1 : 0);
			PlayerPrefs.SetFloat(P + "seamBlendPct", seamBlendPct);
			PlayerPrefs.SetFloat(P + "endMarginMm", endMarginMm);
			PlayerPrefs.SetFloat(P + "blurMm", blurMm);
			PlayerPrefs.SetInt(P + "splitHalves", splitHalves ? 1 : 0);
			PlayerPrefs.SetFloat(P + "splitGapMm", splitGapMm);
			PlayerPrefs.SetInt(P + "texture", textureSize);
			// Values are written as they are, without ClampAll, and PlayerPrefs.Save writes them
			// to disk.
			PlayerPrefs.Save();
		}
	}
}
