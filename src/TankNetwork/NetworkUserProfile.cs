/*
 * Network message that sends a player id and a compact snapshot of a profile: ids, names, a
 * three-slot battle deck, lifetime stats, the equipped tank with its upgrade levels, and
 * cosmetics. On send, Serialize reads straight from a live User.Profile. On receive, Deserialize
 * stores only the raw ids in a ProfileFactory. The profile is built later, when the Data setter
 * supplies the game data needed to resolve those ids. Until then Profile is null on a received
 * message, and the properties that forward to it cannot be used. The Kills, Score and other
 * counters here are plain settable values and are not serialized.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;


namespace TankNetwork
{
	public class NetworkUserProfile : MessageBase
	{
		private ProfileFactory _profileFactory;

		public NetworkUserProfile()
		{
		}

		public NetworkUserProfile(short playerId, [CanBeNull] User.Profile profile)
		{
			PlayerId = playerId;
			Profile = profile;
		}
		
		public User.Profile Profile { get; private set; }
		public short PlayerId { get; private set; }

		/// <summary>
		/// Set-only hook that does nothing if a Profile already exists, for example when the
		/// message was constructed locally. Otherwise it builds the profile from the buffered ids,
		/// so Deserialize must have run first, because only Deserialize creates _profileFactory.
		/// </summary>
		[CanBeNull] public User.Profile.IData Data { set {
			if (Profile != null) { return; }
			Profile = _profileFactory.Create(value);
		} }

		public UniqueId PublicId { get { return Profile.PublicId; } }

		public string Nickname { get { return Profile.Nickname; } }

		public string ClanName { get { return Profile.ClanName; } }

		public FlagData CountryFlag { get { return Profile.CountryFlag; } }
		
		public RankData Rank { get { return Profile.Rank; } }

		public TankData.Item EquippedTank { get { return Profile.EquippedTank; } }

		public TankDecalData.Item EquippedDecal { get { return Profile.EquippedDecal; } }
		
		public TankPatternData.Item EquippedPattern { get { return Profile.EquippedPattern; } }

		/// <summary>
		/// Builds a new list on each access and maps empty deck slots to UniqueId.Empty, so its
		/// length matches the profile's deck.
		/// </summary>
		public List<UniqueId> BattleDeck {
			get
			{
				var battleDeck = new List<UniqueId>();
				foreach (var powerupCardData in Profile.BattleDeck)
				{
					battleDeck.Add(powerupCardData != null ? powerupCardData.UniqueId : UniqueId.Empty);
				}

				return battleDeck;
			}
		}

		public int Kills { get; set; }
		public int Deaths { get; set; }
		public int Score { get; set; }

		public int ShotsFired { get; set; }
		public int ShotsHit { get; set; }
		public int DistanceDriven { get; set; }
		public int DamageInflicted { get; set; }
		public bool HasFirstKill { get; set; }
		public int HitsAtEnemyRear { get; set; }


		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(PlayerId);
			// Profile must be non-null here, because the factory reads its flag, rank and equipped
			// tank without checks.
			ProfileFactory.Serialize(writer, Profile);
		}

		public override void Deserialize(NetworkReader reader)
		{
			PlayerId = reader.ReadInt16();
			// A fresh factory is created on every read, so reusing the message never mixes ids
			// from an earlier payload.
			_profileFactory = new ProfileFactory();
			_profileFactory.Deserialize(reader);
		}

		/// <summary>
		/// DeserializeStats reads nine Int32 values in exactly this order, so the two methods must
		/// change together.
		/// </summary>
		private static void SerializeStats(User.Profile.BattleStats stats, NetworkWriter writer) {
			writer.Write(stats.Battles);
			writer.Write(stats.Wins);
			writer.Write(stats.Loses);
			writer.Write(stats.Kills);
			writer.Write(stats.Deaths);
			writer.Write(stats.ShotsFired);
			writer.Write(stats.ShotsHit);
			writer.Write(stats.DistanceDriven);
			writer.Write(stats.Score);
		}

		private static User.Profile.BattleStats DeserializeStats(NetworkReader reader) {
			return new User.Profile.BattleStats {
				Battles = reader.ReadInt32(),
				Wins = reader.ReadInt32(),
				Loses = reader.ReadInt32(),
				Kills = reader.ReadInt32(),
				Deaths = reader.ReadInt32(),
				ShotsFired = reader.ReadInt32(),
				ShotsHit = reader.ReadInt32(),
				DistanceDriven = reader.ReadInt32(),
				Score = reader.ReadInt32()
			};
		}

		private class ProfileFactory
		{
			private UniqueId PublicId;
			private UniqueId CountryFlagId;
			private UniqueId RankId;
			private string NickName;
			private string ClanName;

			private User.Profile.BattleStats Stats;

			private UniqueId EquippedTankId;
			private TankUpgradeLevels EquippedTankLevels;
			
			private UniqueId EquippedDecalId;
			private UniqueId EquippedPatternId;

			private List<UniqueId> BattleDeck;

			public static void Serialize(NetworkWriter writer, User.Profile profile)
			{
				writer.Write(profile.PublicId);
				writer.Write(profile.CountryFlag.UniqueId);
				writer.Write(profile.Rank.UniqueId);
				writer.Write(profile.Nickname);
				writer.Write(profile.ClanName);

				// One id is written per deck slot, with no count prefix. The reader always takes
				// exactly three, so the deck must hold three entries to keep the fields after it
				// aligned.
				foreach (var powerupCardData in profile.BattleDeck)
				{
					writer.Write(powerupCardData != null ? powerupCardData.UniqueId : UniqueId.Empty);
				}

				SerializeStats(profile.Stats, writer);
				writer.Write(profile.EquippedTank.Data.UniqueId);
				// Each upgrade level is narrowed to a byte here, so it must fit in 0 to 255. The
				// levels are read back as bytes and stored as ints.
				writer.Write((byte)profile.EquippedTank.PartsUpgrades.Muzzle);
				writer.Write((byte)profile.EquippedTank.PartsUpgrades.Turret);
				writer.Write((byte)profile.EquippedTank.PartsUpgrades.Chassis);
				writer.Write((byte)profile.EquippedTank.PartsUpgrades.Track);
				writer.Write((byte)profile.EquippedTank.PartsUpgrades.Engine);
				// A missing decal or pattern is sent as UniqueId.Empty; Create turns a failed
				// lookup back into a null item.
				writer.Write(profile.EquippedDecal != null ? profile.EquippedDecal.Data.UniqueId : UniqueId.Empty);
				writer.Write(profile.EquippedPattern != null ? profile.EquippedPattern.Data.UniqueId : UniqueId.Empty);
			}

			public void Deserialize(NetworkReader reader) {
				PublicId = reader.ReadUniqueId();
				CountryFlagId = reader.ReadUniqueId();
				RankId = reader.ReadUniqueId();
				NickName = reader.ReadString();
				ClanName = reader.ReadString();

				// Pre-filled with three slots so the indexed assignments below work; three matches
				// the deck size the writer is expected to send.
				BattleDeck = new List<UniqueId>
				{
					UniqueId.Empty,
					UniqueId.Empty,
					UniqueId.Empty
				};
				BattleDeck[0] = reader.ReadUniqueId();
				BattleDeck[1] = reader.ReadUniqueId();
				BattleDeck[2] = reader.ReadUniqueId();
				
				Stats = DeserializeStats(reader);
				EquippedTankId = reader.ReadUniqueId();
				
				var levels = new TankUpgradeLevels();
				levels.Muzzle = reader.ReadByte();
				levels.Turret = reader.ReadByte();
				levels.Chassis = reader.ReadByte();
				levels.Track = reader.ReadByte();
				levels.Engine = reader.ReadByte();
				EquippedTankLevels = levels;

				EquippedDecalId = reader.ReadUniqueId();
				EquippedPatternId = reader.ReadUniqueId();
			}

			public User.Profile Create(User.Profile.IData data) {
				var profile = new User.Profile(data, PublicId) {
					CountryFlag = data.Flags.Get(CountryFlagId),
					Rank = data.Ranks.Get(RankId),
					Nickname = NickName,
					ClanName = ClanName,
				};

				var battleDeck = new List<PowerUpCardData>();
				foreach (UniqueId? uniqueId in BattleDeck)
				{
					battleDeck.Add(uniqueId != null ? data.PowerUpCards.Get((UniqueId) uniqueId) : null);
				}
				profile.BattleDeck = battleDeck;
				
				profile.Stats = Stats;

				// data.Tanks[0] is passed as the fallback to Get for an unresolved tank id. The
				// received upgrade levels are then applied to the newly created item.
				profile.EquippedTank = data.Tanks.Get(EquippedTankId, data.Tanks[0]).CreateItem();
				profile.EquippedTank.PartsUpgrades.Muzzle = EquippedTankLevels.Muzzle;
				profile.EquippedTank.PartsUpgrades.Turret = EquippedTankLevels.Turret;
				profile.EquippedTank.PartsUpgrades.Chassis = EquippedTankLevels.Chassis;
				profile.EquippedTank.PartsUpgrades.Track = EquippedTankLevels.Track;
				profile.EquippedTank.PartsUpgrades.Engine = EquippedTankLevels.Engine;

				var decal = data.TankDecals.Get(EquippedDecalId);
				profile.EquippedDecal = decal != null ? decal.CreateDecalItem() : null;

				var pattern = data.TankPatterns.Get(EquippedPatternId);
				profile.EquippedPattern = pattern != null ? pattern.CreatePatternItem() : null;

				return profile;
			}
			
			/// <summary>
			/// Holds the five part levels between Deserialize and Create; they are read as bytes
			/// but kept as ints.
			/// </summary>
			private struct TankUpgradeLevels
			{
				public int Muzzle;
				public int Turret;
				public int Chassis;
				public int Track;
				public int Engine;
			}
		}
	}
}
