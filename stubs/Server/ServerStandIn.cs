// Stand-in for the game's servers in one object: gate, metagame (Pomelo), HTTP and the MQTT chat broker,
// started on the ports of ServerOptions (0 = a free port), in-process for tests or from Program.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Server.Handlers;
using Server.Http;
using Server.Pomelo;
using Server.State;

namespace Server
{
    public class ServerStandIn : IDisposable
    {
        readonly object _lock = new object();
        readonly ServerOptions _options;
        PomeloServer _pomelo;
        MiniHttpServer _gate;
        StoreHandler _store;
        MiniHttpServer _http;
        ChatBroker _chat;
        Captcha _captcha;

        public GameState State { get; private set; }
        public PurchaseHandler Purchases { get; private set; }
        public PomeloServer Pomelo { get { return _pomelo; } }
        public RemoteConfig RemoteConfig { get; private set; }

        public ServerStandIn(ServerOptions options)
        {
            _options = options;
        }

        public int GatePort { get { return _gate.Port; } }
        public int PomeloPort { get { return _pomelo.Port; } }
        public int HttpPort { get { return _http.Port; } }
        public int MqttPort { get { return _chat.Port; } }
        public string Host { get { return _options.Host; } }
        public string GateUrl { get { return "http://" + _options.Host + ":" + GatePort; } }
        public string HttpUrl { get { return "http://" + _options.Host + ":" + HttpPort; } }

        public void Start()
        {
            string path = _options.MetadataPath ?? Path.Combine(AppContext.BaseDirectory, "metadata.json");
            State = new GameState(Catalogue.Load(path));
            _captcha = new Captcha(State.Random);
            RemoteConfig = new RemoteConfig(Path.Combine(AppContext.BaseDirectory, "remoteconfig.json"));
            var address = IPAddress.Parse(_options.Host);

            _pomelo = new PomeloServer(_lock) { HeartbeatSeconds = _options.HeartbeatSeconds };
            if (_options.Ssl)
            {
                _pomelo.Certificate = SelfSignedCertificate(_options.Host);
            }
            _pomelo.AcceptHandshake = user =>
            {
                string token = user["accessToken"] == null ? null : (string)user["accessToken"];
                return token != null && State.AccessTokens.Contains(token);
            };
            var clans = new ClanHandler(State);
            new UserHandler(State, clans).Register(_pomelo);
            clans.Register(_pomelo);
            new ClanWarHandler(State, _options).Register(_pomelo);
            new RankingHandler(State).Register(_pomelo);
            new MetagameHandler(State, _options).Register(_pomelo);
            new BotHandler(State, _captcha).Register(_pomelo);
            var store = _store = new StoreHandler(State);
            store.Register(_pomelo);
            new ChestHandler(State, store).Register(_pomelo);
            new MissionsHandler(State).Register(_pomelo);
            new PowerupShopHandler(State).Register(_pomelo);
            new AccountHandler(State).Register(_pomelo);
            new ProfileHandler(State).Register(_pomelo);
            new ClanMissionHandler(State).Register(_pomelo);
            new EventsHandler(State, Path.Combine(AppContext.BaseDirectory, "events.json")).Register(_pomelo);
            new TournamentHandler(State, _options).Register(_pomelo);
            Purchases = new PurchaseHandler(State);
            Purchases.Register(_pomelo);
            new CouponHandler(State).Register(_pomelo);
            new BattleHandler(State, _options).Register(_pomelo);
            _pomelo.Start(address, _options.PomeloPort);

            _http = new MiniHttpServer(HandleHttp, _lock);
            _http.Start(address, _options.HttpPort);
            _chat = new ChatBroker(State, _lock);
            _chat.Start(address, _options.MqttPort);
            _gate = new MiniHttpServer(HandleGate, _lock);
            _gate.Start(address, _options.GatePort);
        }

