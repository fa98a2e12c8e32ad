// Stand-in for UNET's NetworkIdentity: the component that gives an object its network id, asset or scene id, owner and
// server/client/local-player roles, and carries its NetworkBehaviours' state.
using System;

namespace UnityEngine.Networking
{
  [DisallowMultipleComponent]
  public sealed class NetworkIdentity : MonoBehaviour
  {
    [SerializeField] private uint _sceneId;
    [SerializeField] private NetworkHash128 _assetId;
    private NetworkInstanceId _netId;
    private bool _isServer;
    private bool _isClient;
    private bool _isLocalPlayer;
    private NetworkConnection _connectionToServer;
    private NetworkConnection _connectionToClient;
    private short _playerControllerId = -1;

    public NetworkInstanceId netId { get { return _netId; } }
    public NetworkSceneId sceneId { get { return new NetworkSceneId(_sceneId); } }

    /// <summary>The prefab's asset id, by which clients find what to spawn (set when the prefab is made).</summary>
    public NetworkHash128 assetId { get { return _assetId; } set { _assetId = value; } }

    public bool isServer { get { return _isServer && NetworkServer.active; } }
    public bool isClient { get { return _isClient; } }
    public bool isLocalPlayer { get { return _isLocalPlayer; } }
    public NetworkConnection connectionToServer { get { return _connectionToServer; } }
    public NetworkConnection connectionToClient { get { return _connectionToClient; } }
    public short playerControllerId { get { return _playerControllerId; } }

    /// <summary>Sets the id of an object placed in a scene, the same in every program that loads the scene.</summary>
    public void ForceSceneId(int newSceneId) { _sceneId = (uint)newSceneId; }

    internal NetworkBehaviour[] Behaviours { get { return GetComponents<NetworkBehaviour>(); } }

    internal void StartOnServer(NetworkInstanceId netId)
    {
      _netId = netId;
      _isServer = true;
      foreach (NetworkBehaviour behaviour in Behaviours) Call(behaviour.OnStartServer);
    }

    internal void ClearServer()
    {
      _isServer = false;
      _connectionToClient = null;
    }

    internal void SetOwner(NetworkConnection conn, short playerControllerId)
    {
      _connectionToClient = conn;
      _playerControllerId = playerControllerId;
    }

    internal void StartOnClient(NetworkInstanceId netId)
    {
      _netId = netId;
      if (_isClient) return;
      _isClient = true;
      foreach (NetworkBehaviour behaviour in Behaviours) Call(behaviour.OnStartClient);
    }

    internal void ClearClient()
    {
      _isClient = false;
      _isLocalPlayer = false;
      _connectionToServer = null;
    }

    internal void SetLocalPlayer(NetworkConnection conn, short playerControllerId)
    {
      _connectionToServer = conn;
      _playerControllerId = playerControllerId;
      if (_isLocalPlayer) return;
      _isLocalPlayer = true;
      foreach (NetworkBehaviour behaviour in Behaviours) Call(behaviour.OnStartLocalPlayer);
    }

    /// <summary>Each NetworkBehaviour's OnSerialize output, length-prefixed, in component order.</summary>
    internal byte[] SerializeAll(bool initialState)
    {
      var writer = new NetworkWriter();
      foreach (NetworkBehaviour behaviour in Behaviours)
      {
        var state = new NetworkWriter();
        try { behaviour.OnSerialize(state, initialState); }
        catch (Exception e) { Debug.LogException(e); }
        writer.WriteBytesFull(state.ToArray());
      }
      return writer.ToArray();
    }

    internal void DeserializeAll(byte[] payload, bool initialState)
    {
      var reader = new NetworkReader(payload);
      NetworkBehaviour[] behaviours = Behaviours;
      for (int i = 0; i < behaviours.Length && reader.Position < reader.Length; i++)
        Deserialize(behaviours[i], reader.ReadBytesAndSize(), initialState);
    }

    internal static void Deserialize(NetworkBehaviour behaviour, byte[] state, bool initialState)
    {
      try { behaviour.OnDeserialize(new NetworkReader(state), initialState); }
      catch (Exception e) { Debug.LogException(e); }
    }

    private static void Call(Action callback)
    {
      try { callback(); }
      catch (Exception e) { Debug.LogException(e); }
    }

    private void OnDestroy()
    {
      if (_isServer && NetworkServer.active) NetworkServer.Unspawn(this);
    }
  }
}
