/*
 * Runs the MqttLib client against an MQTTnet broker hosted in the test on the loopback address and
 * a free port, and against a port where nothing listens. The first test goes through connect,
 * subscribe, publish and receive in protocol order. Each step blocks on a ManualResetEventSlim
 * that the matching client event sets. The second test checks that a failed connect raises
 * ConnectionLost and leaves the client refusing further calls.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MqttLib;
using MQTTnet.Server;
using Xunit;

namespace Game.Tests
{
  public class MqttLibTests
  {
    [Fact]
    public async System.Threading.Tasks.Task ConnectsSubscribesPublishesAndReceives()
    {
      int port = GameFixture.FreePort();
      var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build();
      using (MqttServer server = new MqttServerFactory().CreateMqttServer(options))
      {
        await server.StartAsync();
        IMqtt client = MqttClientFactory.CreateClient(string.Empty, "player-1", "user", "user", null);
        var connected = new ManualResetEventSlim();
        var subscribed = new ManualResetEventSlim();
        var arrived = new ManualResetEventSlim();
        int subscribedId = -1;
        string received = null;
        client.Connected += (s, e) => connected.Set();
        client.Subscribed += (s, e) => { subscribedId = e.MessageID; subscribed.Set(); };
        client.PublishArrived += (s, e) => { received = e.Topic + ":" + (string)e.Payload; arrived.Set(); return true; };

        NetWorkState init = NetWorkState.Fail;
        // The callback has already been called with Connecting when InitClient returns, and the
        // finished connection is signalled later through the Connected event.
        client.InitClient("127.0.0.1", port, false, null, state => init = state);
        Assert.Equal(NetWorkState.Connecting, init);
        Assert.True(connected.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(client.IsConnected);

        int id = client.Subscribe("clan/7");
        Assert.True(subscribed.Wait(TimeSpan.FromSeconds(10)));
        // The id that Subscribe returns must equal the MessageID carried by the Subscribed event.
        Assert.Equal(id, subscribedId);

        client.Publish("clan/7", "{\"text\":\"hi\"}");
        Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
        // The client publishes to the topic it is subscribed to, so the broker delivers the
        // message back to it, and the handler joins topic and payload with a colon.
        Assert.Equal("clan/7:{\"text\":\"hi\"}", received);

        client.Disconnect();
        Assert.False(client.IsConnected);
        await server.StopAsync();
      }
    }

    [Fact]
    public void UnreachableBrokerReportsConnectionLost()
    {
      IMqtt client = MqttClientFactory.CreateClient(string.Empty, "player-2", "user", "user", null);
      var lost = new ManualResetEventSlim();
      client.ConnectionLost += (s, e) => lost.Set();

      client.InitClient("127.0.0.1", GameFixture.FreePort(), false, null, state => { });

      Assert.True(lost.Wait(TimeSpan.FromSeconds(20)));
      Assert.False(client.IsConnected);
      // Once the connection is lost, Subscribe throws.
      Assert.Throws<MqttNotConnectedException>(() => client.Subscribe("clan/7"));
    }
  }
}
