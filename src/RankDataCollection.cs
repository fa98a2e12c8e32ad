/*
 * Keeps ranks sorted by score needed and finds a score's rank and its neighbours.
 */
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;

public class RankDataCollection : UniquelyIdentifiedList<RankData>
{
	public RankDataCollection(IList<RankData> list) : base(list.OrderBy(rd => rd)) {}

	public RankData GetByScore(int score)
	{
		// Null when the score is below every threshold.
		return this.LastOrDefault(rd => score >= rd.ScoreNeeded);
	}

	public RankData GetNext(RankData data)
	{
		var index = IndexOf(data);
		return index != -1 && index < Count - 1
			? this[index + 1]
			: null;
	}

	public RankData GetPrev(RankData data)
	{
		var index = IndexOf(data);
		// An index of -1 fails this test too, so unknown ranks give null.
		return index > 0
			? this[index - 1]
			: null;
	}
}
