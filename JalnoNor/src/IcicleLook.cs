/*
 * Builds tiling icicle textures (base colour, normal map and a smoothness-in-alpha map) from
 * periodic value noise and wires them into a transparent lit material. GetMaterial builds lazily,
 * while each Regenerate recomputes every pixel but reuses existing textures and material.
 * SetClarity changes only the base colour alpha, and BuildRoughnessMap derives a separate texture
 * from the stored smoothness. OnDestroy releases the textures and material made here.
 */
using UnityEngine;

public class IcicleLook : MonoBehaviour
{
	public const int MapSize = 256;

	public const string KeeperName = "IceLit";

	public float frost = 0.35f;
	public float clarity = 0.6f;

	public Color clearIce = new Color(0.74f, 0.84f, 0.92f, 1.0f);
	public Color frostIce = new Color(0.93f, 0.96f, 0.99f, 1.0f);
	public float clearSmooth = 0.96f;
	public float frostSmooth = 0.78f;

	public Material material;
	public Texture2D albedoMap, normalMap, metalGlossMap;

	public int regenerations;

	public Material GetMaterial()
	{
		if (material == null) { Regenerate(); }

		return material;
	}

	public void Regenerate()
	{
		EnsureTextures(); int n = MapSize;
		Color32[] albedoPixels = new Color32[n*n];
		Color32[] normalPixels = new Color32[n*n];
		Color32[] mrPixels     = new Color32[n*n];
		float[]   field        = new float[n*n];
		float[]   crumple      = new float[n*n];

		for (int y = 0; y < n; y++)
		{
			for (int x = 0; x < n; x++)
			{
				float cx = (float)x/n;
				float cy = (float)y/n;

				// cx runs from 0 to just under 1, so cx*8 spans exactly 8 noise cells and period 8
				// wraps cell 8 back to 0; every term here matches its scale to its period, which
				// keeps the textures seamless under Repeat wrapping.
				float f = Noise(cx*8, cy*2, 8, 2, 5)*0.6f
				        + Noise(cx*16, cy*2, 16, 2, 9)*0.4f;

				// Six sine cycles down the texture height, warped by noise, add faint ridges to
				// the height field only, so they show in the normal map but not in colour or
				// smoothness.
				float axis = Mathf.Sin(cy*Mathf.PI*2*6 + Noise(cx*4, cy*4, 4, 4, 13)*4);

				field[y*n + x] = f + axis*0.03f;

				// Smoothstep of the noise value; with frost 0.35 the threshold becomes 0.48, so f
				// = 0.8 gives t1 = 0.512 and a frost weight of about 0.52.
				float t1 = Mathf.Clamp01((f - 0.62f + frost*0.4f)*1.6f);
				crumple[y*n + x] = t1*t1*(3 - 2*t1);
			}
		}

		for (int y = 0; y < n; y++)
		{
			for (int x = 0; x < n; x++)
			{
				int i = y*n + x;

				// Normal from the field's gradient.
				float l = field[y*n + (x - 1 + n) % n];
				float r = field[y*n + (x + 1) % n];
				float d = field[(y - 1 + n) % n*n + x];
				float u = field[(y + 1) % n*n + x];
				Vector3 normal = new Vector3(-(r - l)*2.2f, -(u - d)*0.8f, 1).normalized;

				// Each normal component in -1..1 is mapped to a byte in 0..255.
				normalPixels[i] = new Color32(
					(byte)Mathf.RoundToInt((normal.x*0.5f + 0.5f)*255),
					(byte)Mathf.RoundToInt((normal.y*0.5f + 0.5f)*255),
					(byte)Mathf.RoundToInt((normal.z*0.5f + 0.5f)*255), 255);

				float iceFrost = crumple[i];

				albedoPixels[i] = Color.Lerp(clearIce, frostIce, iceFrost);

				// Smoothness map, alpha = smoothness.
				float smoothness = Mathf.Lerp(clearSmooth, frostSmooth, iceFrost);

				// Only alpha carries smoothness; RGB is zero, so the metallic channel reads 0.
				mrPixels[i] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(Mathf.Clamp01(smoothness)*255));
			}
		}

