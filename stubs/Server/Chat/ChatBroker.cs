// Stand-in for the chat service: an MQTT broker (MQTTnet) that admits the game's users
// (username = password = "battletanks:" + private id) and keeps each topic's messages for /history.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Server.State;

namespace Server
{
    public class ChatBroker
    {
        const string UserPrefix = "battletanks:";
        const int KeptPerTopic = 200;
        readonly GameState _state;
        readonly object _lock;
        readonly Dictionary<string, List<string>> _history = new Dictionary<string, List<string>>();
        MqttServer _server;

        public int Port { get; private set; }

        public ChatBroker(GameState state, object stateLock)
        {
            _state = state;
            _lock = stateLock;
        }

        public void Start(IPAddress address, int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(address, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            var options = new MqttServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(address)
                .WithDefaultEndpointPort(port)
                .Build();
            _server = new MqttServerFactory().CreateMqttServer(options);
            _server.ValidatingConnectionAsync += Validate;
            _server.InterceptingPublishAsync += Record;
            _server.StartAsync().GetAwaiter().GetResult();
        }

        public void Stop()
        {
            if (_server != null)
            {
                _server.StopAsync().GetAwaiter().GetResult();
                _server.Dispose();
                _server = null;
            }
        }

        Task Validate(ValidatingConnectionEventArgs e)
        {
            bool ok = false;
            if (e.UserName != null && e.UserName.StartsWith(UserPrefix) && e.UserName == e.Password)
            {
                lock (_lock)
                {
                    ok = _state.Users.ContainsKey(e.UserName.Substring(UserPrefix.Length).ToLowerInvariant());
                }
            }
            e.ReasonCode = ok ? MqttConnectReasonCode.Success : MqttConnectReasonCode.BadUserNameOrPassword;
            return Task.CompletedTask;
        }

        Task Record(InterceptingPublishEventArgs e)
        {
            string topic = e.ApplicationMessage.Topic;
            string payload = e.ApplicationMessage.ConvertPayloadToString();
            lock (_lock)
            {
                List<string> messages;
                if (!_history.TryGetValue(topic, out messages))
                {
                    messages = new List<string>();
                    _history[topic] = messages;
                }
                messages.Add(payload);
                if (messages.Count > KeptPerTopic)
                {
                    messages.RemoveAt(0);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The last messages of a topic, oldest first: [{topic, payload}].</summary>
        public JsonArray History(string topic, int limit)
        {
            List<string> messages;
            var result = new JsonArray();
            if (_history.TryGetValue(topic, out messages))
            {
                foreach (string payload in messages.Skip(Math.Max(0, messages.Count - limit)))
                {
                    result.Add(new JsonObject { ["topic"] = topic, ["payload"] = payload });
                }
            }
            return result;
        }
    }
}
