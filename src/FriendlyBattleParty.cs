/*
 * Data shapes for a friendly-battle party and its members, filled by deserializing the "action"
 * field of a received JSON object into a Party.
 */
using System.Collections.Generic;
using SimpleJson;

public class FriendlyBattleParty
{
	public class Parties
	{
		public List<Party> parties;
	}

	public class Party
	{
		public class Member
		{
			public UniqueId publicId;
			public string name;
			public UniqueId countryFlagId;
			public UniqueId rankId;
			public UniqueId levelId;
			public bool ready;
			public bool isAllMapsUnlocked;
			public List<UniqueId?> battleDeck;
		}

		public UniqueId party;
		public UniqueId modeId;
		/// <summary>
		/// Nullable, so the payload may leave the map unset.
		/// </summary>
		public UniqueId? mapId;
		public List<Member> members;
	}
	
	public static Party DeserializeParty(JsonObject json)
	{
		var action = json["action"];
		var res = action.DeserializeObject<Party>();
		return res;
	}
}
