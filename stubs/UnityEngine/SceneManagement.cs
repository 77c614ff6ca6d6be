/*
 * Stand-in for Unity's scene management: scenes with their root objects, the active scene, and scene
 * loads that raise sceneLoaded. The host loads a scene by name and build index and fills it itself,
 * as a game's scene file would.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        internal string name = "";
        internal int buildIndex = -1;
        internal string path = "";
        internal bool loaded;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal SceneData data;
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public string path => data?.path;
        public bool isLoaded => data != null && data.loaded;
        public int rootCount => data?.roots.Count ?? 0;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.ToArray();
    }

    public static class SceneManager
    {
        internal static SceneData ActiveScene = new SceneData { name = "Untitled", loaded = true };
        internal static readonly SceneData DontDestroyScene = new SceneData { name = "DontDestroyOnLoad", loaded = true };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene { data = ActiveScene };

        /// <summary>
        /// Host side: ends every object of the active scene, makes a new active scene with this name,
        /// build index and path "Assets/Scenes/&lt;name&gt;.unity", lets build fill it, then raises
        /// sceneLoaded.
        /// </summary>
        public static Scene LoadScene(string sceneName, int buildIndex, Action build)
        {
            foreach (var go in ActiveScene.roots.ToArray()) Object.Destroy(go);
            EngineLoop.DestroyQueuedNow();
            ActiveScene = new SceneData { name = sceneName, buildIndex = buildIndex, path = "Assets/Scenes/" + sceneName + ".unity" };
            build?.Invoke();
            ActiveScene.loaded = true;
            var scene = GetActiveScene();
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            return scene;
        }
    }
}
