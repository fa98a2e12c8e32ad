// Stand-in for UNET's NetworkConnection: one end of a link between a server and a client, over loopback TCP or, for the
// host's own client, in process. Received messages are handed to the handler registered for their id on the engine loop.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
  public class NetworkConnection : IDisposable
  {
    public int hostId = -1;
    public int connectionId = -1;
    public bool isReady;
    public string address;
    public float lastMessageTime;

    private readonly List<PlayerController> _playerControllers = new List<PlayerController>();
    private bool _connected;
    private bool _closeHandled;
    private int _msgsIn, _bytesIn, _msgsOut, _bytesOut;

    /// <summary>The handlers by message id; shared with the NetworkServer or NetworkClient that owns the connection.</summary>
    internal Dictionary<short, NetworkMessageDelegate> _handlers = new Dictionary<short, NetworkMessageDelegate>();
    /// <summary>Runs on the loop once the link is gone, with a transport error code or 0.</summary>
    internal Action<NetworkConnection, int> _onClosed;
    /// <summary>Whether this side also hears of its own Disconnect (the server does, as UNET's transport reports it).</summary>
    internal bool _reportOwnDisconnect;

    public bool isConnected { get { return _connected; } }
    public List<PlayerController> playerControllers { get { return _playerControllers; } }

    public void RegisterHandler(short msgType, NetworkMessageDelegate handler) { _handlers[msgType] = handler; }

    public virtual bool Send(short msgType, MessageBase msg) { return SendByChannel(msgType, msg, Channels.DefaultReliable); }
    public virtual bool SendUnreliable(short msgType, MessageBase msg) { return SendByChannel(msgType, msg, Channels.DefaultUnreliable); }

    public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
    {
      var writer = new NetworkWriter();
      msg.Serialize(writer);
      return SendBytes(msgType, channelId, writer.ToArray());
    }

    internal bool SendBytes(short msgType, int channelId, byte[] payload)
    {
      if (!_connected)
      {
        if (LogFilter.logError) Debug.LogError("Send of message " + msgType + " on connection " + connectionId + ", which is not connected");
        return false;
      }
      _msgsOut++;
      _bytesOut += payload.Length;
      return Transmit(msgType, channelId, payload);
    }

    internal virtual bool Transmit(short msgType, int channelId, byte[] payload) { return false; }
    internal virtual void Close() { }

    public virtual void Disconnect()
    {
      if (!_connected) return;
      _connected = false;
      isReady = false;
      Close();
      if (_reportOwnDisconnect) Engine.Post(() => Closed(0));
      else _closeHandled = true;
    }

    /// <summary>UNET frees channel buffers here; this transport has none, the link closes on Disconnect.</summary>
    public void Dispose() { }

    public void GetStatsIn(out int numMsgs, out int numBytes) { numMsgs = _msgsIn; numBytes = _bytesIn; }
    public void GetStatsOut(out int numMsgs, out int numBytes) { numMsgs = _msgsOut; numBytes = _bytesOut; }
    public void ResetStats() { _msgsIn = _bytesIn = _msgsOut = _bytesOut = 0; }

    public bool InvokeHandler(NetworkMessage netMsg)
    {
      NetworkMessageDelegate handler;
      if (!_handlers.TryGetValue(netMsg.msgType, out handler)) return false;
      try { handler(netMsg); }
      catch (Exception e) { Debug.LogException(e); }
      return true;
    }

    internal bool InvokeHandler(short msgType, byte[] payload, int channelId)
    {
      return InvokeHandler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(payload), channelId = channelId });
    }

    internal void MarkConnected() { _connected = true; _closeHandled = false; }

    /// <summary>A message from the other end, on the loop.</summary>
    internal void Receive(short msgType, int channelId, byte[] payload)
    {
      if (!_connected) return;
      _msgsIn++;
      _bytesIn += payload.Length;
      lastMessageTime = Time.realtimeSinceStartup;
      if (!InvokeHandler(msgType, payload, channelId) && LogFilter.logError)
        Debug.LogError("Unknown message ID " + msgType + " connId:" + connectionId);
    }

    /// <summary>The link is gone (closed by the other end, failed, or our own Disconnect where reported), on the loop.</summary>
    internal void Closed(int error)
    {
      if (_closeHandled) return;
      _closeHandled = true;
      _connected = false;
      isReady = false;
      Close();
      if (_onClosed != null) _onClosed(this, error);
    }

    public override string ToString()
    {
      return string.Format("hostId: {0} connectionId: {1} isReady: {2}", hostId, connectionId, isReady);
    }
  }

  /// <summary>A connection over a TCP socket. A frame is its length (int), the message id (short), the channel (byte) and
  /// the payload; a background thread reads frames and posts them to the engine loop.</summary>
  internal sealed class TcpConnection : NetworkConnection
  {
    private readonly Socket _socket;
    private readonly object _sendLock = new object();

    public TcpConnection(Socket socket)
    {
      _socket = socket;
      _socket.NoDelay = true;
    }

    public Socket Socket { get { return _socket; } }

    public void StartReceiving()
    {
      if (_socket.RemoteEndPoint is IPEndPoint remote) address = remote.Address.ToString();
      new Thread(ReceiveLoop) { IsBackground = true, Name = "UNET receive " + connectionId }.Start();
    }

    private void ReceiveLoop()
    {
      int error = 0;
      try
      {
        var header = new byte[4];
        while (ReadExactly(header))
        {
          var frame = new byte[BitConverter.ToInt32(header, 0)];
          if (frame.Length < 3 || !ReadExactly(frame)) break;
          short msgType = BitConverter.ToInt16(frame, 0);
          int channelId = frame[2];
          var payload = new byte[frame.Length - 3];
          Buffer.BlockCopy(frame, 3, payload, 0, payload.Length);
          Engine.Post(() => Receive(msgType, channelId, payload));
        }
      }
      catch (SocketException e) { error = (int)e.SocketErrorCode; }
      catch (ObjectDisposedException) { }
      Engine.Post(() => Closed(error));
    }

    private bool ReadExactly(byte[] buffer)
    {
      int read = 0;
      while (read < buffer.Length)
      {
        int n = _socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
        if (n == 0) return false;
        read += n;
      }
      return true;
    }

    internal override bool Transmit(short msgType, int channelId, byte[] payload)
    {
      var frame = new byte[7 + payload.Length];
      BitConverter.GetBytes(3 + payload.Length).CopyTo(frame, 0);
      BitConverter.GetBytes(msgType).CopyTo(frame, 4);
      frame[6] = (byte)channelId;
      payload.CopyTo(frame, 7);
      try
      {
        lock (_sendLock) _socket.Send(frame);
        return true;
      }
      catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
      {
        if (LogFilter.logWarn) Debug.LogWarning("Send of message " + msgType + " on connection " + connectionId + " failed: " + e.Message);
        int error = e is SocketException se ? (int)se.SocketErrorCode : 0;
        Engine.Post(() => Closed(error));
        return false;
      }
    }

    internal override void Close()
    {
      try { _socket.Shutdown(SocketShutdown.Both); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
      _socket.Close();
    }
  }

  /// <summary>One end of the in-process link between the host's server and its own client; what one end sends, the
  /// other receives on the next frame.</summary>
  internal sealed class LocalConnection : NetworkConnection
  {
    internal LocalConnection Peer;

    internal override bool Transmit(short msgType, int channelId, byte[] payload)
    {
      LocalConnection peer = Peer;
      Engine.Post(() => peer.Receive(msgType, channelId, payload));
      return true;
    }

    internal override void Close()
    {
      LocalConnection peer = Peer;
      Engine.Post(() => peer.Closed(0));
    }
  }
}
