/*
 * Declares the field-only types that carry game configuration and per-player progress data. A
 * Metagame object roots a tree of nested settings groups: game info, battle modes and maps, store
 * items, clans, clan wars and missions. Sibling top-level types hold mission progress, piggy bank,
 * ranking, account-link and battle-history data. None of these types has a constructor or any
 * validation, so every field keeps its language default (null, 0, false or DateTime.MinValue)
 * until something assigns it. Cross references are mostly UniqueId values rather than object
 * links, so turning an id into its object takes a dictionary lookup outside these types.
 */
using System;
using System.Collections.Generic;

namespace HandlerResponses {
    /// <summary>
    /// Battle, Clan, DailyMission and ClanMission also exist elsewhere as UserBattleHistory.Battle,
    /// ClanWrapper.Clan, DailyMissionsWrapper.DailyMission and ClanMissionWrapper.ClanMission, each
    /// with different fields. References here use the nested Metagame versions. Chests,
    /// PowerUpCards and PowerupShopStats are namespace-level types, not nested ones.
    /// </summary>
    public class Metagame {
        /** Contains all the game information, regardless of the client. */
        public GameInfo game;

        /// <summary>
        /// These hold definitions and rewards only; per-player mission progress is carried by
        /// MissionsWrapper.
        /// </summary>
        public DailyMissions dailyMissions;
        public ClanMissions clanMissions;

        /** Contains all the data needed for battling. */
        public Battle battle;

        public InitialUser initialUser;
        public Store store;
        public Clan clan;
        public PowerUpCards powerUpCards;
        public Chests chests;
        public ClanWar clanWars;
        public PowerupShopStats powerupShop;

        public class GameInfo {
            public int minVersion;
            public int energyRechargeTimeSec;
            public int instantRespawnCost;
            /// <summary>
            /// Rows stay in list order, and nothing here sorts or validates them, so code that
            /// picks a row by time must not assume an order the source did not provide.
            /// </summary>
            public List<SkipDeliveryCost> skipDeliveryCostTable;
            public List<TournamentReward> tournamentRewards;
            public Dictionary<UniqueId, Tournament> tournaments;
            public Dictionary<UniqueId, Medal> medals;
            public MaxEnergy maxEnergy;
            public FirstIapBonus firstIapBonus;
            public VipInfo vipInfo;
            public bool isSubscriptionWindow;
            public Offers offers;
            public Dictionary<UniqueId, Ad> ads;
        }

        public class Offers {
            public int firstOfferBattles;
            public Battles battlesForSecondAndThird;
            public Battles battlesForOthers;

            /// <summary>
            /// A min/max pair with no check that minBattles is at most maxBattles.
            /// </summary>
            public class Battles {
                public int minBattles;
                public int maxBattles;
            }
        }

        public class Ad {
            public int cycleDurationHours;
            public int cycleLimit;
            public int hardCurrency;
            public int softCurrency;
            public int energy;
        }

        public class TournamentReward {
            //This is battle mode
            public UniqueId id;
            public int fromPosition;
            public int toPosition;
            /// <summary>
            /// Nullable, so a reward row can carry no medal; that case reads as null rather than as
            /// some id.
            /// </summary>
            public UniqueId? medal;
            public int hardCurrency;
        }

        public class MaxEnergy {
            public int normalPlayer;
            public int payingPlayer;
        }

        public class FirstIapBonus {
            public UniqueId pattern;
            public int hardCurrency;
        }

        public class VipInfo {
            public int payerVipMinDays;
            public int numberOfLevels;
            /// <summary>
            /// numberOfLevels is a separate field, not derived from vipLevels.Count, so the two can
            /// disagree and nothing here reconciles them.
            /// </summary>
            public List<VipLevelInfo> vipLevels;
            public int loginBonusNoVip;
            public int loginBonusVip;
        }

