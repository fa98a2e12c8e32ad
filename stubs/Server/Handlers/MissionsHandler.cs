// Stand-in for the metagame's daily missions: a new set each local day of the player, rewards claimed
// once a mission's target is reached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class MissionsHandler
    {
        const string Prefix = "metagame.metagameHandler.";
        readonly GameState _state;

        public MissionsHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getMissions", GetMissions);
            pomelo.Register(Prefix + "claimDailyMissionReward", ClaimDailyMissionReward);
        }

        /// <summary>Starts a new set when the player's local day (tz minutes from UTC) has changed
        /// since the last one: every catalogue mission at progress 0.</summary>
        void Refresh(UserRecord user, double utcOffsetMinutes)
        {
            var localDay = _state.Now.AddMinutes(utcOffsetMinutes).Date;
            var dayStart = DateTime.SpecifyKind(localDay.AddMinutes(-utcOffsetMinutes), DateTimeKind.Utc);
            if (user.DailyMissions.Count > 0 && user.MissionsDay == dayStart)
            {
                return;
            }
            user.MissionsDay = dayStart;
            user.MissionsUtcOffset = utcOffsetMinutes;
            user.DailyMissions = _state.Catalogue.DailyMissions.Select(p => new DailyMissionRecord
            {
                MissionId = p.Key.ToLowerInvariant(),
                TargetValue = Math.Max(1, Catalogue.Int(p.Value, "targetValue", 1))
            }).ToList();
        }

        JsonObject DailyJson(UserRecord user)
        {
            return new JsonObject
            {
                ["utcOffset"] = user.MissionsUtcOffset,
                ["lastUpdate"] = Json.Date(user.MissionsDay),
                ["missions"] = new JsonObject(user.DailyMissions.Select(m => new KeyValuePair<string, JsonNode>(m.MissionId, new JsonObject
                {
                    ["missionId"] = m.MissionId,
                    ["progress"] = m.Progress,
                    ["targetValue"] = m.TargetValue,
                    ["rewardCollected"] = m.RewardCollected
                })))
            };
        }

        JsonNode GetMissions(Session session, JsonObject body)
        {
            var user = _state.User(body);
            Refresh(user, Json.Number(body, "tz") ?? 0);
            return new JsonObject
            {
                ["dailyMissions"] = DailyJson(user),
                ["clanMission"] = ClanMissionHandler.MissionJson(_state, user, Json.Id(body, "clanId") == user.ClanId ? user.ClanId : null)
            };
        }

        JsonNode ClaimDailyMissionReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            Refresh(user, user.MissionsUtcOffset);
            string missionId = Json.RequireId(body, "dmId");
            var mission = user.DailyMissions.FirstOrDefault(m => m.MissionId == missionId);
            if (mission == null)
            {
                throw new HandlerException(404, "mission mismatch: not in today's set");
            }
            if (mission.RewardCollected || mission.Progress < mission.TargetValue)
            {
                throw new HandlerException(403, "mission reward not claimable");
            }
            int reward = Catalogue.Int(Catalogue.Get(_state.Catalogue.DailyMissions, missionId), "hardCurrencyReward");
            int? claimed = Json.Int(body, "hardCurrency");
            if (claimed.HasValue && claimed.Value != user.HardCurrency && claimed.Value != user.HardCurrency + reward)
            {
                throw new HandlerException(409, "hardCurrency mismatch");
            }
            mission.RewardCollected = true;
            user.HardCurrency += reward;
            return DailyJson(user);
        }
    }
}
