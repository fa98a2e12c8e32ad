// Stand-in for Unity's UnityEngine.Component, Behaviour and MonoBehaviour (coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Component : Object
  {
    private GameObject _gameObject;

    internal bool _awoken;
    internal bool _started;
    internal bool _enabledCalled;

    public GameObject gameObject { get { return _gameObject; } }
    public Transform transform { get { return ReferenceEquals(_gameObject, null) ? null : _gameObject.transform; } }

    public string tag
    {
      get { return _gameObject.tag; }
      set { _gameObject.tag = value; }
    }

    internal void AttachTo(GameObject go)
    {
      _gameObject = go;
      _awoken = false;
      _started = false;
      _enabledCalled = false;
      go.AddComponentInternal(this);
    }

    internal void SetGameObject(GameObject go) { _gameObject = go; }

    public bool CompareTag(string tag) { return _gameObject.tag == tag; }

    public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
    public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }
    public Component GetComponent(string type) { return _gameObject.GetComponent(type); }
    public bool TryGetComponent<T>(out T component) { return _gameObject.TryGetComponent(out component); }
    public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
    public Component[] GetComponents(Type type) { return _gameObject.GetComponents(type); }
    public void GetComponents<T>(List<T> results) { _gameObject.GetComponents(results); }
    public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
    public T GetComponentInChildren<T>(bool includeInactive) { return _gameObject.GetComponentInChildren<T>(includeInactive); }
    public Component GetComponentInChildren(Type t) { return _gameObject.GetComponentInChildren(t); }
    public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(); }
    public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { _gameObject.GetComponentsInChildren(includeInactive, results); }
    public Component[] GetComponentsInChildren(Type t) { return _gameObject.GetComponentsInChildren(t); }
    public Component[] GetComponentsInChildren(Type t, bool includeInactive) { return _gameObject.GetComponentsInChildren(t, includeInactive); }
    public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }
    public Component GetComponentInParent(Type t) { return _gameObject.GetComponentInParent(t); }
    public T[] GetComponentsInParent<T>() { return _gameObject.GetComponentsInParent<T>(); }
    public T[] GetComponentsInParent<T>(bool includeInactive) { return _gameObject.GetComponentsInParent<T>(includeInactive); }

    public void SendMessage(string methodName) { _gameObject.SendMessage(methodName); }
    public void SendMessage(string methodName, object value) { _gameObject.SendMessage(methodName, value); }
    public void SendMessage(string methodName, object value, SendMessageOptions options) { _gameObject.SendMessage(methodName, value, options); }
    public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
    {
      _gameObject.BroadcastMessage(methodName, parameter, options);
    }

    internal override void DestroyNow()
    {
      if (_destroyed) return;
      // Destroying the Transform destroys its whole game object in this stub, whereas Unity
      // refuses to destroy a Transform and logs an error telling you to destroy the game object
      // instead.
      if (this is Transform) { _gameObject.DestroyNow(); return; }
      Engine.DestroyComponent(this);
    }
  }

  public class Behaviour : Component
  {
    private bool _enabled = true;

    public bool enabled
    {
      get { return _enabled; }
      set
      {
        if (_enabled == value) return;
        _enabled = value;
        if (!_destroyed && gameObject != null && gameObject.activeInHierarchy) Engine.OnBehaviourEnabledChanged(this, value);
      }
    }

    public bool isActiveAndEnabled { get { return _enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy; } }
  }

  public class MonoBehaviour : Behaviour
  {
    public bool useGUILayout { get; set; }

    public static void print(object message) { Debug.Log(message); }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
      if (routine == null) throw new NullReferenceException("routine is null");
      return Engine.StartCoroutine(this, routine, null);
    }

    public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

    public Coroutine StartCoroutine(string methodName, object value)
    {
      var routine = (IEnumerator)Engine.InvokeMethod(this, methodName, value);
      return Engine.StartCoroutine(this, routine, methodName);
    }

    public void StopCoroutine(IEnumerator routine) { Engine.StopCoroutine(this, routine); }
    public void StopCoroutine(Coroutine routine) { Engine.StopCoroutine(this, routine); }
    public void StopCoroutine(string methodName) { Engine.StopCoroutine(this, methodName); }
    public void StopAllCoroutines() { Engine.StopAllCoroutines(this); }

    public void Invoke(string methodName, float time) { Engine.Invoke(this, methodName, time, -1f); }
    public void InvokeRepeating(string methodName, float time, float repeatRate) { Engine.Invoke(this, methodName, time, repeatRate); }
    public void CancelInvoke() { Engine.CancelInvoke(this, null); }
    public void CancelInvoke(string methodName) { Engine.CancelInvoke(this, methodName); }
    public bool IsInvoking() { return Engine.IsInvoking(this, null); }
    public bool IsInvoking(string methodName) { return Engine.IsInvoking(this, methodName); }
  }
}
