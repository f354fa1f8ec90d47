// Stand-in part of TriLibCore (TriLib, not available here): reads glTF 2.0 files (.glb, .gltf) through SharpGLTF.Core.
using System.Collections.Generic;
using System.IO;
using SharpGLTF.Schema2;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>
    /// Makes one GameObject per node of the default scene (placed by its local transform) and, for
    /// a node with a mesh, a mesh with one material slot per triangle primitive: positions,
    /// normals and the first two UV sets, the file's vertices kept as they are. Each material gets its
    /// base colour (and its metallic, roughness and normal-scale factors where those maps are), and its
    /// textures go through the texture loader from the image data the file holds. glTF is
    /// right-handed with the UV origin at the top: X is mirrored and V flipped.
    /// </summary>
    internal static class GltfSceneBuilder
    {
        public static GameObject Build(string path, AssetLoaderContext context, string rootName)
        {
            var model = ModelRoot.Load(path);
            var root = new GameObject(rootName);
            var scale = context.Options != null ? context.Options.ScaleFactor : 1f;
            var materials = new Dictionary<SharpGLTF.Schema2.Material, ModelMaterial>();
            var unityMaterials = new Dictionary<IMaterial, UnityEngine.Material>();
            var scene = model.DefaultScene ?? (model.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            if (scene != null)
            {
                foreach (var node in scene.VisualChildren)
                {
                    AddNode(node, root.transform, context, scale, materials, unityMaterials);
                }
            }
            var textures = new Dictionary<SharpGLTF.Schema2.Texture, ModelTexture>();
            foreach (var pair in materials)
            {
                unityMaterials.TryGetValue(pair.Value, out var unityMaterial);
                foreach (var channel in pair.Key.Channels)
                {
                    if (channel.Key == "BaseColor" && unityMaterial != null)
                    {
                        var color = channel.Color;
                        unityMaterial.color = new Color(color.X, color.Y, color.Z, color.W);
                    }
                    if (channel.Texture == null || channel.Texture.PrimaryImage == null)
                    {
                        continue;
                    }
                    if (!textures.TryGetValue(channel.Texture, out var texture))
                    {
                        var image = channel.Texture.PrimaryImage;
                        texture = new ModelTexture { Name = string.IsNullOrEmpty(image.Name) ? pair.Value.Name + "_" + channel.Key : image.Name };
                        texture.DataStream = new MemoryStream(image.Content.Content.ToArray(), false);
                        textures.Add(channel.Texture, texture);
                    }
                    // The metallic-roughness map is one texture (roughness in G, metallic in B) for the metallic slot, with its factors.
                    var metallicRoughness = channel.Key == "MetallicRoughness";
                    if (metallicRoughness && unityMaterial != null)
                    {
                        unityMaterial.SetFloat("_Metallic", channel.GetFactor("MetallicFactor"));
                        unityMaterial.SetFloat("_Glossiness", 1f - channel.GetFactor("RoughnessFactor"));
                    }
                    if (channel.Key == "Normal" && unityMaterial != null)
                    {
                        unityMaterial.SetFloat("_BumpScale", channel.GetFactor("NormalScale"));
                    }
                    TextureLoader.Apply(context, pair.Value, unityMaterial, texture, metallicRoughness ? TriLibCore.General.TextureType.Metalness : TextureLoader.TypeOf(channel.Key));
                }
            }
            return root;
        }

        private static void AddNode(Node node, Transform parent, AssetLoaderContext context, float scale, Dictionary<SharpGLTF.Schema2.Material, ModelMaterial> materials, Dictionary<IMaterial, UnityEngine.Material> unityMaterials)
        {
            var gameObject = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            gameObject.transform.SetParent(parent, false);
            System.Numerics.Matrix4x4.Decompose(node.LocalMatrix, out var s, out var r, out var t);
            gameObject.transform.localPosition = new Vector3(-t.X, t.Y, t.Z) * scale;
            gameObject.transform.localRotation = new Quaternion(r.X, -r.Y, -r.Z, r.W);
            gameObject.transform.localScale = new Vector3(s.X, s.Y, s.Z);
            if (node.Mesh != null && (context.Options == null || context.Options.ImportMeshes))
            {
                var assembler = new MeshAssembler();
                var slots = new List<IMaterial>();
                var offset = 0;
                foreach (var primitive in node.Mesh.Primitives)
                {
                    var positions = primitive.GetVertexAccessor("POSITION");
                    if (positions == null || primitive.DrawPrimitiveType != SharpGLTF.Schema2.PrimitiveType.TRIANGLES)
                    {
                        continue;
                    }
                    var points = positions.AsVector3Array();
                    var normals = primitive.GetVertexAccessor("NORMAL")?.AsVector3Array();
                    var uvs = primitive.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                    var uvs2 = primitive.GetVertexAccessor("TEXCOORD_1")?.AsVector2Array();
                    var slot = slots.Count;
                    slots.Add(MaterialOf(primitive.Material, materials));
                    var indices = primitive.IndexAccessor != null ? primitive.GetIndices() : null;
                    var count = indices != null ? indices.Count : points.Count;
                    for (var first = 0; first + 2 < count; first += 3)
                    {
                        var corners = new List<int>(3);
                        for (var k = first; k < first + 3; k++)
                        {
                            var i = indices != null ? (int)indices[k] : k;
                            var p = points[i];
                            Vector3? normal = normals != null ? new Vector3(-normals[i].X, normals[i].Y, normals[i].Z) : (Vector3?)null;
                            Vector2? uv = uvs != null ? new Vector2(uvs[i].X, 1f - uvs[i].Y) : (Vector2?)null;
                            Vector2? uv2 = uvs2 != null ? new Vector2(uvs2[i].X, 1f - uvs2[i].Y) : (Vector2?)null;
                            corners.Add(assembler.AddCorner(new Vector3(-p.X, p.Y, p.Z) * scale, normal, uv, offset + i, uv2));
                        }
                        assembler.AddPolygon(corners, slot);
                    }
                    offset += points.Count;
                }
                if (!assembler.IsEmpty)
                {
                    if (context.Options != null && !context.Options.ImportMaterials)
                    {
                        slots.Clear();
                    }
                    assembler.Attach(gameObject, context, node.Mesh.Name ?? gameObject.name, slots, unityMaterials);
                }
            }
            foreach (var child in node.VisualChildren)
            {
                AddNode(child, gameObject.transform, context, scale, materials, unityMaterials);
            }
        }

        private static IMaterial MaterialOf(SharpGLTF.Schema2.Material material, Dictionary<SharpGLTF.Schema2.Material, ModelMaterial> materials)
        {
            if (material == null)
            {
                return null;
            }
            if (!materials.TryGetValue(material, out var found))
            {
                found = new ModelMaterial { Name = string.IsNullOrEmpty(material.Name) ? "Material" + material.LogicalIndex : material.Name, UsesRoughnessSetup = material.FindChannel("MetallicRoughness") != null };
                materials.Add(material, found);
            }
            return found;
        }
    }
}
