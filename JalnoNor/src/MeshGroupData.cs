/*
 * Holds a mesh group's id, name, color, member index list and UV-rebuild flag, with a membership
 * check.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshGroupData
{
    public int id;
    public string name = "";
    public Color color = Color.white;
    public List<int> members = new List<int>();
    public bool rebuildUVs = true;

    public bool Contains(int member) => members.Contains(member);
}
