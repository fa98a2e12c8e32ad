/*
 * Wraps one Pomelo socket session to the metagame server and turns each server route into a
 * coroutine-backed Task that callers await. Connect must finish first: it asks an HTTP gate
 * (following its redirects) for the socket host, chat hosts and an access token, opens the socket,
 * registers the push routes and measures the clock offset to the server. Most later requests build
 * a JsonObject holding the access token and often the current User's id, send it with
 * _client.request, wait on an ActionTask and pass the reply through Succeeded, which treats a code
 * of 400 or more as failure. Server timestamps in replies are shifted into local time with the
 * stored offset, and many calls that change the profile first wait on a shared Lock. Socket state
 * changes and push messages arrive on callbacks that only store data; Update then raises the
 * disconnect and push events on the frame loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using Framework;
using UnityEngine.Networking;
using SimpleJson;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Client of the Node.js MetagameHandler.
/// </summary>
public class MetagameHandlerClient : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Outcome of Connect. Success is zero and every failure is negative; GateConnectionResult maps
	/// the gate's status strings onto WrongVersion, Redirect and Maintenance, and ConnectTask adds
	/// ConnectionError for failures it detects itself.
	/// </summary>
	public enum ConnectionResult : int
	{
		Success = 0,
		WrongVersion = -1,
		ConnectionError = -2,
		Redirect = -3,
        Maintenance = -4
	}

    /// <summary>
    /// Reason passed to EventServerDisconnected. Update picks it by matching the Pomelo state that
    /// ended the session, so each value has one Pomelo counterpart.
    /// </summary>
    public enum DisconnectReason : int
    {
        Closed = 0,
        Disconnected = 1,
        Error = 2,
        Timeout = 3,
        Kicked = 4
    }

    /// <summary>
    /// Where to open a socket for a match, plus the map and mode chosen for it. It is either filled
    /// from a server reply or carries only an Error with no host, so callers should test IsValid
    /// before connecting.
    /// </summary>
    public struct NetworkHostInfo
    {
        public readonly string Host;
        public readonly int Port;
        public readonly bool UseSsl;
        public readonly HandlerResponses.Error Error;
        public readonly UniqueId MapId;
        public readonly UniqueId ModeId;
        public readonly string HttpHost;
        public readonly int HttpPort;

        /// <summary>
        /// Success constructor. Error is set to a new, empty Error instance rather than left null,
        /// so code that reads Error on a valid result gets an object.
        /// </summary>
        public NetworkHostInfo(string host, int port, UniqueId mapId, UniqueId modeId, string httpHost = null, int httpPort = 0, bool useSsl = false)
        {
            Host = host;
            Port = port;
            UseSsl = useSsl;
            MapId = mapId;
            Error = new HandlerResponses.Error();
            ModeId = modeId;
            HttpHost = httpHost;
            HttpPort = httpPort;
        }

        /// <summary>
        /// Failure constructor. With Host null and Port 0, IsValid is false. The error may itself
        /// be null, because DeserializeError returns null when the reply has no "error" key.
        /// </summary>
        public NetworkHostInfo(HandlerResponses.Error error)
        {
            Host = null;
            Port = 0;
            UseSsl = false;
            Error = error;
            MapId = UniqueId.Empty;
            ModeId = UniqueId.Empty;
            HttpHost = null;
            HttpPort = 0;
        }

        /// <summary>
        /// Reads a gate or room-server reply. Missing keys fall back to default values through
        /// ValueOrDefault. For example {"host":"H","port":3014} gives Host "H", Port 3014, UseSsl
        /// false, MapId and ModeId Empty, HttpHost null and HttpPort 0.
        /// </summary>
        public NetworkHostInfo(JsonObject json)
        {
            Host = ValueOrDefault<string>(json, "host");
            // The port is read as long, the type SimpleJson gives integer numbers, and only then
            // narrowed to int; asking ValueOrDefault for int directly would fail to unbox.
            Port = (int)ValueOrDefault<long>(json, "port");
            UseSsl = ValueOrDefault<bool>(json, "ssl");
            Error = new HandlerResponses.Error();
            var mapId = ValueOrDefault<string>(json, "mapId");
            // An absent or empty mapId becomes UniqueId.Empty instead of being handed to
            // UniqueId.Parse.
            if (string.IsNullOrEmpty(mapId))
            {
                MapId = UniqueId.Empty;
            }
            else
            {
                MapId = UniqueId.Parse(mapId);
            }
            var modeId = ValueOrDefault<string>(json, "modeId");
            // Same rule as mapId: an absent or empty modeId stays UniqueId.Empty and is never
            // parsed.
            if (string.IsNullOrEmpty(modeId))
            {
                ModeId = UniqueId.Empty;
            }
            else
            {
                ModeId = UniqueId.Parse(modeId);
            }
            // An absent httpPort reads as 0, and MetagameServerHttpUrl then leaves the port out of
            // the URL.
            this.HttpPort = (int)ValueOrDefault<long>(json, "httpPort");
            this.HttpHost = ValueOrDefault<string>(json, "httpHost");
        }

        /// <summary>
        /// Both parts are required: host "H" with port 0 is invalid, and so is an empty host with
        /// any port.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(Host) && Port != 0; } }
    }

    /// <summary>
    /// Chat endpoints taken from the same gate reply as the socket host; ConnectTask stores them
    /// and ChatHosts exposes them.
    /// </summary>
    public struct ChatHostInfo
    {
        public readonly string ChatServer;
        public readonly string HistoryServer;
        public readonly bool UseSsl;

        public ChatHostInfo(JsonObject json)
        {
            ChatServer = ValueOrDefault<string>(json, "chatUrl");
            HistoryServer = ValueOrDefault<string>(json, "chatHistoryUrl");
            UseSsl = ValueOrDefault<bool>(json, "ssl");
        }

        /// <summary>
        /// Only ChatServer is checked; HistoryServer may still be null when this is true.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(ChatServer); }}
    }

    /// <summary>
    /// Parsed reply of the gate query, or a local failure result built by QueryGateTask when the
    /// request or parsing fails.
    /// </summary>
    public class GateConnectionResult
    {
        public readonly NetworkHostInfo HostInfo;
        public readonly ChatHostInfo ChatHostInfo;
        public readonly ConnectionResult Status;
        public readonly string RedirectGateUrl;
        public readonly string AccessToken;

        /// <summary>
        /// Used by QueryGateTask for failures; ChatHostInfo stays default and RedirectGateUrl and
        /// AccessToken stay null.
        /// </summary>
        public GateConnectionResult(NetworkHostInfo hostInfo, ConnectionResult status)
        {
            HostInfo = hostInfo;
            Status = status;
        }

        public GateConnectionResult(JsonObject json)
        {
            HostInfo = new NetworkHostInfo(json);
            ChatHostInfo = new ChatHostInfo(json);
            // Any status other than the three listed, including a missing one, counts as Success;
            // ConnectTask then still requires a valid host before going on.
            switch (MetagameHandlerClient.ValueOrDefault<string>(json, "status"))
            {
                case "update_available":
                    Status = ConnectionResult.WrongVersion;
                    break;
                case "newer":
                    Status = ConnectionResult.Redirect;
                    break;
                case "maintenance":
                    Status = ConnectionResult.Maintenance;
                    break;
                default:
                    Status = ConnectionResult.Success;
                    break;
            }
            // stagingGate is the gate QueryGateTask queries next when the status is "newer"
            // (Redirect).
            RedirectGateUrl = MetagameHandlerClient.ValueOrDefault<string>(json, "stagingGate");
            AccessToken = MetagameHandlerClient.ValueOrDefault<string>(json, "accessToken");
        }

        public bool HasRedirectGate { get { return !string.IsNullOrEmpty(RedirectGateUrl); } }
    }

    /// <summary>
    /// Base gate URL set in the Unity inspector; QueryGateTask starts every connection attempt from
    /// it.
    /// </summary>
    [UnityEngine.SerializeField]
    string _productionGateUrl;
    public string GateUrl { get { return _productionGateUrl; } }

    /// <summary>
    /// Raised from Update on the frame loop, at most once per successful connection, with the
    /// reason and the data Pomelo sent with the state change.
    /// </summary>
    public Action<MetagameHandlerClient.DisconnectReason, JsonObject> EventServerDisconnected;
    /// <summary>
    /// Raised from ConsumePushes on the frame loop with the push route name and its payload, in
    /// arrival order.
    /// </summary>
    public Action<string, JsonObject> EventPushReceived;
    /// <summary>
    /// Raised with no arguments by many profile-changing tasks when the server rejects the request,
    /// so listeners can resync local state.
    /// </summary>
    public Action ProfileUpdateFailed;

    /// <summary>
    /// Created anew by each ConnectTask and null before the first one; every request method
    /// dereferences it, so Connect must have run first.
    /// </summary>
    Pomelo.DotNetClient.PomeloClient _client;
    /// <summary>
    /// Written by the Pomelo state callback and read by Update; it is a struct field, so the
    /// callback updates it in place.
    /// </summary>
    NetworkState _currentState;
    /// <summary>
    /// True only after ConnectTask has finished every step; cleared by Disconnect, by the start of
    /// ConnectTask and by Update when it sees the session end.
    /// </summary>
    bool _connected;
    /// <summary>
    /// Server clock minus local clock, measured once per connection; it stays zero, or keeps its
    /// previous value, when the server time request gives no value.
    /// </summary>
    System.TimeSpan _serverTimeOffset;
    /// <summary>
    /// Recreated by each ConnectTask, which disposes the previous one; tasks that wait on it need
    /// Connect to have run first.
    /// </summary>
    Lock _profileLock;
    NetworkHostInfo _hostInfo;
    ChatHostInfo _chatHostInfo;
    /// <summary>
    /// Pushes queued by socket callbacks and drained by Update; the list object itself is the lock
    /// shared by both sides.
    /// </summary>
    List<KeyValuePair<string, JsonObject>> _pushes;
    /// <summary>
    /// Token from the gate, sent by CreateMessage; an empty string means the gate sent none and the
    /// field is left out of messages.
    /// </summary>
    string _accessToken;

    //Credentials to logged user on server, this avoids sending the credentials on each method, but allows
    //the client to inject them to the struct used by the web services to transport user info
    public interface IUser
    {
        /// <summary>
        /// The members below are read when messages are built: Id as the internal user id, PublicId
        /// where a route expects the public id, ClanId to add a clan when it is not Empty, and the
        /// currency and energy values sent alongside purchases, rewards and matchmaking.
        /// </summary>
        UniqueId Id { get; }
        UniqueId ClanId { get; }
        UniqueId PublicId { get; }
        int SoftCurrency { get; }
        int HardCurrency { get; }
        int Energy { get;  }
    }
    /// <summary>
    /// Set by the caller once the user is known; ConnectTask resets it to null, and
    /// CreateUserIdMessage throws ObjectDisposedException while it is null.
    /// </summary>
    public IUser User { get; set; }

    /// <summary>
    /// Is connected to metagame handler?
    /// </summary>
    public bool IsConnected { get { return _connected; } }

    /// <summary>
    /// URL of the Node.js MetagameHandler.
    /// </summary>
    public string MetagameServerUrl { get { return (_hostInfo.UseSsl ? "ssl://" : "tcp://") + _hostInfo.Host + ":" + _hostInfo.Port; } }

    public string MetagameServerHttpUrl { get { return "http://" + _hostInfo.HttpHost + (_hostInfo.HttpPort > 0 ? ":" + _hostInfo.HttpPort : String.Empty); } }

    /// <summary>
    /// The path is appended with no separator added, so it must start with "/".
    /// </summary>
    private string BuildMetagameServerHttpUrl (string path)
    {
        return MetagameServerHttpUrl + path;
    }

    /// <summary>
    /// Reads User.PublicId, so User must be set; with User null this throws NullReferenceException
    /// rather than the ObjectDisposedException of CreateUserIdMessage.
    /// </summary>
    public string BuildCaptchaHttpUrl ()
    {
        return BuildMetagameServerHttpUrl ("/captcha/" + User.PublicId);
    }

    /// <summary>
    /// Retrieve a value from json object by key
    /// </summary>
    /// <typeparam name="T">Expected type to be parsed</typeparam>
    /// <param name="json">Json object which contains the value</param>
    /// <param name="key">Key for a value</param>
    /// <returns>Object value associated with a key. If key is missing will return default value of T.</returns>
    public static T ValueOrDefault<T>(JsonObject json, string key)
    {
        // TryGetValue leaves the key's presence separate from its value, so a key stored with a
        // null value still goes through the cast below.
        object result;
        if (json.TryGetValue(key, out result))
        {
            // Unboxing needs the exact stored type: a JSON integer stored as long cannot be read
            // as int here, which is why callers request long and narrow afterwards.
            return (T)result;
        }
        else
        {
            // A missing key yields null for reference types, 0 for numbers and false for bool.
            return default(T);
        }
    }

    /// <summary>
    /// Runs every frame. It turns the latest recorded socket state into at most one
    /// EventServerDisconnected per session, then hands out queued pushes.
    /// </summary>
    void Update()
    {
        // Only a live session is watched, so state changes after Disconnect or during a failed
        // ConnectTask never raise the event.
        if (_connected)
        {
            if (_currentState.State == Pomelo.DotNetClient.NetWorkState.CLOSED ||
                _currentState.State == Pomelo.DotNetClient.NetWorkState.DISCONNECTED ||
                _currentState.State == Pomelo.DotNetClient.NetWorkState.ERROR ||
                _currentState.State == Pomelo.DotNetClient.NetWorkState.TIMEOUT ||
                _currentState.State == Pomelo.DotNetClient.NetWorkState.KICKED)
            {
                // Cleared before the event is raised, so the same drop is reported only once even
                // though the recorded state stays in the failed value.
                _connected = false;
                if (EventServerDisconnected != null)
                {
                    // Disconnected is a fallback that the switch below always replaces, since the
                    // enclosing condition admits only the five states it handles.
                    DisconnectReason reason = MetagameHandlerClient.DisconnectReason.Disconnected;
                    switch (_currentState.State)
                    {
                        case Pomelo.DotNetClient.NetWorkState.CLOSED:
                            reason = MetagameHandlerClient.DisconnectReason.Closed;
                            break;
                        case Pomelo.DotNetClient.NetWorkState.DISCONNECTED:
                            reason = MetagameHandlerClient.DisconnectReason.Disconnected;
                            break;
                        case Pomelo.DotNetClient.NetWorkState.ERROR:
                            reason = MetagameHandlerClient.DisconnectReason.Error;
                            break;
                        case Pomelo.DotNetClient.NetWorkState.KICKED:
                            reason = MetagameHandlerClient.DisconnectReason.Kicked;
                            break;
                        case Pomelo.DotNetClient.NetWorkState.TIMEOUT:
                            reason = MetagameHandlerClient.DisconnectReason.Timeout;
                            break;
                    }
                    // Data is whatever Pomelo sent with the state change and may be null.
                    EventServerDisconnected(reason, _currentState.Data);
                }
            }
        }

        // Pushes are handed out every frame, whether or not the session is still considered
        // connected.
        ConsumePushes();
    }

    /// <summary>
    /// Closes the socket on request. _connected is cleared before the socket closes, so the CLOSED
    /// state that follows is not reported through EventServerDisconnected; _client is kept and
    /// replaced only by the next ConnectTask.
    /// </summary>
    public void Disconnect()
    {
        if (_client != null)
        {
        _connected = false;
        _client.disconnect();
        }
    }

    /// <summary>
    /// Connect to the gateway, get an access token and connect to metagame handler.
    /// </summary>
    public Task<ConnectionResult> Connect(string gateUserInfo)
    {
        // Starts ConnectTask on this behaviour; the task's result is the ConnectionResult that
        // ConnectTask yields.
        return this.StartNetworkTask<ConnectionResult>(ConnectTask(gateUserInfo));
    }

    /// <summary>
    /// Base of nearly every request. The accessToken field is added only when the gate gave a
    /// non-empty token; otherwise the message starts as an empty object.
    /// </summary>
    private JsonObject CreateMessage()
    {
        var json = new JsonObject();
        if (!String.IsNullOrEmpty(_accessToken))
        {
            json["accessToken"] = _accessToken;
        }
        return json;
    }

    /// <summary>
    /// Adds the current user's id under the given key. Example: CreateUserIdMessage(true) gives
    /// {"accessToken": token, "userId": User.PublicId}; CreateUserIdMessage("uid") gives the
    /// internal User.Id under "uid".
    /// </summary>
    private JsonObject CreateUserIdMessage(bool usePublicId, string key = "userId")
    {
        if (User == null)
        {
            // Throws at once when no user is set; inside a task coroutine this surfaces on the
            // coroutine's first step, not at the public call.
            throw new ObjectDisposedException("MetagameHandlerClient", "User is null");
        }

        JsonObject json = CreateMessage();
        if (usePublicId)
        {
            json[key] = User.PublicId;
        }
        else
        {
            json[key] = User.Id;
        }
        return json;
    }

    /// <summary>
    /// Convenience overload that always sends the internal User.Id, under "userId" unless another
    /// key is given.
    /// </summary>
    private JsonObject CreateUserIdMessage(string key = "userId")
    {
        return CreateUserIdMessage(false, key);
    }

    /// <summary>
    /// Full connection sequence, in required order: tear down the old session, query the gate, open
    /// the socket, handshake with the token, register pushes, measure the clock offset, then mark
    /// the session connected and yield Success. Each failure yields a non-success ConnectionResult.
    /// </summary>
    IEnumerator ConnectTask(string gateUserInfo)
    {
        // Closes any previous socket; this also clears _connected, so the old session cannot raise
        // a disconnect event from here on.
        Disconnect();

        // The old lock is disposed because a new one is made for the new session below.
        if (_profileLock != null)
        {
            _profileLock.Dispose();
        }
        _connected = false;
        // Resets the recorded state and forgets the user, so the caller must set User again after
        // reconnecting before calling methods that send user ids.
        _currentState.State = Pomelo.DotNetClient.NetWorkState.DISCONNECTED;
        _currentState.Data = null;
        User = null;

        yield return null;

        // Runs QueryGateTask as a nested task and waits for it; redirects are already followed
        // inside it.
        var queryGate = this.StartNetworkTask<GateConnectionResult>(QueryGateTask(gateUserInfo));
        yield return queryGate;
        // Gate-level refusals such as WrongVersion or Maintenance are passed straight back to the
        // caller.
        if (queryGate.Result.Status != ConnectionResult.Success)
        {
            yield return queryGate.Result.Status;
        }
        // A reply that parsed as Success but lacks a host or port is reported as ConnectionError.
        if (!queryGate.Result.HostInfo.IsValid)
        {
            yield return ConnectionResult.ConnectionError;
        }

        // The host, chat hosts and token are stored before the socket opens because
        // MetagameServerUrl and CreateMessage read them.
        _hostInfo = queryGate.Result.HostInfo;
        this._chatHostInfo = queryGate.Result.ChatHostInfo;
        // A null token is stored as an empty string, which CreateMessage treats as no token.
        _accessToken = queryGate.Result.AccessToken ?? String.Empty;

        // A fresh client per connection, so callbacks registered on an earlier client do not feed
        // this session.
        _client = new Pomelo.DotNetClient.PomeloClient();

        _profileLock = new Lock();
        // The handler only records the state and data; Update is where they are acted on.
        _client.NetWorkStateChangedEvent += (state, data) =>
        {
            _currentState.State = state;
            _currentState.Data = data;
        };

        UnityEngine.Debug.Log("Connecting to metagame handler " + MetagameServerUrl);

        Framework.ActionTask<Pomelo.DotNetClient.NetWorkState> initTask = new Framework.ActionTask<Pomelo.DotNetClient.NetWorkState>();
        // SSL connections pass a certificate validation callback; plain TCP passes none.
        if (_hostInfo.UseSsl)
        {
            _client.initClient(_hostInfo.Host, _hostInfo.Port, true, CertificateValidator.ValidateServerCertificate, initTask.Complete);
        }
        else
        {
            _client.initClient(_hostInfo.Host, _hostInfo.Port, false, null, initTask.Complete);
        }
        // initTask completes with the state Pomelo reports after initialising; any state other
        // than CONNECTED ends the attempt with ConnectionError.
        yield return initTask;
        if (initTask.Result != Pomelo.DotNetClient.NetWorkState.CONNECTED)
        {
            UnityEngine.Debug.LogWarning("Couldn't connect to metagame handler");
            yield return ConnectionResult.ConnectionError;
        }

        var connectTask = new Framework.ActionTask<JsonObject>();
        // The handshake message carries the access token, when there is one.
        _client.connect(CreateMessage(), connectTask.Complete);
        yield return connectTask;
        // A faulted handshake yields ConnectionError.
        if (connectTask.IsFaulted)
        {
            UnityEngine.Debug.LogWarning("Couldn't connect to metagame handler");
            yield return ConnectionResult.ConnectionError;
        }
        UnityEngine.Debug.Log("Connected to metagame handler!");

        // The queue must exist before RegisterForPush runs, because that method silently skips
        // registration while _pushes is null.
        _pushes = new List<KeyValuePair<string, JsonObject>>();
        // Each registered route is queued under its own name; push routes not listed here are
        // never queued or passed to EventPushReceived.
        RegisterForPush("clan.update");
        RegisterForPush("game.newVersion");
        RegisterForPush("party.update");
        RegisterForPush("party.startBattle");
        RegisterForPush("clanwar.setParticipation");
        RegisterForPush("syncbattle.update");
        RegisterForPush("syncBattle.start");
        RegisterForPush("singleLifeBattle.ended");

        // A failed time request ends the connection attempt even though the socket is open.
        var timeTask = GetServerTime();
        yield return timeTask;
        if (timeTask.IsFaulted)
        {
            UnityEngine.Debug.LogWarning("Couldn't get server time");
            yield return ConnectionResult.ConnectionError;
        }
        // Example: server time 12:00:05 and local UTC 12:00:00 give an offset of +5 s, so
        // ServerTime reads local clock plus 5 s and FromServerTime(12:10:05) gives 12:10:00.
        if (timeTask.Result.HasValue)
        {
            var serverTime = timeTask.Result.Value;
            System.DateTime localUtcTime = BRIBEVEL.AppDateTime.UtcNow;
            _serverTimeOffset = serverTime - localUtcTime;
            UnityEngine.Debug.Log("Server time offset: " + _serverTimeOffset);
        }

        // Only now does Update start watching for drops; any earlier failure leaves _connected
        // false.
        _connected = true;
        yield return ConnectionResult.Success;
    }

    /// <summary>
    /// Subscribes a push route. The callback can run outside the frame loop, so it only appends
    /// under the list lock and leaves dispatch to ConsumePushes.
    /// </summary>
    private void RegisterForPush(string route)
    {
        if (_pushes != null && _client != null)
        {
            _client.on(route, (obj) =>
            {
                lock (_pushes)
                {
                    _pushes.Add(new KeyValuePair<string, JsonObject>(route, obj));
                }
            });
        }
    }

    /// <summary>
    /// Hands every queued push to EventPushReceived in arrival order, then empties the queue.
    /// </summary>
    private void ConsumePushes()
    {
        if (_pushes != null)
        {
            // Handlers run while the list is locked, so a push arriving meanwhile waits until the
            // batch is dispatched and cleared; when no handler is attached, the pushes are still
            // discarded.
            lock (_pushes)
            {
                foreach (var pair in _pushes)
                {
                    if (EventPushReceived != null)
                    {
                        EventPushReceived(pair.Key, pair.Value);
                    }
                }
                _pushes.Clear();
            }
        }
    }

    /// <summary>
    /// Nested task used by ConnectTask; ConnectTask updates the offset only when the result has a
    /// value.
    /// </summary>
    private Task<DateTime?> GetServerTime()
    {
        return this.StartNetworkTask<DateTime?>(GetServerTimeTask());
    }

    /// <summary>
    /// Asks the server for its current time and yields it as a DateTime; a rejected request yields
    /// nothing.
    /// </summary>
    IEnumerator GetServerTimeTask()
    {
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getServerDate", CreateMessage(), task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var date = task.Result["date"].DeserializeObject<DateTime>();
            yield return date;
        }
    }

    /// <summary>
    /// Loops over gate URLs until a non-redirect answer or a failure: a "newer" status restarts the
    /// query at the gate named in stagingGate with the same query string, and anything else is
    /// yielded as the final GateConnectionResult.
    /// </summary>
    IEnumerator QueryGateTask(string gateUserInfo)
    {

        string url = BuildGateURL(GateUrl, gateUserInfo);
        while(true)
        {
            UnityEngine.Debug.Log("Querying gate at " + url);
            // The using block disposes each request, including when continue jumps to the next
            // gate.
            using (var www = new WWWTask(url))
            {
                yield return www;
                // Starts as a ConnectionError result, so a failed request or unparsable body ends
                // up reporting ConnectionError.
                GateConnectionResult result = new GateConnectionResult(default(NetworkHostInfo), ConnectionResult.ConnectionError);

                if (!www.IsFaulted)
                {
                    try
                    {
                        // The body must be a JSON object; a SerializationException while parsing
                        // is logged and leaves the ConnectionError default in place.
                        JsonObject json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(www.Text);
                        result = new GateConnectionResult(json);
                    }
                    catch (System.Runtime.Serialization.SerializationException err)
                    {
                        UnityEngine.Debug.LogWarning("Query gate failed:" + err);
                    }

                    // Following the redirect builds the URL from RedirectGateUrl, so a redirect
                    // reply must carry stagingGate.
                    if(result.Status == ConnectionResult.Redirect)
                    {
                        //followredirect
                        url = BuildGateURL(result.RedirectGateUrl,gateUserInfo);
                        continue;
                    }
                    else
                    {
                        yield return result;
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning("Query gate failed:" + www.Exception);
                    yield return result;
                }
            }
        }
    }

    /// <summary>
    /// Builds the gate query. All values except the application version are URL-escaped, and a null
    /// locale, first-install id or ad id is sent as an empty value. Example: gate G and version V
    /// give "G/?v=V&amp;platform=…&amp;build=…&amp;user=…&amp;locale=…&amp;fiu=…&amp;adid=…".
    /// </summary>
    string BuildGateURL(string url, string gateUserInfo)
    {
        return string.Format("{0}/?v={1}&platform={2}&build={3}&user={4}&locale={5}&fiu={6}&adid={7}", url, UnityEngine.Application.version,
            UnityEngine.WWW.EscapeURL(UnityEngine.Application.platform.ToString()), UnityEngine.WWW.EscapeURL(BRIBEVEL.Core.BuildInfo.BuildNumber),
            UnityEngine.WWW.EscapeURL(gateUserInfo), UnityEngine.WWW.EscapeURL(BRIBEVEL.Region.Locale == null ? string.Empty : BRIBEVEL.Region.Locale),
            UnityEngine.WWW.EscapeURL(BRIBEVEL.Modules.Analytics.FirstInstallId == null ? string.Empty : BRIBEVEL.Modules.Analytics.FirstInstallId), UnityEngine.WWW.EscapeURL(BRIBEVEL.Modules.Analytics.AdId == null ? string.Empty : BRIBEVEL.Modules.Analytics.AdId));
    }

    /// <summary>
    /// Decides whether a reply is a success and logs the server's error text when it is not.
    /// </summary>
    bool Succeeded(JsonObject obj)
    {
        // A null reply is treated as a lost connection and thrown as
        // TimeoutException("Disconnected"), so callers that yield Succeeded directly fault instead
        // of returning false.
        if (obj == null)
        {
            throw new TimeoutException("Disconnected");
        }
        // Success means no "code" key or a code below 400. Examples: no code → true, 200 → true,
        // 399 → true, 400 → false, 444 → false. The code must be stored as long for the cast to
        // work.
        bool success = !obj.ContainsKey("code") || (long)obj["code"] < 400;
        if (!success)
        {
            if (obj.ContainsKey("error"))
            {
                UnityEngine.Debug.LogWarning("Failed: " + obj["error"], this);
            }
            else
            {
                UnityEngine.Debug.LogWarning("Failed: ", this);
            }
        }
        return success;
    }

    /// <summary>
    /// Deserializes the whole reply, not just its "error" field, as an Error; returns null for a
    /// null reply or one without an "error" key.
    /// </summary>
    HandlerResponses.Error DeserializeError(JsonObject result)
    {
        if (result != null && result.ContainsKey("error"))
        {
            return result.DeserializeObject<HandlerResponses.Error>();
        }
        return null;
    }

    /// <summary>
    /// Creates a new user.
    /// On the user.
    /// </summary>

    public Task<UniqueId> CreateUser()
    {
        // Needs no user: the request carries only the access token, and the new id is read from
        // the reply.
        return this.StartNetworkTask<UniqueId>(CreateUserTask());
    }

    IEnumerator CreateUserTask()
    {
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.createUser", CreateMessage(), task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {            
            // The new id comes from the reply's "userId" field.
            var userId = task.Result["userId"].DeserializeObject<UniqueId>();
            yield return userId;
        }
    }

    /// <summary>
    /// Gets the user profile.
    /// User is the metagame id, on the client it is a local parameter
    /// </summary>
    /// <param name="userId">User id.</param>
    public Task<HandlerResponses.UserProfile> GetUserProfile(UniqueId userId)
    {
        // Takes the user id explicitly instead of reading User, so it can be called before User is
        // set.
        return this.StartNetworkTask<HandlerResponses.UserProfile>(GetUserProfileTask(userId));
    }

    /// <summary>
    /// Local UTC clock moved by the measured offset; it equals the local clock until the offset has
    /// been measured.
    /// </summary>
    public DateTime ServerTime { get { return BRIBEVEL.AppDateTime.UtcNow + _serverTimeOffset; } }

    /// <summary>
    /// Converts a local time to the server clock for timestamps sent to the server; it is the
    /// inverse of FromServerTime. Example: with offset +5 s, 12:00:00 becomes 12:00:05.
    /// </summary>
    private DateTime ToServerTime(DateTime time)
    {
        return time + _serverTimeOffset;
    }

    /// <summary>
    /// Converts a server timestamp to local time by subtracting the offset. Example: with offset +5
    /// s, 12:10:05 becomes 12:10:00.
    /// </summary>
    private DateTime FromServerTime(DateTime time)
    {
        return time - _serverTimeOffset;
    }

    /// <summary>
    /// Fetches the private profile and rewrites each server timestamp in it into local time,
    /// filling missing purchase times for decals and patterns, before yielding the profile.
    /// </summary>
    IEnumerator GetUserProfileTask(UniqueId userId)
    {
        var msg = CreateMessage();
        // The id goes under "userId" next to the access token.
        msg["userId"] = userId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getUser", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            UnityEngine.Debug.Log(task.Result);
            // The profile lives under "user"; clanWar and clanWarDate are read separately from the
            // rest of the reply below.
            var profile = task.Result["user"].DeserializeObject<HandlerResponses.UserProfile>();
            // Nullable times are converted only when present, so an absent value stays null.
            if (profile.nextLeagueReset.HasValue)
            {
                profile.nextLeagueReset = FromServerTime(profile.nextLeagueReset.Value);
            }
            if (profile.nextEnergy.HasValue)
            {
                profile.nextEnergy = FromServerTime(profile.nextEnergy.Value);
            }
            // profile.decals, patterns and pendingOrders must be present in the reply, since a
            // foreach over a null list throws.
            foreach (var decal in profile.decals)
            {
                decal.expiresAt = FromServerTime(decal.expiresAt);
                // When the reply has no expiresAtNoVip, it is taken from expiresAt instead of
                // being left empty.
                decal.expiresAtNoVip = FromServerTime(decal.expiresAtNoVip != null ? decal.expiresAtNoVip.Value : decal.expiresAt);

                // A present boughtTime is converted; a missing one is rebuilt from the expiry
                // minus the item's Duration in local TankDecals data, or from the current time
                // when the decal is not found there.
                if (decal.boughtTime != null)
                {
                    decal.boughtTime = FromServerTime(decal.boughtTime.Value);
                }
                else
                {
                    var customDecal = App.UserProfileData.TankDecals.FirstOrDefault(p => p.UniqueId == decal.decalId);
                    if (customDecal != null)
                    {
                        decal.boughtTime = FromServerTime(decal.expiresAt - customDecal.Duration);
                    }
                    else
                    {
                        decal.boughtTime = FromServerTime(DateTime.UtcNow);
                    }
                }
            }

            foreach (var pattern in profile.patterns)
            {
                pattern.expiresAt = FromServerTime(pattern.expiresAt);
                // Same expiry fallback as for decals: a missing expiresAtNoVip takes the value of
                // expiresAt.
                pattern.expiresAtNoVip = FromServerTime(pattern.expiresAtNoVip != null ? pattern.expiresAtNoVip.Value : pattern.expiresAt);

                // Same boughtTime rule as for decals, looked up in TankPatterns by patternId.
                if (pattern.boughtTime != null)
                {
                    pattern.boughtTime = FromServerTime(pattern.boughtTime.Value);
                }
                else
                {
                    var customPattern = App.UserProfileData.TankPatterns.FirstOrDefault(p => p.UniqueId == pattern.patternId);
                    if (customPattern != null)
                    {
                        pattern.boughtTime = FromServerTime(pattern.expiresAt - customPattern.Duration);
                    }
                    else
                    {
                        pattern.boughtTime = FromServerTime(DateTime.UtcNow);
                    }
                }
            }

            foreach (var order in profile.pendingOrders)
            {
                // timestamp and deliverTime are always converted, so every order must carry both.
                order.timestamp = FromServerTime(order.timestamp);
                order.deliverTime = FromServerTime(order.deliverTime);
                // default(DateTime) marks an absent no-VIP delivery time; it is left untouched so
                // the marker is not shifted into a real-looking time.
                if (!order.deliverTimeNoVip.Equals(default(DateTime)))
                {
                    order.deliverTimeNoVip = FromServerTime(order.deliverTimeNoVip);
                }

                if (order.claimedAt != null)
                {
                    order.claimedAt = FromServerTime(order.claimedAt.Value);
                }
            }

            if (profile.vipEndingDate != null)
            {
                profile.vipEndingDate = FromServerTime(profile.vipEndingDate.Value);
            }

            if (profile.lastLoginDate != null)
            {
                profile.lastLoginDate = FromServerTime(profile.lastLoginDate.Value);
            }

            if (profile.lastVipLoginDate != null)
            {
                profile.lastVipLoginDate = FromServerTime(profile.lastVipLoginDate.Value);
            }

            if (profile.activeCouponExpiringDate != null)
            {
                profile.activeCouponExpiringDate = FromServerTime(profile.activeCouponExpiringDate.Value);
            }

            if (profile.activeVipHcRewardExpiringDate != null)
            {
                profile.activeVipHcRewardExpiringDate = FromServerTime(profile.activeVipHcRewardExpiringDate.Value);
            }

            // adsStates may be null and is skipped then; each entry's cycleStartDate is converted
            // only when present.
            if(profile.adsStates != null)
            {
                foreach (var state in profile.adsStates)
                {
                    if (state.Value.cycleStartDate != null)
                    {
                        state.Value.cycleStartDate = FromServerTime(state.Value.cycleStartDate.Value);
                    }
                }
            }

            if (profile.bannedUntil != null)
            {
                profile.bannedUntil = FromServerTime(profile.bannedUntil.Value);
            }

            if (profile.bannedFromChatUntil != null)
            {
                profile.bannedFromChatUntil = FromServerTime(profile.bannedFromChatUntil.Value);
            }

            // clanWar sits at the top level of the reply and replaces the profile's value only
            // when it deserializes to non-null.
            var clanWar = task.Result["clanWar"].DeserializeObject<HandlerResponses.UserProfile.ClanWar>();
            if (clanWar != null)
            {
                profile.clanWar = clanWar;
            }

            // The whole reply is deserialized as ClanWarDate, so that object's fields are read
            // from top-level keys of the reply.
            profile.clanWarDate = task.Result.DeserializeObject<HandlerResponses.ClanWarDate >();
            yield return profile;
        }
    }

    /// <summary>
    /// Gets the user profile.
    /// User is the public id on the server.
    /// </summary>
    /// <param name="publicId">User id.</param>
    public Task<HandlerResponses.UserProfile> GetPublicUserProfile(UniqueId publicId)
    {
        // Looks a player up by public id; the reply is yielded as deserialized, with no
        // server-to-local time conversion.
        return this.StartNetworkTask<HandlerResponses.UserProfile>(GetPublicUserProfileTask(publicId));
    }

    IEnumerator GetPublicUserProfileTask(UniqueId publicId)
    {
        var msg = CreateMessage();
        // The public id is sent under "publicUid".
        msg["publicUid"] = publicId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getUserPublicProfile", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var profile = task.Result["user"].DeserializeObject<HandlerResponses.UserProfile>();
            yield return profile;
        }
    }

    /// <summary>
    /// Gets the remote metagame data
    /// </summary>
    public Task<HandlerResponses.Metagame> GetMetagameInfo()
    {
        return this.StartNetworkTask<HandlerResponses.Metagame>(GetMetagameInfoTask());
    }

    /// <summary>
    /// Returns the metagame data, using a locally cached copy when its hash matches the server's.
    /// Otherwise it downloads from the CDN, falls back to the server's /metadata endpoint, stores
    /// the new copy with its hash and yields it; when both downloads fail, nothing is yielded.
    /// </summary>
    IEnumerator GetMetagameInfoTask()
    {
        // PlayerPrefs holds the hash of the cached copy; the cache file is named by that hash in
        // the temporary cache folder.
        string metaSum = UnityEngine.PlayerPrefs.GetString("MetagameSumSaveKey2", string.Empty);
        var saveFile = new BRIBEVEL.Core.SaveFile(metaSum, UnityEngine.Application.temporaryCachePath);
        string fileContent = string.Empty;

        var task = new ActionTask<JsonObject>();
        // The server's current hash is fetched first; a rejected request ends the task with no
        // result.
        _client.request("metagame.metagameHandler.getMetadataHash", CreateMessage(), task.Complete); 
        yield return task;
        if (!Succeeded(task.Result))
        {
            yield break;
        }

        string shashum = task.Result["shasum"].DeserializeObject<string>();
        // The CDN URL is the CDN base URL plus the hash; the backup is this server's HTTP endpoint
        // plus "/metadata".
        string url = App.MetagameCDN.BaseUrl + shashum;
        string backupUrl = this.MetagameServerHttpUrl + "/metadata";

        // A CryptographicException while reading the cache is logged and leaves the content empty,
        // which makes the cache count as invalid below.
        if (saveFile.Exists)
        {
            try
            {
                fileContent = saveFile.Read("SAVE_FILE_KEY");
            }
            catch (CryptographicException ce)
            {
                UnityEngine.Debug.LogWarning("metagame file read exception" + ce);
            }
        }

        bool validSaveFile = saveFile.Exists && !string.IsNullOrEmpty(fileContent);
        // Cache hit: the stored hash equals the server's and the file held content, so the cached
        // JSON is parsed and returned without any download.
        if (string.Equals(shashum, metaSum) && validSaveFile)
        {
            UnityEngine.Debug.Log("meta up to date");

            JsonObject localFile = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(fileContent);
            yield return localFile.DeserializeObject<HandlerResponses.Metagame>();
            yield break;
        }

        var www = UnityEngine.Networking.UnityWebRequest.Get(url);
        yield return www.Send();        
        string textResult = string.Empty;
        // A network error or any status other than 200 switches to the backup URL.
        if (www.isNetworkError || www.responseCode != 200L)
        {
            UnityEngine.Debug.LogWarning("[Metagame] CDN download failed. Using backup");

            var backupWww = UnityEngine.Networking.UnityWebRequest.Get(backupUrl);
            yield return backupWww.Send();

            // With the backup failing too, the task ends without a result.
            if (backupWww.isNetworkError || backupWww.responseCode != 200L)
            {
                UnityEngine.Debug.LogError("[Metagame] backup download also failed");
                yield break;
            }

            textResult = backupWww.downloadHandler.text;
        }
        else
        {
            textResult = www.downloadHandler.text;
        }

		UnityEngine.Debug.Log("[Metagame] Downloading new file");
		// The old cache file is deleted before the new copy is written under its own name.
		if (saveFile.Exists)
		{
			saveFile.Delete();
		}
		var file = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(textResult);
		// A reply shaped as {"shasum": …, "metagameJson": {…}} is unwrapped, and its shasum
		// replaces the one from the hash request; a bare metagame object is used as is.
		if (file.ContainsKey("shasum"))
		{
			shashum = (string)file["shasum"];
			file = (JsonObject)file["metagameJson"];

		}

		// The hash is saved at once, so the next run looks for the file written below.
		UnityEngine.PlayerPrefs.SetString("MetagameSumSaveKey2", shashum);
        UnityEngine.PlayerPrefs.Save();

        saveFile = new BRIBEVEL.Core.SaveFile(shashum, UnityEngine.Application.temporaryCachePath);
        // The cached text is the JSON form of the downloaded object, which the cache-hit branch
        // parses again later.
        saveFile.Write("SAVE_FILE_KEY", file.ToString());

        yield return file.DeserializeObject<HandlerResponses.Metagame>();
    }
    
    /// <summary>
    /// Gets the missions.
    /// </summary>
    /// <param name="timeZone">Time difference between UTC and the device time (formula: utcTime - deviceTime)</param>
    public Task<HandlerResponses.MissionsWrapper> AskForMissions(double timeZone)
    {
        return this.StartNetworkTask<HandlerResponses.MissionsWrapper>(AskForMissionsTask(timeZone));
    }

    /// <summary>
    /// Sends the internal id, the public id, the time-zone offset and, when the user is in a clan,
    /// the clan id, then yields the missions with the current server offset copied into them.
    /// </summary>
    IEnumerator AskForMissionsTask(double timeZone)
    {
        var msg = CreateUserIdMessage("userId");
        msg["publicId"] = User.PublicId;
        msg["tz"] = timeZone;
        if (!User.ClanId.Equals(UniqueId.Empty))
        {
            msg["clanId"] = User.ClanId;
        }

        // Waits its turn on the shared profile lock; the using block disposes the wait handle when
        // the coroutine leaves it, whether by finishing or by being stopped.
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.getMissions", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                HandlerResponses.MissionsWrapper wrapper = task.Result.DeserializeObject<HandlerResponses.MissionsWrapper>();
                // The offset is copied into both mission objects so they can compare their server
                // times with the local clock later.
                wrapper.dailyMissions.serverTimeOffset = _serverTimeOffset;
                wrapper.clanMission.serverTimeOffset = _serverTimeOffset;
                yield return wrapper;
            }
            else
            {
                // On failure listeners are told through ProfileUpdateFailed and the task yields no
                // wrapper.
                if(ProfileUpdateFailed != null)
                {
                    ProfileUpdateFailed();
                }
            }
        }
    }


    /// <summary>
    /// Gets the full clan mission with contribution progress
    /// </summary>
    public Task<HandlerResponses.FullClanMissionWrapper> AskForClanMission()
    {
        return this.StartNetworkTask<HandlerResponses.FullClanMissionWrapper>(AskForClanMissionTask());
    }

    /// <summary>
    /// The user is identified by public id under the "publicId" key; clanId is added only when the
    /// user belongs to a clan.
    /// </summary>
    IEnumerator AskForClanMissionTask()
    {
        var msg = CreateUserIdMessage(true, "publicId");
        if (!User.ClanId.Equals(UniqueId.Empty))
        {
            msg["clanId"] = User.ClanId;
        }

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.getFullClanMission", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                HandlerResponses.FullClanMissionWrapper wrapper = task.Result.DeserializeObject<HandlerResponses.FullClanMissionWrapper>();
                // Only the clan mission gets the server offset here; this wrapper has no daily
                // missions.
                wrapper.clanMission.serverTimeOffset = _serverTimeOffset;
                yield return wrapper;
            }
            else
            {
                if (ProfileUpdateFailed != null)
                {
                    ProfileUpdateFailed();
                }
            }
        }
    }

    /// <summary>
    /// Process the reward of a daily mission completed by the user.
    /// </summary>
    public Task<HandlerResponses.DailyMissionsWrapper> CollectDailyMissionReward(UniqueId dmId)
    {
        return this.StartNetworkTask<HandlerResponses.DailyMissionsWrapper>(CollectDailyMissionRewardTask(dmId));
    }

    /// <summary>
    /// Sends the mission id and the client's current hard currency, then yields the updated daily
    /// missions with the server offset set.
    /// </summary>
    IEnumerator CollectDailyMissionRewardTask(UniqueId dmId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["dmId"] = dmId;
        msg["hardCurrency"] = User.HardCurrency;

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.claimDailyMissionReward", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                HandlerResponses.DailyMissionsWrapper wrapper = task.Result.DeserializeObject<HandlerResponses.DailyMissionsWrapper>();
                wrapper.serverTimeOffset = _serverTimeOffset;
                yield return wrapper;
            }
            else
            {
                if (ProfileUpdateFailed != null)
                {
                    ProfileUpdateFailed();
                }
            }
        }
    }

    /// <summary>
    /// Gets the clan mission contributions.
    /// </summary>
    /// <returns>The clan mission contributions.</returns>
    public Task<HandlerResponses.ClanContributionWrapper> GetClanMissionContributions()
    {
        return this.StartNetworkTask<HandlerResponses.ClanContributionWrapper>(GetClanContributionsTask());
    }

    /// <summary>
    /// Uses CreateMessage instead of CreateUserIdMessage, so it checks User itself.
    /// </summary>
    IEnumerator GetClanContributionsTask()
    {
        if (User == null)
        {
            throw new ObjectDisposedException("MetagameHandlerClient", "User is null");
        }
        var msg = CreateMessage();
        if (!User.ClanId.Equals(UniqueId.Empty))
        {
            msg["clanId"] = User.ClanId;
        }
        else
        {
            // A user with no clan still sends the request, with no clanId field, after this
            // warning.
            UnityEngine.Debug.LogWarning("A user not in any clan shouldn't be allowed to ask for Clan mission contributions");
        }
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.getClanMissionContributions", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                HandlerResponses.ClanContributionWrapper wrapper = task.Result.DeserializeObject<HandlerResponses.ClanContributionWrapper>();
                yield return wrapper;
            }
        }
    }

    /// <summary>
    /// Process the reward of a clan mission completed by the user.
    /// </summary>
    public Task<HandlerResponses.ClanMissionWrapper> CollectClanMissionReward()
    {
        return this.StartNetworkTask<HandlerResponses.ClanMissionWrapper>(CollectClanMissionRewardTask());
    }

    /// <summary>
    /// Sends the internal id and current hard currency, plus clanId when the user is in a clan;
    /// failure raises ProfileUpdateFailed and yields nothing.
    /// </summary>
    IEnumerator CollectClanMissionRewardTask()
    {
        var msg = CreateUserIdMessage("userId");
        msg["hardCurrency"] = User.HardCurrency;
        if (!User.ClanId.Equals(UniqueId.Empty))
        {
            msg["clanId"] = User.ClanId;
        }

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.claimClanMissionReward", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                HandlerResponses.ClanMissionWrapper wrapper = task.Result.DeserializeObject<HandlerResponses.ClanMissionWrapper>();
                yield return wrapper;
            }
            else
            {
                if (ProfileUpdateFailed != null)
                {
                    ProfileUpdateFailed();
                }
            }
        }
    }

    /// <summary>
    /// Find a match
    /// </summary>
    public Task<NetworkHostInfo> FindMatch(UniqueId modeId, UniqueId mapId)
    {
        return this.StartNetworkTask<NetworkHostInfo>(FindMatchTask(modeId, mapId));

    }

    /// <summary>
    /// Asks for a room server for a mode and optional map. The user id goes under "uid", and energy
    /// and region are included; a rejected reply still yields a NetworkHostInfo, carrying the
    /// server's error and failing IsValid.
    /// </summary>
    IEnumerator FindMatchTask(UniqueId modeId, UniqueId mapId)
    {
        var msg = CreateUserIdMessage("uid");
        msg["modeId"] = modeId;
        // An Empty map id leaves the field out instead of sending an empty id.
        if (mapId != UniqueId.Empty)
        {
            msg["mapId"] = mapId;
        }
        msg["energy"] = User.Energy;
        // Region is sent only when a server region has been chosen.
        if (App.ServerRegion != null)
        {
            msg["region"] = App.ServerRegion.Region;
        }
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getRoomServer", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return new NetworkHostInfo(task.Result);
        }
        else
        {
            yield return new NetworkHostInfo(DeserializeError(task.Result));
        }
    }

    public Task<Dictionary<string, List<string>>> GetRoomServerIps()
    {
        return this.StartNetworkTask<Dictionary<string, List<string>>>(GetRoomServerIpsTask());
    }

    /// <summary>
    /// Yields the reply deserialized as a dictionary whose keys map to lists of strings, or nothing
    /// when the request is rejected.
    /// </summary>
    IEnumerator GetRoomServerIpsTask()
    {
        var task = new ActionTask<JsonObject>();
        JsonObject msg = CreateMessage();
        _client.request("metagame.metagameHandler.getRoomAvailableRegions", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var servers = task.Result.DeserializeObject<Dictionary<string, List<string>>>();
            yield return servers;
        }
    }
    
    /// <summary>
    /// Set user's nickname.
    /// On the user.
    /// </summary>
    /// <param name="name">The nickname</param>
    public Task<bool> SetUserNickname(string name)
    {
        return this.StartNetworkTask<bool>(SetUserNicknameTask(name));
    }

    /// <summary>
    /// Sends the new name under the profile lock and yields true on success; the failure path
    /// raises ProfileUpdateFailed and yields false.
    /// </summary>
    IEnumerator SetUserNicknameTask(string name)
    {
        var msg = CreateUserIdMessage("userId");
        msg["name"] = name;
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.setUserNickname", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Gets a page of a league's ranking.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper> GetPlayerLeague(string leagueId, int start, int end)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper>(GetPlayerLeagueTask(leagueId, start, end));
    }

    /// <summary>
    /// Requests the ranking rows between positions start and end of one league; no user id is sent.
    /// </summary>
    IEnumerator GetPlayerLeagueTask(string leagueId, int start, int end)
    {
        var msg = CreateMessage();
        msg["league"] = leagueId;
        msg["from"] = start;
        msg["to"] = end;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getUsersBetweenPositionsInLeagueRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets a page of a week's tournament ranking.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper> GetWeeklyTournament(int start, int end, int week)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper>(GetWeeklyTournamentTask(start, end, week));
    }

    /// <summary>
    /// Same paging as the league ranking, for one week of the tournament ranking.
    /// </summary>
    IEnumerator GetWeeklyTournamentTask(int start, int end, int week)
    {
        var msg = CreateMessage();
        msg["from"] = start;
        msg["to"] = end;
        msg["week"] = week;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getUsersBetweenPositionsInWeeklyRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper>();
            yield return ret;
        }
    }

	/// <summary>
	/// Gets the best players ranking.
	/// </summary>
    public Task<HandlerResponses.RankingWrapper> GetBestPlayers(int start, int end)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper>(GetBestPlayersTask(start, end));
    }

    /// <summary>
    /// Same paging again, over the global ranking.
    /// </summary>
    IEnumerator GetBestPlayersTask(int start, int end)
    {
        var msg = CreateMessage();
        msg["from"] = start;
        msg["to"] = end;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getUsersBetweenPositionsInGlobalRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper>();
            yield return ret;
        }
    }

	/// <summary>
	/// Gets the user's position and score in a league's ranking.
	/// </summary>
	public Task<HandlerResponses.RankingWrapper.UserInRank> GetPlayerInLeague(string leagueId)
	{
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.UserInRank>(GetPlayerInLeagueTask(leagueId));
	}

    /// <summary>
    /// Sends the public id under "userId" together with the league id and yields the user's entry
    /// in that ranking.
    /// </summary>
    IEnumerator GetPlayerInLeagueTask(string leagueId)
    {
        var msg = CreateUserIdMessage(true);
        msg["leagueId"] = leagueId;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getUserPositionAndScoreInLeagueRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.UserInRank>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the user's position and score in a week's tournament ranking.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.UserInRank> GetPlayerInWeeklyTournament(int week)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.UserInRank>(GetPlayerInWeeklyTournamentTask(week));
    }

    /// <summary>
    /// Like the league lookup, identified by public id under "userId", for one tournament week.
    /// </summary>
    IEnumerator GetPlayerInWeeklyTournamentTask(int week)
    {
        var msg = CreateUserIdMessage(true);
        msg["week"] = week;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getUserPositionAndScoreInWeeklyRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.UserInRank>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the user's position and score in the best players ranking.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.UserInRank> GetPlayerInBestPlayers()
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.UserInRank>(GetPlayerInBestPlayersTask());
    }

    /// <summary>
    /// Sends only the public id under "userId" and yields the user's global ranking entry.
    /// </summary>
    IEnumerator GetPlayerInBestPlayersTask()
    {
        var msg = CreateUserIdMessage(true);

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getUserPositionAndScoreInGlobalRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.UserInRank>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the player infos for rankings.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.PlayerInfosInRank> GetPlayersInfosRanking(string [] publicUsersIds)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.PlayerInfosInRank>(GetPlayersInfosRankingTask(publicUsersIds));
    }

    /// <summary>
    /// Sends the array of public ids under "users" and yields their basic ranking info.
    /// </summary>
    IEnumerator GetPlayersInfosRankingTask(string [] publicUsersIds)
    {
        var msg = CreateMessage();
        msg["users"] = publicUsersIds;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getUsersBasicInfoForRankings", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.PlayerInfosInRank>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the topLegions.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.LegionInfos> GetTopLegions(int numberOfClans)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.LegionInfos>(GetTopLegionsTask(numberOfClans));
    }

    /// <summary>
    /// Always asks for the first page, so numberOfClans is both the page size and the number of
    /// clans returned.
    /// </summary>
    IEnumerator GetTopLegionsTask(int numberOfClans)
    {
        var msg = CreateMessage();
        msg["pageSize"] = numberOfClans;
        msg["page"] = 0;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.getTopClansByTrophies", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.LegionInfos>();
            yield return ret;
        }
    }

    public Task SetSyncBattleParticipation(bool ready)
    {
        return this.StartNetworkTask(SetSyncBattleParticipationTask(ready));
    }

    /// <summary>
    /// Untyped task: on success the raw reply is yielded; callers learn of a rejection only through
    /// the absence of a result.
    /// </summary>
    IEnumerator SetSyncBattleParticipationTask(bool ready)
    {
        var msg = CreateUserIdMessage();
        msg["ready"] = ready;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.setSyncBattleParticipation", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task<bool> JoinSyncBattleLobby()
    {
        return this.StartNetworkTask<bool>(JoinSyncBattleLobbyTask());
    }

    /// <summary>
    /// Yields the outcome of Succeeded directly, so a rejection gives false while a null reply
    /// throws from Succeeded.
    /// </summary>
    IEnumerator JoinSyncBattleLobbyTask()
    {
        var msg = CreateUserIdMessage();
        if (App.ServerRegion != null)
        {
            msg["region"] = App.ServerRegion.Region;
        }

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.joinSyncBattleLobby", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
    }

    public Task LeaveSyncBattleLobby()
    {
        return this.StartNetworkTask(LeaveSyncBattleLobbyTask());
    }

    /// <summary>
    /// Sends only the user id; on success the raw reply is yielded.
    /// </summary>
    IEnumerator LeaveSyncBattleLobbyTask()
    {
        var msg = CreateUserIdMessage();
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.leaveSyncBattleLobby", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task<HandlerResponses.ClanWrapper.ClanWarResults> GetLastClanWarsResults(UniqueId clanId)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarResults>(GetLastClanWarsResultsTask(clanId));
    }

    /// <summary>
    /// Always asks for the latest ten battles: offset 0, limit 10.
    /// </summary>
    IEnumerator GetLastClanWarsResultsTask(UniqueId clanId)
    {
        var msg = CreateMessage();
        msg["offset"] = 0;
        msg["limit"] = 10;
        msg["clanId"] = clanId;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getLastClanWarBattles", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarResults>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the legion's position in the legions ranking.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.LegionInfoInRank> GetPlayerLegionInBestLegions(string clanId)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.LegionInfoInRank>(GetPlayerLegionInBestLegionsTask(clanId));
    }

    /// <summary>
    /// The clan id is passed as a string here, not as a UniqueId.
    /// </summary>
    IEnumerator GetPlayerLegionInBestLegionsTask(string clanId)
    {
        var msg = CreateMessage();
        msg["clanId"] = clanId;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.getClanPositionInClansRanking", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.LegionInfoInRank>();
            yield return ret;
        }
    }

    /// <summary>
    /// Gets the legion infos for rankings.
    /// </summary>
    public Task<HandlerResponses.RankingWrapper.LegionsExtraInfos> GetLegionsInfosRanking(string [] clanIds)
    {
        return this.StartNetworkTask<HandlerResponses.RankingWrapper.LegionsExtraInfos>(GetLegionsInfosRankingTask(clanIds));
    }

    /// <summary>
    /// Sends the list of clan ids under "clanIds" and yields their summaries.
    /// </summary>
    IEnumerator GetLegionsInfosRankingTask(string [] clanIds)
    {
        var msg = CreateMessage();
        msg["clanIds"] = clanIds;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.listClansSummaries", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RankingWrapper.LegionsExtraInfos>();
            yield return ret;
        }
    }
	
    /// <summary>
    /// Inform that a user has watched an advertisement.
    /// Rewards will be computed on server.
    /// </summary>
    /// <param name="id">Advertisement id.</param>
    public Task<bool> WatchedAd(Ads.PlacementData id, DateTime watchedTime)
    {
        return this.StartNetworkTask<bool>(WatchedAdTask(id, watchedTime));
    }

    /// <summary>
    /// Sends the ad id with the current wallet, energy and the watch time converted to server time,
    /// under the profile lock. Example: with offset +5 s, a watch at 12:00:00 local is sent as
    /// 12:00:05.
    /// </summary>
    IEnumerator WatchedAdTask(Ads.PlacementData id, DateTime watchedTime)
    {
        var msg = CreateUserIdMessage("userId");
        msg["adid"] = id.UniqueId;
        msg["softCurrency"] = User.SoftCurrency;
        msg["hardCurrency"] = User.HardCurrency;
        msg["energy"] = User.Energy;
        msg["timestamp"] = ToServerTime(watchedTime);

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.watchedAd", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    public Task<HandlerResponses.BotDetectorCaptchaAnswer> ClearBotFlag(string captchaAnswer)
    {
        // Started with StartTask rather than StartNetworkTask, as is GetBattleHistory.
        return this.StartTask<HandlerResponses.BotDetectorCaptchaAnswer>(ClearBotFlagTask(captchaAnswer));
    }

    /// <summary>
    /// Submits a captcha answer for the public id under the profile lock; a rejected reply yields
    /// an answer with valid and banned both false instead of no result.
    /// </summary>
    IEnumerator ClearBotFlagTask(string captchaAnswer)
    {
        var msg = CreateUserIdMessage(true);
        msg["answer"] = captchaAnswer;

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.clearBotFlag", msg, task.Complete);
            yield return task;
            if (this.Succeeded(task.Result))
            {
                yield return task.Result.DeserializeObject<HandlerResponses.BotDetectorCaptchaAnswer>();
            }
            else
            {
                HandlerResponses.BotDetectorCaptchaAnswer ret = new HandlerResponses.BotDetectorCaptchaAnswer();
                ret.valid = false;
                ret.banned = false;
                yield return ret;
            }
        }
    }

    public Task<HandlerResponses.UserBattleHistory> GetBattleHistory(UniqueId playerPublicId)
    {
        return this.StartTask<HandlerResponses.UserBattleHistory>(GetBattleHistoryTask(playerPublicId));
    }

    /// <summary>
    /// Fetches another player's battle history by public id, under the profile lock; no user id is
    /// sent.
    /// </summary>
    IEnumerator GetBattleHistoryTask(UniqueId playerPublicId)
    {
        var msg = CreateMessage();
        msg["userPublicId"] = playerPublicId;

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.getBattleHistory", msg, task.Complete);
            yield return task;
            if (this.Succeeded(task.Result))
            {
                yield return task.Result.DeserializeObject<HandlerResponses.UserBattleHistory>();
            }
        }
    }

    /// <summary>
    /// Set user's country flag.
    /// On the user.
    /// </summary>
    /// <param name="flagId">Id of flag</param>
    public Task<bool> SetUserFlag(UniqueId flagId)
    {
        return this.StartNetworkTask<bool>(SetUserFlagTask(flagId));
    }

    /// <summary>
    /// Sends the flag id for the internal user id, under the profile lock.
    /// </summary>
    IEnumerator SetUserFlagTask(UniqueId flagId)
    {
        var msg = CreateUserIdMessage();
        msg["flagId"] = flagId;
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.setUserCountryFlag", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    public Task<bool> Acknowledge(IDictionary<string, object> ackData)
    {
        return this.StartNetworkTask<bool>(AcknowledgeTask(ackData));
    }

    /// <summary>
    /// Copies every entry of ackData into the message and sends it under the profile lock, yielding
    /// true on success and false otherwise.
    /// </summary>
    IEnumerator AcknowledgeTask(IDictionary<string, object> ackData)
    {
        // The two checks log and yield false; ackData must be non-null and contain "type".
        if(ackData == null)
        {
            UnityEngine.Debug.LogWarning("Acknowledge task should receive non null IDictionary parameters");
            yield return false;
        }

        if (!ackData.ContainsKey("type"))
        {
            UnityEngine.Debug.LogWarning("Acknowledge ackData should have a type entry");
            yield return false;
        }

        var msg = CreateUserIdMessage();
        foreach (KeyValuePair<string, object> valuePair in ackData)
        {
            // JsonObject.Add rejects a key already present, so ackData must not contain "userId"
            // or "accessToken", which the message already holds.
            msg.Add(valuePair.Key, valuePair.Value);
        }

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.serverAck", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            yield return false;
        }
    }

    /// <summary>
    /// Buy a tank.
    /// On the user.
    /// </summary>
    /// <param name="tankId">Unique identifier of the tank.</param>
    public Task<HandlerResponses.Order> BuyTank (UniqueId tankId, Store.Currency currency)
    {
        return this.StartNetworkTask<HandlerResponses.Order>(BuyItemTask("tank", tankId, currency));
    }

    /// <summary>
    /// Buy a tank upgrade.
    /// On the user.
    /// </summary>
    /// <param name="upgradeId">Unique identifier of the upgrade.</param>
    public Task<HandlerResponses.Order> BuyTankUpgrade (UniqueId upgradeId, Store.Currency currency)
    {
        return this.StartNetworkTask<HandlerResponses.Order>(BuyItemTask("upgrade", upgradeId, currency));
    }

    /// <summary>
    /// Buy a decal.
    /// On the user.
    /// </summary>
    /// <param name="customId">Unique identifier of the custom.</param>
    public Task<HandlerResponses.Order> BuyDecal(UniqueId customId, Store.Currency currency)
    {
        return this.StartNetworkTask<HandlerResponses.Order>(BuyItemTask("decal", customId, currency));
    }

    /// <summary>
    /// Buy a pattern.
    /// On the user.
    /// </summary>
    /// <param name="customId">Unique identifier of the custom.</param>
    public Task<HandlerResponses.Order> BuyPattern(UniqueId customId, Store.Currency currency)
    {
        return this.StartNetworkTask<HandlerResponses.Order>(BuyItemTask("pattern", customId, currency));
    }

    /// <summary>
    /// Buy a pack of crystals.
    /// </summary>
    public Task<HandlerResponses.Order> BuyPack(UniqueId packId, Store.Currency currency)
    {
        return this.StartNetworkTask<HandlerResponses.Order>(BuyItemTask("pack", packId, currency));
    }

    /// <summary>
    /// Shared purchase request for every item type: the type string ("tank", "upgrade", "decal",
    /// "pattern" or "pack"), item id, current wallet and payment currency, sent under the profile
    /// lock; the order is yielded on success.
    /// </summary>
    IEnumerator BuyItemTask(string type, UniqueId itemId, Store.Currency currency)
    {
        var msg = CreateUserIdMessage("userId");
        msg["type"] = type;
        msg["itemId"] = itemId;
        msg["softCurrency"] = User.SoftCurrency;
        msg["hardCurrency"] = User.HardCurrency;

        // Soft, Hard and FreeIap map to "soft", "hard" and "freeIap"; any other currency leaves
        // currencyType out of the message.
        switch (currency)
        {
            case Store.Currency.Soft:
                msg["currencyType"] = "soft";
                break;
            case Store.Currency.Hard:
                msg["currencyType"] = "hard";
                break;
            case Store.Currency.FreeIap:
                msg["currencyType"] = "freeIap";
                break;
        }

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.storeHandler.buyItem", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {                
                yield return task.Result.DeserializeObject<HandlerResponses.Order>();
            }
            else
            {
                // A rejected purchase raises ProfileUpdateFailed and yields no order.
                if(ProfileUpdateFailed != null)
                {
                    ProfileUpdateFailed();
                }
            }
        }
    }

    /// <summary>
    /// Get the Powerup shop.
    /// On the user.
    /// </summary>
    public Task<HandlerResponses.PowerupShop> GetPowerupShop()
    {
        return this.StartNetworkTask<HandlerResponses.PowerupShop>(GetPowerupShopTask());
    }

    /// <summary>
    /// Fetches the powerup shop under the profile lock; a rejection yields nothing and raises no
    /// event.
    /// </summary>
    IEnumerator GetPowerupShopTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.storeHandler.getPowerupShop", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return task.Result.DeserializeObject<HandlerResponses.PowerupShop>();
            }
        }
    }

    /// <summary>
    /// Buy a battle powerup.
    /// On the user.
    /// </summary>
    /// <param name="powerupId">Powerup Id.</param>
    public Task<bool> BuyPowerup (UniqueId powerupId)
    {
        return this.StartNetworkTask<bool>(BuyPowerupTask(powerupId));
    }

    /// <summary>
    /// The powerup id is sent as its string form; a rejection yields false without raising
    /// ProfileUpdateFailed.
    /// </summary>
    IEnumerator BuyPowerupTask(UniqueId powerupId)
    {
        var msg = CreateUserIdMessage("userId");
		msg["powerupId"] = powerupId.ToString();
          
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.storeHandler.buyPowerup", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {   
                yield return true;
            }
            yield return false;
        }
    }

    /// <summary>
    /// Consumes a purchase, adding its value to the user wallet.
    /// On the user.
    /// </summary>
    public void ClaimOrder(Store.Order order, DateTime claimedAt)
    {
        // Fire and forget: the task is started but neither returned nor awaited, so callers cannot
        // see the outcome.
        this.StartNetworkTask<bool>(ClaimOrderTask(order, claimedAt));
    }

    /// <summary>
    /// Claims an order with the claim time converted to server time and the current hard currency,
    /// under the profile lock.
    /// </summary>
    IEnumerator ClaimOrderTask(Store.Order order, DateTime claimedAt)
    {
        var msg = CreateUserIdMessage("userId");
        msg["orderId"] = order.UniqueId;
        msg["timestamp"] = ToServerTime(claimedAt);
        msg["hardCurrency"] = User.HardCurrency;
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            // An order with an empty id is reported to analytics, but the claim is still sent.
            if (order.UniqueId == UniqueId.Empty)
            {
                Analytics.OrderClaimError();
            }
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.storeHandler.claimItem", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Set the user tank.
    /// On the user.
    /// </summary>
    /// <param name="tankId">The tank id.</param>
    public void EquipTank(UniqueId tankId)
    {
        this.StartNetworkTask<bool>(EquipTankTask(tankId));
    }

    /// <summary>
    /// Sets the active tank under the profile lock; like the other Equip calls, the public method
    /// discards the task.
    /// </summary>
    IEnumerator EquipTankTask(UniqueId tankId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["tankId"] = tankId;

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.setActiveTank", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Builds the list of card ids, keeping a null entry for each empty slot so slot positions
    /// survive; the initial capacity of 3 does not limit the deck size.
    /// </summary>
    public Task<bool> BuildDeck(List<PowerUpCardData> deck)
    {
        var list = new List<string>(3);
        foreach (var card in deck)
            list.Add(card != null ? card.UniqueId.ToString() : null);
        return this.StartNetworkTask<bool>(BuildDeckTask(list));
    }

    /// <summary>
    /// Sends the card id list under "battleDeck" under the profile lock; failure raises
    /// ProfileUpdateFailed and yields false.
    /// </summary>
    IEnumerator BuildDeckTask(List<string> deck)
    {
        var msg = CreateUserIdMessage("userId");
        msg["battleDeck"] = deck;
          
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.buildDeck", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }
    
    /// <summary>
    /// Set the user pattern.
    /// On the user.
    /// </summary>
    /// <param name="patternId">The pattern id.</param>
    public void EquipPattern(UniqueId patternId)
    {
        this.StartNetworkTask<bool>(EquipPatternTask(patternId));
    }

    /// <summary>
    /// An Empty pattern id is sent as null to unequip; otherwise the id itself is sent.
    /// </summary>
    IEnumerator EquipPatternTask(UniqueId patternId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["patternId"] = patternId == UniqueId.Empty ? null : (object)patternId;
          
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.setActivePattern", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }
    
    /// <summary>
    /// Set the user decal.
    /// On the user.
    /// </summary>
    /// <param name="decalId">The decal id.</param>
    public void EquipDecal(UniqueId decalId)
    {
        this.StartNetworkTask<bool>(EquipDecalTask(decalId));
    }

    /// <summary>
    /// Same rule as patterns: an Empty decal id is sent as null.
    /// </summary>
    IEnumerator EquipDecalTask(UniqueId decalId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["decalId"] = decalId == UniqueId.Empty ? null : (object)decalId;
          
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.setActiveDecal", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the tutorial which is shown at the garage.
    /// On the user.
    /// </summary>
    public void FinishTutorial()
    {
        this.StartNetworkTask<bool>(FinishTutorialTask());
    }

    /// <summary>
    /// The tutorial, reward-view and energy tasks below share one shape: user id message, profile
    /// lock, one route, true on success, otherwise ProfileUpdateFailed and false.
    /// </summary>
    IEnumerator FinishTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the edit user tutorial.
    /// On the user.
    /// </summary>
    public void FinishEditUserTutorial()
    {
        this.StartNetworkTask<bool>(FinishEditUserTutorialTask());
    }

    /// <summary>
    /// Marks the edit-user tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishEditUserTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishEditUserTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }
    
    /// <summary>
    /// Finish the customs tutorial.
    /// On the user.
    /// </summary>
    public void FinishCustomsTutorial()
    {
        this.StartNetworkTask<bool>(FinishCustomsTutorialTask());
    }

    /// <summary>
    /// Marks the customs tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishCustomsTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishCustomsTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the tanks tutorial.
    /// On the user.
    /// </summary>
    public void FinishTanksTutorial()
    {
        this.StartNetworkTask<bool>(FinishTanksTutorialTask());
    }

    /// <summary>
    /// Marks the tanks tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishTanksTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishTanksTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the battle tutorial.
    /// On the user.
    /// </summary>
    public void FinishBattleTutorial()
    {
        this.StartNetworkTask<bool>(FinishBattleTutorialTask());
    }

    /// <summary>
    /// Unlike the other tutorial tasks, it builds a bare JsonObject with only userId, so no
    /// accessToken is sent, and it reads User after the lock wait instead of before it.
    /// </summary>
    IEnumerator FinishBattleTutorialTask()
    {        
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            var msg = new JsonObject();
            msg["userId"] = User.Id;
            _client.request("metagame.userHandler.finishBattleTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the legion tutorial.
    /// On the user.
    /// </summary>
    public void FinishLegionTutorial()
    {
        this.StartNetworkTask<bool>(FinishLegionTutorialTask());
    }

    /// <summary>
    /// Marks the legion tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishLegionTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishLegionTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the league tutorial.
    /// On the user.
    /// </summary>
    public void FinishLeagueTutorial()
    {
        this.StartNetworkTask<bool>(FinishLeagueTutorialTask());
    }

    /// <summary>
    /// Marks the league tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishLeagueTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishLeagueTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Finish the power ups tutorial.
    /// On the user.
    /// </summary>
    public void FinishPowerUpsTutorial()
    {
        this.StartNetworkTask<bool>(FinishPowerUpsTutorialTask());
    }

    /// <summary>
    /// Marks the power-ups tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishPowerUpsTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishPowerUpsTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }
    
	/// <summary>
	///Updates the level of the clan tutorial.
	/// On the user.
	/// </summary>
    public void UpdateLevelClanTutorialDone()
    {
        this.StartNetworkTask<bool>(UpdateLevelClanTutorialTask());
    }

    /// <summary>
    /// Same shape as the tutorial tasks, on the clan tutorial level route.
    /// </summary>
    IEnumerator UpdateLevelClanTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.updateLevelClanTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }
    
    /// <summary>
    /// Finish the chests tutorial.
    /// On the user.
    /// </summary>
    public void FinishChestsTutorial()
    {
        this.StartNetworkTask<bool>(FinishChestsTutorialTask());
    }

    /// <summary>
    /// Marks the chests tutorial done with the shared tutorial shape.
    /// </summary>
    IEnumerator FinishChestsTutorialTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.finishChestsTutorial", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// View purchase reward.
    /// On the user.
    /// </summary>
    public void ViewPurchaseReward()
    {
        this.StartNetworkTask<bool>(ViewPurchaseRewardTask());
    }

    /// <summary>
    /// Same shape as the tutorial tasks; sends only the user id to record that the purchase reward
    /// was viewed.
    /// </summary>
    IEnumerator ViewPurchaseRewardTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.viewPurchaseReward", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if(ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    public void RefilEnergy()
    {
        this.StartNetworkTask<bool>(RefilEnergyTask());
    }

    /// <summary>
    /// Same shape as the tutorial tasks, sending only the user id to the energy refill route.
    /// </summary>
    IEnumerator RefilEnergyTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.userHandler.refilMyEnergyPlease", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if (ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    /// <summary>
    /// Sent by name, not by number: ReportAbuseTask lowers the first letter, so renaming a member
    /// changes what the server receives.
    /// </summary>
    public enum AbuseReason : int
    {
        RealLifeThreat,
        ChildSolicitationOrViolence,
        SexualObsceneOrVulgarContent,
        HateSpeechOrDerogatoryReligiousReferences,
        HarassmentOrStalking,
        SpamOrAdvertising,
        CheatOrHackInfo,
        OffensiveLanguageOrContent,
        ScrollingOrExcessiveChat
    }

    /// <summary>
    /// Report a user for abuse.
    /// </summary>
    /// <param name="offenderPublicId">User's public id.</param>
    /// <param name="reason">Abuse reason.</param>
    /// <param name="metadata">Object with context. E.g. PmChat: { conversationId, nickname, message }, BattleChat: { matchId, message }</param>
    public Task<bool> ReportAbuse(UniqueId offenderPublicId, AbuseReason? reason = null, JsonObject metadata = null)
    {
        return this.StartNetworkTask<bool>(ReportAbuseTask(offenderPublicId, reason, metadata));
    }

    /// <summary>
    /// Sends the offender's public id, plus the reason and context metadata when given; no profile
    /// lock is taken.
    /// </summary>
    IEnumerator ReportAbuseTask(UniqueId offenderPublicId, AbuseReason? reason, JsonObject metadata)
    {
        var msg = CreateUserIdMessage();
        msg["offenderPublicId"] = offenderPublicId;
        if (reason != null)
        {
            string r = reason.ToString();
            // Example: SpamOrAdvertising is sent as "spamOrAdvertising".
            msg["reason"] = Char.ToLowerInvariant(r[0]) + r.Substring(1);
        }
        if (metadata != null)
        {
            msg["metadata"] = metadata;
        }
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.reportAbuse", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return true;
        }
        yield return false;
    }

	/// <summary>
	/// Notify the server that an offline match has finished.
	/// </summary>
	public Task<bool> OfflineMatchEnd(TankNetwork.MatchEndBattleHistoryInfo userInfo)
	{
		return this.StartNetworkTask<bool>(OfflineMatchEndTask(userInfo));
	}

	/// <summary>
	/// Sends the player's result JSON with the access token but no user id, under the profile lock.
	/// </summary>
	IEnumerator OfflineMatchEndTask(TankNetwork.MatchEndBattleHistoryInfo userInfo)
	{
		var msg = CreateMessage();
		msg["result"] = userInfo.CreatePlayerJson();

		using (Lock.Task wait = _profileLock.GetWaitTask())
		{
			yield return wait;
			var task = new ActionTask<JsonObject>();
			_client.request("metagame.metagameHandler.offlineMatchEnded", msg, task.Complete);
			yield return task;
			if (Succeeded(task.Result))
			{
				yield return true;
			}
			if(ProfileUpdateFailed != null)
			{
				ProfileUpdateFailed();
			}
			yield return false;
		}
	}

	/// <summary>
	/// Notify the server, as the room server, that an online match has finished: every player's result,
	/// the bots' user ids and the team scores.
	/// </summary>
	public Task<bool> MatchEnd(PlayData playData, List<TankNetwork.MatchEndBattleHistoryInfo> results, List<UniqueId> botsUserId, JsonObject teamsScores)
	{
		return this.StartNetworkTask<bool>(MatchEndTask(playData, results, botsUserId, teamsScores));
	}

	/// <summary>
	/// Sends the map and mode from playData, one JSON entry per player result, the bot ids and team
	/// scores; no user id or lock is used, and the Succeeded outcome is the result.
	/// </summary>
	IEnumerator MatchEndTask(PlayData playData, List<TankNetwork.MatchEndBattleHistoryInfo> results, List<UniqueId> botsUserId, JsonObject teamsScores)
	{
		var msg = CreateMessage();
		msg["mapId"] = playData.UniqueId;
		msg["modeId"] = playData.ModeId;
		msg["results"] = results.Select(r => r.CreatePlayerJson()).ToList();
		msg["botsUserId"] = botsUserId;
		msg["teamsScores"] = teamsScores;
		var task = new ActionTask<JsonObject>();
		_client.request("metagame.metagameHandler.matchEnded", msg, task.Complete);
		yield return task;
		yield return Succeeded(task.Result);
	}

    #region Clans
    /// <summary>
    /// Fields shared by create and update; clanId is read only by UpdateClan.
    /// </summary>
    public class ClanArguments
    {
        public UniqueId clanId;
        public string name;
        public string description;
        public int clanType;
        public UniqueId pattern;
        public UniqueId background;
        public UniqueId minimumRank;
    }

    public Task<HandlerResponses.ClanWrapper.CreatedClan> CreateClan(ClanArguments arguments)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.CreatedClan>(CreateClanTask(arguments));
    }

    /// <summary>
    /// Builds {name, clanType, metadata: {icon: {pattern, background}, minimumRank, description}}
    /// next to the user id and yields the created clan.
    /// </summary>
    IEnumerator CreateClanTask(ClanArguments arguments)
    {
        var msg = CreateUserIdMessage("userId");
        var icon = new JsonObject();
        var metagame = new JsonObject();
        msg["name"] = arguments.name;
        msg["clanType"] = arguments.clanType;
        icon["pattern"] = arguments.pattern;
        icon["background"] = arguments.background;
        metagame["icon"] = icon;
        metagame["minimumRank"] = arguments.minimumRank;
        metagame["description"] = arguments.description;

        msg["metadata"] = metagame;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.createClan", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.CreatedClan>();
        }
    }

    public Task UpdateClan(ClanArguments arguments)
    {
        return this.StartNetworkTask(UpdateClanTask(arguments));
    }

    /// <summary>
    /// Same clan fields as CreateClanTask, but nested one level deeper under "clan", with the
    /// target clanId at the top level next to the user id.
    /// </summary>
    IEnumerator UpdateClanTask(ClanArguments arguments)
    {
        var msg = CreateUserIdMessage("userId");
        var icon = new JsonObject();
        var metagame = new JsonObject();
        var clan = new JsonObject();

        msg["clanId"] = arguments.clanId;
        clan["name"] = arguments.name;
        clan["clanType"] = arguments.clanType;
        icon["pattern"] = arguments.pattern;
        icon["background"] = arguments.background;
        metagame["icon"] = icon;
        metagame["minimumRank"] = arguments.minimumRank;
        metagame["description"] = arguments.description;

        clan["metadata"] = metagame;

        msg["clan"] = clan;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.updateClan", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task<HandlerResponses.ClanWrapper.UserClan> GetUserClans()
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.UserClan>(GetUserClansTask());
    }

    /// <summary>
    /// Yields the clans associated with the internal user id.
    /// </summary>
    IEnumerator GetUserClansTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.getUserClans", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.UserClan>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.Clan> GetClan(UniqueId clanId)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.Clan>(GetClanTask(clanId));
    }

    /// <summary>
    /// Fetches one clan by id; no user id is sent.
    /// </summary>
    IEnumerator GetClanTask(UniqueId clanId)
    {
        var msg = CreateMessage();
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.getClan", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.Clan>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.SetClanWarParticipationResponse> SetClanWarParticipation(UniqueId clanId, bool participate)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.SetClanWarParticipationResponse>(SetClanWarParticipationTask(clanId, participate));
    }

    /// <summary>
    /// Sends the participation flag for a clan and yields the server's response object.
    /// </summary>
    IEnumerator SetClanWarParticipationTask(UniqueId clanId, bool participate)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["participate"] = participate;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.setClanWarParticipation", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.SetClanWarParticipationResponse>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.ClanWarRewardsSummary> GetClanWarRewards()
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarRewardsSummary>(GetClanWarRewardsTask());
    }

    /// <summary>
    /// Yields the pending clan war reward summary for the user.
    /// </summary>
    IEnumerator GetClanWarRewardsTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getClanWarReward", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarRewardsSummary>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.ClanWarRewards> ClaimClanWarRewards()
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarRewards>(ClaimClanWarRewardsTask());
    }

    /// <summary>
    /// Claims the clan war reward and yields the rewards granted.
    /// </summary>
    IEnumerator ClaimClanWarRewardsTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.claimClanWarReward", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarRewards>();
        }
    }

    /// <summary>
    /// Collect the chest from the Christmas event.
    /// On the user.
    /// </summary>
    public Task<HandlerResponses.ClanWrapper.ClanWarRewards> ClaimXmasRewards()
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarRewards>(ClaimXmasRewardsTask());
    }

    /// <summary>
    /// Reuses the ClanWarRewards type for the event chest reply.
    /// </summary>
    IEnumerator ClaimXmasRewardsTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.claimXmasEventChest", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarRewards>();
        }
    }

    /// <summary>
    /// Collect the chest gift from check in!
    /// </summary>
    /// <returns>The check in rewards.</returns>
    public Task<HandlerResponses.ClanWrapper.ClanWarRewards> ClaimCheckInRewards()
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarRewards>(ClaimCheckInRewardsTask());
    }

    /// <summary>
    /// Also reuses the ClanWarRewards type for the check-in chest reply.
    /// </summary>
    IEnumerator ClaimCheckInRewardsTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.claimCheckInRewardChest", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarRewards>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.ClanWarContributions> GetClanWarContributions(UniqueId clanId)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.ClanWarContributions>(GetClanWarContributionsTask(clanId));
    }

    /// <summary>
    /// Fetches contributions for a clan by id; no user id is sent.
    /// </summary>
    IEnumerator GetClanWarContributionsTask(UniqueId clanId)
    {
        var msg = CreateMessage();
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getClanWarContributions", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.ClanWarContributions>();
        }
    }

    public Task<HandlerResponses.ClanWrapper.SearchedClans> SearchClan(string term)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.SearchedClans>(SearchClanTask(term));
    }

    /// <summary>
    /// Sends the search term as given; no user id is sent.
    /// </summary>
    IEnumerator SearchClanTask(string term)
    {
        var msg = CreateMessage();
        msg["term"] = term;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.searchClans", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.SearchedClans>();
        }
    }

    /// <summary>
    /// Gets the current clan war data
    /// </summary>
    /// <param name="clanId">Clan Identifier</param>
    public Task<HandlerResponses.UserProfile.ClanWar> GetCurrentClanWar(UniqueId clanId)
    {
        return this.StartNetworkTask<HandlerResponses.UserProfile.ClanWar>(GetCurrentClanWarTask(clanId));
    }

    /// <summary>
    /// Yields null explicitly when the reply has no clan war, so callers can tell "no war" apart
    /// from a rejected request, which yields nothing.
    /// </summary>
    IEnumerator GetCurrentClanWarTask(UniqueId clanId)
    {
        var msg = CreateMessage();
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.userHandler.getCurrentClanWar", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var clanWarResult = task.Result["clanWar"];
            if (clanWarResult != null)
            {
                var clanWar = clanWarResult.DeserializeObject<HandlerResponses.UserProfile.ClanWar>();
                yield return clanWar;
            }
            else
            {
                yield return null;
            }
        }
    }

    public Task<bool> ApplyForMembership(UniqueId clanId)
    {
        return this.StartNetworkTask<bool>(ApplyForMembershipTask(clanId));
    }

    /// <summary>
    /// Yields the outcome of Succeeded, so a rejection gives false and a null reply throws.
    /// </summary>
    IEnumerator ApplyForMembershipTask(UniqueId clanId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.applyForMembership", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
    }

    public Task InviteForMembership(UniqueId clanId, UniqueId inviteeId)
    {
        return this.StartNetworkTask(InviteForMembershipTask(clanId, inviteeId));
    }

    IEnumerator InviteForMembershipTask(UniqueId clanId, UniqueId inviteeId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["inviteeId"] = inviteeId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.inviteForMembership", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task ApproveOrDenyMembershipApplication(UniqueId clanId, UniqueId applicantId, bool approved)
    {
        return this.StartNetworkTask(ApproveOrDenyMembershipApplicationTask(clanId, applicantId, approved));
    }

    /// <summary>
    /// The flag is sent as "approve" when true and "deny" when false.
    /// </summary>
    IEnumerator ApproveOrDenyMembershipApplicationTask(UniqueId clanId, UniqueId applicantId, bool action)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["applicantId"] = applicantId;
        msg["action"] = action ? "approve" : "deny";
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.approveOrDenyMembershipApplication", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task ApproveOrDenyMembershipInvitation(UniqueId clanId, bool action)
    {
        return this.StartNetworkTask(ApproveOrDenyMembershipInvitationTask(clanId, action));
    }

    /// <summary>
    /// Same flag mapping as for applications, answering an invitation for the user.
    /// </summary>
    IEnumerator ApproveOrDenyMembershipInvitationTask(UniqueId clanId, bool action)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["action"] = action ? "approve" : "deny";
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.approveOrDenyMembershipInvitation", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task PromoteOrDemoteMember(UniqueId clanId, UniqueId playerId, bool action)
    {
        return this.StartNetworkTask(PromoteOrDemoteMemberTask(clanId, playerId, action));
    }

    /// <summary>
    /// The flag is sent as "promote" when true and "demote" when false.
    /// </summary>
    IEnumerator PromoteOrDemoteMemberTask(UniqueId clanId, UniqueId playerId, bool action)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["playerId"] = playerId;
        msg["action"] = action ? "promote" : "demote";
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.promoteOrDemoteMember", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task KickMember(UniqueId clanId, UniqueId playerId)
    {
        return this.StartNetworkTask(KickMemberTask(clanId, playerId));
    }

    /// <summary>
    /// Sends the clan and the player to remove; on success the raw reply is yielded.
    /// </summary>
    IEnumerator KickMemberTask(UniqueId clanId, UniqueId playerId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        msg["playerId"] = playerId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.kickMember", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task LeaveClan(UniqueId clanId)
    {
        return this.StartNetworkTask(LeaveClanTask(clanId));
    }

    /// <summary>
    /// Sends the clan id with the user id; on success the raw reply is yielded.
    /// </summary>
    IEnumerator LeaveClanTask(UniqueId clanId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.leaveClan", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result;
        }
    }

    public Task<HandlerResponses.ClanWrapper.SuggestedClans> GetSuggestedClans(int start, int amount)
    {
        return this.StartNetworkTask<HandlerResponses.ClanWrapper.SuggestedClans>(GetSuggestedClansTask(start, amount));
    }

    /// <summary>
    /// Pages suggestions with "from" as the start index and "size" as the page length.
    /// </summary>
    IEnumerator GetSuggestedClansTask(int start, int amount)
    {
        var msg = CreateUserIdMessage("userId");
        msg["from"] = start;
        msg["size"] = amount;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.clanHandler.getSuggestedClans", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.ClanWrapper.SuggestedClans>();
        }
    }

    #endregion

    public Task<HandlerResponses.ChestSlots> GetChestSlots()
    {
        return this.StartNetworkTask<HandlerResponses.ChestSlots>(GetChestSlotsTask());
    }

    /// <summary>
    /// Fetches the chest slots and converts each slot's present timestamps to local time; a null
    /// slot list or null slot is skipped.
    /// </summary>
    IEnumerator GetChestSlotsTask()
    {
        var msg = CreateUserIdMessage("userId");
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.getUserSlots", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var chestSlots = task.Result.DeserializeObject<HandlerResponses.ChestSlots>();
            for (int i = 0; chestSlots.chestSlots != null && i < chestSlots.chestSlots.Count; ++i)
            {
                var slot = chestSlots.chestSlots[i];
                if (slot != null)
                {
                    if (slot.timeOpened != null)
                    {
                        slot.timeOpened = FromServerTime(slot.timeOpened.Value);
                    }

                    if (slot.deliverTime != null)
                    {
                        slot.deliverTime = FromServerTime(slot.deliverTime.Value);
                    }

                    if (slot.deliverTimeNoVip != null)
                    {
                        slot.deliverTimeNoVip = FromServerTime(slot.deliverTimeNoVip.Value);
                    }
                }
            }
            yield return chestSlots;
        }
    }

    public Task<HandlerResponses.UserProfile.ChestSlot> StartOpeningChest(int slotIndex)
    {
        return this.StartNetworkTask<HandlerResponses.UserProfile.ChestSlot>(StartOpeningChestTask(slotIndex));
    }

    /// <summary>
    /// Starts opening the chest in a slot and yields that slot, read from the reply's "chest" field
    /// with its present times converted to local time.
    /// </summary>
    IEnumerator StartOpeningChestTask(int slotIndex)
    {
        var msg = CreateUserIdMessage("userId");
        msg["slotIndex"] = slotIndex;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.startOpeningChest", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var chest = task.Result["chest"].DeserializeObject<HandlerResponses.UserProfile.ChestSlot>();

            if (chest.timeOpened != null)
            {
                chest.timeOpened = FromServerTime(chest.timeOpened.Value);
            }

            if (chest.deliverTime != null)
            {
                chest.deliverTime = FromServerTime(chest.deliverTime.Value);
            }

            if (chest.deliverTimeNoVip != null)
            {
                chest.deliverTimeNoVip = FromServerTime(chest.deliverTimeNoVip.Value);
            }
            yield return chest;
        }
    }

    public Task<HandlerResponses.ChestRewards> OpenChest(int slotIndex)
    {
        return this.StartNetworkTask<HandlerResponses.ChestRewards>(OpenChestTask(slotIndex));
    }

    /// <summary>
    /// Yields the rewards from the reply's "chestRewards" field.
    /// </summary>
    IEnumerator OpenChestTask(int slotIndex)
    {
        var msg = CreateUserIdMessage("userId");
        msg["slotIndex"] = slotIndex;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.openChest", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result["chestRewards"].DeserializeObject<HandlerResponses.ChestRewards>();
        }
    }

    public Task<HandlerResponses.ChestRewards> OpenChestEarlier(int slotIndex)
    {
        return this.StartNetworkTask<HandlerResponses.ChestRewards>(OpenChestEarlierTask(slotIndex));
    }

    /// <summary>
    /// Same as OpenChestTask on the early-opening route; the raw reply is logged first.
    /// </summary>
    IEnumerator OpenChestEarlierTask(int slotIndex)
    {
        var msg = CreateUserIdMessage("userId");
        msg["slotIndex"] = slotIndex;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.metagameHandler.openChestEarlier", msg, task.Complete);
        yield return task;
		UnityEngine.Debug.Log(task.Result);
		if (Succeeded(task.Result))
        {
            yield return task.Result["chestRewards"].DeserializeObject<HandlerResponses.ChestRewards>();
        }
    }

    /// <summary>
    /// Chat endpoints from the most recent gate reply; default until a connection has been made.
    /// </summary>
    public ChatHostInfo ChatHosts
    {
        get
            {
                return _chatHostInfo;
            }
    }

    public Task<HandlerResponses.RemoteOffers> GetActiveRemoteOffers()
    {
        return this.StartNetworkTask<HandlerResponses.RemoteOffers>(GetActiveRemoteOffersTask());
    }

    /// <summary>
    /// Sends region, locale, platform, version and build, and says the client will report seen
    /// offers through SawRemoteOffer; each offer's start and end are converted to local time.
    /// </summary>
    IEnumerator GetActiveRemoteOffersTask()
    {
        var msg = CreateUserIdMessage();
        msg["countryCode"] = BRIBEVEL.Region.Id ?? string.Empty;
        msg["locale"] = BRIBEVEL.Region.Locale ?? string.Empty;
        msg["platform"] = UnityEngine.Application.platform.ToString();
        msg["protocolVersion"] = UnityEngine.Application.version;
        msg["buildNumber"] = BRIBEVEL.Core.BuildInfo.BuildNumber;
        msg["willNotifySawOffer"] = true;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.getActiveRemoteOffers", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.RemoteOffers>();
            // ret.offers must be present, since a foreach over a null dictionary throws.
            foreach (var pair in ret.offers)
            {
                pair.Value.startDate = FromServerTime(pair.Value.startDate);
                pair.Value.endDate = FromServerTime(pair.Value.endDate);
            }
            yield return ret;
        }
    }

    public Task<bool> SawRemoteOffer(UniqueId offerId)
    {
        return this.StartNetworkTask<bool>(SawRemoteOfferTask(offerId));
    }

    /// <summary>
    /// Reports one seen offer under the profile lock; failure raises ProfileUpdateFailed and yields
    /// false.
    /// </summary>
    IEnumerator SawRemoteOfferTask(UniqueId offerId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["offerId"] = offerId;

        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;
            var task = new ActionTask<JsonObject>();
            _client.request("metagame.storeHandler.sawRemoteOffer", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                yield return true;
            }
            if (ProfileUpdateFailed != null)
            {
                ProfileUpdateFailed();
            }
            yield return false;
        }
    }

    public Task<HandlerResponses.VipLoginPoints> GetVipLoginPoints(int timezone)
    {
        return this.StartNetworkTask<HandlerResponses.VipLoginPoints>(GetVipLoginPointsTask(timezone));
    }

    /// <summary>
    /// Takes the time zone as an int here, whereas AskForMissions takes a double.
    /// </summary>
    IEnumerator GetVipLoginPointsTask(int timezone)
    {
        var msg = CreateUserIdMessage("userId");
        msg["tz"] = timezone;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.askForVipPointsLogin", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            var ret = task.Result.DeserializeObject<HandlerResponses.VipLoginPoints>();

            // default(DateTime) marks an absent date and is left as is rather than shifted.
            if (!ret.lastLoginDate.Equals(default(DateTime)))
            {
                ret.lastLoginDate = FromServerTime(ret.lastLoginDate);
            }

            if (!ret.lastVipLoginDate.Equals(default(DateTime)))
            {
                ret.lastVipLoginDate = FromServerTime(ret.lastVipLoginDate);
            }
            yield return ret;
        }
    }

    public Task<HandlerResponses.HcRewardCouponInfo> ClaimHcRewardCoupon(UniqueId rewardId)
    {
        return this.StartNetworkTask<HandlerResponses.HcRewardCouponInfo>(ClaimHcRewardCouponTask(rewardId));
    }


    /// <summary>
    /// Sends the reward id and current hard currency without taking the profile lock; failure
    /// raises ProfileUpdateFailed and yields nothing.
    /// </summary>
    IEnumerator ClaimHcRewardCouponTask(UniqueId rewardId)
    {
        var msg = CreateUserIdMessage("userId");
        msg["rewardId"] = rewardId;
        msg["hardCurrency"] = User.HardCurrency;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.claimHcRewardCoupon", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.HcRewardCouponInfo>();
        }
        else if (ProfileUpdateFailed != null)
        {
            ProfileUpdateFailed();
        }
    }

    /// <summary>
    /// Result of creating a party; both fields are filled on every reply, and error is null when
    /// the reply has no "error" key.
    /// </summary>
    public struct CreateFriendlyBattleResponse
    {
        public bool successful;
        public HandlerResponses.Error error;
    }

    public Task<CreateFriendlyBattleResponse> CreateFriendlyBattleParty(UniqueId clanId, UniqueId modeId, UniqueId mapId)
    {
        return this.StartNetworkTask<CreateFriendlyBattleResponse>(CreateFriendlyBattlePartyTask(clanId, modeId, mapId));
    }

    /// <summary>
    /// Creates a party for a clan, mode and optional map; the expected energy comes from
    /// App.UserProfile, not from User.
    /// </summary>
    IEnumerator CreateFriendlyBattlePartyTask(UniqueId clanId, UniqueId modeId, UniqueId mapId)
    {
        var msg = CreateUserIdMessage();
        msg["clanId"] = clanId;
        msg["modeId"] = modeId;
        if (mapId != UniqueId.Empty)
        {
            msg["mapId"] = mapId;
        }
        msg["expectedEnergy"] = App.UserProfile.Energy;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.createParty", msg, task.Complete);
        yield return task;
        UnityEngine.Debug.Log(task.Result);
        CreateFriendlyBattleResponse response;
        // Both fields are set from the same reply, so a rejected request still returns a response
        // carrying its error; a null reply makes Succeeded throw instead.
        response.successful = Succeeded(task.Result);
        response.error = DeserializeError(task.Result);
        yield return response;
    }

    /// <summary>
    /// Result of joining a party: party is null on rejection, and error holds the server error when
    /// there is one.
    /// </summary>
    public struct JoinFriendlyBattleResponse
    {
        public FriendlyBattleParty.Party party;
        public HandlerResponses.Error error;
    }

    public Task<JoinFriendlyBattleResponse> JoinFriendlyBattleParty(UniqueId partyId, UniqueId clanId)
    {
        return this.StartNetworkTask<JoinFriendlyBattleResponse>(JoinFriendlyBattlePartyTask(partyId, clanId));
    }

    /// <summary>
    /// Sends party and clan ids; the party is deserialized from the whole reply only when Succeeded
    /// passes.
    /// </summary>
    IEnumerator JoinFriendlyBattlePartyTask(UniqueId partyId, UniqueId clanId)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.joinParty", msg, task.Complete);
        yield return task;
        JoinFriendlyBattleResponse response;
        response.party = Succeeded(task.Result) ? task.Result.DeserializeObject<FriendlyBattleParty.Party>() : null;
        response.error = DeserializeError(task.Result);
        yield return response;
    }


    public Task<bool> LeaveFriendlyBattleParty(UniqueId partyId, UniqueId clanId)
    {
        return this.StartNetworkTask<bool>(LeaveFriendlyBattlePartyTask(partyId, clanId));
    }

    /// <summary>
    /// Leaves a party and yields the Succeeded outcome.
    /// </summary>
    IEnumerator LeaveFriendlyBattlePartyTask(UniqueId partyId, UniqueId clanId)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.leaveParty", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
    }

    public Task<bool> ReadyOnFriendlyBattleParty(UniqueId partyId)
    {
        return this.StartNetworkTask<bool>(ChangeStateOnFriendlyBattlePartyInternal(partyId, true));
    }

    public Task<bool> NotReadyOnFriendlyBattleParty(UniqueId partyId)
    {
        return this.StartNetworkTask<bool>(ChangeStateOnFriendlyBattlePartyInternal(partyId, false));
    }

    /// <summary>
    /// Sets the ready flag with the expected energy and yields the outcome; after that it reads the
    /// reply's error and calls App.ResyncServer when IsMismatch reports a mismatch.
    /// </summary>
    IEnumerator ChangeStateOnFriendlyBattlePartyInternal(UniqueId partyId, bool ready)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        msg["ready"] = ready;
        msg["expectedEnergy"] = App.UserProfile.Energy;

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.changeStateOnParty", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
        var error = this.DeserializeError(task.Result);

        if (error.IsMismatch())
        {
            App.ResyncServer();
        }
    }

    public Task<bool> UpdateEquippedPowerUps(UniqueId partyId)
    {
        return this.StartNetworkTask<bool>(UpdateEquippedPowerUpsTask(partyId));
    }

    /// <summary>
    /// Asks the server to refresh the party's equipped powerups and yields the Succeeded outcome.
    /// </summary>
    IEnumerator UpdateEquippedPowerUpsTask(UniqueId partyId)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.updateEquippedPowerUps", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
    }

    public Task<FriendlyBattleParty.Parties> GetPartiesForClan(UniqueId clanId)
    {
        return this.StartNetworkTask<FriendlyBattleParty.Parties>(GetPartiesForClanInternal(clanId));
    }

    /// <summary>
    /// Lists the friendly parties of one clan.
    /// </summary>
    IEnumerator GetPartiesForClanInternal(UniqueId clanId)
    {
        var msg = CreateUserIdMessage();
        msg["clanId"] = clanId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.getPartiesForClan", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<FriendlyBattleParty.Parties>();
        }
    }

    public Task<bool> UpdatePartyMap(UniqueId partyId, UniqueId modeId, UniqueId mapId)
    {
        return this.StartNetworkTask<bool>(UpdatePartyMapTask(partyId, modeId, mapId));
    }

    /// <summary>
    /// The map is optional as in FindMatchTask, while the mode is always sent.
    /// </summary>
    IEnumerator UpdatePartyMapTask(UniqueId partyId, UniqueId modeId, UniqueId mapId)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        if (mapId != UniqueId.Empty)
        {
            msg["mapId"] = mapId;
        }
        msg["modeId"] = modeId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.updatePartyMap", msg, task.Complete);
        yield return task;
        yield return Succeeded(task.Result);
    }

    public Task<NetworkHostInfo> FindPartyMatch(UniqueId partyId, UniqueId clanId)
    {
        return this.StartNetworkTask<NetworkHostInfo>(FindPartyMatchTask(partyId, clanId));
    }

    /// <summary>
    /// Party version of matchmaking: party and clan ids, expected energy and optional region; a
    /// rejection still yields a NetworkHostInfo carrying the error.
    /// </summary>
    IEnumerator FindPartyMatchTask(UniqueId partyId, UniqueId clanId)
    {
        var msg = CreateUserIdMessage();
        msg["partyId"] = partyId;
        msg["clanId"] = clanId;
        msg["expectedEnergy"] = App.UserProfile.Energy;
        if (App.ServerRegion != null)
        {
            msg["region"] = App.ServerRegion.Region;
        }
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.battleHandler.getRoomServer", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return new NetworkHostInfo(task.Result);
        }
        else
        {
            yield return new NetworkHostInfo(DeserializeError(task.Result));
        }
    }

    /// <summary>
    /// Gets the status of available tournaments.
    /// </summary>
    public Task<HandlerResponses.UserTournaments> GetTournaments(UniqueId publicId)
    {
        return this.StartNetworkTask<HandlerResponses.UserTournaments>(GetTournamentsTask(publicId));
    }

    /// <summary>
    /// Sends both the internal user id and the given public id.
    /// </summary>
    IEnumerator GetTournamentsTask(UniqueId publicId)
    {
        var msg = CreateUserIdMessage();
        msg["publicId"] = publicId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.tournamentHandler.getTournaments", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.UserTournaments>();
        }
    }

    /// <summary>
    /// Enters Tournament.
    /// </summary>
    public Task<HandlerResponses.UserTournament> EnterTournament(UniqueId publicId, UniqueId tournamentId)
    {
        return this.StartNetworkTask<HandlerResponses.UserTournament>(EnterTournamentTask(publicId, tournamentId));
    }

    /// <summary>
    /// Enters a tournament for the public id and yields the user's tournament entry; the raw reply
    /// is logged first.
    /// </summary>
    IEnumerator EnterTournamentTask(UniqueId publicId, UniqueId tournamentId)
    {
        var msg = CreateUserIdMessage();
        msg["publicId"] = publicId;
        msg["tournamentId"] = tournamentId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.tournamentHandler.enterTournament", msg, task.Complete);
        yield return task;
        UnityEngine.Debug.Log(task.Result);
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.UserTournament>();
        }
    }

    /// <summary>
    /// Collects rewards.
    /// </summary>
    public Task<HandlerResponses.ChestRewards> CollectTournamentRewards(UniqueId publicId, UniqueId tournamentId)
    {
        return this.StartNetworkTask<HandlerResponses.ChestRewards>(CollectTournamentRewardsTask(publicId, tournamentId));
    }

    /// <summary>
    /// Yields the rewards from the reply's "chestRewards" field.
    /// </summary>
    IEnumerator CollectTournamentRewardsTask(UniqueId publicId, UniqueId tournamentId)
    {
        var msg = CreateUserIdMessage();
        msg["publicId"] = publicId;
        msg["tournamentId"] = tournamentId;
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.tournamentHandler.collectTournamentReward", msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result["chestRewards"].DeserializeObject<HandlerResponses.ChestRewards>();
        }
    }

    /// <summary>
    /// Find a tournament match
    /// </summary>
    public Task<NetworkHostInfo> FindTournamentMatch(UniqueId tournamentId)
    {
        return this.StartNetworkTask<NetworkHostInfo>(FindTournamentMatchTask(tournamentId));

    }

    /// <summary>
    /// Tournament matchmaking: the user id goes under "uid" like FindMatchTask, and a rejection
    /// yields a NetworkHostInfo with the error.
    /// </summary>
    IEnumerator FindTournamentMatchTask(UniqueId tournamentId)
    {
        var msg = CreateUserIdMessage("uid");
        msg["tournamentId"] = tournamentId;
        msg["expectedEnergy"] = App.UserProfile.Energy;
        if (App.ServerRegion != null)
        {
            msg["region"] = App.ServerRegion.Region;
        }
        var task = new ActionTask<JsonObject>();
        _client.request("metagame.tournamentHandler.getRoomServer", msg, task.Complete);
        yield return task;
        UnityEngine.Debug.Log(task.Result);
        if (Succeeded(task.Result))
        {
            yield return new NetworkHostInfo(task.Result);
        }
        else
        {
            yield return new NetworkHostInfo(DeserializeError(task.Result));
        }
    }

    public Task<bool> WillRestorePurchases()
    {
        return this.StartNetworkTask<bool>(WillRestorePurchasesTask());
    }

    /// <summary>
    /// Yields true on success and false otherwise.
    /// </summary>
    IEnumerator WillRestorePurchasesTask()
    {
        var msg = CreateUserIdMessage("userId");

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.willRestorePurchases", msg, task.Complete); 
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return true;
        }
        yield return false;
    }

    public Task<HandlerResponses.XmasEvent> GetXmasEvent()
    {
        return this.StartNetworkTask<HandlerResponses.XmasEvent>(GetXmasEventTask());
    }

    /// <summary>
    /// Fetches the event state for the user.
    /// </summary>
    IEnumerator GetXmasEventTask()
    {
        var msg = CreateUserIdMessage("userId");

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.getXmasEvent", msg, task.Complete); 
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.XmasEvent>();
        }
    }

    public Task<HandlerResponses.XmasEventBigReward> CollectXmasBigReward()
    {
        return this.StartNetworkTask<HandlerResponses.XmasEventBigReward>(CollectXmasBigRewardTask());
    }

    /// <summary>
    /// Claims the event's big reward and yields it.
    /// </summary>
    IEnumerator CollectXmasBigRewardTask()
    {
        var msg = CreateUserIdMessage("userId");

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.xmasEventCollectBigReward", msg, task.Complete); 
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.XmasEventBigReward>();
        }
    }

    public Task<HandlerResponses.CheckInEvent> GetCheckInRewards()
    {
        return this.StartNetworkTask<HandlerResponses.CheckInEvent>(GetCheckInRewardsTask());
    }

    /// <summary>
    /// Fetches the check-in reward state for the user.
    /// </summary>
    IEnumerator GetCheckInRewardsTask()
    {
        var msg = CreateUserIdMessage("userId");

        var task = new ActionTask<JsonObject>();
        _client.request("metagame.storeHandler.getCheckInRewards", msg, task.Complete); 
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.CheckInEvent>();
        }
    }

    public Task<HandlerResponses.PiggyBankWrapper> GetPiggyBank()
    {
        return this.StartNetworkTask<HandlerResponses.PiggyBankWrapper>(GetPiggyBankTask());
    }

    /// <summary>
    /// Fetches the piggy bank under the profile lock; its expiry is converted only when present and
    /// not default(DateTime).
    /// </summary>
    IEnumerator GetPiggyBankTask()
    {
        var msg = CreateUserIdMessage("userId");
        using (Lock.Task wait = _profileLock.GetWaitTask())
        {
            yield return wait;

            var task = new ActionTask<JsonObject>();
            _client.request("metagame.metagameHandler.getPiggyBank", msg, task.Complete);
            yield return task;
            if (Succeeded(task.Result))
            {
                var wrapper = task.Result.DeserializeObject<HandlerResponses.PiggyBankWrapper>();

                if (wrapper.expiringDate != null && !wrapper.expiringDate.Value.Equals(default(DateTime)))
                {
                    wrapper.expiringDate = FromServerTime(wrapper.expiringDate.Value);
                }

                yield return wrapper;
            }
        }
    }

    /// <summary>
    /// The message is built at call time, so a null User throws from this call itself rather than
    /// from the task; the shared task maps the reply to a UrResponseCode.
    /// </summary>
    public Task<UrResponseCode> LinkFacebookAccount(string socialId, string token)
    {
        JsonObject msg = CreateUserIdMessage("userId");
        msg["fbId"] = socialId;
        msg["fbToken"] = token;

        return this.StartNetworkTask<UrResponseCode>(LinkSocialAccountTask(msg, "metagame.userHandler.linkFacebookAccount"));
    }

    /// <summary>
    /// Lookup by social id only: no user id is needed, so it works before a user is known.
    /// </summary>
    public Task<HandlerResponses.AccountLinkData> GetUserWithFacebookId(string socialId, string token)
    {
        JsonObject msg = CreateMessage();
        msg["fbId"] = socialId;
        msg["fbToken"] = token;

        return this.StartNetworkTask<HandlerResponses.AccountLinkData>(GetUserWithSocialIdTask(msg, "metagame.userHandler.getUserWithFacebookId"));
    }

    /// <summary>
    /// Same as the first link method, with the game center id and token fields.
    /// </summary>
    public Task<UrResponseCode> LinkGameCenterAccount(string socialId, string token)
    {
        JsonObject msg = CreateUserIdMessage("userId");
        msg["gamecenterId"] = socialId;
        msg["gamecenterToken"] = token;

        return this.StartNetworkTask<UrResponseCode>(LinkSocialAccountTask(msg, "metagame.userHandler.linkGamecenterAccount"));
    }

    /// <summary>
    /// Same lookup as the first one, by game center id.
    /// </summary>
    public Task<HandlerResponses.AccountLinkData> GetUserWithGameCenterId(string socialId, string token)
    {
        JsonObject msg = CreateMessage();
        msg["gamecenterId"] = socialId;
        msg["gamecenterToken"] = token;

        return this.StartNetworkTask<HandlerResponses.AccountLinkData>(GetUserWithSocialIdTask(msg, "metagame.userHandler.getUserWithGamecenterId"));
    }

    /// <summary>
    /// Same as the first link method, with the google play id and token fields.
    /// </summary>
    public Task<UrResponseCode> LinkGooglePlayAccount(string socialId, string token)
    {
        JsonObject msg = CreateUserIdMessage("userId");
        msg["googleplayId"] = socialId;
        msg["googleplayToken"] = token;

        return this.StartNetworkTask<UrResponseCode>(LinkSocialAccountTask(msg, "metagame.userHandler.linkGoogleplayAccount"));
    }

    /// <summary>
    /// Same lookup as the first one, by google play id.
    /// </summary>
    public Task<HandlerResponses.AccountLinkData> GetUserWithGooglePlayId(string socialId, string token)
    {
        JsonObject msg = CreateMessage();
        msg["googleplayId"] = socialId;
        msg["googleplayToken"] = token;

        return this.StartNetworkTask<HandlerResponses.AccountLinkData>(GetUserWithSocialIdTask(msg, "metagame.userHandler.getUserWithGoogleplayId"));
    }

    /// <summary>
    /// Values match the server's error codes, so LinkSocialAccountTask can cast the reply code
    /// straight to this enum.
    /// </summary>
    public enum UrResponseCode : int
    {
        SUCCESS = 0,
        MISSING_FIELDS = 449,
        UR_INVALID_TOKEN = 444,
        UR_NO_ACCOUNT_ASSOCIATED = 445,
        UR_FB_ACCOUNT_ALREADY_ASSOCIATED = 447,
        UR_GC_ACCOUNT_ALREADY_ASSOCIATED = 448,
        TANKS_ACCOUNT_ALREADY_SYNCED = 446
    }

    /// <summary>
    /// Sends a prepared link message to the given route. Success yields SUCCESS; otherwise the
    /// reply's code becomes the result, e.g. 447 → UR_FB_ACCOUNT_ALREADY_ASSOCIATED.
    /// </summary>
    IEnumerator LinkSocialAccountTask(JsonObject msg, string remoteMethod)
    {
        var task = new ActionTask<JsonObject>();
        _client.request(remoteMethod, msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return UrResponseCode.SUCCESS;
        }
        else
        {
            // Succeeded returns false only when "code" exists and is 400 or more, so the key is
            // present here; a code outside the enum is still cast, to an unnamed value.
            yield return (UrResponseCode)(int)((long)task.Result["code"]);
        }
    }

    /// <summary>
    /// Sends a prepared lookup message to the given route and yields the account link data when the
    /// server finds one.
    /// </summary>
    IEnumerator GetUserWithSocialIdTask(JsonObject msg, string remoteMethod)
    {
        var task = new ActionTask<JsonObject>();
        _client.request(remoteMethod, msg, task.Complete);
        yield return task;
        if (Succeeded(task.Result))
        {
            yield return task.Result.DeserializeObject<HandlerResponses.AccountLinkData>();
        }
    }

    /// <summary>
    /// Closes the socket when the behaviour is destroyed; _connected and the events are left as
    /// they are.
    /// </summary>
    void OnDestroy()
    {
        if (_client != null)
        {
            _client.disconnect();
        }
    }

    /// <summary>
    /// Last socket state and data recorded by the Pomelo callback, kept together so Update reads
    /// both from one field.
    /// </summary>
    struct NetworkState
    {
        public Pomelo.DotNetClient.NetWorkState State;
        public JsonObject Data;
    }
}
