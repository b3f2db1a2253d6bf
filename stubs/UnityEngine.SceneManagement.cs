// Stand-in for Unity's scene manager (UnityEngine.SceneManagement). Loading a scene destroys every root
// object not kept by DontDestroyOnLoad.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Main" };

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            Engine.LoadScene(true);
            active = new Scene { name = sceneName };
        }
    }
}
