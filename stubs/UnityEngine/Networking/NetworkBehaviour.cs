// Stand-in for UNET's NetworkBehaviour: a script on a networked object, with its roles, dirty bits and the state
// callbacks (OnSerialize on the server, OnDeserialize on the clients) at the channel and interval of [NetworkSettings].
using System.Reflection;

namespace UnityEngine.Networking
{
  [RequireComponent(typeof(NetworkIdentity))]
  public class NetworkBehaviour : MonoBehaviour
  {
    private uint _syncVarDirtyBits;
    private float _lastSendTime;

    private NetworkIdentity Identity { get { return GetComponent<NetworkIdentity>(); } }

    public bool isServer { get { NetworkIdentity id = Identity; return id != null && id.isServer; } }
    public bool isClient { get { NetworkIdentity id = Identity; return id != null && id.isClient; } }
    public bool isLocalPlayer { get { NetworkIdentity id = Identity; return id != null && id.isLocalPlayer; } }
    public NetworkInstanceId netId { get { NetworkIdentity id = Identity; return id != null ? id.netId : NetworkInstanceId.Zero; } }
    public NetworkConnection connectionToServer { get { NetworkIdentity id = Identity; return id != null ? id.connectionToServer : null; } }
    public NetworkConnection connectionToClient { get { NetworkIdentity id = Identity; return id != null ? id.connectionToClient : null; } }
    public short playerControllerId { get { NetworkIdentity id = Identity; return id != null ? id.playerControllerId : (short)-1; } }

    protected uint syncVarDirtyBits { get { return _syncVarDirtyBits; } }
    internal uint DirtyBits { get { return _syncVarDirtyBits; } }
    internal float LastSendTime { get { return _lastSendTime; } }

    /// <summary>Marks state as changed; the server sends it to the clients at the next send interval.</summary>
    public void SetDirtyBit(uint dirtyBit) { _syncVarDirtyBits |= dirtyBit; }

    public void ClearAllDirtyBits()
    {
      _lastSendTime = Time.time;
      _syncVarDirtyBits = 0;
    }

    public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { return false; }
    public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }

    public virtual int GetNetworkChannel()
    {
      var settings = GetType().GetCustomAttribute<NetworkSettingsAttribute>(true);
      return settings != null ? settings.channel : Channels.DefaultReliable;
    }

    public virtual float GetNetworkSendInterval()
    {
      var settings = GetType().GetCustomAttribute<NetworkSettingsAttribute>(true);
      return settings != null ? settings.sendInterval : 0.1f;
    }

    public virtual void OnStartServer() { }
    public virtual void OnStartClient() { }
    public virtual void OnStartLocalPlayer() { }
  }
}
