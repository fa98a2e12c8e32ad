// Stand-in for Unity's UnityEngine.Quaternion: rotations with Unity's conventions
// (left-handed, Euler angles applied Z, then X, then Y).
using System;

namespace UnityEngine
{
  [Serializable]
  public struct Quaternion : IEquatable<Quaternion>
  {
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

    public float this[int index]
    {
      get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } }
      set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } }
    }

    public void Set(float newX, float newY, float newZ, float newW) { x = newX; y = newY; z = newZ; w = newW; }

    public Vector3 eulerAngles
    {
      get { return ToEuler(this); }
      set { this = Euler(value); }
    }

    public Quaternion normalized { get { return Normalize(this); } }

    public static Quaternion Normalize(Quaternion q)
    {
      float m = Mathf.Sqrt(Dot(q, q));
      if (m < Mathf.Epsilon) return identity;
      return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
      axis = axis.normalized;
      float half = angle * Mathf.Deg2Rad * 0.5f;
      float s = Mathf.Sin(half);
      return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
    }

    public void ToAngleAxis(out float angle, out Vector3 axis)
    {
      Quaternion q = Normalize(this);
      angle = 2f * Mathf.Acos(Mathf.Clamp(q.w, -1f, 1f)) * Mathf.Rad2Deg;
      float s = Mathf.Sqrt(1f - q.w * q.w);
      axis = s < 0.0001f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
    }

    public static Quaternion Euler(float x, float y, float z) { return Euler(new Vector3(x, y, z)); }

    public static Quaternion Euler(Vector3 euler)
    {
      Quaternion qx = AngleAxis(euler.x, Vector3.right);
      Quaternion qy = AngleAxis(euler.y, Vector3.up);
      Quaternion qz = AngleAxis(euler.z, Vector3.forward);
      return qy * qx * qz;
    }

    private static Vector3 ToEuler(Quaternion q)
    {
      q = Normalize(q);
      // Rotation matrix elements for Y * X * Z order.
      float sinX = 2f * (q.w * q.x - q.y * q.z);
      float ex, ey, ez;
      if (Mathf.Abs(sinX) >= 0.9999f)
      {
        ex = Mathf.Sign(sinX) * 90f;
        ey = Mathf.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z)) * Mathf.Rad2Deg;
        ez = 0f;
      }
      else
      {
        ex = Mathf.Asin(sinX) * Mathf.Rad2Deg;
        ey = Mathf.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y)) * Mathf.Rad2Deg;
        ez = Mathf.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z)) * Mathf.Rad2Deg;
      }
      return new Vector3(Mathf.Repeat(ex, 360f), Mathf.Repeat(ey, 360f), Mathf.Repeat(ez, 360f));
    }

    public static Quaternion Inverse(Quaternion q)
    {
      float n = Dot(q, q);
      if (n < Mathf.Epsilon) return identity;
      return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
      forward = forward.normalized;
      // A zero forward returns identity silently here; Unity also logs a message that the look
      // rotation viewing vector is zero.
      if (forward.sqrMagnitude < Mathf.Epsilon) return identity;
      Vector3 right = Vector3.Cross(upwards, forward);
      if (right.sqrMagnitude < 1E-10f)
        right = Vector3.Cross(Mathf.Abs(forward.y) < 0.99f ? Vector3.up : Vector3.forward, forward);
      right = right.normalized;
      Vector3 up = Vector3.Cross(forward, right);
      float m00 = right.x, m01 = up.x, m02 = forward.x;
      float m10 = right.y, m11 = up.y, m12 = forward.y;
      float m20 = right.z, m21 = up.z, m22 = forward.z;
      float trace = m00 + m11 + m22;
      Quaternion q;
      if (trace > 0f)
      {
        float s = Mathf.Sqrt(trace + 1f) * 2f;
        q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
      }
      else if (m00 > m11 && m00 > m22)
      {
        float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
        q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
      }
      else if (m11 > m22)
      {
        float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
        q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
      }
      else
      {
        float s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
        q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
      }
      return Normalize(q);
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
      Vector3 a = fromDirection.normalized, b = toDirection.normalized;
      float dot = Vector3.Dot(a, b);
      if (dot > 0.999999f) return identity;
      if (dot < -0.999999f)
      {
        Vector3 axis = Vector3.Cross(Vector3.right, a);
        if (axis.sqrMagnitude < 1E-6f) axis = Vector3.Cross(Vector3.up, a);
        return AngleAxis(180f, axis);
      }
      Vector3 c = Vector3.Cross(a, b);
      return Normalize(new Quaternion(c.x, c.y, c.z, 1f + dot));
    }

    public static float Angle(Quaternion a, Quaternion b)
    {
      // This stub normalizes both inputs first, so non-unit quaternions give the angle between
      // their rotations; Unity's Angle takes the raw dot product, clamped to 1.
      float dot = Mathf.Min(Mathf.Abs(Dot(Normalize(a), Normalize(b))), 1f);
      return dot > 0.999999f ? 0f : Mathf.Acos(dot) * 2f * Mathf.Rad2Deg;
    }

    public static Quaternion Lerp(Quaternion a, Quaternion b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }

    public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
    {
      if (Dot(a, b) < 0f) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
      return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }

    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
      a = Normalize(a); b = Normalize(b);
      float dot = Dot(a, b);
      if (dot < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
      if (dot > 0.9995f) return LerpUnclamped(a, b, t);
      float theta = Mathf.Acos(dot);
      float sin = Mathf.Sin(theta);
      float wa = Mathf.Sin((1f - t) * theta) / sin, wb = Mathf.Sin(t * theta) / sin;
      return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
    }

    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
      float angle = Angle(from, to);
      if (angle == 0f) return to;
      return SlerpUnclamped(from, to, Mathf.Min(1f, maxDegreesDelta / angle));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b)
    {
      return new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
      float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
      float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
      float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
      return new Vector3(
        (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
        (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
        (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
    }

    public static bool operator ==(Quaternion a, Quaternion b) { return Dot(a, b) > 0.999999f; }
    public static bool operator !=(Quaternion a, Quaternion b) { return !(a == b); }

    public override bool Equals(object other) { return other is Quaternion && Equals((Quaternion)other); }
    public bool Equals(Quaternion o) { return x == o.x && y == o.y && z == o.z && w == o.w; }
    public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }
    public override string ToString() { return string.Format("({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w); }
  }
}
