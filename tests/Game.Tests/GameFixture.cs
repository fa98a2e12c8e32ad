using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using Nodes = System.Text.Json.Nodes;
using BRIBEVEL.Modules;
using Host;
using Pomelo.DotNetClient;
using Server;
using Server.State;
using SimpleJson;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Game.Tests
{
  /// <summary>The game started as the host starts it (MainScene.Build) in a data folder of its own: a returning
  /// launch against the server stand-in in-process, or a first launch; with the helpers tests use to create
  /// scene objects and reach serialized fields.</summary>
  public class GameFixture : IDisposable
  {
    private static readonly List<GameObject> Created = new List<GameObject>();
    private static readonly FieldInfo RemoteConfigValues = typeof(RemoteConfig).GetField("_values", BindingFlags.Static | BindingFlags.NonPublic);

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
    public readonly ServerStandIn Server;
    public readonly UserRecord User;
    public Milestones Milestones { get; private set; }
    /// <summary>The ServerSyncDone events since the launch.</summary>
    public int Syncs;

    /// <summary>A returning launch: the server started, a user who has played the tutorials (then arranged) in
    /// the keychain, the game built; call Sync to wait until it is synced. Given a room server port, the program
    /// also runs the room server there (as the operator's does; on the given play data, the team battle by default)
    /// and the server stand-in sends players to it.</summary>
    public GameFixture(Action<ServerStandIn, UserRecord> arrange = null, int roomServerPort = 0, string roomPlayData = "Data/PlayDatas/TeamBattleDesert")
      : this(new ServerOptions { RoomHost = "127.0.0.1", RoomPort = roomServerPort > 0 ? roomServerPort : 7777 })
    {
      User = Server.State.CreateUser();
      foreach (string tutorial in UserRecord.Tutorials) User.TutorialFlags[tutorial] = true;
      if (arrange != null) arrange(Server, User);
      Engine.Initialize(Folder);
      BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(User.Id);
      Build(roomServerPort, roomPlayData);
    }

    private GameFixture(ServerOptions server)
    {
      Directory.CreateDirectory(Folder);
      if (server == null) return;
      Server = new ServerStandIn(server);
      Server.Start();
    }

    /// <summary>A first launch (no stored user: the offline tutorial), with or without the server stand-in.</summary>
    public static GameFixture FirstLaunch(bool server = false)
    {
      var game = new GameFixture(server ? new ServerOptions() : null);
      game.Build(0, null);
      return game;
    }

    /// <summary>The server stand-in started and the engine ready in the folder, the game not built.</summary>
    public static GameFixture ServerOnly(ServerOptions options)
    {
      var game = new GameFixture(options);
      Engine.Initialize(game.Folder, typeof(App).Assembly);
      return game;
    }

    private void Build(int roomServerPort, string roomPlayData)
    {
      var options = new HostOptions { DataFolder = Folder, RoomServerPort = roomServerPort, RoomPlayData = roomPlayData };
      if (Server != null) options.GateUrl = Server.GateUrl;
      Milestones = MainScene.Build(options, null);
      App.ServerSyncDone += () => Syncs++;
    }

    /// <summary>Runs simulated frames until the condition holds; each frame also gives the network threads a moment.</summary>
    public bool Run(Func<bool> condition, float seconds = 120f)
    {
      return Engine.RunUntil(() =>
      {
        System.Threading.Thread.Sleep(5);
        if (Milestones != null) Milestones.Poll();
        return condition();
      }, seconds);
    }

    /// <summary>Runs until the count of ServerSyncDone is reached and the connect overlay is gone.</summary>
    public bool Sync(int count = 1)
    {
      var connecting = Field<Connecting>(Framework.Singleton<App>.Instance, "_connecting");
      return Run(() => Syncs >= count && connecting.Step() == 0, 150f);
    }

    /// <summary>A loopback port free at the time of asking.</summary>
    public static int FreePort()
    {
      var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      listener.Start();
      int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>One of the game's own network messages (its types are internal to the game's assembly), by type name.</summary>
    public static MessageBase GameMessage(string name, params object[] args)
    {
      return (MessageBase)Activator.CreateInstance(typeof(App).Assembly.GetType(name), args);
    }

    /// <summary>Runs frames paced in real time (the server's replies come over sockets) until the condition holds.</summary>
    public static bool Realtime(Func<bool> condition, float seconds = 30f)
    {
      Engine.RunRealtime(seconds, condition);
      return condition();
    }

    /// <summary>Clicks the button on the object as a user's tap does (through the EventSystem's click handlers).</summary>
    public static void Press(Component button)
    {
      UnityEngine.EventSystems.ExecuteEvents.Execute(button.gameObject, new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
    }

    public void Dispose()
    {
      DestroyCreated();
      RemoteConfigValues.SetValue(null, null);
      Engine.Reset();
      if (Server != null) Server.Dispose();
      try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>Destroys what Create made. Windows go first, while App lives: they leave App's static events as they do
    /// when closed.</summary>
    public static void DestroyCreated()
    {
      foreach (GameObject go in Created) UnityEngine.Object.DestroyImmediate(go);
      Created.Clear();
    }

    private static FieldInfo FieldOf(object owner, string name)
    {
      for (Type type = owner.GetType(); ; type = type.BaseType)
      {
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
        if (field != null) return field;
      }
    }

    public static T Field<T>(object owner, string name)
    {
      return (T)FieldOf(owner, name).GetValue(owner);
    }

    public static void SetField(object owner, string name, object value)
    {
      FieldOf(owner, name).SetValue(owner, value);
    }

    /// <summary>A component on a new object as its scene holds it: wired fields first, then blank placeholders for
    /// the other serialized references and keys without texts for its localization keys, then Awake/Start.</summary>
    /// <summary>One team battle in the server's history: the user's team won 3 to 2 against a new player, "Rival", who
    /// is returned (botsResults left out where a test takes the missing-bots branch).</summary>
    public static UserRecord AddBattle(ServerStandIn server, UserRecord user, bool botsResults = true)
    {
      var rival = server.State.CreateUser();
      rival.Name = "Rival";
      Func<UserRecord, int, Nodes.JsonObject> result = (u, team) => new Nodes.JsonObject
      {
        ["publicId"] = u.PublicId,
        ["result"] = new Nodes.JsonObject { ["battlefieldRank"] = team + 1, ["kills"] = 3 - team, ["team"] = team, ["nickname"] = u.Name }
      };
      var matchResults = new Nodes.JsonObject
      {
        ["playersResults"] = new Nodes.JsonArray(result(user, 0), result(rival, 1)),
        ["teamsScores"] = new Nodes.JsonObject { ["0"] = 3, ["1"] = 2 }
      };
      if (botsResults)
        matchResults["botsResults"] = new Nodes.JsonArray();
      server.State.BattleHistory.Add(new Nodes.JsonObject
      {
        ["modeId"] = "30de0000-0000-4000-8000-000000000001",
        ["mapId"] = "9a7d0000-0000-4000-8000-000000000001",
        ["matchResults"] = matchResults,
        ["matchEndDate"] = global::Server.Json.Date(DateTime.UtcNow)
      });
      return rival;
    }

    public static T Create<T>(Action<T> wire = null, bool rect = false) where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      if (rect) go.AddComponent<RectTransform>();
      Created.Add(go);
      go.SetActive(false);
      T component = go.AddComponent<T>();
      if (wire != null) wire(component);
      Engine.AssignPlaceholders(go);
      Keys(go, null);
      go.SetActive(true);
      return component;
    }

    /// <summary>The component's unset localization keys (assets in the game) as plain "{0}" texts.</summary>
    public static void Keys(Component component)
    {
      Keys(component.gameObject, "{0}");
    }

    private static void Keys(GameObject go, string text)
    {
      foreach (Component c in go.GetComponentsInChildren<Component>(true))
        for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
          foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            if (f.FieldType == typeof(LocalizationKey) && f.GetValue(c) == null)
            {
              var key = ScriptableObject.CreateInstance<LocalizationKey>();
              key.Translations = new List<LocalizationKey.LanguageValuePair>();
              if (text != null) key.Translations.Add(new LocalizationKey.LanguageValuePair { Language = "en", Text = text });
              f.SetValue(c, key);
            }
    }

    /// <summary>An inactive list-row template holding the row's component, as a window's serialized _listItem is.</summary>
    public static GameObject Template<T>() where T : Component
    {
      var go = new GameObject(typeof(T).Name);
      go.SetActive(false);
      Engine.AssignPlaceholders(go.AddComponent<T>());
      return go;
    }

    /// <summary>The screen manager the game's windows find by its tag.</summary>
    public static GameScreen.ScreenManager ScreenManager()
    {
      var go = new GameObject("ScreenManager") { tag = "ScreenManager" };
      return go.AddComponent<GameScreen.ScreenManager>();
    }

    /// <summary>The menus' screen manager with its chest reward pop-ups (clan war, holiday, check-in) hidden as the scene
    /// holds them, each with its card row.</summary>
    public static GameScreen.ScreenManager RewardScreens()
    {
      Func<ClanWarClaimRewardPopUp> popUp = () =>
      {
        var p = Template<ClanWarClaimRewardPopUp>().GetComponent<ClanWarClaimRewardPopUp>();
        SetField(p, "_cardItem", Create<PowerUpCardRewardItem>(null, true).gameObject);
        return p;
      };
      return Create<GameScreen.ScreenManager>(s =>
      {
        foreach (string name in new[] { "_clanWarClaimRewardsPopUp", "_clanWarXmasRewardsPopUp", "_clanWarCheckInRewardsPopUp" })
          SetField(s, name, popUp());
      });
    }

    /// <summary>Opens the given number of chests the reward pop-up shows, one after another, with its open and next
    /// buttons; each one's contents are credited as its opening ends.</summary>
    public void OpenChests(ClanWarClaimRewardPopUp popUp, int count)
    {
      var opened = Field<GameObject>(popUp, "_rewardsContainer");
      Assert.True(Run(() => popUp.gameObject.activeInHierarchy && Field<ChestOpener>(popUp, "_chestOpener") != null));
      for (int i = 0; i < count; i++)
      {
        if (i > 0) popUp.PressedNext();
        popUp.OpenChest();
        Assert.True(Run(() => opened.activeSelf));
      }
    }

    public static GameObject Inactive(string name)
    {
      var go = new GameObject(name);
      go.SetActive(false);
      return go;
    }
  }

  /// <summary>A Pomelo client of the server stand-in as MetagameHandlerClient opens one: the socket, then the
  /// handshake with the gate's access token; with the helpers tests use to send requests.</summary>
  public class PomeloSession
  {
    private static readonly HttpClient Http = new HttpClient();

    public readonly PomeloClient Client = new PomeloClient();
    public NetWorkState? Init;
    public NetWorkState State;
    public JsonObject StateData;
    public string UserId;

    /// <summary>The socket opened (over SSL if a certificate check is given), not yet handshaken.</summary>
    public PomeloSession(string host, int port, RemoteCertificateValidationCallback ssl = null)
    {
      Client.NetWorkStateChangedEvent += (state, data) => { State = state; StateData = data; };
      Client.initClient(host, port, ssl != null, ssl, state => Init = state);
      Pump(() => Init.HasValue);
    }

    /// <summary>Opened to the server and handshaken with a new gate token.</summary>
    public PomeloSession(ServerStandIn server) : this(server.Host, server.PomeloPort)
    {
      Handshake((string)Gate(server)["accessToken"]);
    }

    /// <summary>The gate's answer to the query.</summary>
    public static JsonObject Gate(ServerStandIn server, string query = "v=1.0")
    {
      return (JsonObject)global::SimpleJson.SimpleJson.DeserializeObject(Http.GetStringAsync(server.GateUrl + "/?" + query).Result);
    }

    /// <summary>Runs frames in real time until the condition holds (the replies come over sockets).</summary>
    public static void Pump(Func<bool> condition)
    {
      Assert.True(GameFixture.Realtime(condition, 10f));
    }

    /// <summary>A request body: the user id (if any), then the name/value pairs.</summary>
    public static JsonObject Body(string userId, params object[] pairs)
    {
      var body = new JsonObject();
      if (userId != null) body["userId"] = userId;
      for (int i = 0; i < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
      return body;
    }

    /// <summary>The handshake's answer (null if refused).</summary>
    public JsonObject Handshake(string token)
    {
      var user = new JsonObject();
      user["accessToken"] = token;
      JsonObject answer = null;
      bool done = false;
      Client.connect(user, json => { answer = json; done = true; });
      Pump(() => done);
      return answer;
    }

    /// <summary>The route's answer (null if the connection failed it).</summary>
    public JsonObject Request(string route, JsonObject body)
    {
      JsonObject answer = null;
      bool done = false;
      Client.request(route, body, json => { answer = json; done = true; });
      Pump(() => done);
      return answer;
    }

    /// <summary>The route's answer to a body of the session's user id and the name/value pairs.</summary>
    public JsonObject Call(string route, params object[] pairs)
    {
      return Request(route, Body(UserId, pairs));
    }

    /// <summary>A new user on the server, the session's from now on.</summary>
    public string CreateUser()
    {
      return UserId = (string)Call("metagame.userHandler.createUser")["userId"];
    }
  }

  /// <summary>A client of the server stand-in's chat broker, as the game's chat connects.</summary>
  public class MqttSession
  {
    public readonly MqttLib.IMqtt Client;
    public readonly System.Threading.ManualResetEventSlim Connected = new System.Threading.ManualResetEventSlim();

    public MqttSession(ServerStandIn server, string clientId, string credential)
    {
      Client = MqttLib.MqttClientFactory.CreateClient(string.Empty, clientId, credential, credential, null);
      Client.Connected += (sender, e) => Connected.Set();
      Client.InitClient(server.Host, server.MqttPort, false, null, state => { });
    }
  }
}
