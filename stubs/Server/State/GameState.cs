// Stand-in for the metagame's storage: in-memory users, gate access tokens and the clock the routes use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;

namespace Server.State
{
    public partial class GameState
    {
        public readonly Catalogue Catalogue;
        public readonly Dictionary<string, UserRecord> Users = new Dictionary<string, UserRecord>();
        public readonly HashSet<string> AccessTokens = new HashSet<string>();
        public readonly Clans Clans = new Clans();
        public readonly Random Random = new Random();
        /// <summary>Now, for every route; tests may move it.</summary>
        public Func<DateTime> Clock = () => DateTime.UtcNow;
        /// <summary>The clan lists of a user's profile, from the clan handler.</summary>
        public Func<UserRecord, JsonObject> ClansOfUser;
        /// <summary>The gate's status setting ("update_available", "maintenance"); null = by version.</summary>
        public string GateStatus;
        /// <summary>Room regions and their ping hosts (getRoomAvailableRegions); empty = the command line's region.</summary>
        public readonly Dictionary<string, List<string>> Regions = new Dictionary<string, List<string>>();
        /// <summary>Finished battles in the shape of UserBattleHistory.Battle, oldest first.</summary>
        public readonly List<JsonObject> BattleHistory = new List<JsonObject>();
        public readonly List<JsonObject> AbuseReports = new List<JsonObject>();

        public GameState(Catalogue catalogue)
        {
            Catalogue = catalogue;
        }

        public DateTime Now { get { return Clock(); } }

        public void SetGateStatus(string status)
        {
            GateStatus = status;
        }

        /// <summary>Bans the user (private id) until the given time; null lifts the ban.</summary>
        public void BanUser(string userId, DateTime? until)
        {
            Users[userId].BannedUntil = until;
        }

        public string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        public TimeSpan EnergyPeriod
        {
            get { return TimeSpan.FromSeconds(Catalogue.Int(Catalogue.Game, "energyRechargeTimeSec", 600)); }
        }

        public UserRecord CreateUser()
        {
            var catalogue = Catalogue;
            var initial = catalogue.InitialUser;
            var user = new UserRecord
            {
                Id = NewId(),
                PublicId = NewId(),
                RankId = catalogue.Lowest(catalogue.Ranks, "scoreNeeded"),
                LevelId = catalogue.Lowest(catalogue.PlayerLevels, "level"),
                LeagueId = catalogue.Lowest(catalogue.Leagues, "level"),
                AvailableNicknameChanges = 1,
                NextLeagueReset = NextWeekStart(Now),
                Energy = Catalogue.Int(initial, "energy"),
                MaxEnergy = Catalogue.Int(catalogue.Game["maxEnergy"], "normalPlayer", 30),
                LastLoginDate = Now
            };
            user.Name = "Tanker" + user.PublicId.Substring(0, 4);
            user.PreviousLeague = user.LeagueId;
            string tank = catalogue.StarterTank();
            if (tank != null)
            {
                user.Tanks[tank] = NewPartsLevels();
                user.ActiveTankId = tank;
            }
            int slots = Catalogue.Int(initial, "nChestSlots");
            for (int i = 0; i < slots; i++)
            {
                user.ChestSlots.Add(null);
            }
            var cards = initial["powerUps"] as JsonArray;
            if (cards != null)
            {
                foreach (var card in cards)
                {
                    string id = ((string)card).ToLowerInvariant();
                    int count;
                    user.CardCollection.TryGetValue(id, out count);
                    user.CardCollection[id] = count + 1;
                }
            }
            int deckSize = Catalogue.Int(initial, "nBattleDeck");
            for (int i = 0; i < deckSize; i++)
            {
                user.BattleDeck.Add(i < user.CardCollection.Count ? user.CardCollection.Keys.ElementAt(i) : null);
            }
            Users[user.Id] = user;
            return user;
        }

        public static Dictionary<string, int> NewPartsLevels()
        {
            return new Dictionary<string, int> { ["track"] = 0, ["engine"] = 0, ["muzzle"] = 0, ["turret"] = 0, ["chassis"] = 0 };
        }

        /// <summary>Weekly leagues reset on Monday 00:00 UTC.</summary>
        public static DateTime NextWeekStart(DateTime now)
        {
            int days = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
            if (days == 0)
            {
                days = 7;
            }
            return now.Date.AddDays(days);
        }

        /// <summary>The user named by the request's field (the private id); "mismatch" when unknown.</summary>
        public UserRecord User(JsonObject body, string key = "userId")
        {
            string id = Json.Id(body, key);
            UserRecord user;
            if (id == null || !Users.TryGetValue(id, out user))
            {
                throw new HandlerException(404, "user mismatch: unknown user " + id);
            }
            user.RechargeEnergy(Now, EnergyPeriod);
            WeeklyLeagueReset(user);
            return user;
        }

        /// <summary>Ends a piggy bank whose time ran out: its savings are lost.</summary>
        public void ExpirePiggyBank(UserRecord user)
        {
            if (user.PiggyExpiringDate.HasValue && user.PiggyExpiringDate.Value <= Now)
            {
                user.PiggyLoad = 0;
                user.PiggyExpiringDate = null;
                user.ExpiredPiggyBanks++;
            }
        }

        /// <summary>Saves into the piggy bank once the user has played enough battles, up to its
        /// capacity; filling it up starts the bank's time (as PiggyBank.Deposit does).</summary>
        public void PiggyDeposit(UserRecord user, string depositField)
        {
            var rules = Catalogue.PiggyBank;
            ExpirePiggyBank(user);
            if (user.TotalBattles < Catalogue.Int(rules, "minUserBattlesTillSavingsBegin") ||
                user.ExpiredPiggyBanks >= Catalogue.Int(rules, "maxPiggyBanksPerUser"))
            {
                return;
            }
            int max = Catalogue.Int(rules, "maxCapacity");
            if (user.PiggyLoad >= max)
            {
                return;
            }
            user.PiggyLoad = Math.Min(max, user.PiggyLoad + Catalogue.Int(rules, depositField));
            if (user.PiggyLoad >= max)
            {
                user.PiggyExpiringDate = Now.AddHours(Catalogue.Int(rules, "expirationHours"));
            }
        }

        public UserRecord UserByPublicId(string publicId)
        {
            return Users.Values.FirstOrDefault(u => string.Equals(u.PublicId, publicId, StringComparison.OrdinalIgnoreCase));
        }

        public UserRecord RequirePublicUser(JsonObject body, string key)
        {
            var user = UserByPublicId(Json.Id(body, key));
            if (user == null)
            {
                throw new HandlerException(404, "user mismatch: unknown public id " + Json.Str(body, key));
            }
            return user;
        }
    }
}
