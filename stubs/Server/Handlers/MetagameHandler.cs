// Stand-in for the metagame's metagameHandler routes: server date, catalogue hash, room servers and regions.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class MetagameHandler
    {
        const string Prefix = "metagame.metagameHandler.";
        readonly GameState _state;
        readonly ServerOptions _options;

        public MetagameHandler(GameState state, ServerOptions options)
        {
            _state = state;
            _options = options;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getServerDate", GetServerDate);
            pomelo.Register(Prefix + "getMetadataHash", GetMetadataHash);
            pomelo.Register(Prefix + "getRoomServer", GetRoomServer);
            pomelo.Register(Prefix + "getRoomAvailableRegions", GetRoomAvailableRegions);
            pomelo.Register(Prefix + "getPiggyBank", GetPiggyBank);
            pomelo.Register(Prefix + "buildDeck", BuildDeck);
        }

        JsonNode GetServerDate(Session session, JsonObject body)
        {
            return new JsonObject { ["date"] = Json.Date(_state.Now) };
        }

        JsonNode GetMetadataHash(Session session, JsonObject body)
        {
            return new JsonObject { ["shasum"] = _state.Catalogue.Shasum };
        }

        /// <summary>Matchmaking: checks the mode and the player's energy, then answers the mode's room
        /// server from the command line.</summary>
        JsonNode GetRoomServer(Session session, JsonObject body)
        {
            var user = _state.User(body, "uid");
            string modeId = Json.RequireId(body, "modeId");
            var modes = _state.Catalogue.Root["battle"]["gameModes"] as JsonObject;
            var mode = Catalogue.Get(modes ?? new JsonObject(), modeId);
            if (mode == null)
            {
                throw new HandlerException(404, "unknown mode " + modeId);
            }
            if (user.BotFlag)
            {
                throw new HandlerException(403, "bot check required", (int)ErrorCodes.BotFlag);
            }
            if (user.Energy < Catalogue.Int(mode, "energyCost"))
            {
                throw new HandlerException(403, "not enough energy");
            }
            var room = _options.Room(modeId);
            if (room == null)
            {
                throw new HandlerException(503, "no room server");
            }
            string mapId = Json.Id(body, "mapId");
            if (mapId == null)
            {
                var maps = mode["possibleMaps"] as JsonArray;
                mapId = maps != null && maps.Count > 0 ? ((string)maps[_state.Random.Next(maps.Count)]).ToLowerInvariant() : null;
            }
            return new JsonObject
            {
                ["host"] = room.Value.Host,
                ["port"] = room.Value.Port,
                ["mapId"] = mapId,
                ["modeId"] = modeId
            };
        }

        JsonNode GetPiggyBank(Session session, JsonObject body)
        {
            var user = _state.User(body);
            _state.ExpirePiggyBank(user);
            return new JsonObject
            {
                ["bankLoad"] = user.PiggyLoad,
                ["expiredBanksCount"] = user.ExpiredPiggyBanks,
                ["expiringDate"] = user.PiggyExpiringDate.HasValue ? Json.Date(user.PiggyExpiringDate.Value) : null
            };
        }

        /// <summary>Sets the deck slots (null = empty); each card must be in the collection, and
        /// the deck keeps the size the user started with.</summary>
        JsonNode BuildDeck(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var deck = body["battleDeck"] as JsonArray;
            if (deck == null || deck.Count != user.BattleDeck.Count)
            {
                throw new HandlerException(400, "battleDeck must have " + user.BattleDeck.Count + " slots");
            }
            var cards = deck.Select(n => n == null ? null : ((string)n).ToLowerInvariant()).ToList();
            foreach (var group in cards.Where(c => c != null).GroupBy(c => c))
            {
                int owned;
                user.CardCollection.TryGetValue(group.Key, out owned);
                if (owned < group.Count())
                {
                    throw new HandlerException(403, "card not owned: " + group.Key);
                }
            }
            user.BattleDeck = cards;
            return new JsonObject();
        }

        JsonNode GetRoomAvailableRegions(Session session, JsonObject body)
        {
            var reply = new JsonObject();
            foreach (var region in _state.Regions)
            {
                reply[region.Key] = new JsonArray(region.Value.Select(h => (JsonNode)h).ToArray());
            }
            if (reply.Count == 0)
            {
                reply[_options.Region] = new JsonArray(string.IsNullOrEmpty(_options.RoomHost) ? _options.Host : _options.RoomHost);
            }
            return reply;
        }
    }
}
