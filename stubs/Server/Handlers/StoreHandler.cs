// Stand-in for the metagame's storeHandler: orders priced from the catalogue (buyItem), delivery and
// skip cost (claimItem), VIP login points; plus the user routes that move currency (watchedAd) and the
// store app's notice of a paid purchase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class StoreHandler
    {
        const string Prefix = "metagame.storeHandler.";
        readonly GameState _state;
        readonly HashSet<string> _paidOrders = new HashSet<string>();

        public StoreHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "buyItem", BuyItem);
            pomelo.Register(Prefix + "claimItem", ClaimItem);
            pomelo.Register(Prefix + "askForVipPointsLogin", AskForVipPointsLogin);
            pomelo.Register("metagame.userHandler.watchedAd", WatchedAd);
        }

        /// <summary>The client sends the balance it believes in; a different one means its state is
        /// stale and it must resync ("mismatch"). Either the value before or after the change is accepted.</summary>
        internal static void CheckBalance(JsonObject body, string key, int before, int after)
        {
            int? claimed = Json.Int(body, key);
            if (claimed.HasValue && claimed.Value != before && claimed.Value != after)
            {
                throw new HandlerException(409, key + " mismatch: client " + claimed.Value + ", server " + before);
            }
        }

        JsonNode ItemOf(string type, string itemId, out Price price, out int deliverSeconds, UserRecord user)
        {
            var catalogue = _state.Catalogue;
            JsonNode item;
            switch (type)
            {
                case "tank": item = Catalogue.Get(catalogue.Tanks, itemId); break;
                case "decal": item = Catalogue.Get(catalogue.Decals, itemId); break;
                case "pattern": item = Catalogue.Get(catalogue.Patterns, itemId); break;
                case "pack": item = Pack(itemId); break;
                case "upgrade":
                    string tankId;
                    string part;
                    if (!catalogue.FindUpgrade(itemId, out tankId, out part, out item))
                    {
                        item = null;
                        break;
                    }
                    Dictionary<string, int> levels;
                    if (!user.Tanks.TryGetValue(tankId, out levels))
                    {
                        throw new HandlerException(403, "tank not owned");
                    }
                    if (Catalogue.Int(item, "level") != levels[part] + 1)
                    {
                        throw new HandlerException(403, "upgrade out of order");
                    }
                    if (user.Orders.Any(o => !o.Claimed && o.ItemType == "upgrade"))
                    {
                        throw new HandlerException(403, "an upgrade is already in progress");
                    }
                    break;
                default:
                    throw new HandlerException(400, "unknown item type " + type);
            }
            if (item == null)
            {
                throw new HandlerException(404, "unknown " + type + " " + itemId);
            }
            price = Catalogue.ReadPrice(item) ?? new Price();
            if (type == "decal" || type == "pattern")
            {
                // Customs cost their price once per tier of the best tank owned.
                int tier = user.Tanks.Keys.Select(id => Catalogue.Int(Catalogue.Get(catalogue.Tanks, id), "tier")).DefaultIfEmpty(1).Max();
                price.Soft *= tier;
                price.Hard *= tier;
            }
            deliverSeconds = price.DeliverSeconds;
            return item;
        }

        /// <summary>Charges the price in the asked currency and opens an order that is delivered after
        /// the item's delivery time (upgrades faster with VIP). Packs are delivered at once, and the
        /// chests they hold are opened into chestRewards.</summary>
        JsonNode BuyItem(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string type = Json.RequireStr(body, "type");
            string itemId = Json.RequireId(body, "itemId");
            Price price;
            int deliverSeconds;
            var item = ItemOf(type, itemId, out price, out deliverSeconds, user);
            if (type == "tank" && user.Tanks.ContainsKey(itemId))
            {
                throw new HandlerException(403, "tank already owned");
            }

            int soft = 0;
            int hard = 0;
            switch (Json.Str(body, "currencyType"))
            {
                case "soft":
                    if (!price.Soft.HasValue) throw new HandlerException(403, "not sold for soft currency");
                    soft = price.Soft.Value;
                    break;
                case "hard":
                    if (!price.Hard.HasValue) throw new HandlerException(403, "not sold for hard currency");
                    hard = price.Hard.Value;
                    break;
                case "freeIap":
                    if (price.Iap == null || !user.Paying) throw new HandlerException(403, "no free purchase");
                    break;
                default:
                    // Paid in the store app: the order waits for the payment to be acknowledged.
                    if (price.Iap == null) throw new HandlerException(403, "no currency given");
                    throw new HandlerException(402, "payment required");
            }
            var now = _state.Now;
            // A pack that a discount coupon maps another to is sold only with that coupon running, to a VIP; it uses the coupon up.
            var coupons = _state.Catalogue.DiscountCoupons;
            string coupon = type != "pack" ? null : coupons.Where(c => (c.Value["couponerizingMap"] as JsonObject ?? new JsonObject())
                .Any(m => string.Equals((string)m.Value, itemId, StringComparison.OrdinalIgnoreCase))).Select(c => c.Key).FirstOrDefault();
            if (coupon != null)
            {
                user.DiscountCoupons.Update(CouponHandler.Hours(coupons), now);
                if (!string.Equals(user.DiscountCoupons.ActiveId, coupon, StringComparison.OrdinalIgnoreCase) || !(user.VipEndingDate > now))
                {
                    throw new HandlerException(403, "no running coupon " + coupon + " for a VIP");
                }
            }
            CheckBalance(body, "softCurrency", user.SoftCurrency, user.SoftCurrency - soft);
            CheckBalance(body, "hardCurrency", user.HardCurrency, user.HardCurrency - hard);
            if (user.SoftCurrency < soft || user.HardCurrency < hard)
            {
                throw new HandlerException(403, "not enough currency");
            }
            user.SoftCurrency -= soft;
            user.HardCurrency -= hard;
            if (coupon != null)
            {
                user.DiscountCoupons.Finish(CouponHandler.Hours(coupons), now);
            }

            double speed = type == "upgrade" ? Vip.Level(_state.Catalogue, user, now, "upgradeSpeedMultiplier", 1) : 1;
            var order = new OrderRecord
            {
                Id = _state.NewId(),
                ItemId = itemId,
                ItemType = type,
                Timestamp = now,
                DeliverTimeNoVip = now.AddSeconds(deliverSeconds),
                DeliverTime = now.AddSeconds(deliverSeconds / Math.Max(speed, 1))
            };
            user.Orders.Add(order);
            if (type == "upgrade")
            {
                _state.PiggyDeposit(user, "upgradeDeposit");
            }
            var reply = new JsonObject { ["orderId"] = order.Id };
            // Packs, and items with no delivery time (which the client claims by itself without a
            // claimItem), are delivered at once.
            if (type == "pack" || deliverSeconds == 0)
            {
                reply["chestRewards"] = Deliver(user, order);
            }
            return reply;
        }

        /// <summary>Claims a delivered order, or skips the rest of its wait for hard currency
        /// (tiered per-second cost from the catalogue's skipDeliveryCostTable, rounded up), priced at
        /// the client's claim time (timestamp, never later than now): the wait left to its (VIP)
        /// delivery time, free for VIP under 180 seconds.</summary>
        JsonNode ClaimItem(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string orderId = Json.RequireId(body, "orderId");
            var order = user.Orders.FirstOrDefault(o => o.Id == orderId);
            if (order == null)
            {
                throw new HandlerException(404, "unknown order");
            }
            if (order.Claimed)
            {
                throw new HandlerException(403, "order already claimed");
            }
            var now = _state.Now;
            var at = Json.Time(body, "timestamp") ?? now;
            if (at > now || at < order.Timestamp)
            {
                at = now;
            }
            var remaining = order.DeliverTime - at;
            bool vip = user.VipEndingDate.HasValue && user.VipEndingDate.Value > now;
            int cost = remaining > TimeSpan.Zero && !(vip && remaining.TotalSeconds <= 180) ? SkipCost(remaining) : 0;
            CheckBalance(body, "hardCurrency", user.HardCurrency, user.HardCurrency - cost);
            if (user.HardCurrency < cost)
            {
                throw new HandlerException(403, "not enough currency");
            }
            user.HardCurrency -= cost;
            Deliver(user, order);
            return new JsonObject { ["hardCurrency"] = user.HardCurrency };
        }

        public int SkipCost(TimeSpan remaining)
        {
            var table = (_state.Catalogue.Game["skipDeliveryCostTable"] as JsonArray ?? new JsonArray())
                .Select(n => new { Start = Catalogue.Int(n, "time_sec"), PerSecond = Catalogue.Double(n, "cost_seconds") })
                .OrderByDescending(t => t.Start);
            double seconds = Math.Max(0, remaining.TotalSeconds);
            double cost = 0;
            foreach (var tier in table)
            {
                if (seconds > tier.Start)
                {
                    cost += (seconds - tier.Start) * tier.PerSecond;
                    seconds = tier.Start;
                }
            }
            return (int)Math.Ceiling(cost);
        }

        /// <summary>Gives the ordered item to the user and marks the order claimed.</summary>
        JsonObject Deliver(UserRecord user, OrderRecord order)
        {
            var catalogue = _state.Catalogue;
            var now = _state.Now;
            order.Claimed = true;
            order.ClaimedAt = now;
            switch (order.ItemType)
            {
                case "tank":
                    user.Tanks[order.ItemId] = GameState.NewPartsLevels();
                    break;
                case "upgrade":
                    string tankId;
                    string part;
                    JsonNode upgrade;
                    catalogue.FindUpgrade(order.ItemId, out tankId, out part, out upgrade);
                    user.Tanks[tankId][part] = Catalogue.Int(upgrade, "level");
                    break;
                case "decal":
                    AddCustom(user.Decals, order.ItemId, Catalogue.Get(catalogue.Decals, order.ItemId), now);
                    break;
                case "pattern":
                    AddCustom(user.Patterns, order.ItemId, Catalogue.Get(catalogue.Patterns, order.ItemId), now);
                    break;
                case "pack":
                    return OpenPack(user, Pack(order.ItemId), now);
            }
            return null;
        }

        /// <summary>The store app's notice that a product was paid (its order id, and the user id the game put in the
        /// purchase payload): the catalogue pack sold for that product is opened for the user, once per order; a
        /// subscription (with the store's expiry) runs VIP to that expiry. The first paid purchase makes the user a
        /// paying one: the paying energy cap, filled, and the first purchase bonus.</summary>
        public bool PurchasePaid(string userId, string sku, string orderId, DateTime? expiry)
        {
            UserRecord user;
            var pack = _state.Catalogue.Packs.Select(p => p.Value).FirstOrDefault(p => (Catalogue.ReadPrice(p) ?? new Price()).Iap == sku);
            if ((pack == null && !expiry.HasValue) || string.IsNullOrEmpty(orderId) || userId == null || !_state.Users.TryGetValue(userId, out user))
            {
                return false;
            }
            if (_paidOrders.Add(orderId))
            {
                if (!user.Paying)
                {
                    var game = _state.Catalogue.Game;
                    var bonus = game["firstIapBonus"];
                    string pattern = ((string)bonus["pattern"]).ToLowerInvariant();
                    user.Paying = true;
                    user.MaxEnergy = Catalogue.Int(game["maxEnergy"], "payingPlayer", user.MaxEnergy);
                    user.Energy = Math.Max(user.Energy, user.MaxEnergy);
                    user.HardCurrency += Catalogue.Int(bonus, "hardCurrency");
                    AddCustom(user.Patterns, pattern, Catalogue.Get(_state.Catalogue.Patterns, pattern), _state.Now);
                }
                if (pack != null)
                {
                    OpenPack(user, pack, _state.Now);
                }
                if (expiry.HasValue && !(user.VipEndingDate >= expiry))
                {
                    user.VipEndingDate = expiry;
                }
            }
            return true;
        }

        /// <summary>A catalogue pack, or the pack of a remote offer.</summary>
        JsonNode Pack(string id)
        {
            var offer = Catalogue.Get(PurchaseHandler.Offers(_state.Catalogue), id);
            return Catalogue.Get(_state.Catalogue.Packs, id) ?? (offer == null ? null : offer["pack"]);
        }

        /// <summary>A custom bought again while owned runs longer from its current end.</summary>
        static void AddCustom(List<OwnedCustom> owned, string id, JsonNode item, DateTime now)
        {
            var hours = Catalogue.Double(item, "durationHours");
            var custom = owned.FirstOrDefault(c => c.Id == id);
            if (custom == null || custom.ExpiresAt < now)
            {
                owned.Remove(custom);
                owned.Add(new OwnedCustom { Id = id, BoughtTime = now, ExpiresAt = now.AddHours(hours) });
            }
            else
            {
                custom.ExpiresAt = custom.ExpiresAt.AddHours(hours);
            }
        }

        JsonObject OpenPack(UserRecord user, JsonNode pack, DateTime now)
        {
            var catalogue = _state.Catalogue;
            foreach (var tank in Ids(pack, "tanks"))
            {
                if (!user.Tanks.ContainsKey(tank))
                {
                    user.Tanks[tank] = GameState.NewPartsLevels();
                }
            }
            foreach (var decal in Ids(pack, "decals"))
            {
                AddCustom(user.Decals, decal, Catalogue.Get(catalogue.Decals, decal), now);
            }
            foreach (var pattern in Ids(pack, "patterns"))
            {
                AddCustom(user.Patterns, pattern, Catalogue.Get(catalogue.Patterns, pattern), now);
            }
            user.SoftCurrency += Catalogue.Int(pack, "soft");
            user.HardCurrency += Catalogue.Int(pack, "hard");
            // As the game applies it: a grant of at least the paying player's cap fills the tank, no grant fills it past its cap.
            int energy = Catalogue.Int(pack, "energy");
            int full = energy >= Catalogue.Int(catalogue.Game["maxEnergy"], "payingPlayer", int.MaxValue) ? user.MaxEnergy : user.Energy + energy;
            user.Energy = Math.Max(user.Energy, Math.Min(full, user.MaxEnergy));
            user.VipPoints += Catalogue.Int(pack, "vipPoints");
            user.AvailableNicknameChanges += Catalogue.Int(pack, "nicknameChanges");
            foreach (var coupon in Ids(pack, "coupons"))
            {
                user.DiscountCoupons.Add(coupon, CouponHandler.Hours(catalogue.DiscountCoupons), now);
            }
            foreach (var coupon in Ids(pack, "hcVipRewards"))
            {
                user.HcRewardCoupons.Add(coupon, CouponHandler.Hours(catalogue.HcRewardCoupons), now);
            }
            int vipDays = Catalogue.Int(pack, "vipDays");
            if (vipDays > 0)
            {
                var from = user.VipEndingDate.HasValue && user.VipEndingDate.Value > now ? user.VipEndingDate.Value : now;
                user.VipEndingDate = from.AddDays(vipDays);
            }
            JsonObject rewards = null;
            foreach (var chest in Ids(pack, "chests"))
            {
                rewards = Rewards.Merge(rewards, Rewards.OpenChest(_state, user, chest));
            }
            return rewards;
        }

        static IEnumerable<string> Ids(JsonNode node, string key)
        {
            var list = node == null ? null : node[key] as JsonArray;
            return list == null ? Enumerable.Empty<string>() : list.Select(n => ((string)n).ToLowerInvariant());
        }

        /// <summary>Login points: one per new day since the last VIP login (three with VIP), counted in
        /// the player's time zone (tz = minutes from UTC).</summary>
        JsonNode AskForVipPointsLogin(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var now = _state.Now;
            var zone = TimeSpan.FromMinutes(Json.Number(body, "tz") ?? 0);
            int oldPoints = user.VipPoints;
            var game = _state.Catalogue.Game["vipInfo"];
            if (!user.LastVipLoginDate.HasValue || (now + zone).Date > (user.LastVipLoginDate.Value + zone).Date)
            {
                bool vip = user.VipEndingDate.HasValue && user.VipEndingDate.Value > now;
                user.VipPoints += Catalogue.Int(game, vip ? "loginBonusVip" : "loginBonusNoVip");
                user.LastVipLoginDate = now;
            }
            return new JsonObject
            {
                ["oldVipPoints"] = oldPoints,
                ["newVipPoints"] = user.VipPoints,
                ["lastLoginDate"] = user.LastLoginDate.HasValue ? Json.Date(user.LastLoginDate.Value) : null,
                ["lastVipLoginDate"] = Json.Date(user.LastVipLoginDate.Value)
            };
        }

        /// <summary>Rewards one view of an ad placement, at most cycleLimit views per cycle.</summary>
        JsonNode WatchedAd(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string adId = Json.RequireId(body, "adid");
            var ads = _state.Catalogue.Game["ads"] as JsonObject ?? new JsonObject();
            var ad = Catalogue.Get(ads, adId);
            if (ad == null)
            {
                throw new HandlerException(404, "unknown ad placement");
            }
            var now = _state.Now;
            AdStateRecord adState;
            if (!user.AdsStates.TryGetValue(adId, out adState))
            {
                adState = new AdStateRecord();
                user.AdsStates[adId] = adState;
            }
            if (!adState.CycleStartDate.HasValue || now - adState.CycleStartDate.Value >= TimeSpan.FromHours(Catalogue.Int(ad, "cycleDurationHours")))
            {
                adState.CycleStartDate = now;
                adState.CycleCount = 0;
            }
            if (adState.CycleCount >= Catalogue.Int(ad, "cycleLimit"))
            {
                throw new HandlerException(403, "ad limit reached");
            }
            int soft = Catalogue.Int(ad, "softCurrency");
            int hard = Catalogue.Int(ad, "hardCurrency");
            CheckBalance(body, "softCurrency", user.SoftCurrency, user.SoftCurrency + soft);
            CheckBalance(body, "hardCurrency", user.HardCurrency, user.HardCurrency + hard);
            adState.CycleCount++;
            user.SoftCurrency += soft;
            user.HardCurrency += hard;
            user.Energy += Catalogue.Int(ad, "energy");
            return new JsonObject();
        }
    }
}
