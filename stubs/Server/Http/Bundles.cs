// Stand-in for the game's asset bundle server: GET /bundles/<file> answers the bundle file from the bundles folder
// beside the program.
using System;
using System.IO;

namespace Server.Http
{
    public static class Bundles
    {
        public const string Prefix = "/bundles/";

        static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "bundles");

        public static HttpResponse Serve(HttpRequest request)
        {
            string name = request.Path.Substring(Prefix.Length);
            string file = Path.Combine(Folder, name);
            if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(file))
            {
                return HttpResponse.NotFound();
            }
            return new HttpResponse { ContentType = "application/octet-stream", BodyBytes = File.ReadAllBytes(file) };
        }
    }
}
