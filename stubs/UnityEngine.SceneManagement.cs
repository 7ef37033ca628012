// Stand-in for the Unity engine's scene management, which cannot be had here. A scene is only a
// name and a handle: loading one destroys the objects not kept by DontDestroyOnLoad.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }
    }

    public static class SceneManager
    {
        private static Scene activeScene = new Scene(string.Empty, 0);

        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return activeScene;
        }

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject owner in GameObject.live.Where(owner => !owner.keptOnLoad).ToArray())
                owner.DestroyNow();
            Scene oldScene = activeScene;
            activeScene = new Scene(sceneName, oldScene.handle + 1);
            activeSceneChanged?.Invoke(oldScene, activeScene);
        }
    }
}
