/*
 * Tests the UNET layer on the test Engine: NetworkWriter and NetworkReader encoding, raw messages
 * by id, and NetworkManager spawning, disconnects and host mode, all over loopback. Each test gets
 * a fresh temp folder for Engine.Initialize and a prefab carrying Counter with a fixed asset id.
 * Dispose shuts down every client and the server, destroys client objects, unregisters the spawn
 * handler and resets the engine, so static networking state does not carry into the next test.
 */
using System;
using System.IO;
using System.Linq;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Game.Tests
{
  public class UnetTests : IDisposable
  {
    /// <summary>
    /// A unique folder per test instance, deleted recursively in Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "unet-tests-" + Guid.NewGuid().ToString("N"));
    private readonly GameObject _prefab;
    private readonly NetworkHash128 _assetId = NetworkHash128.Parse("0123456789abcdef0123456789abcdef");

    public UnetTests()
    {
      Directory.CreateDirectory(_folder);
      Engine.Initialize(_folder);
      _prefab = new GameObject("TankPrefab");
      _prefab.AddComponent<Counter>();
      // Adding Counter has already brought a NetworkIdentity. Its fixed assetId is how the client
      // matches the spawn handler or the registered prefab.
      _prefab.GetComponent<NetworkIdentity>().assetId = _assetId;
    }

    public void Dispose()
    {
      foreach (NetworkClient client in NetworkClient.allClients.ToArray()) client.Shutdown();
      NetworkServer.Shutdown();
      ClientScene.DestroyAllClientObjects();
      ClientScene.UnregisterSpawnHandler(_assetId);
      Engine.Reset();
      Directory.Delete(_folder, true);
    }

    [NetworkSettings(channel = 1, sendInterval = 0.1f)]
    private class Counter : NetworkBehaviour
    {
      public int Value;
      public bool StartedAsLocalPlayer;

      /// <summary>
      /// Writes Value and returns true whether or not this is the initial state. OnDeserialize
      /// reads it back the same way.
      /// </summary>
      public override bool OnSerialize(NetworkWriter writer, bool initialState)
      {
        writer.Write(Value);
        return true;
      }

      public override void OnDeserialize(NetworkReader reader, bool initialState) { Value = reader.ReadInt32(); }

      public override void OnStartLocalPlayer() { StartedAsLocalPlayer = true; }
    }

    private class Manager : NetworkManager
    {
      public GameObject PlayerPrefab;
      public int ServerDisconnects;
      public int ClientDisconnects;

      /// <summary>
      /// Sets Value to 7 before AddPlayerForConnection, so the client's first copy already carries
      /// 7.
      /// </summary>
      public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
      {
        GameObject player = Instantiate(PlayerPrefab);
        player.GetComponent<Counter>().Value = 7;
        NetworkServer.AddPlayerForConnection(conn, player, playerControllerId);
      }

      /// <summary>
      /// Counts the disconnect, then lets the base handling run.
      /// </summary>
      public override void OnServerDisconnect(NetworkConnection conn)
      {
        ServerDisconnects++;
        base.OnServerDisconnect(conn);
      }

      public override void OnClientDisconnect(NetworkConnection conn)
      {
        ClientDisconnects++;
        base.OnClientDisconnect(conn);
      }
    }

    /// <summary>
    /// Runs the engine in real time for up to 10 seconds, with the condition as its stop test, and
    /// returns the condition's final value.
    /// </summary>
    private static bool Wait(Func<bool> condition)
    {
      Engine.RunRealtime(10f, condition);
      return condition();
    }

    private Manager NewManager(int port)
    {
      var manager = new GameObject("NetworkManager").AddComponent<Manager>();
      manager.PlayerPrefab = _prefab;
      manager.networkAddress = "127.0.0.1";
      manager.networkPort = port;
      return manager;
    }

    /// <summary>
    /// Leaves out the prefab itself, which also carries a Counter.
    /// </summary>
    private Counter[] Spawned() { return UnityEngine.Object.FindObjectsOfType<Counter>().Where(c => c.gameObject != _prefab).ToArray(); }

    [Fact]
    public void ReaderReadsBackEveryWrittenType()
    {
      var id = new UniqueId("50c09edd-9a7d-b4ff-4948-45db7d222118");
      var writer = new NetworkWriter();
      writer.Write((short)-12);
      writer.Write(-70000);
      writer.Write(4000000000u);
      writer.Write(1.5f);
      writer.Write((byte)200);
      writer.Write(true);
      writer.Write("héllo");
      writer.Write((string)null);
      writer.Write(new Vector2(1f, -2f));
      writer.Write(new Vector3(3f, 4f, 5f));
      writer.Write(new Quaternion(0.1f, 0.2f, 0.3f, 0.9f));
      writer.Write(_assetId);
      writer.WriteBytesFull(new byte[] { 9, 8, 7 });
      writer.Write(id);
      writer.Write(new UserInput { tick = 42, direction = Vector2.up, fire = true, turretAngle = 90f });

      var reader = new NetworkReader(writer);
      Assert.Equal(-12, reader.ReadInt16());
      Assert.Equal(-70000, reader.ReadInt32());
      Assert.Equal(4000000000u, reader.ReadUInt32());
      Assert.Equal(1.5f, reader.ReadSingle());
      Assert.Equal(200, reader.ReadByte());
      Assert.True(reader.ReadBoolean());
      Assert.Equal("héllo", reader.ReadString());
      // The null string written earlier reads back as an empty string.
      Assert.Equal("", reader.ReadString());
      Assert.Equal(new Vector2(1f, -2f), reader.ReadVector2());
      Assert.Equal(new Vector3(3f, 4f, 5f), reader.ReadVector3());
      Assert.Equal(new Quaternion(0.1f, 0.2f, 0.3f, 0.9f).w, reader.ReadQuaternion().w);
      Assert.Equal(_assetId, reader.ReadNetworkHash128());
      Assert.Equal(new byte[] { 9, 8, 7 }, reader.ReadBytesAndSize());
      Assert.Equal(id, reader.ReadUniqueId());
      UserInput input = reader.ReadMessage<UserInput>();
      Assert.Equal(42, input.tick);
      Assert.True(input.fire);
      Assert.Equal(90f, input.turretAngle);
      // Position equal to Length shows that every written byte was consumed by the reads.
      Assert.Equal(reader.Length, reader.Position);
    }

    [Fact]
    public void ClientAndServerExchangeMessagesByIdOverTcp()
    {
      const short inputs = 1450;
      // Port 0 lets the OS choose, and listenPort reports the real port for the client.
      Assert.True(NetworkServer.Listen(0));
      NetworkMessageList<UserInput> received = null;
      int receivedChannel = -1;
      // The handler reads the list, records its channel, and echoes it under the same id. The
      // client counts the echoed entries.
      NetworkServer.RegisterHandler(inputs, msg =>
      {
        received = msg.ReadMessage<NetworkMessageList<UserInput>>();
        receivedChannel = msg.channelId;
        msg.conn.Send(inputs, received);
      });
      var client = new NetworkClient();
      bool connected = false;
      int echoed = 0;
      client.RegisterHandler(MsgType.Connect, msg => connected = true);
      client.RegisterHandler(inputs, msg => echoed = msg.ReadMessage<NetworkMessageList<UserInput>>().Count);
      client.Connect("127.0.0.1", NetworkServer.listenPort);
      Assert.True(Wait(() => connected));

      var list = new NetworkMessageList<UserInput>();
      list.Add(new UserInput { tick = 1, direction = Vector2.right });
      list.Add(new UserInput { tick = 2, fire = true, turretAngle = 45f });
      Assert.True(client.SendByChannel(inputs, list, 1));

      Assert.True(Wait(() => echoed == 2));
      Assert.Equal(1, receivedChannel);
      Assert.Equal(Vector2.right, received[0].direction);
      Assert.Equal(45f, received[1].turretAngle);
      Assert.Equal(1, NetworkServer.connections.Count(c => c != null && c.isConnected));
    }

    [Fact]
    public void PlayerSpawnsOnClientAndDirtyStateFollows()
    {
      Manager server = NewManager(0);
      Assert.True(server.StartServer());
      Manager clientManager = NewManager(NetworkServer.listenPort);
      int unspawned = 0;
      // Uses a custom spawn handler instead of a registered prefab. The unspawn callback counts
      // destroys, so NetworkServer.Destroy becomes visible on the client side.
      ClientScene.RegisterSpawnHandler(_assetId,
        (position, assetId) => UnityEngine.Object.Instantiate(_prefab, position, Quaternion.identity),
        go => { unspawned++; UnityEngine.Object.Destroy(go); });
      clientManager.StartClient();

      // The server and client copies both live in this process, so two Counters appear, told apart
      // by isServer and isClient.
      Assert.True(Wait(() => Spawned().Length == 2 && Spawned().Any(c => c.isLocalPlayer)));
      Counter onServer = Spawned().Single(c => c.isServer);
      Counter onClient = Spawned().Single(c => c.isClient);
      Assert.Equal(7, onClient.Value);
      Assert.True(onClient.StartedAsLocalPlayer);
      Assert.Equal(onServer.netId, onClient.netId);
      Assert.NotNull(onServer.connectionToClient);
      Assert.Equal(1, server.numPlayers);

      // Changing Value alone sends nothing, even across 0.3 seconds, three send intervals. The
      // client only gets 12 once SetDirtyBit marks the state.
      onServer.Value = 12;
      Engine.RunRealtime(0.3f);
      Assert.Equal(7, onClient.Value);
      onServer.SetDirtyBit(1);
      Assert.True(Wait(() => onClient.Value == 12));

      NetworkServer.Destroy(onServer.gameObject);
      Assert.True(Wait(() => unspawned == 1));
    }

    [Fact]
    public void ClientLeavingRemovesItsPlayerOnServer()
    {
      Manager server = NewManager(0);
      Assert.True(server.StartServer());
      Manager clientManager = NewManager(NetworkServer.listenPort);
      // Registers the prefab through spawnPrefabs instead of a spawn handler.
      clientManager.spawnPrefabs.Add(_prefab);
      clientManager.StartClient();
      Assert.True(Wait(() => Spawned().Length == 2));

      // The server sees the stop as a disconnect that removes the player, while OnClientDisconnect
      // on the client side is not called.
      clientManager.StopClient();

      Assert.True(Wait(() => server.ServerDisconnects == 1 && Spawned().Length == 0));
      Assert.Equal(0, server.numPlayers);
      Assert.Equal(0, clientManager.ClientDisconnects);
    }

    [Fact]
    public void ClientThatCannotConnectIsToldDisconnected()
    {
      // Listening and then shutting down yields a port on which nothing listens.
      Assert.True(NetworkServer.Listen(0));
      int port = NetworkServer.listenPort;
      NetworkServer.Shutdown();
      Manager manager = NewManager(port);

      manager.StartClient();

      // A failed connect reaches OnClientDisconnect once, after which the manager has no client
      // and is not network active.
      Assert.True(Wait(() => manager.ClientDisconnects == 1));
      Assert.Null(manager.client);
      Assert.False(manager.isNetworkActive);
    }

    [Fact]
    public void HostPlaysOnTheServersOwnObjects()
    {
      Manager host = NewManager(0);

      // In host mode the single object is both server and client and uses the local ready
      // connection. It counts as one player with one local connection.
      Assert.NotNull(host.StartHost());

      Assert.True(Wait(() => Spawned().Any(c => c.isLocalPlayer)));
      Counter player = Spawned().Single();
      Assert.True(player.isServer);
      Assert.True(player.isClient);
      Assert.True(player.StartedAsLocalPlayer);
      Assert.Same(ClientScene.readyConnection, player.connectionToServer);
      Assert.Single(NetworkServer.localConnections);
      Assert.Equal(1, host.numPlayers);
    }
  }
}