        public class VipLevelInfo {
            public int vipLevel;
            public int vipPointsNeeded;
            public float upgradeSpeedMultiplier;
            public float battleRewardMultiplier;
            public float customBonusTime;
            public float chestSpeedMultiplier;
            public int energyDiscountPerBattle;
            public UniqueId packReward;
        }

        public class SkipDeliveryCost {
            public int time_sec;
            public float cost_seconds;
        }

        public class InitialUser {
            /// <summary>
            /// Reward is the same hard/soft pair used for the end-of-battle win and lose rewards.
            /// </summary>
            public Reward tutorialRewards;
            public int energy;
            public int nChestSlots;
            public int nBattleDeck;
            public int tutorialChestSoftAmount;
            public List<UniqueId> powerUps;
        }

        public class Battle {
            public EndBattleRewards rewards;
            public Dictionary<UniqueId, Mode> gameModes;
            public Dictionary<UniqueId, Map> gameMaps;
            public Dictionary<UniqueId, Rank> ranks;
            public Dictionary<UniqueId, PlayerLevel> playerLevels;
            public Dictionary<UniqueId, League> leagues;
            public List<PlayingMode> playModes;
        }

        public class Store {
            public Dictionary<UniqueId, Tank> tank;
            public Dictionary<UniqueId, Pack> pack;
            /// <summary>
            /// Patterns and decals share the Custom shape, so both carry stat increases, a
            /// duration, a price and string dates.
            /// </summary>
            public Dictionary<UniqueId, Custom> pattern;
            public Dictionary<UniqueId, Custom> decal;
            public Dictionary<UniqueId, Chest> chest;
            public Dictionary<UniqueId, Coupon> iapCoupon;
            public Dictionary<UniqueId, HcVipReward> hcVipReward;
            public PiggyBank piggyBank;
        }

        public class PiggyBank {
            public int minUserBattlesTillSavingsBegin;
            public int maxPiggyBanksPerUser;
            public int maxCapacity;
            public int minBuyLoad;
            public int battleDeposit;
            public int upgradeDeposit;
            public int expirationHours;
        }

        public class Coupon {
            public int expirationHours;
            //key iapId, value -> conpon tank id
            public Dictionary<UniqueId, UniqueId> couponerizingMap;
        }

        public class HcVipReward {
            public int expirationHours;
            public int hcReward;
        }

        public class Tank {
            public int tier;
            public float turnForce;
            public float force;
            public float forwardFriction;
            public float rotationFriction;
            public float roundsPerMinute;
            public float turretSpeed;
            public int totalEnergy;
            public int baseDamage;
            public float frontArmorMultiplier;
            public float sideArmorMultiplier;
            public float rearArmorMultiplier;
            public PurchaseInfo purchaseInfo;
            public Upgrades upgrades;
            public UniqueId rankUnlocked;
            public List<UniqueId> medalsRequirements;
            public bool requiresPremium;
        }

        public class Mode {
            public int energyCost;
            public UniqueId levelUnlocked;
            public UniqueId tournament;
            public int battleTimeSeconds;
            public int waitTimeSeconds;
            /// <summary>
            /// Map ids of the same UniqueId type that keys Battle.gameMaps.
            /// </summary>
            public List<UniqueId> possibleMaps;
        }

        /// <summary>
        /// Both ids and both dates are nullable, so an entry may name a mode without a map or lack
        /// a start or end date. Consumers have to check HasValue before using any of them.
        /// </summary>
        public class PlayingMode {
            public UniqueId? modeId;
            public UniqueId? mapId;
            public bool isRotative;
            public DateTime? startDate;
            public DateTime? endDate;
        }

        public class Map {
            public UniqueId levelUnlocked;
        }

        /// <summary>
        /// Every member is nullable or a reference, so an absent price kind stays null instead of
        /// reading as 0: soft null and soft 0 are different states, and callers must check
        /// HasValue. Tanks, upgrades, packs, customs and chests all share this one shape.
        /// </summary>
        public class PurchaseInfo {
            public int? hard;
            public int? soft;
            public bool? freeIap;
            public bool? tankTierPriceReduction;
            public int? deliverTime;
            public string iap;
        }

