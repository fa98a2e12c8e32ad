// Stand-in for the metagame's coupon route: a VIP player claims the hard currency of the reward coupon running for him.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class CouponHandler
    {
        readonly GameState _state;

        public CouponHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.storeHandler.claimHcRewardCoupon", ClaimHcRewardCoupon);
        }

        /// <summary>The hours a coupon runs, from the catalogue's iapCoupon or hcVipReward entry.</summary>
        public static Func<string, int> Hours(JsonObject coupons)
        {
            return id => Catalogue.Int(Catalogue.Get(coupons, id), "expirationHours");
        }

        /// <summary>Only the user's running, unexpired reward coupon can be claimed, once, with VIP;
        /// its hard currency is added and the next queued coupon starts.</summary>
        JsonNode ClaimHcRewardCoupon(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string rewardId = Json.RequireId(body, "rewardId");
            var now = _state.Now;
            var rewards = _state.Catalogue.HcRewardCoupons;
            var coupons = user.HcRewardCoupons;
            coupons.Update(Hours(rewards), now);
            if (!string.Equals(coupons.ActiveId, rewardId, StringComparison.OrdinalIgnoreCase))
            {
                throw new HandlerException(404, "no running reward coupon " + rewardId);
            }
            if (!user.VipEndingDate.HasValue || user.VipEndingDate.Value <= now)
            {
                throw new HandlerException(403, "reward coupons are for VIP");
            }
            int hard = Catalogue.Int(Catalogue.Get(rewards, rewardId), "hcReward");
            StoreHandler.CheckBalance(body, "hardCurrency", user.HardCurrency, user.HardCurrency + hard);
            user.HardCurrency += hard;
            coupons.Finish(Hours(rewards), now);
            return new JsonObject
            {
                ["activeVipHcRewardId"] = coupons.ActiveId,
                ["activeVipHcRewardExpiringDate"] = coupons.ActiveExpiringDate.HasValue ? Json.Date(coupons.ActiveExpiringDate.Value) : null,
                ["pendingVipHcRewardsIds"] = new JsonArray(coupons.Pending.Select(id => (JsonNode)id).ToArray())
            };
        }
    }
}
