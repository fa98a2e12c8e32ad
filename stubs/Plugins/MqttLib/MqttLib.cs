// Stand-in for the MqttLib MQTT client library, as a thin adapter over the MQTTnet package.
using System;
using System.Buffers;
using System.Net.Security;
using System.Text;
using System.Threading;
using MQTTnet;

namespace MqttLib
{
  /// <summary>Result reported by IMqtt.InitClient: Connecting once the connection attempt has started.</summary>
  public enum NetWorkState
  {
    Connecting,
    Success,
    Fail
  }

  public enum MqttConnectionState
  {
    Connected,
    Connecting,
    Disconnected
  }

  public delegate bool PublishArrivedDelegate(object sender, PublishArrivedArgs e);

  public class MqttPayload
  {
    private readonly byte[] _bytes;

    public MqttPayload(byte[] bytes) { _bytes = bytes ?? new byte[0]; }
    public MqttPayload(string text) : this(Encoding.UTF8.GetBytes(text ?? string.Empty)) { }

    public byte[] TrimmedBuffer { get { return _bytes; } }

    public static implicit operator MqttPayload(string text) { return new MqttPayload(text); }
    public static explicit operator string(MqttPayload payload) { return payload == null ? null : Encoding.UTF8.GetString(payload._bytes); }

    public override string ToString() { return (string)this; }
  }

  public class PublishArrivedArgs : EventArgs
  {
    public PublishArrivedArgs(string topic, MqttPayload payload)
    {
      Topic = topic;
      Payload = payload;
    }

    public string Topic { get; private set; }
    public MqttPayload Payload { get; private set; }
  }

  public class CompleteArgs : EventArgs
  {
    public CompleteArgs(int messageId) { MessageID = messageId; }

    public int MessageID { get; private set; }
  }

  public class MqttNotConnectedException : Exception
  {
    public MqttNotConnectedException(string message) : base(message) { }
  }

  public class MqttBrokerUnavailableException : Exception
  {
    public MqttBrokerUnavailableException(string message, Exception inner) : base(message, inner) { }
  }

  public interface IMqtt
  {
    event EventHandler Connected;
    event EventHandler ConnectionLost;
    event PublishArrivedDelegate PublishArrived;
    event EventHandler<CompleteArgs> Subscribed;

    bool IsConnected { get; }

    /// <summary>Starts connecting to host:port; onInit gets Connecting (then Connected or ConnectionLost follows) or Fail.</summary>
    void InitClient(string host, int port, bool useSsl, RemoteCertificateValidationCallback validateCertificate, Action<NetWorkState> onInit);
    int Publish(string topic, MqttPayload payload);
    int Subscribe(string topic);
    int Unsubscribe(string[] topics);
    void Disconnect();
  }

  public static class MqttClientFactory
  {
    /// <summary>The broker address is given later to InitClient; connString is kept for the library's signature.</summary>
    public static IMqtt CreateClient(string connString, string clientId, string username, string password, object persistence)
    {
      return new MqttnetClient(clientId, username, password);
    }
  }

  /// <summary>IMqtt over an MQTTnet client. Events are raised on MQTTnet's threads.</summary>
  internal sealed class MqttnetClient : IMqtt
  {
    private readonly IMqttClient _client = new MQTTnet.MqttClientFactory().CreateMqttClient();
    private readonly string _clientId;
    private readonly string _username;
    private readonly string _password;
    private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
    private int _lastMessageId;
    private volatile bool _disconnecting;

    public event EventHandler Connected;
    public event EventHandler ConnectionLost;
    public event PublishArrivedDelegate PublishArrived;
    public event EventHandler<CompleteArgs> Subscribed;

    public MqttnetClient(string clientId, string username, string password)
    {
      _clientId = clientId;
      _username = username;
      _password = password;
      _client.ApplicationMessageReceivedAsync += OnMessageReceived;
      _client.DisconnectedAsync += OnDisconnected;
    }

