// Stand-in for the metagame's calendar events (events.json): the daily check-in calendar and the
// holiday event, one check-in per UTC day while the event runs, crates kept until the client claims them.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class EventsHandler
    {
        static readonly string[] Crates = { "bronzeCrate", "silverCrate", "goldCrate", "platinumCrate", "diamondCrate" };
        readonly GameState _state;
        readonly JsonObject _events;
        DateTime? _checkInStart;
        DateTime? _xmasStart;

        public EventsHandler(GameState state, string path)
        {
            _state = state;
            _events = (JsonObject)JsonNode.Parse(File.ReadAllText(path));
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.storeHandler.getCheckInRewards", GetCheckInRewards);
            pomelo.Register("metagame.userHandler.claimCheckInRewardChest", (session, body) => ClaimChests(body, u => u.CheckInChests));
            pomelo.Register("metagame.storeHandler.getXmasEvent", GetXmasEvent);
            pomelo.Register("metagame.storeHandler.xmasEventCollectBigReward", XmasEventCollectBigReward);
            pomelo.Register("metagame.userHandler.claimXmasEventChest", (session, body) => ClaimChests(body, u => u.XmasChests));
        }

        /// <summary>An event's first day: its configured date, else the day it was first asked for.</summary>
        DateTime Start(JsonNode config, ref DateTime? start)
        {
            if (!start.HasValue)
            {
                string date = (string)config["startDate"];
                start = date != null ? DateTime.Parse(date, null, System.Globalization.DateTimeStyles.AdjustToUniversal) : _state.Now.Date;
            }
            return start.Value;
        }

        bool Running(JsonNode config, DateTime start)
        {
            var end = start.AddDays(((JsonArray)config["rewards"]).Count);
            return (bool)config["enabled"] && _state.Now >= start && _state.Now < end;
        }

        static bool CheckedInToday(DateTime? last, DateTime now)
        {
            return last.HasValue && last.Value.Date == now.Date;
        }

        /// <summary>Gives a reward's currencies and keeps its crates (as chest ids) for the claim.</summary>
        void Grant(UserRecord user, JsonNode reward, System.Collections.Generic.List<string> chests)
        {
            user.SoftCurrency += Catalogue.Int(reward, "softCurrency");
            user.HardCurrency += Catalogue.Int(reward, "hardCurrency");
            foreach (string crate in Crates)
            {
                for (int i = 0; i < Catalogue.Int(reward, crate); i++)
                {
                    chests.Add((string)_events["crates"][crate]);
                }
            }
        }

        JsonNode GetCheckInRewards(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var config = _events["checkIn"];
            var start = Start(config, ref _checkInStart);
            var rewards = (JsonArray)config["rewards"];
            JsonNode reward = null;
            if (Running(config, start) && !CheckedInToday(user.CheckInLastDate, _state.Now) && user.CheckInsCollected < rewards.Count)
            {
                reward = rewards[user.CheckInsCollected].DeepClone();
                user.CheckInsCollected++;
                user.CheckInLastDate = _state.Now;
                Grant(user, reward, user.CheckInChests);
            }
            var json = new JsonObject
            {
                ["startDate"] = Json.Date(start),
                ["endDate"] = Json.Date(start.AddDays(rewards.Count)),
                ["enabled"] = (bool)config["enabled"],
                ["rewardsCollected"] = user.CheckInsCollected,
                ["rewards"] = rewards.DeepClone(),
                ["reward"] = reward
            };
            if (user.CheckInLastDate.HasValue)
            {
                json["lastCollectedDate"] = Json.Date(user.CheckInLastDate.Value);
            }
            return json;
        }

        JsonObject XmasJson(UserRecord user, JsonNode config, DateTime start, JsonNode reward)
        {
            return new JsonObject
            {
                ["startDate"] = Json.Date(start),
                ["enabled"] = (bool)config["enabled"],
                ["dayIndex"] = Math.Max(0, user.XmasCheckIns - 1),
                ["collectedRewards"] = new JsonArray(user.XmasCollected.Select(k => (JsonNode)k).ToArray()),
                ["rewards"] = config["rewards"].DeepClone(),
                ["bigRewards"] = config["bigRewards"].DeepClone(),
                ["reward"] = reward
            };
        }

        /// <summary>The first check-in of a day while the event runs moves dayIndex on and pays that
        /// day's reward (answered once, in "reward").</summary>
        JsonNode GetXmasEvent(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var config = _events["xmas"];
            var start = Start(config, ref _xmasStart);
            var rewards = (JsonArray)config["rewards"];
            JsonNode reward = null;
            if (Running(config, start) && !CheckedInToday(user.XmasLastDate, _state.Now) && user.XmasCheckIns < rewards.Count)
            {
                reward = rewards[user.XmasCheckIns].DeepClone();
                user.XmasCheckIns++;
                user.XmasLastDate = _state.Now;
                Grant(user, reward, user.XmasChests);
            }
            return XmasJson(user, config, start, reward);
        }

        /// <summary>Pays the first big reward not yet taken whose check-in count is reached; its key
        /// is its index.</summary>
        JsonNode XmasEventCollectBigReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var bigRewards = (JsonArray)_events["xmas"]["bigRewards"];
            for (int i = 0; i < bigRewards.Count; i++)
            {
                string key = i.ToString();
                if (!user.XmasCollected.Contains(key) && user.XmasCheckIns >= Catalogue.Int(bigRewards[i], "nCheckins"))
                {
                    user.XmasCollected.Add(key);
                    Grant(user, bigRewards[i], user.XmasChests);
                    return new JsonObject { ["reward"] = bigRewards[i].DeepClone(), ["key"] = key };
                }
            }
            throw new HandlerException(403, "no big reward reached");
        }

        /// <summary>Opens every crate the event has given and not yet been claimed
        /// (HandlerResponses.ClanWrapper.ClanWarRewards).</summary>
        JsonNode ClaimChests(JsonObject body, Func<UserRecord, System.Collections.Generic.List<string>> pending)
        {
            var user = _state.User(body);
            var chests = pending(user);
            if (chests.Count == 0)
            {
                throw new HandlerException(403, "no chest to claim");
            }
            var rewards = new JsonArray(chests.Select(c => (JsonNode)Rewards.OpenChest(_state, user, c)).ToArray());
            chests.Clear();
            return new JsonObject { ["rewards"] = rewards };
        }
    }
}
