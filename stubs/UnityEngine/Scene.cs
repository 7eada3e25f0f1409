// Stand-in for the Unity engine (not Unity itself): scenes, loaded one at a time.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        internal static readonly Scene DontDestroy = new Scene { handle = -1, name = "DontDestroyOnLoad" };
        // Objects of unloaded scenes are destroyed, so any scene an object still holds is loaded.
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // Destroys every object not kept by DontDestroyOnLoad, then makes the new scene active.
        public static void LoadScene(string name)
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.scene.handle != Scene.DontDestroy.handle))
                Object.Destroy(go);
            GameObject.all.RemoveAll(g => !g);
            active = new Scene { handle = active.handle + 1, name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
