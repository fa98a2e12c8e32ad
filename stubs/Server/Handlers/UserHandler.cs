// Stand-in for the metagame's userHandler routes: create and load users, profile setters, tutorials.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class UserHandler
    {
        const string Prefix = "metagame.userHandler.";
        readonly GameState _state;
        readonly ClanHandler _clans;
        PomeloServer _pomelo;

        public UserHandler(GameState state, ClanHandler clans)
        {
            _state = state;
            _clans = clans;
        }

        public void Register(PomeloServer pomelo)
        {
            _pomelo = pomelo;
            pomelo.Register(Prefix + "createUser", CreateUser);
            pomelo.Register(Prefix + "getUser", GetUser);
            pomelo.Register(Prefix + "getUserPublicProfile", GetUserPublicProfile);
            pomelo.Register(Prefix + "setUserNickname", SetUserNickname);
            pomelo.Register(Prefix + "setUserCountryFlag", SetUserCountryFlag);
            pomelo.Register(Prefix + "setActiveTank", SetActiveTank);
            pomelo.Register(Prefix + "setActivePattern", SetActivePattern);
            pomelo.Register(Prefix + "setActiveDecal", SetActiveDecal);
            foreach (string tutorial in UserRecord.Tutorials)
            {
                string flag = tutorial;
                pomelo.Register(Prefix + "finish" + flag.Substring("finished".Length), (s, b) => FinishTutorial(b, flag));
            }
            pomelo.Register(Prefix + "updateLevelClanTutorial", UpdateLevelClanTutorial);
            pomelo.Register(Prefix + "viewPurchaseReward", ViewPurchaseReward);
            pomelo.Register(Prefix + "refilMyEnergyPlease", RefilMyEnergyPlease);
        }

        JsonNode CreateUser(Session session, JsonObject body)
        {
            var user = _state.CreateUser();
            return new JsonObject { ["userId"] = user.Id };
        }

        /// <summary>Loads the profile and binds the user to this connection; an older connection of
        /// the same user is kicked for account sharing.</summary>
        JsonNode GetUser(Session session, JsonObject body)
        {
            var user = _state.User(body);
            foreach (var other in _pomelo.Sessions)
            {
                if (other != session && other.UserId == user.Id)
                {
                    other.UserId = null;
                    other.Kick("account share");
                }
            }
            session.UserId = user.Id;
            user.LastLoginDate = _state.Now;
            var profile = user.ProfileJson();
            profile["clans"] = _clans.ProfileClansJson(user);
            var reply = new JsonObject
            {
                ["user"] = profile,
                ["clanWar"] = ClanWarHandler.CurrentWarJson(_state, user.ClanId)
            };
            foreach (var pair in ClanWarDate(_state.Now))
            {
                reply[pair.Key] = pair.Value == null ? null : pair.Value.DeepClone();
            }
            return reply;
        }

        /// <summary>The clan war week: Monday is the definition day, the other days are battle days.</summary>
        public static JsonObject ClanWarDate(DateTime now)
        {
            bool monday = now.DayOfWeek == DayOfWeek.Monday;
            return new JsonObject
            {
                ["isWarDefinitionDay"] = monday,
                ["isWarBattleDay"] = !monday,
                ["nextClanWarStartingDate"] = Json.Date(GameState.NextWeekStart(now))
            };
        }

        JsonNode GetUserPublicProfile(Session session, JsonObject body)
        {
            var user = _state.RequirePublicUser(body, "publicUid");
            var profile = user.PublicJson();
            profile["clans"] = _clans.ProfileClansJson(user);
            return new JsonObject { ["user"] = profile };
        }

        JsonNode SetUserNickname(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string name = Json.RequireStr(body, "name").Trim();
            if (name.Length < 3 || name.Length > 16)
            {
                throw new HandlerException(400, "invalid nickname");
            }
            if (user.AvailableNicknameChanges <= 0)
            {
                throw new HandlerException(403, "no nickname changes left");
            }
            user.AvailableNicknameChanges--;
            user.Name = name;
            return new JsonObject();
        }

        JsonNode SetUserCountryFlag(Session session, JsonObject body)
        {
            var user = _state.User(body);
            user.CountryFlagId = Json.RequireId(body, "flagId");
            return new JsonObject();
        }

        JsonNode SetActiveTank(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string tankId = Json.RequireId(body, "tankId");
            if (!user.Tanks.ContainsKey(tankId))
            {
                throw new HandlerException(403, "tank not owned");
            }
            user.ActiveTankId = tankId;
            return new JsonObject();
        }

        JsonNode SetActivePattern(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string id = Json.Id(body, "patternId");
            if (!string.IsNullOrEmpty(id) && !user.Patterns.Any(p => p.Id == id && p.ExpiresAt > _state.Now))
            {
                throw new HandlerException(403, "pattern not owned");
            }
            user.ActivePatternId = id;
            return new JsonObject();
        }

        JsonNode SetActiveDecal(Session session, JsonObject body)
        {
            var user = _state.User(body);
            string id = Json.Id(body, "decalId");
            if (!string.IsNullOrEmpty(id) && !user.Decals.Any(d => d.Id == id && d.ExpiresAt > _state.Now))
            {
                throw new HandlerException(403, "decal not owned");
            }
            user.ActiveDecalId = id;
            return new JsonObject();
        }

        JsonNode FinishTutorial(JsonObject body, string flag)
        {
            var user = _state.User(body);
            bool done;
            user.TutorialFlags.TryGetValue(flag, out done);
            // The first tutorial pays its rewards once, as the client does when it finishes it.
            if (!done && flag == "finishedTutorial")
            {
                var rewards = _state.Catalogue.InitialUser["tutorialRewards"];
                user.SoftCurrency += Catalogue.Int(rewards, "soft");
                user.HardCurrency += Catalogue.Int(rewards, "hard");
            }
            user.TutorialFlags[flag] = true;
            return new JsonObject();
        }

        JsonNode UpdateLevelClanTutorial(Session session, JsonObject body)
        {
            var user = _state.User(body);
            user.LastLevelClanTutorialFinished = (user.LastLevelClanTutorialFinished ?? 0) + 1;
            return new JsonObject();
        }

        JsonNode ViewPurchaseReward(Session session, JsonObject body)
        {
            var user = _state.User(body);
            user.ViewedPurchaseReward = true;
            return new JsonObject();
        }

        /// <summary>The free refill is for players of the lowest rank only.</summary>
        JsonNode RefilMyEnergyPlease(Session session, JsonObject body)
        {
            var user = _state.User(body);
            if (user.RankId != _state.Catalogue.Lowest(_state.Catalogue.Ranks, "scoreNeeded"))
            {
                throw new HandlerException(403, "free refill is for the lowest rank only");
            }
            user.Energy = Math.Max(user.Energy, user.MaxEnergy);
            user.NextEnergy = null;
            return new JsonObject { ["energy"] = user.Energy };
        }
    }
}
