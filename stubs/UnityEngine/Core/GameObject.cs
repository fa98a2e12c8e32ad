// Stand-in for Unity's UnityEngine.GameObject: components, hierarchy activation and lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public sealed class GameObject : Object
  {
    private readonly List<Component> _components = new List<Component>();
    private bool _activeSelf = true;
    private Transform _transform;

    public int layer;
    public string tag = "Untagged";
    internal SceneManagement.Scene _scene;
    internal bool _inDontDestroyOnLoad;
    internal bool _isAsset;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name) : this(name, false)
    {
      Engine.Register(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
      foreach (Type t in components) AddComponent(t);
    }

    internal GameObject(string name, bool clone)
    {
      this.name = name;
      _transform = new Transform();
      _transform.AttachTo(this);
      _scene = SceneManagement.SceneManager.GetActiveScene();
      if (clone) Engine.Register(this);
    }

    /// <summary>A GameObject that is an asset (a prefab from Resources or a bundle): in no scene, never active
    /// in a hierarchy, so its components don't run until it is instantiated.</summary>
    internal static GameObject CreateAsset(string name)
    {
      return new GameObject(name, false) { _isAsset = true };
    }

    internal List<Component> ComponentsList { get { return _components; } }

    public Transform transform { get { return _transform; } }
    public GameObject gameObject { get { return this; } }
    public SceneManagement.Scene scene { get { return _inDontDestroyOnLoad ? SceneManagement.SceneManager.DontDestroyOnLoadScene : transform.root.gameObject._scene; } }

    public bool activeSelf { get { return _activeSelf; } }

    public bool activeInHierarchy
    {
      get
      {
        if (_destroyed) return false;
        for (Transform t = _transform; t != null; t = t.parent)
          if (!t.gameObject._activeSelf || t.gameObject._isAsset) return false;
        return true;
      }
    }

    public bool isStatic { get; set; }

    public void SetActive(bool value)
    {
      if (_activeSelf == value || _destroyed) return;
      bool parentActive = _transform.parent == null || _transform.parent.gameObject.activeInHierarchy;
      _activeSelf = value;
      if (!parentActive) return;
      if (value) Engine.OnHierarchyActivated(this); else Engine.OnHierarchyDeactivated(this);
    }

    public bool CompareTag(string tag) { return this.tag == tag; }

    internal void AddComponentInternal(Component c) { _components.Add(c); }
    internal void RemoveComponentInternal(Component c) { _components.Remove(c); }

    public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

    public Component AddComponent(Type componentType)
    {
      foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
      {
        foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
          if (t != null && GetComponent(t) == null) AddComponent(t);
      }
      if (componentType == typeof(Transform) || componentType == typeof(RectTransform))
      {
        if (componentType == typeof(RectTransform) && !(_transform is RectTransform)) ReplaceTransform(new RectTransform());
        return _transform;
      }
      var c = (Component)Activator.CreateInstance(componentType, true);
      c.AttachTo(this);
      Engine.OnComponentAdded(c);
      return c;
    }

    internal void ReplaceTransform(Transform t)
    {
      Transform old = _transform;
      t.CopyFrom(old);
      _components[_components.IndexOf(old)] = t;
      t.SetGameObject(this);
      _transform = t;
      old._destroyed = true;
    }

    public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

    public Component GetComponent(Type type)
    {
      foreach (Component c in _components)
        if (c && type.IsInstanceOfType(c)) return c;
      return null;
    }

    public Component GetComponent(string type)
    {
      foreach (Component c in _components)
        if (c && c.GetType().Name == type) return c;
      return null;
    }

    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

    public T[] GetComponents<T>() { return _components.Where(c => c && c is T).Cast<T>().ToArray(); }

    public Component[] GetComponents(Type type) { return _components.Where(c => c && type.IsInstanceOfType(c)).ToArray(); }

    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

    public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

    public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

    public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

    public Component GetComponentInChildren(Type type, bool includeInactive)
    {
      return GetComponentsInChildren(type, includeInactive).FirstOrDefault();
    }

    public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
      return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
    }

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
    {
      results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive));
    }

    public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }

    public Component[] GetComponentsInChildren(Type type, bool includeInactive)
    {
      var result = new List<Component>();
      Collect(this, type, includeInactive, result);
      return result.ToArray();
    }

    private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> result)
    {
      if (!includeInactive && !go.activeInHierarchy) return;
      foreach (Component c in go._components)
        if (c && type.IsInstanceOfType(c)) result.Add(c);
      foreach (Transform child in go.transform.Children)
        Collect(child.gameObject, type, includeInactive, result);
    }

    public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

    public Component GetComponentInParent(Type type)
    {
      for (Transform t = _transform; t != null; t = t.parent)
      {
        if (!t.gameObject.activeInHierarchy) continue;
        Component c = t.gameObject.GetComponent(type);
        if (c != null) return c;
      }
      return null;
    }

    public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

    public T[] GetComponentsInParent<T>(bool includeInactive)
    {
      var result = new List<T>();
      for (Transform t = _transform; t != null; t = t.parent)
        if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.GetComponents<T>());
      return result.ToArray();
    }

    public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
    public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
    public void SendMessage(string methodName, object value, SendMessageOptions options)
    {
      // The options argument is never read, so RequireReceiver and DontRequireReceiver behave the
      // same here. Unity logs an error under RequireReceiver when no component has the method.
      foreach (Component c in _components.ToArray()) Engine.SendMessageTo(c, methodName, value);
    }

    public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
    {
      // As with SendMessage, options is never read here, so no missing-receiver error is raised.
      foreach (Component c in GetComponentsInChildren<Component>(false)) Engine.SendMessageTo(c, methodName, parameter);
    }

    public static GameObject Find(string name)
    {
      if (name.Contains("/"))
      {
        string[] parts = name.TrimStart('/').Split('/');
        foreach (GameObject root in Engine.AllGameObjects().Where(g => g.transform.parent == null && g.activeInHierarchy && g.name == parts[0]))
        {
          Transform t = root.transform.Find(string.Join("/", parts.Skip(1)));
          if (parts.Length == 1) return root;
          if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
        }
        return null;
      }
      return Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }

    public static GameObject FindGameObjectWithTag(string tag)
    {
      // No list of defined tags is checked, so an undefined tag gives null here (and an empty
      // array in FindGameObjectsWithTag), unlike Unity, which throws a UnityException.
      return Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
    }

    public static GameObject[] FindGameObjectsWithTag(string tag)
    {
      return Engine.AllGameObjects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }

    internal void MarkDontDestroyOnLoad() { _inDontDestroyOnLoad = true; }

    internal void CopyStateFrom(GameObject source)
    {
      _activeSelf = source._activeSelf;
      layer = source.layer;
      tag = source.tag;
      hideFlags = source.hideFlags;
    }

    /// <summary>Runs Awake/OnEnable on a freshly cloned hierarchy, as Instantiate does.</summary>
    internal void ActivateCloned()
    {
      Engine.OnCloned(this);
    }

    internal override void DestroyNow()
    {
      if (_destroyed) return;
      Engine.DestroyGameObject(this);
    }

    internal void MarkDestroyed() { _destroyed = true; }
  }

  public enum SendMessageOptions
  {
    RequireReceiver,
    DontRequireReceiver
  }

  public enum PrimitiveType
  {
    Sphere,
    Capsule,
    Cylinder,
    Cube,
    Plane,
    Quad
  }
}
