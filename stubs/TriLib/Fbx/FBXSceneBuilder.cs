// Stand-in part of TriLib's FBX reader (not available here): builds the Unity objects of a document.
using System;
using System.Collections.Generic;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore.Fbx
{
    /// <summary>
    /// Makes one GameObject per Model (placed by its Lcl Translation/Rotation/Scaling, parented as
    /// the connections say) and a mesh for each Mesh geometry attached to it (or held in the Model
    /// itself, as version 6 files do), with its normals, first UV set and per-polygon material
    /// slots. FBX is right-handed: X is mirrored.
    /// </summary>
    internal static class FBXSceneBuilder
    {
        public static GameObject Build(FBXDocument document, AssetLoaderContext context, string rootName)
        {
            var root = new GameObject(rootName);
            var scale = UnitScale(document) * (context.Options != null ? context.Options.ScaleFactor : 1f);
            var models = new Dictionary<long, FBXModel>();
            var objects = new Dictionary<long, GameObject>();
            var materials = new Dictionary<long, ModelMaterial>();
            foreach (var pair in document.ObjectNodes)
            {
                var node = pair.Value;
                if (node.Name == "Model")
                {
                    var model = new FBXModel(document, document.ObjectNames[pair.Key], pair.Key, ClassOf(node));
                    ReadTransform(model, node, scale);
                    models.Add(pair.Key, model);
                    document.AllModels.Add(model);
                    var gameObject = new GameObject(model.Name);
                    gameObject.transform.localPosition = model.LocalPosition;
                    gameObject.transform.localRotation = model.LocalRotation;
                    gameObject.transform.localScale = model.LocalScale;
                    objects.Add(pair.Key, gameObject);
                    context.GameObjects[model] = gameObject;
                }
                else if (node.Name == "Material")
                {
                    var material = new ModelMaterial { Name = document.ObjectNames[pair.Key], UsesRoughnessSetup = HasRoughness(node) };
                    materials.Add(pair.Key, material);
                    document.AllMaterials.Add(material);
                }
            }
            var parented = new HashSet<long>();
            var modelMaterials = new Dictionary<long, List<IMaterial>>();
            var modelGeometries = new Dictionary<long, List<long>>();
            foreach (var connection in document.Connections)
            {
                if (!string.IsNullOrEmpty(connection.Property))
                {
                    continue;
                }
                if (models.TryGetValue(connection.Source, out var child) && models.TryGetValue(connection.Destination, out var parent))
                {
                    objects[connection.Source].transform.SetParent(objects[connection.Destination].transform, false);
                    child.Parent = parent;
                    parent.Children.Add(child);
                    parented.Add(connection.Source);
                }
                else if (materials.TryGetValue(connection.Source, out var material) && models.ContainsKey(connection.Destination))
                {
                    Add(modelMaterials, connection.Destination, material);
                }
                else if (models.ContainsKey(connection.Destination) && document.ObjectNodes.TryGetValue(connection.Source, out var geometry) && geometry.Name == "Geometry")
                {
                    Add(modelGeometries, connection.Destination, connection.Source);
                }
            }
            foreach (var pair in models)
            {
                if (!modelGeometries.ContainsKey(pair.Key) && document.ObjectNodes[pair.Key].GetNodeByName("Vertices") != null)
                {
                    Add(modelGeometries, pair.Key, pair.Key);
                }
                if (!parented.Contains(pair.Key))
                {
                    objects[pair.Key].transform.SetParent(root.transform, false);
                    pair.Value.Parent = document;
                    document.Children.Add(pair.Value);
                }
            }
            var unityMaterials = new Dictionary<IMaterial, Material>();
            if (context.Options != null && !context.Options.ImportMaterials)
            {
                modelMaterials.Clear();
            }
            if (context.Options == null || context.Options.ImportMeshes)
            {
                foreach (var pair in modelGeometries)
                {
                    modelMaterials.TryGetValue(pair.Key, out var slots);
                    foreach (var geometryId in pair.Value)
                    {
                        var assembler = ReadMesh(document.ObjectNodes[geometryId], scale, context.Options != null && context.Options.MergeKeepsSourcePoints);
                        if (assembler.IsEmpty)
                        {
                            continue;
                        }
                        var target = objects[pair.Key];
                        if (pair.Value.Count > 1)
                        {
                            target = new GameObject(document.ObjectNames[geometryId]);
                            target.transform.SetParent(objects[pair.Key].transform, false);
                        }
                        assembler.Attach(target, context, document.ObjectNames[geometryId], slots ?? new List<IMaterial>(), unityMaterials);
                    }
                }
            }
            var textures = new Dictionary<long, ModelTexture>();
            foreach (var connection in document.Connections)
            {
                if (string.IsNullOrEmpty(connection.Property) || !materials.TryGetValue(connection.Destination, out var material)
                    || !document.ObjectNodes.TryGetValue(connection.Source, out var textureNode) || (textureNode.Name != "Texture" && textureNode.Name != "LayeredTexture"))
                {
                    continue;
                }
                if (!textures.TryGetValue(connection.Source, out var texture))
                {
                    texture = ReadTexture(document, connection.Source, textureNode);
                    textures.Add(connection.Source, texture);
                    document.AllTextures.Add(texture);
                }
                unityMaterials.TryGetValue(material, out var unityMaterial);
                TextureLoader.Apply(context, material, unityMaterial, texture, TextureLoader.TypeOf(connection.Property));
            }
            return root;
        }

        /// <summary>A Texture object: its file name, and the embedded bytes of a Video connected to it.</summary>
        private static ModelTexture ReadTexture(FBXDocument document, long id, FBXNode node)
        {
            var texture = new ModelTexture { Name = document.ObjectNames[id] };
            var filename = Text(node, "FileName");
            if (string.IsNullOrEmpty(filename))
            {
                filename = Text(node, "Filename");
            }
            if (string.IsNullOrEmpty(filename))
            {
                filename = Text(node, "RelativeFilename");
            }
            texture.Filename = filename;
            foreach (var connection in document.Connections)
            {
                if (connection.Destination != id || !document.ObjectNodes.TryGetValue(connection.Source, out var video) || video.Name != "Video")
                {
                    continue;
                }
                var content = video.GetNodeByName("Content");
                if (content == null)
                {
                    continue;
                }
                foreach (var value in FBXRawValueReader.Read(content, "Content", 1, null))
                {
                    if (value is FBXRawBlob blob && blob.Data != null && blob.Data.Length > 0)
                    {
                        texture.DataStream = new System.IO.MemoryStream(blob.Data, false);
                    }
                }
                if (string.IsNullOrEmpty(texture.Filename))
                {
                    texture.Filename = Text(video, "RelativeFilename");
                }
            }
            return texture;
        }

        private static void Add<T>(Dictionary<long, List<T>> lists, long key, T value)
        {
            if (!lists.TryGetValue(key, out var list))
            {
                list = new List<T>();
                lists.Add(key, list);
            }
            list.Add(value);
        }

        private static string ClassOf(FBXNode node)
        {
            var count = node.Properties.Values.Count;
            return count > 0 ? node.Properties.GetStringValue(count - 1, false) : "";
        }

        private static bool HasRoughness(FBXNode node)
        {
            var found = false;
            ForEachProperty(node, (name, properties, first) => found |= name.IndexOf("roughness", StringComparison.OrdinalIgnoreCase) >= 0);
            return found;
        }

        /// <summary>Calls back for each P (version 7) or Property (version 6) entry with the index of its first value.</summary>
        private static void ForEachProperty(FBXNode node, Action<string, FBXProperties, int> action)
        {
            var block = node.GetNodeByName("Properties70");
            var first = 4;
            if (block == null)
            {
                block = node.GetNodeByName("Properties60");
                first = 3;
            }
            if (block == null)
            {
                return;
            }
            foreach (var entry in block)
            {
                if (entry.Properties.Values.Count > 0)
                {
                    action(entry.Properties.GetStringValue(0, false) ?? "", entry.Properties, first);
                }
            }
        }

        /// <summary>Metres per file unit: GlobalSettings' UnitScaleFactor counts centimetres (1 when absent).</summary>
        private static float UnitScale(FBXDocument document)
        {
            var unit = 1.0;
            var settings = document.RootNode.GetNodeByName("GlobalSettings");
            if (settings != null)
            {
                ForEachProperty(settings, (name, properties, first) =>
                {
                    if (name == "UnitScaleFactor" && properties.Values.Count > first)
                    {
                        unit = properties.GetDoubleValue(first);
                    }
                });
            }
            return (float)(unit > 0 ? unit / 100.0 : 0.01);
        }

        private static void ReadTransform(FBXModel model, FBXNode node, float scale)
        {
            ForEachProperty(node, (name, properties, first) =>
            {
                if (properties.Values.Count < first + 3)
                {
                    return;
                }
                var value = new Vector3(properties.GetFloatValue(first), properties.GetFloatValue(first + 1), properties.GetFloatValue(first + 2));
                switch (name)
                {
                    case "Lcl Translation":
                        model.LocalPosition = new Vector3(-value.x, value.y, value.z) * scale;
                        break;
                    case "Lcl Rotation":
                        var rotation = Quaternion.AngleAxis(value.z, Vector3.forward) * Quaternion.AngleAxis(value.y, Vector3.up) * Quaternion.AngleAxis(value.x, Vector3.right);
                        model.LocalRotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w);
                        break;
                    case "Lcl Scaling":
                        model.LocalScale = value;
                        break;
                }
            });
        }

        private static double[] Doubles(FBXNode node)
        {
            if (node == null)
            {
                return new double[0];
            }
            var accessor = new PropertyAccessorDouble(node.Properties);
            var values = new double[accessor.Count];
            accessor.CopyTo(values, 0);
            return values;
        }

        private static int[] Ints(FBXNode node)
        {
            if (node == null)
            {
                return new int[0];
            }
            var accessor = new PropertyAccessorInt(node.Properties);
            var values = new int[accessor.Count];
            accessor.CopyTo(values, 0);
            return values;
        }

        private static string Text(FBXNode node, string child)
        {
            var found = node.GetNodeByName(child);
            return found != null && found.Properties.Values.Count > 0 ? found.Properties.GetStringValue(0, false) : "";
        }

        /// <summary>Index into a layer element's data for one polygon corner, by its mapping and reference modes.</summary>
        private static int LayerIndex(FBXNode layer, int[] indices, int controlPoint, int corner, int polygon)
        {
            var mapping = Text(layer, "MappingInformationType");
            var index = mapping == "ByVertice" || mapping == "ByVertex" || mapping == "ByControlPoint" ? controlPoint
                : mapping == "ByPolygon" ? polygon
                : mapping == "AllSame" ? 0
                : corner;
            var reference = Text(layer, "ReferenceInformationType");
            if (reference == "IndexToDirect" || reference == "Index")
            {
                return index >= 0 && index < indices.Length ? indices[index] : -1;
            }
            return index;
        }

        private static MeshAssembler ReadMesh(FBXNode geometry, float scale, bool keepPoints)
        {
            var assembler = new MeshAssembler();
            var points = Doubles(geometry.GetNodeByName("Vertices"));
            var polygonIndices = Ints(geometry.GetNodeByName("PolygonVertexIndex"));
            var normalLayer = geometry.GetNodeByName("LayerElementNormal");
            var normals = normalLayer != null ? Doubles(normalLayer.GetNodeByName("Normals")) : null;
            var normalIndices = normalLayer != null ? Ints(normalLayer.GetNodeByName("NormalsIndex")) : null;
            var uvLayer = geometry.GetNodeByName("LayerElementUV");
            var uvs = uvLayer != null ? Doubles(uvLayer.GetNodeByName("UV")) : null;
            var uvIndices = uvLayer != null ? Ints(uvLayer.GetNodeByName("UVIndex")) : null;
            var materialLayer = geometry.GetNodeByName("LayerElementMaterial");
            var materialIndices = materialLayer != null ? Ints(materialLayer.GetNodeByName("Materials")) : null;
            var corners = new List<int>();
            var polygon = 0;
            for (var corner = 0; corner < polygonIndices.Length; corner++)
            {
                var value = polygonIndices[corner];
                var last = value < 0;
                var point = last ? ~value : value;
                if (point * 3 + 2 >= points.Length)
                {
                    continue;
                }
                var position = new Vector3(-(float)points[point * 3], (float)points[point * 3 + 1], (float)points[point * 3 + 2]) * scale;
                Vector3? normal = null;
                if (normals != null)
                {
                    var n = LayerIndex(normalLayer, normalIndices, point, corner, polygon);
                    if (n >= 0 && n * 3 + 2 < normals.Length)
                    {
                        normal = new Vector3(-(float)normals[n * 3], (float)normals[n * 3 + 1], (float)normals[n * 3 + 2]);
                    }
                }
                Vector2? uv = null;
                if (uvs != null)
                {
                    var u = LayerIndex(uvLayer, uvIndices, point, corner, polygon);
                    if (u >= 0 && u * 2 + 1 < uvs.Length)
                    {
                        uv = new Vector2((float)uvs[u * 2], (float)uvs[u * 2 + 1]);
                    }
                }
                corners.Add(assembler.AddCorner(position, normal, uv, keepPoints ? point : -1));
                if (last)
                {
                    var slot = materialIndices != null ? LayerIndex(materialLayer, materialIndices, point, corner, polygon) : 0;
                    if (materialIndices != null && Text(materialLayer, "ReferenceInformationType") != "IndexToDirect")
                    {
                        slot = slot >= 0 && slot < materialIndices.Length ? materialIndices[slot] : 0;
                    }
                    assembler.AddPolygon(corners, slot);
                    corners.Clear();
                    polygon++;
                }
            }
            return assembler;
        }
    }
}
