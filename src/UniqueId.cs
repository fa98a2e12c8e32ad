/*
 * Holds a 128-bit identifier as one int, two shorts and eight bytes in the UUID field layout, with
 * conversions to and from hex strings, byte arrays, Guid, NetworkHash128 and network streams.
 * ToByteArray, GetBytes, ToNetworkHash128 and ToString put _a, _b and _c most significant byte
 * first, matching what the byte array, NetworkHash128 and string constructors read. Generate,
 * GenerateSequential and GenerateName take 16 bytes from private random, clock-based and SHA-1
 * name generators. Each call locks its generator and stamps a version and variant through the
 * Version setter. Equality and ordering compare the fields in order as unsigned values.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Networking;

[Serializable]
public struct UniqueId : IEquatable<UniqueId>, IComparable, IComparable<UniqueId>
{
  /// <summary>
  /// _a holds bytes 0-3, _b bytes 4-5, _c bytes 6-7 and _d to _k bytes 8-15 of the big-endian form;
  /// all are serialized so Unity stores the id with the object.
  /// </summary>
  [SerializeField]
  private int _a;
  [SerializeField]
  private short _b;
  [SerializeField]
  private short _c;
  [SerializeField]
  private byte _d;
  [SerializeField]
  private byte _e;
  [SerializeField]
  private byte _f;
  [SerializeField]
  private byte _g;
  [SerializeField]
  private byte _h;
  [SerializeField]
  private byte _i;
  [SerializeField]
  private byte _j;
  [SerializeField]
  private byte _k;

  public static UniqueId Empty = new UniqueId();
  // These UUID's come from the RFC
  public static UniqueId NamespaceDNS         = new UniqueId(0x6ba7b810, 0x9dad, 0x11d1, 0x80, 0xb4, 0x00, 0xc0, 0x4f, 0xd4, 0x30, 0xc8);
  public static UniqueId NamespaceURL         = new UniqueId(0x6ba7b811, 0x9dad, 0x11d1, 0x80, 0xb4, 0x00, 0xc0, 0x4f, 0xd4, 0x30, 0xc8);
  public static UniqueId NamespaceOID         = new UniqueId(0x6ba7b812, 0x9dad, 0x11d1, 0x80, 0xb4, 0x00, 0xc0, 0x4f, 0xd4, 0x30, 0xc8);
  public static UniqueId NamespaceX500        = new UniqueId(0x6ba7b814, 0x9dad, 0x11d1, 0x80, 0xb4, 0x00, 0xc0, 0x4f, 0xd4, 0x30, 0xc8);

  /// <summary>
  /// _randomGenerator is declared before _timeGenerator on purpose: static initializers run in text
  /// order, and TimeGenerator's constructor draws from it.
  /// </summary>
  private static RandomGenerator _randomGenerator = new RandomGenerator();
  private static TimeGenerator _timeGenerator = new TimeGenerator();
  private static NameGenerator _nameGenerator = new NameGenerator();

  /// <summary>
  /// The unsigned overload accepts literals such as 0x9dad that exceed the signed range, keeping
  /// the same bits.
  /// </summary>
  public UniqueId(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k)
    : this((int)a, (short)b, (short)c, d, e, f, g, h, i, j, k)
  {
  }

  public UniqueId(int a, short b, short c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k)
  {
    _a = a;
    _b = b;
    _c = c;
    _d = d;
    _e = e;
    _f = f;
    _g = g;
    _h = h;
    _i = i;
    _j = j;
    _k = k;
  }
    
  /// <summary>
  /// Accepts 36-character hyphenated text, optionally after leading non-hex characters such as a
  /// brace, or 32 bare hex digits; characters after the last digit are ignored.
  /// </summary>
  public UniqueId(string str)
  {
    int m = 0;
    while (m < str.Length && !IsHex(str[m]))
      m++;
    
    // The length test comes first so the hyphen checks never index past the end; 36 is 32 digits
    // plus 4 hyphens.
    bool hasSep = (str.Length - m >= 36 && str[m + 8] == '-' && str[m + 13] == '-' && str[m + 18] == '-' && str[m + 23] == '-');
    if (!hasSep && (str.Length - m) < 32)
      throw new FormatException("Unrecognized format");

    // Each pair of hex digits becomes one byte, most significant first: "6ba7b810" gives
    // 0x6ba7b810.
    _a  = (HexToNumber(str[m+0], str[m+ 1]) << 24) | (HexToNumber(str[m+2], str[m+ 3]) << 16);
    _a |= (HexToNumber(str[m+4], str[m+ 5]) <<  8) |  HexToNumber(str[m+6], str[m+ 7]);
    m += 8;
    m += hasSep ? 1 : 0;

    // The cast keeps the bit pattern, so "9dad" is stored as a negative short.
    _b  = (short)((HexToNumber(str[m+0], str[m+ 1]) <<  8) | HexToNumber(str[m+2], str[m+ 3]));
    m += 4;
    m += hasSep ? 1 : 0;

    _c  = (short)((HexToNumber(str[m+0], str[m+ 1]) <<  8) | HexToNumber(str[m+2], str[m+ 3]));
    m += 4;
    m += hasSep ? 1 : 0;

    _d  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;

    _e  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;
    m += hasSep ? 1 : 0;

    _f  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;

    _g  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;
    
    _h  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;
    
    _i  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;

    _j  = (byte)HexToNumber(str[m+0], str[m+ 1]);
    m += 2;
    
    _k  = (byte)HexToNumber(str[m+0], str[m+ 1]);
  }

  /// <summary>
  /// Uses the same big-endian mapping as the byte array constructor, so ToNetworkHash128
  /// round-trips.
  /// </summary>
  public UniqueId(NetworkHash128 hash)
  {
    _a  = (hash.i0 << 24) | (hash.i1 << 16);
    _a |= (hash.i2 << 8)  |  hash.i3;

    _b  = (short)((hash.i4 << 8) | hash.i5);
    _c  = (short)((hash.i6 << 8) | hash.i7);
    
    _d  = hash.i8;
    _e  = hash.i9;
    _f  = hash.i10;
    _g  = hash.i11;
    _h  = hash.i12;
    _i  = hash.i13;
    _j  = hash.i14;
    _k  = hash.i15;
  }

  /// <summary>
  /// Guid.ToByteArray stores its first three fields low byte first, while the byte array
  /// constructor reads them high byte first, so those three fields are reversed afterwards.
  /// </summary>
  public UniqueId(Guid id)
    : this(id.ToByteArray())  // Convert to big-endian
  {
    _a = SwapEndian(_a); // Convert to little-endian
    _b = SwapEndian(_b);
    _c = SwapEndian(_c);
  }

  public UniqueId(byte[] data)
  {
    // Only the first 16 bytes are read, so the 20-byte SHA-1 hash from NameGenerator is accepted
    // as is.
    if (data.Length < 16)
      throw new ArgumentException("Array length should be at least 16");

    _a  = (data[ 0] << 24) | (data[ 1] << 16);
    _a |= (data[ 2] <<  8) |  data[ 3];

    _b  = (short)((data[ 4] << 8) | data[ 5]);
    _c  = (short)((data[ 6] << 8) | data[ 7]);
    
    _d  = data[ 8];
    _e  = data[ 9];
    _f  = data[10];
    _g  = data[11];
    _h  = data[12];
    _i  = data[13];
    _j  = data[14];
    _k  = data[15];
  }
    
  /// <summary>
  /// Reads fields in the same order and widths that Serialize writes, so the two must change
  /// together.
  /// </summary>
  public UniqueId(NetworkReader reader)
  {
    _a = reader.ReadInt32();
    _b = reader.ReadInt16();
    _c = reader.ReadInt16();
    
    _d = reader.ReadByte();
    _e = reader.ReadByte();
    _f = reader.ReadByte();
    _g = reader.ReadByte();
    _h = reader.ReadByte();
    _i = reader.ReadByte();
    _j = reader.ReadByte();
    _k = reader.ReadByte();
  }

  /// <summary>
  /// Version is set after the copy, replacing the top four bits of byte 6 and the top two bits of
  /// byte 8.
  /// </summary>
  public UniqueId(byte[] data, uint version)
    : this(data)
  {
    Version = version;
  }
  
  public static UniqueId Parse(string str)
  {
    return new UniqueId(str);
  }
    
  /// <summary>
  /// Only FormatException is caught; on it, id is set to Empty.
  /// </summary>
  public static bool TryParse(string str, out UniqueId id)
  {
    try
    {
      id = Parse(str);
      return true;
    }
    catch (FormatException)
    { }

    id = UniqueId.Empty;
    return false;
  }
    
  public static UniqueId Generate()
  {
    // The lock stays held until the constructor has copied the shared buffer into fields; a
    // concurrent call could otherwise overwrite the bytes mid-copy.
    lock (_randomGenerator)
    {
      return new UniqueId(_randomGenerator.GetBytes(), 4);
    }
  }

  public static UniqueId GenerateSequential()
  {
    lock (_timeGenerator)
    {
      return new UniqueId(_timeGenerator.GetBytes(), 1);
    }
  }

  /// <summary>
  /// The result is a SHA-1 of the namespace's 16 bytes followed by the UTF-8 name, stamped as
  /// version 5, so equal inputs always give equal ids.
  /// </summary>
  public static UniqueId GenerateName(UniqueId namespaceId, string name)
  {
    lock (_nameGenerator)
    {
      return new UniqueId(_nameGenerator.GetBytes(namespaceId, name), 5);
    }
  }

  /// <summary>
  /// Every field is cut into bytes cast to byte, so each x2 yields exactly two digits even when the
  /// int or short is negative.
  /// </summary>
  public override string ToString()
  {
    // http://stackoverflow.com/questions/24366/how-to-get-rid-of-negative-sign-in-c-sharp-string-format
    return string.Format("{0:x2}{1:x2}{2:x2}{3:x2}-{4:x2}{5:x2}-{6:x2}{7:x2}-{8:x2}{9:x2}-{10:x2}{11:x2}{12:x2}{13:x2}{14:x2}{15:x2}",
      (byte)(_a >> 24), (byte)(_a >> 16), (byte)(_a >> 8), (byte)_a,
      (byte)(_b >> 8), (byte)_b, (byte)(_c >> 8), (byte)_c, _d, _e, _f, _g, _h, _i, _j, _k);
  }

  public NetworkHash128 ToNetworkHash128()
  {
    NetworkHash128 hash;
    hash.i0 =(byte)(_a >> 24);
    hash.i1 =(byte)(_a >> 16);
    hash.i2 =(byte)(_a >>  8);
    hash.i3 =(byte)_a;
    
    hash.i4 =(byte)(_b >> 8);
    hash.i5 =(byte)_b;
    
    hash.i6 =(byte)(_c >> 8);
    hash.i7 =(byte)_c;
    
    hash.i8 = _d;
    hash.i9 = _e;
    hash.i10 = _f;
    hash.i11 = _g;
    hash.i12 = _h;
    hash.i13 = _i;
    hash.i14 = _j;
    hash.i15 = _k;

    return hash;
  }

  public byte[] ToByteArray()
  {
    byte[] data = new byte[16];
    GetBytes(data, 0);
    return data;
  }

  /// <summary>
  /// Throws before writing if 16 bytes do not fit after offset; returns the byte count so callers
  /// can advance their position.
  /// </summary>
  public int GetBytes(byte[] data, int offset)
  {
    if (offset + 16 > data.Length)
      throw new ArgumentException("Array doesn't fit data");

    data[offset++] =(byte)(_a >> 24);
    data[offset++] =(byte)(_a >> 16);
    data[offset++] =(byte)(_a >>  8);
    data[offset++] =(byte)(_a);
    data[offset++] =(byte)(_b >>  8);
    data[offset++] =(byte)(_b);
    data[offset++] =(byte)(_c >> 8);
    data[offset++] =(byte)(_c);

    data[offset++] = _d;
    data[offset++] = _e;
    data[offset++] = _f;
    data[offset++] = _g;
    data[offset++] = _h;
    data[offset++] = _i;
    data[offset++] = _j;
    data[offset++] = _k;

    return 16;
  }

  /// <summary>
  /// Guid's constructor takes the numeric fields directly, so no byte swapping is needed in this
  /// direction.
  /// </summary>
  public Guid ToGuid()
  {
    return new Guid(_a, _b, _c, _d, _e, _f, _g, _h, _i, _j, _k);
  }

  public void Serialize(NetworkWriter writer)
  {
    writer.Write(_a);
    writer.Write(_b);
    writer.Write(_c);

    writer.Write(_d);
    writer.Write(_e);
    writer.Write(_f);
    writer.Write(_g);
    writer.Write(_h);
    writer.Write(_i);
    writer.Write(_j);
    writer.Write(_k);
  }

  public static explicit operator string(UniqueId id)
  {
    return id.ToString();
  }

  public static explicit operator NetworkHash128(UniqueId id)
  {
    return id.ToNetworkHash128();
  }

  public static explicit operator byte[](UniqueId id)
  {
    return id.ToByteArray();
  }

  public static explicit operator Guid(UniqueId id)
  {
    return id.ToGuid();
  }
    
  public static explicit operator UniqueId(string id)
  {
    return new UniqueId(id);
  }

  public static explicit operator UniqueId(NetworkHash128 id)
  {
    return new UniqueId(id);
  }

  public static explicit operator UniqueId(Guid id)
  {
    return new UniqueId(id);
  }

  public override bool Equals(object other)
  {
    if (other is UniqueId)
      return CompareTo((UniqueId)other) == 0;
    return false;
  }

  public bool Equals(UniqueId other)
  {
    return CompareTo(other) == 0;
  }

  /// <summary>
  /// XOR-folds the same fields CompareTo checks, so equal ids always hash equally.
  /// </summary>
  public override int GetHashCode()
  {
    int hash = 0;
    hash  = _a;
    hash ^= _b << 16 | _c;
    hash ^= _d << 24;
    hash ^= _e << 16;
    hash ^= _f << 8;
    hash ^= _g;
    hash ^= _h << 24;
    hash ^= _i << 16;
    hash ^= _j << 8;
    hash ^= _k;
    return hash;
  }
    
  public static bool operator ==(UniqueId a, UniqueId b)
  {
    return a.Equals(b);
  }
  
  public static bool operator !=(UniqueId a, UniqueId b)
  {
    return !a.Equals(b);
  }

  public int CompareTo(object obj)
  {
    // null sorts before every id.
    if (obj == null)
      return 1;
    if (!(obj is UniqueId))
      throw new ArgumentException("Argument of UniqueId.CompareTo should be a UniqueId", "obj");
    return CompareTo((UniqueId)obj);
  }

  /// <summary>
  /// The first differing field decides, compared as unsigned: an _a of 0x80000000 sorts after
  /// 0x7FFFFFFF although it is negative as an int.
  /// </summary>
  public int CompareTo(UniqueId other)
  {
    if (_a != other.A)
      return Compare(_a, other.A);
    if (_b != other.B)
      return Compare(_b, other.B);
    if (_c != other.C)
      return Compare(_c, other.C);
    if (_d != other.D)
      return Compare(_d, other.D);
    if (_e != other.E)
      return Compare(_e, other.E);
    if (_f != other.F)
      return Compare(_f, other.F);
    if (_g != other.G)
      return Compare(_g, other.G);
    if (_h != other.H)
      return Compare(_h, other.H);
    if (_i != other.I)
      return Compare(_i, other.I);
    if (_j != other.J)
      return Compare(_j, other.J);
    if (_k != other.K)
      return Compare(_k, other.K);
    return 0;
  }

  public int A { get { return _a; } }
  public short B { get { return _b; } }
  public short C { get { return _c; } }
  public byte D { get { return _d; } }
  public byte E { get { return _e; } }
  public byte F { get { return _f; } }
  public byte G { get { return _g; } }
  public byte H { get { return _h; } }
  public byte I { get { return _i; } }
  public byte J { get { return _j; } }
  public byte K { get { return _k; } }

  public uint Version
  {
    // Returns 0 unless the top two bits of _d are 10; otherwise returns the top nibble of _c. For
    // example, _c 0x41d1 with _d 0x80 gives version 4.
    get { return (_d & ~0x3F) != 0x80 ? 0 : (uint)(_c & 0xF000) >> 12; }
    private set
    {
      // Forces the top two bits of _d to 10 and replaces the top four bits of _c with value,
      // keeping all other bits.
      _d = (byte)((_d & 0x3F) | 0x80);
      _c = (short)((_c & 0x0FFF) | (value << 12));
    }
  }

  /// <summary>
  /// Never returns 0, because every caller has already checked that the values differ.
  /// </summary>
  private static int Compare(int a, int b)
  {
    return ((uint)a < (uint)b) ? -1 : 1;
  }

  /// <summary>
  /// Orders version-1 ids by timestamp: C holds the highest time bits, B the middle and A the
  /// lowest, then the clock sequence bytes D and E break ties. Any other version, Empty included,
  /// throws.
  /// </summary>
  public struct SequentialComparer : IComparer<UniqueId>
  {
    public int Compare(UniqueId x, UniqueId y)
    {
      if (x.Version != 1 || y.Version != 1)
        throw new FormatException("UniqueId's must be version 1");
      if (x.C != y.C)
        return UniqueId.Compare(x.C, y.C);
      if (x.B != y.B)
        return UniqueId.Compare(x.B, y.B);
      if (x.A != y.A)
        return UniqueId.Compare(x.A, y.A);
      if (x.D != y.D)
        return UniqueId.Compare(x.D, y.D);
      if (x.E != y.E)
        return UniqueId.Compare(x.E, y.E);
      return 0;
    }
  }
  
  /// <summary>
  /// The cast sign-extends, but negative shorts still land above all positive ones in the same
  /// order, matching unsigned 16-bit order.
  /// </summary>
  private static int Compare(short a, short b)
  {
    return ((uint)a < (uint)b) ? -1 : 1;
  }
  
  private static int Compare(byte a, byte b)
  {
    return ((uint)a < (uint)b) ? -1 : 1;
  }
  
  private static bool IsHex(char c)
  {
    return (c >= '0' && c <= '9')
      || (c >= 'a' && c <= 'f')
      || (c >= 'A' && c <= 'F');
  }
    
  /// <summary>
  /// Returns 0-15 for either letter case and throws FormatException otherwise; 'b' gives 11.
  /// </summary>
  private static int HexToNumber(char c)
  {
    if (c >= '0' && c <= '9')
      return c - '0';
    if (c >= 'a' && c <= 'f')
      return (c - 'a') + 10;
    if (c >= 'A' && c <= 'F')
      return (c - 'A') + 10;
    throw new FormatException("Not a hex character");
  }

  private static int HexToNumber(char c1, char c2)
  {
    return HexToNumber(c1) * 16 + HexToNumber(c2);
  }
  
  private static short SwapEndian(short x)
  {
    return (short)(((x & 0xFF) << 8) | ((x & 0xFF00) >> 8));
  }
  
  /// <summary>
  /// Reverses the four bytes, so 0x11223344 becomes 0x44332211.
  /// </summary>
  private static int SwapEndian(int x)
  {
    return (int)((x & 0xFF) << 24 | ((uint)(x & 0xFF00) << 8) | ((uint)(x & 0xFF0000) >> 8) | ((uint)x >> 24));
  }
  
  /// <summary>
  /// One 16-byte buffer is reused by every call, so each result must be copied before the next
  /// GetBytes.
  /// </summary>
  private class RandomGenerator
  {
    private RandomNumberGenerator _rng;
    private byte[] _bytes;

    public RandomGenerator()
    {
      _rng = RandomNumberGenerator.Create();
      _bytes = new byte[16];
    }

    public byte[] GetBytes()
    {
      _rng.GetBytes(_bytes);
      return _bytes;
    }
  }

  private class TimeGenerator
  {
    private static readonly DateTime UUIDEpoch = new DateTime(1582, 10, 15, 0, 0, 0, DateTimeKind.Utc);

    private DateTime _time;
    private ushort _clockSeq;
    private byte[] _bytes;
        
    public TimeGenerator()
    {
      // _time starts at construction, so a first call within the same clock tick waits for the
      // clock to move.
      _time = DateTime.UtcNow;
      lock (_randomGenerator)
      {
        _bytes = new byte[16];
        // Bytes 8-15 are random once and kept across calls; only bytes 8-9 change later, through
        // _clockSeq.
        Array.Copy(_randomGenerator.GetBytes(), 0, _bytes, 8, 8);
        _clockSeq = (ushort)((_bytes[8] << 8) | _bytes[9]);
        _bytes[10] = (byte)(_bytes[10] | 0x03);
      }
    }
        
    public byte[] GetBytes()
    {
      var time = DateTime.UtcNow;
      // If the clock moved backwards, bumping the clock sequence keeps new ids different from
      // earlier ones with the same timestamp.
      if (time < _time)
      {
        _clockSeq++;
        _bytes[8] = (byte)(_clockSeq >> 8);
        _bytes[9] = (byte)_clockSeq;
      }
      else
      {
        // Spins until the clock changes, so two calls on this generator never share a timestamp.
        while (time == _time)
        {
          System.Threading.Thread.Sleep(0);
          time = DateTime.UtcNow;
        }
      }
      _time = time;

      // Ticks count 100-nanosecond units since UUIDEpoch and split into the low 32 bits, the next
      // 16 and the top 12. Version later fills the free top nibble of byte 6.
      long ticks = (_time - UUIDEpoch).Ticks;
      var l = (int)(ticks & 0x00000000FFFFFFFF);
      var m = (short)((ticks >> 32) & 0x000000000000FFFF);
      var h = (short)((ticks >> 48) & 0x0000000000000FFF);

      int i = 0;
      _bytes[i++] =(byte)(l >> 24);
      _bytes[i++] =(byte)(l >> 16);
      _bytes[i++] =(byte)(l >>  8);
      _bytes[i++] =(byte)l;
      _bytes[i++] =(byte)(m >> 8);
      _bytes[i++] =(byte)m;
      _bytes[i++] =(byte)(h >> 8);
      _bytes[i++] =(byte)h;

      return _bytes;
    }
  }

  private class NameGenerator
  {
    private SHA1 _hasher;
    private byte[] _buffer;

    public NameGenerator()
    {
      _hasher = new SHA1CryptoServiceProvider();
      _buffer = new byte[256];
    }

    /// <summary>
    /// Rounds up to a power of two by spreading the highest set bit downwards; 300 gives 512, and
    /// the initial decrement keeps 256 at 256.
    /// </summary>
    private int NextPowerOfTwo(int x)
    {
      x--;
      x |= x >> 1;
      x |= x >> 2;
      x |= x >> 4;
      x |= x >> 8;
      x |= x >> 16;
      return x + 1;
    }
    
    public byte[] GetBytes(UniqueId namespaceId, string name)
    {
      // Sizes for the worst-case UTF-8 length plus 16 namespace bytes; the buffer only ever grows.
      var maxLength = 16 + Encoding.UTF8.GetMaxByteCount(name.Length);
      if (maxLength > _buffer.Length)
        _buffer = new byte[NextPowerOfTwo(maxLength)];

      var length = namespaceId.GetBytes(_buffer, 0);
      length += Encoding.UTF8.GetBytes(name, 0, name.Length, _buffer, 16);
      
      return _hasher.ComputeHash(_buffer, 0, length);
    }
  }
}

/// <summary>
/// Lets NetworkWriter and NetworkReader write and read a UniqueId inline, with the same field order
/// as Serialize.
/// </summary>
public static class UniqueIdExtensions
{
  public static void Write(this NetworkWriter writer, UniqueId id)
  {
    id.Serialize(writer);
  }

  public static UniqueId ReadUniqueId(this NetworkReader reader)
  {
    return new UniqueId(reader);
  }

  public static UniqueId ToUniqueId(this NetworkHash128 hash)
  {
    return new UniqueId(hash);
  }

  public static UniqueId ToUniqueId(this Guid guid)
  {
    return new UniqueId(guid);
  }
}

/// <summary>
/// Being Conditional on UNITY_EDITOR, the attribute is only recorded on fields when that symbol is
/// defined.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
[System.Diagnostics.Conditional("UNITY_EDITOR")]
public class UniqueIdGenerateAttribute : Attribute
{
}
