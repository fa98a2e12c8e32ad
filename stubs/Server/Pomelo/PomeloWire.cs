// Stand-in for the metagame server's Pomelo framing: packages (type byte + 24-bit big-endian length)
// and messages (flag byte, varint id, length-prefixed route, JSON body).
using System;
using System.IO;
using System.Text;

namespace Server.Pomelo
{
    public enum PackageKind : byte
    {
        Handshake = 1,
        HandshakeAck = 2,
        Heartbeat = 3,
        Data = 4,
        Kick = 5
    }

    public enum MessageKind : byte
    {
        Request = 0,
        Notify = 1,
        Response = 2,
        Push = 3
    }

    public class WireMessage
    {
        public MessageKind Kind;
        public uint Id;
        public string Route;
        public string Body;
    }

    public static class PomeloWire
    {
        public static byte[] EncodePackage(PackageKind kind, byte[] body)
        {
            int length = body == null ? 0 : body.Length;
            var buf = new byte[4 + length];
            buf[0] = (byte)kind;
            buf[1] = (byte)((length >> 16) & 0xff);
            buf[2] = (byte)((length >> 8) & 0xff);
            buf[3] = (byte)(length & 0xff);
            if (body != null)
            {
                Buffer.BlockCopy(body, 0, buf, 4, length);
            }
            return buf;
        }

        /// <summary>Reads one whole package; null at the end of the stream.</summary>
        public static byte[] ReadPackage(Stream stream, out PackageKind kind)
        {
            kind = 0;
            var header = new byte[4];
            if (!ReadExactly(stream, header, 4))
            {
                return null;
            }
            kind = (PackageKind)header[0];
            int length = (header[1] << 16) | (header[2] << 8) | header[3];
            var body = new byte[length];
            if (!ReadExactly(stream, body, length))
            {
                return null;
            }
            return body;
        }

        static bool ReadExactly(Stream stream, byte[] buf, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        public static byte[] EncodeMessage(MessageKind kind, uint id, string route, string body)
        {
            var ms = new MemoryStream();
            ms.WriteByte((byte)((byte)kind << 1));
            if (kind == MessageKind.Request || kind == MessageKind.Response)
            {
                uint value = id;
                do
                {
                    byte b = (byte)(value & 0x7f);
                    value >>= 7;
                    if (value != 0)
                    {
                        b |= 0x80;
                    }
                    ms.WriteByte(b);
                } while (value != 0);
            }
            if (kind != MessageKind.Response)
            {
                byte[] routeBytes = Encoding.UTF8.GetBytes(route ?? string.Empty);
                // A route over 255 bytes wraps this length byte in this stub, whereas the Pomelo
                // protocol library throws on such a route.
                ms.WriteByte((byte)routeBytes.Length);
                ms.Write(routeBytes, 0, routeBytes.Length);
            }
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body ?? "{}");
            ms.Write(bodyBytes, 0, bodyBytes.Length);
            return ms.ToArray();
        }

        public static WireMessage DecodeMessage(byte[] buf)
        {
            var msg = new WireMessage();
            int offset = 0;
            byte flag = buf[offset++];
            msg.Kind = (MessageKind)(flag >> 1);
            bool compressedRoute = (flag & 1) != 0;
            if (msg.Kind == MessageKind.Request || msg.Kind == MessageKind.Response)
            {
                uint id = 0;
                int shift = 0;
                byte b;
                do
                {
                    b = buf[offset++];
                    id |= (uint)(b & 0x7f) << shift;
                    shift += 7;
                } while ((b & 0x80) != 0);
                msg.Id = id;
            }
            if (msg.Kind != MessageKind.Response)
            {
                if (compressedRoute)
                {
                    // A set route-compression bit throws in this stub, whereas the Pomelo protocol
                    // reads a two-byte route code there instead.
                    throw new InvalidDataException("compressed routes are not offered in the handshake");
                }
                int length = buf[offset++];
                msg.Route = Encoding.UTF8.GetString(buf, offset, length);
                offset += length;
            }
            msg.Body = Encoding.UTF8.GetString(buf, offset, buf.Length - offset);
            return msg;
        }
    }
}
