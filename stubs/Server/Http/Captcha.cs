// Stand-in for the bot-check captcha service: a PNG of random digits per player, checked by clearBotFlag.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Server.Http
{
    public class Captcha
    {
        const int Scale = 4;
        // 3x5 glyphs of the digits 0-9, rows top to bottom, '#' = ink.
        static readonly string[] Glyphs =
        {
            "###,#.#,#.#,#.#,###", "..#,..#,..#,..#,..#", "###,..#,###,#..,###", "###,..#,###,..#,###", "#.#,#.#,###,..#,..#",
            "###,#..,###,..#,###", "###,#..,###,#.#,###", "###,..#,..#,..#,..#", "###,#.#,###,#.#,###", "###,#.#,###,..#,###"
        };

        readonly Random _random;
        readonly Dictionary<string, string> _answers = new Dictionary<string, string>();

        public Captcha(Random random)
        {
            _random = random;
        }

        /// <summary>A new code for the player, drawn as a PNG; it replaces the previous one.</summary>
        public byte[] NewImage(string publicId)
        {
            var code = new StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                code.Append((char)('0' + _random.Next(10)));
            }
            _answers[publicId] = code.ToString();
            return Draw(code.ToString());
        }

        /// <summary>True when the answer matches the player's last code; a code can be used once.</summary>
        public bool Check(string publicId, string answer)
        {
            string code;
            if (!_answers.TryGetValue(publicId, out code))
            {
                return false;
            }
            _answers.Remove(publicId);
            return string.Equals(code, (answer ?? string.Empty).Trim());
        }

        static byte[] Draw(string code)
        {
            int width = (code.Length * 4 + 1) * Scale;
            int height = 7 * Scale;
            var pixels = new bool[width, height];
            for (int c = 0; c < code.Length; c++)
            {
                string[] rows = Glyphs[code[c] - '0'].Split(',');
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 3; x++)
                    {
                        if (rows[y][x] != '#')
                        {
                            continue;
                        }
                        for (int dy = 0; dy < Scale; dy++)
                        {
                            for (int dx = 0; dx < Scale; dx++)
                            {
                                pixels[(1 + c * 4 + x) * Scale + dx, (1 + y) * Scale + dy] = true;
                            }
                        }
                    }
                }
            }
            // Grey-scale PNG, one filter byte (none) per row.
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    raw.WriteByte(pixels[x, y] ? (byte)0 : (byte)255);
                }
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            {
                raw.Position = 0;
                raw.CopyTo(z);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteInt(header, width);
            WriteInt(header, height);
            header.Write(new byte[] { 8, 0, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteInt(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            WriteInt(png, data.Length);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes, 0, 4);
            png.Write(data, 0, data.Length);
            uint crc = 0xffffffff;
            foreach (byte b in Concat(typeBytes, data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            WriteInt(png, (int)~crc);
        }

        static IEnumerable<byte> Concat(byte[] a, byte[] b)
        {
            foreach (byte x in a) yield return x;
            foreach (byte x in b) yield return x;
        }
    }
}
