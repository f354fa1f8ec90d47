// Stand-in part of TriLibCore (TriLib, not available here): reads Wavefront OBJ files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>
    /// Reads v, vt, vn, f, o/g and usemtl lines; one child object per o/g group, one material slot
    /// per usemtl name. Material names and the roughness flag (Pr) come from the mtllib files.
    /// X is mirrored into Unity's left-handed axes.
    /// </summary>
    internal static class ObjSceneBuilder
    {
        public static GameObject Build(string path, AssetLoaderContext context, string rootName)
        {
            var root = new GameObject(rootName);
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var roughMaterials = new HashSet<string>();
            var textureReferences = new Dictionary<string, List<KeyValuePair<string, string>>>();
            var materials = new Dictionary<string, ModelMaterial>();
            var unityMaterials = new Dictionary<IMaterial, Material>();
            var groupName = Path.GetFileNameWithoutExtension(path);
            var assembler = new MeshAssembler();
            var slots = new List<IMaterial>();
            var slot = 0;
            var corners = new List<int>();
            Action flush = () =>
            {
                if (!assembler.IsEmpty)
                {
                    var child = new GameObject(groupName);
                    child.transform.SetParent(root.transform, false);
                    assembler.Attach(child, context, groupName, slots, unityMaterials);
                }
                assembler = new MeshAssembler();
                slots = new List<IMaterial>();
                slot = 0;
            };
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        positions.Add(new Vector3(-Number(parts, 1), Number(parts, 2), Number(parts, 3)));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(Number(parts, 1), Number(parts, 2)));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-Number(parts, 1), Number(parts, 2), Number(parts, 3)));
                        break;
                    case "o":
                    case "g":
                        flush();
                        groupName = parts.Length > 1 ? line.Substring(parts[0].Length).Trim() : groupName;
                        break;
                    case "mtllib":
                        ReadLibrary(Path.Combine(Path.GetDirectoryName(path) ?? "", line.Substring(6).Trim()), roughMaterials, textureReferences);
                        break;
                    case "usemtl":
                        var name = line.Substring(6).Trim();
                        if (!materials.TryGetValue(name, out var material))
                        {
                            material = new ModelMaterial { Name = name, UsesRoughnessSetup = roughMaterials.Contains(name) };
                            materials.Add(name, material);
                        }
                        slot = slots.IndexOf(material);
                        if (slot < 0)
                        {
                            slots.Add(material);
                            slot = slots.Count - 1;
                        }
                        break;
                    case "f":
                        corners.Clear();
                        for (var i = 1; i < parts.Length; i++)
                        {
                            var refs = parts[i].Split('/');
                            var p = Resolve(refs, 0, positions.Count);
                            if (p < 0)
                            {
                                continue;
                            }
                            var t = Resolve(refs, 1, uvs.Count);
                            var n = Resolve(refs, 2, normals.Count);
                            corners.Add(assembler.AddCorner(positions[p], n >= 0 ? normals[n] : (Vector3?)null, t >= 0 ? uvs[t] : (Vector2?)null));
                        }
                        assembler.AddPolygon(corners, slot);
                        break;
                }
            }
            flush();
            var textures = new Dictionary<string, ModelTexture>();
            foreach (var material in materials.Values)
            {
                if (!textureReferences.TryGetValue(material.Name, out var references))
                {
                    continue;
                }
                unityMaterials.TryGetValue(material, out var unityMaterial);
                foreach (var reference in references)
                {
                    if (!textures.TryGetValue(reference.Value, out var texture))
                    {
                        texture = new ModelTexture { Name = Path.GetFileNameWithoutExtension(reference.Value), Filename = reference.Value };
                        textures.Add(reference.Value, texture);
                    }
                    TextureLoader.Apply(context, material, unityMaterial, texture, TextureLoader.TypeOf(reference.Key));
                }
            }
            return root;
        }

        private static float Number(string[] parts, int index)
        {
            return index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f;
        }

        /// <summary>A 1-based (or negative, from the end) OBJ reference as a 0-based index, or -1.</summary>
        private static int Resolve(string[] refs, int index, int count)
        {
            if (index >= refs.Length || !int.TryParse(refs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return -1;
            }
            value = value < 0 ? count + value : value - 1;
            return value >= 0 && value < count ? value : -1;
        }

        private static readonly HashSet<string> TextureStatements = new HashSet<string>
        {
            "map_kd", "map_ka", "map_ks", "map_ke", "map_ns", "map_d", "map_bump", "bump", "norm", "disp", "map_pr", "map_pm"
        };

        /// <summary>Notes materials with a roughness (Pr) setup and each material's texture statements.</summary>
        private static void ReadLibrary(string path, HashSet<string> roughMaterials, Dictionary<string, List<KeyValuePair<string, string>>> textureReferences)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string current = null;
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("newmtl", StringComparison.Ordinal))
                {
                    current = line.Substring(6).Trim();
                }
                else if (current != null)
                {
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    var statement = parts[0].ToLowerInvariant();
                    // From an MTL file this stub keeps only the Pr/map_Pr flag and the texture
                    // statements. Colour, specular and opacity values such as Kd, Ks or d are
                    // never read, so no material gets them, unlike TriLib's OBJ reader, which
                    // turns them into material properties.
                    if (statement == "pr" || statement == "map_pr")
                    {
                        roughMaterials.Add(current);
                    }
                    if (TextureStatements.Contains(statement))
                    {
                        if (!textureReferences.TryGetValue(current, out var references))
                        {
                            references = new List<KeyValuePair<string, string>>();
                            textureReferences.Add(current, references);
                        }
                        // The file name is the rest of the line (it may hold spaces), else the last word after options.
                        var file = parts[1][0] != '-' ? line.Substring(parts[0].Length).Trim() : parts[parts.Length - 1];
                        references.Add(new KeyValuePair<string, string>(statement, file));
                    }
                }
            }
        }
    }
}
