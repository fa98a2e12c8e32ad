// Stand-in for Unity's UnityEngine.AssetBundle: a bundle is a JSON manifest
//   {"assets":[{"name":"Assets/Data/Tank.asset","type":"TankData","json":{...}} | {"name":...,"text":"..."}],
//    "scenes":["Assets/Scenes/Map.unity"]}
// Data assets are filled from their JSON; other assets come back as blank placeholders named after the asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
  public class AssetBundleCreateRequest : AsyncOperation
  {
    public AssetBundle assetBundle { get; internal set; }
    internal void Finish(AssetBundle b) { assetBundle = b; SetDone(); }
  }

  public class AssetBundleRequest : ResourceRequest
  {
    internal Object[] _all = new Object[0];
    public Object[] allAssets { get { return _all; } }
  }

  public sealed class AssetBundle : Object
  {
    private class Entry
    {
      public string Name;
      public string TypeName;
      public string Json;
      public string Text;
    }

    private static readonly List<AssetBundle> _loaded = new List<AssetBundle>();

    private readonly List<Entry> _entries = new List<Entry>();
    private readonly List<string> _scenes = new List<string>();
    private readonly Dictionary<(string, Type), Object> _objects = new Dictionary<(string, Type), Object>();

    private AssetBundle() { }

    public bool isStreamedSceneAssetBundle { get { return _scenes.Count > 0 && _entries.Count == 0; } }

    public static AssetBundle[] GetAllLoadedAssetBundles() { lock (_loaded) return _loaded.ToArray(); }

    public static AssetBundle LoadFromFile(string path) { return LoadFromFile(path, 0u, 0ul); }
    public static AssetBundle LoadFromFile(string path, uint crc) { return LoadFromFile(path, crc, 0ul); }

    /// <summary>
    /// The crc argument is never checked in this stub, unlike Unity, which fails the load and
    /// returns null when a non-zero CRC does not match the bundle's contents.
    /// </summary>
    public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
    {
      if (!File.Exists(path))
      {
        Debug.LogError("Unable to open archive file: " + path);
        return null;
      }
      byte[] data = File.ReadAllBytes(path);
      if (offset > 0) data = data.Skip((int)offset).ToArray();
      AssetBundle b = LoadFromMemory(data, crc);
      if (b != null) b.name = Path.GetFileName(path);
      return b;
    }

    public static AssetBundleCreateRequest LoadFromFileAsync(string path) { return LoadFromFileAsync(path, 0u); }

    public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc)
    {
      var request = new AssetBundleCreateRequest();
      Engine.Post(() => request.Finish(LoadFromFile(path, crc)));
      return request;
    }

    public static AssetBundle LoadFromMemory(byte[] binary) { return LoadFromMemory(binary, 0u); }

    /// <summary>Reads a bundle manifest; data that isn't one gives null (with an error), as a corrupt bundle does.</summary>
    public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
    {
      var bundle = new AssetBundle();
      try
      {
        using (JsonDocument doc = JsonDocument.Parse(binary))
        {
          JsonElement root = doc.RootElement;
          if (root.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String) bundle.name = n.GetString();
          if (root.TryGetProperty("assets", out JsonElement assets))
            foreach (JsonElement a in assets.EnumerateArray())
            {
              var e = new Entry { Name = a.GetProperty("name").GetString() };
              if (a.TryGetProperty("type", out JsonElement t)) e.TypeName = t.GetString();
              if (a.TryGetProperty("json", out JsonElement j)) e.Json = j.GetRawText();
              if (a.TryGetProperty("text", out JsonElement x)) e.Text = x.GetString();
              bundle._entries.Add(e);
            }
          if (root.TryGetProperty("scenes", out JsonElement scenes))
            foreach (JsonElement s in scenes.EnumerateArray()) bundle._scenes.Add(s.GetString());
        }
      }
      catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is KeyNotFoundException)
      {
        Debug.LogError("Failed to decompress data for the AssetBundle 'Memory'.");
        return null;
      }
      // Every parsed manifest is registered, even a bundle whose contents are already loaded,
      // unlike Unity, which refuses a second load of the same bundle with an error and returns
      // null.
      lock (_loaded) _loaded.Add(bundle);
      return bundle;
    }

    public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
    {
      var request = new AssetBundleCreateRequest();
      Engine.Post(() => request.Finish(LoadFromMemory(binary)));
      return request;
    }

    private Entry Find(string name)
    {
      if (name == null) return null;
      return _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? _entries.FirstOrDefault(e => string.Equals(Path.GetFileNameWithoutExtension(e.Name), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
    }

    public bool Contains(string name) { return Find(name) != null; }
    public string[] GetAllAssetNames() { return _entries.Select(e => e.Name.ToLowerInvariant()).ToArray(); }
    public string[] GetAllScenePaths() { return _scenes.ToArray(); }

    private static Type ResolveType(string typeName)
    {
      if (string.IsNullOrEmpty(typeName)) return null;
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type t = asm.GetType(typeName);
        if (t != null) return t;
        t = asm.GetTypes().FirstOrDefault(x => x.Name == typeName);
        if (t != null) return t;
      }
      return null;
    }

    private Object Make(Entry e, Type type)
    {
      if (_destroyed) throw new InvalidOperationException("The AssetBundle has been unloaded.");
      Type declared = ResolveType(e.TypeName);
      if (declared != null && type.IsAssignableFrom(declared)) type = declared;
      else if (type == typeof(Object) && e.Json == null && e.Text == null) type = typeof(GameObject);
      if (_objects.TryGetValue((e.Name, type), out Object cached) && cached) return cached;
      string content = e.Json ?? e.Text;
      Object o = AssetFactory.Create(type, Path.GetFileNameWithoutExtension(e.Name), content == null ? null : Encoding.UTF8.GetBytes(content), e.Name);
      if (o != null) _objects[(e.Name, type)] = o;
      return o;
    }

    public Object LoadAsset(string name) { return LoadAsset(name, typeof(Object)); }
    public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name, typeof(T)) as T; }

    public Object LoadAsset(string name, Type type)
    {
      Entry e = Find(name);
      return e == null ? null : Make(e, type);
    }

    public Object[] LoadAssetWithSubAssets(string name) { return LoadAssetWithSubAssets(name, typeof(Object)); }
    public T[] LoadAssetWithSubAssets<T>(string name) where T : Object { return LoadAssetWithSubAssets(name, typeof(T)).Cast<T>().ToArray(); }

    public Object[] LoadAssetWithSubAssets(string name, Type type)
    {
      Object main = LoadAsset(name, type);
      // Only the main asset is returned in this stub, unlike Unity, which also returns the asset's
      // sub-assets (such as the sprites of a texture or the meshes of a model).
      return main == null ? new Object[0] : new[] { main };
    }

    public Object[] LoadAllAssets() { return LoadAllAssets(typeof(Object)); }
    public T[] LoadAllAssets<T>() where T : Object { return LoadAllAssets(typeof(T)).Cast<T>().ToArray(); }

    public Object[] LoadAllAssets(Type type)
    {
      return _entries.Select(e => Make(e, type)).Where(o => o != null && type.IsInstanceOfType(o)).ToArray();
    }

    private AssetBundleRequest Async(Func<Object[]> load)
    {
      var request = new AssetBundleRequest();
      Engine.Post(() =>
      {
        request._all = load();
        request.Finish(request._all.FirstOrDefault());
      });
      return request;
    }

    public AssetBundleRequest LoadAssetAsync(string name) { return LoadAssetAsync(name, typeof(Object)); }
    public AssetBundleRequest LoadAssetAsync<T>(string name) { return LoadAssetAsync(name, typeof(T)); }
    public AssetBundleRequest LoadAssetAsync(string name, Type type) { return Async(() => LoadAssetWithSubAssets(name, type)); }
    public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name) { return LoadAssetAsync(name, typeof(Object)); }
    public AssetBundleRequest LoadAssetWithSubAssetsAsync<T>(string name) { return LoadAssetAsync(name, typeof(T)); }
    public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name, Type type) { return LoadAssetAsync(name, type); }
    public AssetBundleRequest LoadAllAssetsAsync() { return Async(() => LoadAllAssets(typeof(Object))); }

    /// <summary>Forgets the bundle; with true its loaded assets are destroyed as well.</summary>
    public void Unload(bool unloadAllLoadedObjects)
    {
      lock (_loaded) _loaded.Remove(this);
      if (unloadAllLoadedObjects)
        foreach (Object o in _objects.Values) DestroyImmediate(o);
      _objects.Clear();
      _destroyed = true;
    }

    public static void UnloadAllAssetBundles(bool unloadAllObjects)
    {
      foreach (AssetBundle b in GetAllLoadedAssetBundles()) b.Unload(unloadAllObjects);
    }
  }
}
