// Stand-in for TriLibExporter.AssetWriter (TriLib's exporter, not available here).
using System;
using System.Collections.Generic;
using System.IO;
using TriLibExporter.Fbx.Writer;
using TriLibExporter.Mappers;
using TriLibExporter.Objects;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>
    /// Reads a GameObject hierarchy into export objects (models, meshes, materials through the
    /// option's material mappers, bones, blend shapes, lights, cameras) and writes it with the writer
    /// of the file's extension. Runs at once, on the caller's thread; the callbacks run before it returns.
    /// </summary>
    public static class AssetWriter
    {
        public static AssetWriterContext ExportToFile(GameObject gameObject, string path, AssetWriterOptions options, Action<AssetWriterContext> onSuccess = null, Action<IContextualizedError> onError = null, bool haltTask = false)
        {
            var context = new AssetWriterContext
            {
                Options = options != null ? options : ScriptableObject.CreateInstance<AssetWriterOptions>(),
                FilePath = path,
                FileDirectory = Path.GetDirectoryName(path),
                RootGameObject = gameObject
            };
            try
            {
                var extension = (Path.GetExtension(path) ?? "").ToLowerInvariant();
                if (extension != ".fbx")
                {
                    throw new NotSupportedException("No writer for " + extension + " files is available.");
                }
                context.RootModel = ReadModel(context, new Dictionary<Mesh, GeometryGroup>(), gameObject, null);
                ReadSkins(context);
                new FBXWriter().SaveToStream(context);
                onSuccess?.Invoke(context);
            }
            catch (Exception exception)
            {
                if (onError == null)
                {
                    throw;
                }
                onError(new ContextualizedError<AssetWriterContext>(exception, context));
            }
            return context;
        }

        private static Model ReadModel(AssetWriterContext context, Dictionary<Mesh, GeometryGroup> meshes, GameObject gameObject, Model parent)
        {
            var model = new Model(context, gameObject) { Parent = parent, Children = new List<Model>() };
            context.ModelMapping.Add(gameObject, model);
            var options = context.Options;
            Mesh mesh = null;
            var skinned = gameObject.GetComponent<SkinnedMeshRenderer>();
            Renderer renderer = skinned;
            if (skinned != null)
            {
                mesh = skinned.sharedMesh;
            }
            else
            {
                var filter = gameObject.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
                renderer = gameObject.GetComponent<MeshRenderer>();
            }
            if (mesh != null && mesh.vertexCount > 0)
            {
                if (!meshes.TryGetValue(mesh, out var geometryGroup))
                {
                    geometryGroup = new GeometryGroup(context, mesh);
                    meshes.Add(mesh, geometryGroup);
                    context.GeometryGroups.Add(geometryGroup);
                    context.BlendShapeCount += geometryGroup.BlendShapes.Length;
                    foreach (var blendShape in geometryGroup.BlendShapes)
                    {
                        context.BlendShapeKeyCount += blendShape.Keys.Length;
                    }
                }
                model.GeometryGroup = geometryGroup;
                if (renderer != null && options.ExportMaterials)
                {
                    ReadMaterials(context, model, renderer.sharedMaterials);
                }
            }
            if (options.ExportLights)
            {
                var light = gameObject.GetComponent<UnityEngine.Light>();
                if (light != null)
                {
                    model.Light = new Objects.Light(context, light);
                }
            }
            if (options.ExportCameras)
            {
                var camera = gameObject.GetComponent<UnityEngine.Camera>();
                if (camera != null)
                {
                    model.Camera = new Objects.Camera(context, camera);
                }
            }
            foreach (Transform child in gameObject.transform)
            {
                if (options.ExportInactiveGameObjects || child.gameObject.activeSelf)
                {
                    model.Children.Add(ReadModel(context, meshes, child.gameObject, model));
                }
            }
            return model;
        }

        /// <summary>Each slot goes to the compatible mapper of highest priority (the earliest on a tie).</summary>
        private static void ReadMaterials(AssetWriterContext context, Model model, UnityEngine.Material[] materials)
        {
            if (materials == null || materials.Length == 0)
            {
                return;
            }
            model.MaterialGroup = new MaterialGroup(context, materials);
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                {
                    continue;
                }
                ExporterMaterialMapper chosen = null;
                foreach (var mapper in context.Options.MaterialMappers ?? new ExporterMaterialMapper[0])
                {
                    if (mapper != null && (chosen == null || mapper.Priority > chosen.Priority) && mapper.IsCompatible(context, materials[i]))
                    {
                        chosen = mapper;
                    }
                }
                if (chosen == null)
                {
                    model.MaterialGroup.LoadMaterial(context, i, context.MaterialMapping, materials[i]);
                    continue;
                }
                chosen.Map(new ExporterMaterialMapperContext
                {
                    AssetWriterContext = context,
                    UnityMaterial = materials[i],
                    MaterialGroup = model.MaterialGroup,
                    Index = i
                });
            }
        }

        /// <summary>Links skinned models to their bone models (when every bone is exported) and counts skeletons and bones.</summary>
        private static void ReadSkins(AssetWriterContext context)
        {
            if (!context.Options.ExportSkinning)
            {
                return;
            }
            var bones = new HashSet<Model>();
            foreach (var pair in context.ModelMapping)
            {
                var skinned = pair.Key.GetComponent<SkinnedMeshRenderer>();
                if (skinned == null || skinned.bones == null || skinned.bones.Length == 0 || pair.Value.GeometryGroup == null)
                {
                    continue;
                }
                var model = pair.Value;
                var boneModels = new List<Model>();
                foreach (var bone in skinned.bones)
                {
                    if (bone != null && context.ModelMapping.TryGetValue(bone.gameObject, out var boneModel))
                    {
                        boneModels.Add(boneModel);
                    }
                }
                if (boneModels.Count != skinned.bones.Length || model.GeometryGroup.BindPoses == null || model.GeometryGroup.BindPoses.Length < boneModels.Count)
                {
                    continue;
                }
                model.Bones = boneModels;
                foreach (var boneModel in boneModels)
                {
                    boneModel.IsBone = true;
                    bones.Add(boneModel);
                }
                if (skinned.rootBone != null && context.ModelMapping.TryGetValue(skinned.rootBone.gameObject, out var rootBone))
                {
                    rootBone.IsRootBone = true;
                    model.RootBone = rootBone;
                    context.SkeletonCount++;
                }
                model.UpdateBindPose();
            }
            context.BonesCount = bones.Count;
        }
    }
}
