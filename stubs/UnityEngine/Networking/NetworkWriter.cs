// Stand-in for UNET's NetworkWriter: appends values in a fixed little-endian layout that NetworkReader reads back.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
  public class NetworkWriter
  {
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;

    public NetworkWriter() { _writer = new BinaryWriter(_stream, new UTF8Encoding(false)); }

    public byte[] ToArray() { return _stream.ToArray(); }

    public void Write(byte value) { _writer.Write(value); }
    public void Write(short value) { _writer.Write(value); }
    public void Write(ushort value) { _writer.Write(value); }
    public void Write(int value) { _writer.Write(value); }
    public void Write(uint value) { _writer.Write(value); }
    public void Write(long value) { _writer.Write(value); }
    public void Write(ulong value) { _writer.Write(value); }
    public void Write(float value) { _writer.Write(value); }
    public void Write(double value) { _writer.Write(value); }
    public void Write(bool value) { _writer.Write(value); }

    /// <summary>A null string travels as an empty one.</summary>
    public void Write(string value) { _writer.Write(value ?? ""); }

    public void Write(Vector2 value) { Write(value.x); Write(value.y); }
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }

    public void Write(NetworkHash128 value)
    {
      Write(value.i0); Write(value.i1); Write(value.i2); Write(value.i3);
      Write(value.i4); Write(value.i5); Write(value.i6); Write(value.i7);
      Write(value.i8); Write(value.i9); Write(value.i10); Write(value.i11);
      Write(value.i12); Write(value.i13); Write(value.i14); Write(value.i15);
    }

    public void Write(NetworkInstanceId value) { Write(value.Value); }
    public void Write(NetworkSceneId value) { Write(value.Value); }

    /// <summary>Writes a length, then the bytes (ReadBytesAndSize); a null buffer reads back as null.</summary>
    public void WriteBytesAndSize(byte[] buffer, int count)
    {
      // The length goes as a 4-byte int, with -1 for a null buffer and no upper limit; UNET writes
      // a ushort length, writes 0 for a null or empty buffer, and refuses counts above 65535.
      if (buffer == null) { Write(-1); return; }
      Write(count);
      _writer.Write(buffer, 0, count);
    }

    public void WriteBytesFull(byte[] buffer) { WriteBytesAndSize(buffer, buffer == null ? 0 : buffer.Length); }

    public void Write(MessageBase msg) { msg.Serialize(this); }
  }
}
