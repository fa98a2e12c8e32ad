// Part of the engine stand-in: what a loaded scene gives a component whose serialized references weren't wired
// (there are no scene files outside the editor): blank child objects for GameObject/Component fields.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public static partial class Engine
  {
    /// <summary>For each serialized field (public or [SerializeField]) of the component that is null: a GameObject or
    /// concrete Component field gets the child object named after the field (a scene file's, or a new one with a
    /// RectTransform for UI) holding that component, unless an object above the component's holds one (a reference
    /// back up the hierarchy, as a scene wires a window to its HUD); arrays and lists get empty ones; [Serializable]
    /// class fields get new instances and strings "",
    /// as Unity's deserializer leaves no nulls. Placeholders are filled the same way, a few levels deep.</summary>
    public static void AssignPlaceholders(Component component)
    {
      AssignPlaceholders(component, 0);
    }

    private const int MaxPlaceholderDepth = 3;

    private static void AssignPlaceholders(Component component, int depth)
    {
      if (component == null) return;
      foreach (FieldInfo f in SerializedFields.Of(component.GetType()))
      {
        object value = f.GetValue(component);
        if (value is Object o ? !ReferenceEquals(o, null) : value != null) continue;
        object filled = Placeholder(component, f);
        if (filled == null) continue;
        f.SetValue(component, filled);
        if (depth < MaxPlaceholderDepth && filled is Component placeholder && !(placeholder is Transform))
          AssignPlaceholders(placeholder, depth + 1);
      }
    }

    /// <summary>AssignPlaceholders for every component in the hierarchy (also inactive ones).</summary>
    public static void AssignPlaceholders(GameObject root)
    {
      if (root == null) return;
      foreach (Component c in root.GetComponentsInChildren<Component>(true).ToArray())
        if (!(c is Transform)) AssignPlaceholders(c);
    }

    private static object Placeholder(Component owner, FieldInfo f)
    {
      Type type = f.FieldType;
      if (type == typeof(string)) return "";
      if (typeof(Component).IsAssignableFrom(type))
        for (Transform t = owner.transform.parent; t != null; t = t.parent)
          if (t.gameObject.GetComponent(type) is Component above) return above;
      if (type == typeof(GameObject) || (typeof(Component).IsAssignableFrom(type) && !type.IsAbstract))
      {
        Transform wired = owner.transform.Find(f.Name);
        if (wired != null) return type == typeof(GameObject) ? (object)wired.gameObject : wired.GetComponent(type) ?? wired.gameObject.AddComponent(type);
        var go = new GameObject(f.Name);
        if (NeedsRectTransform(owner, type)) go.AddComponent<RectTransform>();
        go.transform.SetParent(owner.transform, false);
        if (type == typeof(GameObject)) return go;
        return go.GetComponent(type) ?? go.AddComponent(type);
      }
      if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
      if (SerializedFields.IsList(type)) return (IList)Activator.CreateInstance(type);
      if (!typeof(Object).IsAssignableFrom(type) && !type.IsValueType && type.GetConstructor(Type.EmptyTypes) != null)
        return Activator.CreateInstance(type);
      return null;
    }

    private static bool NeedsRectTransform(Component owner, Type type)
    {
      if (owner.transform is RectTransform || type == typeof(RectTransform)) return true;
      string ns = type.Namespace ?? "";
      if (ns == "UnityEngine.UI" || ns == "UnityEngine.EventSystems") return true;
      for (Type t = type; t != null; t = t.BaseType)
        foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), false))
          if (r.m_Type0 == typeof(RectTransform) || r.m_Type1 == typeof(RectTransform) || r.m_Type2 == typeof(RectTransform)) return true;
      return false;
    }
  }
}
