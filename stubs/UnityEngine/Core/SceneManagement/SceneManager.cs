// Stand-in for UnityEngine.SceneManagement's SceneManager: one loaded scene.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static Scene s_Active = new Scene("main");

        public static Scene GetActiveScene() => s_Active;
    }
}
