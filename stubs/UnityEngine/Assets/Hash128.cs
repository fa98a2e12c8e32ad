// Stand-in for Unity's UnityEngine.Hash128: a 128-bit value parsed from and printed as 32 hex digits.
using System;
using System.Globalization;

namespace UnityEngine
{
  /// <summary>
  /// Only equality is given in this stub, unlike Unity's Hash128, which also implements
  /// IComparable&lt;Hash128&gt; with &lt; and &gt; operators and offers Compute and Append.
  /// </summary>
  [Serializable]
  public struct Hash128 : IEquatable<Hash128>
  {
    private uint _u32_0;
    private uint _u32_1;
    private uint _u32_2;
    private uint _u32_3;

    public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
    {
      _u32_0 = u32_0; _u32_1 = u32_1; _u32_2 = u32_2; _u32_3 = u32_3;
    }

    public bool isValid { get { return (_u32_0 | _u32_1 | _u32_2 | _u32_3) != 0; } }

    /// <summary>Reads up to 32 hex digits (fewer are zero-padded on the right); anything else gives an invalid hash.</summary>
    public static Hash128 Parse(string hashString)
    {
      string s = (hashString ?? "").Trim();
      if (s.Length > 32) s = s.Substring(0, 32);
      s = s.PadRight(32, '0');
      var parts = new uint[4];
      for (int i = 0; i < 4; i++)
        if (!uint.TryParse(s.Substring(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parts[i])) return new Hash128();
      return new Hash128(parts[0], parts[1], parts[2], parts[3]);
    }

    public override string ToString() { return string.Format("{0:x8}{1:x8}{2:x8}{3:x8}", _u32_0, _u32_1, _u32_2, _u32_3); }

    public bool Equals(Hash128 other) { return _u32_0 == other._u32_0 && _u32_1 == other._u32_1 && _u32_2 == other._u32_2 && _u32_3 == other._u32_3; }
    public override bool Equals(object obj) { return obj is Hash128 h && Equals(h); }
    public override int GetHashCode() { return (int)(_u32_0 ^ _u32_1 ^ _u32_2 ^ _u32_3); }
    public static bool operator ==(Hash128 a, Hash128 b) { return a.Equals(b); }
    public static bool operator !=(Hash128 a, Hash128 b) { return !a.Equals(b); }
  }
}
