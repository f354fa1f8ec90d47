// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine, not available here): the player's one scene.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public string name
        {
            get { return handle == 0 ? null : "Main"; }
        }

        public string path
        {
            get { return handle == 0 ? null : "Assets/Scenes/Main.unity"; }
        }

        public int buildIndex
        {
            get { return handle == 0 ? -1 : 0; }
        }

        public bool isLoaded
        {
            get { return handle != 0; }
        }

        public int rootCount
        {
            get { return GetRootGameObjects().Length; }
        }

        public bool IsValid()
        {
            return handle != 0;
        }

        public GameObject[] GetRootGameObjects()
        {
            if (handle == 0)
            {
                return new GameObject[0];
            }
            return GameObject.All().Where(g => g.transform.parent == null).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public override int GetHashCode()
        {
            return handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene s && s.handle == handle;
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.handle == b.handle;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.handle != b.handle;
        }
    }
}
