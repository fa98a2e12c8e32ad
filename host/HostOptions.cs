// The start's command line.
using System;
using System.IO;

namespace Host
{
    public class HostOptions
    {
        public const int DefaultGatePort = 7600;

        public string GateUrl = "http://127.0.0.1:" + DefaultGatePort;
        /// <summary>
        /// Stays null without --asset-url; MainScene.Build then uses the gate URL plus /bundles/.
        /// </summary>
        public string AssetUrl;
        /// <summary>
        /// Resolved against the working directory at construction; a --data value is made absolute
        /// too.
        /// </summary>
        public string DataFolder = Path.Combine(Environment.CurrentDirectory, "data");
        public float TimeLimitSeconds;
        /// <summary>
        /// Zero, the default, means no room server: MainScene.Build acts on it only when positive.
        /// </summary>
        public int RoomServerPort;
        public string RoomPlayData;
        public bool Resync;

        public static string Usage
        {
            get
            {
                return "usage: Host [--gate URL] [--asset-url URL] [--data DIR] [--time-limit SECONDS] [--room-server PORT [--room-play-data PATH]] [--resync]\n" +
                       "--gate defaults to http://127.0.0.1:" + DefaultGatePort + " (the game adds /?v=...); --asset-url (where asset bundles are downloaded from) to the gate's /bundles/;\n" +
                       "--data (PlayerPrefs and keychain) to ./data.\n" +
                       "--room-play-data (a Resources path, e.g. Data/PlayDatas/CaptureTheFlagDesert) is the play data the room server runs (default: one at random).\n" +
                       "--resync runs App's \"Resync With Server\" at start, as from the editor: with no stored user, one is created and stored.";
            }
        }

        /// <summary>
        /// Every flag but --resync consumes the next argument: for [--data, d, --resync], i=0 reads
        /// d, becomes 1, then the loop reaches --resync.
        /// </summary>
        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--resync")
                {
                    options.Resync = true;
                    continue;
                }
                // Checked first, so a trailing flag, even an unknown one, gives this message, not
                // an index error.
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("missing value for " + args[i]);
                }
                string value = args[i + 1];
                // The post-increment leaves i on the value so the loop skips it, which is why the
                // default case reads args[i - 1].
                switch (args[i++])
                {
                    case "--gate": options.GateUrl = value; break;
                    case "--asset-url": options.AssetUrl = value; break;
                    case "--data": options.DataFolder = Path.GetFullPath(value); break;
                    // Invariant culture parses 1.5 alike in any locale; bad numbers throw, and
                    // Program.Main prints the usage and returns 2.
                    case "--time-limit": options.TimeLimitSeconds = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "--room-server": options.RoomServerPort = int.Parse(value); break;
                    case "--room-play-data": options.RoomPlayData = value; break;
                    default: throw new ArgumentException("unknown option " + args[i - 1]);
                }
            }
            return options;
        }
    }
}
