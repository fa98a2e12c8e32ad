// Stand-in for Unity's UnityEngine.Physics: no solver. Raycasts and overlaps test the enabled colliders'
// shapes (boxes, spheres, capsules as their bounds); trigger enter/exit messages follow overlaps each fixed step.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
  public enum QueryTriggerInteraction
  {
    UseGlobal,
    Ignore,
    Collide
  }

  public static class Physics
  {
    public const int DefaultRaycastLayers = ~(1 << 2);
    public const int AllLayers = -1;
    public const int IgnoreRaycastLayer = 1 << 2;

    public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    public static bool queriesHitTriggers = true;

    private static readonly HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();

    private static IEnumerable<Collider> Active(int layerMask, QueryTriggerInteraction triggers)
    {
      bool hitTriggers = triggers == QueryTriggerInteraction.Collide || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
      foreach (GameObject go in Engine.AllGameObjects())
      foreach (Collider c in go.GetComponents<Collider>())
      {
        if (!c || !c.enabled || !c.gameObject.activeInHierarchy) continue;
        if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
        if (c.isTrigger && !hitTriggers) continue;
        yield return c;
      }
    }

    public static bool Raycast(Ray ray) { return Raycast(ray.origin, ray.direction, out _, Mathf.Infinity, DefaultRaycastLayers); }
    public static bool Raycast(Ray ray, float maxDistance) { return Raycast(ray.origin, ray.direction, out _, maxDistance, DefaultRaycastLayers); }
    public static bool Raycast(Ray ray, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask); }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray.origin, ray.direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers); }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, DefaultRaycastLayers); }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask); }
    public static bool Raycast(Vector3 origin, Vector3 direction) { return Raycast(origin, direction, out _, Mathf.Infinity, DefaultRaycastLayers); }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return Raycast(origin, direction, out _, maxDistance, DefaultRaycastLayers); }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return Raycast(origin, direction, out _, maxDistance, layerMask); }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Raycast(origin, direction, out hitInfo, Mathf.Infinity, DefaultRaycastLayers); }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers); }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
      QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
      hitInfo = default(RaycastHit);
      bool found = false;
      var ray = new Ray(origin, direction);
      foreach (Collider c in Active(layerMask, queryTriggerInteraction))
      {
        if (c.Raycast(ray, out RaycastHit h, maxDistance) && (!found || h.distance < hitInfo.distance))
        {
          hitInfo = h;
          found = true;
        }
      }
      return found;
    }

    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
    {
      var hits = new List<RaycastHit>();
      foreach (Collider c in Active(layerMask, QueryTriggerInteraction.UseGlobal))
        if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
      return hits.ToArray();
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers)
    {
      return Raycast(start, end - start, out _, (end - start).magnitude, layerMask);
    }

    /// <summary>The colliders whose bounds reach into the sphere.</summary>
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
      QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
      // The sphere is tested against each collider's world axis-aligned box, not its real shape as
      // in Unity, so objects near box corners can count as overlapping.
      return Active(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers)
    {
      return OverlapSphere(position, radius, layerMask).Length > 0;
    }

    /// <summary>The smallest axis-aligned move that separates the two colliders' bounds at the given poses.</summary>
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
      Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
      direction = Vector3.zero;
      distance = 0f;
      Bounds a = colliderA.BoundsAt(positionA, rotationA);
      Bounds b = colliderB.BoundsAt(positionB, rotationB);
      if (!a.Intersects(b)) return false;
      float best = float.MaxValue;
      for (int axis = 0; axis < 3; axis++)
      {
        float pushPositive = b.max[axis] - a.min[axis];
        float pushNegative = a.max[axis] - b.min[axis];
        if (pushPositive < best) { best = pushPositive; direction = Vector3.zero; direction[axis] = 1f; }
        if (pushNegative < best) { best = pushNegative; direction = Vector3.zero; direction[axis] = -1f; }
      }
      distance = best;
      // Bounds that only touch, with zero overlap, give false. The push is always along one world
      // axis, measured on the axis-aligned boxes, while Unity computes the direction from the real
      // shapes and it can point any way.
      return best > 0f;
    }

    /// <summary>
    /// The body is empty, so the pair is not excluded: Simulate still sends trigger messages
    /// between them, while Unity stops the pair from interacting.
    /// </summary>
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) { }
    /// <summary>
    /// The body is empty, so layer pairs are never excluded and Simulate ignores the collision
    /// matrix that Unity applies.
    /// </summary>
    public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }

    internal static void Reset() { _touching.Clear(); }

    /// <summary>Called by the engine loop once per fixed step: sends OnTriggerEnter/Stay/Exit for trigger
    /// overlaps where one side has a Rigidbody, as Unity does.</summary>
    internal static void Simulate(float step)
    {
      // Only pairs with at least one trigger get messages, and overlap is judged on world
      // axis-aligned boxes. No OnCollision messages come from here, since there is no solver,
      // unlike Unity.
      List<Collider> all = Active(AllLayers, QueryTriggerInteraction.Collide).ToList();
      var now = new HashSet<(Collider, Collider)>();
      for (int i = 0; i < all.Count; i++)
        for (int j = i + 1; j < all.Count; j++)
        {
          Collider a = all[i], b = all[j];
          if (!a.isTrigger && !b.isTrigger) continue;
          if (a.attachedRigidbody == null && b.attachedRigidbody == null) continue;
          if (a.attachedRigidbody != null && a.attachedRigidbody == b.attachedRigidbody) continue;
          // Each pair is stored with the lower instance id first, so the same two colliders map to
          // one key whichever index order finds them.
          if (a.bounds.Intersects(b.bounds)) now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
        }
      foreach (var pair in now)
      {
        string message = _touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
        Send(pair, message);
      }
      foreach (var pair in _touching.ToArray())
        if (!now.Contains(pair) && pair.Item1 && pair.Item2) Send(pair, "OnTriggerExit");
      _touching.Clear();
      _touching.UnionWith(now);
    }

    private static void Send((Collider, Collider) pair, string message)
    {
      SendTo(pair.Item1, message, pair.Item2);
      // The first handler may destroy either object, so the second collider only hears the message
      // if both survive.
      if (pair.Item1 && pair.Item2) SendTo(pair.Item2, message, pair.Item1);
    }

    /// <summary>As Unity's: to the collider's object and to its body's object (a body with child colliders hears them).</summary>
    private static void SendTo(Collider collider, string message, Collider other)
    {
      Rigidbody body = collider.attachedRigidbody;
      Engine.SendPhysicsMessage(collider.gameObject, message, other);
      if (body != null && body.gameObject != collider.gameObject && body && other) Engine.SendPhysicsMessage(body.gameObject, message, other);
    }
  }

  public struct Ray
  {
    private Vector3 _origin;
    private Vector3 _direction;

    public Ray(Vector3 origin, Vector3 direction)
    {
      _origin = origin;
      _direction = direction.normalized;
    }

    public Vector3 origin { get { return _origin; } set { _origin = value; } }
    public Vector3 direction { get { return _direction; } set { _direction = value.normalized; } }
    public Vector3 GetPoint(float distance) { return _origin + _direction * distance; }
    public override string ToString() { return "Origin: " + _origin + ", Dir: " + _direction; }
  }

  public struct RaycastHit
  {
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    // As Unity's: the transform of the body the collider belongs to, else the collider's.
    public Transform transform { get { return rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null; } }
    public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
  }

  public struct ContactPoint
  {
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
    public Collider thisCollider { get; internal set; }
    public Collider otherCollider { get; internal set; }
    public float separation { get; internal set; }
  }

  /// <summary>What OnCollision* receives; Engine.SendPhysicsMessage callers build it.</summary>
  public class Collision
  {
    public Collision() { }

    public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
    {
      this.collider = collider;
      this.relativeVelocity = relativeVelocity;
      this.contacts = contacts;
    }

    public Collider collider { get; private set; }
    public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
    public Transform transform { get { return collider != null ? collider.transform : null; } }
    public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    public Vector3 relativeVelocity { get; private set; }
    public ContactPoint[] contacts { get; private set; } = new ContactPoint[0];
    public Vector3 impulse { get; set; }
  }

  public struct Bounds
  {
    private Vector3 _center;
    private Vector3 _extents;

    public Bounds(Vector3 center, Vector3 size)
    {
      _center = center;
      _extents = size * 0.5f;
    }

    public Vector3 center { get { return _center; } set { _center = value; } }
    public Vector3 size { get { return _extents * 2f; } set { _extents = value * 0.5f; } }
    public Vector3 extents { get { return _extents; } set { _extents = value; } }
    public Vector3 min { get { return _center - _extents; } set { SetMinMax(value, max); } }
    public Vector3 max { get { return _center + _extents; } set { SetMinMax(min, value); } }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
      _extents = (max - min) * 0.5f;
      _center = min + _extents;
    }

    public void Encapsulate(Vector3 point) { SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point)); }

    public void Encapsulate(Bounds bounds)
    {
      Encapsulate(bounds.min);
      Encapsulate(bounds.max);
    }

    public void Expand(float amount) { _extents += new Vector3(amount, amount, amount) * 0.5f; }
    public void Expand(Vector3 amount) { _extents += amount * 0.5f; }

    public bool Contains(Vector3 p)
    {
      Vector3 lo = min, hi = max;
      return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
    }

    public bool Intersects(Bounds b)
    {
      return min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    }

    public Vector3 ClosestPoint(Vector3 p) { return Vector3.Max(min, Vector3.Min(max, p)); }

    public float SqrDistance(Vector3 p) { return (ClosestPoint(p) - p).sqrMagnitude; }

    public bool IntersectRay(Ray ray) { return IntersectRay(ray, out _); }

    /// <summary>Slab test; distance is where the ray enters (0 when it starts inside).</summary>
    public bool IntersectRay(Ray ray, out float distance)
    {
      distance = 0f;
      float tMin = 0f, tMax = float.MaxValue;
      Vector3 lo = min, hi = max;
      for (int i = 0; i < 3; i++)
      {
        float o = ray.origin[i], d = ray.direction[i];
        if (Mathf.Abs(d) < 1e-8f)
        {
          if (o < lo[i] || o > hi[i]) return false;
          continue;
        }
        float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
        if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
        tMin = Mathf.Max(tMin, t1);
        tMax = Mathf.Min(tMax, t2);
        if (tMin > tMax) return false;
      }
      distance = tMin;
      return true;
    }

    public override string ToString() { return "Center: " + _center + ", Extents: " + _extents; }
  }

  public struct LayerMask
  {
    private static readonly string[] _names = new string[32];
    private int _mask;

    static LayerMask()
    {
      _names[0] = "Default"; _names[1] = "TransparentFX"; _names[2] = "Ignore Raycast"; _names[4] = "Water"; _names[5] = "UI";
    }

    public int value { get { return _mask; } set { _mask = value; } }

    public static implicit operator int(LayerMask mask) { return mask._mask; }
    public static implicit operator LayerMask(int intVal) { return new LayerMask { _mask = intVal }; }

    /// <summary>Built-in layers keep Unity's numbers; the project's own layer names (the editor's table isn't
    /// here) get the free user layers 8-31 in the order they are first asked for, so names and masks agree.</summary>
    public static int NameToLayer(string layerName)
    {
      lock (_names)
      {
        int free = -1;
        for (int i = 0; i < 32; i++)
        {
          if (_names[i] == layerName) return i;
          if (free < 0 && i >= 8 && _names[i] == null) free = i;
        }
        // Unity returns -1 for a name missing from its table; here a new non-empty name takes the
        // next free slot from 8 up, so the first unknown name gets 8. The result is -1 only when
        // slots 8 to 31 are all taken.
        if (free >= 0 && !string.IsNullOrEmpty(layerName)) _names[free] = layerName;
        return free;
      }
    }

    public static string LayerToName(int layer)
    {
      lock (_names) return layer >= 0 && layer < 32 ? _names[layer] ?? "" : "";
    }

    public static int GetMask(params string[] layerNames)
    {
      int mask = 0;
      foreach (string n in layerNames)
      {
        int layer = NameToLayer(n);
        if (layer >= 0) mask |= 1 << layer;
      }
      return mask;
    }
  }
}
