// Stand-in for UnityEngine.Resources (Unity engine, not available here): assets are read from the files under
// <dataPath>/Resources (images as Texture2D, .uss as an unparsed StyleSheet, .uxml as a VisualTreeAsset, other files as TextAsset); an asset that isn't there loads as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp" };
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        static string Root
        {
            get { return Path.Combine(Application.dataPath, "Resources"); }
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            foreach (string file in Candidates(path))
            {
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset != null)
                {
                    return asset;
                }
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return LoadAll(path, typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] LoadAll(string path)
        {
            return LoadAll(path, typeof(Object));
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            List<Object> found = new List<Object>();
            string dir = Path.Combine(Root, path ?? "");
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Object asset = LoadFile(file, systemTypeInstance);
                    if (asset != null)
                    {
                        found.Add(asset);
                    }
                }
            }
            else
            {
                // When the path is not a folder, only one asset is returned, while Unity's LoadAll
                // also returns the sub-assets stored in that asset.
                Object single = Load(path, systemTypeInstance);
                if (single != null)
                {
                    found.Add(single);
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.AllLive().Where(type.IsInstanceOfType).OrderBy(o => o.GetInstanceID()).ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return (T)GetBuiltinResource(typeof(T), path);
        }

        public static Object GetBuiltinResource(Type type, string path)
        {
            // Only the legacy runtime font is known here, and any other built-in resource that
            // Unity provides logs an error and gives null.
            if (type.Name == "Font" && path == "LegacyRuntime.ttf")
            {
                Object font = (Object)Activator.CreateInstance(type, true);
                font.name = Path.GetFileNameWithoutExtension(path);
                return font;
            }
            Debug.LogError("The resource " + path + " could not be loaded from the resource file!");
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            lock (loaded)
            {
                foreach (string key in loaded.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList())
                {
                    loaded.Remove(key);
                }
            }
        }

        /// <summary>
        /// This only forgets cached entries whose objects were destroyed and runs a garbage
        /// collection, and the operation it returns is already finished rather than running in the
        /// background as in Unity.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            lock (loaded)
            {
                foreach (string key in loaded.Where(kv => !kv.Value).Select(kv => kv.Key).ToList())
                {
                    loaded.Remove(key);
                }
            }
            GC.Collect();
            return AsyncOperation.Finished();
        }

        static IEnumerable<string> Candidates(string path)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir))
            {
                yield break;
            }
            string name = Path.GetFileName(full);
            foreach (string file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) == name && Path.GetExtension(file) != ".meta")
                {
                    yield return file;
                }
            }
        }

        static Object LoadFile(string file, Type type)
        {
            string key = file + "|" + type.FullName;
            lock (loaded)
            {
                Object cached;
                if (loaded.TryGetValue(key, out cached) && cached)
                {
                    return cached;
                }
            }
            Object asset = Read(file, type);
            if (asset != null)
            {
                asset.name = Path.GetFileNameWithoutExtension(file);
                lock (loaded)
                {
                    loaded[key] = asset;
                }
            }
            return asset;
        }

        static Object Read(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".meta")
            {
                return null;
            }
            bool image = imageExtensions.Contains(ext);
            // An image loads only as Texture2D or a base type of it, so asking for a Sprite gives
            // null here, unlike Unity, which returns one for an image imported as a sprite.
            if (image && type.IsAssignableFrom(typeof(Texture2D)))
            {
                Texture2D tex = new Texture2D(2, 2);
                return tex.LoadImage(File.ReadAllBytes(file)) ? tex : null;
            }
            if (ext == ".uss" && type.IsAssignableFrom(typeof(UIElements.StyleSheet)))
            {
                return ScriptableObject.CreateInstance<UIElements.StyleSheet>();
            }
            if (ext == ".uxml" && type.IsAssignableFrom(typeof(UIElements.VisualTreeAsset)))
            {
                return UIElements.VisualTreeAsset.FromUxml(File.ReadAllText(file));
            }
            if (!image && type.IsAssignableFrom(typeof(TextAsset)))
            {
                return new TextAsset(File.ReadAllBytes(file));
            }
            return null;
        }
    }
}
