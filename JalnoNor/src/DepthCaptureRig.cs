using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// While the scene is captured, every model renderer is drawn with a depth material that
/// shades it grey along camera depth (white = near, black = far), so the captured frame is
/// the model's height map. The normalisation range covers the model's whole bounding box
/// along the view axis and is set as global shader properties.
/// </summary>
public class DepthCaptureRig : MonoBehaviour
{
	public const string ForwardProp = "_DepthCamForward";
	public const string NearProp = "_DepthNear";
	public const string FarProp = "_DepthFar";

	public Shader depthShader; // loaded on first use if unset (Resources/Shaders/DepthGray, SMP/DepthGray)

	public Material depthMaterial;
	readonly List<Renderer> swapped = new List<Renderer>();
	readonly List<Material[]> savedMaterials = new List<Material[]>();
	public bool engaged;

	/// <summary>Swap materials and set the range for this capture camera. Returns false when
	/// nothing could be prepared (shader or renderers missing).</summary>
	public bool Engage(Camera cam, GameObject model)
	{
		// A second Engage restores the first set of materials before saving new ones, so originals
		// never get overwritten by the depth material.
		if (engaged) Disengage();
		if (cam == null || model == null) return false;
		if (!EnsureMaterial()) return false;
		var forward = cam.transform.forward;
		Bounds bounds = new Bounds();
		bool have = false;
		var renderers = model.GetComponentsInChildren<Renderer>(true);
		for (int i = 0; i < renderers.Length; i++)
		{
			var r = renderers[i];
			if (r == null) continue;
			// Only mesh and skinned renderers are swapped and measured; other renderers are left
			// alone and do not widen the range.
			if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
			if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
			var mats = r.sharedMaterials;
			if (mats == null || mats.Length == 0) continue;
			// A default Bounds contains the origin, so the first renderer's bounds replace it
			// rather than being merged into it.
			if (!have) { bounds = r.bounds; have = true; }
			else bounds.Encapsulate(r.bounds);
			var repl = new Material[mats.Length];
			for (int m = 0; m < repl.Length; m++) repl[m] = depthMaterial;
			swapped.Add(r);
			savedMaterials.Add(mats);
			r.sharedMaterials = repl; // reverted by Disengage
		}
		if (swapped.Count == 0) return false;
		SetRange(forward, bounds, have);
		engaged = true;
		return true;
	}

	public void Disengage()
	{
		for (int i = 0; i < swapped.Count; i++)
		{
			var r = swapped[i];
			// Renderers destroyed while engaged are skipped, and the lists are still cleared.
			if (r != null) r.sharedMaterials = savedMaterials[i];
		}
		swapped.Clear();
		savedMaterials.Clear();
		engaged = false;
	}

	void OnDestroy()
	{
		if (engaged) Disengage();
		// The material is made at runtime with HideAndDontSave, so it has to be destroyed here.
		if (depthMaterial != null) Destroy(depthMaterial);
	}

	bool EnsureMaterial()
	{
		if (depthMaterial != null) return true;
		if (depthShader == null) depthShader = Resources.Load<Shader>("Shaders/DepthGray");
		if (depthShader == null) depthShader = Shader.Find("SMP/DepthGray");
		if (depthShader == null) return false;
		depthMaterial = new Material(depthShader);
		depthMaterial.hideFlags = HideFlags.HideAndDontSave;
		return true;
	}

	void SetRange(Vector3 forward, Bounds bounds, bool haveBounds)
	{
		float near = 0, far = 1;
		if (haveBounds)
		{
			var c = bounds.center;
			var e = bounds.extents;
			near = float.MaxValue; far = float.MinValue;
			for (int sx = -1; sx <= 1; sx += 2)
				for (int sy = -1; sy <= 1; sy += 2)
					for (int sz = -1; sz <= 1; sz += 2)
					{
						// Projects all eight box corners onto the view axis; their min and max
						// give the depth range of the whole box.
						float d = Vector3.Dot(c + new Vector3(e.x * sx, e.y * sy, e.z * sz), forward);
						if (d < near) near = d;
						if (d > far) far = d;
					}
			// A minimum range of 0.0001 keeps (far - near) above zero in the shader's
			// normalisation.
			if (far - near < 0.0001f) far = near + 0.0001f; // flat on the view axis: avoid the 0/0 map
		}
		Shader.SetGlobalVector(ForwardProp, new Vector4(forward.x, forward.y, forward.z, 0f));
		Shader.SetGlobalFloat(NearProp, near);
		Shader.SetGlobalFloat(FarProp, far);
	}
}
