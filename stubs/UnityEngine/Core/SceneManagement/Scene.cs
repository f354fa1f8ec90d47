// Stand-in for UnityEngine.SceneManagement.Scene (Unity engine, not available here): the player's one scene.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public GameObject[] GetRootGameObjects()
        {
            if (handle == 0)
            {
                return new GameObject[0];
            }
            return GameObject.All().Where(g => g.transform.parent == null).ToArray();
        }
    }
}
