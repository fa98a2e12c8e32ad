/*
 * Owns a 1024-byte buffer, the same size as BufferSize (0x400).
 */
namespace Pomelo.DotNetClient
{
    internal class StateObject
    {
        internal byte[] buffer = new byte[1024];
        public const int BufferSize = 0x400;
    }
}
