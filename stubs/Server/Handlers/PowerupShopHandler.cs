// Stand-in for the metagame's power-up shop: a daily selection of cards per rarity, bought for soft
// currency at a price that grows with each purchase, up to the rarity's limit.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class PowerupShopHandler
    {
        const string Prefix = "metagame.storeHandler.";
        readonly GameState _state;

        public PowerupShopHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getPowerupShop", GetPowerupShop);
            pomelo.Register(Prefix + "buyPowerup", BuyPowerup);
        }

        JsonNode Stats { get { return _state.Catalogue.Root["powerupShop"]; } }

        /// <summary>The shop changes at 00:00 UTC: shopAmount random cards of each rarity.</summary>
        void Refresh(UserRecord user)
        {
            var now = _state.Now;
            if (user.PowerupShopUpdate > now)
            {
                return;
            }
            user.PowerupShopUpdate = DateTime.SpecifyKind(now.Date.AddDays(1), DateTimeKind.Utc);
            user.PowerupShopSeen = false;
            user.PowerupShop.Clear();
            var info = Stats?["info"] as JsonObject ?? new JsonObject();
            foreach (var rarity in info)
            {
                var pool = _state.Catalogue.PowerUpCards.Where(c => (string)c.Value["rarity"] == rarity.Key).Select(c => c.Key.ToLowerInvariant())
                    .OrderBy(c => _state.Random.Next()).Take(Catalogue.Int(rarity.Value, "shopAmount"));
                foreach (string card in pool)
                {
                    user.PowerupShop[card] = 0;
                }
            }
        }

        JsonNode GetPowerupShop(Session session, JsonObject body)
        {
            var user = _state.User(body);
            Refresh(user);
            var cards = _state.Catalogue.PowerUpCards;
            var items = new JsonArray(user.PowerupShop.Select(p =>
            {
                var card = Catalogue.Get(cards, p.Key);
                return (JsonNode)new JsonObject
                {
                    ["id"] = p.Key,
                    ["timesBought"] = p.Value,
                    ["name"] = (string)card?["name"],
                    ["tier"] = Catalogue.Int(card, "tier"),
                    ["rarity"] = (string)card?["rarity"]
                };
            }).ToArray());
            var reply = new JsonObject
            {
                ["isNew"] = !user.PowerupShopSeen,
                ["updateDate"] = Json.Date(user.PowerupShopUpdate),
                ["shop"] = new JsonObject { ["powerups"] = items }
            };
            user.PowerupShopSeen = true;
            return reply;
        }

        /// <summary>Price: basePrice × priceMultiplier^timesBought, scaled by the best owned tank's
        /// tier / 5 when tankTierPriceReduction is on.</summary>
        JsonNode BuyPowerup(Session session, JsonObject body)
        {
            var user = _state.User(body);
            Refresh(user);
            string id = Json.RequireId(body, "powerupId");
            int bought;
            if (!user.PowerupShop.TryGetValue(id, out bought))
            {
                throw new HandlerException(404, "power-up not in today's shop");
            }
            var rarity = Stats["info"][(string)Catalogue.Get(_state.Catalogue.PowerUpCards, id)["rarity"]];
            if (bought >= Catalogue.Int(rarity, "buyLimitation"))
            {
                throw new HandlerException(403, "buy limit reached");
            }
            int price = Catalogue.Int(rarity, "basePrice") * (int)Math.Pow(Catalogue.Int(Stats, "priceMultiplier", 1), bought);
            if (Stats["tankTierPriceReduction"] != null && (bool)Stats["tankTierPriceReduction"])
            {
                int maxTier = user.Tanks.Keys.Select(t => Catalogue.Int(Catalogue.Get(_state.Catalogue.Tanks, t), "tier")).DefaultIfEmpty(1).Max();
                price = (int)Math.Round(price * maxTier / 5.0, MidpointRounding.ToEven);
            }
            if (user.SoftCurrency < price)
            {
                throw new HandlerException(403, "not enough currency");
            }
            user.SoftCurrency -= price;
            user.PowerupShop[id] = bought + 1;
            int owned;
            user.CardCollection.TryGetValue(id, out owned);
            user.CardCollection[id] = owned + 1;
            return new JsonObject { ["softCurrency"] = user.SoftCurrency };
        }
    }
}
