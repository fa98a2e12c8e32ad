/*
 * Data holder for a player-joined reply: authorization flag, team, profile, plus map and mode ids
 * and a min/max range for bot upgrade experience.
 */
using TankNetwork;

namespace HandlerResponses
{
	public class PlayerJoinedResponse
	{
		public bool isAuthorized;
		public GameTeam team;
		public UserProfile user;
		public Info info;

		public class Info
		{
			public UniqueId mapId;
			public UniqueId modeId;
			public Config config;
		}

		public class Config
		{
			public float botsUpgradesExpMax;
			public float botsUpgradesExpMin;
		}
	}
}
