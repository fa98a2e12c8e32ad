// Stand-in for UNET's NetworkClient: connects to a NetworkServer over TCP (or in process, for the host's own client),
// dispatches the server's messages by id and measures the round-trip time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
  public class NetworkClient
  {
    private const float PingInterval = 1f;

    private static readonly List<NetworkClient> _allClients = new List<NetworkClient>();
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    private readonly Dictionary<short, NetworkMessageDelegate> _handlers = new Dictionary<short, NetworkMessageDelegate>();
    private NetworkConnection _connection;
    private int _rtt;
    private double _lastPing = double.MinValue;

    public NetworkClient()
    {
      _allClients.Add(this);
      _handlers[MsgType.Ping] = OnPing;
    }

    public static List<NetworkClient> allClients { get { return _allClients; } }

    public NetworkConnection connection { get { return _connection; } }
    public bool isConnected { get { return _connection != null && _connection.isConnected; } }
    public string serverIp { get; private set; }
    public int serverPort { get; private set; }

    public void RegisterHandler(short msgType, NetworkMessageDelegate handler) { _handlers[msgType] = handler; }

    /// <summary>Connects in the background; the Connect handler runs on the loop once connected, the Disconnect handler
    /// if the connection cannot be made.</summary>
    public void Connect(string serverIp, int serverPort)
    {
      this.serverIp = serverIp;
      this.serverPort = serverPort;
      ClientScene.RegisterSystemHandlers(this);
      var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      var conn = new TcpConnection(socket) { connectionId = 1, hostId = 0, address = serverIp, _handlers = _handlers, _onClosed = OnClosed };
      _connection = conn;
      NetworkDriver.Ensure();
      new Thread(() =>
      {
        try
        {
          IPAddress ip;
          if (!IPAddress.TryParse(serverIp, out ip))
            ip = Dns.GetHostAddresses(serverIp).First(a => a.AddressFamily == AddressFamily.InterNetwork);
          socket.Connect(ip, serverPort);
          Engine.Post(() => Connected(conn));
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
        {
          Engine.Post(() => ConnectFailed(conn, e.Message));
        }
      }) { IsBackground = true, Name = "UNET connect" }.Start();
    }

    /// <summary>Links this client to the server of the same program (host mode).</summary>
    internal void ConnectLocal()
    {
      serverIp = "localServer";
      ClientScene.RegisterSystemHandlers(this);
      var clientEnd = new LocalConnection { connectionId = 0, address = "localClient", _handlers = _handlers, _onClosed = OnClosed };
      var serverEnd = new LocalConnection { address = "localServer", Peer = clientEnd };
      clientEnd.Peer = serverEnd;
      _connection = clientEnd;
      NetworkServer.AddLocalConnection(serverEnd);
      clientEnd.MarkConnected();
      Engine.Post(() => clientEnd.InvokeHandler(MsgType.Connect, new byte[0], Channels.DefaultReliable));
    }

    private void Connected(TcpConnection conn)
    {
      if (_connection != conn) { conn.Close(); return; }
      conn.MarkConnected();
      conn.StartReceiving();
      conn.InvokeHandler(MsgType.Connect, new byte[0], Channels.DefaultReliable);
    }

    private void ConnectFailed(TcpConnection conn, string reason)
    {
      if (_connection != conn) return;
      if (LogFilter.logWarn) Debug.LogWarning("NetworkClient cannot connect to " + serverIp + ":" + serverPort + ": " + reason);
      conn.InvokeHandler(MsgType.Disconnect, new byte[0], Channels.DefaultReliable);
    }

    private void OnClosed(NetworkConnection conn, int error)
    {
      ClientScene.HandleClientDisconnect(conn);
      if (error != 0)
      {
        var writer = new NetworkWriter();
        writer.Write(error);
        conn.InvokeHandler(MsgType.Error, writer.ToArray(), Channels.DefaultReliable);
      }
      conn.InvokeHandler(MsgType.Disconnect, new byte[0], Channels.DefaultReliable);
    }

    public bool Send(short msgType, MessageBase msg) { return SendByChannel(msgType, msg, Channels.DefaultReliable); }
    public bool SendUnreliable(short msgType, MessageBase msg) { return SendByChannel(msgType, msg, Channels.DefaultUnreliable); }

    public bool SendByChannel(short msgType, MessageBase msg, int channelId)
    {
      if (_connection == null)
      {
        if (LogFilter.logError) Debug.LogError("NetworkClient Send with no connection");
        return false;
      }
      return _connection.SendByChannel(msgType, msg, channelId);
    }

    /// <summary>The last measured round-trip time to the server, in milliseconds.</summary>
    public int GetRTT() { return _rtt; }

    /// <summary>Closes the connection; this side's Disconnect handler is not called.</summary>
    public void Disconnect()
    {
      if (_connection == null) return;
      ClientScene.HandleClientDisconnect(_connection);
      _connection.Disconnect();
    }

    public void Shutdown()
    {
      Disconnect();
      _connection = null;
      _allClients.Remove(this);
    }

    internal static void UpdateClients()
    {
      double now = _clock.Elapsed.TotalSeconds;
      foreach (NetworkClient client in _allClients.ToArray())
      {
        if (!client.isConnected || now - client._lastPing < PingInterval) continue;
        client._lastPing = now;
        client._connection.SendBytes(MsgType.Ping, Channels.DefaultUnreliable, BitConverter.GetBytes(now));
      }
    }

    private void OnPing(NetworkMessage netMsg)
    {
      double sent = BitConverter.ToDouble(netMsg.reader.ReadBytes(8), 0);
      _rtt = (int)Math.Round((_clock.Elapsed.TotalSeconds - sent) * 1000.0);
    }
  }
}
