/*
 * Pairs a package type with its body bytes, recording the body's length at construction time.
 */
namespace Pomelo.DotNetClient
{
    public class Package
    {
        public PackageType type;
        public int length;
        public byte[] body;

        public Package(PackageType type, byte[] body)
        {
            this.type = type;
            this.length = body.Length;
            this.body = body;
        }
    }
}
