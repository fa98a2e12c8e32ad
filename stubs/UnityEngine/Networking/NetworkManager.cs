// Stand-in for UNET's NetworkManager: starts and stops the server, the client or both (host), wires their messages to
// the virtual callbacks a game overrides, and counts the players.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
  public class NetworkManager : MonoBehaviour
  {
    public string networkAddress = "localhost";
    public int networkPort = 7777;
    public bool autoCreatePlayer = true;
    /// <summary>Prefabs the client can spawn by their asset id.</summary>
    public List<GameObject> spawnPrefabs = new List<GameObject>();

    public NetworkClient client;
    public bool isNetworkActive;

    /// <summary>The valid players of all connections, the host's own included.</summary>
    public int numPlayers
    {
      get
      {
        return NetworkServer.connections.Concat(NetworkServer.localConnections)
          .Where(conn => conn != null)
          .Sum(conn => conn.playerControllers.Count(pc => pc.IsValid));
      }
    }

    public bool StartServer()
    {
      if (!NetworkServer.Listen(networkPort)) return false;
      NetworkServer.RegisterHandler(MsgType.Connect, msg => OnServerConnect(msg.conn));
      NetworkServer.RegisterHandler(MsgType.Disconnect, msg => OnServerDisconnect(msg.conn));
      NetworkServer.RegisterHandler(MsgType.Ready, msg => OnServerReady(msg.conn));
      NetworkServer.RegisterHandler(MsgType.AddPlayer, msg => OnServerAddPlayer(msg.conn, msg.reader.ReadInt16()));
      NetworkServer.RegisterHandler(MsgType.RemovePlayer, OnServerRemovePlayerMessage);
      NetworkServer.RegisterHandler(MsgType.Error, msg => OnServerError(msg.conn, msg.reader.ReadInt32()));
      isNetworkActive = true;
      OnStartServer();
      return true;
    }

    public NetworkClient StartClient()
    {
      client = new NetworkClient();
      RegisterClientMessages(client);
      client.Connect(networkAddress, networkPort);
      isNetworkActive = true;
      OnStartClient(client);
      return client;
    }

    /// <summary>Starts the server and a client of this same program linked to it by a local connection.</summary>
    public NetworkClient StartHost()
    {
      if (!StartServer()) return null;
      client = new NetworkClient();
      RegisterClientMessages(client);
      client.ConnectLocal();
      OnStartClient(client);
      return client;
    }

    public void StopServer()
    {
      if (!NetworkServer.active) return;
      NetworkServer.Shutdown();
      isNetworkActive = client != null;
    }

    public void StopClient()
    {
      OnStopClient();
      if (client != null)
      {
        client.Disconnect();
        client.Shutdown();
        client = null;
      }
      ClientScene.DestroyAllClientObjects();
      isNetworkActive = NetworkServer.active;
    }

    public void StopHost()
    {
      StopServer();
      StopClient();
    }

    private void RegisterClientMessages(NetworkClient networkClient)
    {
      networkClient.RegisterHandler(MsgType.Connect, msg => OnClientConnect(msg.conn));
      networkClient.RegisterHandler(MsgType.Disconnect, msg => OnClientDisconnect(msg.conn));
      networkClient.RegisterHandler(MsgType.Error, msg => OnClientError(msg.conn, msg.reader.ReadInt32()));
      foreach (GameObject prefab in spawnPrefabs)
        if (prefab != null) ClientScene.RegisterPrefab(prefab);
    }

    private void OnServerRemovePlayerMessage(NetworkMessage netMsg)
    {
      short id = netMsg.reader.ReadInt16();
      PlayerController player = netMsg.conn.playerControllers.Find(pc => pc.playerControllerId == id);
      if (player == null) return;
      OnServerRemovePlayer(netMsg.conn, player);
      netMsg.conn.playerControllers.Remove(player);
    }

    // ----- server callbacks -----

    public virtual void OnStartServer() { }
    public virtual void OnServerConnect(NetworkConnection conn) { }

    public virtual void OnServerDisconnect(NetworkConnection conn) { NetworkServer.DestroyPlayersForConnection(conn); }

    public virtual void OnServerReady(NetworkConnection conn) { NetworkServer.SetClientReady(conn); }

    /// <summary>A game makes the player object here and calls NetworkServer.AddPlayerForConnection.</summary>
    public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
    {
      if (LogFilter.logError) Debug.LogError("OnServerAddPlayer: no player object is made for connection " + conn.connectionId);
    }

    public virtual void OnServerRemovePlayer(NetworkConnection conn, PlayerController player)
    {
      if (player.gameObject != null) NetworkServer.Destroy(player.gameObject);
    }

    public virtual void OnServerError(NetworkConnection conn, int errorCode) { }

    // ----- client callbacks -----

    public virtual void OnStartClient(NetworkClient client) { }
    public virtual void OnStopClient() { }

    public virtual void OnClientConnect(NetworkConnection conn)
    {
      if (ClientScene.ready) return;
      ClientScene.Ready(conn);
      if (autoCreatePlayer) ClientScene.AddPlayer(0);
    }

    public virtual void OnClientDisconnect(NetworkConnection conn) { StopClient(); }

    public virtual void OnClientError(NetworkConnection conn, int errorCode) { }
  }
}