        public class Reward {
            public int hard;
            public int soft;
        }

        public class EndBattleRewards {
            public Reward win;
            public Reward lose;
        }

        /// <summary>
        /// One list per part, each holding Upgrade rows with their own level and price; nothing
        /// here sorts a list by level or checks that levels are unique.
        /// </summary>
        public class Upgrades {
            public List<Upgrade> muzzle;
            public List<Upgrade> turret;
            public List<Upgrade> chassis;
            public List<Upgrade> engine;
            public List<Upgrade> track;
        }

        public class Upgrade {
            public UniqueId id;
            public int level;
            public float armorIncrease;
            public float attackIncrease;
            public float movementIncrease;
            public float fireSpeedIncrease;
            public PurchaseInfo purchaseInfo;
        }

        /// <summary>
        /// Contents are id lists plus nullable amounts, so a pack that grants no energy leaves
        /// energy null. expirationHours is a plain int and reads 0 when unset.
        /// </summary>
        public class Pack {
            public List<UniqueId> tanks;
            public List<UniqueId> decals;
            public List<UniqueId> patterns;
            public List<UniqueId> chests;
            public List<UniqueId> coupons;
            public List<UniqueId> hcVipRewards;
            public int? hard;
            public int? soft;
            public int? energy;
            public int? vipDays;
            public int? vipPoints;
            public int? freeEnergyDays;
            public int? nicknameChanges;
            public PurchaseInfo purchaseInfo;
            public UniqueId rankUnlocked;
            public int expirationHours;
        }

        public class Custom {
            public float armorIncrease;
            public float attackIncrease;
            public float movementIncrease;
            public float durationHours;
            public float fireSpeedIncrease;
            public PurchaseInfo purchaseInfo;
            public UniqueId rankUnlocked;
            /// <summary>
            /// Dates stay as raw strings, unlike the DateTime? fields of PlayingMode. Any
            /// comparison needs parsing first, and an empty or malformed value has to be handled by
            /// the caller.
            /// </summary>
            public string startDate;
            public string endDate;
        }

        public class Chest {
            public int nCards;
            public int minSoftCurrency;
            public int maxSoftCurrency;
            public int minHardCurrency;
            public int maxHardCurrency;
            public int minRareCards;
            public int minLegendaryCards;
            /// <summary>
            /// Rarity is a string, not an enum, so matching it elsewhere depends on exact spelling
            /// and case.
            /// </summary>
            public string rarity;
            public PurchaseInfo purchaseInfo;
        }

        public class Rank {
            public string name;
            public string abbreviation;
            public int scoreNeeded;
            public int hardCurrencyReward;
        }

        public class PlayerLevel {
            public string name;
            public int level;
            public int battlesNeeded;
            public int hardCurrencyReward;
        }

        public class League {
            public string name;
            public int level;
            public int rewardWin;
            public int rewardLose;
            public int rewardDropSoft;
            public int rewardDropHard;
            public int rewardDropGas;
            public int rewardDropScore;
        }

        public class DailyMission {
            public int hardCurrencyReward;
        }

        public class DailyMissions {
            public Dictionary<UniqueId, DailyMission> missions;
        }

        public class ClanMission {
            public Dictionary<string, int> progressEquationCoefficients;
        }

        public class ClanMissions {
            public Dictionary<UniqueId, ClanMission> missions;
            public Metadata metadata;

            public class Metadata {
                public int claimBeginIsoWeekday;
                public int maxLevel;
                public Dictionary<string, int> rewardEquationCoefficients;
            }
        }

        public class ClanWar {
            /// <summary>
            /// An array, unlike most collections here. Each entry pairs a level and a minimum
            /// score, both long, with two chest ids, and nothing here sorts entries by score.
            /// </summary>
            public ClanWarChestReward[] chestRewards;
            public Medals medals;
            public int syncBattleMinPlayersPerTeam;
            public int syncBattleMaxBattles;
            public int syncBattleWinBonusPercentage;

