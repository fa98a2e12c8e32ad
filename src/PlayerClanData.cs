/*
 * Holds the local player's clan state. It keeps clan summaries grouped by the player's membership
 * status, plus the full record of one current clan with its members and its own ban, denial,
 * application and invite lists. All of it is public data assigned from outside through the
 * properties. GetPlayerLevel and IsMember read only the current clan: they check the owner id
 * first and then search the members list, so both depend on Clan having been set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BRIBEVEL.Modules;

public class PlayerClanData  {

	#region public data structs

	/// <summary>
	/// Short form of a clan used in the status lists below; it carries no members or owner details.
	/// </summary>
	public class PlayerClans
	{
		public UniqueId publicId;
		public string name;
		public UniqueId minimumRank;
		public UniqueId pattern;
		public UniqueId background;
		public long score;
		public int membershipCount;
	}

	/// <summary>
	/// Full record of one clan, with owner details held in their own fields alongside the members
	/// list.
	/// </summary>
	public class PlayerClan
	{
		public UniqueId publicId;
		public string name;
		public string description;
		public UniqueId pattern;
		public UniqueId background;
		public long score;
		public UniqueId minimumRank;
		public int membershipCount;

		public int clanType;

		public UniqueId ownerPublicID;
		public string ownerName;
		public UniqueId ownerCountryFlagId;
		public UniqueId ownerRankId;
		public int ownerTotalScore;
		public int ownerLeagueScore;
		public UniqueId ownerLeagueId;
		public string ownerSubLeague;
		public int ownerMissionContribution;
		public UniqueId ownerClanIdContributingTo;
		public DateTime ownerLastClanMissionContributionDate;

		public List<Member> members;

		public int levelInClan;

		public bool participatingInClanWar = false;
		public bool isClanWarBattleDay = false;
		public bool isClanWarDefinitionDay = false;

		/// <summary>
		/// Its PublicId and Name properties only read back the public fields below.
		/// </summary>
		public class Member : Mentionable
		{
			public int level;

			public UniqueId publicId;
			public string name;
			public UniqueId countryFlagId;
			public UniqueId rankId;
			public int totalScore;
			public int leagueScore;
			public UniqueId leagueId;
			public string subLeague;
			public int missionContribution;
			public UniqueId clanIdContributingTo;
			public DateTime lastClanMissionContributionDate;

			public UniqueId PublicId
			{
				get{ return publicId;}
			}

			public string Name
			{
				get{ return name;}
			}

		}

		public List<MembershipsMember> banned;
		public List<MembershipsMember> denied;
		public List<MembershipsMember> pendingApplications;
		public List<MembershipsMember> pendingInvites;

		/// <summary>
		/// Entry in the ban, denial, application and invite lists, carrying only an id and a name.
		/// </summary>
		public class MembershipsMember
		{
			public UniqueId publicId;
			public string name;
		}
	}

	#endregion

	private List<PlayerClans> _approved;
	private List<PlayerClans> _denied;
	private List<PlayerClans> _banned;
	private List<PlayerClans> _pendingApplications;
	private List<PlayerClans> _pendingInvites;

	public List<PlayerClans> Approved { get { return _approved; } set { _approved = value; } }
	public List<PlayerClans> Denied { get { return _denied; } set { _denied = value; } }
	public List<PlayerClans> Banned { get { return _banned; } set { _banned = value; } }
	public List<PlayerClans> PendingApplications { get { return _pendingApplications; } set { _pendingApplications = value; } }
	public List<PlayerClans> PendingInvites { get { return _pendingInvites; } set { _pendingInvites = value; } }
	
	/// <summary>
	/// Reads Count directly, so PendingInvites must be assigned before this is used.
	/// </summary>
	public bool HasPendingInvites { get { return PendingInvites.Count >0; } }

	private PlayerClan _playerClan;

	public PlayerClan Clan { get { return _playerClan; } set { _playerClan = value; } }

	public int GetPlayerLevel(UniqueId publicId)
	{
		if (_playerClan != null)
		{
			// The owner is answered from ownerPublicID alone and always gets 5, whatever the
			// members list holds.
			if(publicId == _playerClan.ownerPublicID)
			{
				return 5;
			}
			else if(_playerClan.members != null)
			{
				var member = _playerClan.members.Find(x=>x.publicId==publicId);
				if(member != null)
				{
					return member.level;
				}
			}
		}
		
		// Reached with no clan, no members list or no matching member; for example, an unknown id
		// yields 1.
		return 1;
	}

	public bool IsMember(UniqueId publicId)
	{
		if (_playerClan != null)
		{
			if(publicId == _playerClan.ownerPublicID)
			{
				return true;
			}
			else if(_playerClan.members != null)
			{
				var member = _playerClan.members.Find(x=>x.publicId==publicId);
				if(member != null)
				{
					return true;
				}
			}
		}
	
		return false;
	}
}
