// What Unity does before the game's first frame: the engine set up on the data folder, the main scene's objects built
// from Resources/Scenes/Main.json (the App object with its components and data), the command line's settings on them,
// and every later scene the game loads filled from its own file, when it has one.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class MainScene
    {
        public const string RoomServerScene = "RoomServer";

        private static readonly Assembly[] _assemblies = { Assembly.Load("Game"), typeof(GameObject).Assembly, Assembly.Load("Plugins") };

        /// <summary>Starts the engine and builds the main scene; the caller runs the player loop.</summary>
        public static Milestones Build(HostOptions options, Action<string> print)
        {
            ClearLaunchStatics();
            Engine.Initialize(options.DataFolder, _assemblies);
            // A fresh start, as a new process has: no handlers of an earlier game in this process (tests) on App's
            // static sync event.
            SceneBuilder.FindType("App").GetField("ServerSyncDone", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;

            var settings = new Dictionary<string, string>
            {
                { "MetagameHandlerClient", "{\"_productionGateUrl\":" + System.Text.Json.JsonSerializer.Serialize(options.GateUrl) + "}" },
                { "AssetManager", "{\"_productionBaseUrl\":" + System.Text.Json.JsonSerializer.Serialize(options.AssetUrl ?? options.GateUrl.TrimEnd('/') + "/bundles/") + "}" },
                { "MetagameCDN", "{\"BaseUrl\":" + System.Text.Json.JsonSerializer.Serialize(options.GateUrl.TrimEnd('/') + "/cdn/") + "}" },
            };
            if (options.RoomServerPort > 0)
            {
                // The room server runs the given play data, or one of TankNetworkManager's play datas at random.
                settings["TankNetworkManager"] = "{\"networkPort\":" + options.RoomServerPort +
                    (options.RoomPlayData == null ? "" : ",\"_serverPlayData\":" + System.Text.Json.JsonSerializer.Serialize(options.RoomPlayData)) + "}";
            }
            // The remote config's live values come from the gate's /remoteconfig.
            BRIBEVEL.Modules.RemoteConfig.ServerUrl = options.GateUrl.TrimEnd('/') + "/remoteconfig";
            // The store app reports paid purchases to the game's server at its gate.
            BRIBEVEL.Modules.IAPModule.AndroidBillingBinding.PurchaseNotificationUrl = options.GateUrl.TrimEnd('/') + "/store/purchases";
            var milestones = new Milestones(options, print);
            SceneBuilder.BuildScene("Main", SceneManager.GetActiveScene(), settings);
            milestones.Watch();

            if (options.Resync)
            {
                Engine.Post(() => SceneBuilder.FindType("App").GetMethod("ResyncServer").Invoke(null, null));
            }

            if (options.RoomServerPort > 0)
            {
                // As the operator does: F3 once the game is connected, so the server can check the players' tokens
                // with the metagame.
                EventInfo sync = SceneBuilder.FindType("App").GetEvent("ServerSyncDone");
                Action start = null;
                start = () =>
                {
                    sync.RemoveEventHandler(null, start);
                    StartRoomServer();
                };
                sync.AddEventHandler(null, start);
            }
            return milestones;
        }

        /// <summary>A launch starts as a new process would: a previous launch in this process (tests launch the game
        /// several times) leaves the game's static event subscriptions and its analytics user behind.</summary>
        private static void ClearLaunchStatics()
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type type in _assemblies[0].GetTypes())
            {
                if (type.IsGenericTypeDefinition)
                {
                    continue;
                }
                foreach (FieldInfo field in type.GetFields(statics))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType) && !field.IsInitOnly && !field.IsLiteral)
                    {
                        field.SetValue(null, null);
                    }
                }
            }
            SceneBuilder.FindType("App").Assembly.GetType("AnalyticsEventX").GetField("CurrentUser", statics).SetValue(null, null);
            // Billing is set up once per process: the IAP module starts uninitialized and the billing binding without
            // the callbacks the previous launch attached, so the new launch's store hears billing start.
            SceneBuilder.FindType("App").Assembly.GetType("BRIBEVEL.Modules.Iap").GetProperty("Initialized", statics).SetValue(null, false);
            foreach (FieldInfo field in _assemblies[2].GetType("BRIBEVEL.Modules.IAPModule.AndroidBillingBinding").GetFields(statics))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(null, null);
                }
            }
            // The notifications module listens to the modules host once per process; its subscription was cleared above.
            SceneBuilder.FindType("App").Assembly.GetType("BRIBEVEL.Modules.Notifications").GetField("_listening", statics).SetValue(null, false);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            SceneBuilder.BuildScene(scene.name, scene, null);
        }

        /// <summary>What the F3 key does in the game: StartBattleController.StartServer.</summary>
        private static void StartRoomServer()
        {
            GameObject go = SceneBuilder.BuildScene(RoomServerScene, SceneManager.GetActiveScene(), null)[0];
            Component controller = go.GetComponent(SceneBuilder.FindType("StartBattleController"));
            controller.GetType().GetMethod("StartServer").Invoke(controller, null);
        }
    }
}
