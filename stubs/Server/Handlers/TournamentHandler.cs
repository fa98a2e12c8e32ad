// Stand-in for the metagame's tournaments: entry (free once per interval, otherwise hard currency doubling
// with each full win), gated by the tier tank and the required tournament's medal; matches counted until
// the wins needed or the losses allowed; rewards (partial from minWins, full with the medal at winsNeeded).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class TournamentHandler
    {
        const string Prefix = "metagame.tournamentHandler.";
        const string NoId = "00000000-0000-0000-0000-000000000000";
        readonly GameState _state;
        readonly ServerOptions _options;

        public TournamentHandler(GameState state, ServerOptions options)
        {
            _state = state;
            _options = options;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getTournaments", GetTournaments);
            pomelo.Register(Prefix + "enterTournament", EnterTournament);
            pomelo.Register(Prefix + "collectTournamentReward", CollectTournamentReward);
            pomelo.Register(Prefix + "getRoomServer", GetRoomServer);
        }

        static JsonObject Tournaments(GameState state)
        {
            return state.Catalogue.Game["tournaments"] as JsonObject ?? new JsonObject();
        }

        static JsonNode Tournament(GameState state, string id)
        {
            var tournament = Catalogue.Get(Tournaments(state), id);
            if (tournament == null)
            {
                throw new HandlerException(404, "unknown tournament " + id);
            }
            return tournament;
        }

        static JsonObject RecordJson(UserRecord user, TournamentRecord record)
        {
            return new JsonObject
            {
                ["playerPublicId"] = user.PublicId,
                ["tournamentId"] = record.TournamentId,
                ["currentWins"] = record.CurrentWins,
                ["currentLoses"] = record.CurrentLoses,
                ["matchesStarted"] = record.MatchesStarted,
                ["lastFreeTournamentPlayedDate"] = record.LastFreeTournamentPlayedDate.HasValue ? Json.Date(record.LastFreeTournamentPlayedDate.Value) : null,
                ["isInTournament"] = record.IsInTournament,
                ["pendingAcknowledgeEnd"] = record.PendingAcknowledgeEnd,
                ["timesWonBeforeFreeEntry"] = record.TimesWonBeforeFreeEntry
            };
        }

        TournamentRecord Record(UserRecord user, string tournamentId)
        {
            TournamentRecord record;
            if (!user.Tournaments.TryGetValue(tournamentId, out record))
            {
                throw new HandlerException(403, "not entered in tournament " + tournamentId);
            }
            return record;
        }

        JsonNode GetTournaments(Session session, JsonObject body)
        {
            var user = _state.User(body);
            return new JsonObject { ["tournaments"] = new JsonArray(user.Tournaments.Values.Select(r => (JsonNode)RecordJson(user, r)).ToArray()) };
        }

        JsonNode EnterTournament(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string id = Json.RequireId(body, "tournamentId");
            var tournament = Tournament(_state, id);
            string requirement = ((string)tournament["requirement"] ?? NoId).ToLowerInvariant();
            if (requirement != NoId && !user.Medals.Contains(((string)Tournament(_state, requirement)["medal"]).ToLowerInvariant()))
            {
                throw new HandlerException(403, "tournament locked: medal of " + requirement + " needed");
            }
            int tier = Catalogue.Int(tournament, "tier");
            if (!user.Tanks.Keys.Any(t => Catalogue.Int(Catalogue.Get(_state.Catalogue.Tanks, t), "tier") == tier))
            {
                throw new HandlerException(403, "tournament locked: a tier " + tier + " tank needed");
            }
            TournamentRecord record;
            if (!user.Tournaments.TryGetValue(id, out record))
            {
                user.Tournaments[id] = record = new TournamentRecord { TournamentId = id };
            }
            if (record.IsInTournament || record.PendingAcknowledgeEnd)
            {
                throw new HandlerException(403, "tournament run not finished");
            }
            var now = _state.Now;
            if (!record.LastFreeTournamentPlayedDate.HasValue ||
                record.LastFreeTournamentPlayedDate.Value.AddDays(Catalogue.Int(tournament, "freeEntryInterval")) <= now)
            {
                record.LastFreeTournamentPlayedDate = now;
                record.TimesWonBeforeFreeEntry = 0;
            }
            else
            {
                int price = Catalogue.Int(tournament, "entryPrice") * (1 << record.TimesWonBeforeFreeEntry);
                if (user.HardCurrency < price)
                {
                    throw new HandlerException(403, "not enough currency");
                }
                user.HardCurrency -= price;
            }
            record.IsInTournament = true;
            record.CurrentWins = 0;
            record.CurrentLoses = 0;
            record.MatchesStarted = 0;
            return RecordJson(user, record);
        }

        /// <summary>The result of a tournament match (as the room server reports it): the run ends at
        /// winsNeeded wins or maxLoses losses and waits for its reward to be collected.</summary>
        public static void MatchEnded(GameState state, UserRecord user, string tournamentId, bool won)
        {
            TournamentRecord record;
            if (!user.Tournaments.TryGetValue(tournamentId, out record) || !record.IsInTournament)
            {
                return;
            }
            var tournament = Tournament(state, tournamentId);
            if (won)
            {
                record.CurrentWins++;
            }
            else
            {
                record.CurrentLoses++;
            }
            if (record.CurrentWins >= Catalogue.Int(tournament, "winsNeeded") || record.CurrentLoses >= Catalogue.Int(tournament, "maxLoses"))
            {
                record.IsInTournament = false;
                record.PendingAcknowledgeEnd = true;
            }
        }

        JsonNode CollectTournamentReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string id = Json.RequireId(body, "tournamentId");
            var tournament = Tournament(_state, id);
            var record = Record(user, id);
            if (!record.PendingAcknowledgeEnd)
            {
                throw new HandlerException(403, "no tournament reward to collect");
            }
            record.PendingAcknowledgeEnd = false;
            var rewards = new JsonObject { ["cards"] = new JsonObject(), ["softCurrency"] = 0, ["hardCurrency"] = 0 };
            if (record.CurrentWins < Catalogue.Int(tournament, "minWins"))
            {
                rewards["error"] = "not_enough_wins";
                return new JsonObject { ["chestRewards"] = rewards };
            }
            bool full = record.CurrentWins >= Catalogue.Int(tournament, "winsNeeded");
            int soft = Catalogue.Int(tournament, full ? "rewardSoft" : "minRewardSoft");
            int cards = Catalogue.Int(tournament, full ? "rewardCards" : "minRewardCards");
            user.SoftCurrency += soft;
            rewards["softCurrency"] = soft;
            var ids = _state.Catalogue.PowerUpCards.Select(p => p.Key.ToLowerInvariant()).ToList();
            var drawn = (JsonObject)rewards["cards"];
            for (int i = 0; i < cards && ids.Count > 0; i++)
            {
                string card = ids[_state.Random.Next(ids.Count)];
                int owned;
                user.CardCollection.TryGetValue(card, out owned);
                user.CardCollection[card] = owned + 1;
                drawn[card] = new JsonObject { ["amount"] = (drawn[card] == null ? 0 : (int)drawn[card]["amount"]) + 1 };
            }
            if (full)
            {
                record.TimesWonBeforeFreeEntry++;
                string medal = ((string)tournament["medal"])?.ToLowerInvariant();
                if (medal != null && !user.Medals.Contains(medal))
                {
                    user.Medals.Add(medal);
                }
            }
            return new JsonObject { ["chestRewards"] = rewards };
        }

        /// <summary>Matchmaking for a running tournament: its mode, the energy it costs, then the mode's
        /// room server from the command line.</summary>
        JsonNode GetRoomServer(Session session, JsonObject body)
        {
            var user = _state.User(body, "uid");
            string id = Json.RequireId(body, "tournamentId");
            var record = Record(user, id);
            if (!record.IsInTournament)
            {
                throw new HandlerException(403, "tournament run not started");
            }
            var modes = _state.Catalogue.Root["battle"]["gameModes"] as JsonObject ?? new JsonObject();
            var mode = modes.FirstOrDefault(m => string.Equals((string)m.Value["tournament"], id, StringComparison.OrdinalIgnoreCase));
            if (mode.Value == null)
            {
                throw new HandlerException(404, "no mode for tournament " + id);
            }
            if (user.Energy < Catalogue.Int(mode.Value, "energyCost"))
            {
                throw new HandlerException(403, "not enough energy");
            }
            var room = _options.Room(mode.Key);
            if (room == null)
            {
                throw new HandlerException(503, "no room server");
            }
            var maps = mode.Value["possibleMaps"] as JsonArray;
            record.MatchesStarted++;
            return new JsonObject
            {
                ["host"] = room.Value.Host,
                ["port"] = room.Value.Port,
                ["mapId"] = maps != null && maps.Count > 0 ? ((string)maps[_state.Random.Next(maps.Count)]).ToLowerInvariant() : null,
                ["modeId"] = mode.Key.ToLowerInvariant()
            };
        }
    }
}
