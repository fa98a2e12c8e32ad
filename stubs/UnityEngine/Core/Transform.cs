// Stand-in for Unity's UnityEngine.Transform: hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public enum Space
  {
    World,
    Self
  }

  public class Transform : Component, IEnumerable
  {
    private Transform _parent;
    private readonly List<Transform> _children = new List<Transform>();
    private Vector3 _localPosition = Vector3.zero;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    internal List<Transform> Children { get { return _children; } }

    public Transform parent
    {
      get { return _parent; }
      set { SetParent(value, true); }
    }

    public Transform root
    {
      get { Transform t = this; while (t._parent != null) t = t._parent; return t; }
    }

    public int childCount { get { return _children.Count; } }

    public Transform GetChild(int index) { return _children[index]; }

    public IEnumerator GetEnumerator() { return _children.ToArray().GetEnumerator(); }

    public bool hasChanged { get; set; }

    public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; hasChanged = true; } }
    public Quaternion localRotation { get { return _localRotation; } set { _localRotation = Quaternion.Normalize(value); hasChanged = true; } }
    public Vector3 localScale { get { return _localScale; } set { _localScale = value; hasChanged = true; } }
    public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

    public Vector3 position
    {
      get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
      set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
    }

    public Quaternion rotation
    {
      get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
      set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
    }

    public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

    public Vector3 lossyScale
    {
      get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); }
    }

    public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
    public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
    public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }

    public Matrix4x4 localToWorldMatrix
    {
      get
      {
        Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        return _parent == null ? local : _parent.localToWorldMatrix * local;
      }
    }

    public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

    public void SetParent(Transform p) { SetParent(p, true); }

    /// <summary>
    /// SetParent sends no OnTransformParentChanged message, unlike Unity, which sends it to the
    /// object and its children; Engine is only called here when the object's activeInHierarchy
    /// changes.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
      if (p == this) return;
      bool wasActive = gameObject.activeInHierarchy;
      Vector3 pos = position;
      Quaternion rot = rotation;
      Vector3 scale = lossyScale;
      SetParentRaw(p);
      if (worldPositionStays)
      {
        position = pos;
        rotation = rot;
        Vector3 ps = _parent == null ? Vector3.one : _parent.lossyScale;
        _localScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
      }
      bool isActive = gameObject.activeInHierarchy;
      if (wasActive != isActive)
      {
        if (isActive) Engine.OnHierarchyActivated(gameObject); else Engine.OnHierarchyDeactivated(gameObject);
      }
    }

    internal void SetParentRaw(Transform p)
    {
      if (_parent != null) _parent._children.Remove(this);
      _parent = p;
      if (p != null) p._children.Add(this);
      hasChanged = true;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
      this.position = position;
      this.rotation = rotation;
    }

    /// <summary>
    /// A root object always reports 0 here. Unity gives its index among the root objects of its
    /// scene.
    /// </summary>
    public int GetSiblingIndex() { return _parent == null ? 0 : _parent._children.IndexOf(this); }

    public void SetSiblingIndex(int index)
    {
      // A root object is not moved here. Unity reorders the root objects of the scene instead.
      if (_parent == null) return;
      _parent._children.Remove(this);
      _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
    }

    public void SetAsFirstSibling() { SetSiblingIndex(0); }
    public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

    public Transform Find(string n)
    {
      Transform current = this;
      foreach (string part in n.Split('/'))
      {
        if (part.Length == 0) continue;
        Transform next = null;
        foreach (Transform c in current._children)
          if (c.gameObject.name == part) { next = c; break; }
        if (next == null) return null;
        current = next;
      }
      return current;
    }

    public Transform FindChild(string n) { return Find(n); }

    public bool IsChildOf(Transform p)
    {
      for (Transform t = this; t != null; t = t._parent)
        if (t == p) return true;
      return false;
    }

    public void DetachChildren()
    {
      foreach (Transform c in _children.ToArray()) c.SetParent(null, true);
    }

    public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
    public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
    public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
    public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
    public Vector3 TransformDirection(float x, float y, float z) { return TransformDirection(new Vector3(x, y, z)); }
    public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
    public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
    public Vector3 InverseTransformVector(Vector3 v) { return worldToLocalMatrix.MultiplyVector(v); }

    public void Translate(Vector3 translation) { Translate(translation, Space.Self); }

    public void Translate(Vector3 translation, Space relativeTo)
    {
      position += relativeTo == Space.World ? translation : TransformDirection(translation);
    }

    public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z), Space.Self); }
    public void Translate(float x, float y, float z, Space relativeTo) { Translate(new Vector3(x, y, z), relativeTo); }
    public void Translate(Vector3 translation, Transform relativeTo)
    {
      position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;
    }

    public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }

    public void Rotate(Vector3 eulers, Space relativeTo)
    {
      Quaternion q = Quaternion.Euler(eulers);
      if (relativeTo == Space.Self) localRotation = _localRotation * q;
      else rotation = q * rotation;
    }

    public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }
    public void Rotate(float x, float y, float z, Space relativeTo) { Rotate(new Vector3(x, y, z), relativeTo); }

    public void Rotate(Vector3 axis, float angle) { Rotate(axis, angle, Space.Self); }

    public void Rotate(Vector3 axis, float angle, Space relativeTo)
    {
      if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
      else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
      Quaternion q = Quaternion.AngleAxis(angle, axis);
      position = point + q * (position - point);
      rotation = q * rotation;
    }

    public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
    public void LookAt(Transform target, Vector3 worldUp) { LookAt(target.position, worldUp); }
    public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
      Vector3 dir = worldPosition - position;
      if (dir.sqrMagnitude > 1E-10f) rotation = Quaternion.LookRotation(dir, worldUp);
    }

    internal virtual void CopyLocalFrom(Transform other)
    {
      _localPosition = other._localPosition;
      _localRotation = other._localRotation;
      _localScale = other._localScale;
    }

    internal virtual void CopyFrom(Transform other)
    {
      CopyLocalFrom(other);
      _parent = other._parent;
      if (_parent != null) _parent._children[_parent._children.IndexOf(other)] = this;
      _children.AddRange(other._children);
      foreach (Transform c in _children) c._parent = this;
      other._children.Clear();
    }
  }
}
