// Stand-in for Unity's Rigidbody and colliders: bodies keep their values (forces change velocity; MovePosition and
// MoveRotation move the transform); colliders have real shapes for raycasts and overlaps.
namespace UnityEngine
{
  public enum ForceMode
  {
    Force = 0,
    Acceleration = 5,
    Impulse = 1,
    VelocityChange = 2
  }

  [System.Flags]
  public enum RigidbodyConstraints
  {
    None = 0,
    FreezePositionX = 2,
    FreezePositionY = 4,
    FreezePositionZ = 8,
    FreezeRotationX = 16,
    FreezeRotationY = 32,
    FreezeRotationZ = 64,
    FreezePosition = 14,
    FreezeRotation = 112,
    FreezeAll = 126
  }

  public enum RigidbodyInterpolation
  {
    None,
    Interpolate,
    Extrapolate
  }

  public enum CollisionDetectionMode
  {
    Discrete,
    Continuous,
    ContinuousDynamic,
    ContinuousSpeculative
  }

  public class Rigidbody : Component
  {
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;
    public bool freezeRotation { get; set; }
    public float maxAngularVelocity { get; set; } = 7f;
    public RigidbodyConstraints constraints { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

    public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

    /// <summary>
    /// The transform moves at once; Unity's MovePosition and MoveRotation take effect during the
    /// next physics step.
    /// </summary>
    public void MovePosition(Vector3 position) { transform.position = position; }
    public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

    public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
    public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z), ForceMode.Force); }

    public void AddForce(Vector3 force, ForceMode mode)
    {
      if (isKinematic) return;
      // The velocity changes here at the moment of the call, and gravity and drag are never
      // applied; Unity gathers forces and applies them in the next simulation step.
      velocity += VelocityChange(force, mode);
    }

    public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) { AddForce(transform.TransformDirection(force), mode); }

    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
      if (isKinematic) return;
      angularVelocity += VelocityChange(torque, mode);
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }

    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
    {
      if (isKinematic) return;
      velocity += VelocityChange(force, mode);
      // The torque goes straight into angular velocity through the same mass-based scaling, with
      // no inertia tensor as Unity's body uses.
      angularVelocity += VelocityChange(Vector3.Cross(position - worldCenterOfMass, force), mode);
    }

    /// <summary>A push away from the explosion, weaker with distance, none beyond the radius.</summary>
    public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
    {
      if (isKinematic) return;
      Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
      Vector3 dir = worldCenterOfMass - from;
      float distance = dir.magnitude;
      if (explosionRadius > 0f && distance > explosionRadius) return;
      float falloff = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
      Vector3 normal = distance > 1e-6f ? dir / distance : Vector3.up;
      velocity += VelocityChange(normal * explosionForce * falloff, mode);
    }

    private Vector3 VelocityChange(Vector3 f, ForceMode mode)
    {
      switch (mode)
      {
        case ForceMode.Impulse: return f / Mathf.Max(mass, 1e-6f);
        case ForceMode.VelocityChange: return f;
        case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
        default: return f * Time.fixedDeltaTime / Mathf.Max(mass, 1e-6f);
      }
    }

    public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
    /// <summary>
    /// The body here is empty, so this does nothing; Unity wakes a sleeping body. IsSleeping here
    /// only checks whether both velocities are zero.
    /// </summary>
    public void WakeUp() { }
    public bool IsSleeping() { return velocity == Vector3.zero && angularVelocity == Vector3.zero; }
  }

  public class PhysicMaterial : Object
  {
    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public float bounciness { get; set; }
  }

  public class Collider : Component
  {
    private bool _enabled = true;
    [SerializeField] private bool m_IsTrigger;

    public bool enabled { get { return _enabled; } set { _enabled = value; } }
    public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
    public PhysicMaterial sharedMaterial { get; set; }
    public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }
    public float contactOffset { get; set; } = 0.01f;
    public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

    /// <summary>The world-space axis-aligned bounds of the shape.</summary>
    public Bounds bounds { get { return BoundsAt(transform.position, transform.rotation); } }

    internal Bounds BoundsAt(Vector3 position, Quaternion rotation)
    {
      Vector3 scale = transform.lossyScale;
      Vector3 c = LocalCenter, e = LocalExtents;
      var b = new Bounds(position + rotation * Vector3.Scale(c, scale), Vector3.zero);
      // The box is built from the rotated corners of the local box, so a rotated sphere or capsule
      // gets a larger box than Unity's tight bounds.
      for (int i = 0; i < 8; i++)
      {
        var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
        b.Encapsulate(position + rotation * Vector3.Scale(c + corner, scale));
      }
      return b;
    }

    internal virtual Vector3 LocalCenter { get { return Vector3.zero; } }
    internal virtual Vector3 LocalExtents { get { return new Vector3(0.5f, 0.5f, 0.5f); } }

    /// <summary>Ray against the shape: an oriented box (spheres use their exact test).</summary>
    public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
      // Capsules and mesh colliders are hit-tested here as their local box, not as their true
      // shape as in Unity.
      hitInfo = default(RaycastHit);
      Matrix4x4 toLocal = transform.worldToLocalMatrix;
      Vector3 o = toLocal.MultiplyPoint3x4(ray.origin) - LocalCenter;
      Vector3 d = toLocal.MultiplyVector(ray.direction);
      var box = new Bounds(Vector3.zero, LocalExtents * 2f);
      // As Unity's: a ray that starts inside the shape doesn't hit it.
      if (box.Contains(o) || !box.IntersectRay(new Ray(o, d), out float localT)) return false;
      Vector3 localPoint = o + d.normalized * localT;
      Vector3 world = transform.TransformPoint(localPoint + LocalCenter);
      float distance = Vector3.Distance(ray.origin, world);
      if (distance > maxDistance) return false;
      Vector3 n = Vector3.zero;
      float best = -1f;
      for (int i = 0; i < 3; i++)
      {
        float e = LocalExtents[i];
        float r = e > 0f ? Mathf.Abs(localPoint[i]) / e : 0f;
        if (r > best) { best = r; n = Vector3.zero; n[i] = Mathf.Sign(localPoint[i]); }
      }
      hitInfo = new RaycastHit { point = world, normal = transform.TransformDirection(n).normalized, distance = distance, collider = this };
      return true;
    }

    /// <summary>
    /// The closest point is taken on the world axis-aligned bounds; Unity's ClosestPoint uses the
    /// collider's real shape.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
    public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
  }

  public class BoxCollider : Collider
  {
    [SerializeField] private Vector3 m_Center;
    [SerializeField] private Vector3 m_Size = Vector3.one;

    public Vector3 center { get { return m_Center; } set { m_Center = value; } }
    public Vector3 size { get { return m_Size; } set { m_Size = value; } }
    internal override Vector3 LocalCenter { get { return center; } }
    internal override Vector3 LocalExtents { get { return size * 0.5f; } }
  }

  public class SphereCollider : Collider
  {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Vector3 LocalCenter { get { return center; } }
    internal override Vector3 LocalExtents { get { return new Vector3(radius, radius, radius); } }

    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
      hitInfo = default(RaycastHit);
      Vector3 s = transform.lossyScale;
      float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
      Vector3 c = transform.TransformPoint(center);
      Vector3 oc = ray.origin - c;
      float b = Vector3.Dot(oc, ray.direction);
      float disc = b * b - (oc.sqrMagnitude - r * r);
      if (disc < 0f) return false;
      float t = -b - Mathf.Sqrt(disc);
      // A ray that starts inside the sphere hits here at distance 0, unlike the box test above and
      // unlike Unity, where it misses.
      if (t < 0f) t = 0f;
      if (t > maxDistance || -b + Mathf.Sqrt(disc) < 0f) return false;
      Vector3 p = ray.GetPoint(t);
      hitInfo = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
      return true;
    }
  }

  public class CapsuleCollider : Collider
  {
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Vector3 LocalCenter { get { return center; } }

    internal override Vector3 LocalExtents
    {
      get
      {
        var e = new Vector3(radius, radius, radius);
        e[direction] = Mathf.Max(radius, height * 0.5f);
        return e;
      }
    }
  }

  public class MeshCollider : Collider
  {
    public Mesh sharedMesh { get; set; }
    public bool convex { get; set; }
    internal override Vector3 LocalCenter { get { return sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero; } }
    internal override Vector3 LocalExtents { get { return sharedMesh != null ? sharedMesh.bounds.extents : Vector3.zero; } }
  }
}
