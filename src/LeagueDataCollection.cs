/*
 * List of leagues sorted by Level at construction, with lookups by win reward and for the next
 * league.
 */
using System.Collections.Generic;
using System.Linq;

public class LeagueDataCollection : UniquelyIdentifiedList<LeagueData>
{
    #region Constructor
    /// <summary>
    /// OrderBy uses LeagueData's CompareTo, so entries are ascending by Level.
    /// </summary>
    public LeagueDataCollection (IList<LeagueData> list) : base(list.OrderBy(rd => rd)) { }

    #endregion

    #region Getters

    public LeagueData GetByScore (int rewardWin)
    {
        // Returns the last league whose RewardWin is at most the input. With thresholds 0, 100 and
        // 250, an input of 150 gives the second league; an input below every threshold gives null.
        return this.LastOrDefault(rd => rewardWin >= rd.RewardWin);
    }

    public LeagueData GetNext (LeagueData data)
    {
        int i = IndexOf(data);

        // Returns null when data is absent or is already the last league.
        if (i == -1 || i >= Count - 1) return null;

        return this[i + 1];
    }

    #endregion
}
