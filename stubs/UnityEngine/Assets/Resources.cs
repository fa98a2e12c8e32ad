// Stand-in for Unity's UnityEngine.Resources and TextAsset: assets are files in the Resources folder beside the
// program (<path>.json/.txt/.bytes/...); data assets are filled from JSON, prefabs are built from a JSON object
// description (ObjectDescription), and art that doesn't exist outside the editor comes back as a blank placeholder
// (an engine asset with a JSON file, such as an animation clip or an animator controller, is filled from it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
  public class TextAsset : Object
  {
    private readonly byte[] _bytes;

    public TextAsset() : this("") { }
    public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
    internal TextAsset(byte[] bytes) { _bytes = bytes ?? new byte[0]; }

    public string text { get { return Encoding.UTF8.GetString(_bytes); } }
    public byte[] bytes { get { return (byte[])_bytes.Clone(); } }
    public override string ToString() { return text; }
  }

  public class ResourceRequest : AsyncOperation
  {
    internal Object _asset;
    public Object asset { get { return _asset; } }
    internal void Finish(Object a) { _asset = a; SetDone(); }
  }

  public static class Resources
  {
    private static readonly string[] _preferred = { ".json", ".txt", ".bytes" };
    private static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();

    /// <summary>The Resources folder beside the program (tests or a host may point it elsewhere).</summary>
    public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

    public static Object Load(string path) { return Load(path, typeof(Object)); }

    public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

    public static Object Load(string path, Type systemTypeInstance)
    {
      if (string.IsNullOrEmpty(path)) return null;
      Type type = systemTypeInstance ?? typeof(Object);
      var key = (path.Replace('\\', '/').Trim('/'), type);
      lock (_cache)
      {
        if (_cache.TryGetValue(key, out Object cached) && cached) return cached;
        // One asset per path, as in Unity: an asset loaded before as another type is given again when it is of this type.
        cached = _cache.Where(p => p.Key.Item1 == key.Item1 && p.Value && type.IsInstanceOfType(p.Value)).Select(p => p.Value).FirstOrDefault();
        if (cached) return cached;
        string file = FindFile(key.Item1);
        Object asset = AssetFactory.Create(type, Path.GetFileName(key.Item1), file == null ? null : File.ReadAllBytes(file), file);
        if (asset != null) _cache[key] = asset;
        return asset;
      }
    }

    /// <summary>The text of the file at a Resources path (a prefab's description); throws when there is none.</summary>
    internal static string ReadText(string path)
    {
      string file = FindFile(path.Replace('\\', '/').Trim('/'));
      if (file == null) throw new FileNotFoundException("no Resources file " + path);
      return File.ReadAllText(file);
    }

    private static string FindFile(string path)
    {
      string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
      string stem = Path.GetFileName(path);
      if (!Directory.Exists(dir)) return null;
      string[] files = Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")).ToArray();
      foreach (string ext in _preferred)
        foreach (string f in files)
          if (string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase)) return f;
      return files.FirstOrDefault();
    }

    public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

    public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

    public static ResourceRequest LoadAsync(string path, Type type)
    {
      var request = new ResourceRequest();
      Engine.Post(() => request.Finish(Load(path, type)));
      return request;
    }

    public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }

    public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }

    public static Object[] LoadAll(string path, Type systemTypeInstance)
    {
      string rel = (path ?? "").Replace('\\', '/').Trim('/');
      string dir = Path.Combine(Root, rel);
      if (!Directory.Exists(dir)) return new Object[0];
      return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
        .Where(f => !f.EndsWith(".meta"))
        .Select(f => Path.GetRelativePath(Root, Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f))).Replace('\\', '/'))
        .Distinct()
        .Select(p => Load(p, systemTypeInstance))
        .Where(o => o != null)
        .ToArray();
    }

    /// <summary>Every object of the type: scene objects (also inactive ones), assets loaded so far and loose objects.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object { return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray(); }

    public static Object[] FindObjectsOfTypeAll(Type type)
    {
      var result = new List<Object>();
      foreach (GameObject go in Engine.AllGameObjects())
      {
        if (type.IsInstanceOfType(go)) result.Add(go);
        foreach (Component c in go.GetComponents<Component>()) if (type.IsInstanceOfType(c)) result.Add(c);
      }
      lock (_cache)
      {
        foreach (Object o in _cache.Values)
        {
          if (!o) continue;
          if (type.IsInstanceOfType(o)) result.Add(o);
          if (o is GameObject asset)
            foreach (Component c in asset.GetComponentsInChildren<Component>(true)) if (type.IsInstanceOfType(c)) result.Add(c);
        }
      }
      foreach (Object o in Engine.LooseObjects()) if (type.IsInstanceOfType(o)) result.Add(o);
      return result.Distinct().ToArray();
    }

    public static void UnloadAsset(Object assetToUnload)
    {
      lock (_cache)
        foreach (var p in _cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).ToArray()) _cache.Remove(p.Key);
    }

    public static AsyncOperation UnloadUnusedAssets()
    {
      var op = new ResourceRequest();
      Engine.Post(() => op.Finish(null));
      return op;
    }

    internal static void ClearCache() { lock (_cache) _cache.Clear(); }
  }

  /// <summary>Makes an asset of the asked type from a file's bytes (or from nothing, for art).</summary>
  internal static class AssetFactory
  {
    public static Object Create(Type type, string name, byte[] data, string fileName)
    {
      string text = data == null ? null : Encoding.UTF8.GetString(StripBom(data));
      Object asset;
      if (typeof(ScriptableObject).IsAssignableFrom(type))
      {
        if (data == null) return null;
        type = JsonUtility.ConcreteType(text, type);
        if (type.IsAbstract) return null;
        var so = ScriptableObject.CreateInstance(type);
        JsonUtility.FromJsonOverwrite(text, so);
        asset = so;
      }
      else if (type == typeof(TextAsset) || (type == typeof(Object) && data != null))
      {
        if (data == null) return null;
        asset = new TextAsset(data);
      }
      else if (type == typeof(Object))
      {
        return null;
      }
      else if ((type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) && text != null && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
      {
        GameObject prefab = ObjectDescription.BuildAsset(name, text);
        return type == typeof(GameObject) ? prefab : prefab.GetComponent(type);
      }
      else
      {
        asset = Placeholder(type, name, data);
        if (asset == null) return null;
        // An engine asset that has a data file (an animation clip with its events, a controller with its clips) is filled from it.
        if (text != null && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) JsonUtility.FromJsonOverwrite(text, asset);
      }
      asset.name = name;
      return asset;
    }

    private static byte[] StripBom(byte[] data)
    {
      return data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data.Skip(3).ToArray() : data;
    }

    /// <summary>A blank object of the type: an asset GameObject (not in any scene) for prefabs and components,
    /// a small blank texture or sprite (sized from PNG/JPEG data when there is a file), or a new empty object.</summary>
    public static Object Placeholder(Type type, string name, byte[] data)
    {
      if (type == typeof(GameObject)) return GameObject.CreateAsset(name);
      if (typeof(Component).IsAssignableFrom(type))
      {
        if (type.IsAbstract) return null;
        GameObject go = GameObject.CreateAsset(name);
        return go.AddComponent(type);
      }
      if (type == typeof(Sprite))
      {
        Sprite s = Sprite.Blank(name);
        if (data != null && s.texture.LoadImage(data))
          s = Sprite.Create(s.texture, new Rect(0f, 0f, s.texture.width, s.texture.height), new Vector2(0.5f, 0.5f));
        return s;
      }
      if (type == typeof(Texture) || type == typeof(Texture2D))
      {
        var t = new Texture2D(4, 4);
        if (data != null) t.LoadImage(data);
        return t;
      }
      if (type == typeof(Material)) return new Material((Shader)null);
      if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null && type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
      return (Object)Activator.CreateInstance(type, true);
    }
  }
}
