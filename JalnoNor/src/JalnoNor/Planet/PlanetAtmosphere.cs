/*
 * Builds and maintains a visual haze shell around a planet transform. Build clears any previous
 * shell, then stops early if there is no transform, density is not positive or the shader is
 * unavailable. Otherwise it creates a material and an enlarged cube-sphere mesh on an unparented
 * object, then applies the look and runs one LateUpdate to place it. Each LateUpdate copies the
 * planet's pose and scale and sends the sun direction to the shader. Clear destroys the shell,
 * material and mesh, and runs when the followed transform disappears or this component is
 * destroyed.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace JalnoNor.Planet
{
	// Grazing-angle haze shell. One expanded cube-sphere mesh that follows the
	// planet, drawn with a plain shader. Visual only: no physics, no collider.
	public class PlanetAtmosphere : MonoBehaviour
	{
		public bool show = true;
		public float density;
		public float thickness = 0.035f;
		public float falloff = 3f;
		public Color dayColor = new Color(0.30f, 0.55f, 1.00f, 1f);
		public Color sunsetColor = new Color(1.00f, 0.45f, 0.18f, 1f);
		public int shellPoints = 49;

		public Transform follow;
		public Light sun;
		public GameObject shell;
		public Material material;
		public Mesh mesh;
		public string lastProblem = "";

		public void Build(Transform t, float radius, float maxRelief)
		{
			Clear();
			follow = t;
			if (t == null || density <= 0f) return;
			var sh = Shader.Find("SMP/PlanetAtmosphere");
			if (sh == null || !sh.isSupported)
			{
				lastProblem = "PlanetAtmosphere shader missing";
				Debug.LogWarning("[PlanetAtmosphere] " + lastProblem);
				return;
			}
			material = new Material(sh) { name = "PlanetAtmosphere" };
			// Radius example: 100 * (1 + 0.02 relief + 0.035 thickness) = 105.5; negative relief
			// counts as 0. At least 3 points per edge keeps the grid step 2/(n-1) finite.
			mesh = MakeShell(Mathf.Max(3, shellPoints), radius * (1f + Mathf.Max(0f, maxRelief) + thickness));
			shell = new GameObject("Planet Atmosphere");
			shell.AddComponent<MeshFilter>().sharedMesh = mesh;
			var mr = shell.AddComponent<MeshRenderer>();
			mr.sharedMaterial = material;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
			FindSun();
			ApplyLook();
			// Places the shell and sets the sun direction before the first frame.
			LateUpdate();
			// Only a successful build clears lastProblem.
			lastProblem = "";
		}

		public void Clear()
		{
			if (shell != null) Destroy(shell);
			if (material != null) Destroy(material);
			if (mesh != null) Destroy(mesh);
			shell = null;
			material = null;
			mesh = null;
		}

		public void ApplyLook()
		{
			if (material == null) return;
			material.SetColor("_Color", dayColor);
			material.SetColor("_SunsetColor", sunsetColor);
			// Density 0.4 gives strength 0.6.
			material.SetFloat("_Strength", density * 1.5f);
			material.SetFloat("_Falloff", Mathf.Max(0.5f, falloff));
			if (shell != null) shell.SetActive(show && density > 0f);
		}

		public void FindSun()
		{
			sun = RenderSettings.sun;
			if (sun != null && sun.isActiveAndEnabled) return;
			sun = null;
			// Fallback keeps the brightest active directional light, and the first one found on
			// ties. If none is found, sun stays null and LateUpdate uses a fixed direction.
			var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
			float best = -1f;
			for (int i = 0; i < lights.Length; i++)
			{
				var l = lights[i];
				if (l == null || !l.isActiveAndEnabled) continue;
				if (l.type != LightType.Directional) continue;
				if (l.intensity > best) { best = l.intensity; sun = l; }
			}
		}

		void LateUpdate()
		{
			if (shell == null) return;
			if (follow == null) { Clear(); return; }
			// Follow the planet exactly, then point the shader at the sun each frame.
			var st = shell.transform;
			st.position = follow.position;
			st.rotation = follow.rotation;
			// The shell is not parented, so the world scale is copied to match the planet.
			st.localScale = follow.lossyScale;
			if (material != null)
			{
				var dir = sun != null ? -sun.transform.forward
					: new Vector3(0.5f, 0.4f, 0.75f);
				material.SetVector("_SunDir", dir);
			}
		}

		// A cube-sphere with n x n points per face at radius r. Normals are the
		// face directions, so the silhouette stays round.
		static Mesh MakeShell(int n, float r)
		{
			int cells = n * n;
			// Faces share no vertices, so seam points are duplicated: n=49 gives 2401*6 = 14406.
			var v = new Vector3[cells * 6];
			var nm = new Vector3[v.Length];
			// n=49 gives 48*48 quads * 6 faces * 6 indices = 82944.
			var tri = new int[(n - 1) * (n - 1) * 6 * 6];
			float s = 2f / (n - 1);
			int ti = 0;
			for (int f = 0; f < 6; f++)
			{
				int b = f * cells;
				for (int y = 0; y < n; y++)
				{
					for (int x = 0; x < n; x++)
					{
						var dir = PlanetFaces.Dir(f, -1f + x * s, -1f + y * s);
						v[b + y * n + x] = dir * r;
						nm[b + y * n + x] = dir;
					}
				}
				for (int y = 0; y < n - 1; y++)
				{
					for (int x = 0; x < n - 1; x++)
					{
						int i0 = b + y * n + x;
						int i1 = i0 + 1;
						int i2 = i0 + n;
						int i3 = i2 + 1;
						tri[ti++] = i0; tri[ti++] = i1; tri[ti++] = i2;
						tri[ti++] = i1; tri[ti++] = i3; tri[ti++] = i2;
					}
				}
			}
			var m = new Mesh
			{
				name = "PlanetAtmosphereShell",
				indexFormat = IndexFormat.UInt32,
				vertices = v,
				normals = nm,
				triangles = tri
			};
			m.RecalculateBounds();
			return m;
		}

		void OnDestroy()
		{
			Clear();
		}
	}
}
