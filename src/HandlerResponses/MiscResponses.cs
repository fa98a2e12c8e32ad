/*
 * Declares field-only types for chests, power-up cards, the power-up shop, seasonal check-in
 * events and chest reward payloads. PowerupShopItem is the one type with logic: it ranks its
 * rarity string as an int and asks App.PowerupShopManager for its price on each read. Reward
 * amounts in the event types are nullable ints, so a crate kind that a reward does not grant stays
 * null rather than 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HandlerResponses {
    public class Chests {
        public List<UniqueId> order;

        //find what chest you will receive in the fifth slot. If a key is missing, all subsequent slots are of the same type
        //1 -> basic
        //5 -> silver
        //25 -> golden
        //50 -> diamond
        public Dictionary<string, UniqueId> cycle;
    }

    public class PowerUpCards {
        public Dictionary<UniqueId, PowerUpCard> cards;
    }

    public class PowerUpCard {
        public string name;
        public int tier;
        public string rarity;
    }

    public class Order {
        public UniqueId orderId;
        public ChestRewards chestRewards;
    }

    public class PowerupShop {
        public bool isNew;
        public DateTime updateDate;
        public PowerupShopItems shop;
    }

    public class PowerupShopItems {
        public PowerupShopItem[] powerups;
    }

    [Serializable]
    public class PowerupShopItem {
        public UniqueId id;
        public int timesBought;

        public string name;
        public int tier;
        public string rarity;

        /// <summary>
        /// Uses an ordinal, case-sensitive match: "Legendary" gives 2 and "Rare" gives 1. Anything
        /// else, including null, "rare" or an unknown tier, falls through to 0, so sorting by this
        /// puts unrecognized rarities with the lowest.
        /// </summary>
        public int rarityInt {
            get {
                if (this.rarity == "Legendary")
                    return 2;
                
                if (this.rarity == "Rare")
                    return 1;

                return 0;
            }
        }

        /// <summary>
        /// Not stored: each read calls App.PowerupShopManager.GetPrice with this item, so the
        /// result is recomputed on every access and reflects that manager's state at the time.
        /// </summary>
        public int price {
            get { return App.PowerupShopManager.GetPrice(this); }
        }
    }

    public class XmasEventBigReward {
        public XmasEventReward reward;
        public string key;
    }

    public class XmasEvent {
        public DateTime startDate;
        public bool enabled;
        public int dayIndex;
        public List<string> collectedRewards;
        public List<XmasEventReward> rewards;
        public List<XmasEventReward> bigRewards;
        public XmasEventReward reward;
    }

    /// <summary>
    /// Has the same crate and currency fields as CheckInReward plus nCheckins. The two types are
    /// separate, so a value of one cannot be used where the other is expected.
    /// </summary>
    public class XmasEventReward {
        public int? nCheckins;
        public int? diamondCrate;
        public int? platinumCrate;
        public int? goldCrate;
        public int? bronzeCrate;
        public int? silverCrate;
        public int? hardCurrency;
        public int? softCurrency;
    }

    public class CheckInEvent {
        /// <summary>
        /// These DateTime fields are not nullable, so an unset date reads as DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime startDate;
        public DateTime lastCollectedDate;
        public DateTime endDate;
        public bool enabled;
        public int rewardsCollected;
        public List<CheckInReward> rewards;
        public CheckInReward reward;
    }

    public class CheckInReward {
        public int? diamondCrate;
        public int? platinumCrate;
        public int? goldCrate;
        public int? bronzeCrate;
        public int? silverCrate;
        public int? hardCurrency;
        public int? softCurrency;
    }

    public class ChestRewards {
        public Dictionary<UniqueId, Amount> cards;
        public int softCurrency;
        public int hardCurrency;
        public string error;
        public UniqueId chestId; //for debugging purposes
    }

    public class PowerupShopStats {
        public int priceMultiplier;
        public Dictionary<string, PowerupShopInfoElement> info;
        public bool tankTierPriceReduction;
    }

    public class PowerupShopInfoElement {
        public int basePrice;
        public int buyLimitation;
        public int shopAmount;
    }

    [System.Serializable]
    public class Amount {
        public int amount;
    }

    public class ChestSlots {
        public List<UserProfile.ChestSlot> chestSlots;
    }
}
