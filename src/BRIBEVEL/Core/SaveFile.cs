/*
 * Stores one string as a whole file, encrypted with AES-GCM under a key stretched from the given
 * key string by PBKDF2-SHA256 with a new random salt on each write. Write lays out a fixed salt,
 * nonce and tag header before the cipher text, and Read cuts the same header back off, so both
 * depend on the three size constants. A wrong key or altered bytes make Decrypt throw instead of
 * returning garbled text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BRIBEVEL.Core
{
    /// <summary>
    /// A file holding one encrypted text. The AES key is derived from the key string given to Read
    /// and Write; reading with another key throws a CryptographicException.
    /// </summary>
    public class SaveFile
    {
        private const int _saltSize = 16;
        private const int _nonceSize = 12;
        private const int _tagSize = 16;
        private const int _iterations = 10000;

        private readonly string _path;

        public SaveFile(string name, string folder)
        {
            _path = Path.Combine(folder, name);
        }

        public bool Exists
        {
            get { return File.Exists(_path); }
        }

        /// <summary>
        /// Layout: salt, nonce, tag, then the AES-GCM cipher text of the UTF-8 text.
        /// </summary>
        public void Write(string key, string text)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] salt = RandomNumberGenerator.GetBytes(_saltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(_nonceSize);
            byte[] tag = new byte[_tagSize];
            // GCM adds no padding, so the cipher text has the same length as the plain text; Read
            // sizes its buffers from this.
            byte[] cipher = new byte[plain.Length];
            using (var aes = new AesGcm(DeriveKey(key, salt), _tagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            // Creates the folder on the first save; FileMode.Create truncates an older file so no
            // tail of a longer earlier text is left behind.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var stream = new FileStream(_path, FileMode.Create, FileAccess.Write))
            {
                stream.Write(salt, 0, salt.Length);
                stream.Write(nonce, 0, nonce.Length);
                stream.Write(tag, 0, tag.Length);
                stream.Write(cipher, 0, cipher.Length);
            }
        }

        public string Read(string key)
        {
            byte[] data = File.ReadAllBytes(_path);
            int headerSize = _saltSize + _nonceSize + _tagSize;
            // Fewer than 44 bytes (16 + 12 + 16) cannot hold the header; an empty text is written
            // as exactly 44 bytes and reads back as an empty string.
            if (data.Length < headerSize)
            {
                throw new CryptographicException("Save file " + _path + " is truncated");
            }

            byte[] salt = new byte[_saltSize];
            byte[] nonce = new byte[_nonceSize];
            byte[] tag = new byte[_tagSize];
            byte[] cipher = new byte[data.Length - headerSize];
            System.Buffer.BlockCopy(data, 0, salt, 0, _saltSize);
            System.Buffer.BlockCopy(data, _saltSize, nonce, 0, _nonceSize);
            System.Buffer.BlockCopy(data, _saltSize + _nonceSize, tag, 0, _tagSize);
            System.Buffer.BlockCopy(data, headerSize, cipher, 0, cipher.Length);

            byte[] plain = new byte[cipher.Length];
            using (var aes = new AesGcm(DeriveKey(key, salt), _tagSize))
            {
                // A wrong key fails the authentication tag check (AuthenticationTagMismatchException).
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            return Encoding.UTF8.GetString(plain);
        }

        public void Delete()
        {
            File.Delete(_path);
        }

        private static byte[] DeriveKey(string key, byte[] salt)
        {
            // 32 bytes make an AES-256 key; the same key string and the salt stored in the file
            // give the same key again on Read.
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(key), salt, _iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
