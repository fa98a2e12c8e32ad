/*
 * The client moves through a fixed sequence: initClient opens the socket on a connect thread,
 * connect sends the handshake, and the receive thread cuts the byte stream into packages and
 * routes each one to the handshake handler, a request callback or the push handlers. A timer
 * thread sends heartbeats and watches for silence. All three threads share the request table, the
 * push handlers, the closed flag and the stream under one lock. Close is where every failure, kick
 * or disconnect ends up, and it acts only on its first call.
 */
namespace Pomelo.DotNetClient
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using SimpleJson;

    /// <summary>
    /// Pomelo client over TCP or SSL: handshake with user data, requests by route answered through
    /// their callback, pushes by route, heartbeats and kicks. The socket runs on its own threads;
    /// every callback and state change is handed to the engine loop, so it runs on the main thread.
    /// A request still waiting when the connection ends gets a null reply.
    /// </summary>
    public class PomeloClient
    {
        /// <summary>
        /// When this wait runs out, Open throws a TimeoutException, which is reported as TIMEOUT
        /// rather than ERROR.
        /// </summary>
        const int ConnectTimeoutMilliseconds = 8000;

        /// <summary>
        /// The data argument is null except for KICKED, which carries the decoded kick body, and
        /// for a refused handshake's ERROR, which carries the server's answer.
        /// </summary>
        public event Action<NetWorkState, JsonObject> NetWorkStateChangedEvent;

        /// <summary>
        /// Guards _requests, _pushHandlers, _closed, _nextRequestId, the publishing of _tcp and
        /// _stream, and the heartbeat timer, all of which several threads touch.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// An entry leaves this table either through TakeRequest or when Close clears it, both
        /// under the lock, so each callback is completed at most once.
        /// </summary>
        readonly Dictionary<uint, Action<JsonObject>> _requests = new Dictionary<uint, Action<JsonObject>>();
        readonly Dictionary<string, List<Action<JsonObject>>> _pushHandlers = new Dictionary<string, List<Action<JsonObject>>>();
        TcpClient _tcp;
        Stream _stream;
        /// <summary>
        /// Once set, Send returns false and Close returns early; nothing in the class clears it, so
        /// a closed client stays closed.
        /// </summary>
        bool _closed;
        uint _nextRequestId = 1;
        Action<JsonObject> _handshakeCallback;
        Timer _heartbeatTimer;
        /// <summary>
        /// Stays 0 unless the handshake answer supplies sys.heartbeat; at 0 no heartbeat timer is
        /// started.
        /// </summary>
        int _heartbeatSeconds;
        /// <summary>
        /// Written by the receive thread on every read and compared by the heartbeat timer thread.
        /// </summary>
        DateTime _lastReceived;

        /// <summary>
        /// Returns at once after posting CONNECTING; the callback later receives CONNECTED, CLOSED,
        /// TIMEOUT or ERROR from Open.
        /// </summary>
        public void initClient(string host, int port, bool useSsl, RemoteCertificateValidationCallback certificateCallback, Action<NetWorkState> callback)
        {
            ChangeState(NetWorkState.CONNECTING, null);
            // Connecting and SSL authentication block, so they run here on a background thread,
            // which does not keep the process alive.
            var thread = new Thread(() => Open(host, port, useSsl, certificateCallback, callback));
            thread.IsBackground = true;
            thread.Name = "pomelo-connect";
            thread.Start();
        }

        void Open(string host, int port, bool useSsl, RemoteCertificateValidationCallback certificateCallback, Action<NetWorkState> callback)
        {
            var tcp = new TcpClient();
            NetWorkState result;
            try
            {
                tcp.NoDelay = true;
                // If ConnectAsync itself fails, Wait throws an AggregateException rather than
                // returning false, and that is reported as ERROR.
                if (!tcp.ConnectAsync(host, port).Wait(ConnectTimeoutMilliseconds))
                {
                    throw new TimeoutException();
                }
                Stream stream = tcp.GetStream();
                if (useSsl)
                {
                    // The certificate callback decides whether the server certificate is accepted;
                    // a rejection makes AuthenticateAsClient throw, which ends in ERROR.
                    var ssl = new SslStream(stream, false, certificateCallback);
                    ssl.AuthenticateAsClient(host);
                    stream = ssl;
                }
                // If disconnect already set _closed, the new streams are never published, so Close
                // and Send cannot see a socket opened after the close.
                lock (_lock)
                {
                    if (!_closed)
                    {
                        _tcp = tcp;
                        _stream = stream;
                    }
                }
                // Unequal only when the lock above declined to publish this stream.
                if (_stream != stream)
                {
                    // disconnect() was called while connecting.
                    tcp.Close();
                    result = NetWorkState.CLOSED;
                }
                else
                {
                    // Starting the silence clock here means the first heartbeat check counts from
                    // the moment of connection.
                    _lastReceived = DateTime.UtcNow;
                    var reader = new Thread(ReceiveLoop);
                    reader.IsBackground = true;
                    reader.Name = "pomelo-receive";
                    reader.Start();
                    result = NetWorkState.CONNECTED;
                    ChangeState(result, null);
                }
            }
            catch (Exception e)
            {
                tcp.Close();
                // DNS failures, refused connections and SSL failures all end up as ERROR; Close
                // posts the state only if nothing closed the client first.
                result = e is TimeoutException ? NetWorkState.TIMEOUT : NetWorkState.ERROR;
                Close(result, null);
            }
            // The callback receives the final result on every path, posted to the main thread like
            // the events.
            if (callback != null)
            {
                Post(() => callback(result));
            }
        }

        /// <summary>
        /// Sends the handshake carrying the user data. The callback gets the server's handshake
        /// answer; a refused handshake closes the connection with ERROR and gives the callback null.
        /// </summary>
        public void connect(JsonObject user, Action<JsonObject> handshakeCallback)
        {
            // Kept in a field because the answer is handled later, on the receive thread, by
            // ProcessHandshake.
            _handshakeCallback = handshakeCallback;
            var sys = new JsonObject();
            sys["type"] = "unity-socket";
            sys["version"] = "0.3.0";
            var handshake = new JsonObject();
            handshake["sys"] = sys;
            handshake["user"] = user ?? new JsonObject();
            // Send returns false before initClient has connected or after a close, and in that
            // case the callback still gets its null reply.
            if (!Send(PackageType.PKG_HANDSHAKE, Encode(handshake)))
            {
                Complete(handshakeCallback, null);
            }
        }

        /// <summary>
        /// Each call takes the next id; for example, the third request sent by a client gets id 3.
        /// </summary>
        public void request(string route, JsonObject msg, Action<JsonObject> action)
        {
            uint id;
            lock (_lock)
            {
                id = _nextRequestId++;
                // The callback is registered before sending, so a response that arrives before
                // Send returns still finds it.
                _requests[id] = action;
            }
            if (!Send(PackageType.PKG_DATA, EncodeMessage(new Message(MessageType.MSG_REQUEST, id, route, msg ?? new JsonObject()))))
            {
                Action<JsonObject> pending;
                // A failed write has already run Close, which completed this callback with null,
                // so TakeRequest finds nothing and no second reply is sent.
                if (TakeRequest(id, out pending))
                {
                    Complete(pending, null);
                }
            }
        }

        /// <summary>
        /// Handlers only accumulate: adding the same action twice makes it run twice per push, and
        /// the class offers no way to remove one.
        /// </summary>
        public void on(string route, Action<JsonObject> action)
        {
            lock (_lock)
            {
                List<Action<JsonObject>> handlers;
                if (!_pushHandlers.TryGetValue(route, out handlers))
                {
                    handlers = new List<Action<JsonObject>>();
                    _pushHandlers[route] = handlers;
                }
                handlers.Add(action);
            }
        }

        public void disconnect()
        {
            Close(NetWorkState.CLOSED, null);
        }

        /// <summary>
        /// The lookup and the removal happen under one lock, so a response and a Close racing for
        /// the same id cannot both complete it.
        /// </summary>
        bool TakeRequest(uint id, out Action<JsonObject> action)
        {
            lock (_lock)
            {
                if (_requests.TryGetValue(id, out action))
                {
                    _requests.Remove(id);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Locking on the stream keeps packages from interleaving when the caller's thread and the
        /// heartbeat timer write at the same moment; a write that throws closes the client with
        /// ERROR.
        /// </summary>
        bool Send(PackageType type, byte[] body)
        {
            Stream stream;
            lock (_lock)
            {
                stream = _closed ? null : _stream;
            }
            if (stream == null)
            {
                return false;
            }
            try
            {
                byte[] package = PackageProtocol.encode(type, body);
                lock (stream)
                {
                    stream.Write(package, 0, package.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                Close(NetWorkState.ERROR, null);
                return false;
            }
        }

        void ReceiveLoop()
        {
            // Each read fills state.buffer, up to StateObject.BufferSize bytes.
            var state = new StateObject();
            // Holds bytes across reads until a whole package has arrived.
            var pending = new List<byte>();
            try
            {
                while (true)
                {
                    // Blocks until data arrives; when Close disposes the stream, this throws, and
                    // the resulting Close(ERROR) changes nothing because the client is already
                    // closed.
                    int read = _stream.Read(state.buffer, 0, StateObject.BufferSize);
                    // A read of zero means the server closed its end.
                    if (read <= 0)
                    {
                        Close(NetWorkState.DISCONNECTED, null);
                        return;
                    }
                    _lastReceived = DateTime.UtcNow;
                    for (int i = 0; i < read; i++)
                    {
                        pending.Add(state.buffer[i]);
                    }
                    // A package is complete once its header and the body length it announces
                    // have arrived; several packages may come in one read.
                    while (pending.Count >= PackageProtocol.HEADER_LENGTH)
                    {
                        // Header bytes 1 to 3 hold the body length, big-endian; for example, 0x00
                        // 0x01 0x02 gives 258, so the package needs HEADER_LENGTH + 258 bytes.
                        int length = (pending[1] << 16) | (pending[2] << 8) | pending[3];
                        int total = PackageProtocol.HEADER_LENGTH + length;
                        if (pending.Count < total)
                        {
                            break;
                        }
                        byte[] bytes = pending.GetRange(0, total).ToArray();
                        pending.RemoveRange(0, total);
                        // Runs on the receive thread; anything the user sees is posted onward by
                        // Complete or ChangeState.
                        Process(PackageProtocol.decode(bytes));
                    }
                }
            }
            catch (Exception)
            {
                Close(NetWorkState.ERROR, null);
            }
        }

        /// <summary>
        /// PKG_HANDSHAKE_ACK and unknown types fall through and are ignored.
        /// </summary>
        void Process(Package package)
        {
            switch (package.type)
            {
                case PackageType.PKG_HANDSHAKE:
                    ProcessHandshake(Decode(package.body));
                    break;
                // Nothing to do: any received byte already refreshed _lastReceived in ReceiveLoop.
                case PackageType.PKG_HEARTBEAT:
                    break;
                case PackageType.PKG_DATA:
                    ProcessMessage(DecodeMessage(package.body));
                    break;
                case PackageType.PKG_KICK:
                    Close(NetWorkState.KICKED, Decode(package.body));
                    break;
            }
        }

        /// <summary>
        /// The answer is null when the body is not a JSON object, which counts as a refused
        /// handshake.
        /// </summary>
        void ProcessHandshake(JsonObject answer)
        {
            var callback = _handshakeCallback;
            object code = null;
            // Convert.ToInt64 accepts whichever numeric type SimpleJson produced; a missing code,
            // or any value other than 200, is a refusal.
            if (answer == null || !answer.TryGetValue("code", out code) || Convert.ToInt64(code) != 200)
            {
                // Close posts ERROR with the answer before the callback is posted with null.
                Close(NetWorkState.ERROR, answer);
                Complete(callback, null);
                return;
            }
            object sys;
            object heartbeat;
            if (answer.TryGetValue("sys", out sys) && sys is JsonObject && ((JsonObject)sys).TryGetValue("heartbeat", out heartbeat))
            {
                _heartbeatSeconds = Convert.ToInt32(heartbeat);
            }
            // The acknowledgement goes out before the timer starts, so the first heartbeat follows
            // it.
            Send(PackageType.PKG_HANDSHAKE_ACK, null);
            if (_heartbeatSeconds > 0)
            {
                // The timer is created under the lock and only while the client is open, so Close
                // can always find and dispose it.
                lock (_lock)
                {
                    if (!_closed)
                    {
                        // Both the first tick and the period equal the interval; a heartbeat of 10
                        // means a tick every 10000 ms.
                        _heartbeatTimer = new Timer(Heartbeat, null, _heartbeatSeconds * 1000, _heartbeatSeconds * 1000);
                    }
                }
            }
            Complete(callback, answer);
        }

        /// <summary>
        /// Sends a heartbeat each interval; the server answers each one, so silence for two
        /// intervals means the connection is gone.
        /// </summary>
        void Heartbeat(object unused)
        {
            // With a 10 second heartbeat, a tick that finds more than 20 seconds since the last
            // received byte closes with TIMEOUT.
            if (DateTime.UtcNow - _lastReceived > TimeSpan.FromSeconds(_heartbeatSeconds * 2))
            {
                Close(NetWorkState.TIMEOUT, null);
                return;
            }
            Send(PackageType.PKG_HEARTBEAT, null);
        }

        /// <summary>
        /// A response whose id is no longer waiting, because Close already answered it, is dropped;
        /// requests and notifies arriving from the server are ignored.
        /// </summary>
        void ProcessMessage(Message message)
        {
            if (message.type == MessageType.MSG_RESPONSE)
            {
                Action<JsonObject> action;
                if (TakeRequest(message.id, out action))
                {
                    Complete(action, message.data);
                }
            }
            else if (message.type == MessageType.MSG_PUSH)
            {
                Action<JsonObject>[] handlers = null;
                lock (_lock)
                {
                    List<Action<JsonObject>> list;
                    if (_pushHandlers.TryGetValue(message.route, out list))
                    {
                        // The list is copied inside the lock so the handlers run outside it while
                        // on() may still add to the original.
                        handlers = list.ToArray();
                    }
                }
                if (handlers != null)
                {
                    foreach (var handler in handlers)
                    {
                        Complete(handler, message.data);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the connection once, reporting the given state; requests still waiting get null.
        /// </summary>
        void Close(NetWorkState state, JsonObject data)
        {
            // Threads that can call this include the caller of disconnect, the receive thread, the
            // timer thread and the connect thread.
            List<Action<JsonObject>> waiting;
            lock (_lock)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                if (_heartbeatTimer != null)
                {
                    _heartbeatTimer.Dispose();
                    _heartbeatTimer = null;
                }
                // The waiting callbacks are snapshotted under the lock and completed only after
                // the lock is released, each with null.
                waiting = new List<Action<JsonObject>>(_requests.Values);
                _requests.Clear();
            }
            // Exceptions from disposing are swallowed so the state change and the null replies
            // still happen; disposing the stream also wakes the blocked Read.
            try
            {
                if (_stream != null)
                {
                    _stream.Dispose();
                }
                if (_tcp != null)
                {
                    _tcp.Close();
                }
            }
            catch (Exception)
            {
            }
            // The state change is posted before the waiting callbacks are posted.
            ChangeState(state, data);
            foreach (var action in waiting)
            {
                Complete(action, null);
            }
        }

        void ChangeState(NetWorkState state, JsonObject data)
        {
            Post(() =>
            {
                if (NetWorkStateChangedEvent != null)
                {
                    NetWorkStateChangedEvent(state, data);
                }
            });
        }

        /// <summary>
        /// A null action is skipped; data itself may be null, which callers receive as a failed
        /// reply.
        /// </summary>
        static void Complete(Action<JsonObject> action, JsonObject data)
        {
            if (action != null)
            {
                Post(() => action(data));
            }
        }

        static void Post(Action action)
        {
            UnityEngine.Engine.Post(action);
        }

        /// <summary>
        /// Serialises the object to JSON text and returns that text as UTF-8 bytes.
        /// </summary>
        static byte[] Encode(JsonObject json)
        {
            return Encoding.UTF8.GetBytes(global::SimpleJson.SimpleJson.SerializeObject(json));
        }

        /// <summary>
        /// A missing or empty body yields an empty object, and JSON that is not an object yields
        /// null.
        /// </summary>
        static JsonObject Decode(byte[] body)
        {
            if (body == null || body.Length == 0)
            {
                return new JsonObject();
            }
            return global::SimpleJson.SimpleJson.DeserializeObject(Encoding.UTF8.GetString(body)) as JsonObject;
        }

        /// <summary>
        /// Flag byte (type in bits 1-3, bit 0 = compressed route, never used here), then for a
        /// request or response the id in 7-bit groups, low group first, then for all but a response
        /// the route as one length byte and UTF-8 text, then the JSON body.
        /// </summary>
        static byte[] EncodeMessage(Message message)
        {
            var bytes = new List<byte>();
            // The type shifted left by one; for example, MSG_REQUEST 0 gives 0x00 and MSG_RESPONSE
            // 2 gives 0x04.
            bytes.Add((byte)((int)message.type << 1));
            if (message.type == MessageType.MSG_REQUEST || message.type == MessageType.MSG_RESPONSE)
            {
                uint id = message.id;
                // For example, id 300 gives 0xAC, which is the low seven bits 0x2C with the
                // continue bit set, followed by 0x02.
                do
                {
                    byte part = (byte)(id & 0x7f);
                    id >>= 7;
                    if (id != 0)
                    {
                        part |= 0x80;
                    }
                    bytes.Add(part);
                } while (id != 0);
            }
            if (message.type != MessageType.MSG_RESPONSE)
            {
                byte[] route = Encoding.UTF8.GetBytes(message.route);
                // The route's byte length is written in one byte ahead of its text.
                bytes.Add((byte)route.Length);
                bytes.AddRange(route);
            }
            // This appends the JSON body after the route, or straight after the id when the
            // message is a response.
            bytes.AddRange(Encode(message.data));
            return bytes.ToArray();
        }

        static Message DecodeMessage(byte[] body)
        {
            int offset = 0;
            byte flag = body[offset++];
            // Shifting right drops bit 0, so flag 0x04 decodes as MSG_RESPONSE.
            var type = (MessageType)(flag >> 1);
            uint id = 0;
            string route = null;
            if (type == MessageType.MSG_REQUEST || type == MessageType.MSG_RESPONSE)
            {
                int shift = 0;
                byte part;
                do
                {
                    part = body[offset++];
                    // For bytes 0xAC 0x02, the first adds 0x2C and the second adds 2 << 7, giving
                    // id 300.
                    id |= (uint)(part & 0x7f) << shift;
                    shift += 7;
                } while ((part & 0x80) != 0);
            }
            if (type != MessageType.MSG_RESPONSE)
            {
                int length = body[offset++];
                route = Encoding.UTF8.GetString(body, offset, length);
                offset += length;
            }
            // Everything after the header fields is body; an empty remainder decodes to an empty
            // object.
            var data = new byte[body.Length - offset];
            Array.Copy(body, offset, data, 0, data.Length);
            return new Message(type, id, route, Decode(data));
        }
    }
}
