// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine, not available here): the player has one scene, made in code.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly Scene main = new Scene { handle = 1 };

        public static int sceneCount
        {
            get { return 1; }
        }

        public static int sceneCountInBuildSettings
        {
            get { return 1; }
        }

        public static Scene GetActiveScene()
        {
            return main;
        }

        public static Scene GetSceneAt(int index)
        {
            return index == 0 ? main : default(Scene);
        }

        public static bool SetActiveScene(Scene scene)
        {
            return scene == main;
        }
    }
}
