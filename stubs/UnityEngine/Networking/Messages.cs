// Stand-in for UNET's message types: MessageBase, NetworkMessage, the handler and spawn delegates, MsgType and Channels.
namespace UnityEngine.Networking
{
  public delegate void NetworkMessageDelegate(NetworkMessage netMsg);
  public delegate GameObject SpawnDelegate(Vector3 position, NetworkHash128 assetId);
  public delegate void UnSpawnDelegate(GameObject spawned);

  public abstract class MessageBase
  {
    public virtual void Deserialize(NetworkReader reader) { }
    public virtual void Serialize(NetworkWriter writer) { }
  }

  /// <summary>A received message: its id, the connection it came on, its channel and a reader at its payload.</summary>
  public class NetworkMessage
  {
    public short msgType;
    public NetworkConnection conn;
    public NetworkReader reader;
    public int channelId;

    public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
    {
      var msg = new TMsg();
      msg.Deserialize(reader);
      return msg;
    }
  }

  /// <summary>The engine's own message ids; game messages use higher ids.</summary>
  public class MsgType
  {
    public const short ObjectDestroy = 1;
    public const short ObjectSpawn = 3;
    public const short Owner = 4;
    public const short UpdateVars = 8;
    public const short ObjectSpawnScene = 10;
    public const short Connect = 32;
    public const short Disconnect = 33;
    public const short Error = 34;
    public const short Ready = 35;
    public const short NotReady = 36;
    public const short AddPlayer = 37;
    public const short RemovePlayer = 38;
    public const short Ping = 46;
    public const short Highest = 47;
  }

  /// <summary>The two channels every connection has; the game's own channel 2 is carried alike.
  /// All channels are delivered reliably and in order over the one TCP stream.</summary>
  public class Channels
  {
    public const int DefaultReliable = 0;
    public const int DefaultUnreliable = 1;
  }
}
