// Stand-in for UNET's ClientScene: the client's side of the networked objects. It readies the connection, asks for
// players, and creates, updates and removes the objects the server spawns (through registered prefabs or spawn handlers).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
  public class ClientScene
  {
    private static readonly Dictionary<NetworkInstanceId, NetworkIdentity> _objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
    private static readonly Dictionary<NetworkHash128, GameObject> _prefabs = new Dictionary<NetworkHash128, GameObject>();
    private static readonly Dictionary<NetworkHash128, SpawnDelegate> _spawnHandlers = new Dictionary<NetworkHash128, SpawnDelegate>();
    private static readonly Dictionary<NetworkHash128, UnSpawnDelegate> _unspawnHandlers = new Dictionary<NetworkHash128, UnSpawnDelegate>();
    private static readonly Dictionary<NetworkInstanceId, short> _pendingOwners = new Dictionary<NetworkInstanceId, short>();
    private static readonly List<PlayerController> _localPlayers = new List<PlayerController>();

    public static NetworkConnection readyConnection { get; private set; }
    public static bool ready { get; private set; }
    public static List<PlayerController> localPlayers { get { return _localPlayers; } }

    /// <summary>Tells the server this client is ready for spawned objects; there is one ready connection.</summary>
    public static bool Ready(NetworkConnection conn)
    {
      if (ready)
      {
        if (LogFilter.logError) Debug.LogError("A connection has already been set as ready. There can only be one.");
        return false;
      }
      if (conn == null)
      {
        if (LogFilter.logError) Debug.LogError("Ready() called with invalid connection object: conn=null");
        return false;
      }
      if (!conn.SendBytes(MsgType.Ready, Channels.DefaultReliable, new byte[0])) return false;
      ready = true;
      readyConnection = conn;
      conn.isReady = true;
      return true;
    }

    public static bool AddPlayer(short playerControllerId) { return AddPlayer(null, playerControllerId); }

    /// <summary>Asks the server for a player object; the server's OnServerAddPlayer decides.</summary>
    public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId)
    {
      if (readyConn == null)
      {
        if (!ready)
        {
          if (LogFilter.logError) Debug.LogError("Must call AddPlayer() with a connection the first time to become ready.");
          return false;
        }
      }
      else if (!ready && !Ready(readyConn)) return false;
      // UNET's AddPlayer also rejects a negative playerControllerId, or one above its per-client
      // maximum, before this point. This stub accepts any short and refuses only an id whose
      // player object still exists.
      if (_localPlayers.Any(p => p.playerControllerId == playerControllerId && p.gameObject))
      {
        if (LogFilter.logError) Debug.LogError("ClientScene::AddPlayer: playerControllerId of " + playerControllerId + " already in use.");
        return false;
      }
      var writer = new NetworkWriter();
      writer.Write(playerControllerId);
      return readyConnection.SendBytes(MsgType.AddPlayer, Channels.DefaultReliable, writer.ToArray());
    }

    /// <summary>Gives up a local player: the server is told and the player object is destroyed here.</summary>
    public static bool RemovePlayer(short playerControllerId)
    {
      PlayerController player = _localPlayers.Find(p => p.playerControllerId == playerControllerId);
      if (player == null || readyConnection == null)
      {
        if (LogFilter.logError) Debug.LogError("Failed to find player ID " + playerControllerId);
        return false;
      }
      var writer = new NetworkWriter();
      writer.Write(playerControllerId);
      readyConnection.SendBytes(MsgType.RemovePlayer, Channels.DefaultReliable, writer.ToArray());
      _localPlayers.Remove(player);
      if (player.gameObject) Object.Destroy(player.gameObject);
      return true;
    }

    public static void RegisterPrefab(GameObject prefab)
    {
      NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
      if (identity == null)
      {
        if (LogFilter.logError) Debug.LogError("Could not register '" + prefab.name + "' since it contains no NetworkIdentity component");
        return;
      }
      _prefabs[identity.assetId] = prefab;
    }

    public static void RegisterSpawnHandler(NetworkHash128 assetId, SpawnDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
    {
      if (spawnHandler == null || unspawnHandler == null)
      {
        if (LogFilter.logError) Debug.LogError("RegisterSpawnHandler custom spawn function null for " + assetId);
        return;
      }
      _spawnHandlers[assetId] = spawnHandler;
      _unspawnHandlers[assetId] = unspawnHandler;
    }

    public static void UnregisterSpawnHandler(NetworkHash128 assetId)
    {
      _spawnHandlers.Remove(assetId);
      _unspawnHandlers.Remove(assetId);
    }

    /// <summary>Removes every object spawned from the server on this client (scene objects are deactivated).</summary>
    public static void DestroyAllClientObjects()
    {
      foreach (NetworkIdentity identity in _objects.Values.ToArray())
        if (identity && !identity.isServer) Unspawn(identity);
      _objects.Clear();
      _pendingOwners.Clear();
      _localPlayers.Clear();
    }

    /// <summary>A new run registers its own prefabs and spawn handlers (Engine.Reset).</summary>
    internal static void Reset()
    {
      _prefabs.Clear();
      _spawnHandlers.Clear();
      _unspawnHandlers.Clear();
    }

    internal static void RegisterSystemHandlers(NetworkClient client)
    {
      client.RegisterHandler(MsgType.ObjectSpawn, OnObjectSpawn);
      client.RegisterHandler(MsgType.ObjectSpawnScene, OnObjectSpawnScene);
      client.RegisterHandler(MsgType.ObjectDestroy, OnObjectDestroy);
      client.RegisterHandler(MsgType.UpdateVars, OnUpdateVars);
      client.RegisterHandler(MsgType.Owner, OnOwner);
    }

    internal static void HandleClientDisconnect(NetworkConnection conn)
    {
      if (readyConnection != conn) return;
      ready = false;
      readyConnection = null;
    }

    // ----- host mode: the local client shares the server's objects -----

    internal static void AddLocalObject(NetworkIdentity identity)
    {
      _objects[identity.netId] = identity;
      identity.StartOnClient(identity.netId);
      CheckForOwner(identity);
    }

    internal static void RemoveLocalObject(NetworkIdentity identity)
    {
      _objects.Remove(identity.netId);
      _localPlayers.RemoveAll(p => p.gameObject == identity.gameObject);
      identity.ClearClient();
    }

    internal static void SetLocalPlayer(NetworkIdentity identity, short playerControllerId)
    {
      _localPlayers.RemoveAll(p => p.playerControllerId == playerControllerId);
      _localPlayers.Add(new PlayerController(identity.gameObject, playerControllerId));
      identity.SetLocalPlayer(readyConnection, playerControllerId);
    }

    // ----- messages from the server -----

    private static void OnObjectSpawn(NetworkMessage netMsg)
    {
      NetworkInstanceId netId = netMsg.reader.ReadNetworkId();
      NetworkHash128 assetId = netMsg.reader.ReadNetworkHash128();
      Vector3 position = netMsg.reader.ReadVector3();
      Quaternion rotation = netMsg.reader.ReadQuaternion();
      byte[] payload = netMsg.reader.ReadBytesAndSize();

      NetworkIdentity identity;
      if (_objects.TryGetValue(netId, out identity) && identity)
      {
        ApplySpawn(identity, netId, position, rotation, payload);
        return;
      }
      GameObject go = null;
      SpawnDelegate handler;
      GameObject prefab;
      if (_prefabs.TryGetValue(assetId, out prefab) && prefab) go = Object.Instantiate(prefab, position, rotation);
      else if (_spawnHandlers.TryGetValue(assetId, out handler)) go = handler(position, assetId);
      else
      {
        if (LogFilter.logError) Debug.LogError("Failed to spawn server object, did you forget to add it to the NetworkManager? assetId=" + assetId + " netId=" + netId);
        return;
      }
      identity = go != null ? go.GetComponent<NetworkIdentity>() : null;
      if (identity == null)
      {
        if (LogFilter.logError) Debug.LogError("Client object spawned for " + assetId + " does not have a NetworkIdentity");
        return;
      }
      identity.assetId = assetId;
      ApplySpawn(identity, netId, position, rotation, payload);
    }

    private static void OnObjectSpawnScene(NetworkMessage netMsg)
    {
      NetworkInstanceId netId = netMsg.reader.ReadNetworkId();
      NetworkSceneId sceneId = netMsg.reader.ReadSceneId();
      Vector3 position = netMsg.reader.ReadVector3();
      Quaternion rotation = netMsg.reader.ReadQuaternion();
      byte[] payload = netMsg.reader.ReadBytesAndSize();

      NetworkIdentity identity = Engine.AllGameObjects()
        .Select(go => go.GetComponent<NetworkIdentity>())
        .FirstOrDefault(id => id != null && !id.isServer && id.sceneId == sceneId && (!id.isClient || id.netId == netId));
      if (identity == null)
      {
        if (LogFilter.logError) Debug.LogError("Spawn scene object not found for " + sceneId);
        return;
      }
      identity.gameObject.SetActive(true);
      ApplySpawn(identity, netId, position, rotation, payload);
    }

    private static void ApplySpawn(NetworkIdentity identity, NetworkInstanceId netId, Vector3 position, Quaternion rotation, byte[] payload)
    {
      identity.transform.position = position;
      identity.transform.rotation = rotation;
      identity.DeserializeAll(payload, true);
      _objects[netId] = identity;
      identity.StartOnClient(netId);
      CheckForOwner(identity);
    }

    private static void CheckForOwner(NetworkIdentity identity)
    {
      short playerControllerId;
      if (!_pendingOwners.TryGetValue(identity.netId, out playerControllerId)) return;
      _pendingOwners.Remove(identity.netId);
      SetLocalPlayer(identity, playerControllerId);
    }

    private static void OnOwner(NetworkMessage netMsg)
    {
      NetworkInstanceId netId = netMsg.reader.ReadNetworkId();
      short playerControllerId = netMsg.reader.ReadInt16();
      NetworkIdentity identity;
      if (_objects.TryGetValue(netId, out identity) && identity) SetLocalPlayer(identity, playerControllerId);
      else _pendingOwners[netId] = playerControllerId;
    }

    private static void OnUpdateVars(NetworkMessage netMsg)
    {
      NetworkInstanceId netId = netMsg.reader.ReadNetworkId();
      int index = netMsg.reader.ReadByte();
      byte[] state = netMsg.reader.ReadBytesAndSize();
      NetworkIdentity identity;
      if (!_objects.TryGetValue(netId, out identity) || !identity)
      {
        if (LogFilter.logWarn) Debug.LogWarning("Did not find target for sync message for " + netId);
        return;
      }
      NetworkBehaviour[] behaviours = identity.Behaviours;
      if (index < behaviours.Length) NetworkIdentity.Deserialize(behaviours[index], state, false);
    }

    private static void OnObjectDestroy(NetworkMessage netMsg)
    {
      NetworkInstanceId netId = netMsg.reader.ReadNetworkId();
      NetworkIdentity identity;
      if (!_objects.TryGetValue(netId, out identity)) return;
      _objects.Remove(netId);
      if (identity) Unspawn(identity);
    }

    private static void Unspawn(NetworkIdentity identity)
    {
      _localPlayers.RemoveAll(p => p.gameObject == identity.gameObject);
      identity.ClearClient();
      UnSpawnDelegate handler;
      if (_unspawnHandlers.TryGetValue(identity.assetId, out handler)) handler(identity.gameObject);
      else if (!identity.sceneId.IsEmpty()) identity.gameObject.SetActive(false);
      else Object.Destroy(identity.gameObject);
    }
  }
}
