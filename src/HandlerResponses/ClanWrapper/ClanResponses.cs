/*
 * Declares the field-only types for clan data: a clan with its owner, roster and pending
 * memberships, plus clan war participation, contributions, rewards and battle results, and search,
 * suggestion and per-user clan lists. Members are reached through nested Player, Membership and
 * Metadata objects. ClanWarResult is the one type with logic: read-only properties that scale each
 * side's score by a bonus derived from its sync battle wins and App.SyncBattleConfig.
 */
using System;
using System.Collections.Generic;

namespace HandlerResponses.ClanWrapper {
    public class Clan {
        public string name;
        public Metadata metadata;
        public int clanType;
        public int membershipCount;
        public Player owner;
        public List<Membership> roster;
        public Memberships memberships;
        public ClanWarParticipation clanWar;
    }

    public class ClanWarContributions {
        public List<ClanWarContribution> contributions;
    }

    public class ClanWarRewards {
        public List<ChestRewards> rewards;
    }

    public class ClanWarRewardsSummary {
        public bool enoughContribution;
        public List<UniqueId> chests;
    }

    public class ClanWarResults {
        public List<ClanWarResult> clanWarBattles;
    }

    public class ClanWarResult {
        public UniqueId id;
        public UniqueId clanId;
        public UniqueId opponentId;
        public UniqueId clanBadgeBg;
        public UniqueId clanBadgePattern;
        public UniqueId opponentBadgeBg;
        public UniqueId opponentBadgePattern;
        public int clanScore;
        public int opponentScore;
        public int clanDeltaMedals;
        public int opponentDeltaMedals;
        public DateTime startDate;
        public DateTime endDate;
        public DateTime createdAt;
        public DateTime updatedAt;
        public string clanName;
        public string opponentName;
        public bool valid;
        public long clanSyncBattleWins;
        public long opponentSyncBattleWins;

        /// <summary>
        /// Adds both sides' sync battle wins, so it counts won battles only; for example, 4 clan
        /// wins and 2 opponent wins give 6.
        /// </summary>
        public long ClanBattleCount => clanSyncBattleWins + opponentSyncBattleWins;

        /// <summary>
        /// The bonus grows by winBonusPercentage percent per sync win. With winBonusPercentage 10
        /// and 3 wins, 1 + 10 * (3 / 100) = 1.3; with no wins it is exactly 1. The float casts keep
        /// 3 / 100 from truncating to 0 as integer division would. App.SyncBattleConfig is read on
        /// every access, so the value follows that config's current state.
        /// </summary>
        public float ClanSyncWarBonus => 1f + ((float) App.SyncBattleConfig.winBonusPercentage) * ((float) clanSyncBattleWins / 100f);
        /// <summary>
        /// Multiplies the raw score by the bonus and rounds, so a score of 1000 at bonus 1.3 gives
        /// 1300. Convert.ToInt64 rounds to the nearest integer with ties to even, so 2.5 becomes 2.
        /// The float math keeps only about seven significant digits for large scores.
        /// </summary>
        public long ClanModifiedScore => Convert.ToInt64(((float) clanScore) * ClanSyncWarBonus);

        /// <summary>
        /// Same formula as the clan side, applied to the opponent's wins and score.
        /// </summary>
        public float OpponentSyncWarBonus => 1f + ((float)App.SyncBattleConfig.winBonusPercentage) * ((float)opponentSyncBattleWins / 100f);
        public long OpponentModifiedScore => Convert.ToInt64(((float) opponentScore) * OpponentSyncWarBonus);
    }

    public class ClanWarContribution {
        public UniqueId publicId;
        public long contribution;
        public string name;
        /// <summary>
        /// Nullable here, while PlayerMetadata.countryFlagId is not, so a contributor may come
        /// without a flag id.
        /// </summary>
        public UniqueId? countryFlagId;
        public UniqueId rankId;
        public bool timeout;
    }

    public class Player {
        public UniqueId publicId;
        public string name;
        public PlayerMetadata metadata;
    }

    public class Membership {
        public int level;
        public Player user;
    }

    public class Memberships {
        public List<Membership> pendingApplications;
        public List<Membership> pendingInvites;
        public List<Membership> denied;
        public List<Membership> banned;
    }

    public class PlayerMetadata {
        public UniqueId countryFlagId;
        public UniqueId rankId;
        public int totalScore;
        public int leagueScore; //Used for rank in clashtank
        public UniqueId leagueId; //Used for rank in battlefield
        public string subLeague; //Used for rank in battlefield
        public UniqueId clanIdContributingTo;
        public DateTime lastClanMissionContributionDate;
    }

    public class Icon {
        public UniqueId pattern;
        public UniqueId background;
    }

    public class Metadata {
        public Icon icon;
        public UniqueId minimumRank;
        public long score;
        public string description;
    }

    public class ClanWarParticipation {
        public bool participating;
        public bool isBattleDay;
        public bool isDefinitionDay;
    }

    public class SetClanWarParticipationResponse {
        public bool participating;
    }

    public class SearchedClans {
        public List<SearchedClan> clans;

        public class SearchedClan {
            public string name;
            public Metadata metadata;
            public int membershipCount;
            public UniqueId clanId;
        }
    }

    public class SuggestedClans {
        public List<SuggestedClan> clans;

        /// <summary>
        /// The only clan type here marked [System.Serializable], which serializers such as Unity's
        /// require before they store a type's fields. Its id field is publicId, where SearchedClan
        /// and UserClanInfo use clanId.
        /// </summary>
        [System.Serializable]
        public class SuggestedClan {
            public UniqueId publicId;
            public string name;
            public int membershipCount;
            public Metadata metadata;
        }
    }

    public class UserClansList {
        public List<UserClanInfo> approved;
        public List<UserClanInfo> pendingApplications;
        public List<UserClanInfo> pendingInvites;
    }

    public class UserClanInfo {
        public UniqueId clanId;
        public string name;
        public Metadata metadata;
        public int membershipCount;
    }

    public class UserClan {
        public UserClansList clans;
    }

    public class CreatedClan {
        public UniqueId clanId;    
    }
}
