// Stand-in for Unity's UnityEngine.SceneManagement: a scene is loaded by name or path as an empty
// scene; a single load destroys every object that isn't DontDestroyOnLoad.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
  public enum LoadSceneMode
  {
    Single,
    Additive
  }

  public struct Scene : IEquatable<Scene>
  {
    internal int _handle;

    internal Scene(int handle) { _handle = handle; }

    private SceneManager.SceneInfo Info { get { return SceneManager.Info(_handle); } }

    public int handle { get { return _handle; } }
    public string name { get { return Info?.Name; } }
    public string path { get { return Info?.Path; } }
    public bool isLoaded { get { return Info != null && Info.Loaded; } }
    /// <summary>
    /// This is always -1 here, because NewScene never sets BuildIndex; Unity gives the scene's
    /// index in the build settings.
    /// </summary>
    public int buildIndex { get { return Info != null ? Info.BuildIndex : -1; } }
    public bool IsValid() { return Info != null; }
    public int rootCount { get { return GetRootGameObjects().Length; } }

    public GameObject[] GetRootGameObjects()
    {
      int h = _handle;
      return Engine.AllGameObjects().Where(g => g.transform.parent == null && g.scene._handle == h).ToArray();
    }

    public static bool operator ==(Scene a, Scene b) { return a._handle == b._handle; }
    public static bool operator !=(Scene a, Scene b) { return a._handle != b._handle; }
    public override bool Equals(object other) { return other is Scene s && s._handle == _handle; }
    public bool Equals(Scene other) { return other._handle == _handle; }
    public override int GetHashCode() { return _handle; }
  }

  public static class SceneManager
  {
    internal class SceneInfo
    {
      public string Name;
      public string Path;
      public bool Loaded;
      public int BuildIndex = -1;
    }

    private static readonly Dictionary<int, SceneInfo> _scenes = new Dictionary<int, SceneInfo>();
    private static int _nextHandle = 2;
    private static int _active;

    internal static readonly Scene DontDestroyOnLoadScene = new Scene(1);

    public static event Action<Scene, LoadSceneMode> sceneLoaded;
    public static event Action<Scene> sceneUnloaded;
    public static event Action<Scene, Scene> activeSceneChanged;

    static SceneManager() { Reset(); }

    internal static void Reset()
    {
      _scenes.Clear();
      _scenes[1] = new SceneInfo { Name = "DontDestroyOnLoad", Path = "", Loaded = true };
      _nextHandle = 2;
      _active = NewScene("Main", "Assets/Scenes/Main.unity");
    }

    private static int NewScene(string name, string path)
    {
      int handle = _nextHandle++;
      _scenes[handle] = new SceneInfo { Name = name, Path = path, Loaded = true };
      return handle;
    }

    internal static SceneInfo Info(int handle)
    {
      return _scenes.TryGetValue(handle, out var info) ? info : null;
    }

    public static int sceneCount { get { return _scenes.Count(p => p.Key != 1 && p.Value.Loaded); } }

    public static Scene GetActiveScene() { return new Scene(_active); }

    public static bool SetActiveScene(Scene scene)
    {
      if (!scene.IsValid()) return false;
      Scene old = GetActiveScene();
      _active = scene._handle;
      if (old != scene) activeSceneChanged?.Invoke(old, scene);
      return true;
    }

    public static Scene GetSceneAt(int index)
    {
      return new Scene(_scenes.Where(p => p.Key != 1 && p.Value.Loaded).Select(p => p.Key).ElementAt(index));
    }

    public static Scene GetSceneByName(string name)
    {
      foreach (var p in _scenes) if (p.Key != 1 && p.Value.Loaded && (p.Value.Name == name || p.Value.Path == name)) return new Scene(p.Key);
      return new Scene(0);
    }

    public static Scene GetSceneByPath(string scenePath) { return GetSceneByName(scenePath); }

    public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

    /// <summary>
    /// Any index becomes an empty scene named "Scene" plus the number; Unity loads the scene at
    /// that index in the build settings.
    /// </summary>
    public static void LoadScene(int sceneBuildIndex) { LoadScene("Scene" + sceneBuildIndex, LoadSceneMode.Single); }

    /// <summary>
    /// Any name or path loads as a new empty scene. Unity only loads scenes that have been added to
    /// the build settings.
    /// </summary>
    public static void LoadScene(string sceneName, LoadSceneMode mode)
    {
      string name = System.IO.Path.GetFileNameWithoutExtension(sceneName);
      string path = sceneName.Contains("/") ? sceneName : "Assets/Scenes/" + sceneName + ".unity";
      if (mode == LoadSceneMode.Single)
      {
        Scene old = GetActiveScene();
        foreach (GameObject go in Engine.AllGameObjects().ToArray())
          if (go.transform.parent == null && !go._inDontDestroyOnLoad) Object.DestroyImmediate(go);
        foreach (var p in _scenes.ToArray())
        {
          if (p.Key == 1 || !p.Value.Loaded) continue;
          p.Value.Loaded = false;
          sceneUnloaded?.Invoke(new Scene(p.Key));
        }
        _active = NewScene(name, path);
        Time.LevelLoadTime = Time.time;
        activeSceneChanged?.Invoke(old, GetActiveScene());
        sceneLoaded?.Invoke(GetActiveScene(), mode);
      }
      else
      {
        int handle = NewScene(name, path);
        sceneLoaded?.Invoke(new Scene(handle), mode);
      }
    }

    public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }

    public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync("Scene" + sceneBuildIndex, LoadSceneMode.Single); }

    public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
    {
      var op = new SceneOperation();
      // This load ignores allowSceneActivation. In Unity, setting it to false holds the load at
      // progress 0.9 until it is set back to true.
      Engine.Post(() =>
      {
        LoadScene(sceneName, mode);
        op.Finish();
      });
      return op;
    }

    public static AsyncOperation UnloadSceneAsync(Scene scene)
    {
      var op = new SceneOperation();
      Engine.Post(() =>
      {
        UnloadScene(scene);
        op.Finish();
      });
      return op;
    }

    public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }

    /// <summary>
    /// This stub unloads even the last loaded scene, which leaves no active scene. Unity refuses to
    /// unload the last loaded scene.
    /// </summary>
    public static bool UnloadScene(Scene scene)
    {
      SceneInfo info = Info(scene._handle);
      if (info == null || !info.Loaded) return false;
      foreach (GameObject go in scene.GetRootGameObjects()) Object.DestroyImmediate(go);
      info.Loaded = false;
      sceneUnloaded?.Invoke(scene);
      if (_active == scene._handle)
      {
        var next = _scenes.FirstOrDefault(p => p.Key != 1 && p.Value.Loaded);
        if (next.Value != null) SetActiveScene(new Scene(next.Key));
      }
      return true;
    }

    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
      // This stub does not check that the object is a root object or that the scene is valid;
      // Unity rejects a non-root object.
      go._inDontDestroyOnLoad = false;
      go._scene = scene;
    }

    private class SceneOperation : AsyncOperation
    {
      public void Finish() { SetDone(); }
    }
  }
}
