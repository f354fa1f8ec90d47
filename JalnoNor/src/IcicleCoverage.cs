/*
 * Records spherical paint strokes as a centre with a signed radius, where a negative radius marks
 * removal, plus a parallel list of banked water for each stroke. Every edit raises version, while
 * Clear and Restore also raise resets, so a reader can spot changes by comparing counters; Copy
 * and Restore snapshot and reload both lists together.
 */
using UnityEngine;
using System.Collections.Generic;

public class IcicleDabState
{
	public List<Vector4> dabs = new List<Vector4>();
	public List<float> power = new List<float>();
}

public class IcicleCoverage : MonoBehaviour
{
	public List<Vector4> dabs  = new List<Vector4>(); // xyz centre, w signed radius
	public List<float>   power = new List<float>();   // water banked by that stroke
	public int           resets;
	public int           version;

	public void AddDab(Vector3 centre, float radius, float water, bool remove) // remove -> negative radius
	{
		// A zero or negative radius adds nothing and leaves version unchanged.
		if (radius <= 0.0f) { return; }
		dabs.Add(new Vector4(centre.x, centre.y, centre.z, remove ? -radius : radius));
		power.Add(Mathf.Max(0.0f, water));
		version++;
	}

	public const float AllRadius = 1e9f;

	public void AddEverywhere(float water, bool remove)
	{
		dabs.Add(new Vector4(0.0f, 0.0f, 0.0f, remove ? -AllRadius : AllRadius));
		power.Add(Mathf.Max(0.0f, water));
		version++;
	}

	public float PowerAt(int i)
	{
		// An index outside the power list yields 1.0, the same default that Restore pads with.
		return i < 0 || i >= power.Count ? 1.0f : power[i];
	}

	public void Clear()
	{
		// Clearing an already empty list changes neither counter.
		if (dabs.Count == 0) { return; }
		dabs.Clear(); power.Clear();
		resets++; version++;
	}

	public IcicleDabState Copy()
	{
		IcicleDabState state = new IcicleDabState();

		state.dabs.AddRange(dabs); state.power.AddRange(power);

		return state;
	}

	public void Restore(IcicleDabState s)
	{
		// Fresh lists are assigned, so a list obtained earlier keeps its old contents; a null
		// state just leaves both lists empty.
		dabs = new List<Vector4>(); power = new List<float>();

		if (s != null) { dabs.AddRange(s.dabs); power.AddRange(s.power); }

		// Keeps power at least as long as dabs, giving any stroke without a saved amount the value
		// 1.0.
		while (power.Count < dabs.Count) { power.Add(1.0f); }

		resets++; version++;
	}
}
