// Stand-in servers' settings: the address and ports from the command line (0 = a free port).
using System;

namespace Server
{
    public class ServerOptions
    {
        public string Host = "127.0.0.1";
        public int GatePort;
        public int PomeloPort;
        public int HttpPort;
        public int MqttPort;
        public int HeartbeatSeconds = 10;
        /// <summary>Pomelo over SSL with a self-signed certificate made at start.</summary>
        public bool Ssl;
        /// <summary>The dedicated room server that getRoomServer answers (empty: none).</summary>
        public string RoomHost;
        public int RoomPort;
        public string Region = "europe";
        public string MetadataPath;

        public static string Usage
        {
            get
            {
                return "usage: Server [--host 127.0.0.1] [--gate-port N] [--pomelo-port N] [--http-port N] [--mqtt-port N]\n" +
                       "              [--room-server host:port] [--region NAME] [--heartbeat SECONDS] [--metadata FILE] [--ssl]\n" +
                       "A port of 0 (the default) takes a free port.";
            }
        }

        public static ServerOptions Parse(string[] args)
        {
            var options = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--ssl")
                {
                    options.Ssl = true;
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("missing value for " + arg);
                }
                string value = args[++i];
                switch (arg)
                {
                    case "--host": options.Host = value; break;
                    case "--gate-port": options.GatePort = int.Parse(value); break;
                    case "--pomelo-port": options.PomeloPort = int.Parse(value); break;
                    case "--http-port": options.HttpPort = int.Parse(value); break;
                    case "--mqtt-port": options.MqttPort = int.Parse(value); break;
                    case "--heartbeat": options.HeartbeatSeconds = int.Parse(value); break;
                    case "--region": options.Region = value; break;
                    case "--metadata": options.MetadataPath = value; break;
                    case "--room-server":
                        int colon = value.LastIndexOf(':');
                        if (colon <= 0)
                        {
                            throw new ArgumentException("--room-server wants host:port");
                        }
                        options.RoomHost = value.Substring(0, colon);
                        options.RoomPort = int.Parse(value.Substring(colon + 1));
                        break;
                    default:
                        throw new ArgumentException("unknown option " + arg);
                }
            }
            return options;
        }
    }
}
