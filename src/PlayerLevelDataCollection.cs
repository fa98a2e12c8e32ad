/*
 * Keeps levels sorted by battles needed and looks up the level for a battle count and its
 * neighbours.
 */
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;

public class PlayerLevelDataCollection : UniquelyIdentifiedList<PlayerLevelData>
{
	public PlayerLevelDataCollection(IList<PlayerLevelData> list) : base(list.OrderBy(rd => rd)) {}

	public PlayerLevelData GetByBattles(int battle)
	{
		// Picks the last level whose threshold is met: with thresholds 0, 5 and 12, seven battles
		// give the 5 one; below every threshold, the result is null.
		return this.LastOrDefault(rd => battle >= rd.BattlesNeeded);
	}

	public PlayerLevelData GetNext(PlayerLevelData data)
	{
		var index = IndexOf(data);
		return index != -1 && index < Count - 1
			? this[index + 1]
			: null;

	}

	public PlayerLevelData GetPrev(PlayerLevelData data)
	{
		var index = IndexOf(data);
		return index != -1 && index > 0
			? this[index - 1]
			: null;
	}
}
