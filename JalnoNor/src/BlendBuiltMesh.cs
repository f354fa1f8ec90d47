/*
 * Container returned from mesh building: the Unity Mesh, the counts of source faces, quads and
 * n-gons, and per-submesh lists of slots, face sizes and edges.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Unity mesh built from a Blender mesh, with the counts and per-submesh
/// data gathered while building it.
/// </summary>
public class BlendBuiltMesh
{
    public Mesh mesh;
    public int sourceFaces;
    public int quads;
    public int ngons;
    public List<int> submeshSlots = new List<int>();
    public List<int[]> faceSizes = new List<int[]>();
    public List<List<int>> edges = new List<List<int>>();
}