		// Apply(true, false) rebuilds mipmaps and keeps pixels readable, which BuildRoughnessMap
		// needs for GetPixels32.
		albedoMap.SetPixels32(albedoPixels); albedoMap.Apply(true, false);
		normalMap.SetPixels32(normalPixels); normalMap.Apply(true, false);
		metalGlossMap.SetPixels32(mrPixels); metalGlossMap.Apply(true, false);

		EnsureMaterial();

		// White RGB lets the albedo texture through unchanged; only the alpha from BaseAlpha tints
		// it.
		Color transparent = new Color(1, 1, 1, BaseAlpha());

		material.SetColor("_BaseColor", transparent);

		if (material.HasProperty("_Color")) { material.SetColor("_Color", transparent); }

		MakeClear(material);

		material.SetTexture("_BaseMap", albedoMap);
		if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", albedoMap); }

		material.SetTexture("_BumpMap", normalMap);
		material.SetFloat("_BumpScale", 1.0f);
		material.EnableKeyword("_NORMALMAP");

		material.SetTexture("_MetallicGlossMap", metalGlossMap);
		material.EnableKeyword("_METALLICSPECGLOSSMAP");

		material.SetFloat("_Metallic", 0.0f);
		// Smoothness and gloss scale are set to 1 so the map alpha is used at full strength.
		material.SetFloat("_Smoothness", 1.0f);

		if (material.HasProperty("_GlossMapScale")) { material.SetFloat("_GlossMapScale", 1.0f); }

