// Stand-in for the metagame's weekly clan mission: one mission per clan and week, progress made of the
// members' contributions, a reward a·l²+b·l+c for the level reached, claimed by contributors from the
// claim weekday on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ClanMissionHandler
    {
        const string Prefix = "metagame.metagameHandler.";
        readonly GameState _state;

        public ClanMissionHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getFullClanMission", GetFullClanMission);
            pomelo.Register(Prefix + "claimClanMissionReward", ClaimClanMissionReward);
        }

        static JsonNode Metadata(GameState state)
        {
            return state.Catalogue.Root["clanMissions"]?["metadata"];
        }

        /// <summary>The clan's mission of the current week (Monday 00:00 UTC); a new week picks the
        /// next catalogue mission.</summary>
        public static ClanMissionRecord Current(GameState state, string clanId)
        {
            var weekStart = state.Now.Date.AddDays(-(((int)state.Now.DayOfWeek + 6) % 7));
            ClanMissionRecord record;
            if (!state.ClanMissions.TryGetValue(clanId, out record) || record.WeekStart != weekStart)
            {
                var missions = (state.Catalogue.Root["clanMissions"]?["missions"] as JsonObject ?? new JsonObject()).Select(p => p.Key.ToLowerInvariant()).ToList();
                record = new ClanMissionRecord
                {
                    MissionId = missions.Count == 0 ? null : missions[GameState.WeekIndex(weekStart) % missions.Count],
                    WeekStart = DateTime.SpecifyKind(weekStart, DateTimeKind.Utc)
                };
                state.ClanMissions[clanId] = record;
            }
            return record;
        }

        /// <summary>Adds a member's battle contribution to the clan's mission while it is not yet in
        /// its claim phase.</summary>
        public static void Contribute(GameState state, UserRecord user, int amount)
        {
            if (user.ClanId == null)
            {
                return;
            }
            var record = Current(state, user.ClanId);
            if (state.Now >= ClaimBegins(state, record))
            {
                return;
            }
            int current;
            record.Contributions.TryGetValue(user.PublicId, out current);
            record.Contributions[user.PublicId] = current + amount;
        }

        static DateTime ClaimBegins(GameState state, ClanMissionRecord record)
        {
            return record.WeekStart.AddDays(Catalogue.Int(Metadata(state), "claimBeginIsoWeekday", 7) - 1);
        }

        /// <summary>Levels reached: how many cumulative targets a·l²+b·l+c (l up to maxLevel-1) the
        /// progress passes, capped at maxLevel.</summary>
        public static int Level(GameState state, ClanMissionRecord record)
        {
            var coefficients = state.Catalogue.Root["clanMissions"]?["missions"]?[record.MissionId]?["progressEquationCoefficients"];
            int max = Catalogue.Int(Metadata(state), "maxLevel");
            Func<int, int> target = l =>
            {
                l = Math.Min(Math.Max(0, l), max - 1);
                return l * l * Catalogue.Int(coefficients, "a") + l * Catalogue.Int(coefficients, "b") + Catalogue.Int(coefficients, "c");
            };
            int progress = record.Progress;
            if (progress <= 0)
            {
                return 0;
            }
            if (progress >= target(max))
            {
                return max;
            }
            int level = 0;
            while (progress >= target(level))
            {
                level++;
            }
            return Math.Min(max, level);
        }

        public static int Reward(GameState state, int level)
        {
            var coefficients = Metadata(state)?["rewardEquationCoefficients"];
            return Catalogue.Int(coefficients, "a") * level * level + Catalogue.Int(coefficients, "b") * level + Catalogue.Int(coefficients, "c");
        }

        static bool CanClaim(GameState state, ClanMissionRecord record, UserRecord user)
        {
            return state.Now >= ClaimBegins(state, record) && record.Contributions.ContainsKey(user.PublicId) && !record.Claimed.Contains(user.PublicId);
        }

        /// <summary>The user's view of the clan mission (HandlerResponses.ClanMissionWrapper); no
        /// mission without a clan.</summary>
        public static JsonObject MissionJson(GameState state, UserRecord user, string clanId)
        {
            if (clanId == null)
            {
                return new JsonObject { ["mission"] = null, ["lastUpdate"] = Json.Date(state.Now), ["canClaim"] = false, ["claimed"] = false, ["ownContribution"] = 0 };
            }
            var record = Current(state, clanId);
            int own;
            record.Contributions.TryGetValue(user.PublicId, out own);
            return new JsonObject
            {
                ["mission"] = new JsonObject { ["missionId"] = record.MissionId, ["progress"] = record.Progress },
                ["lastUpdate"] = Json.Date(record.WeekStart),
                ["canClaim"] = CanClaim(state, record, user),
                ["claimed"] = record.Claimed.Contains(user.PublicId),
                ["ownContribution"] = own
            };
        }

        string ClanOf(UserRecord user, JsonObject body)
        {
            string clanId = Json.Id(body, "clanId");
            if (clanId != null && clanId != user.ClanId)
            {
                throw new HandlerException(403, "clan mismatch: not a member of " + clanId);
            }
            return clanId;
        }

        JsonNode GetFullClanMission(Session session, JsonObject body)
        {
            var user = _state.RequirePublicUser(body, "publicId");
            string clanId = ClanOf(user, body);
            var contributions = clanId == null ? new Dictionary<string, int>() : Current(_state, clanId).Contributions;
            return new JsonObject
            {
                ["contributions"] = new JsonObject(contributions.Select(c => new KeyValuePair<string, JsonNode>(c.Key, c.Value))),
                ["clanMission"] = MissionJson(_state, user, clanId)
            };
        }

        JsonNode ClaimClanMissionReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string clanId = ClanOf(user, body);
            if (clanId == null)
            {
                throw new HandlerException(403, "not in a clan");
            }
            var record = Current(_state, clanId);
            if (!CanClaim(_state, record, user))
            {
                throw new HandlerException(403, "clan mission reward not claimable");
            }
            int reward = Reward(_state, Level(_state, record));
            int? claimed = Json.Int(body, "hardCurrency");
            if (claimed.HasValue && claimed.Value != user.HardCurrency && claimed.Value != user.HardCurrency + reward)
            {
                throw new HandlerException(409, "hardCurrency mismatch");
            }
            record.Claimed.Add(user.PublicId);
            user.HardCurrency += reward;
            return MissionJson(_state, user, clanId);
        }
    }
}
