/*
 * Turns a flat set of server profile fields into a User.Profile, or a User.LocalProfile for the
 * player's own account, by resolving the stored ids against the catalog lookups in the supplied
 * IData. Create runs Deserialize, which fills the fields both profile kinds share. CreateLocal
 * runs Deserialize and then DeserializeLocal, in that order, because the local step reuses the
 * equipped tank, decal and pattern items that Deserialize set. DeserializeLocal then fills
 * currencies, tutorial flags, coupons, inventory and store orders. It ends by starting the
 * inventory monitor and calling Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using User;
using static ExtensionMethods;
using static Store;
using Ads;

namespace HandlerResponses
{
	/// <summary>
	/// Holds ids, counts and dates as they arrive, with nothing resolved. Catalog objects exist
	/// only on the profile built by Create or CreateLocal.
	/// </summary>
	public class UserProfile
	{
		/// <summary>
		/// Five upgrade levels for one tank. They are copied into the tank item's PartsUpgrades for
		/// the equipped tank in Deserialize and for every other owned tank in DeserializeLocal.
		/// </summary>
		public class PartsLevels
		{
			public int track;
			public int engine;
			public int muzzle;
			public int turret;
			public int chassis;
		}

		/// <summary>
		/// One owned tank. Both deserialize paths read partsLevels whenever an entry's tankId
		/// matches a tank, so a matched entry needs it set.
		/// </summary>
		public class Tank
		{
			public UniqueId tankId;
			public PartsLevels partsLevels;
		}

		/// <summary>
		/// One owned decal. DeserializeLocal reads expiresAtNoVip.Value and boughtTime.Value, which
		/// throws InvalidOperationException when either is null, so CreateLocal expects both to be
		/// set.
		/// </summary>
		public class Decal
		{
			public UniqueId decalId;
			public DateTime expiresAt;
			public DateTime? expiresAtNoVip;
			public DateTime? boughtTime;
		}

		/// <summary>
		/// Same shape and same Value reads as Decal, applied to patterns.
		/// </summary>
		public class Pattern
		{
			public UniqueId patternId;
			public DateTime expiresAt;
			public DateTime? expiresAtNoVip;
			public DateTime? boughtTime;
		}

		/// <summary>
		/// Ad cycle values copied onto the profile's placement state whose id matches this entry's
		/// key in adsStates.
		/// </summary>
		public class AdState
		{
			public DateTime? cycleStartDate;
			public int cycleCount;
		}

		public UniqueId id;
		public string name;
		public UniqueId countryFlagId;
		public UniqueId publicId;
		public UniqueId rankId;
		public UniqueId levelId;
		public UniqueId leagueId;
		public UniqueId previousLeague;
		/// <summary>
		/// Resolved through App.Medals; ids with no matching medal are dropped.
		/// </summary>
		public List<UniqueId> medals;
		public int availableNicknameChanges;
		public string subLeague;
		/// <summary>
		/// Parsed with Int32.TryParse, so null or non-numeric text gives a league score of 0.
		/// </summary>
		public string leagueScore;
		/// <summary>
		/// DeserializeLocal reads nextLeagueReset.Value, so CreateLocal needs it set.
		/// </summary>
		public DateTime? nextLeagueReset;
		public UniqueId activeTankId;
		public UniqueId activePatternId;
		public UniqueId activeDecalId;
		public int totalBattles;
		public int totalWins;
		public int totalLoses;
		public int totalKills;
		public int totalDeaths;
		public int totalScore;
		public int shotsFired;
		public int shotsOnTarget;
		public int distanceDriven;
		public bool facebookSync;
		public bool gamecenterSync;
		public bool googleplaySync;
		public DateTime? bannedUntil;
		public DateTime? bannedFromChatUntil;
		public UniqueId powerUpCardSlot1;
		public UniqueId powerUpCardSlot2;
		public UniqueId powerUpCardSlot3;
		public ClanWar clanWar;
		public ClanWarDate clanWarDate;
		public int vipPoints;
		public DateTime? lastLoginDate;
		public DateTime? lastVipLoginDate;
		public UniqueId activeCouponId;
		public DateTime? activeCouponExpiringDate;
		public List<UniqueId> pendingCouponsIds;
		public UniqueId activeVipHcRewardId;
		public DateTime? activeVipHcRewardExpiringDate;
		public List<UniqueId> pendingVipHcRewardsIds;
		public List<Tank> tanks;
		public List<Decal> decals;
		public List<Pattern> patterns;
		public UniqueId clanId;
		public string clanName;
		public UniqueId clanIdContributingTo;
		public DateTime lastClanMissionContributionDate;
		public Clan clans;
		public int softCurrency;
		public int hardCurrency;
		public int energy;
		public DateTime? vipEndingDate;
		public DateTime? vipInitialDate;
		public DateTime? freeEnergyEndingDate;
		public bool finishedTutorial;
		public bool finishedCustomsTutorial;
		public bool finishedTanksTutorial;
		public bool finishedBattleTutorial;
		public bool finishedEditUserTutorial;
		public bool finishedLegionTutorial;
		public bool finishedLeagueTutorial;
		public bool finishedPowerUpsTutorial;
		public bool finishedChestsTutorial;
		public int? lastLevelClanTutorialFinished;
		public bool viewedPurchaseReward;
		public DateTime? nextEnergy;
		public bool paying;
		public List<Order> pendingOrders;
		/// <summary>
		/// Keyed by ad placement id; keys the profile has no placement state for are skipped.
		/// </summary>
		public Dictionary<UniqueId, AdState> adsStates;
		public List<ChestSlot> chestSlots;
		public int numberReceivedChests;
		/// <summary>
		/// Nullable entries keep deck positions: a null slot, or an id with no matching card,
		/// becomes a null entry at the same index.
		/// </summary>
		public List<UniqueId?> battleDeck;
		/// <summary>
		/// Card id to owned count. Only counts above 0 are added to the local inventory, with that
		/// quantity.
		/// </summary>
		public Dictionary<UniqueId, int> cardCollection;
		/// <summary>
		/// Turned into RemoteOfferData before pending orders are read, so that "pack" orders not
		/// found among the packs can resolve here.
		/// </summary>
		public Dictionary<UniqueId, RemoteOffer> ordersRemoteOffers;
		public Dictionary<UniqueId, RemoteOfferState> remoteOffers;

		/// <summary>
		/// Sync battle state inside a clan war. Only the lobby is read in the shown code, through
		/// IsInBattleLobby and PlayersInLobby.
		/// </summary>
		public class ClanWarSyncBattleState
		{
			public List<SyncBattleJoinState> joinStates;
			public SyncBattleLobby lobby;
			public string results;
		}

		public class SyncBattleJoinState
		{
			public UniqueId clanId;
			public bool ready;
		}

		public class SyncBattleLobbyMember
		{
			public UniqueId publicId;
			public UniqueId clanId;
		}

		public class SyncBattleLobby
		{
			public List<SyncBattleLobbyMember> players;
		}

		/// <summary>
		/// Clan war standing of the player's clan against the opponent. The computed properties add
		/// the sync battle bonus on top of the raw scores.
		/// </summary>
		public class ClanWar
		{
			public UniqueId clanId;
			public string clanName;
			public long clanMedals;
			public long clanScore;
			public UniqueId opponentId;
			public string opponentName;
			public long opponentMedals;
			public long opponentScore;
			public DateTime? endDate;
			public UniqueId clanBadgeBg;
			public UniqueId clanBadgePattern;
			public UniqueId opponentBadgeBg;
			public UniqueId opponentBadgePattern;
			public UniqueId clanCountryFlagId;
			public UniqueId opponentCountryFlagId;
			public bool valid;
			public UniqueId? chatId;
			public ClanWarSyncBattleState syncBattle;
			public long clanSyncBattleWins;
			public long opponentSyncBattleWins;

			/// <summary>
			/// Sum of the sync battle wins of both sides.
			/// </summary>
			public long ClanBattleCount { get { return clanSyncBattleWins + opponentSyncBattleWins; } }
			/// <summary>
			/// Each win adds winBonusPercentage percent to the multiplier. Dividing by 100.0f keeps
			/// the fraction from being cut off by integer division. For example, 5 percent and 3
			/// wins give 1 + 15 / 100 = 1.15.
			/// </summary>
			public float ClanSyncWarBonus { get { return 1 + (App.SyncBattleConfig.winBonusPercentage * clanSyncBattleWins) / 100.0f; } }
			/// <summary>
			/// Convert.ToInt64 rounds the float to the nearest integer. A clanScore of 1000 with a
			/// 1.15 bonus gives 1150.
			/// </summary>
			public long ClanModifiedScore { get { return Convert.ToInt64(clanScore * ClanSyncWarBonus); } }
			/// <summary>
			/// Same formula as ClanSyncWarBonus, using the opponent's sync battle wins.
			/// </summary>
			public float OpponentSyncWarBonus { get { return 1 + (App.SyncBattleConfig.winBonusPercentage * opponentSyncBattleWins) / 100.0f; } }
			public long OpponentModifiedScore { get { return Convert.ToInt64(opponentScore * OpponentSyncWarBonus); } }
			/// <summary>
			/// True only when a sync battle and its lobby both exist and the lobby's players
			/// include the current user's public id, read from App.UserProfile.
			/// </summary>
			public bool IsInBattleLobby 
			{
				get { return syncBattle != null && syncBattle.lobby != null && syncBattle.lobby.players.Any(x => x.publicId == App.UserProfile.PublicId); } 
			}
			/// <summary>
			/// Dereferences syncBattle and lobby with no null check, so it is only valid when both
			/// exist, which IsInBattleLobby checks.
			/// </summary>
			public int PlayersInLobby { get { return syncBattle.lobby.players.Count; } }
		}

		/// <summary>
		/// A pending store order. itemType picks the branch in DeserializeLocal: "tank", "upgrade",
		/// "decal", "pattern" or "pack". Any other value is skipped.
		/// </summary>
		public class Order
		{
			public UniqueId id;
			public UniqueId itemId;
			public string itemType;
			public bool claimed;
			public DateTime? claimedAt;
			public DateTime deliverTime;
			public DateTime deliverTimeNoVip;
			public DateTime timestamp;
		}

		/// <summary>
		/// The player's clan relations in five lists. Deserialize converts each non-null list into
		/// the matching PlayerClanData list.
		/// </summary>
		public class Clan
		{
			public class ClanInfo
			{
				public UniqueId clanId;
				public string name;
				public Metadata metadata;
				public int level;
				public bool allowApplication;
				public bool autoJoin;
				public int membershipCount;
			}

			public class Metadata
			{
				public Icon icon;
				public UniqueId minimumRank;
				public long score;
			}

			public class Icon
			{
				public UniqueId pattern;
				public UniqueId background;
			}

			public List<ClanInfo> approved;
			public List<ClanInfo> denied;
			public List<ClanInfo> banned;
			public List<ClanInfo> pendingApplications;
			public List<ClanInfo> pendingInvites;
		}

		/// <summary>
		/// Passed as a whole list to UserChestSlots.InitializeChestSlots.
		/// </summary>
		public class ChestSlot
		{
			public UniqueId itemId;
			public string rarity;
			public DateTime? timeOpened;
			public DateTime? deliverTime;
			public DateTime? deliverTimeNoVip;
		}

		/// <summary>
		/// Purchase count for one remote offer. It overwrites the profile's PurchaseCounts entry
		/// for the same key.
		/// </summary>
		public class RemoteOfferState
		{
			public int count;
		}

		/// <summary>
		/// The profile is constructed with publicId and then filled by Deserialize. Local-only
		/// fields stay unset.
		/// </summary>
		public User.Profile Create(User.Profile.IData data)
		{
			var profile = new User.Profile(data, publicId);
			Deserialize(profile, data);
			return profile;
		}

		/// <summary>
		/// Catalog lookups here fall back to the entry at index 0, so an unknown flag, rank, level
		/// or league id still yields a value. Each of those catalogs therefore needs a first
		/// element.
		/// </summary>
		private void Deserialize(User.Profile profile, User.Profile.IData data) 
		{
			profile.CountryFlag = data.Flags.Get(countryFlagId, data.Flags [0]);

			profile.Nickname = name;
			profile.Rank = data.Ranks.Get(rankId, data.Ranks [0]);
			profile.PlayerLevel = data.PlayerLevels.Get(levelId, data.PlayerLevels [0]);
			profile.League = data.Leagues.Get(leagueId, data.Leagues[0]);
			profile.PreviousLeague = data.Leagues.Get(previousLeague, data.Leagues[0]);
			profile.SubLeague = subLeague;
			profile.Medals = new List<MedalData>();
			if (medals != null)
			{
				foreach (var medal in medals)
				{
					var medalAux = App.Medals.Find(x => x.UniqueId == medal);
					if (medalAux != null)
					{
						profile.Medals.Add(medalAux);
					}
				}
			}

			// BattleDeck is assigned only when the server sent a deck. Otherwise the profile keeps
			// whatever the constructor gave it.
			var battleDeck = new List<PowerUpCardData>();

			if (this.battleDeck != null)
			{
				foreach (var item in this.battleDeck)
				{
					battleDeck.Add(item.HasValue ? data.PowerUpCards.Get(item.Value, null) : null);
				}
				profile.BattleDeck = battleDeck;
			}
				
			// TryParse leaves 0 in the result on failure, so a bad string never throws.
			int leagueScoreRes = 0;
			Int32.TryParse (leagueScore, out leagueScoreRes);
			profile.LeagueScore = leagueScoreRes;
			profile.Stats = new User.Profile.BattleStats
			{
				Battles = totalBattles,
				Deaths = totalDeaths,
				Kills = totalKills,
				Loses = totalLoses,
				Wins = totalWins,
				ShotsFired = shotsFired,
				ShotsHit = shotsOnTarget,
				DistanceDriven = distanceDriven,
				Score = totalScore,
			};

			// If the active tank id does not resolve, no tank, decal or pattern is equipped,
			// because the decal and pattern lookups happen only inside this block.
			var equippedTankData = data.Tanks.Get(activeTankId);

			if (equippedTankData != null)
			{
				var tankItem = equippedTankData.CreateItem();

				// Part levels come from the owned tanks entry with the same id. Without one, the
				// tank keeps the levels CreateItem gives it.
				if (tanks != null)
				{
					var tank = tanks.FirstOrDefault(t => t.tankId == equippedTankData.UniqueId);
					if (tank != null)
					{
						tankItem.PartsUpgrades.Muzzle = tank.partsLevels.muzzle;
						tankItem.PartsUpgrades.Turret = tank.partsLevels.turret;
						tankItem.PartsUpgrades.Chassis = tank.partsLevels.chassis;
						tankItem.PartsUpgrades.Track = tank.partsLevels.track;
						tankItem.PartsUpgrades.Engine = tank.partsLevels.engine;
					}
				}
				profile.EquippedTank = tankItem;

				// An unknown decal or pattern id leaves that slot null rather than falling back.
				var decalData = data.TankDecals.Get(activeDecalId);
				profile.EquippedDecal = decalData != null ? decalData.CreateDecalItem() : null;

				var patternData = data.TankPatterns.Get(activePatternId);
				profile.EquippedPattern = patternData != null ? patternData.CreatePatternItem() : null;
			}

			profile.ClanId = clanId;
			profile.ClanName = clanName;
			// Each list below is rebuilt from scratch and deduplicated by clanId, keeping the
			// first entry seen.
			if (clans != null)
			{
				profile.PlayerClan = new PlayerClanData ();
				if (clans.approved != null)
				{
					profile.PlayerClan.Approved = new List<PlayerClanData.PlayerClans> ();
					foreach (var approved in clans.approved)
					{
						// A linear Find per entry, so deduplication is quadratic in the list size.
						if(profile.PlayerClan.Approved.Find(x=>x.publicId == approved.clanId) != null)
						{
							continue;
						}
						var aux = new PlayerClanData.PlayerClans ();
						// Approved entries without metadata still get listed, with only the id and
						// name set.
						if (approved.metadata != null) 
						{
							// Clan is replaced for every approved entry that has metadata, so the
							// last such entry becomes the player's clan. The chained assignments
							// fill the shown clan and the list entry with the same values.
							profile.PlayerClan.Clan = new PlayerClanData.PlayerClan ();
							profile.PlayerClan.Clan.background = aux.background = approved.metadata.icon.background;
							profile.PlayerClan.Clan.pattern = aux.pattern = approved.metadata.icon.pattern;
							profile.PlayerClan.Clan.membershipCount = aux.membershipCount = approved.membershipCount;
							profile.PlayerClan.Clan.minimumRank = aux.minimumRank = approved.metadata.minimumRank;
							profile.PlayerClan.Clan.score = aux.score = approved.metadata.score;
							profile.PlayerClan.Clan.name = approved.name;
							profile.PlayerClan.Clan.publicId = approved.clanId;
							profile.PlayerClan.Clan.levelInClan = approved.level;
						}
						aux.publicId = approved.clanId;
						aux.name = approved.name;
						profile.PlayerClan.Approved.Add(aux);
					}
				}
				if (clans.banned != null)
				{
					profile.PlayerClan.Banned = new List<PlayerClanData.PlayerClans> ();
					foreach (var banned in clans.banned)
					{
						if(profile.PlayerClan.Banned.Find(x=>x.publicId == banned.clanId) != null)
						{
							continue;
						}
						var aux = new PlayerClanData.PlayerClans ();
						aux.publicId = banned.clanId;
						aux.name = banned.name;
						profile.PlayerClan.Banned.Add(aux);
					}
				}
				if (clans.denied != null)
				{
					profile.PlayerClan.Denied = new List<PlayerClanData.PlayerClans> ();
					foreach (var denied in clans.denied)
					{
						if(profile.PlayerClan.Denied.Find(x=>x.publicId == denied.clanId) != null)
						{
							continue;
						}
						var aux = new PlayerClanData.PlayerClans ();
						aux.publicId = denied.clanId;
						aux.name = denied.name;
						profile.PlayerClan.Denied.Add(aux);
					}
				}
				if (clans.pendingApplications != null)
				{
					profile.PlayerClan.PendingApplications = new List<PlayerClanData.PlayerClans> ();
					foreach (var pendingApplications in clans.pendingApplications)
					{
						if(profile.PlayerClan.PendingApplications.Find(x=>x.publicId == pendingApplications.clanId) != null)
						{
							continue;
						}
						var aux = new PlayerClanData.PlayerClans ();
						// Unlike the approved list, these entries read metadata and its icon with
						// no null check, so pending applications need them set.
						aux.background = pendingApplications.metadata.icon.background;
						aux.pattern = pendingApplications.metadata.icon.pattern;
						aux.publicId = pendingApplications.clanId;
						aux.name = pendingApplications.name;
						aux.membershipCount = pendingApplications.membershipCount;
						aux.minimumRank = pendingApplications.metadata.minimumRank;
						aux.score = pendingApplications.metadata.score;
						profile.PlayerClan.PendingApplications.Add(aux);
					}
				}
				if (clans.pendingInvites != null)
				{
					profile.PlayerClan.PendingInvites = new List<PlayerClanData.PlayerClans> ();
					foreach (var pendingInvites in clans.pendingInvites)
					{
						if(profile.PlayerClan.PendingInvites.Find(x=>x.publicId == pendingInvites.clanId) != null)
						{
							continue;
						}
						var aux = new PlayerClanData.PlayerClans ();
						// Same requirement as pending applications: metadata and icon must be set.
						aux.background = pendingInvites.metadata.icon.background;
						aux.pattern = pendingInvites.metadata.icon.pattern;
						aux.publicId = pendingInvites.clanId;
						aux.name = pendingInvites.name;
						aux.membershipCount = pendingInvites.membershipCount;
						aux.minimumRank = pendingInvites.metadata.minimumRank;
						aux.score = pendingInvites.metadata.score;
						profile.PlayerClan.PendingInvites.Add(aux);
					}
				}
			}
		}

		/// <summary>
		/// The constructor takes the ids and clan contribution fields. Deserialize must run before
		/// DeserializeLocal, because the local step compares owned items against the equipped items
		/// it creates.
		/// </summary>
		public User.LocalProfile CreateLocal(User.LocalProfile.IData data)
		{
			var profile = new User.LocalProfile(data, id, publicId, clanIdContributingTo, lastClanMissionContributionDate);
			Deserialize(profile, data);
			DeserializeLocal(profile, data);
			return profile;
		}

		/// <summary>
		/// Reads cardCollection, tanks, decals, patterns and pendingOrders with no null check, so
		/// each must be present. Tanks go into the inventory before orders are read, because
		/// "upgrade" orders search the inventory for tanks.
		/// </summary>
		private void DeserializeLocal(User.LocalProfile profile, User.LocalProfile.IData data)
		{
			profile.SoftCurrency = softCurrency;
			profile.HardCurrency = hardCurrency;

			profile.Paying = paying;

			profile.Energy = energy;
			profile.TutorialFinished = finishedTutorial;
			profile.CustomsTutorialFinished = finishedCustomsTutorial;
			profile.TanksTutorialFinished = finishedTanksTutorial;
			profile.BattleTutorialFinished = finishedBattleTutorial;
			profile.LegionTutorialFinished = finishedLegionTutorial;
			profile.EditUserTutorialFinished = finishedEditUserTutorial;
			profile.LeagueTutorialFinished = finishedLeagueTutorial;
			profile.PowerUpsTutorialFinished = finishedPowerUpsTutorial;
			profile.ChestsTutorialFinished = finishedChestsTutorial;
			// Missing values become defaults: 0 for the clan tutorial level and DateTime.MinValue
			// for the absent dates below.
			profile.LastLevelClanTutorialFinished = lastLevelClanTutorialFinished.HasValue ? lastLevelClanTutorialFinished.Value : 0;
			profile.ViewPurchaseRewardFinished = viewedPurchaseReward;
			// With no stored time, the next energy is due at data.UtcNow.
			profile.NextEnergyTime = nextEnergy.HasValue ? nextEnergy.Value : data.UtcNow;
			profile.NextLeagueReset = nextLeagueReset.Value;
			profile.VipEndingDate = vipEndingDate.HasValue ? vipEndingDate.Value : DateTime.MinValue;
			profile.VipInitialDate = vipInitialDate.HasValue ? vipInitialDate.Value : DateTime.MinValue;
			profile.VipPoints = vipPoints;
			// The level is derived from the points through the catalog, not stored.
			profile.VipLevel = data.VipLevels.GetByVipPoints(vipPoints);
			profile.LastLoginDate = lastLoginDate.HasValue ? lastLoginDate.Value : DateTime.MinValue;
			profile.LastVipLoginDate = lastVipLoginDate.HasValue ? lastVipLoginDate.Value : DateTime.MinValue;
			profile.FreeEnergyEndingDate = freeEnergyEndingDate.HasValue ? freeEnergyEndingDate.Value : DateTime.MinValue;
			profile.AvaiableNicknameChanges = availableNicknameChanges;
			// True if any one of the three platform links is set.
			profile.AccountSynced = facebookSync || gamecenterSync || googleplaySync;
			profile.BannedUntil = bannedUntil;
			profile.BannedFromChatUntil = bannedFromChatUntil;
			profile.ChestsReceived = numberReceivedChests;

			// Each positive count becomes one Inventory.Add call with that quantity. An id the
			// catalog lacks makes Get return no item to call CreateItem on.
			foreach(var cardId in cardCollection.Keys)
			{
				if(cardCollection[cardId] > 0)
					profile.Inventory.Add(data.PowerUpCards.Get(cardId).CreateItem(), cardCollection[cardId]);
			}

			// Chest slots are rebuilt every time from the server list.
			profile.ChestSlots = new UserChestSlots ();
            profile.ChestSlots.InitializeChestSlots (chestSlots);


			if (adsStates != null) 
			{
				foreach (var cycle in adsStates) 
				{
					var state = profile.GetAdsPlacementStateByUniqueId (cycle.Key);
					if (state == null) 
					{
						continue;
					}

					state.CycleStartDate = cycle.Value.cycleStartDate;
					state.CycleCount = cycle.Value.cycleCount;
				}
			}

			// The coupon is set only when the id resolves. A missing expiry becomes
			// DateTime.MinValue.
			if (data.IapDiscountCoupons.Get (activeCouponId) != null) 
			{
				profile.DiscountCoupon = data.IapDiscountCoupons.Get (activeCouponId).CreateItem ();
				profile.DiscountCoupon.ExpireTime = activeCouponExpiringDate.HasValue ? activeCouponExpiringDate.Value : DateTime.MinValue;
			}

			// The queue is created even when no ids were sent. Ids are enqueued in list order, and
			// unknown ids are skipped.
			profile.PendingDiscountCoupons = new ExpirableCouponQueue ();

			if (pendingCouponsIds != null) 
			{
				foreach (var pendingCouponId in pendingCouponsIds) 
				{
					var iapPackCouponData = data.IapDiscountCoupons.Get (pendingCouponId);
					if (iapPackCouponData != null) 
					{
						IExpirableCoupon item = iapPackCouponData.CreateItem ();
						profile.PendingDiscountCoupons.Enqueue (item);
					}
				}
			}

			// Same pattern as the discount coupon, using the HC reward coupon catalog.
			if (data.HcRewardCoupons.Get (activeVipHcRewardId) != null) 
			{
				profile.HcRewardCoupon = data.HcRewardCoupons.Get (activeVipHcRewardId).CreateItem ();
				profile.HcRewardCoupon.ExpireTime = activeVipHcRewardExpiringDate.HasValue ? activeVipHcRewardExpiringDate.Value : DateTime.MinValue;
			}

			profile.PendingHcRewardCoupons = new ExpirableCouponQueue ();

			if (pendingVipHcRewardsIds != null) 
			{
				foreach (var pendingVipHcReward in pendingVipHcRewardsIds) 
				{
					var hcRewardCouponData = data.HcRewardCoupons.Get (pendingVipHcReward);
					if (hcRewardCouponData != null) 
					{
						IExpirableCoupon item = hcRewardCouponData.CreateItem ();
						profile.PendingHcRewardCoupons.Enqueue (item);
					}
				}
			}

			// The server count replaces any count already stored for that offer key.
			if (remoteOffers != null)
			{
				foreach (var remoteOffer in remoteOffers)
				{
					var count = 0;
					profile.PurchaseCounts.TryGetValue (remoteOffer.Key, out count);
					profile.PurchaseCounts[remoteOffer.Key] = remoteOffer.Value.count;
				}
			}

			// The equipped tank is added as the same object Deserialize created, so EquippedTank
			// and the inventory share one instance. Other tanks get new items with their part
			// levels, and unknown ids are dropped.
			foreach (var tank in tanks)
			{
				if (profile.EquippedTank != null && tank.tankId == profile.EquippedTank.Data.UniqueId) 
				{
					profile.Inventory.Add(profile.EquippedTank);
				}
				else 
				{
					var tankData = data.Tanks.Get(tank.tankId);
					if (tankData != null) 
					{
						var tankItem = tankData.CreateItem();
						tankItem.PartsUpgrades.Muzzle = tank.partsLevels.muzzle;
						tankItem.PartsUpgrades.Turret = tank.partsLevels.turret;
						tankItem.PartsUpgrades.Chassis = tank.partsLevels.chassis;
						tankItem.PartsUpgrades.Track = tank.partsLevels.track;
						tankItem.PartsUpgrades.Engine = tank.partsLevels.engine;

						profile.Inventory.Add(tankItem);
					}
				}
			}

			foreach (var decal in decals)
			{
				// The equipped decal takes its expiry and bought times from its entry before it is
				// added, again as the shared instance.
				if (profile.EquippedDecal != null && decal.decalId == profile.EquippedDecal.Data.UniqueId)
				{
					profile.EquippedDecal.ExpireTime = decal.expiresAt;
					profile.EquippedDecal.ExpireTimeNoVip = decal.expiresAtNoVip.Value;
					profile.EquippedDecal.BoughtTime = decal.boughtTime.Value;
					profile.Inventory.Add(profile.EquippedDecal);
				}
				else 
				{
					var decalData = data.TankDecals.Get (decal.decalId);
					if (decalData != null) 
					{
						var decalItem = decalData.CreateItem ();
						decalItem.ExpireTime = decal.expiresAt;
						decalItem.ExpireTimeNoVip = decal.expiresAtNoVip.Value;
						decalItem.BoughtTime = decal.boughtTime.Value;
						profile.Inventory.Add (decalItem);
					}
				}
			}

			// Same handling as decals: the equipped pattern is reused, others are created, and
			// unknown ids are dropped.
			foreach (var pattern in patterns)
			{
				if (profile.EquippedPattern != null && pattern.patternId == profile.EquippedPattern.Data.UniqueId)
				{
					profile.EquippedPattern.ExpireTime = pattern.expiresAt;
					profile.EquippedPattern.ExpireTimeNoVip = pattern.expiresAtNoVip.Value;
					profile.EquippedPattern.BoughtTime = pattern.boughtTime.Value;
					profile.Inventory.Add(profile.EquippedPattern);
				}
				else 
				{
					var patternData = data.TankPatterns.Get(pattern.patternId);
					if (patternData != null)
					{
						var patternItem = patternData.CreateItem();
						patternItem.ExpireTime = pattern.expiresAt;
						patternItem.ExpireTimeNoVip = pattern.expiresAtNoVip.Value;
						patternItem.BoughtTime = pattern.boughtTime.Value;
						profile.Inventory.Add(patternItem);
					}
				}
			}

			// Each offer is created with its key, the IAP id map, catalog lookup delegates and the
			// normal-player energy cap. With no offers, an empty map is used so later lookups
			// simply miss.
			var remoteOffersData = ordersRemoteOffers != null
				? ordersRemoteOffers.ToDictionary(p => p.Key, p => p.Value.Create(p.Key, data.IapIdMap, data.Tanks.Get, data.TankDecals.Get, data.TankPatterns.Get, data.Chests.Get, data.MaxEnergyNormalPlayer))
				: new Dictionary<UniqueId, RemoteOfferData>();

			// Each matched order keeps the server's id as its UniqueId. Items that don't resolve
			// produce no order.
			foreach (var jsonOrder in pendingOrders)
			{
				switch (jsonOrder.itemType)
				{
					case "tank":
						var tankData = data.Tanks.Get(jsonOrder.itemId);
						if (tankData != null)
						{
							var order = new Store.Order(tankData.CreateItem(), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
							order.UniqueId = jsonOrder.id;
							profile.Orders.Add(order);
						}
						break;

					case "upgrade":
						// Uses the first inventory tank that holds this part upgrade id. This
						// works only because the owned tanks were added above.
						var tankWithPart = profile.Inventory.OfType<TankData.Item>().FirstOrDefault(t => t.ContainsPartUpgrade(jsonOrder.itemId));
						if (tankWithPart != null)
						{
							var order = new Store.Order(tankWithPart.GetBuyablePartUpgrade(jsonOrder.itemId), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
							order.UniqueId = jsonOrder.id;
							profile.Orders.Add(order);
						}
						break;

					case "decal":
						var decalData = data.TankDecals.Get(jsonOrder.itemId);
						if (decalData != null)
						{
							var order = new Store.Order(decalData.CreateItem(), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
							order.UniqueId = jsonOrder.id;
							profile.Orders.Add(order);
						}
						break;

					case "pattern":
						var patternData = data.TankPatterns.Get(jsonOrder.itemId);
						if (patternData != null)
						{
							var order = new Store.Order(patternData.CreateItem(), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
							order.UniqueId = jsonOrder.id;
							profile.Orders.Add(order);
						}
						break;
					// Looks among the packs first, then among the remote offers built above. If
					// neither matches, the order is dropped.
					case "pack":
						var packData = data.Packs.Get(jsonOrder.itemId);
						if (packData != null)
						{
							var order = new Store.Order(packData.CreateItem(), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
							order.UniqueId = jsonOrder.id;
							profile.Orders.Add(order);
						}
						else
						{
							RemoteOfferData remoteOfferData = null;
							if (remoteOffersData.TryGetValue(jsonOrder.itemId, out remoteOfferData))
							{
								var order = new Store.Order(remoteOfferData.CreateRemoteOfferItem(), jsonOrder.deliverTime, jsonOrder.deliverTimeNoVip, jsonOrder.timestamp, jsonOrder.claimedAt);
								order.UniqueId = jsonOrder.id;
								profile.Orders.Add(order);
							}
						}
						break;
				}
			}

			// Called only after inventory, coupons and orders are filled, followed by Update.
			profile.StartInventoryMonitor();
			profile.Update();
		}
	}
}
