// Stand-in for the metagame's reward rules: VIP level lookups and chest contents drawn from the catalogue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Server.State
{
    public static class Vip
    {
        /// <summary>A field of the user's VIP level (the highest level whose points are reached),
        /// or the fallback when the user has no running VIP time.</summary>
        public static double Level(Catalogue catalogue, UserRecord user, DateTime now, string field, double fallback)
        {
            if (!user.VipEndingDate.HasValue || user.VipEndingDate.Value <= now)
            {
                return fallback;
            }
            var levels = catalogue.Game["vipInfo"]?["vipLevels"] as JsonArray;
            var level = levels?.Where(l => Catalogue.Int(l, "vipPointsNeeded") <= user.VipPoints)
                .OrderByDescending(l => Catalogue.Int(l, "vipPointsNeeded")).FirstOrDefault();
            return level == null ? fallback : Catalogue.Double(level, field);
        }
    }

    public static class Rewards
    {
        /// <summary>Draws a chest's contents (currency between its bounds, nCards cards with at least
        /// minLegendaryCards legendary and minRareCards rare ones), gives them to the user and answers
        /// them in the shape of HandlerResponses.ChestRewards.</summary>
        public static JsonObject OpenChest(GameState state, UserRecord user, string chestId)
        {
            var chest = Catalogue.Get(state.Catalogue.Chests, chestId);
            if (chest == null)
            {
                throw new Pomelo.HandlerException(404, "unknown chest " + chestId);
            }
            var random = state.Random;
            int soft = random.Next(Catalogue.Int(chest, "minSoftCurrency"), Catalogue.Int(chest, "maxSoftCurrency") + 1);
            int hard = random.Next(Catalogue.Int(chest, "minHardCurrency"), Catalogue.Int(chest, "maxHardCurrency") + 1);
            var cards = state.Catalogue.PowerUpCards.Select(p => new { Id = p.Key.ToLowerInvariant(), Rarity = (string)p.Value["rarity"] }).ToList();
            var drawn = new Dictionary<string, int>();
            int total = Catalogue.Int(chest, "nCards");
            int legendary = Catalogue.Int(chest, "minLegendaryCards");
            int rare = Catalogue.Int(chest, "minRareCards");
            for (int i = 0; i < total && cards.Count > 0; i++)
            {
                string rarity = i < legendary ? "Legendary" : i < legendary + rare ? "Rare" : null;
                var pool = cards.Where(c => rarity == null || c.Rarity == rarity).ToList();
                if (pool.Count == 0)
                {
                    pool = cards;
                }
                string id = pool[random.Next(pool.Count)].Id;
                int count;
                drawn.TryGetValue(id, out count);
                drawn[id] = count + 1;
            }
            user.SoftCurrency += soft;
            user.HardCurrency += hard;
            foreach (var card in drawn)
            {
                int owned;
                user.CardCollection.TryGetValue(card.Key, out owned);
                user.CardCollection[card.Key] = owned + card.Value;
            }
            return new JsonObject
            {
                ["cards"] = new JsonObject(drawn.Select(c => new KeyValuePair<string, JsonNode>(c.Key, new JsonObject { ["amount"] = c.Value }))),
                ["softCurrency"] = soft,
                ["hardCurrency"] = hard,
                ["chestId"] = chestId
            };
        }

        public static JsonObject Merge(JsonObject total, JsonObject more)
        {
            if (total == null)
            {
                return more;
            }
            total["softCurrency"] = (int)total["softCurrency"] + (int)more["softCurrency"];
            total["hardCurrency"] = (int)total["hardCurrency"] + (int)more["hardCurrency"];
            var cards = (JsonObject)total["cards"];
            foreach (var card in (JsonObject)more["cards"])
            {
                int amount = cards[card.Key] == null ? 0 : (int)cards[card.Key]["amount"];
                cards[card.Key] = new JsonObject { ["amount"] = amount + (int)card.Value["amount"] };
            }
            return total;
        }
    }
}
