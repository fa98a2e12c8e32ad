// Stand-in for the metagame's rankings: the global ranking by total score and the league ranking by
// league score, computed from the users; positions start at 1, -1 = not ranked.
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
        readonly GameState _state;

        public RankingHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.metagameHandler.getUsersBetweenPositionsInGlobalRanking", (s, b) => Between(Global(), b));
            pomelo.Register("metagame.metagameHandler.getUsersBetweenPositionsInLeagueRanking", (s, b) => Between(League(Json.Id(b, "league")), b));
            pomelo.Register("metagame.userHandler.getUserPositionAndScoreInGlobalRanking", (s, b) => Position(Global(), b, u => u.TotalScore));
            pomelo.Register("metagame.userHandler.getUserPositionAndScoreInLeagueRanking", (s, b) => Position(League(Json.Id(b, "leagueId")), b, u => u.LeagueScore));
            pomelo.Register("metagame.metagameHandler.getUsersBasicInfoForRankings", BasicInfo);
        }

        List<KeyValuePair<UserRecord, int>> Global()
        {
            return _state.Users.Values.OrderByDescending(u => u.TotalScore).ThenBy(u => u.PublicId)
                .Select(u => new KeyValuePair<UserRecord, int>(u, u.TotalScore)).ToList();
        }

        /// <summary>The users of a league, named by its id or by the sub-league text the profile carries.</summary>
        List<KeyValuePair<UserRecord, int>> League(string league)
        {
            return _state.Users.Values
                .Where(u => league == null || u.LeagueId == league || string.Equals(u.SubLeague, league, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(u => u.LeagueScore).ThenBy(u => u.PublicId)
                .Select(u => new KeyValuePair<UserRecord, int>(u, u.LeagueScore)).ToList();
        }

        /// <summary>from and to are 0-based and inclusive; keys are 1-based positions.</summary>
        static JsonNode Between(List<KeyValuePair<UserRecord, int>> ranking, JsonObject body)
        {
            int from = Math.Max(0, Json.Int(body, "from") ?? 0);
            int to = Math.Min(ranking.Count - 1, Json.Int(body, "to") ?? ranking.Count - 1);
            var result = new JsonObject();
            for (int i = from; i <= to; i++)
            {
                result[(i + 1).ToString()] = new JsonObject { ["userId"] = ranking[i].Key.PublicId, ["score"] = ranking[i].Value.ToString() };
            }
            return new JsonObject { ["ranking"] = result };
        }

        JsonNode Position(List<KeyValuePair<UserRecord, int>> ranking, JsonObject body, Func<UserRecord, int> score)
        {
            var user = _state.RequirePublicUser(body, "userId");
            int index = ranking.FindIndex(p => p.Key == user);
            return new JsonObject
            {
                ["position"] = (index < 0 ? -1 : index + 1).ToString(),
                ["score"] = score(user).ToString()
            };
        }

        JsonNode BasicInfo(Session session, JsonObject body)
        {
            var ids = (body["users"] as JsonArray ?? new JsonArray()).Select(n => ((string)n).ToLowerInvariant());
            var users = ids.Select(_state.UserByPublicId).Where(u => u != null);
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
