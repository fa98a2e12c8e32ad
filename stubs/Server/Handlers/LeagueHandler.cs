// Stand-in for the metagame's weekly league ranking: a user's position and score in a week (the
// weekly reset itself runs in GameState when the user is looked up).
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class LeagueHandler
    {
        readonly GameState _state;

        public LeagueHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.userHandler.getUserPositionAndScoreInWeeklyRanking", GetUserPositionAndScoreInWeeklyRanking);
        }

        /// <summary>Position (1 = best) and score as strings; "-1" and "0" when the user has no entry
        /// that week (the leaderboard shows its tournament message for "-1").</summary>
        JsonNode GetUserPositionAndScoreInWeeklyRanking(Session session, JsonObject body)
        {
            var user = _state.RequirePublicUser(body, "userId");
            int week = Json.Int(body, "week") ?? user.LeagueWeek;
            var ranking = _state.WeeklyRanking(week);
            int index = ranking.FindIndex(p => p.Key == user.PublicId);
            return new JsonObject
            {
                ["position"] = index < 0 ? "-1" : (index + 1).ToString(),
                ["score"] = index < 0 ? "0" : ranking[index].Value.ToString()
            };
        }
    }
}
