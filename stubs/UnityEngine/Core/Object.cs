// Stand-in for Unity's UnityEngine.Object: a destroyed object compares equal to null and converts to
// false; Destroy takes effect at the end of the frame, DestroyImmediate at once; Instantiate clones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  [Flags]
  public enum HideFlags
  {
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61
  }

  public class Object
  {
    private static int _nextInstanceId = 1;
    private int _instanceId = _nextInstanceId++;
    private string _name = "";
    internal bool _destroyed;
    internal bool _destroyQueued;

    public string name
    {
      get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : _name; }
      set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value; else _name = value; }
    }

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() { return _instanceId; }

    internal bool IsAlive { get { return !_destroyed; } }

    public static bool operator ==(Object x, Object y)
    {
      bool xNull = ReferenceEquals(x, null) || x._destroyed;
      bool yNull = ReferenceEquals(y, null) || y._destroyed;
      if (xNull || yNull) return xNull && yNull;
      return ReferenceEquals(x, y);
    }

    public static bool operator !=(Object x, Object y) { return !(x == y); }

    public static implicit operator bool(Object exists) { return !ReferenceEquals(exists, null) && !exists._destroyed; }

    public override bool Equals(object other) { return other is Object o ? this == o : (other == null && _destroyed); }
    public override int GetHashCode() { return _instanceId; }
    public override string ToString() { return name + " (" + GetType().FullName + ")"; }

    public static void Destroy(Object obj) { Destroy(obj, 0f); }

    public static void Destroy(Object obj, float t)
    {
      if (ReferenceEquals(obj, null) || obj._destroyed) return;
      Engine.QueueDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

    /// <summary>
    /// allowDestroyingAssets is ignored, so an asset is destroyed like any other object. Unity
    /// refuses, with an error, to destroy an asset unless the flag is true.
    /// </summary>
    public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
    {
      if (ReferenceEquals(obj, null) || obj._destroyed) return;
      obj.DestroyNow();
    }

    public static void DestroyObject(Object obj) { Destroy(obj); }

    internal virtual void DestroyNow() { _destroyed = true; }

    public static void DontDestroyOnLoad(Object target)
    {
      GameObject go = target as GameObject ?? (target as Component)?.gameObject;
      if (go != null) go.transform.root.gameObject.MarkDontDestroyOnLoad();
    }

    public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

    public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }

    public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

    public static Object[] FindObjectsOfType(Type type)
    {
      var result = new List<Object>();
      foreach (GameObject go in Engine.AllGameObjects())
      {
        if (!go.activeInHierarchy) continue;
        if (type.IsAssignableFrom(typeof(GameObject))) { result.Add(go); continue; }
        foreach (Component c in go.ComponentsList)
        {
          if (c && type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) result.Add(c);
        }
      }
      foreach (Object o in Engine.LooseObjects())
        if (o && type.IsInstanceOfType(o)) result.Add(o);
      return result.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }

    public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
      return (T)Instantiate((Object)original, parent, worldPositionStays);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
      return (T)Instantiate((Object)original, position, rotation);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
    {
      return (T)Instantiate((Object)original, position, rotation, parent);
    }

    public static Object Instantiate(Object original) { return Instantiate(original, null, false); }

    public static Object Instantiate(Object original, Transform parent) { return Instantiate(original, parent, false); }

    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
    {
      if (ReferenceEquals(original, null)) throw new ArgumentException("The Object you want to instantiate is null.");
      return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
    }

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
    {
      return Instantiate(original, position, rotation, null);
    }

    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
    {
      if (ReferenceEquals(original, null)) throw new ArgumentException("The Object you want to instantiate is null.");
      return Cloner.Clone(original, parent, true, position, rotation);
    }

    internal Object ShallowCopy()
    {
      var copy = (Object)MemberwiseClone();
      copy._instanceId = _nextInstanceId++;
      copy._destroyed = false;
      copy._destroyQueued = false;
      return copy;
    }
  }

  /// <summary>Clones objects as Instantiate does: a GameObject with its children and components, whose
  /// fields are copied and whose references into the cloned hierarchy are pointed at the copies.</summary>
  internal static class Cloner
  {
    public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
      GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
      if (sourceGo == null)
      {
        // An object that is neither a GameObject nor a Component is copied memberwise, so its
        // list, array and class fields stay shared with the original. Unity's Instantiate copies
        // serialized data and gives the clone its own.
        Object copy = original.ShallowCopy();
        copy.name = original.name + "(Clone)";
        return copy;
      }

      var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
      GameObject clone = CloneHierarchy(sourceGo, map);
      clone.name = sourceGo.name + "(Clone)";
      foreach (var pair in map)
        if (pair.Value is Component c) RemapFields(c, map);

      Transform t = clone.transform;
      if (position.HasValue)
      {
        if (parent != null) t.SetParent(parent, true);
        t.position = position.Value;
        t.rotation = rotation.Value;
      }
      else if (parent != null)
      {
        t.SetParent(parent, worldPositionStays);
      }
      clone.ActivateCloned();
      return map[original];
    }

    private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
    {
      var go = new GameObject(source.name, true);
      go.CopyStateFrom(source);
      map[source] = go;
      foreach (Component c in source.ComponentsList.ToArray())
      {
        if (!c) continue;
        Component copy;
        if (c is Transform st)
        {
          if (st is RectTransform && !(go.transform is RectTransform)) go.ReplaceTransform(new RectTransform());
          copy = go.transform;
          ((Transform)copy).CopyLocalFrom(st);
        }
        else
        {
          copy = (Component)c.ShallowCopy();
          FreshUnserialized(copy);
          copy.AttachTo(go);
        }
        map[c] = copy;
      }
      foreach (Transform child in source.transform.Children.ToArray())
      {
        GameObject childClone = CloneHierarchy(child.gameObject, map);
        childClone.transform.SetParentRaw(go.transform);
      }
      return go;
    }

    /// <summary>Fields the serializer does not keep start in the copy as a new instance sets them (lists, queues, state
    /// objects, events), not shared with the original.</summary>
    private static void FreshUnserialized(Component copy)
    {
      Type type = copy.GetType();
      FieldInfo[] serialized = SerializedFields.Of(type);
      object fresh = null;
      foreach (FieldInfo f in FieldsOf(type))
      {
        // Non-serialized value-type and string fields skip this reset and keep the original's
        // values. In Unity's clone, every non-serialized field starts as a new instance sets it.
        if (f.DeclaringType.Assembly == typeof(Object).Assembly || f.FieldType.IsValueType || f.FieldType == typeof(string)
          || typeof(Object).IsAssignableFrom(f.FieldType) || Array.IndexOf(serialized, f) >= 0) continue;
        fresh = fresh ?? Activator.CreateInstance(type, true);
        f.SetValue(copy, f.GetValue(fresh));
      }
    }

    private static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

    internal static FieldInfo[] FieldsOf(Type type)
    {
      lock (_fields)
      {
        if (_fields.TryGetValue(type, out var result)) return result;
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
          list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        result = list.ToArray();
        _fields[type] = result;
        return result;
      }
    }

    private static void RemapFields(Component c, Dictionary<Object, Object> map)
    {
      foreach (FieldInfo f in FieldsOf(c.GetType()))
      {
        if (f.IsInitOnly && !typeof(Object).IsAssignableFrom(f.FieldType) && !f.FieldType.IsArray && !IsList(f.FieldType)) continue;
        object value = f.GetValue(c);
        if (value == null) continue;
        if (value is Object o)
        {
          if (map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
        }
        else if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
        {
          var copy = (Array)arr.Clone();
          for (int i = 0; i < copy.Length; i++)
            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
          f.SetValue(c, copy);
        }
        else if (IsList(value.GetType()))
        {
          var list = (System.Collections.IList)Activator.CreateInstance(value.GetType());
          foreach (object e in (System.Collections.IList)value)
            list.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
          f.SetValue(c, list);
        }
      }
    }

    private static bool IsList(Type t)
    {
      return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    }
  }
}
