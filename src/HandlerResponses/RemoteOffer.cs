/*
 * Turns one remote offer description into a runtime RemoteOfferData, and holds the plain
 * public-field classes for offers, tournaments, VIP and related state. Create fills the offer's
 * scalar fields, asset ids and localized title. It then turns every item kind in the pack into its
 * own claimable factory object and attaches the list. Caller-supplied delegates resolve string and
 * UniqueId references into game data, so the caller decides how ids map to assets. UserTournament
 * works out free-entry timing from a tournament's wait time and the app's server time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AssetSystem;
using static HandlerResponses.Metagame;
using BRIBEVEL.Modules;
using UnityEngine;

namespace HandlerResponses
{
    // ReSharper disable InconsistentNaming
    public class RemoteOffer
    {
        public string name;
        public DateTime startDate;
        public DateTime endDate;
        public int priority;
        public int maxUses;
        public int totalQuantity;
        /// <summary>
        /// Each key is used as a language and each value as that language's text when
        /// CreateLocalizationKey builds the offer's title.
        /// </summary>
        public Dictionary<string, string> title /* LOCALIZED */;
        public Pack pack;

        /// <summary>
        /// Create reads button and popUp without null checks, so this object and both entries must
        /// be set before it is called.
        /// </summary>
        public Assets assetsIds;

        public class Assets
        {
            public AssetId button;
            public AssetId popUp;
        }

        /// <summary>
        /// Returns null for a null or empty dictionary, so an offer without titles gets no key
        /// rather than an empty one. Otherwise it adds one pair per entry:
        /// {"en":"Sale","fr":"Solde"} gives two pairs. An empty name falls back to
        /// "LocalizationKey".
        /// </summary>
        private static LocalizationKey CreateLocalizationKey(string name, Dictionary<string, string> dict)
        {
            if (dict == null || dict.Count == 0)
                return null;
            var key = ScriptableObject.CreateInstance<LocalizationKey>();
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // Unity does not unload such objects automatically. The same flag is set on every
            // factory below.
            key.hideFlags = HideFlags.HideAndDontSave;
            key.name = string.IsNullOrEmpty(name) ? "LocalizationKey" : name;
            key.Translations = dict.Select(p => new LocalizationKey.LanguageValuePair { Language = p.Key, Text = p.Value }).ToList();
            return key;
        }

        /// <summary>
        /// Each map delegate is called once per id listed in the pack, and its result is stored as
        /// returned. Claimables are appended in a fixed order: tanks, decals, patterns, chests,
        /// currency, energy, VIP days, VIP points, free-energy days, nickname change.
        /// </summary>
        public RemoteOfferData Create(UniqueId id,
                                 Func<string, IapId> iapIdMap,
                                 Func<UniqueId, TankData> tankMap,
                                 Func<UniqueId, TankDecalData> decalMap,
                                 Func<UniqueId, TankPatternData> patternMap,
                                 Func<UniqueId, ChestData> chestMap,
                                 int maxEnergyPayingPlayer)
        {
            var offer = ScriptableObject.CreateInstance<RemoteOfferData>();

            offer.Initialize(name,
                             id,
                             startDate,
                             endDate,
                             maxUses,
                             totalQuantity,
                             priority,
                             new GameObjectId(assetsIds.button.guid, assetsIds.button.fileId),
                             new GameObjectId(assetsIds.popUp.guid, assetsIds.popUp.fileId),
                             CreateLocalizationKey(name, title));

            // A null deliverTime becomes zero seconds. iapIdMap is called with the iap string
            // whatever its value, so the delegate must handle every value the pack may carry.
            offer.BaseStoreInfo = new Store.BuyableInfo(pack.purchaseInfo.soft, pack.purchaseInfo.hard,
                                                        iapIdMap(pack.purchaseInfo.iap),
                                                        TimeSpan.FromSeconds(pack.purchaseInfo.deliverTime ?? 0),
                                                        pack.purchaseInfo.tankTierPriceReduction,
                                                        pack.purchaseInfo.freeIap);

            // Whole hours become a TimeSpan, so an expirationHours of 48 gives two days.
            offer.ExpirationTime = TimeSpan.FromHours(pack.expirationHours);

            var claimablesFactories = new List<ClaimableFactoryData>();

            // Each listed id gets its own factory, so a repeated id yields repeated factories. The
            // tanks, decals, patterns and chests lists must be non-null, because foreach over null
            // throws.
            foreach (var tankId in pack.tanks)
            {
                var tankData = tankMap(tankId);

                var tankFactoryData = ScriptableObject.CreateInstance<TankFactoryData>();
                tankFactoryData.hideFlags = HideFlags.HideAndDontSave;

                // The tank factory uses a default upgrade-level Info and passes null for the two
                // remaining arguments.
                tankFactoryData.Info = new TankData.FactoryInfo(tankData,
                                                                new TankData.PartCollection.UpgradeLevels.Info(),
                                                                null,
                                                                null);

                claimablesFactories.Add(tankFactoryData);
            }

            foreach (var decalId in pack.decals)
            {
                var decalData = decalMap(decalId);

                // Decals and patterns share the TankCustomsFactoryData type and differ only in the
                // data assigned.
                var decalCustomsFactoryData = ScriptableObject.CreateInstance<TankCustomsFactoryData>();
                decalCustomsFactoryData.hideFlags = HideFlags.HideAndDontSave;

                decalCustomsFactoryData.TankCustomsData = decalData;

                claimablesFactories.Add(decalCustomsFactoryData);
            }

            foreach (var patternId in pack.patterns)
            {
                var patternData = patternMap(patternId);

                var patternCustomsFactoryData = ScriptableObject.CreateInstance<TankCustomsFactoryData>();
                patternCustomsFactoryData.hideFlags = HideFlags.HideAndDontSave;

                patternCustomsFactoryData.TankCustomsData = patternData;

                claimablesFactories.Add(patternCustomsFactoryData);
            }

            foreach (var chestId in pack.chests)
            {
                var chestData = chestMap(chestId);

                var chestFactoryData = ScriptableObject.CreateInstance<ChestFactoryData>();
                chestFactoryData.hideFlags = HideFlags.HideAndDontSave;

                chestFactoryData.ChestData = chestData;

                claimablesFactories.Add(chestFactoryData);
            }

            // A single factory carries both currencies and is added if either one is non-zero,
            // with null counted as zero. For example, soft null and hard 50 give a factory with 0
            // soft and 50 hard.
            if ((pack.soft ?? 0) != 0 || (pack.hard ?? 0) != 0)
            {
                var currencyFactoryData = ScriptableObject.CreateInstance<CurrencyFactoryData>();
                currencyFactoryData.hideFlags = HideFlags.HideAndDontSave;

                currencyFactoryData.SoftCurrency = pack.soft ?? 0;
                currencyFactoryData.HardCurrency = pack.hard ?? 0;

                claimablesFactories.Add(currencyFactoryData);
            }

            if (pack.energy != null && pack.energy != 0)
            {
                var energyFactoryData = ScriptableObject.CreateInstance<EnergyFactoryData>();
                energyFactoryData.hideFlags = HideFlags.HideAndDontSave;

                // Amounts below maxEnergyPayingPlayer are passed as (false, amount), while amounts
                // at or above it become (true, 0). With a maximum of 100, energy 30 gives (false,
                // 30) and energy 100 gives (true, 0).
                energyFactoryData.EnergyChange = (pack.energy == null || pack.energy < maxEnergyPayingPlayer)
                    ? new User.LocalProfile.EnergyChange(false, pack.energy ?? 0)
                    : new User.LocalProfile.EnergyChange(true, 0);

                claimablesFactories.Add(energyFactoryData);
            }

            if ((pack.vipDays ?? 0) != 0)
            {
                var vipFactoryData = ScriptableObject.CreateInstance<VipFactoryData>();
                vipFactoryData.hideFlags = HideFlags.HideAndDontSave;

                // vipDays is taken as whole days, so 7 becomes a seven-day TimeSpan. A null value
                // is excluded by the guard above before .Value is read.
                vipFactoryData.VipChange = new User.LocalProfile.VipChange(new TimeSpan(pack.vipDays.Value, 0, 0, 0));

                claimablesFactories.Add(vipFactoryData);
            }

            if ((pack.vipPoints ?? 0) != 0)
            {
                var vipPointsFactoryData = ScriptableObject.CreateInstance<VipPointsFactoryData>();
                vipPointsFactoryData.hideFlags = HideFlags.HideAndDontSave;
                vipPointsFactoryData.VipPointsChange = new User.LocalProfile.VipPointsChange(pack.vipPoints.Value);
                claimablesFactories.Add(vipPointsFactoryData);
            }

            // Follows the same whole-day conversion as vipDays.
            if ((pack.freeEnergyDays ?? 0) != 0)
            {
                var freeEnergyFactoryData = ScriptableObject.CreateInstance<FreeEnergyFactoryData>();
                freeEnergyFactoryData.hideFlags = HideFlags.HideAndDontSave;

                freeEnergyFactoryData.FreeEnergyChange = new User.LocalProfile.FreeEnergyChange(
                        new TimeSpan(pack.freeEnergyDays.Value, 0, 0, 0));

                claimablesFactories.Add(freeEnergyFactoryData);
            }

            // Only whether the count is non-zero matters here, because the change below is built
            // without any arguments.
            if ((pack.nicknameChanges ?? 0) != 0)
            {
                var nicknameFactoryData = ScriptableObject.CreateInstance<NicknameFactoryData>();
                nicknameFactoryData.hideFlags = HideFlags.HideAndDontSave;

                nicknameFactoryData.NicknameChange = new User.LocalProfile.NicknameChange();

                claimablesFactories.Add(nicknameFactoryData);
            }

            // The list is assigned once, after every kind has been appended. A pack with nothing
            // in it gives an empty list.
            offer.ClaimablesFactories = claimablesFactories;

            return offer;

        }
    }

    public class AssetsDataId
    {
        public string hash;
        public uint crc;
    }

    public class AssetId
    {
        public string guid;
        public int fileId;
    }

    public class RemoteOffers
    {
        public AssetsDataId assetsDataId;
        public Dictionary<UniqueId, RemoteOffer> offers;
    }
    
    public class HcRewardCouponInfo
    {
        public UniqueId activeVipHcRewardId;
        public DateTime activeVipHcRewardExpiringDate;
        public List<UniqueId> pendingVipHcRewardsIds;
    }
    
    public class VipLoginPoints
    {
        public int oldVipPoints;
        public int newVipPoints;
        public DateTime lastLoginDate;
        public DateTime lastVipLoginDate;

        public override string ToString()
        {
            return $"[VipLoginPoints] OldVipPoints: {oldVipPoints}, NewVipPoints: {newVipPoints}, LastLoginDate: {lastLoginDate}, LastVipLoginDate: {lastVipLoginDate}";
        }
    }

    public class UserTournament
    {
        public UniqueId playerPublicId;
        public UniqueId tournamentId;
        public int currentWins;
        public int currentLoses;
        public int matchesStarted;
        public DateTime? lastFreeTournamentPlayedDate;
        public bool isInTournament; // the user is actively participating
        public bool pendingAcknowledgeEnd; // the server knows that the user has ended in a tournament
        public int timesWonBeforeFreeEntry;

        /// <summary>
        /// True when TimeUntilNextFree is zero or negative, meaning no free entry has been recorded
        /// yet or the wait has already passed.
        /// </summary>
        public bool IsFree
        {
            get
            {
                var isFree = TimeUntilNextFree <= TimeSpan.Zero;
                return isFree;
            }
        }

        /// <summary>
        /// Recomputed on every access from global app state. App.Tournaments must know tournamentId
        /// whenever a free-entry date is set. Example: played 10:00 with a 4-hour FreeWaitTime and
        /// server time 12:30 gives 1h30m. After 14:00 the result turns negative.
        /// </summary>
        public TimeSpan TimeUntilNextFree
        {
            get
            {
                var isFree = lastFreeTournamentPlayedDate == null;
                // With no recorded free entry, the result is zero and no tournament lookup
                // happens.
                if (isFree) return TimeSpan.Zero;

                var tournament = App.Tournaments.Get(tournamentId);
                var freeTimestampAbsolute = lastFreeTournamentPlayedDate.Value + tournament.FreeWaitTime;

                return freeTimestampAbsolute - App.ServerTime;
            }
        }
    }

    public class UserTournaments
    {
        public List<UserTournament> tournaments;
    }

    public class Tournament
    {
        public int tier;
        public int entryPrice;
        public int rewardSoft;
        public int rewardCards;
        public int minRewardSoft;
        public int minRewardCards;
        public int freeEntryInterval;
        public int winsNeeded;
        public int minWins;
        public int maxLoses;
        public UniqueId requirement;
        public UniqueId medal;
    }
    
    public class Medal
    {
        public bool resetByLeague;
    }
    
    public class ConnectingAfterBattle
    {
        public UniqueId mapId;
    }
}
