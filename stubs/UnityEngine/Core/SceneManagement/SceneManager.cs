// Stand-in for UnityEngine.SceneManagement.SceneManager (Unity engine, not available here): the player has one scene, made in code.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene { handle = 1 };
        }
    }
}
