// Stand-in for the metagame's purchase side routes: purchase acknowledgement (piggy bank), restore
// purchases, and the remote (timed) offers with the record of offers each user has seen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class PurchaseHandler
    {
        readonly GameState _state;
        readonly Dictionary<string, Dictionary<string, int>> _seenOffers = new Dictionary<string, Dictionary<string, int>>();
        readonly Dictionary<string, int> _restores = new Dictionary<string, int>();
        readonly Dictionary<string, int> _ackedBanks = new Dictionary<string, int>();

        public PurchaseHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.metagameHandler.serverAck", ServerAck);
            pomelo.Register("metagame.storeHandler.willRestorePurchases", WillRestorePurchases);
            pomelo.Register("metagame.storeHandler.getActiveRemoteOffers", GetActiveRemoteOffers);
            pomelo.Register("metagame.storeHandler.sawRemoteOffer", SawRemoteOffer);
        }

        /// <summary>The remote offers of the catalogue (root "remoteOffers": id → offer in the shape of
        /// HandlerResponses.RemoteOffer, plus an optional "countries" list).</summary>
        public static JsonObject Offers(Catalogue catalogue)
        {
            return catalogue.Root["remoteOffers"] as JsonObject ?? new JsonObject();
        }

        /// <summary>Confirms, before the store payment, that the purchase still matches the server:
        /// a piggy bank is sold only with the load the server holds, at least minBuyLoad, and while
        /// the user has banks left.</summary>
        JsonNode ServerAck(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string type = Json.RequireStr(body, "type");
            if (type != "piggyBank")
            {
                throw new HandlerException(400, "unknown ack type " + type);
            }
            _state.ExpirePiggyBank(user);
            var rules = _state.Catalogue.PiggyBank;
            int? load = Json.Int(body, "bankLoad");
            if (load != user.PiggyLoad)
            {
                throw new HandlerException(409, "bank load differs: client " + load + ", server " + user.PiggyLoad);
            }
            if (user.PiggyLoad < Catalogue.Int(rules, "minBuyLoad") || user.ExpiredPiggyBanks >= Catalogue.Int(rules, "maxPiggyBanksPerUser"))
            {
                throw new HandlerException(403, "piggy bank not for sale");
            }
            _ackedBanks[user.Id] = user.PiggyLoad;
            return new JsonObject();
        }

        /// <summary>The store's notice that the user's purchase was paid (its receipt): an acked piggy
        /// bank pays the acked load into hard currency, and a new bank starts. False when none was acked.</summary>
        public bool StorePaid(string userId)
        {
            int load;
            if (!_ackedBanks.TryGetValue(userId, out load))
            {
                return false;
            }
            _ackedBanks.Remove(userId);
            var user = _state.Users[userId];
            user.HardCurrency += load;
            user.PiggyLoad = 0;
            user.PiggyExpiringDate = null;
            user.ExpiredPiggyBanks++;
            return true;
        }

        /// <summary>Counts the user's restore requests; the store's receipts follow.</summary>
        JsonNode WillRestorePurchases(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int count;
            _restores.TryGetValue(user.Id, out count);
            _restores[user.Id] = count + 1;
            return new JsonObject();
        }

        public int Restores(string userId)
        {
            int count;
            _restores.TryGetValue(userId, out count);
            return count;
        }

        /// <summary>The offers running now for the user's country, highest priority first, with the assets
        /// data (bundle catalogue) holding their prefabs, as the catalogue's root "remoteOffersAssetsDataId" names it.</summary>
        JsonNode GetActiveRemoteOffers(Session session, JsonObject body)
        {
            _state.User(body);
            var now = _state.Now;
            string country = Json.Str(body, "countryCode") ?? string.Empty;
            var offers = new JsonObject();
            foreach (var pair in Offers(_state.Catalogue).OrderByDescending(p => Catalogue.Int(p.Value, "priority")))
            {
                var start = Json.Time((JsonObject)pair.Value, "startDate");
                var end = Json.Time((JsonObject)pair.Value, "endDate");
                var countries = pair.Value["countries"] as JsonArray;
                if ((start.HasValue && now < start.Value) || (end.HasValue && now > end.Value) ||
                    (countries != null && countries.Count > 0 && !countries.Any(c => string.Equals((string)c, country, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
                var offer = (JsonObject)pair.Value.DeepClone();
                offer.Remove("countries");
                offers[pair.Key] = offer;
            }
            return new JsonObject
            {
                ["assetsDataId"] = _state.Catalogue.Root["remoteOffersAssetsDataId"]?.DeepClone() ?? new JsonObject { ["hash"] = _state.Catalogue.Shasum, ["crc"] = 0 },
                ["offers"] = offers
            };
        }

        public int Seen(string userId, string offerId)
        {
            Dictionary<string, int> seen;
            int count = 0;
            if (_seenOffers.TryGetValue(userId, out seen))
            {
                seen.TryGetValue(offerId, out count);
            }
            return count;
        }

        JsonNode SawRemoteOffer(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string offerId = Json.RequireId(body, "offerId");
            if (Catalogue.Get(Offers(_state.Catalogue), offerId) == null)
            {
                throw new HandlerException(404, "unknown offer " + offerId);
            }
            Dictionary<string, int> seen;
            if (!_seenOffers.TryGetValue(user.Id, out seen))
            {
                seen = new Dictionary<string, int>();
                _seenOffers[user.Id] = seen;
            }
            int count;
            seen.TryGetValue(offerId, out count);
            seen[offerId] = count + 1;
            return new JsonObject { ["seen"] = count + 1 };
        }
    }
}
