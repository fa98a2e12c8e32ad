// Stand-in for UNET's NetworkInstanceId (the id of a spawned object) and NetworkSceneId (the id of an object placed in a scene).
using System;

namespace UnityEngine.Networking
{
  [Serializable]
  public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
  {
    private readonly uint _value;

    public NetworkInstanceId(uint value) { _value = value; }

    public uint Value { get { return _value; } }

    public static NetworkInstanceId Invalid { get { return new NetworkInstanceId(uint.MaxValue); } }
    public static NetworkInstanceId Zero { get { return new NetworkInstanceId(0); } }

    public bool IsEmpty() { return _value == 0; }

    public bool Equals(NetworkInstanceId other) { return _value == other._value; }
    public override bool Equals(object obj) { return obj is NetworkInstanceId other && Equals(other); }
    public override int GetHashCode() { return (int)_value; }
    public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) { return a._value == b._value; }
    public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) { return a._value != b._value; }
    public override string ToString() { return _value.ToString(); }
  }

  [Serializable]
  public struct NetworkSceneId : IEquatable<NetworkSceneId>
  {
    private readonly uint _value;

    public NetworkSceneId(uint value) { _value = value; }

    public uint Value { get { return _value; } }

    public bool IsEmpty() { return _value == 0; }

    public bool Equals(NetworkSceneId other) { return _value == other._value; }
    public override bool Equals(object obj) { return obj is NetworkSceneId other && Equals(other); }
    public override int GetHashCode() { return (int)_value; }
    public static bool operator ==(NetworkSceneId a, NetworkSceneId b) { return a._value == b._value; }
    public static bool operator !=(NetworkSceneId a, NetworkSceneId b) { return a._value != b._value; }
    public override string ToString() { return _value.ToString(); }
  }
}
