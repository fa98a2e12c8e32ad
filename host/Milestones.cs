// The lines the start prints besides the game's log: which launch this is and the points the game reaches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Host
{
    /// <summary>
    /// Records each milestone once, in the order reached: MainScene.Build creates it and calls
    /// Watch after building the main scene, and Program calls Poll on every frame of the player
    /// loop.
    /// </summary>
    public class Milestones
    {
        public const string FirstLaunch = "first launch";
        public const string ReturningLaunch = "returning launch";
        public const string OfflineBattle = "offline battle";
        public const string ServerSyncDone = "ServerSyncDone";
        public const string RoomServer = "room server";

        private readonly HostOptions _options;
        /// <summary>
        /// Milestone names in the order reached; Reach keeps out duplicates, so each line prints at
        /// most once.
        /// </summary>
        private readonly List<string> _reached = new List<string>();

        private readonly Action<string> _print;

        public Milestones(HostOptions options, Action<string> print)
        {
            _options = options;
            _print = print;
        }

        public bool Reached(string milestone)
        {
            return _reached.Contains(milestone);
        }

        /// <summary>
        /// Stays 0 until the offline battle is reached, and is set only then, because Poll stops
        /// checking after that.
        /// </summary>
        public int Bots { get; private set; }

        /// <summary>Prints the launch kind and subscribes to the game's sync event; call once the main scene is built.</summary>
        public void Watch()
        {
            string keychain = BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString();
            // A null or empty keychain string counts as no stored user.
            if (string.IsNullOrEmpty(keychain))
            {
                Reach(FirstLaunch, "no stored user in " + _options.DataFolder + ": offline tutorial battle");
            }
            else
            {
                // Prints at most the first 8 characters; a 5-character string prints whole.
                Reach(ReturningLaunch, "stored user " + keychain.Substring(0, Math.Min(8, keychain.Length)) + "...: gate " + _options.GateUrl);
            }
            EventInfo sync = SceneBuilder.FindType("App").GetEvent("ServerSyncDone");
            // The handler stays subscribed, so if the event fires again Reach ignores it.
            sync.AddEventHandler(null, (Action)(() => Reach(ServerSyncDone, "profile loaded")));
        }

        /// <summary>Checks, once a frame, for the points the game reaches without an event.</summary>
        public void Poll()
        {
            if (!Reached(OfflineBattle))
            {
                Component manager = (Component)UnityEngine.Object.FindObjectOfType(SceneBuilder.FindType("TankNetworkManager"));
                var spawned = manager == null ? null : (IDictionary)manager.GetType().GetProperty("SpawnedOnServer").GetValue(manager);
                bool offline = manager != null && (bool)manager.GetType().GetProperty("OfflineMode").GetValue(manager);
                // Needs at least two spawned entries in offline mode; otherwise the check runs
                // again next frame.
                if (offline && spawned != null && spawned.Count > 1)
                {
                    // Bots added by ServerAddBot are flagged; the tutorial's scripted scene tanks are driven by an AI controller.
                    Type ai = SceneBuilder.FindType("AIControllerClient");
                    // Counts entries flagged IsBot or whose TankController carries an
                    // AIControllerClient, so 4 entries with 3 matching give Bots = 3.
                    Bots = spawned.Values.Cast<object>().Count(c => (bool)c.GetType().GetField("IsBot").GetValue(c)
                        || ((Component)c.GetType().GetField("TankController").GetValue(c)).GetComponent(ai) != null);
                    Reach(OfflineBattle, "started in scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " with " + Bots + " bots");
                }
            }
            // A RoomServerPort of 0 or less turns this check off.
            if (_options.RoomServerPort > 0 && !Reached(RoomServer) && NetworkServer.active)
            {
                Reach(RoomServer, "listening on port " + _options.RoomServerPort);
            }
        }

        private void Reach(string milestone, string detail)
        {
            if (Reached(milestone))
            {
                return;
            }
            _reached.Add(milestone);
            // The milestone is recorded even when no print action was given.
            _print?.Invoke("[host] " + milestone + ": " + detail);
        }
    }
}
