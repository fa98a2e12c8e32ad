// Stand-in for the metagame's clan store: clans with their members, applications, invites, denials and
// bans, the weekly clan wars between participating clans and their synchronized battle lobbies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;

namespace Server.State
{
    public class ClanRecord
    {
        public const int OwnerLevel = 5;

        public string Id;
        public string Name;
        public int ClanType;
        public string Description;
        public string Pattern;
        public string Background;
        public string MinimumRank;
        public long Medals;
        public string OwnerId;
        public bool ParticipatingInWar;
        public int LastWarResult;
        /// <summary>Private user id → level (1 member … 5 owner), in joining order.</summary>
        public readonly List<KeyValuePair<string, int>> Members = new List<KeyValuePair<string, int>>();
        public readonly List<string> Applications = new List<string>();
        public readonly List<string> Invites = new List<string>();
        public readonly Dictionary<string, DateTime> Denied = new Dictionary<string, DateTime>();
        public readonly Dictionary<string, DateTime> Banned = new Dictionary<string, DateTime>();

        public int Level(string userId)
        {
            return Members.Where(m => m.Key == userId).Select(m => m.Value).FirstOrDefault();
        }

        public void SetLevel(string userId, int level)
        {
            int index = Members.FindIndex(m => m.Key == userId);
            Members[index] = new KeyValuePair<string, int>(userId, level);
        }
    }

    public class ClanWarRecord
    {
        public string Id;
        public string[] ClanIds = new string[2];
        public long[] Scores = new long[2];
        public long[] SyncBattleWins = new long[2];
        public long[] Medals = new long[2];
        public long[] DeltaMedals = new long[2];
        public DateTime StartDate;
        public DateTime EndDate;
        public string ChatId;
        public bool Finished;
        public string[] Names = new string[2];
        public string[] Backgrounds = new string[2];
        public string[] Patterns = new string[2];
        /// <summary>Per side: private user id → score given to the war.</summary>
        public readonly Dictionary<string, long>[] Contributions = { new Dictionary<string, long>(), new Dictionary<string, long>() };
        public readonly HashSet<string> RewardsClaimed = new HashSet<string>();
        /// <summary>Clan id → ready for a synchronized battle.</summary>
        public readonly Dictionary<string, bool> JoinStates = new Dictionary<string, bool>();
        /// <summary>Private user id → clan id of the players waiting in the lobby.</summary>
        public readonly List<KeyValuePair<string, string>> Lobby = new List<KeyValuePair<string, string>>();

        public int Side(string clanId)
        {
            return Array.IndexOf(ClanIds, clanId);
        }

        /// <summary>A side's score with its synchronized battle bonus, as the client shows it.</summary>
        public long ModifiedScore(int side, int winBonusPercentage)
        {
            return Convert.ToInt64(Scores[side] * (1 + winBonusPercentage * SyncBattleWins[side] / 100.0));
        }
    }

    public class Clans
    {
        public readonly Dictionary<string, ClanRecord> All = new Dictionary<string, ClanRecord>();
        public readonly List<ClanWarRecord> Wars = new List<ClanWarRecord>();

        public ClanRecord Get(string clanId)
        {
            ClanRecord clan;
            if (clanId == null || !All.TryGetValue(clanId, out clan))
            {
                throw new HandlerException(404, "unknown clan " + clanId);
            }
            return clan;
        }

        public ClanRecord ClanOf(UserRecord user)
        {
            ClanRecord clan;
            return user.ClanId != null && All.TryGetValue(user.ClanId, out clan) ? clan : null;
        }

        /// <summary>Makes the user a member: drops the user's applications and invites elsewhere.</summary>
        public void Join(ClanRecord clan, UserRecord user, int level)
        {
            foreach (var other in All.Values)
            {
                other.Applications.Remove(user.Id);
                other.Invites.Remove(user.Id);
            }
            clan.Members.Add(new KeyValuePair<string, int>(user.Id, level));
            user.ClanId = clan.Id;
            user.ClanName = clan.Name;
        }

        /// <summary>Takes the user out of the clan; an owner who leaves hands the clan to the
        /// highest-level, longest member, and a clan left empty is dissolved.</summary>
        public void Remove(ClanRecord clan, UserRecord user)
        {
            clan.Members.RemoveAll(m => m.Key == user.Id);
            user.ClanId = null;
            user.ClanName = null;
            foreach (var war in Wars.Where(w => !w.Finished && w.Side(clan.Id) >= 0))
            {
                war.Lobby.RemoveAll(p => p.Key == user.Id);
            }
            if (clan.Members.Count == 0)
            {
                All.Remove(clan.Id);
                return;
            }
            if (clan.OwnerId == user.Id)
            {
                var heir = clan.Members.OrderByDescending(m => m.Value).First();
                clan.OwnerId = heir.Key;
                clan.SetLevel(heir.Key, ClanRecord.OwnerLevel);
            }
        }

