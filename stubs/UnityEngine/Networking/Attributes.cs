// Stand-in for UNET's script attributes. Without code weaving SyncVar and ClientRpc change nothing (an Rpc method runs where
// it is called); NetworkSettings gives a NetworkBehaviour's default channel and send interval.
using System;

namespace UnityEngine.Networking
{
  [AttributeUsage(AttributeTargets.Class)]
  public class NetworkSettingsAttribute : Attribute
  {
    public int channel = Channels.DefaultReliable;
    public float sendInterval = 0.1f;
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class SyncVarAttribute : Attribute
  {
    public string hook;
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class ClientRpcAttribute : Attribute
  {
    public int channel = Channels.DefaultReliable;
  }
}
