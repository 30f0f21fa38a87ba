// Stand-in for the engine's scenes (UnityEngine.SceneManagement): loading a scene destroys the
// objects of the active one (but those kept with DontDestroyOnLoad) and raises the scene events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1);
        private static readonly Dictionary<int, (string Name, int BuildIndex)> Info = new Dictionary<int, (string, int)>
        {
            [-1] = ("DontDestroyOnLoad", -1),
        };

        internal Scene(int handle) => this.handle = handle;

        internal static Scene Create(string name, int buildIndex)
        {
            int handle = Info.Keys.Max() + 1;
            Info[handle] = (name, buildIndex);
            return new Scene(handle);
        }

        public int handle { get; }
        public string name => Info.TryGetValue(handle, out var info) ? info.Name : null;
        public int buildIndex => Info.TryGetValue(handle, out var info) ? info.BuildIndex : -1;
        public bool isLoaded => handle == SceneManager.ActiveHandle || handle == -1;
        public string path => name is null ? null : "Assets/Scenes/" + name + ".unity";
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => Info.ContainsKey(handle);

        public GameObject[] GetRootGameObjects()
        {
            int target = handle;
            return Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null && g.SceneHandle == target).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        private static Scene active = Scene.Create("Startup", 0);

        internal static int ActiveHandle => active.handle;

        public static int sceneCount => 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        public static Scene GetSceneAt(int index) => active;

        public static Scene GetSceneByName(string name) => active.name == name ? active : default;

        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, sceneBuildIndex);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, 0);

        /// <summary>
        /// The mode is ignored and the build index is always 0. An additive load therefore still
        /// destroys and replaces the active scene, unlike Unity, where Additive keeps the scenes
        /// already loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, 0);

        private static void LoadScene(string sceneName, int buildIndex)
        {
            // Outside a frame the switch and its events happen at once, within this call. Unity
            // always completes a LoadScene in the following frame.
            if (StandInPlayer.InFrame) StandInPlayer.AtEndOfFrame(() => Switch(sceneName, buildIndex));
            else Switch(sceneName, buildIndex);
        }

        /// <summary>Unloads the active scene's objects, makes a new active scene and raises the events.</summary>
        private static void Switch(string sceneName, int buildIndex)
        {
            Scene previous = active;
            foreach (GameObject root in previous.GetRootGameObjects()) root.DestroyNow();
            active = Scene.Create(sceneName, buildIndex);
            StandInPlayer.LevelLoadTime = Time.time;
            sceneUnloaded?.Invoke(previous);
            activeSceneChanged?.Invoke(previous, active);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
