/*
 * Data holder for clan war day flags and the optional next war start date.
 */
using System;

namespace HandlerResponses
{
	public class ClanWarDate
	{
		public bool isWarBattleDay;
		public bool isWarDefinitionDay;
		public DateTime? nextClanWarStartingDate;
	}
}
