// Stand-in for TriLibCore.AssetLoader (TriLib, not available here): FBX, OBJ and glTF.
using System;
using System.IO;
using TriLibCore.Fbx;
using TriLibCore.Interfaces;
using UnityEngine;

namespace TriLibCore
{
    /// <summary>
    /// Loads a model file into a GameObject hierarchy. FBX (binary and ASCII), OBJ and glTF (.glb,
    /// .gltf, through SharpGLTF) are read; any other format reports an error through onError. The
    /// load runs at once, on the caller's thread: onPreLoad, onProgress, onLoad and
    /// onMaterialsLoad are called before it returns.
    /// </summary>
    public static class AssetLoader
    {
        public static AssetLoaderOptions CreateDefaultLoaderOptions(bool generateAssets = false, bool supressWarning = false)
        {
            return ScriptableObject.CreateInstance<AssetLoaderOptions>();
        }

        public static AssetLoaderContext LoadModelFromFile(string path, Action<AssetLoaderContext> onLoad = null, Action<AssetLoaderContext> onMaterialsLoad = null, Action<AssetLoaderContext, float> onProgress = null, Action<IContextualizedError> onError = null, GameObject wrapperGameObject = null, AssetLoaderOptions assetLoaderOptions = null, object customContextData = null, bool haltTask = false, Action<AssetLoaderContext> onPreLoad = null, bool isZipFile = false)
        {
            var context = new AssetLoaderContext
            {
                Filename = path,
                BasePath = Path.GetDirectoryName(path),
                FileExtension = (Path.GetExtension(path) ?? "").TrimStart('.').ToLowerInvariant(),
                Options = assetLoaderOptions != null ? assetLoaderOptions : CreateDefaultLoaderOptions(),
                WrapperGameObject = wrapperGameObject,
                CustomData = customContextData
            };
            try
            {
                onPreLoad?.Invoke(context);
                onProgress?.Invoke(context, 0f);
                var rootName = Path.GetFileNameWithoutExtension(path);
                if (context.FileExtension == "fbx")
                {
                    FBXDocument document;
                    using (var stream = File.OpenRead(path))
                    {
                        document = new FBXDocument(stream, rootName);
                    }
                    context.RootModel = document;
                    context.RootGameObject = FBXSceneBuilder.Build(document, context, rootName);
                }
                else if (context.FileExtension == "obj")
                {
                    context.RootGameObject = ObjSceneBuilder.Build(path, context, rootName);
                }
                else if (context.FileExtension == "glb" || context.FileExtension == "gltf")
                {
                    context.RootGameObject = GltfSceneBuilder.Build(path, context, rootName);
                }
                else
                {
                    throw new NotSupportedException("No reader for ." + context.FileExtension + " files is available.");
                }
                if (wrapperGameObject != null)
                {
                    context.RootGameObject.transform.SetParent(wrapperGameObject.transform, false);
                }
                onProgress?.Invoke(context, 1f);
                onLoad?.Invoke(context);
                onMaterialsLoad?.Invoke(context);
            }
            catch (Exception exception)
            {
                if (onError == null)
                {
                    throw;
                }
                onError(new ContextualizedError<AssetLoaderContext>(exception, context));
            }
            return context;
        }
    }
}