		regenerations++;
	}

	private void EnsureTextures()
	{
		if (albedoMap      == null) { albedoMap      = MakeTex("Icicles_baseColor", false); }
		if (normalMap      == null) { normalMap      = MakeTex("Icicles_normal",    true);  }
		if (metalGlossMap  == null) { metalGlossMap  = MakeTex("Icicles_metalGloss", true);  }
	}

	private static Texture2D MakeTex(string name, bool linear)
	{
		// Mipmapped RGBA32; the normal and gloss maps are created linear, the base colour map is
		// not.
		Texture2D t = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, true, linear);
		t.name             = name;
		t.wrapMode         = TextureWrapMode.Repeat;
		t.filterMode       = FilterMode.Trilinear;
		t.anisoLevel       = 4;
		return t;
	}

	public float BaseAlpha()
	{
		// With clarity 0.6 and frost 0.35: lerp(0.92, 0.38, 0.6) = 0.596, plus 0.042 gives 0.638,
		// then clamped to 0.2..1.
		return Mathf.Clamp(Mathf.Lerp(0.92f, 0.38f, Mathf.Clamp01(clarity)) + frost*0.12f, 0.2f, 1.0f);
	}

	/// <summary>
	/// Switches to premultiplied transparent blending while keeping depth writes and back-face
	/// culling; each float is set only if the shader has that property, but keywords, tag and queue
	/// 3000 are always applied.
	/// </summary>
	public static void MakeClear(Material m)
	{
		if (m == null) { return; }
		if (m.HasProperty("_Surface"))                { m.SetFloat("_Surface", 1); }
		if (m.HasProperty("_Blend"))                  { m.SetFloat("_Blend", 0); }
		if (m.HasProperty("_BlendModePreserveSpecular")) { m.SetFloat("_BlendModePreserveSpecular", 1); }
		if (m.HasProperty("_SrcBlend"))               { m.SetFloat("_SrcBlend", 1); }       // One
		if (m.HasProperty("_DstBlend"))               { m.SetFloat("_DstBlend", 10); }      // OneMinusSrcAlpha
		if (m.HasProperty("_SrcBlendAlpha"))          { m.SetFloat("_SrcBlendAlpha", 1); }
		if (m.HasProperty("_DstBlendAlpha"))          { m.SetFloat("_DstBlendAlpha", 10); }
		if (m.HasProperty("_ZWrite"))                 { m.SetFloat("_ZWrite", 1); }
		if (m.HasProperty("_Cull"))                   { m.SetFloat("_Cull", 2); }           // Back
		if (m.HasProperty("_AlphaClip"))              { m.SetFloat("_AlphaClip", 0); }
		m.DisableKeyword("_ALPHATEST_ON");
		m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
		m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
		m.SetOverrideTag("RenderType", "Transparent");
		m.renderQueue = 3000;
	}

	public void SetClarity(float v)
	{
		clarity = Mathf.Clamp01(v);
		// Before a material exists only the stored clarity changes; the next Regenerate applies
		// it.
		if (material == null) { return; }
		Color transparent = new Color(1, 1, 1, BaseAlpha());
		material.SetColor("_BaseColor", transparent);
		if (material.HasProperty("_Color")) { material.SetColor("_Color", transparent); }
	}

	private void EnsureMaterial()
	{
		if (material != null) { return; }

		// Lookup order is the IceLit resource, then SnowLit, then the URP Lit shader, then
		// Standard; a loaded material is copied so the asset itself is never edited.
		Material keeper = Resources.Load<Material>(KeeperName);

		if (keeper == null) { keeper = Resources.Load<Material>("SnowLit"); }

		if (keeper != null) { material = new Material(keeper); }
		else
		{
			Shader s = Shader.Find("Universal Render Pipeline/Lit");

			if (s == null) { s = Shader.Find("Standard"); }
			material = new Material(s);
		}

		material.name = "Icicles";
	}

	// Roughness export (255 - smoothness). The caller owns the returned texture.
	public Texture2D BuildRoughnessMap()
	{
		EnsureTextures();

		// regenerations counts Regenerate calls, so zero means the gloss map has no pixels yet.
		if (regenerations == 0) { Regenerate(); }

		Color32[] mr = metalGlossMap.GetPixels32();
		Color32[] r8 = new Color32[mr.Length];

		for (int i = 0; i < mr.Length; i++)
		{
			// A smoothness byte of 245 becomes a roughness of 10.
			byte v = (byte)(255 - mr[i].a); // roughness = 1 - smoothness

			r8[i] = new Color32(v, v, v, 255);
		}

		// This texture has no mipmaps and is linear.
		Texture2D t = new Texture2D(MapSize, MapSize, TextureFormat.RGBA32, false, true);

		t.name = "Icicles_roughness";
		t.SetPixels32(r8);
		t.Apply(false, false);

		return t;
	}

	public float AverageRoughness()
	{
		// Estimated from parameters, not pixels: frost 0.35 gives weight 0.475, smoothness 0.8745,
		// roughness about 0.126.
		float resting = Mathf.Lerp(clearSmooth, frostSmooth, Mathf.Clamp01(0.3f + frost*0.5f));

		return Mathf.Clamp01(1f - resting);
	}

	/// <summary>
	/// Value noise: hashed lattice corners blended with smoothstep weights, with lattice indices
	/// wrapped modulo px and py so the output repeats every px units in x and py in y; results lie
	/// in 0..1.
	/// </summary>
	private static float Noise(float x, float y, int px, int py, int seed)
	{
		int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
		float fx = x - x0, fy = y - y0;

		fx = fx*fx*(3 - 2*fx); fy = fy*fy*(3 - 2*fy);

		int ax = ((x0%px)+px)%px, ay = ((y0%py)+py)%py;
		int ax2 = (ax + 1)%px, ay2 = (ay + 1)%py;

		float h00 = Hash01(ax, ay, seed), h10 = Hash01(ax2, ay, seed);
		float h01 = Hash01(ax, ay2, seed), h11 = Hash01(ax2, ay2, seed);

		return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fy);
	}

	private static float Hash01(int x, int y, int seed)
	{
		unchecked
		{
			// Overflowing multiplies wrap; the low 24 bits are then scaled to 0..1 inclusive.
			int h = x*374761393 + y*668265263 + seed*0x7FFFFFFF;
			h = (h ^ (int)((uint)h >> 13))*1274126177;
			h = h ^ (int)((uint)h >> 16);
			return (h & 0xFFFFFF)/16777215f;
		}
	}

	private void OnDestroy()
	{
		if (albedoMap       != null) { Object.Destroy(albedoMap); }
		if (normalMap       != null) { Object.Destroy(normalMap); }
		if (metalGlossMap   != null) { Object.Destroy(metalGlossMap); }
		if (material != null) { Object.Destroy(material); }
	}
}