    public bool IsConnected { get { return _client.IsConnected; } }

    public void InitClient(string host, int port, bool useSsl, RemoteCertificateValidationCallback validateCertificate, Action<NetWorkState> onInit)
    {
      MqttClientOptions options;
      try
      {
        var builder = new MqttClientOptionsBuilder()
          .WithTcpServer(host, port)
          .WithClientId(_clientId)
          .WithCredentials(_username, _password)
          .WithCleanSession(true);
        if (useSsl)
        {
          builder.WithTlsOptions(tls =>
          {
            tls.UseTls(true).WithTargetHost(host);
            if (validateCertificate != null)
              tls.WithCertificateValidationHandler(e => validateCertificate(this, e.Certificate, e.Chain, e.SslPolicyErrors));
          });
        }
        options = builder.Build();
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogWarning("MQTT options rejected: " + e.Message);
        onInit(NetWorkState.Fail);
        return;
      }

      onInit(NetWorkState.Connecting);
      ConnectAsync(options);
    }

    private async void ConnectAsync(MqttClientOptions options)
    {
      try
      {
        await _client.ConnectAsync(options, _cancel.Token);
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogWarning("MQTT connect failed: " + e.Message);
        Raise(ConnectionLost);
        return;
      }
      Raise(Connected);
    }

    private void Raise(EventHandler handler)
    {
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    private System.Threading.Tasks.Task OnDisconnected(MqttClientDisconnectedEventArgs e)
    {
      // A failed connect is reported by ConnectAsync; a Disconnect() call reports nothing.
      if (e.ClientWasConnected && !_disconnecting)
        Raise(ConnectionLost);
      return System.Threading.Tasks.Task.CompletedTask;
    }

    private System.Threading.Tasks.Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
    {
      var handler = PublishArrived;
      if (handler != null)
        handler(this, new PublishArrivedArgs(e.ApplicationMessage.Topic, new MqttPayload(e.ApplicationMessage.Payload.ToArray())));
      return System.Threading.Tasks.Task.CompletedTask;
    }

    private int NextMessageId()
    {
      if (!_client.IsConnected)
        throw new MqttNotConnectedException("Not connected to the MQTT broker");
      return Interlocked.Increment(ref _lastMessageId);
    }

    public int Publish(string topic, MqttPayload payload)
    {
      int id = NextMessageId();
      Report(_client.PublishBinaryAsync(topic, payload.TrimmedBuffer), "publish to " + topic);
      return id;
    }

    public int Subscribe(string topic)
    {
      int id = NextMessageId();
      _client.SubscribeAsync(topic).ContinueWith(t =>
      {
        if (t.IsFaulted)
        {
          UnityEngine.Debug.LogWarning("MQTT subscribe to " + topic + " failed: " + t.Exception.GetBaseException().Message);
          return;
        }
        var handler = Subscribed;
        if (handler != null)
          handler(this, new CompleteArgs(id));
      });
      return id;
    }

    public int Unsubscribe(string[] topics)
    {
      int id = NextMessageId();
      var builder = new MqttClientUnsubscribeOptionsBuilder();
      foreach (string topic in topics)
        builder.WithTopicFilter(topic);
      Report(_client.UnsubscribeAsync(builder.Build(), CancellationToken.None), "unsubscribe");
      return id;
    }

    public void Disconnect()
    {
      _disconnecting = true;
      _cancel.Cancel();
      if (!_client.IsConnected)
        return;
      try
      {
        _client.DisconnectAsync(new MqttClientDisconnectOptions(), CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
      }
      catch (AggregateException e)
      {
        UnityEngine.Debug.LogWarning("MQTT disconnect: " + e.GetBaseException().Message);
      }
    }

    private static void Report(System.Threading.Tasks.Task task, string what)
    {
      task.ContinueWith(t => UnityEngine.Debug.LogWarning("MQTT " + what + " failed: " + t.Exception.GetBaseException().Message),
        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }
  }
}
