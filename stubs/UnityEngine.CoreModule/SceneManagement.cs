// Stand-in for UnityEngine.SceneManagement: scenes as handles, the active scene new objects
// belong to, and unloading (which destroys the scene's objects and raises sceneUnloaded).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }

        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        private static int s_NextHandle;
        private static Scene s_Active;
        private static Scene s_DontDestroyOnLoad;

        public static event Action<Scene> sceneUnloaded;

        internal static Scene DontDestroyOnLoadScene =>
            s_DontDestroyOnLoad.IsValid() ? s_DontDestroyOnLoad : s_DontDestroyOnLoad = CreateScene("DontDestroyOnLoad");

        public static Scene GetActiveScene() => s_Active.IsValid() ? s_Active : s_Active = CreateScene("Main");

        private static Scene CreateScene(string sceneName) => new(++s_NextHandle, sceneName);

        /// <summary>
        /// Destroys the scene's objects (at the end of the frame) and raises sceneUnloaded; objects
        /// made afterwards belong to a new active scene.
        /// </summary>
        public static bool UnloadScene(Scene scene)
        {
            if (!scene.IsValid()) return false;
            foreach (GameObject go in new List<GameObject>(EngineLoop.s_GameObjects))
                if (go.transform.parent is null && go.scene == scene) Object.Destroy(go);
            if (s_Active == scene) s_Active = default;
            sceneUnloaded?.Invoke(scene);
            return true;
        }
    }
}
