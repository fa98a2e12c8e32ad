// Stand-in for the metagame's progression storage: weekly league results, clan missions, check-in and
// holiday event progress and tournament runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server.State
{
    public class TournamentRecord
    {
        public string TournamentId;
        public int CurrentWins;
        public int CurrentLoses;
        public int MatchesStarted;
        public DateTime? LastFreeTournamentPlayedDate;
        public bool IsInTournament;
        public bool PendingAcknowledgeEnd;
        public int TimesWonBeforeFreeEntry;
    }

    public class ClanMissionRecord
    {
        public string MissionId;
        public DateTime WeekStart;
        public Dictionary<string, int> Contributions = new Dictionary<string, int>();
        public HashSet<string> Claimed = new HashSet<string>();

        public int Progress { get { return Contributions.Values.Sum(); } }
    }

    public partial class UserRecord
    {
        public int CheckInsCollected;
        public DateTime? CheckInLastDate;
        public List<string> CheckInChests = new List<string>();
        public int XmasCheckIns;
        public DateTime? XmasLastDate;
        public List<string> XmasCollected = new List<string>();
        public List<string> XmasChests = new List<string>();
        public Dictionary<string, TournamentRecord> Tournaments = new Dictionary<string, TournamentRecord>();

        /// <summary>The week the user's league score counts for: the one ending at NextLeagueReset.</summary>
        public int LeagueWeek { get { return GameState.WeekIndex(NextLeagueReset) - 1; } }

        /// <summary>league:group:week, the form the client reads the week from.</summary>
        public string SubLeague { get { return LeagueId + ":0:" + LeagueWeek; } }
    }

    public partial class GameState
    {
        static readonly DateTime FirstMonday = new DateTime(1970, 1, 5, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Scores of the weeks already closed, by week and public id.</summary>
        public readonly Dictionary<int, Dictionary<string, int>> WeeklyScores = new Dictionary<int, Dictionary<string, int>>();
        public readonly Dictionary<string, ClanMissionRecord> ClanMissions = new Dictionary<string, ClanMissionRecord>();

        /// <summary>Weeks since Monday 1970-01-05 (UTC).</summary>
        public static int WeekIndex(DateTime date)
        {
            return (int)Math.Floor((date.ToUniversalTime() - FirstMonday).TotalDays / 7);
        }

        /// <summary>A week's ranking, best score first: closed scores plus the users still in that week.</summary>
        public List<KeyValuePair<string, int>> WeeklyRanking(int week)
        {
            Dictionary<string, int> closed;
            var scores = WeeklyScores.TryGetValue(week, out closed) ? new Dictionary<string, int>(closed) : new Dictionary<string, int>();
            foreach (var user in Users.Values.Where(u => u.LeagueWeek == week && !scores.ContainsKey(u.PublicId)))
            {
                scores[user.PublicId] = user.LeagueScore;
            }
            return scores.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>Closes each week that has ended for the user: records the score, pays the ranking
        /// tier (hard currency, medal), moves one league up for a top-third place with points or down
        /// for a week without points, and starts the next week at score 0.</summary>
        void WeeklyLeagueReset(UserRecord user)
        {
            while (user.NextLeagueReset <= Now)
            {
                int week = user.LeagueWeek;
                var ranking = WeeklyRanking(week);
                int position = ranking.FindIndex(p => p.Key == user.PublicId) + 1;
                Dictionary<string, int> closed;
                if (!WeeklyScores.TryGetValue(week, out closed))
                {
                    WeeklyScores[week] = closed = new Dictionary<string, int>();
                }
                closed[user.PublicId] = user.LeagueScore;

                var leagues = Catalogue.Leagues.OrderBy(p => Catalogue.Int(p.Value, "level")).Select(p => p.Key).ToList();
                int index = Math.Max(0, leagues.FindIndex(id => string.Equals(id, user.LeagueId, StringComparison.OrdinalIgnoreCase)));
                if (user.LeagueScore > 0)
                {
                    PayWeeklyReward(user, position);
                    if (position <= Math.Max(1, ranking.Count / 3))
                    {
                        index = Math.Min(leagues.Count - 1, index + 1);
                    }
                }
                else
                {
                    index = Math.Max(0, index - 1);
                }
                user.PreviousLeague = user.LeagueId;
                user.LeagueId = leagues.Count > 0 ? leagues[index] : user.LeagueId;
                user.LeagueScore = 0;
                user.NextLeagueReset = user.NextLeagueReset.AddDays(7);
            }
        }

        void PayWeeklyReward(UserRecord user, int position)
        {
            var tiers = Catalogue.Game["tournamentRewards"] as JsonArray;
            if (tiers == null)
            {
                return;
            }
            foreach (var tier in tiers.Where(t => position >= Catalogue.Int(t, "fromPosition") && position <= Catalogue.Int(t, "toPosition")))
            {
                user.HardCurrency += Catalogue.Int(tier, "hardCurrency");
                string medal = ((string)tier["medal"])?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(medal) && !user.Medals.Contains(medal))
                {
                    user.Medals.Add(medal);
                }
            }
        }
    }
}