        /// <summary>The clan's latest war, running or ended; wars whose time is up are ended first.</summary>
        public ClanWarRecord CurrentWar(GameState state, string clanId)
        {
            EndWars(state);
            return Wars.LastOrDefault(w => w.Side(clanId) >= 0);
        }

        /// <summary>Pairs participating clans that have no running war into wars that last until
        /// the next week start.</summary>
        public List<ClanWarRecord> PairClans(GameState state)
        {
            EndWars(state);
            var created = new List<ClanWarRecord>();
            var waiting = All.Values.Where(c => c.ParticipatingInWar && !Wars.Any(w => !w.Finished && w.Side(c.Id) >= 0)).ToList();
            for (int i = 0; i + 1 < waiting.Count; i += 2)
            {
                var war = new ClanWarRecord
                {
                    Id = state.NewId(),
                    ClanIds = new[] { waiting[i].Id, waiting[i + 1].Id },
                    Medals = new[] { waiting[i].Medals, waiting[i + 1].Medals },
                    Names = new[] { waiting[i].Name, waiting[i + 1].Name },
                    Backgrounds = new[] { waiting[i].Background, waiting[i + 1].Background },
                    Patterns = new[] { waiting[i].Pattern, waiting[i + 1].Pattern },
                    StartDate = state.Now,
                    EndDate = GameState.NextWeekStart(state.Now),
                    ChatId = state.NewId()
                };
                war.JoinStates[war.ClanIds[0]] = false;
                war.JoinStates[war.ClanIds[1]] = false;
                Wars.Add(war);
                created.Add(war);
            }
            return created;
        }

        /// <summary>A battle score of a member counts for the clan's running war.</summary>
        public void Contribute(GameState state, UserRecord user, long score)
        {
            var war = user.ClanId == null ? null : CurrentWar(state, user.ClanId);
            if (war == null || war.Finished)
            {
                return;
            }
            int side = war.Side(user.ClanId);
            long given;
            war.Contributions[side].TryGetValue(user.Id, out given);
            war.Contributions[side][user.Id] = given + score;
            war.Scores[side] += score;
        }

        /// <summary>Ends the wars whose time is up: the side with the higher modified score wins
        /// (a tie goes to the first), medals move by the score share.</summary>
        public void EndWars(GameState state)
        {
            var rules = state.Catalogue.Root["clanWars"];
            int bonus = Catalogue.Int(rules, "syncBattleWinBonusPercentage");
            foreach (var war in Wars.Where(w => !w.Finished && w.EndDate <= state.Now))
            {
                war.Finished = true;
                long a = war.ModifiedScore(0, bonus);
                long b = war.ModifiedScore(1, bonus);
                double share = a + b == 0 ? 0.5 : a / (double)(a + b);
                long delta = (long)Math.Round(60 * (share - 0.5));
                war.DeltaMedals[0] = delta;
                war.DeltaMedals[1] = -delta;
                for (int side = 0; side < 2; side++)
                {
                    ClanRecord clan;
                    if (All.TryGetValue(war.ClanIds[side], out clan))
                    {
                        clan.Medals = Math.Max(0, clan.Medals + war.DeltaMedals[side]);
                        clan.LastWarResult = Math.Sign(side == 0 ? a - b : b - a);
                    }
                }
            }
        }

        /// <summary>Clans ordered by medals, best first (ties: older first).</summary>
        public List<ClanRecord> Ranking()
        {
            return All.Values.Select((c, i) => new { c, i }).OrderByDescending(x => x.c.Medals).ThenBy(x => x.i).Select(x => x.c).ToList();
        }

        public static JsonObject MetadataJson(ClanRecord clan)
        {
            return new JsonObject
            {
                ["icon"] = new JsonObject { ["pattern"] = clan.Pattern, ["background"] = clan.Background },
                ["minimumRank"] = clan.MinimumRank,
                ["score"] = clan.Medals,
                ["description"] = clan.Description
            };
        }

        /// <summary>A user as ClanWrapper.Player.</summary>
        public static JsonObject PlayerJson(UserRecord user)
        {
            return new JsonObject
            {
                ["publicId"] = user.PublicId,
                ["name"] = user.Name,
                ["metadata"] = new JsonObject
                {
                    ["countryFlagId"] = user.CountryFlagId,
                    ["rankId"] = user.RankId,
                    ["totalScore"] = user.TotalScore,
                    ["leagueScore"] = user.LeagueScore,
                    ["leagueId"] = user.LeagueId,
                    ["clanIdContributingTo"] = user.ClanId
                }
            };
        }
    }
}
