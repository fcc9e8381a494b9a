// Stand-in for the engine: scene loading. At the end of the frame the scene is destroyed and the
// player builds the scene of that index again.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(int sceneBuildIndex)
        {
            Simulation.RequestLoad(sceneBuildIndex);
        }
    }
}