        public void Stop()
        {
            if (_gate != null) _gate.Stop();
            if (_http != null) _http.Stop();
            if (_pomelo != null) _pomelo.Stop();
            if (_chat != null) _chat.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Kicks every connection of the user (private id) with the given reason.</summary>
        public int Kick(string userId, string reason)
        {
            var sessions = _pomelo.Sessions.Where(s => s.UserId == userId).ToList();
            foreach (var session in sessions)
            {
                session.Kick(reason);
            }
            return sessions.Count;
        }

        /// <summary>Sends a push to every connection of the user (private id).</summary>
        public int Push(string userId, string route, JsonNode data)
        {
            var sessions = _pomelo.Sessions.Where(s => s.UserId == userId).ToList();
            foreach (var session in sessions)
            {
                session.Push(route, data);
            }
            return sessions.Count;
        }

        /// <summary>The gate: checks the client's version against the catalogue and hands out the
        /// metagame, HTTP and chat addresses with a fresh access token; also serves the asset bundles, the catalogue's CDN and the remote config,
        /// and takes the store app's purchase notices.</summary>
        HttpResponse HandleGate(HttpRequest request)
        {
            if (request.Path.StartsWith(Bundles.Prefix))
            {
                return Bundles.Serve(request);
            }
            if (request.Path.StartsWith("/cdn/"))
            {
                return HandleHttp(request);
            }
            if (request.Path == RemoteConfig.Path)
            {
                return RemoteConfig.Serve();
            }
            if (request.Path == "/store/purchases")
            {
                string userId, sku, orderId, expiry;
                request.Query.TryGetValue("userId", out userId);
                request.Query.TryGetValue("sku", out sku);
                request.Query.TryGetValue("orderId", out orderId);
                request.Query.TryGetValue("expiry", out expiry);
                // A product with no catalogue pack is a subscription (the store gives its expiry) or the piggy bank the user acked before buying it.
                return _store.PurchasePaid(userId, sku, orderId, Json.Time(new JsonObject { ["expiry"] = expiry }, "expiry")) || (userId != null && Purchases.StorePaid(userId)) ? HttpResponse.Json("{}") : HttpResponse.NotFound();
            }
            if (request.Path != "/")
            {
                return HttpResponse.NotFound();
            }
            string version;
            request.Query.TryGetValue("v", out version);
            int major;
            string leading = new string((version ?? string.Empty).TakeWhile(char.IsDigit).ToArray());
            int minVersion = Catalogue.Int(State.Catalogue.Game, "minVersion");
            string status = State.GateStatus ?? (int.TryParse(leading, out major) && major < minVersion ? "update_available" : "ok");
            string token = State.NewId();
            State.AccessTokens.Add(token);
            var reply = new JsonObject
            {
                ["host"] = _options.Host,
                ["port"] = PomeloPort,
                ["ssl"] = _options.Ssl,
                ["httpHost"] = _options.Host,
                ["httpPort"] = HttpPort,
                ["chatUrl"] = _options.Host + ":" + MqttPort,
                ["chatHistoryUrl"] = HttpUrl,
                ["accessToken"] = token,
                ["status"] = status
            };
            return HttpResponse.Json(reply.ToJsonString());
        }

        /// <summary>The certificate of the Pomelo server's SSL side; its public key is what a
        /// pinning client compares.</summary>
        public X509Certificate2 Certificate { get { return _pomelo.Certificate; } }

        static X509Certificate2 SelfSignedCertificate(string host)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                IPAddress ip;
                if (IPAddress.TryParse(host, out ip))
                {
                    san.AddIpAddress(ip);
                }
                else
                {
                    san.AddDnsName(host);
                }
                request.CertificateExtensions.Add(san.Build());
                using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
        }

        HttpResponse HandleHttp(HttpRequest request)
        {
            var catalogue = State.Catalogue;
            if (request.Path == "/metadata")
            {
                var reply = new JsonObject
                {
                    ["shasum"] = catalogue.Shasum,
                    ["metagameJson"] = JsonNode.Parse(catalogue.Json)
                };
                return HttpResponse.Json(reply.ToJsonString());
            }
            if (request.Path.StartsWith("/cdn/"))
            {
                return request.Path.Substring("/cdn/".Length) == catalogue.Shasum ? HttpResponse.Json(catalogue.Json) : HttpResponse.NotFound();
            }
            if (request.Path.StartsWith("/captcha/"))
            {
                var user = State.UserByPublicId(request.Path.Substring("/captcha/".Length));
                if (user == null)
                {
                    return HttpResponse.NotFound();
                }
                return new HttpResponse { ContentType = "image/png", BodyBytes = _captcha.NewImage(user.PublicId) };
            }
            if (request.Path.StartsWith("/history/"))
            {
                string topic = request.Path.Substring("/history/".Length);
                string limitText;
                int limit;
                if (!request.Query.TryGetValue("limit", out limitText) || !int.TryParse(limitText, out limit))
                {
                    limit = 40;
                }
                return HttpResponse.Json(_chat.History(topic, limit).ToJsonString());
            }
            return HttpResponse.NotFound();
        }
    }
}
