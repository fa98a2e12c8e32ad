// Stand-in servers' settings: the address and ports from the command line (0 = a free port).
using System;
using System.Collections.Generic;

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
        /// <summary>Room servers that each run one mode (--room-server host:port=MODE): mode id to address.</summary>
        public readonly Dictionary<string, (string Host, int Port)> ModeRooms = new Dictionary<string, (string Host, int Port)>(StringComparer.OrdinalIgnoreCase);
        public string Region = "europe";
        public string MetadataPath;

        public static string Usage
        {
            get
            {
                return "usage: Server [--host 127.0.0.1] [--gate-port N] [--pomelo-port N] [--http-port N] [--mqtt-port N]\n" +
                       "              [--room-server host:port[=MODE]]... [--region NAME] [--heartbeat SECONDS] [--metadata FILE] [--ssl]\n" +
                       "A port of 0 (the default) takes a free port. A room server given a mode id gets the players of that mode;\n" +
                       "the one without takes the other modes.";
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
                        string[] room = value.Split('=');
                        int colon = room[0].LastIndexOf(':');
                        if (colon <= 0 || room.Length > 2)
                        {
                            throw new ArgumentException("--room-server wants host:port[=MODE]");
                        }
                        if (room.Length == 2)
                        {
                            options.ModeRooms[room[1]] = (room[0].Substring(0, colon), int.Parse(room[0].Substring(colon + 1)));
                            break;
                        }
                        options.RoomHost = room[0].Substring(0, colon);
                        options.RoomPort = int.Parse(room[0].Substring(colon + 1));
                        break;
                    default:
                        throw new ArgumentException("unknown option " + arg);
                }
            }
            return options;
        }

        /// <summary>The room server for a mode: its own, else the one for every mode (null: none).</summary>
        public (string Host, int Port)? Room(string modeId)
        {
            (string Host, int Port) room;
            if (ModeRooms.TryGetValue(modeId, out room))
            {
                return room;
            }
            return string.IsNullOrEmpty(RoomHost) ? null : (RoomHost, RoomPort);
        }
    }
}
