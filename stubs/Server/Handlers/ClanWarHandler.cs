// Stand-in for the metagame's clan war routes (userHandler: current war, contributions, rewards,
// history) and the synchronized battle lobby (battleHandler), with its syncbattle.update and
// syncBattle.start pushes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ClanWarHandler
    {
        const string UserPrefix = "metagame.userHandler.";
        const string BattlePrefix = "metagame.battleHandler.";
        readonly GameState _state;
        readonly ServerOptions _options;
        PomeloServer _pomelo;

        public ClanWarHandler(GameState state, ServerOptions options)
        {
            _state = state;
            _options = options;
        }

        Clans Clans { get { return _state.Clans; } }

        JsonNode Rules { get { return _state.Catalogue.Root["clanWars"]; } }

        public void Register(PomeloServer pomelo)
        {
            _pomelo = pomelo;
            pomelo.Register(UserPrefix + "getCurrentClanWar", GetCurrentClanWar);
            pomelo.Register(UserPrefix + "getClanWarContributions", GetClanWarContributions);
            pomelo.Register(UserPrefix + "getClanWarReward", GetClanWarReward);
            pomelo.Register(UserPrefix + "claimClanWarReward", ClaimClanWarReward);
            pomelo.Register(UserPrefix + "getLastClanWarBattles", GetLastClanWarBattles);
            pomelo.Register(BattlePrefix + "setSyncBattleParticipation", SetSyncBattleParticipation);
            pomelo.Register(BattlePrefix + "joinSyncBattleLobby", JoinSyncBattleLobby);
            pomelo.Register(BattlePrefix + "leaveSyncBattleLobby", LeaveSyncBattleLobby);
        }

        static JsonNode OwnerFlag(GameState state, string clanId)
        {
            ClanRecord clan;
            UserRecord owner;
            return state.Clans.All.TryGetValue(clanId, out clan) && state.Users.TryGetValue(clan.OwnerId, out owner) ? owner.CountryFlagId : null;
        }

        static JsonObject SyncBattleJson(GameState state, ClanWarRecord war)
        {
            return new JsonObject
            {
                ["joinStates"] = new JsonArray(war.JoinStates.Select(j => (JsonNode)new JsonObject { ["clanId"] = j.Key, ["ready"] = j.Value }).ToArray()),
                ["lobby"] = new JsonObject
                {
                    ["players"] = new JsonArray(war.Lobby.Select(p => (JsonNode)new JsonObject
                    {
                        ["publicId"] = state.Users[p.Key].PublicId,
                        ["clanId"] = p.Value
                    }).ToArray())
                }
            };
        }

        /// <summary>The clan's latest war seen from its side (HandlerResponses.UserProfile.ClanWar),
        /// or null when it has none.</summary>
        public static JsonObject CurrentWarJson(GameState state, string clanId)
        {
            var war = clanId == null ? null : state.Clans.CurrentWar(state, clanId);
            if (war == null)
            {
                return null;
            }
            int us = war.Side(clanId);
            int them = 1 - us;
            Func<int, long> medals = side =>
            {
                ClanRecord clan;
                return state.Clans.All.TryGetValue(war.ClanIds[side], out clan) ? clan.Medals : war.Medals[side] + war.DeltaMedals[side];
            };
            return new JsonObject
            {
                ["clanId"] = war.ClanIds[us],
                ["clanName"] = war.Names[us],
                ["clanMedals"] = medals(us),
                ["clanScore"] = war.Scores[us],
                ["opponentId"] = war.ClanIds[them],
                ["opponentName"] = war.Names[them],
                ["opponentMedals"] = medals(them),
                ["opponentScore"] = war.Scores[them],
                ["endDate"] = Json.Date(war.EndDate),
                ["clanBadgeBg"] = war.Backgrounds[us],
                ["clanBadgePattern"] = war.Patterns[us],
                ["opponentBadgeBg"] = war.Backgrounds[them],
                ["opponentBadgePattern"] = war.Patterns[them],
                ["clanCountryFlagId"] = OwnerFlag(state, war.ClanIds[us]),
                ["opponentCountryFlagId"] = OwnerFlag(state, war.ClanIds[them]),
                ["valid"] = war.ClanIds.All(id => state.Clans.All.ContainsKey(id)),
                ["chatId"] = war.ChatId,
                ["syncBattle"] = SyncBattleJson(state, war),
                ["clanSyncBattleWins"] = war.SyncBattleWins[us],
                ["opponentSyncBattleWins"] = war.SyncBattleWins[them]
            };
        }

        JsonNode GetCurrentClanWar(Session session, JsonObject body)
        {
            string clanId = Json.RequireId(body, "clanId");
            Clans.Get(clanId);
            return new JsonObject { ["clanWar"] = CurrentWarJson(_state, clanId) };
        }

        /// <summary>What each member of the clan gave to its latest war (0 for members who gave
        /// nothing yet).</summary>
        JsonNode GetClanWarContributions(Session session, JsonObject body)
        {
            string clanId = Json.RequireId(body, "clanId");
            var clan = Clans.Get(clanId);
            var war = Clans.CurrentWar(_state, clanId);
            var list = new JsonArray();
            if (war != null)
            {
                var given = war.Contributions[war.Side(clanId)];
                foreach (string userId in clan.Members.Select(m => m.Key).Union(given.Keys))
                {
                    var user = _state.Users[userId];
                    long contribution;
                    given.TryGetValue(userId, out contribution);
                    list.Add(new JsonObject
                    {
                        ["publicId"] = user.PublicId,
                        ["contribution"] = contribution,
                        ["name"] = user.Name,
                        ["countryFlagId"] = user.CountryFlagId,
                        ["rankId"] = user.RankId,
                        ["timeout"] = false
                    });
                }
            }
            return new JsonObject { ["contributions"] = list };
        }

        /// <summary>The user's last ended war with a reward not yet claimed, and its side.</summary>
        ClanWarRecord RewardWar(UserRecord user, out int side)
        {
            Clans.EndWars(_state);
            side = -1;
            foreach (var war in Enumerable.Reverse(Clans.Wars))
            {
                for (int s = 0; s < 2; s++)
                {
                    if (war.Finished && !war.RewardsClaimed.Contains(user.Id) && war.Contributions[s].ContainsKey(user.Id))
                    {
                        side = s;
                        return war;
                    }
                }
            }
            return null;
        }

        /// <summary>Chests by the clan's share of both modified scores, as the war bar shows them:
        /// a small chest past 1/3, the big one past 1/2 and another small one past 2/3, of the tier
        /// that the clan's score reached.</summary>
        List<string> Chests(ClanWarRecord war, int side)
        {
            int bonus = Catalogue.Int(Rules, "syncBattleWinBonusPercentage");
            long ours = war.ModifiedScore(side, bonus);
            long total = ours + war.ModifiedScore(1 - side, bonus);
            double share = total == 0 ? 0.5 : ours / (double)total;
            var tier = (Rules["chestRewards"] as JsonArray ?? new JsonArray())
                .Where(t => Catalogue.Int(t, "minScore") <= war.Scores[side])
                .OrderBy(t => Catalogue.Int(t, "minScore")).LastOrDefault();
            var chests = new List<string>();
            if (tier == null)
            {
                return chests;
            }
            string small = ((string)tier["smallChestId"]).ToLowerInvariant();
            string big = ((string)tier["bigChestId"]).ToLowerInvariant();
            if (share > 1 / 3.0) chests.Add(small);
            if (share > 0.5) chests.Add(big);
            if (share > 2 / 3.0) chests.Add(small);
            return chests;
        }

        JsonNode GetClanWarReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int side;
            var war = RewardWar(user, out side);
            bool enough = war != null && war.Contributions[side][user.Id] > 0;
            var chests = enough ? Chests(war, side) : new List<string>();
            return new JsonObject
            {
                ["enoughContribution"] = enough,
                ["chests"] = new JsonArray(chests.Select(c => (JsonNode)c).ToArray())
            };
        }

        JsonNode ClaimClanWarReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int side;
            var war = RewardWar(user, out side);
            if (war == null || war.Contributions[side][user.Id] <= 0)
            {
                throw new HandlerException(403, "no clan war reward to claim");
            }
            var rewards = Chests(war, side).Select(c => (JsonNode)Rewards.OpenChest(_state, user, c)).ToArray();
            war.RewardsClaimed.Add(user.Id);
            return new JsonObject { ["rewards"] = new JsonArray(rewards) };
        }

        /// <summary>The clan's ended wars, newest first.</summary>
        JsonNode GetLastClanWarBattles(Session session, JsonObject body)
        {
            string clanId = Json.RequireId(body, "clanId");
            int offset = Math.Max(0, Json.Int(body, "offset") ?? 0);
            int limit = Math.Max(0, Json.Int(body, "limit") ?? 10);
            Clans.EndWars(_state);
            var wars = Enumerable.Reverse(Clans.Wars).Where(w => w.Finished && w.Side(clanId) >= 0).Skip(offset).Take(limit);
            var list = new JsonArray();
            foreach (var war in wars)
            {
                int us = war.Side(clanId);
                int them = 1 - us;
                list.Add(new JsonObject
                {
                    ["id"] = war.Id,
                    ["clanId"] = war.ClanIds[us],
                    ["opponentId"] = war.ClanIds[them],
                    ["clanBadgeBg"] = war.Backgrounds[us],
                    ["clanBadgePattern"] = war.Patterns[us],
                    ["opponentBadgeBg"] = war.Backgrounds[them],
                    ["opponentBadgePattern"] = war.Patterns[them],
                    ["clanScore"] = war.Scores[us],
                    ["opponentScore"] = war.Scores[them],
                    ["clanDeltaMedals"] = war.DeltaMedals[us],
                    ["opponentDeltaMedals"] = war.DeltaMedals[them],
                    ["startDate"] = Json.Date(war.StartDate),
                    ["endDate"] = Json.Date(war.EndDate),
                    ["createdAt"] = Json.Date(war.StartDate),
                    ["updatedAt"] = Json.Date(war.EndDate),
                    ["clanName"] = war.Names[us],
                    ["opponentName"] = war.Names[them],
                    ["valid"] = true,
                    ["clanSyncBattleWins"] = war.SyncBattleWins[us],
                    ["opponentSyncBattleWins"] = war.SyncBattleWins[them]
                });
            }
            return new JsonObject { ["clanWarBattles"] = list };
        }

        /// <summary>The running war of the user's clan; without one the lobby is closed.</summary>
        ClanWarRecord RunningWar(UserRecord user)
        {
            var war = user.ClanId == null ? null : Clans.CurrentWar(_state, user.ClanId);
            if (war == null || war.Finished)
            {
                throw new HandlerException(403, "no running clan war");
            }
            return war;
        }

        void PushUpdate(ClanWarRecord war)
        {
            var members = new HashSet<string>(war.ClanIds.Where(id => Clans.All.ContainsKey(id)).SelectMany(id => Clans.All[id].Members.Select(m => m.Key)));
            var action = SyncBattleJson(_state, war);
            foreach (var session in _pomelo.Sessions.Where(s => s.UserId != null && members.Contains(s.UserId)))
            {
                session.Push("syncbattle.update", new JsonObject { ["action"] = action.DeepClone() });
            }
        }

        /// <summary>A clan declares itself ready (or not) for a synchronized battle, while the war
        /// has battles left.</summary>
        JsonNode SetSyncBattleParticipation(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var war = RunningWar(user);
            if (war.SyncBattleWins.Sum() >= Catalogue.Int(Rules, "syncBattleMaxBattles"))
            {
                throw new HandlerException(403, "no synchronized battles left");
            }
            war.JoinStates[user.ClanId] = Json.Bool(body, "ready");
            PushUpdate(war);
            return new JsonObject();
        }

        /// <summary>Players of a ready clan wait in the lobby; once both clans have enough players
        /// the battle starts for everyone in it (syncBattle.start with the room server).</summary>
        JsonNode JoinSyncBattleLobby(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var war = RunningWar(user);
            bool ready;
            if (!war.JoinStates.TryGetValue(user.ClanId, out ready) || !ready)
            {
                throw new HandlerException(403, "clan not ready for a synchronized battle");
            }
            if (!war.Lobby.Any(p => p.Key == user.Id))
            {
                war.Lobby.Add(new KeyValuePair<string, string>(user.Id, user.ClanId));
            }
            PushUpdate(war);
            TryStart(war);
            return new JsonObject();
        }

        void TryStart(ClanWarRecord war)
        {
            int min = Catalogue.Int(Rules, "syncBattleMinPlayersPerTeam", 1);
            if (string.IsNullOrEmpty(_options.RoomHost) || war.ClanIds.Any(id => war.Lobby.Count(p => p.Value == id) < min))
            {
                return;
            }
            var modes = _state.Catalogue.Root["battle"]["gameModes"] as JsonObject;
            var mode = modes.First();
            var maps = mode.Value["possibleMaps"] as JsonArray;
            var room = new JsonObject
            {
                ["host"] = _options.RoomHost,
                ["port"] = _options.RoomPort,
                ["mapId"] = ((string)maps[_state.Random.Next(maps.Count)]).ToLowerInvariant(),
                ["modeId"] = mode.Key.ToLowerInvariant()
            };
            var players = new HashSet<string>(war.Lobby.Select(p => p.Key));
            foreach (var session in _pomelo.Sessions.Where(s => s.UserId != null && players.Contains(s.UserId)))
            {
                session.Push("syncBattle.start", new JsonObject { ["action"] = new JsonObject { ["room"] = room.DeepClone() } });
            }
            war.Lobby.Clear();
            foreach (string id in war.ClanIds)
            {
                war.JoinStates[id] = false;
            }
            PushUpdate(war);
        }

        JsonNode LeaveSyncBattleLobby(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var war = RunningWar(user);
            war.Lobby.RemoveAll(p => p.Key == user.Id);
            PushUpdate(war);
            return new JsonObject();
        }
    }
}
