using System;
using UnityEngine;

/// <summary>
/// One material exported as an LWO Principled surface: the baked image files and their clip
/// names, plus the scalar values of the material.
/// </summary>
[Serializable]
public class LwoPrincipledSurface
{
    /// <summary>
    /// The clip fields are the names used in the node graph, and an empty or null clip leaves that
    /// slot unwired.
    /// </summary>
    public string name = "Default";
    public Color baseColor = Color.white;
    public float roughness = 0.5f;

    // Image channel the roughness/metallic maps are read from: -1 = luminance,
    // 0=R 1=G 2=B 3=A otherwise.
    // roughnessIsSmoothness: the roughness image holds smoothness, so it is not wired to the
    // Roughness input.
    // normalFlipGreen: the normal map's green channel needs inverting.
    public int roughnessChannel = -1;
    public bool roughnessIsSmoothness;
    public int metallicChannel = -1;
    public string colorFile;
    public string colorClip;
    public string roughnessFile;
    public string roughnessClip;
    public string metallicFile;
    public string metallicClip;
    public float metallic;
    public string normalFile;
    public bool normalFlipGreen;
    public string normalClip;
}
