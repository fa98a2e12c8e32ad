/*
 * Network message carrying an optional MatchInfo. A leading boolean tells the reader whether a
 * match payload follows, so a null MatchInfo is sent and received as null.
 */
using UnityEngine.Networking;

namespace TankNetwork
{
	public class ConnectionResponse : MessageBase
	{
		public MatchInfo MatchInfo;
		
		public ConnectionResponse() {}

		public ConnectionResponse(MatchInfo matchInfo)
		{
			MatchInfo = matchInfo;
		}
		
		public override void Deserialize(NetworkReader reader)
		{
			if (reader.ReadBoolean())
			{
				MatchInfo = reader.ReadMessage<MatchInfo>();
			}
		}

		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(MatchInfo != null);
			if (MatchInfo != null)
			{
				writer.Write(MatchInfo);
			}
		}
	}
}
