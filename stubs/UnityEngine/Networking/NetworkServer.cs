// Stand-in for UNET's NetworkServer: listens on a TCP port, keeps the client connections (and the host's own local one),
// dispatches their messages by id, spawns and destroys networked objects on the clients and sends them the state of
// NetworkBehaviours marked dirty, each at its send interval.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
  public sealed class NetworkServer
  {
    private static TcpListener _listener;
    private static readonly List<NetworkConnection> _connections = new List<NetworkConnection>();
    private static readonly List<NetworkConnection> _localConnections = new List<NetworkConnection>();
    private static readonly Dictionary<short, NetworkMessageDelegate> _handlers = new Dictionary<short, NetworkMessageDelegate>();
    private static readonly Dictionary<NetworkInstanceId, NetworkIdentity> _objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
    private static uint _nextNetId = 1;

    private NetworkServer() { }

    public static bool active { get; private set; }
    public static int listenPort { get; private set; }
    public static bool localClientActive { get { return _localConnections.Count > 0; } }

    /// <summary>The remote connections, indexed by connectionId (slot 0 and the slots of closed ones are null).</summary>
    public static ReadOnlyCollection<NetworkConnection> connections { get { return _connections.AsReadOnly(); } }
    public static List<NetworkConnection> localConnections { get { return _localConnections; } }

    /// <summary>Starts listening on the port (0 picks a free one, then given by listenPort).</summary>
    public static bool Listen(int serverPort)
    {
      if (active)
      {
        if (LogFilter.logError) Debug.LogError("NetworkServer is already listening on port " + listenPort);
        return false;
      }
      var listener = new TcpListener(IPAddress.Any, serverPort);
      try
      {
        listener.Start();
      }
      catch (SocketException e)
      {
        if (LogFilter.logError) Debug.LogError("NetworkServer cannot listen on port " + serverPort + ": " + e.Message);
        return false;
      }
      _listener = listener;
      listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
      active = true;
      _connections.Clear();
      _connections.Add(null);
      _handlers.Clear();
      _handlers[MsgType.Ready] = msg => SetClientReady(msg.conn);
      _handlers[MsgType.RemovePlayer] = OnRemovePlayerMessage;
      _handlers[MsgType.Ping] = msg => msg.conn.SendBytes(MsgType.Ping, Channels.DefaultUnreliable, msg.reader.ReadBytes(msg.reader.Length));
      new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "UNET accept" }.Start();
      NetworkDriver.Ensure();
      return true;
    }

    private static void AcceptLoop(TcpListener listener)
    {
      while (true)
      {
        Socket socket;
        try { socket = listener.AcceptSocket(); }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
        Engine.Post(() => AddConnection(listener, socket));
      }
    }

    private static void AddConnection(TcpListener listener, Socket socket)
    {
      if (listener != _listener) { socket.Close(); return; }
      int id = _connections.IndexOf(null, 1);
      if (id < 0) { id = _connections.Count; _connections.Add(null); }
      var conn = new TcpConnection(socket) { connectionId = id, hostId = 0, _handlers = _handlers, _onClosed = OnConnectionClosed, _reportOwnDisconnect = true };
      _connections[id] = conn;
      conn.MarkConnected();
      conn.StartReceiving();
      conn.InvokeHandler(MsgType.Connect, new byte[0], Channels.DefaultReliable);
    }

    /// <summary>Adds the server end of the host's local client link.</summary>
    internal static void AddLocalConnection(LocalConnection conn)
    {
      conn.connectionId = 0;
      conn._handlers = _handlers;
      conn._onClosed = OnConnectionClosed;
      conn._reportOwnDisconnect = true;
      conn.MarkConnected();
      _localConnections.Add(conn);
      Engine.Post(() => conn.InvokeHandler(MsgType.Connect, new byte[0], Channels.DefaultReliable));
    }

    private static void OnConnectionClosed(NetworkConnection conn, int error)
    {
      int slot = _connections.IndexOf(conn);
      if (slot > 0) _connections[slot] = null;
      _localConnections.Remove(conn);
      if (error != 0)
      {
        var writer = new NetworkWriter();
        writer.Write(error);
        conn.InvokeHandler(MsgType.Error, writer.ToArray(), Channels.DefaultReliable);
      }
      if (!conn.InvokeHandler(MsgType.Disconnect, new byte[0], Channels.DefaultReliable))
        DestroyPlayersForConnection(conn);
    }

    public static void Shutdown()
    {
      if (_listener != null) _listener.Stop();
      _listener = null;
      foreach (NetworkConnection conn in _connections.Concat(_localConnections).ToArray())
        if (conn != null)
        {
          conn._onClosed = null;
          conn.Disconnect();
        }
      _connections.Clear();
      _localConnections.Clear();
      _handlers.Clear();
      foreach (NetworkIdentity identity in _objects.Values)
        if (identity) identity.ClearServer();
      _objects.Clear();
      active = false;
    }

    public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) { _handlers[msgType] = handler; }

    private static IEnumerable<NetworkConnection> AllConnections()
    {
      return _localConnections.Concat(_connections).Where(c => c != null && c.isConnected).ToArray();
    }

    public static bool SendToAll(short msgType, MessageBase msg) { return SendByChannelToAll(msgType, msg, Channels.DefaultReliable); }
    public static bool SendUnreliableToAll(short msgType, MessageBase msg) { return SendByChannelToAll(msgType, msg, Channels.DefaultUnreliable); }

    public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId)
    {
      var writer = new NetworkWriter();
      msg.Serialize(writer);
      byte[] payload = writer.ToArray();
      bool result = true;
      foreach (NetworkConnection conn in AllConnections()) result &= conn.SendBytes(msgType, channelId, payload);
      return result;
    }

    // ----- ready, players -----

    /// <summary>Marks the connection ready: from now on it is sent the spawned objects, starting with all existing ones.</summary>
    public static void SetClientReady(NetworkConnection conn)
    {
      if (conn.isReady) return;
      conn.isReady = true;
      foreach (NetworkIdentity identity in _objects.Values.ToArray())
        if (identity) ShowTo(identity, conn);
    }

    /// <summary>Makes the object the connection's player: spawns it if needed and tells that client it owns it.</summary>
    public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
    {
      NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
      if (identity == null)
      {
        if (LogFilter.logError) Debug.LogError("AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to " + player);
        return false;
      }
      if (conn.playerControllers.Any(pc => pc.playerControllerId == playerControllerId && pc.gameObject))
      {
        if (LogFilter.logError) Debug.LogError("AddPlayer: player object already exists for playerControllerId of " + playerControllerId);
        return false;
      }
      identity.SetOwner(conn, playerControllerId);
      conn.playerControllers.Add(new PlayerController(player, playerControllerId));
      if (!_objects.ContainsKey(identity.netId)) Spawn(player);
      if (conn is LocalConnection)
      {
        ClientScene.SetLocalPlayer(identity, playerControllerId);
        return true;
      }
      var writer = new NetworkWriter();
      writer.Write(identity.netId);
      writer.Write(playerControllerId);
      return conn.SendBytes(MsgType.Owner, Channels.DefaultReliable, writer.ToArray());
    }

    public static void DestroyPlayersForConnection(NetworkConnection conn)
    {
      foreach (PlayerController player in conn.playerControllers.ToArray())
        if (player.gameObject) Destroy(player.gameObject);
      conn.playerControllers.Clear();
    }

    private static void OnRemovePlayerMessage(NetworkMessage netMsg)
    {
      short id = netMsg.reader.ReadInt16();
      PlayerController player = netMsg.conn.playerControllers.Find(pc => pc.playerControllerId == id);
      if (player == null) return;
      netMsg.conn.playerControllers.Remove(player);
      if (player.gameObject) Destroy(player.gameObject);
    }

    // ----- spawning -----

    /// <summary>Spawns the object on every ready client, with its NetworkBehaviours' initial state.</summary>
    public static void Spawn(GameObject obj)
    {
      if (!active)
      {
        if (LogFilter.logError) Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server.");
        return;
      }
      NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
      if (identity == null)
      {
        if (LogFilter.logError) Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj);
        return;
      }
      if (_objects.ContainsKey(identity.netId) && _objects[identity.netId] == identity) return;
      var netId = new NetworkInstanceId(_nextNetId++);
      _objects[netId] = identity;
      identity.StartOnServer(netId);
      foreach (NetworkConnection conn in AllConnections())
        if (conn.isReady) ShowTo(identity, conn);
    }

    /// <summary>Activates and spawns the objects placed in the scene (those with a scene id).</summary>
    public static bool SpawnObjects()
    {
      if (!active) return false;
      var sceneObjects = Engine.AllGameObjects()
        .Where(go => go.hideFlags != HideFlags.NotEditable && go.hideFlags != HideFlags.HideAndDontSave)
        .Select(go => go.GetComponent<NetworkIdentity>())
        .Where(identity => identity != null && !identity.sceneId.IsEmpty() && !_objects.ContainsKey(identity.netId))
        .ToArray();
      foreach (NetworkIdentity identity in sceneObjects) identity.gameObject.SetActive(true);
      foreach (NetworkIdentity identity in sceneObjects) Spawn(identity.gameObject);
      return true;
    }

    private static void ShowTo(NetworkIdentity identity, NetworkConnection conn)
    {
      if (conn is LocalConnection)
      {
        ClientScene.AddLocalObject(identity);
        return;
      }
      var writer = new NetworkWriter();
      writer.Write(identity.netId);
      if (identity.sceneId.IsEmpty()) writer.Write(identity.assetId);
      else writer.Write(identity.sceneId);
      writer.Write(identity.transform.position);
      writer.Write(identity.transform.rotation);
      writer.WriteBytesFull(identity.SerializeAll(true));
      conn.SendBytes(identity.sceneId.IsEmpty() ? MsgType.ObjectSpawn : MsgType.ObjectSpawnScene, Channels.DefaultReliable, writer.ToArray());
    }

    /// <summary>Destroys the object here and on the clients.</summary>
    public static void Destroy(GameObject obj)
    {
      NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
      if (identity != null) Unspawn(identity);
      if (obj) Object.Destroy(obj);
    }

    /// <summary>Tells the clients that the object is gone (from Destroy, or when a spawned object is destroyed on the server).</summary>
    internal static void Unspawn(NetworkIdentity identity)
    {
      NetworkIdentity known;
      if (!_objects.TryGetValue(identity.netId, out known) || !ReferenceEquals(known, identity)) return;
      _objects.Remove(identity.netId);
      var writer = new NetworkWriter();
      writer.Write(identity.netId);
      byte[] payload = writer.ToArray();
      foreach (NetworkConnection conn in AllConnections())
      {
        if (!conn.isReady) continue;
        if (conn is LocalConnection) ClientScene.RemoveLocalObject(identity);
        else conn.SendBytes(MsgType.ObjectDestroy, Channels.DefaultReliable, payload);
      }
      identity.ClearServer();
    }

    /// <summary>Forgets the spawned objects without destroying them or telling the clients.</summary>
    public static void ClearLocalObjects()
    {
      _objects.Clear();
    }

    public static void ResetConnectionStats()
    {
      foreach (NetworkConnection conn in _connections.Concat(_localConnections))
        if (conn != null) conn.ResetStats();
    }

    /// <summary>Sends the state of each dirty NetworkBehaviour whose send interval has passed to the ready remote clients
    /// (the host's own client shares the server's objects). Called once a frame.</summary>
    internal static void SendDirtyState()
    {
      foreach (KeyValuePair<NetworkInstanceId, NetworkIdentity> pair in _objects.ToArray())
      {
        if (!pair.Value) { _objects.Remove(pair.Key); continue; }
        NetworkBehaviour[] behaviours = pair.Value.Behaviours;
        for (int i = 0; i < behaviours.Length; i++)
        {
          NetworkBehaviour behaviour = behaviours[i];
          if (behaviour.DirtyBits == 0 || Time.time - behaviour.LastSendTime < behaviour.GetNetworkSendInterval()) continue;
          var state = new NetworkWriter();
          bool changed = behaviour.OnSerialize(state, false);
          behaviour.ClearAllDirtyBits();
          if (!changed) continue;
          var writer = new NetworkWriter();
          writer.Write(pair.Key);
          writer.Write((byte)i);
          writer.WriteBytesFull(state.ToArray());
          byte[] payload = writer.ToArray();
          foreach (NetworkConnection conn in _connections)
            if (conn != null && conn.isConnected && conn.isReady) conn.SendBytes(MsgType.UpdateVars, behaviour.GetNetworkChannel(), payload);
        }
      }
    }
  }

  /// <summary>The hidden object whose Update drives the networking each frame: dirty state out, pings for the round-trip time.</summary>
  internal sealed class NetworkDriver : MonoBehaviour
  {
    private static NetworkDriver _instance;

    internal static void Ensure()
    {
      if (_instance) return;
      var go = new GameObject("UNET Driver");
      go.hideFlags = HideFlags.HideAndDontSave;
      DontDestroyOnLoad(go);
      _instance = go.AddComponent<NetworkDriver>();
    }

    private void Update()
    {
      if (NetworkServer.active) NetworkServer.SendDirtyState();
      NetworkClient.UpdateClients();
    }
  }
}
