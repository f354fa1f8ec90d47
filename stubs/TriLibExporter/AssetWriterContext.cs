// Stand-in for TriLibExporter.AssetWriterContext (TriLib's exporter, not available here).
using System.Collections.Generic;
using System.IO;
using TriLibExporter.Objects;
using UnityEngine;

namespace TriLibExporter
{
    /// <summary>What one export read from the scene and where it writes.</summary>
    public class AssetWriterContext
    {
        public AssetWriterOptions Options;
        public string FilePath;
        public string FileDirectory;
        /// <summary>Where the file goes; null writes FilePath.</summary>
        public Stream Stream;
        public GameObject RootGameObject;
        public Model RootModel;
        public Dictionary<string, ObjectBase> ObjectsByName = new Dictionary<string, ObjectBase>();
        public Dictionary<GameObject, Model> ModelMapping = new Dictionary<GameObject, Model>();
        public List<GeometryGroup> GeometryGroups = new List<GeometryGroup>();
        public Dictionary<UnityEngine.Material, Objects.Material> MaterialMapping = new Dictionary<UnityEngine.Material, Objects.Material>();
        public Dictionary<(UnityEngine.Texture, string), Objects.Texture> TextureMapping = new Dictionary<(UnityEngine.Texture, string), Objects.Texture>();
        public Dictionary<AnimationClip, Objects.Animation> AnimationMapping = new Dictionary<AnimationClip, Objects.Animation>();
        public Objects.Animation SceneAnimation;
        public int SkeletonCount;
        public int BonesCount;
        public int BlendShapeCount;
        public int BlendShapeKeyCount;
    }
}
