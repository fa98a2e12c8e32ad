// Stand-in for UNET's NetworkReader: reads back what NetworkWriter wrote, in the same layout.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
  public class NetworkReader
  {
    private readonly MemoryStream _stream;
    private readonly BinaryReader _reader;

    public NetworkReader() : this(new byte[0]) { }

    public NetworkReader(byte[] buffer)
    {
      _stream = new MemoryStream(buffer ?? new byte[0], false);
      _reader = new BinaryReader(_stream, new UTF8Encoding(false));
    }

    public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

    public int Position { get { return (int)_stream.Position; } }
    public int Length { get { return (int)_stream.Length; } }

    public byte ReadByte() { return _reader.ReadByte(); }
    public short ReadInt16() { return _reader.ReadInt16(); }
    public ushort ReadUInt16() { return _reader.ReadUInt16(); }
    public int ReadInt32() { return _reader.ReadInt32(); }
    public uint ReadUInt32() { return _reader.ReadUInt32(); }
    public long ReadInt64() { return _reader.ReadInt64(); }
    public ulong ReadUInt64() { return _reader.ReadUInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public double ReadDouble() { return _reader.ReadDouble(); }
    public bool ReadBoolean() { return _reader.ReadBoolean(); }
    public string ReadString() { return _reader.ReadString(); }

    public Vector2 ReadVector2() { return new Vector2(ReadSingle(), ReadSingle()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }

    public NetworkHash128 ReadNetworkHash128()
    {
      return new NetworkHash128
      {
        i0 = ReadByte(), i1 = ReadByte(), i2 = ReadByte(), i3 = ReadByte(),
        i4 = ReadByte(), i5 = ReadByte(), i6 = ReadByte(), i7 = ReadByte(),
        i8 = ReadByte(), i9 = ReadByte(), i10 = ReadByte(), i11 = ReadByte(),
        i12 = ReadByte(), i13 = ReadByte(), i14 = ReadByte(), i15 = ReadByte()
      };
    }

    public NetworkInstanceId ReadNetworkId() { return new NetworkInstanceId(ReadUInt32()); }
    public NetworkSceneId ReadSceneId() { return new NetworkSceneId(ReadUInt32()); }

    public byte[] ReadBytes(int count)
    {
      byte[] bytes = _reader.ReadBytes(count);
      if (bytes.Length < count) throw new EndOfStreamException("NetworkReader:ReadBytes out of range");
      return bytes;
    }

    public byte[] ReadBytesAndSize()
    {
      int count = ReadInt32();
      return count < 0 ? null : ReadBytes(count);
    }

    public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
    {
      var msg = new TMsg();
      msg.Deserialize(this);
      return msg;
    }
  }
}
