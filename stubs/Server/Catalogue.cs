// Stand-in for the metagame catalogue service: the data file metadata.json (shape of
// HandlerResponses.Metagame), its SHA-1 and the lookups the routes need (prices, starting values).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Server
{
    public class Price
    {
        public int? Soft;
        public int? Hard;
        public string Iap;
        public int DeliverSeconds;
    }

    public class Catalogue
    {
        public readonly JsonObject Root;
        /// <summary>The catalogue as served: compact JSON text.</summary>
        public readonly string Json;
        public readonly string Shasum;

        public Catalogue(string json)
        {
            Root = (JsonObject)JsonNode.Parse(json);
            Json = Root.ToJsonString();
            using (var sha = SHA1.Create())
            {
                Shasum = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Json)).Select(b => b.ToString("x2")));
            }
        }

        public static Catalogue Load(string path)
        {
            return new Catalogue(File.ReadAllText(path));
        }

        JsonObject Section(params string[] path)
        {
            JsonNode node = Root;
            foreach (string key in path)
            {
                node = node == null ? null : node[key];
            }
            return node as JsonObject ?? new JsonObject();
        }

        public JsonObject Tanks { get { return Section("store", "tank"); } }
        public JsonObject Decals { get { return Section("store", "decal"); } }
        public JsonObject Patterns { get { return Section("store", "pattern"); } }
        public JsonObject Packs { get { return Section("store", "pack"); } }
        public JsonObject Chests { get { return Section("store", "chest"); } }
        public JsonObject Ranks { get { return Section("battle", "ranks"); } }
        public JsonObject Leagues { get { return Section("battle", "leagues"); } }
        public JsonObject PlayerLevels { get { return Section("battle", "playerLevels"); } }
        public JsonObject InitialUser { get { return Section("initialUser"); } }
        public JsonObject Game { get { return Section("game"); } }
        public JsonObject PiggyBank { get { return Section("store", "piggyBank"); } }
        public JsonObject DiscountCoupons { get { return Section("store", "iapCoupon"); } }
        public JsonObject HcRewardCoupons { get { return Section("store", "hcVipReward"); } }
        public JsonObject DailyMissions { get { return Section("dailyMissions", "missions"); } }
        public JsonObject PowerUpCards { get { return Section("powerUpCards", "cards"); } }

        public static int Int(JsonNode node, string key, int fallback = 0)
        {
            var value = node == null ? null : node[key];
            if (value == null)
            {
                return fallback;
            }
            return (int)Math.Round(value.GetValue<double>());
        }

        public static double Double(JsonNode node, string key)
        {
            var value = node == null ? null : node[key];
            return value == null ? 0 : value.GetValue<double>();
        }

        public static Price ReadPrice(JsonNode item)
        {
            var info = item == null ? null : item["purchaseInfo"];
            if (info == null)
            {
                return null;
            }
            return new Price
            {
                Soft = info["soft"] == null ? (int?)null : Int(info, "soft"),
                Hard = info["hard"] == null ? (int?)null : Int(info, "hard"),
                Iap = info["iap"] == null ? null : info["iap"].GetValue<string>(),
                DeliverSeconds = Int(info, "deliverTime")
            };
        }

        /// <summary>The id of the entry with the lowest value of the given field (the starting rank, level or league).</summary>
        public string Lowest(JsonObject section, string field)
        {
            return section.OrderBy(p => Int(p.Value, field)).Select(p => p.Key).FirstOrDefault();
        }

        /// <summary>A new user's tank: the lowest-tier tank that costs nothing.</summary>
        public string StarterTank()
        {
            return Tanks.Where(p =>
                {
                    var price = ReadPrice(p.Value);
                    return price == null || (price.Iap == null && price.Hard.GetValueOrDefault() == 0 && price.Soft.GetValueOrDefault() == 0);
                })
                .OrderBy(p => Int(p.Value, "tier"))
                .Select(p => p.Key)
                .FirstOrDefault() ?? Tanks.Select(p => p.Key).FirstOrDefault();
        }

        /// <summary>Finds an upgrade by id: its tank, part and level.</summary>
        public bool FindUpgrade(string upgradeId, out string tankId, out string part, out JsonNode upgrade)
        {
            foreach (var tank in Tanks)
            {
                var upgrades = tank.Value["upgrades"] as JsonObject;
                if (upgrades == null)
                {
                    continue;
                }
                foreach (var partList in upgrades)
                {
                    foreach (var item in partList.Value.AsArray())
                    {
                        if (string.Equals((string)item["id"], upgradeId, StringComparison.OrdinalIgnoreCase))
                        {
                            tankId = tank.Key;
                            part = partList.Key;
                            upgrade = item;
                            return true;
                        }
                    }
                }
            }
            tankId = null;
            part = null;
            upgrade = null;
            return false;
        }

        public static JsonNode Get(JsonObject section, string id)
        {
            if (id == null)
            {
                return null;
            }
            foreach (var pair in section)
            {
                if (string.Equals(pair.Key, id, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }
    }
}
