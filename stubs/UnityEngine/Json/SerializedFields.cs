// Which fields Unity's serializer would keep (shared by the JsonUtility stand-in and Engine.AssignPlaceholders).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  /// <summary>
  /// Lists and caches, per type, the fields that the JSON reader and writer walk, and decides which
  /// field types count as serializable.
  /// </summary>
  internal static class SerializedFields
  {
    private static readonly Dictionary<Type, FieldInfo[]> _cache = new Dictionary<Type, FieldInfo[]>();

    // The stand-in's own bases hold engine state, not serialized data.
    private static readonly HashSet<Type> _engineBases = new HashSet<Type>
    {
      typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject)
    };

    /// <summary>Public or [SerializeField] instance fields, not [NonSerialized], const or readonly; base classes first.</summary>
    public static FieldInfo[] Of(Type type)
    {
      lock (_cache)
      {
        if (_cache.TryGetValue(type, out FieldInfo[] fields)) return fields;
        var chain = new List<Type>();
        for (Type t = type; t != null && t != typeof(object) && !_engineBases.Contains(t); t = t.BaseType) chain.Insert(0, t);
        fields = chain
          .SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          .Where(f => !f.IsInitOnly && !f.IsNotSerialized
            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
            && IsSerializableType(f.FieldType))
          .ToArray();
        _cache[type] = fields;
        return fields;
      }
    }

    /// <summary>As Unity's serializer leaves a data asset: null strings, arrays, lists and [Serializable] class fields
    /// become "", empty ones and new instances (a few levels deep).</summary>
    public static void FillNulls(object target, int depth = 0)
    {
      foreach (FieldInfo f in Of(target.GetType()))
      {
        Type t = f.FieldType;
        if (f.GetValue(target) != null || typeof(Object).IsAssignableFrom(t)) continue;
        if (t == typeof(string)) f.SetValue(target, "");
        else if (t.IsArray) f.SetValue(target, Array.CreateInstance(t.GetElementType(), 0));
        else if (IsList(t)) f.SetValue(target, Activator.CreateInstance(t));
        else if (!t.IsValueType && depth < 3 && t.GetConstructor(Type.EmptyTypes) != null)
        {
          object value = Activator.CreateInstance(t);
          FillNulls(value, depth + 1);
          f.SetValue(target, value);
        }
      }
    }

    public static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

    public static Type ElementType(Type t) { return t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null; }

    public static bool IsSerializableType(Type t)
    {
      if (t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface) return false;
      if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
      if (typeof(Object).IsAssignableFrom(t)) return true;
      Type element = ElementType(t);
      // Element types are checked recursively, so a List<List<int>> or an int[][] counts as
      // serializable here, whereas Unity's serializer skips nested arrays and lists.
      if (element != null) return t.IsArray ? t.GetArrayRank() == 1 && IsSerializableType(element) : IsSerializableType(element);
      if (t.IsGenericType && !t.IsDefined(typeof(SerializableAttribute), false)) return false;
      if (t.Assembly == typeof(Object).Assembly) return t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false);
      return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract;
    }
  }
}
