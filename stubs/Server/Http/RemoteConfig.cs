// Stand-in for the game's remote config service: GET /remoteconfig on the gate answers the live settings (key → JSON
// value), first read from the data file remoteconfig.json beside the program and changed in Values as an operator would.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Server.Http
{
    public class RemoteConfig
    {
        public const string Path = "/remoteconfig";

        public JsonObject Values { get; private set; }

        public RemoteConfig(string file)
        {
            Values = (JsonObject)JsonNode.Parse(File.ReadAllText(file));
        }

        public HttpResponse Serve()
        {
            return HttpResponse.Json(Values.ToJsonString());
        }
    }
}
