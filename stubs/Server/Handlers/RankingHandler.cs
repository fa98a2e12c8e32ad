// Stand-in for the metagame's player rankings: league group and weekly rankings by league score, the
// global ranking by total score, positions in them and the players' basic information.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class RankingHandler
    {
        const string MetagamePrefix = "metagame.metagameHandler.";
        const string UserPrefix = "metagame.userHandler.";
        readonly GameState _state;

        public RankingHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(MetagamePrefix + "getUsersBetweenPositionsInLeagueRanking", (s, b) => Page(b, League(Json.Str(b, "league"))));
            pomelo.Register(MetagamePrefix + "getUsersBetweenPositionsInWeeklyRanking", (s, b) => Page(b, Weekly(Json.Int(b, "week"))));
            pomelo.Register(MetagamePrefix + "getUsersBetweenPositionsInGlobalRanking", (s, b) => Page(b, Global()));
            pomelo.Register(UserPrefix + "getUserPositionAndScoreInLeagueRanking", (s, b) => Position(b, League(Json.Str(b, "leagueId"))));
            pomelo.Register(UserPrefix + "getUserPositionAndScoreInWeeklyRanking", (s, b) => Position(b, Weekly(Json.Int(b, "week") ?? _state.RequirePublicUser(b, "userId").LeagueWeek)));
            pomelo.Register(UserPrefix + "getUserPositionAndScoreInGlobalRanking", (s, b) => Position(b, Global()));
            pomelo.Register(MetagamePrefix + "getUsersBasicInfoForRankings", GetUsersBasicInfoForRankings);
        }

        /// <summary>Players ordered by score, best first; ties keep the order of creation.</summary>
        static List<KeyValuePair<UserRecord, long>> Order(IEnumerable<UserRecord> users, Func<UserRecord, long> score)
        {
            return users.Select(u => new KeyValuePair<UserRecord, long>(u, score(u))).OrderByDescending(p => p.Value).ToList();
        }

        List<KeyValuePair<UserRecord, long>> League(string subLeague)
        {
            return Order(_state.Users.Values.Where(u => u.SubLeague == subLeague), u => u.LeagueScore);
        }

        List<KeyValuePair<UserRecord, long>> Weekly(int? week)
        {
            return _state.WeeklyRanking(week ?? -1).Select(p => new KeyValuePair<UserRecord, long>(_state.UserByPublicId(p.Key), p.Value)).ToList();
        }

        List<KeyValuePair<UserRecord, long>> Global()
        {
            return Order(_state.Users.Values, u => u.TotalScore);
        }

        /// <summary>Positions from..to (0-based, inclusive) keyed by their 1-based place.</summary>
        static JsonNode Page(JsonObject body, List<KeyValuePair<UserRecord, long>> ranking)
        {
            int from = Math.Max(0, Json.Int(body, "from") ?? 0);
            int to = Math.Min(ranking.Count - 1, Json.Int(body, "to") ?? from + 99);
            var page = new JsonObject();
            for (int i = from; i <= to; i++)
            {
                page[(i + 1).ToString()] = new JsonObject
                {
                    ["userId"] = ranking[i].Key.PublicId,
                    ["score"] = ranking[i].Value.ToString()
                };
            }
            return new JsonObject { ["ranking"] = page };
        }

        /// <summary>The player's 1-based place and score; "-1" when the player is not ranked.</summary>
        JsonNode Position(JsonObject body, List<KeyValuePair<UserRecord, long>> ranking)
        {
            var user = _state.RequirePublicUser(body, "userId");
            int index = ranking.FindIndex(p => p.Key == user);
            return new JsonObject
            {
                ["position"] = index < 0 ? "-1" : (index + 1).ToString(),
                ["score"] = index < 0 ? "0" : ranking[index].Value.ToString()
            };
        }

        JsonNode GetUsersBasicInfoForRankings(Session session, JsonObject body)
        {
            var ids = (body["users"] as JsonArray ?? new JsonArray()).Select(n => (string)n);
            var users = ids.Select(id => _state.UserByPublicId(id)).Where(u => u != null);
            return new JsonObject
            {
                ["users"] = new JsonArray(users.Select(u => (JsonNode)new JsonObject
                {
                    ["publicId"] = u.PublicId,
                    ["countryFlagId"] = u.CountryFlagId,
                    ["rankId"] = u.RankId,
                    ["name"] = u.Name
                }).ToArray())
            };
        }
    }
}
