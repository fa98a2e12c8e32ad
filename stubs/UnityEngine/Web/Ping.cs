// Stand-in for Unity's UnityEngine.Ping: a real ICMP echo (System.Net.NetworkInformation.Ping) in the background.
using System;

namespace UnityEngine
{
  public sealed class Ping : IDisposable
  {
    private volatile bool _isDone;
    private volatile int _time = -1;

    public Ping(string address)
    {
      ip = address;
      System.Threading.Tasks.Task.Run(async () =>
      {
        try
        {
          using (var ping = new System.Net.NetworkInformation.Ping())
          {
            var reply = await ping.SendPingAsync(address, 4000);
            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success) _time = (int)reply.RoundtripTime;
          }
        }
        catch (Exception)
        {
          _time = -1;
        }
        _isDone = true;
      });
    }

    public string ip { get; private set; }
    public bool isDone { get { return _isDone; } }

    /// <summary>Round trip in milliseconds; -1 while running or when the host didn't answer.</summary>
    public int time { get { return _isDone ? _time : -1; } }

    public void DestroyPing() { }
    public void Dispose() { }
  }
}