            /// <summary>
            /// Inside ClanWar the name Medals means this nested class, which is unrelated to the
            /// Medal values in GameInfo.medals.
            /// </summary>
            public class Medals {
                public int startingValue;
                public int maxTrophiesWithReducedLoss;
                public int optOutPenalty;
            }
        }

        public class ClanWarChestReward {
            public long level;
            public long minScore;
            public UniqueId bigChestId;
            public UniqueId smallChestId;
        }

        public class Clan {
            public int maxMembers;
            public int minLevelToAcceptApplication;
            public int minLevelToCreateInvitation;
            public int minLevelOffsetToPromoteMember;
            public int minLevelOffsetToDemoteMember;
            public int minLevelOffsetToRemoveMember;
            public int minLevelToRemoveMember;
            public int minLevelToJoinClan;
            public int minLevelToCreateClan;
            public int cooldownAfterDeny;
            public int cooldownAfterDelete;
            /// <summary>
            /// Keyed by string, while ClanWrapper.Clan stores its clanType as an int, so relating
            /// the two needs a conversion.
            /// </summary>
            public Dictionary<string, ClanType> types;
            public Membership membership;
        }

        public class ClanType {
            public string clanType;
            public bool allowApplication;
            public bool autoJoin;
        }

        public class Membership {
            public Levels levels;
        }

        /// <summary>
        /// One int per role, with PascalCase field names unlike the camelCase used elsewhere, so
        /// any by-name mapping must use this spelling.
        /// </summary>
        public class Levels {
            public int Member;
            public int SeniorMember;
            public int Advisor;
            public int ViceCommander;
            public int Commander;
        }
    }

    /// <summary>
    /// Pairs the player's daily mission progress with the clan mission state.
    /// </summary>
    public class MissionsWrapper {
        public DailyMissionsWrapper dailyMissions;
        public ClanMissionWrapper clanMission;
    }

    public class DailyMissionsWrapper {
        /// <summary>
        /// utcOffset is a double and serverTimeOffset is a TimeSpan; they are separate fields, and
        /// nothing here converts one into the other. lastUpdate reads DateTime.MinValue when never
        /// set.
        /// </summary>
        public double utcOffset;
        public TimeSpan serverTimeOffset;
        public DateTime lastUpdate;
        /// <summary>
        /// Keyed by string, whereas Metagame.DailyMissions keys by UniqueId, and each entry repeats
        /// its own missionId. Inside this class, DailyMission means the nested progress type below,
        /// not Metagame.DailyMission.
        /// </summary>
        public Dictionary<string, DailyMission> missions;

        public class DailyMission {
            public int progress;
            public UniqueId missionId;
            public int targetValue;
            public bool rewardCollected;

            /// <summary>
            /// Prints id, progress, target and collected flag in that order, separated by spaces. A
            /// mission at 3 of 10 not yet collected prints as "[DailyMission] &lt;id&gt; 3 10
            /// False", where &lt;id&gt; is whatever UniqueId.ToString returns.
            /// </summary>
            public override string ToString() {
                return string.Format("[DailyMission] {0} {1} {2} {3}",
                    missionId, progress, targetValue, rewardCollected);
            }
        }
    }

    public class ClanMissionWrapper {
        /// <summary>
        /// This is the nested ClanMission below, holding only an id and progress, not
        /// Metagame.ClanMission with its coefficients.
        /// </summary>
        public ClanMission mission;
        public DateTime lastUpdate;
        public TimeSpan serverTimeOffset;

        public bool canClaim;
        public bool claimed;
        public int ownContribution;

        public class ClanMission {
            public UniqueId missionId;
            public int progress;

            public override string ToString() {
                return $"[ClanMission: missionId={missionId}, progress={progress}]";
            }
        }

