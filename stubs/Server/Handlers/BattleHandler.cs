// Stand-in for the metagame's battleHandler: clan friendly-battle parties (pushed to the clan as party.update, started
// with party.startBattle) and the match results (metagameHandler.offlineMatchEnded, and matchEnded from the room server).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class BattleHandler
    {
        const string Prefix = "metagame.battleHandler.";
        public const int MaxPartyMembers = 4;

        class Party
        {
            public string Id;
            public string ClanId;
            public string ModeId;
            public string MapId;
            public readonly List<UserRecord> Members = new List<UserRecord>();
            public readonly HashSet<string> Ready = new HashSet<string>();
        }

        readonly GameState _state;
        readonly ServerOptions _options;
        readonly Dictionary<string, Party> _parties = new Dictionary<string, Party>();
        PomeloServer _pomelo;

        public BattleHandler(GameState state, ServerOptions options)
        {
            _state = state;
            _options = options;
        }

        public void Register(PomeloServer pomelo)
        {
            _pomelo = pomelo;
            pomelo.Register(Prefix + "createParty", CreateParty);
            pomelo.Register(Prefix + "joinParty", JoinParty);
            pomelo.Register(Prefix + "leaveParty", LeaveParty);
            pomelo.Register(Prefix + "changeStateOnParty", ChangeStateOnParty);
            pomelo.Register(Prefix + "updateEquippedPowerUps", UpdateEquippedPowerUps);
            pomelo.Register(Prefix + "updatePartyMap", UpdatePartyMap);
            pomelo.Register(Prefix + "getPartiesForClan", GetPartiesForClan);
            pomelo.Register(Prefix + "getRoomServer", GetRoomServer);
            pomelo.Register("metagame.metagameHandler.offlineMatchEnded", OfflineMatchEnded);
            pomelo.Register("metagame.metagameHandler.matchEnded", MatchEnded);
        }

        /// <summary>The mode (and map, when given) must exist and be unlocked by the user's level.</summary>
        JsonObject CheckModeAndMap(UserRecord user, string modeId, string mapId)
        {
            var mode = Catalogue.Get(_state.Catalogue.Root["battle"]["gameModes"] as JsonObject ?? new JsonObject(), modeId) as JsonObject;
            if (mode == null)
            {
                throw new HandlerException(404, "unknown mode " + modeId);
            }
            CheckLevel(user, mode);
            if (mapId != null)
            {
                var maps = mode["possibleMaps"] as JsonArray;
                var map = Catalogue.Get(_state.Catalogue.Root["battle"]["gameMaps"] as JsonObject ?? new JsonObject(), mapId);
                if (map == null || maps == null || !maps.Any(m => string.Equals((string)m, mapId, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new HandlerException(404, "map " + mapId + " not played in mode " + modeId);
                }
                CheckLevel(user, map);
            }
            return mode;
        }

        void CheckLevel(UserRecord user, JsonNode unlockable)
        {
            var levels = _state.Catalogue.PlayerLevels;
            int needed = Catalogue.Int(Catalogue.Get(levels, (string)unlockable["levelUnlocked"]), "level");
            if (Catalogue.Int(Catalogue.Get(levels, user.LevelId), "level") < needed)
            {
                throw new HandlerException(403, "level " + needed + " needed");
            }
        }

        /// <summary>The client's energy must be the server's ("mismatch" otherwise) and cover the mode.</summary>
        void CheckEnergy(UserRecord user, JsonObject body, JsonObject mode)
        {
            var expected = Json.Number(body, "expectedEnergy");
            if (expected.HasValue && (int)expected.Value != user.Energy)
            {
                throw new HandlerException(409, "energy mismatch: " + expected.Value + " != " + user.Energy);
            }
            if (user.Energy < Catalogue.Int(mode, "energyCost"))
            {
                throw new HandlerException(403, "not enough energy");
            }
        }

        void CheckClan(UserRecord user, string clanId)
        {
            if (clanId == null || !string.Equals(user.ClanId, clanId, StringComparison.OrdinalIgnoreCase))
            {
                throw new HandlerException(403, "not a member of clan " + clanId);
            }
        }

        Party RequireParty(JsonObject body)
        {
            Party party;
            string id = Json.RequireId(body, "partyId");
            if (!_parties.TryGetValue(id, out party))
            {
                throw new HandlerException(404, "unknown party " + id);
            }
            return party;
        }

        Party RequireMembership(UserRecord user, JsonObject body)
        {
            var party = RequireParty(body);
            if (!party.Members.Contains(user))
            {
                throw new HandlerException(403, "not in party " + party.Id);
            }
            return party;
        }

        JsonNode CreateParty(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string clanId = Json.RequireId(body, "clanId");
            CheckClan(user, clanId);
            if (user.BotFlag)
            {
                throw new HandlerException(403, "bot check required", (int)ErrorCodes.BotFlag);
            }
            if (_parties.Values.Any(p => p.Members.Contains(user)))
            {
                throw new HandlerException(409, "already in a party");
            }
            string modeId = Json.RequireId(body, "modeId");
            string mapId = Json.Id(body, "mapId");
            CheckEnergy(user, body, CheckModeAndMap(user, modeId, mapId));
            var party = new Party { Id = _state.NewId(), ClanId = user.ClanId, ModeId = modeId, MapId = mapId };
            party.Members.Add(user);
            _parties[party.Id] = party;
            PushToClan(party);
            return PartyJson(party);
        }

        JsonNode JoinParty(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var party = RequireParty(body);
            CheckClan(user, party.ClanId);
            if (party.Members.Contains(user))
            {
                return PartyJson(party);
            }
            if (_parties.Values.Any(p => p.Members.Contains(user)))
            {
                throw new HandlerException(409, "already in a party");
            }
            if (party.Members.Count >= MaxPartyMembers)
            {
                throw new HandlerException(409, "party full");
            }
            CheckModeAndMap(user, party.ModeId, party.MapId);
            party.Members.Add(user);
            PushToClan(party);
            return PartyJson(party);
        }

        /// <summary>The party ends when its last member leaves; the update then has no members.</summary>
        JsonNode LeaveParty(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var party = RequireMembership(user, body);
            party.Members.Remove(user);
            party.Ready.Remove(user.Id);
            if (party.Members.Count == 0)
            {
                _parties.Remove(party.Id);
            }
            PushToClan(party);
            return new JsonObject();
        }

        JsonNode ChangeStateOnParty(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var party = RequireMembership(user, body);
            bool ready = body["ready"] != null && (bool)body["ready"];
            if (ready)
            {
                CheckEnergy(user, body, CheckModeAndMap(user, party.ModeId, party.MapId));
                party.Ready.Add(user.Id);
            }
            else
            {
                party.Ready.Remove(user.Id);
            }
            PushToClan(party);
            return new JsonObject();
        }

        JsonNode UpdateEquippedPowerUps(Session session, JsonObject body)
        {
            var user = _state.User(body);
            PushToClan(RequireMembership(user, body));
            return new JsonObject();
        }

        /// <summary>Only the party's creator picks the battle; every member must be ready again.</summary>
        JsonNode UpdatePartyMap(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var party = RequireMembership(user, body);
            if (party.Members[0] != user)
            {
                throw new HandlerException(403, "only the party leader changes the map");
            }
            string modeId = Json.RequireId(body, "modeId");
            string mapId = Json.Id(body, "mapId");
            foreach (var member in party.Members)
            {
                CheckModeAndMap(member, modeId, mapId);
            }
            party.ModeId = modeId;
            party.MapId = mapId;
            party.Ready.Clear();
            PushToClan(party);
            return new JsonObject();
        }

        JsonNode GetPartiesForClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string clanId = Json.RequireId(body, "clanId");
            CheckClan(user, clanId);
            var parties = _parties.Values.Where(p => string.Equals(p.ClanId, clanId, StringComparison.OrdinalIgnoreCase));
            return new JsonObject { ["parties"] = new JsonArray(parties.Select(p => (JsonNode)PartyJson(p)).ToArray()) };
        }

        /// <summary>The leader starts the party's battle once every member is ready and has the energy:
        /// each member is sent the room (party.startBattle) and the party ends.</summary>
        JsonNode GetRoomServer(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var party = RequireMembership(user, body);
            if (party.Members[0] != user)
            {
                throw new HandlerException(403, "only the party leader starts the battle");
            }
            if (party.Members.Any(m => !party.Ready.Contains(m.Id) && m != user))
            {
                throw new HandlerException(409, "not every member is ready");
            }
            var mode = CheckModeAndMap(user, party.ModeId, party.MapId);
            CheckEnergy(user, body, mode);
            foreach (var member in party.Members)
            {
                if (member.BotFlag)
                {
                    throw new HandlerException(403, "bot check required", (int)ErrorCodes.BotFlag);
                }
                if (member.Energy < Catalogue.Int(mode, "energyCost"))
                {
                    throw new HandlerException(403, member.Name + " has not enough energy");
                }
            }
            var server = _options.Room(party.ModeId);
            if (server == null)
            {
                throw new HandlerException(503, "no room server");
            }
            string mapId = party.MapId;
            if (mapId == null)
            {
                var maps = (JsonArray)mode["possibleMaps"];
                mapId = ((string)maps[_state.Random.Next(maps.Count)]).ToLowerInvariant();
            }
            var room = new JsonObject
            {
                ["host"] = server.Value.Host,
                ["port"] = server.Value.Port,
                ["mapId"] = mapId,
                ["modeId"] = party.ModeId
            };
            _parties.Remove(party.Id);
            foreach (var member in party.Members)
            {
                Push(member, "party.startBattle", new JsonObject { ["action"] = new JsonObject { ["party"] = party.Id, ["room"] = room.DeepClone() } });
            }
            party.Members.Clear();
            PushToClan(party);
            return room;
        }

        /// <summary>The first battle, played offline: the result, capped, is applied like an online one.</summary>
        JsonNode OfflineMatchEnded(Session session, JsonObject body)
        {
            var result = body["result"] as JsonObject;
            var user = _state.User(result ?? new JsonObject(), "playerId");
            ApplyResult(user, result["results"] as JsonObject ?? new JsonObject(), true);
            return new JsonObject();
        }

        /// <summary>An online match's end, from the room server. The mode's energy is charged as the client charges
        /// it, at the match's start (less the VIP discount), then each player's result is applied; the score counts
        /// for the clan war, the kills for the clan mission; a tournament match is counted; the daily missions
        /// progress by the result they count; the battle goes into the history.</summary>
        JsonNode MatchEnded(Session session, JsonObject body)
        {
            var mode = Catalogue.Get(_state.Catalogue.Root["battle"]["gameModes"] as JsonObject ?? new JsonObject(), Json.RequireId(body, "modeId"));
            var players = new JsonArray();
            var bots = new JsonArray();
            foreach (var result in (body["results"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var results = result["results"] as JsonObject ?? new JsonObject();
                var entry = (JsonObject)results.DeepClone();
                entry["isBot"] = Json.Bool(result, "isBot");
                if (Json.Bool(result, "isBot"))
                {
                    bots.Add(new JsonObject { ["publicId"] = Json.Id(result, "playerPublicId"), ["result"] = entry });
                    continue;
                }
                var found = _state.UserByPublicId(Json.Id(result, "playerPublicId"));
                if (found == null)
                {
                    continue;
                }
                var user = _state.User(new JsonObject { ["userId"] = found.Id });
                int cost = Catalogue.Int(mode, "energyCost");
                user.Energy -= cost - Math.Min(cost, (int)Vip.Level(_state.Catalogue, user, _state.Now, "energyDiscountPerBattle", 0));
                ApplyResult(user, results, false);
                _state.Clans.Contribute(_state, user, Count(results, "battleHistoryScore", 0, int.MaxValue));
                ClanMissionHandler.Contribute(_state, user, Count(results, "kills", 0, int.MaxValue));
                if (Json.Id(results, "tournamentId") != null)
                {
                    TournamentHandler.MatchEnded(_state, user, Json.Id(results, "tournamentId"), Count(results, "winChallengeBattle", 0, 1) == 1);
                }
                foreach (var mission in user.DailyMissions)
                {
                    string counted = (string)Catalogue.Get(_state.Catalogue.DailyMissions, mission.MissionId)?["result"];
                    if (counted != null)
                    {
                        mission.Progress = Math.Min(mission.TargetValue, mission.Progress + (Json.Bool(results, counted) ? 1 : Count(results, counted, 0, int.MaxValue)));
                    }
                }
                entry["nickname"] = user.Name;
                entry["flagId"] = user.CountryFlagId;
                entry["rankId"] = user.RankId;
                entry["clanName"] = user.ClanName;
                players.Add(new JsonObject { ["publicId"] = user.PublicId, ["result"] = entry });
            }
            // The room names the teams (A, B); the history keys their scores by team number.
            var teamsScores = new JsonObject();
            foreach (var team in body["teamsScores"] as JsonObject ?? new JsonObject())
            {
                teamsScores["ABCD".IndexOf(team.Key).ToString()] = team.Value?.DeepClone();
            }
            _state.BattleHistory.Add(new JsonObject
            {
                ["modeId"] = Json.Id(body, "modeId"),
                ["mapId"] = Json.Id(body, "mapId"),
                ["matchResults"] = new JsonObject { ["playersResults"] = players, ["botsResults"] = bots, ["teamsScores"] = teamsScores },
                ["matchEndDate"] = Json.Date(_state.Now)
            });
            return new JsonObject();
        }

        /// <summary>A player's result added to the stats and paid from the user's league as the client pays it
        /// (win or lose reward and picked-up packs, soft currency times the VIP battle reward multiplier; league
        /// score; rank and level reached; piggy bank). An offline result is capped as the client caps it.</summary>
        void ApplyResult(UserRecord user, JsonObject results, bool offline)
        {
            Func<string, int, int> count = (key, cap) => Count(results, key, 0, offline ? cap : int.MaxValue);
            var league = Catalogue.Get(_state.Catalogue.Leagues, user.LeagueId);
            double vip = Vip.Level(_state.Catalogue, user, _state.Now, "battleRewardMultiplier", 1);
            bool win = results["win"] != null && (bool)results["win"];
            int score = Count(results, "battleHistoryScore", 0, int.MaxValue);
            user.TotalBattles++;
            if (win)
            {
                user.TotalWins++;
            }
            else
            {
                user.TotalLoses++;
            }
            user.TotalKills += count("kills", 10);
            user.TotalDeaths += count("deaths", 10);
            user.TotalScore += score;
            user.LeagueScore += score;
            user.ShotsFired += count("shotsFired", 45);
            user.ShotsOnTarget += count("shotsOnTarget", 45);
            user.DistanceDriven += count("distanceDriven", 1000);
            user.SoftCurrency += (int)Math.Round(Catalogue.Int(league, win ? "rewardWin" : "rewardLose") * vip) +
                                 (int)Math.Round(count("softPacks", 6) * Catalogue.Int(league, "rewardDropSoft") * vip);
            user.HardCurrency += count("hardPacks", 6) * Catalogue.Int(league, "rewardDropHard");
            user.Energy += count("gasPacks", 6) * Catalogue.Int(league, "rewardDropGas");
            user.RankId = Reach(user, _state.Catalogue.Ranks, "scoreNeeded", user.TotalScore, user.RankId);
            user.LevelId = Reach(user, _state.Catalogue.PlayerLevels, "battlesNeeded", user.TotalBattles, user.LevelId);
            _state.PiggyDeposit(user, "battleDeposit");
        }

        /// <summary>The rank or level the total reaches (the last, in the field's order, whose need it meets), as the
        /// client's GetByScore/GetByBattles. Each one passed pays as the client's Rewards do: its hardCurrencyReward,
        /// and the tank filled (EnergyChange(true)).</summary>
        string Reach(UserRecord user, JsonObject section, string field, int total, string current)
        {
            var ids = section.OrderBy(p => Catalogue.Int(p.Value, field)).Select(p => p.Key).ToList();
            int from = ids.FindIndex(id => string.Equals(id, current, StringComparison.OrdinalIgnoreCase));
            int to = ids.FindLastIndex(id => total >= Catalogue.Int(section[id], field));
            for (int i = from + 1; i <= to; i++)
            {
                user.HardCurrency += Catalogue.Int(section[ids[i]], "hardCurrencyReward");
                user.Energy = user.MaxEnergy;
                user.NextEnergy = null;
            }
            return to < 0 ? current : ids[to];
        }

        static int Count(JsonObject results, string key, int min, int max)
        {
            var value = Json.Number(results, key);
            return value.HasValue ? Math.Min(max, Math.Max(min, (int)value.Value)) : 0;
        }

        JsonObject PartyJson(Party party)
        {
            int topLevel = _state.Catalogue.PlayerLevels.Select(l => Catalogue.Int(l.Value, "level")).DefaultIfEmpty(0).Max();
            return new JsonObject
            {
                ["party"] = party.Id,
                ["modeId"] = party.ModeId,
                ["mapId"] = party.MapId,
                ["members"] = new JsonArray(party.Members.Select(m => (JsonNode)new JsonObject
                {
                    ["publicId"] = m.PublicId,
                    ["name"] = m.Name,
                    ["countryFlagId"] = m.CountryFlagId,
                    ["rankId"] = m.RankId,
                    ["levelId"] = m.LevelId,
                    ["ready"] = m == party.Members[0] || party.Ready.Contains(m.Id),
                    ["isAllMapsUnlocked"] = Catalogue.Int(Catalogue.Get(_state.Catalogue.PlayerLevels, m.LevelId), "level") >= topLevel,
                    ["battleDeck"] = new JsonArray(m.BattleDeck.Select(c => (JsonNode)c).ToArray())
                }).ToArray())
            };
        }

        /// <summary>Every member of the party's clan sees the party change (an empty member list: it ended).</summary>
        void PushToClan(Party party)
        {
            var json = PartyJson(party);
            foreach (var user in _state.Users.Values.Where(u => string.Equals(u.ClanId, party.ClanId, StringComparison.OrdinalIgnoreCase)))
            {
                Push(user, "party.update", new JsonObject { ["action"] = json.DeepClone() });
            }
        }

        void Push(UserRecord user, string route, JsonNode data)
        {
            foreach (var session in _pomelo.Sessions.Where(s => s.UserId == user.Id))
            {
                session.Push(route, data.DeepClone());
            }
        }
    }
}
