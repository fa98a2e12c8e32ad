// Stand-in for Unity's UnityEngine.Matrix4x4 (column-vector convention, as Unity).
using System;

namespace UnityEngine
{
  [Serializable]
  public struct Matrix4x4
  {
    public float m00, m10, m20, m30;
    public float m01, m11, m21, m31;
    public float m02, m12, m22, m32;
    public float m03, m13, m23, m33;

    public float this[int row, int column]
    {
      get { return this[row + column * 4]; }
      set { this[row + column * 4] = value; }
    }

    public float this[int index]
    {
      get
      {
        switch (index)
        {
          case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
          case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
          case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
          case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
      set
      {
        switch (index)
        {
          case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
          case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
          case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
          case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
          default: throw new IndexOutOfRangeException("Invalid matrix index!");
        }
      }
    }

    public static Matrix4x4 identity
    {
      get { var m = new Matrix4x4(); m.m00 = m.m11 = m.m22 = m.m33 = 1f; return m; }
    }

    public static Matrix4x4 zero { get { return new Matrix4x4(); } }

    public Vector4 GetColumn(int i) { return new Vector4(this[0, i], this[1, i], this[2, i], this[3, i]); }
    public Vector4 GetRow(int i) { return new Vector4(this[i, 0], this[i, 1], this[i, 2], this[i, 3]); }
    public void SetColumn(int i, Vector4 v) { this[0, i] = v.x; this[1, i] = v.y; this[2, i] = v.z; this[3, i] = v.w; }
    public void SetRow(int i, Vector4 v) { this[i, 0] = v.x; this[i, 1] = v.y; this[i, 2] = v.z; this[i, 3] = v.w; }

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
      Vector3 x = q * new Vector3(s.x, 0f, 0f), y = q * new Vector3(0f, s.y, 0f), z = q * new Vector3(0f, 0f, s.z);
      var m = new Matrix4x4();
      m.m00 = x.x; m.m10 = x.y; m.m20 = x.z;
      m.m01 = y.x; m.m11 = y.y; m.m21 = y.z;
      m.m02 = z.x; m.m12 = z.y; m.m22 = z.z;
      m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
      m.m33 = 1f;
      return m;
    }

    public static Matrix4x4 Translate(Vector3 v) { return TRS(v, Quaternion.identity, Vector3.one); }
    public static Matrix4x4 Rotate(Quaternion q) { return TRS(Vector3.zero, q, Vector3.one); }
    public static Matrix4x4 Scale(Vector3 v) { return TRS(Vector3.zero, Quaternion.identity, v); }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
      var r = new Matrix4x4();
      for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++)
          r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
      return r;
    }

    public static Vector4 operator *(Matrix4x4 a, Vector4 v)
    {
      return new Vector4(
        a.m00 * v.x + a.m01 * v.y + a.m02 * v.z + a.m03 * v.w,
        a.m10 * v.x + a.m11 * v.y + a.m12 * v.z + a.m13 * v.w,
        a.m20 * v.x + a.m21 * v.y + a.m22 * v.z + a.m23 * v.w,
        a.m30 * v.x + a.m31 * v.y + a.m32 * v.z + a.m33 * v.w);
    }

    public Vector3 MultiplyPoint(Vector3 p)
    {
      Vector4 r = this * new Vector4(p.x, p.y, p.z, 1f);
      // A w of zero is replaced by 1 in this stub, so such a point comes back undivided; Unity's
      // MultiplyPoint divides by w with no such check.
      float w = r.w != 0f ? r.w : 1f;
      return new Vector3(r.x / w, r.y / w, r.z / w);
    }

    public Vector3 MultiplyPoint3x4(Vector3 p)
    {
      return new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }

    public Vector3 MultiplyVector(Vector3 v)
    {
      return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    }

    public Matrix4x4 transpose
    {
      get { var r = new Matrix4x4(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i]; return r; }
    }

    public Matrix4x4 inverse
    {
      get
      {
        var a = new float[4, 8];
        for (int i = 0; i < 4; i++)
        {
          for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
          a[i, i + 4] = 1f;
        }
        for (int c = 0; c < 4; c++)
        {
          int pivot = c;
          for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c])) pivot = r;
          if (Math.Abs(a[pivot, c]) < 1e-12f) return zero;
          if (pivot != c) for (int k = 0; k < 8; k++) { float t = a[c, k]; a[c, k] = a[pivot, k]; a[pivot, k] = t; }
          float d = a[c, c];
          for (int k = 0; k < 8; k++) a[c, k] /= d;
          for (int r = 0; r < 4; r++)
          {
            if (r == c) continue;
            float f = a[r, c];
            if (f == 0f) continue;
            for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
          }
        }
        var m = new Matrix4x4();
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = a[i, j + 4];
        return m;
      }
    }

    public static Matrix4x4 Inverse(Matrix4x4 m) { return m.inverse; }
    public override string ToString() { return string.Format("{0}\n{1}\n{2}\n{3}", GetRow(0), GetRow(1), GetRow(2), GetRow(3)); }
  }
}