        /// <summary>
        /// A null mission interpolates as empty text rather than throwing, and lastUpdate prints in
        /// the current culture's default date format.
        /// </summary>
        public override string ToString() {
            return $"[ClanMissionWrapper: mission={mission}, canClaim={canClaim}, claimed={claimed}, ownContribution={ownContribution}, lastUpdate={lastUpdate}, serverTimeOffset={serverTimeOffset}]";
        }
    }

    /// <summary>
    /// Inherits the contributions map from ClanContributionWrapper and adds the clan mission state,
    /// so one object carries both.
    /// </summary>
    public class FullClanMissionWrapper : ClanContributionWrapper {
        public ClanMissionWrapper clanMission;
    }

    public class ClanContributionWrapper {
        public Dictionary<UniqueId, int> contributions;
    }

    public class PiggyBankWrapper {
        public int bankLoad;
        public int expiredBanksCount;
        /// <summary>
        /// Nullable, so a missing expiry date reads as null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? expiringDate;
    }

    public class RankingWrapper {
        public Dictionary<string, PlayerStats> ranking;

        public class PlayerStats {
            public UniqueId userId;
            /// <summary>
            /// Score here, and position and score in UserInRank, are strings, so sorting them as
            /// text puts "9" after "10"; parse them to numbers before comparing. Legion scores
            /// below are long instead.
            /// </summary>
            public string score;
        }

        public class UserInRank {
            public string position;
            public string score;
        }

        public class PlayerInfoInRank {
            public UniqueId publicId;
            public UniqueId countryFlagId;
            public UniqueId rankId;
            public string name;
        }

        public class PlayerInfosInRank {
            public List<PlayerInfoInRank> users;
        }

        public class LegionInfoInRank {
            public UniqueId clanId;
            public long score;
            public int rank;
            public string name;
            public int lastWarResult;
            public int currentRank;
            public int previousRank;
            /// <summary>
            /// ClanWrapper here resolves to the HandlerResponses.ClanWrapper namespace, so this is
            /// the clan Metadata with icon, minimum rank, score and description.
            /// </summary>
            public ClanWrapper.Metadata metadata;
        }

        public class LegionInfos {
            public List<LegionInfoInRank> clans;
            public bool success;
        }

        public class LegionsExtraInfos {
            public List<UserLegionInfo> clans;
            public bool success;
        }

        public class UserLegionInfo {
            /// <summary>
            /// Spelled publicID here, unlike publicId in the neighboring types.
            /// </summary>
            public UniqueId publicID;
            public string name;
            public ClanWrapper.Metadata metadata;
            public int membershipCount;
            public bool allowApplication;
            public bool autoJoin;
        }
    }

    public class AccountLinkData {
        public UniqueId userId;
        public UniqueId publicId;
    }

    public class UserBattleHistory {
        /// <summary>
        /// Battle here resolves to the nested UserBattleHistory.Battle below, not to
        /// Metagame.Battle.
        /// </summary>
        public List<Battle> battleHistories;

        public class PlayerBattleHistoryInfo {
            public int battlefieldRank;
            public int battleHistoryScore;
            public int kills;
            public int deaths;
            public int team;
            public bool isBot;
            public UniqueId flagId;
            public UniqueId rankId;
            public string nickname;
            public string clanName;
        }

        public class Result {
            public UniqueId publicId;
            public PlayerBattleHistoryInfo result;
        }

        /// <summary>
        /// Bots and players come in separate lists of the same Result shape. teamsScores is keyed
        /// by string while PlayerBattleHistoryInfo.team is an int, so looking up a player's team
        /// score needs a conversion.
        /// </summary>
        public class MatchResult {
            public List<Result> botsResults;
            public List<Result> playersResults;
            public Dictionary<string, int> teamsScores;
        }

        public class Battle {
            public UniqueId modeId;
            public UniqueId mapId;
            public MatchResult matchResults;
            public DateTime matchEndDate;
        }
    }
}
