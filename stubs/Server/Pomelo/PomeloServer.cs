// Stand-in for the metagame's Pomelo connector: TCP (optionally SSL) sessions with handshake, heartbeat,
// request/response by route, pushes and kicks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Server.Pomelo
{
    /// <summary>An error reply: {error, code, payload{code}}.</summary>
    public class HandlerException : Exception
    {
        public readonly int Code;
        public readonly int PayloadCode;

        public HandlerException(int code, string error, int payloadCode = 0) : base(error)
        {
            Code = code;
            PayloadCode = payloadCode;
        }
    }

    public delegate JsonNode RouteHandler(Session session, JsonObject body);

    public class Session
    {
        readonly PomeloServer _server;
        readonly TcpClient _tcp;
        readonly Stream _stream;
        readonly object _writeLock = new object();
        bool _closed;

        public readonly int Id;
        public bool HandshakeDone { get; internal set; }
        public DateTime LastReceived { get; internal set; }
        /// <summary>The private id of the user this session loaded, if any.</summary>
        public string UserId { get; set; }

        internal Session(PomeloServer server, TcpClient tcp, Stream stream, int id)
        {
            _server = server;
            _tcp = tcp;
            _stream = stream;
            Id = id;
            LastReceived = DateTime.UtcNow;
        }

        internal Stream Stream { get { return _stream; } }

        public bool IsOpen { get { return !_closed; } }

        internal void Send(PackageKind kind, byte[] body)
        {
            lock (_writeLock)
            {
                if (_closed)
                {
                    return;
                }
                try
                {
                    byte[] buf = PomeloWire.EncodePackage(kind, body);
                    _stream.Write(buf, 0, buf.Length);
                    _stream.Flush();
                }
                catch (Exception)
                {
                    Close();
                }
            }
        }

        public void Push(string route, JsonNode data)
        {
            string body = data == null ? "{}" : data.ToJsonString();
            Send(PackageKind.Data, PomeloWire.EncodeMessage(MessageKind.Push, 0, route, body));
        }

        public void Kick(string reason)
        {
            var json = new JsonObject { ["reason"] = reason };
            Send(PackageKind.Kick, Encoding.UTF8.GetBytes(json.ToJsonString()));
            Close();
        }

        public void Close()
        {
            lock (_writeLock)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
            }
            try { _stream.Dispose(); } catch (Exception) { }
            try { _tcp.Close(); } catch (Exception) { }
            _server.Remove(this);
        }
    }

    public class PomeloServer
    {
        readonly Dictionary<string, RouteHandler> _routes = new Dictionary<string, RouteHandler>();
        readonly List<Session> _sessions = new List<Session>();
        readonly object _dispatchLock;
        TcpListener _listener;
        Thread _acceptThread;
        Timer _heartbeatTimer;
        int _nextSessionId;

        public int HeartbeatSeconds = 10;
        /// <summary>Checks the handshake's user data; false answers code 500 and closes.</summary>
        public Func<JsonObject, bool> AcceptHandshake = user => true;
        public X509Certificate2 Certificate;
        public Action<Session> SessionClosed;
        public int Port { get; private set; }

        public PomeloServer(object dispatchLock)
        {
            _dispatchLock = dispatchLock;
        }

        public void Register(string route, RouteHandler handler)
        {
            _routes[route] = handler;
        }

        public IList<Session> Sessions
        {
            get { lock (_sessions) { return _sessions.ToArray(); } }
        }

        public void Start(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "pomelo-accept" };
            _acceptThread.Start();
            _heartbeatTimer = new Timer(CheckTimeouts, null, 1000, 1000);
        }

        public void Stop()
        {
            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
            }
            if (_listener != null)
            {
                _listener.Stop();
            }
            foreach (var session in Sessions)
            {
                session.Close();
            }
        }

        internal void Remove(Session session)
        {
            lock (_sessions)
            {
                _sessions.Remove(session);
            }
            if (SessionClosed != null)
            {
                SessionClosed(session);
            }
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                var thread = new Thread(() => Serve(tcp)) { IsBackground = true, Name = "pomelo-session" };
                thread.Start();
            }
        }

        void CheckTimeouts(object state)
        {
            var limit = TimeSpan.FromSeconds(HeartbeatSeconds * 2);
            foreach (var session in Sessions)
            {
                if (session.HandshakeDone && DateTime.UtcNow - session.LastReceived > limit)
                {
                    session.Close();
                }
            }
        }

        void Serve(TcpClient tcp)
        {
            Session session;
            try
            {
                tcp.NoDelay = true;
                Stream stream = tcp.GetStream();
                if (Certificate != null)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(Certificate);
                    stream = ssl;
                }
                session = new Session(this, tcp, stream, Interlocked.Increment(ref _nextSessionId));
            }
            catch (Exception)
            {
                tcp.Close();
                return;
            }
            lock (_sessions)
            {
                _sessions.Add(session);
            }

            try
            {
                while (session.IsOpen)
                {
                    PackageKind kind;
                    byte[] body = PomeloWire.ReadPackage(session.Stream, out kind);
                    if (body == null)
                    {
                        break;
                    }
                    session.LastReceived = DateTime.UtcNow;
                    switch (kind)
                    {
                        case PackageKind.Handshake:
                            Handshake(session, body);
                            break;
                        case PackageKind.HandshakeAck:
                            session.HandshakeDone = true;
                            break;
                        case PackageKind.Heartbeat:
                            session.Send(PackageKind.Heartbeat, null);
                            break;
                        case PackageKind.Data:
                            if (session.HandshakeDone)
                            {
                                Dispatch(session, PomeloWire.DecodeMessage(body));
                            }
                            break;
                        default:
                            session.Close();
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
            session.Close();
        }

        void Handshake(Session session, byte[] body)
        {
            JsonObject user = null;
            try
            {
                var json = JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject;
                user = json == null ? null : json["user"] as JsonObject;
            }
            catch (Exception)
            {
            }
            bool ok;
            lock (_dispatchLock)
            {
                ok = AcceptHandshake(user ?? new JsonObject());
            }
            JsonObject reply;
            if (ok)
            {
                reply = new JsonObject
                {
                    ["code"] = 200,
                    ["sys"] = new JsonObject { ["heartbeat"] = HeartbeatSeconds }
                };
            }
            else
            {
                reply = new JsonObject { ["code"] = 500, ["error"] = "invalid access token" };
            }
            session.Send(PackageKind.Handshake, Encoding.UTF8.GetBytes(reply.ToJsonString()));
            if (!ok)
            {
                session.Close();
            }
        }

        void Dispatch(Session session, WireMessage msg)
        {
            if (msg.Kind != MessageKind.Request && msg.Kind != MessageKind.Notify)
            {
                return;
            }
            JsonNode reply;
            try
            {
                var body = (JsonNode.Parse(string.IsNullOrEmpty(msg.Body) ? "{}" : msg.Body) as JsonObject) ?? new JsonObject();
                RouteHandler handler;
                if (!_routes.TryGetValue(msg.Route, out handler))
                {
                    throw new HandlerException(404, "route not found: " + msg.Route);
                }
                lock (_dispatchLock)
                {
                    reply = handler(session, body) ?? new JsonObject();
                }
            }
            catch (HandlerException e)
            {
                reply = Error(e.Code, e.Message, e.PayloadCode);
            }
            catch (Exception e)
            {
                reply = Error(500, e.Message, 0);
            }
            if (msg.Kind == MessageKind.Request)
            {
                session.Send(PackageKind.Data, PomeloWire.EncodeMessage(MessageKind.Response, msg.Id, null, reply.ToJsonString()));
            }
        }

        static JsonObject Error(int code, string error, int payloadCode)
        {
            return new JsonObject
            {
                ["error"] = error,
                ["code"] = code,
                ["payload"] = new JsonObject { ["code"] = payloadCode }
            };
        }
    }
}
