// Stand-in for the metagame's user store: one user's server-side state and its JSON form in the shape of
// HandlerResponses.UserProfile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server.State
{
    public class OwnedCustom
    {
        public string Id;
        public DateTime BoughtTime;
        public DateTime ExpiresAt;
    }

    public class OrderRecord
    {
        public string Id;
        public string ItemId;
        public string ItemType;
        public bool Claimed;
        public DateTime? ClaimedAt;
        public DateTime Timestamp;
        public DateTime DeliverTime;
        public DateTime DeliverTimeNoVip;
    }

    public class ChestSlotRecord
    {
        public string ItemId;
        public string Rarity;
        public DateTime? TimeOpened;
        public DateTime? DeliverTime;
        public DateTime? DeliverTimeNoVip;
        public int OpenSeconds;
    }

    public class DailyMissionRecord
    {
        public string MissionId;
        public int Progress;
        public int TargetValue;
        public bool RewardCollected;
    }

    public class AdStateRecord
    {
        public DateTime? CycleStartDate;
        public int CycleCount;
    }

    public partial class UserRecord
    {
        public static readonly string[] Tutorials =
        {
            "finishedTutorial", "finishedCustomsTutorial", "finishedTanksTutorial", "finishedBattleTutorial",
            "finishedEditUserTutorial", "finishedLegionTutorial", "finishedLeagueTutorial", "finishedPowerUpsTutorial",
            "finishedChestsTutorial"
        };

        public string Id;
        public string PublicId;
        public string Name;
        public string CountryFlagId;
        public string RankId;
        public string LevelId;
        public string LeagueId;
        public string PreviousLeague;
        public List<string> Medals = new List<string>();
        public int AvailableNicknameChanges;
        public int LeagueScore;
        public DateTime NextLeagueReset;
        public string ActiveTankId;
        public string ActivePatternId;
        public string ActiveDecalId;
        public int TotalBattles;
        public int TotalWins;
        public int TotalLoses;
        public int TotalKills;
        public int TotalDeaths;
        public int TotalScore;
        public int ShotsFired;
        public int ShotsOnTarget;
        public int DistanceDriven;
        public int SoftCurrency;
        public int HardCurrency;
        public int Energy;
        public int MaxEnergy;
        public DateTime? NextEnergy;
        public int VipPoints;
        public DateTime? VipEndingDate;
        public DateTime? LastLoginDate;
        public DateTime? LastVipLoginDate;
        public DateTime? BannedUntil;
        public bool Paying;
        public bool BotFlag;
        public Dictionary<string, bool> TutorialFlags = new Dictionary<string, bool>();
        public int? LastLevelClanTutorialFinished;
        public bool ViewedPurchaseReward;
        public Dictionary<string, Dictionary<string, int>> Tanks = new Dictionary<string, Dictionary<string, int>>();
        public List<OwnedCustom> Decals = new List<OwnedCustom>();
        public List<OwnedCustom> Patterns = new List<OwnedCustom>();
        public List<OrderRecord> Orders = new List<OrderRecord>();
        public List<ChestSlotRecord> ChestSlots = new List<ChestSlotRecord>();
        public int NumberReceivedChests;
        public List<string> BattleDeck = new List<string>();
        public Dictionary<string, int> CardCollection = new Dictionary<string, int>();
        public Dictionary<string, AdStateRecord> AdsStates = new Dictionary<string, AdStateRecord>();
        public string ClanId;
        public string ClanName;
        public DateTime MissionsDay;
        public double MissionsUtcOffset;
        public List<DailyMissionRecord> DailyMissions = new List<DailyMissionRecord>();
        public DateTime PowerupShopUpdate;
        public bool PowerupShopSeen;
        public Dictionary<string, int> PowerupShop = new Dictionary<string, int>();
        public int PiggyLoad;
        public DateTime? PiggyExpiringDate;
        public int ExpiredPiggyBanks;
        /// <summary>Coupons: the running one and the ones queued after it, for discounts (iapCoupon) and
        /// VIP hard-currency rewards (hcVipReward).</summary>
        public CouponQueue DiscountCoupons = new CouponQueue();
        public CouponQueue HcRewardCoupons = new CouponQueue();
        /// <summary>Linked social accounts: platform ("facebook", "gamecenter", "googleplay") → social id.</summary>
        public Dictionary<string, string> SocialIds = new Dictionary<string, string>();

        /// <summary>Adds the energy recharged since the last look: one unit per recharge period up to the cap.</summary>
        public void RechargeEnergy(DateTime now, TimeSpan period)
        {
            if (Energy >= MaxEnergy)
            {
                NextEnergy = null;
                return;
            }
            if (NextEnergy == null)
            {
                NextEnergy = now + period;
                return;
            }
            while (Energy < MaxEnergy && NextEnergy.Value <= now)
            {
                Energy++;
                NextEnergy = NextEnergy.Value + period;
            }
            if (Energy >= MaxEnergy)
            {
                NextEnergy = null;
            }
        }

        static JsonNode Date(DateTime? date)
        {
            return date.HasValue ? JsonValue.Create(Json.Date(date.Value)) : null;
        }

        static JsonObject Custom(OwnedCustom custom, string key)
        {
            return new JsonObject
            {
                [key] = custom.Id,
                ["expiresAt"] = Date(custom.ExpiresAt),
                ["expiresAtNoVip"] = Date(custom.ExpiresAt),
                ["boughtTime"] = Date(custom.BoughtTime)
            };
        }

        public JsonObject OrderJson(OrderRecord order)
        {
            return new JsonObject
            {
                ["id"] = order.Id,
                ["itemId"] = order.ItemId,
                ["itemType"] = order.ItemType,
                ["claimed"] = order.Claimed,
                ["claimedAt"] = Date(order.ClaimedAt),
                ["deliverTime"] = Date(order.DeliverTime),
                ["deliverTimeNoVip"] = Date(order.DeliverTimeNoVip),
                ["timestamp"] = Date(order.Timestamp)
            };
        }

        public static JsonObject SlotJson(ChestSlotRecord slot)
        {
            if (slot == null)
            {
                return null;
            }
            return new JsonObject
            {
                ["itemId"] = slot.ItemId,
                ["rarity"] = slot.Rarity,
                ["timeOpened"] = Date(slot.TimeOpened),
                ["deliverTime"] = Date(slot.DeliverTime),
                ["deliverTimeNoVip"] = Date(slot.DeliverTimeNoVip)
            };
        }

        public JsonArray SlotsJson()
        {
            return new JsonArray(ChestSlots.Select(s => (JsonNode)SlotJson(s)).ToArray());
        }

        /// <summary>The public part of the profile (getUserPublicProfile).</summary>
        public JsonObject PublicJson()
        {
            return new JsonObject
            {
                ["publicId"] = PublicId,
                ["name"] = Name,
                ["countryFlagId"] = CountryFlagId,
                ["rankId"] = RankId,
                ["levelId"] = LevelId,
                ["leagueId"] = LeagueId,
                ["previousLeague"] = PreviousLeague,
                ["medals"] = new JsonArray(Medals.Select(m => (JsonNode)m).ToArray()),
                ["leagueScore"] = LeagueScore.ToString(),
                ["activeTankId"] = ActiveTankId,
                ["activePatternId"] = ActivePatternId,
                ["activeDecalId"] = ActiveDecalId,
                ["totalBattles"] = TotalBattles,
                ["totalWins"] = TotalWins,
                ["totalLoses"] = TotalLoses,
                ["totalKills"] = TotalKills,
                ["totalDeaths"] = TotalDeaths,
                ["totalScore"] = TotalScore,
                ["shotsFired"] = ShotsFired,
                ["shotsOnTarget"] = ShotsOnTarget,
                ["distanceDriven"] = DistanceDriven,
                ["clanId"] = ClanId,
                ["clanName"] = ClanName,
                ["battleDeck"] = new JsonArray(BattleDeck.Select(c => (JsonNode)c).ToArray()),
                ["tanks"] = TanksJson()
            };
        }

        JsonArray TanksJson()
        {
            return new JsonArray(Tanks.Select(t => (JsonNode)new JsonObject
            {
                ["tankId"] = t.Key,
                ["partsLevels"] = new JsonObject(t.Value.Select(p => new KeyValuePair<string, JsonNode>(p.Key, p.Value)))
            }).ToArray());
        }

        /// <summary>The whole profile as getUser answers it.</summary>
        public JsonObject ProfileJson()
        {
            var json = PublicJson();
            json["id"] = Id;
            json["availableNicknameChanges"] = AvailableNicknameChanges;
            json["subLeague"] = SubLeague;
            json["nextLeagueReset"] = Date(NextLeagueReset);
            json["softCurrency"] = SoftCurrency;
            json["hardCurrency"] = HardCurrency;
            json["energy"] = Energy;
            json["nextEnergy"] = Date(NextEnergy);
            json["vipPoints"] = VipPoints;
            json["vipEndingDate"] = Date(VipEndingDate);
            json["lastLoginDate"] = Date(LastLoginDate);
            json["lastVipLoginDate"] = Date(LastVipLoginDate);
            json["bannedUntil"] = Date(BannedUntil);
            json["paying"] = Paying;
            foreach (string tutorial in Tutorials)
            {
                bool done;
                TutorialFlags.TryGetValue(tutorial, out done);
                json[tutorial] = done;
            }
            json["lastLevelClanTutorialFinished"] = LastLevelClanTutorialFinished;
            json["viewedPurchaseReward"] = ViewedPurchaseReward;
            json["decals"] = new JsonArray(Decals.Select(d => (JsonNode)Custom(d, "decalId")).ToArray());
            json["patterns"] = new JsonArray(Patterns.Select(p => (JsonNode)Custom(p, "patternId")).ToArray());
            json["pendingOrders"] = new JsonArray(Orders.Where(o => !o.Claimed).Select(o => (JsonNode)OrderJson(o)).ToArray());
            json["chestSlots"] = SlotsJson();
            json["numberReceivedChests"] = NumberReceivedChests;
            json["cardCollection"] = new JsonObject(CardCollection.Select(c => new KeyValuePair<string, JsonNode>(c.Key, c.Value)));
            json["adsStates"] = new JsonObject(AdsStates.Select(a => new KeyValuePair<string, JsonNode>(a.Key, new JsonObject
            {
                ["cycleStartDate"] = Date(a.Value.CycleStartDate),
                ["cycleCount"] = a.Value.CycleCount
            })));
            json["activeCouponId"] = DiscountCoupons.ActiveId;
            json["activeCouponExpiringDate"] = Date(DiscountCoupons.ActiveExpiringDate);
            json["pendingCouponsIds"] = new JsonArray(DiscountCoupons.Pending.Select(id => (JsonNode)id).ToArray());
            json["activeVipHcRewardId"] = HcRewardCoupons.ActiveId;
            json["activeVipHcRewardExpiringDate"] = Date(HcRewardCoupons.ActiveExpiringDate);
            json["pendingVipHcRewardsIds"] = new JsonArray(HcRewardCoupons.Pending.Select(id => (JsonNode)id).ToArray());
            return json;
        }
    }
}
