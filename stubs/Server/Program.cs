// Console entry of the server stand-in: starts every server on 127.0.0.1 and runs until Ctrl+C.
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServerOptions options;
            try
            {
                options = ServerOptions.Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(ServerOptions.Usage);
                return 2;
            }
            using (var server = new ServerStandIn(options))
            {
                server.Start();
                Console.WriteLine("gate     " + server.GateUrl);
                Console.WriteLine("metagame " + (options.Ssl ? "ssl://" : "tcp://") + server.Host + ":" + server.PomeloPort + " (Pomelo)");
                Console.WriteLine("http     " + server.HttpUrl + " (/metadata, /cdn/<shasum>, /captcha/<publicId>, /history/<topic>)");
                Console.WriteLine("chat     mqtt://" + server.Host + ":" + server.MqttPort);
                Console.WriteLine("room     " + (string.IsNullOrEmpty(options.RoomHost) ? "(none)" : options.RoomHost + ":" + options.RoomPort));
                foreach (var room in options.ModeRooms)
                {
                    Console.WriteLine("room     " + room.Value.Host + ":" + room.Value.Port + " (mode " + room.Key + ")");
                }
                Console.WriteLine("metadata shasum " + server.State.Catalogue.Shasum);
                Console.WriteLine("ready");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
