// Stand-in for UnityEngine.SceneManagement.SceneManager: records the scene asked for (Unity engine, not available here).
namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
        public static string LastLoadedScene { get; set; }

        public static void LoadScene(string sceneName)
        {
            LastLoadedScene = sceneName;
            Debug.Log("LoadScene " + sceneName);
        }
    }
}
