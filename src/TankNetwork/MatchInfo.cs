/*
 * Network message identifying a match by its play-data id and battle id. Only these two UniqueIds
 * are written and read, in that order. The config is never sent, so a received instance keeps its
 * default config.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace TankNetwork
{
	public class MatchInfo : MessageBase
	{

		public class Config
		{
			public float botsUpgradesExpMax;
			public float botsUpgradesExpMin;
		}

		public UniqueId playDataId;
		public Config config;
		
		public UniqueId BattleId { get; set; }

		public MatchInfo()
		{
		}

		public MatchInfo(UniqueId playId)
		{
			this.playDataId = playId;
		}

		public override void Deserialize(NetworkReader reader)
		{
			playDataId = reader.ReadUniqueId();
			BattleId = reader.ReadUniqueId();
		}

		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(playDataId);
			writer.Write(BattleId);
		}
	}
}
