// Stand-in for Facebook.MiniJSON (Json.Deserialize/Serialize over Dictionary<string, object> and List<object>).
using System.Collections.Generic;

namespace Facebook.MiniJSON
{
  public static class Json
  {
    /// <summary>Parses JSON into Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long, double, bool or null; null for invalid text.</summary>
    public static object Deserialize(string json)
    {
      object parsed;
      if (!SimpleJson.SimpleJson.TryDeserializeObject(json, out parsed))
        return null;
      return Convert(parsed);
    }

    public static string Serialize(object obj)
    {
      return SimpleJson.SimpleJson.SerializeObject(obj);
    }

    private static object Convert(object value)
    {
      var members = value as SimpleJson.JsonObject;
      if (members != null)
      {
        var dictionary = new Dictionary<string, object>(members.Count);
        foreach (var pair in members)
          dictionary[pair.Key] = Convert(pair.Value);
        return dictionary;
      }
      var items = value as SimpleJson.JsonArray;
      if (items != null)
      {
        var list = new List<object>(items.Count);
        foreach (object item in items)
          list.Add(Convert(item));
        return list;
      }
      return value;
    }
  }
}
