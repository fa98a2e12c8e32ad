// Part of the engine stand-in: the one format for the objects of scene files and of prefabs (Resources/<path>.json):
// {name, tag, active, position, scale, prefab, components: [{type, enabled, fields}], children: [...]}; "prefab" (a Resources path) builds
// that prefab's description into the object first, the object's own components and fields coming on top. A component's field of a GameObject or
// Component type may itself be such a description: it is built as a child of the component's object (a wired reference).
// A scene's field may be {"ref": "Root/Child"} (that object, or its component of the field's type), as may the elements
// of a list or array of objects (or they are descriptions, built as children) and the object fields of its entries, and a UnityEvent field
// {"calls": [{"ref": "Root/Child", "type": "OnboardingFlow", "method": "JoystickState", "argument": true}]}: persistent
// calls to that component's (or, with type "GameObject", the object's) public method, "argument" optional. "layer": a number.
// A component's "enabled": false starts that Behaviour disabled (true when not given).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
  public static class ObjectDescription
  {
    // A reference to resolve: what it is (for errors), the type it wants, the path, and where to put the object found.
    private static readonly List<(string What, Type Type, string Path, Action<object> Set)> _references = new List<(string, Type, string, Action<object>)>();
    private static readonly List<KeyValuePair<Events.UnityEventBase, JsonElement>> _calls = new List<KeyValuePair<Events.UnityEventBase, JsonElement>>();

    /// <summary>Sets the fields given as {"ref": "Root/Child/..."} since the last call to the scene object at that path
    /// among the roots (or its component of the field's type), as a scene wires references between its objects.</summary>
    public static void ResolveReferences(IList<GameObject> roots)
    {
      foreach (var r in _references)
      {
        Transform target = Find(roots, r.Path, r.What);
        r.Set(r.Type == typeof(GameObject) ? (object)target.gameObject : target.GetComponent(r.Type));
      }
      _references.Clear();
      foreach (var e in _calls)
      {
        string method = e.Value.GetProperty("method").GetString();
        Transform target = Find(roots, e.Value.GetProperty("ref").GetString(), method);
        string type = e.Value.GetProperty("type").GetString();
        Object o = type == "GameObject" ? (Object)target.gameObject : target.GetComponent(FindComponentType(type));
        object argument = null;
        if (e.Value.TryGetProperty("argument", out JsonElement a))
          argument = a.ValueKind == JsonValueKind.String ? a.GetString() : a.ValueKind == JsonValueKind.Number ? (object)a.GetDouble() : a.GetBoolean();
        e.Key.AddPersistentListener(o, method, argument);
      }
      _calls.Clear();
    }

    private static Transform Find(IList<GameObject> roots, string path, string what)
    {
      string[] names = path.Split('/');
      GameObject root = roots.FirstOrDefault(g => g.name == names[0]);
      Transform target = root == null ? null : names.Length == 1 ? root.transform : root.transform.Find(string.Join("/", names.Skip(1)));
      if (target == null) throw new ArgumentException("scene reference " + what + ": no object " + path);
      return target;
    }

    public static readonly JsonDocumentOptions Options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>Builds the described object under the parent. With a pending list, each object is built inactive and
    /// listed with its active state, for the caller to wake once all are filled; without one (a prefab, whose root is
    /// an asset) it gets its state at once. Settings (type name to JSON fields) are laid over the described fields.</summary>
    public static GameObject Build(JsonElement o, Transform parent, List<KeyValuePair<GameObject, bool>> pending, IDictionary<string, string> settings)
    {
      var go = new GameObject(o.GetProperty("name").GetString());
      bool active = !o.TryGetProperty("active", out JsonElement a) || a.GetBoolean();
      if (pending != null)
      {
        go.SetActive(false);
        pending.Add(new KeyValuePair<GameObject, bool>(go, active));
      }
      else
      {
        go.SetActive(active);
      }
      if (parent != null) go.transform.SetParent(parent, false);
      Fill(o, go, pending, settings);
      return go;
    }

    private static void Fill(JsonElement o, GameObject go, List<KeyValuePair<GameObject, bool>> pending, IDictionary<string, string> settings)
    {
      if (o.TryGetProperty("prefab", out JsonElement prefab))
        using (JsonDocument doc = JsonDocument.Parse(Resources.ReadText(prefab.GetString()), Options))
          Fill(doc.RootElement, go, pending, settings);
      if (o.TryGetProperty("tag", out JsonElement tag)) go.tag = tag.GetString();
      if (o.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
      if (o.TryGetProperty("position", out JsonElement position)) go.transform.localPosition = JsonUtility.FromJson<Vector3>(position.GetRawText());
      if (o.TryGetProperty("scale", out JsonElement scale)) go.transform.localScale = JsonUtility.FromJson<Vector3>(scale.GetRawText());
      if (o.TryGetProperty("components", out JsonElement components))
      {
        foreach (JsonElement c in components.EnumerateArray())
        {
          Type type = FindComponentType(c.GetProperty("type").GetString());
          Component component = go.GetComponent(type) ?? go.AddComponent(type);
          if (c.TryGetProperty("enabled", out JsonElement enabled)) ((Behaviour)component).enabled = enabled.GetBoolean();
          if (c.TryGetProperty("fields", out JsonElement fields))
          {
            JsonUtility.FromJsonOverwrite(fields.GetRawText(), component);
            foreach (FieldInfo f in SerializedFields.Of(type))
            {
              if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) && fields.TryGetProperty(f.Name, out JsonElement e)
                && e.ValueKind == JsonValueKind.Object && e.TryGetProperty("calls", out JsonElement calls))
              {
                if (f.GetValue(component) == null) f.SetValue(component, Activator.CreateInstance(f.FieldType));
                foreach (JsonElement call in calls.EnumerateArray())
                  _calls.Add(new KeyValuePair<Events.UnityEventBase, JsonElement>((Events.UnityEventBase)f.GetValue(component), call.Clone()));
                continue;
              }
              if (!fields.TryGetProperty(f.Name, out JsonElement d)) continue;
              string what = type.Name + "." + f.Name;
              if (d.ValueKind == JsonValueKind.Object && IsObjectType(f.FieldType))
                Wire(d, f.FieldType, what, go, pending, settings, o => f.SetValue(component, o));
              else if (d.ValueKind == JsonValueKind.Array && IsObjectType(SerializedFields.ElementType(f.FieldType)))
              {
                // A list or array of objects: each element that is a description or a reference is wired in its place.
                var list = (System.Collections.IList)f.GetValue(component);
                int i = 0;
                foreach (JsonElement item in d.EnumerateArray())
                {
                  int index = i++;
                  if (item.ValueKind == JsonValueKind.Object)
                    Wire(item, SerializedFields.ElementType(f.FieldType), what + "[" + index + "]", go, pending, settings, o => list[index] = o);
                }
              }
              else if (d.ValueKind == JsonValueKind.Array && SerializedFields.ElementType(f.FieldType) is Type entry && !IsObjectType(entry))
              {
                // A list or array of entries (a [Serializable] struct or class): an entry's object field is wired the same way.
                var list = (System.Collections.IList)f.GetValue(component);
                int i = 0;
                foreach (JsonElement item in d.EnumerateArray())
                {
                  int index = i++;
                  if (item.ValueKind != JsonValueKind.Object) continue;
                  foreach (FieldInfo g in SerializedFields.Of(entry))
                    if (IsObjectType(g.FieldType) && item.TryGetProperty(g.Name, out JsonElement v) && v.ValueKind == JsonValueKind.Object)
                      Wire(v, g.FieldType, what + "[" + index + "]." + g.Name, go, pending, settings, o => { object boxed = list[index]; g.SetValue(boxed, o); list[index] = boxed; });
                }
              }
            }
          }
          if (settings != null && settings.TryGetValue(type.Name, out string setting)) JsonUtility.FromJsonOverwrite(setting, component);
        }
      }
      if (o.TryGetProperty("children", out JsonElement children))
        foreach (JsonElement child in children.EnumerateArray()) Build(child, go.transform, pending, settings);
    }

    private static bool IsObjectType(Type type)
    {
      return type != null && (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type));
    }

    /// <summary>An object field's value: {"ref": path} is resolved with the scene, a description is built as a child.</summary>
    private static void Wire(JsonElement d, Type type, string what, GameObject go, List<KeyValuePair<GameObject, bool>> pending, IDictionary<string, string> settings, Action<object> set)
    {
      if (d.TryGetProperty("ref", out JsonElement path))
      {
        _references.Add((what, type, path.GetString(), set));
        return;
      }
      GameObject child = Build(d, go.transform, pending, settings);
      set(type == typeof(GameObject) ? (object)child : child.GetComponent(type));
    }

    /// <summary>A prefab: an asset GameObject (in no scene) built from its description, its unwired references filled
    /// as a loaded prefab's would be.</summary>
    internal static GameObject BuildAsset(string name, string json)
    {
      using (JsonDocument doc = JsonDocument.Parse(json, Options))
      {
        GameObject go = GameObject.CreateAsset(name);
        Fill(doc.RootElement, go, null, null);
        Engine.AssignPlaceholders(go);
        return go;
      }
    }

    /// <summary>A component type by its name, as a description names it (the game's, then the engine's).</summary>
    public static Type FindComponentType(string name)
    {
      foreach (string candidate in new[] { name, "UnityEngine." + name, "UnityEngine.UI." + name })
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
          Type type = assembly.GetType(candidate);
          if (type != null && typeof(Component).IsAssignableFrom(type)) return type;
        }
      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
      {
        Type type = assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Component).IsAssignableFrom(t));
        if (type != null) return type;
      }
      throw new ArgumentException("no component type " + name + " in the build");
    }
  }
}
