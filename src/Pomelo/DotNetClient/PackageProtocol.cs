/*
 * Frames packages as a four-byte header followed by the body, and splits such frames back into a
 * Package. The header is one type byte followed by a 24-bit big-endian body length. A type-only
 * package is just a header with a zero length.
 */
namespace Pomelo.DotNetClient
{
    using System;

    public class PackageProtocol
    {
        public const int HEADER_LENGTH = 4;

        public static byte[] encode(PackageType type)
        {
            return new byte[] { Convert.ToByte(type), 0, 0, 0 };
        }

        public static byte[] encode(PackageType type, byte[] body)
        {
            int length = 4;
            if (body != null)
            {
                length += body.Length;
            }
            int bodyLength = length - 4;
            byte[] buf = new byte[length];
            int index = 0;
            buf[index++] = Convert.ToByte(type);
            // The length is written high byte first across three bytes, so bodies up to 16,777,215
            // bytes fit; for example, a length of 300 is written as 0, 1, 44.
            buf[index++] = Convert.ToByte((bodyLength >> 0x10) & 0xff);
            buf[index++] = Convert.ToByte((bodyLength >> 8) & 0xff);
            buf[index++] = Convert.ToByte(bodyLength & 0xff);
            for (; index < length; index++)
            {
                buf[index] = body[index - 4];
            }
            return buf;
        }

        /// <summary>
        /// Reads the type from byte 0 and copies every byte after the header into the body,
        /// ignoring the three length bytes.
        /// </summary>
        public static Package decode(byte[] buf)
        {
            PackageType type = (PackageType) buf[0];
            byte[] body = new byte[buf.Length - 4];
            for (int i = 0; i < body.Length; i++)
            {
                body[i] = buf[i + 4];
            }
            return new Package(type, body);
        }
    }
}
