// Stand-in for Unity's UnityEngine.PlayerPrefs: key/value store persisted as JSON in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
  public static class PlayerPrefs
  {
    private static Dictionary<string, object> _values;
    private static string _loadedFrom;
    private static readonly object _lock = new object();

    private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

    private static Dictionary<string, object> Values
    {
      get
      {
        string path = FilePath;
        if (_values == null || _loadedFrom != path)
        {
          _values = new Dictionary<string, object>();
          _loadedFrom = path;
          if (File.Exists(path))
          {
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
            {
              foreach (JsonProperty p in doc.RootElement.EnumerateObject())
              {
                JsonElement e = p.Value;
                string kind = e.GetProperty("t").GetString();
                if (kind == "i") _values[p.Name] = e.GetProperty("v").GetInt32();
                else if (kind == "f") _values[p.Name] = e.GetProperty("v").GetSingle();
                else _values[p.Name] = e.GetProperty("v").GetString();
              }
            }
          }
        }
        return _values;
      }
    }

    /// <summary>Forgets the in-memory values so that they are read again from the data folder.</summary>
    internal static void Reload() { lock (_lock) _values = null; }

    public static void SetInt(string key, int value) { lock (_lock) Values[key] = value; }
    public static void SetFloat(string key, float value) { lock (_lock) Values[key] = value; }
    public static void SetString(string key, string value) { lock (_lock) Values[key] = value ?? ""; }

    public static int GetInt(string key) { return GetInt(key, 0); }
    public static int GetInt(string key, int defaultValue)
    {
      lock (_lock) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    }

    public static float GetFloat(string key) { return GetFloat(key, 0f); }
    public static float GetFloat(string key, float defaultValue)
    {
      lock (_lock) return Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
    }

    public static string GetString(string key) { return GetString(key, ""); }
    public static string GetString(string key, string defaultValue)
    {
      lock (_lock) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    }

    public static bool HasKey(string key) { lock (_lock) return Values.ContainsKey(key); }
    public static void DeleteKey(string key) { lock (_lock) Values.Remove(key); }
    public static void DeleteAll() { lock (_lock) Values.Clear(); }

    public static void Save()
    {
      lock (_lock)
      {
        var doc = new Dictionary<string, Dictionary<string, object>>();
        foreach (var pair in Values)
        {
          string kind = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
          doc[pair.Key] = new Dictionary<string, object> { { "t", kind }, { "v", pair.Value } };
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, JsonSerializer.Serialize(doc));
      }
    }
  }
}
